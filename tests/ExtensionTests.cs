/*
 * Exercises the receiver through the host-facing Extension. A Host helper connects a unit object
 * to a serial transport on COM1, builds the driver from creation args, and turns name and value
 * pairs into configuration calls. The tests cover channel and source-name configuration,
 * licensing, the command and property tables, the debug flag, disposal and an interlock list.
 * OtherDriver is a second CPLLCSDKExtension whose link can fail, which lets the tests check
 * retries and error reporting. The classes that build extensions share the "ambient" collection
 * with the availability tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Lexicon.MC14;
using Stubs;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The host's part, as the example does it: the unit stand-in on channel COM1.
    /// </summary>
    public sealed class Host : IDisposable {
        public readonly MC14Unit unit = new MC14Unit { power = "ON" };
        public readonly SerialTransport transport = new SerialTransport();
        public readonly DriverImplementationResources resources = new DriverImplementationResources();
        public readonly DriverControllerCreationArgs creation;
        public readonly Extension driver;

        public Host() {
            // Only COM1 is wired, so the unit receives only what the driver writes to that
            // channel.
            transport.Ports["COM1"] = unit.Write;
            creation = new DriverControllerCreationArgs { ControllerId = "receiver-1", Transport = transport };
            // The driver is built here but has no channel until a configuration applies one.
            driver = new Extension(creation, resources);
        }

        /// <summary>
        /// Pairs are read as name, value, name, value; an odd count throws IndexOutOfRangeException
        /// on the last name.
        /// </summary>
        public static ConfigurationItemErrors apply(ExtensionDriver driver, Action action, string step, params string[] pairs) {
            Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
            for (int i = 0; i < pairs.Length; i += 2) values[pairs[i]] = new DriverEntityValue(pairs[i + 1]);
            return driver.ConfigurationController.ApplyConfiguration(action, step, values);
        }

        public ConfigurationItemErrors apply(params string[] pairs) => apply(driver, Action.NewConfiguration, null, pairs);

        public object this[string property] => driver.Properties[property];

        /// <summary>
        /// The cast fails if the driver's device isn't a JBLReceiver.
        /// </summary>
        public CPLLCJBL cards => ((JBLReceiver)driver.Device).jbl;

        public void Dispose() => driver.Dispose();
    }

    [Collection("ambient")]
    public class ExtensionTests {
        [Fact]
        public void ConfigurationSetsTheChannelOnceAndNamesTheSources() {
            using Host host = new Host();
            // Values are trimmed: " COM1 " sets COM1, and " Living Room " names Source1; slot 2
            // has no entry and keeps its default.
            Assert.Null(host.apply(CPLLCSDKExtensionBase.attr_chanID, " COM1 ", "Rec. slot 1", " Living Room ", "Rec. slot 3", "Den"));
            Assert.Equal("COM1", host.transport.ChannelId);
            Dictionary<string, string> names = (Dictionary<string, string>)host["SourceNames"];
            Assert.Equal(new[] { "Living Room", "HDMI In 2", "Den" }, names.Values.Take(3));

            // Only a changed, non-blank channel is set again.
            host.transport.SetChannelId("COM9");
            // COM1 differs from the transport's COM9 but isn't applied, so the comparison is with
            // the channel last applied, not with the one the transport now holds.
            host.apply(CPLLCSDKExtensionBase.attr_chanID, "COM1");
            host.apply(CPLLCSDKExtensionBase.attr_chanID, " ");
            Assert.Equal("COM9", host.transport.ChannelId);

            // The step on the driver page succeeds, yet Source1 still reads "Living Room"
            // afterwards, so a name given in that step does not replace the applied name.
            Assert.Null(Host.apply(host.driver, Action.NewConfiguration, CPLLCSDKExtensionBase.DRIVER_CONFIG_PAGE, "Rec. slot 1", "Kitchen"));
            host.driver.onUpdate();
            Assert.Equal("Living Room", ((Dictionary<string, string>)host["SourceNames"])["Source1"]);
        }

        [Fact]
        public void UnlicensedNothingReachesTheUnitAndAChangedKeyIsRefusedToo() {
            using Host host = new Host();
            List<string> log = new List<string>();
            host.cards.onConsole = line => { lock (log) log.Add(line); };
            // After a license key is applied and then changed, the driver ends up unlicensed, and
            // the power command sent in between must not reach the unit.
            host.apply(CPLLCSDKExtensionBase.attr_chanID, "COM1", "LicenseKey", "KEY-1");
            host.driver.Commands["PowerOn"](null);
            host.apply("LicenseKey", "KEY-2");
            // Half a second allows any queued write to arrive before the test checks that the unit
            // received nothing.
            Thread.Sleep(500);

            Assert.False(host.driver.isLicensed);
            Assert.Equal(false, host["Licensed"]);
            Assert.Equal(false, host["Available"]);
            Assert.Empty(host.unit.received);
            lock (log) Assert.Contains("command(POWR,ON) - False", log);
        }

        [Fact]
        public void HostCommandsReachTheReceiverAndItsStateReachesTheHost() {
            using Host host = new Host();
            host.apply(CPLLCSDKExtensionBase.attr_chanID, "COM1");
            List<string> log = new List<string>();
            host.cards.onConsole = line => { lock (log) log.Add(line); };
            Dictionary<string, Action<object>> commands = host.driver.Commands;
            // Each host command passes through Link's wrappers to a capability callback, and the
            // console log shows the protocol command each one produced.
            commands["PowerOn"](null);
            commands["PowerOff"](null);
            commands["PowerToggle"](null);
            commands["VolumeRaise"]("press");
            commands["VolumeLower"]("hold");
            commands["VolumeLower"]("release");
            commands["SetDecibels"](-30.0);
            commands["SetRelative"](0.5);
            commands["Mute"](null);
            commands["Unmute"](null);
            commands["ToggleMute"](null);
            commands["Route"](new Dictionary<string, string> { [Extension.RECEIVER_DEVICE_SLOT] = "Source3" });
            commands["SetSurroundMode"]("Concert");
            // SetDecibels -30 and SetRelative 0.5 (−34 dB) show up as 700 and 660.
            string[] sent = { "POWR,ON", "POWR,OFF", "VOLM,UP", "VOLM,DOWN", "VOLM,700", "VOLM,660", "MUTE,ON", "MUTE,OFF", "MUTE,TOGGLE", "SRCE,2", "MODE,CNM" };
            lock (log) Assert.All(sent, command => Assert.Contains($"command({command}) - False", log));
            // Exactly three POWR lines: on, off and toggle each send one.
            lock (log) Assert.Equal(3, log.Count(line => line.StartsWith("command(POWR")));

            // Both replies in one chunk are parsed, and MODE THA is published as "Cinema DSP".
            host.cards.Received("#10VOLM 700\r#10MODE THA\r");
            Assert.Equal(-30.0, host["Decibels"]);
            Assert.Equal("Cinema DSP", host["SurroundMode"]);
            ((JBLReceiver)host.driver.Device).audio.isMuted = true;
            host.driver.onUpdate();
            Assert.Equal(true, host["Muted"]);
            // The slot node's Entity is the ControllerId given in the creation args.
            Assert.Equal("receiver-1", ((JBLReceiver)host.driver.Device).media.nodes[Extension.RECEIVER_DEVICE_SLOT].Entity);
        }

        [Fact]
        public void TheHostDebugFlagTurnsTheCardsConsoleOnAndOff() {
            using Host host = new Host();
            Assert.False(host.driver.isTesting);
            Assert.Null(host.cards.onConsole);
            // Testing and the cards' console follow the logger's debug flag within 2.5 s in both
            // directions, so the flag is tracked after creation and not read only once.
            host.resources.InitLogger.DebugEnabled = true;
            Rig.until(() => host.driver.isTesting && host.cards.onConsole != null, 2500);
            host.resources.InitLogger.DebugEnabled = false;
            Rig.until(() => !host.driver.isTesting && host.cards.onConsole == null, 2500);
        }

        [Fact]
        public void DisposeTakesBackTheHandlerAndTheCommands() {
            // There is no using here because the test calls Dispose itself and then checks what
            // remains.
            Host host = new Host();
            host.apply(CPLLCSDKExtensionBase.attr_chanID, "COM1");
            Assert.Equal(1, host.transport.listeners);
            Assert.NotEmpty(host.driver.Commands);
            // Dispose removes the transport listener and every registered command, and afterwards
            // the cards refuse to send.
            host.Dispose();
            Assert.Equal(0, host.transport.listeners);
            Assert.Empty(host.driver.Commands);
            Assert.False(host.cards.command(Lexicon.CMD_POWER, Lexicon.Q));
        }

        [Fact]
        public void AnInterlockListReadsBackItsMode() {
            using Host host = new Host();
            SOLNOTECListButtonsDevice device = new SOLNOTECListButtonsDevice { Name = "Modes", coverType = "tabs" };
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(host.driver, device, "Mode");
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Concert");
            Assert.Equal("Concert", list.Current);
        }
    }

    /// <summary>
    /// Another driver built on CPLLCSDKExtension: it links to a device at an IP address.
    /// </summary>
    public sealed class OtherDriver : CPLLCSDKExtension {
        /// <summary>
        /// Volatile because the retry scheduled by linkAgain reads it while the test changes it.
        /// </summary>
        public volatile bool reachable;
        public bool badCredentials;
        /// <summary>
        /// Counts every link attempt, the first one and each retry.
        /// </summary>
        public int links;

        public OtherDriver(DriverControllerCreationArgs creation)
                : base(creation, new DriverImplementationResources(), new SOLNOTECBaseDevice(), new CPLLCSDKDeviceSettings(), "Other") {
            // The IP address item is declared between beginExtension and endExtension, and
            // endExtension is given the method that applies configuration.
            beginExtension(true, true);
            nd.addString(CPLLCIO.IP_ADDRESS, "IP address", null, "127.0.0.1", true, false);
            endExtension(ApplyConfigurationItems);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(Action action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            // The base handling runs first; the invalid* calls then record errors that
            // handleApplyConfigurationItemsReturn returns.
            base.ApplyConfigurationItems(action, stepId, values);
            if (badCredentials) {
                invalidUsernamePassword();
                invalidToken();
                invalidURL();
            }
            link();
            return handleApplyConfigurationItemsReturn();
        }

        private void link() {
            Interlocked.Increment(ref links);
            if (reachable) {
                linkDone();
            } else {
                // Records the unreachable error and schedules link again, so attempts repeat until
                // reachable is set.
                invalidIPAddress();
                linkAgain(link);
            }
        }
    }

    [Collection("ambient")]
    public class OtherDriverTests {
        [Fact]
        public void LinkAgainRetriesUntilLinkDoneAndUnreachableErrorsWaitOnlyInTheFirstSetup() {
            using OtherDriver driver = new OtherDriver(new DriverControllerCreationArgs());
            driver.badCredentials = true;
            // In this first setup the unreachable address adds no error, so only the four
            // credential keys come back.
            ConfigurationItemErrors errors = Host.apply(driver, Action.NewConfiguration, null, CPLLCIO.IP_ADDRESS, "10.0.0.9");
            Assert.Equal(new[] { "Password", "Token", "URL", "Username" }, errors.Keys.OrderBy(key => key));
            Assert.Equal("InvalidCredentials", errors["Password"]);

            driver.reachable = true;
            driver.badCredentials = false;
            // Once the address is reachable the retry runs link a second time; the 63 s limit
            // allows for a long retry delay.
            Rig.until(() => driver.links == 2, 63000);

            driver.reachable = false;
            errors = Host.apply(driver, Action.NewConfiguration, null, CPLLCIO.IP_ADDRESS, "10.0.0.9");
            // On a later setup the unreachable error is reported at once, as the only error, keyed
            // by the IP address.
            Assert.Equal(CPLLCSDKExtensionBase.EXCEPTION_CODE_UNREACHABLE_PROP, errors[CPLLCIO.IP_ADDRESS]);
            Assert.Single(errors);
        }
    }
}
