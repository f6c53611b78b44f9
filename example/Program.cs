// The start: an example host doing the host's part and no more. It puts the unit stand-in on
// serial channel COM1, loads the extension, applies a configuration, shows what it then sees of
// the receiver, sends a few commands, asks for a refresh, turns its debug flag on and disposes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Lexicon.MC14;
using Stubs;

MC14Unit unit = new MC14Unit { power = "ON" };
SerialTransport transport = new SerialTransport();
transport.Ports["COM1"] = unit.Write;
DriverControllerCreationArgs creation = new DriverControllerCreationArgs { ControllerId = "receiver-1", Transport = transport };
DriverImplementationResources resources = new DriverImplementationResources();

Extension driver = new Extension(creation, resources);
Console.WriteLine("Items: " + string.Join(", ", creation.Definition.Items.Select(item => item.Id)));

Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?> {
    [CPLLCSDKExtensionBase.attr_chanID] = new DriverEntityValue("COM1"),
    ["LicenseKey"] = new DriverEntityValue("EXAMPLE-KEY"),
    ["Rec. slot 1"] = new DriverEntityValue(" Living Room "),
    ["Rec. slot 2"] = new DriverEntityValue(""),
    ["Rec. slot 3"] = new DriverEntityValue("Den"),
};
ConfigurationItemErrors errors = driver.ConfigurationController.ApplyConfiguration(
    DataDrivenConfigurationController.ApplyConfigurationAction.NewConfiguration, null, values);
Console.WriteLine("Errors: " + (errors == null ? "none" : string.Join(", ", errors)));
show();

Console.WriteLine("Commands: PowerOn, SetDecibels -30, Route output <- Source3");
driver.Commands["PowerOn"](null);
driver.Commands["SetDecibels"](-30.0);
driver.Commands["Route"](new Dictionary<string, string> { ["output"] = "Source3" });
Thread.Sleep(500);
Console.WriteLine($"Frames the unit read: {unit.received.Count}");
driver.onUpdate();
show();

resources.InitLogger.DebugEnabled = true;
Thread.Sleep(1500);
Console.WriteLine($"Debugging: {driver.isTesting}");
driver.Dispose();
Console.WriteLine("Disposed");

void show() {
    Dictionary<string, object> p = driver.Properties;
    Dictionary<string, string> names = (Dictionary<string, string>)p["SourceNames"];
    Console.WriteLine("Sources: " + string.Join(", ", names.Select(name => $"{name.Key}={name.Value}")));
    Console.WriteLine($"Power: {p["Power"]}, Decibels: {p["Decibels"]}, Muted: {p["Muted"]}, Mode: {p["SurroundMode"]}");
    Console.WriteLine($"Available: {p["Available"]}, Licensed: {p["Licensed"]}");
}
