using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// An extension's configuration definition: its items are the host's Definition.Items, and
    /// getString reads the applied value of one, else its default.
    /// </summary>
    public class CPLLCSDKDefinition {
        internal readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public Action<string> onConsole;

        public CPLLCSDKDefinition(DriverControllerCreationArgs args) {
            Args = args;
        }

        public DriverControllerCreationArgs Args { get; }

        public DataDrivenConfigurationController ConfigurationController { get; set; }

        public void addString(string id, string label, string description, string defaultValue, bool required, bool secret) {
            onConsole?.Invoke($"addString({id})");
            Args.Definition.Items.Add(new ConfigurationItem {
                Id = id, Label = label, Description = description, DefaultValue = defaultValue, Required = required, Secret = secret
            });
        }

        public string getString(string id) {
            lock (values) {
                string value;
                if (values.TryGetValue(id, out value)) {
                    return value;
                }
            }
            return Args.Definition.Items.Find(item => item.Id == id)?.DefaultValue;
        }
    }

    /// <summary>
    /// What the last apply did to one item.
    /// </summary>
    public class CPLLCSDKAttribute {
        public bool Changed { get; set; }
    }
}
