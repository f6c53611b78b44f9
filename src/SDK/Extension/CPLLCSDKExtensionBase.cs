using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The host's extension with this family's configuration: nd is its definition, eDict holds the
    /// errors of the last apply by item id, and Attributes what the last apply changed. It is the
    /// owner of its SDK devices.
    /// </summary>
    public class CPLLCSDKExtensionBase : ExtensionDriver, ICPLLCOwner {
        public const string DRIVER_CONFIG_PAGE = "DriverConfigPage";
        public const string DRIVER_ACTION_PAGE = "DriverActionPage";
        public const string EXCEPTION_CODE_UNREACHABLE_PROP = "Unreachable";
        public const string attr_chanID = "ChannelId";

        private readonly DriverControllerCreationArgs _args;
        private readonly string _name;
        protected string _module;
        protected string _licenseKey;

        public Action<string> onConsole;

        public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string name)
                : base(args, resources) {
            _args = args;
            _name = name;
        }

        public CPLLCSDKExtensionBase Base { get; protected set; }
        public SOLNOTECBaseDevice Device { get; protected set; }
        public CPLLCSDKDeviceSettings Settings { get; protected set; }
        public bool isTesting { get; protected set; }
        public bool isLicensed { get; protected set; }
        public CPLLCSDKDefinition nd { get; private set; }
        public Dictionary<string, string> eDict { get; } = new Dictionary<string, string>();
        public Dictionary<string, CPLLCSDKAttribute> Attributes { get; } = new Dictionary<string, CPLLCSDKAttribute>();

        public void toConsole(string text) {
            CrestronConsole.PrintLine(text);
        }

        /// <summary>
        /// Reports a fault on the host's console; it never throws.
        /// </summary>
        public void onException(string text, Exception e) {
            CrestronConsole.PrintLine($"{_name}: {text}: {e}");
        }

        /// <summary>
        /// Starts the definition. reset forgets the errors and changes of an earlier apply; logging
        /// has nd log to the console while testing.
        /// </summary>
        protected void beginExtension(bool reset, bool logging) {
            nd = new CPLLCSDKDefinition(_args);
            nd.onConsole = logging && isTesting ? toConsole : null;
            if (reset) {
                eDict.Clear();
                Attributes.Clear();
            }
        }

        /// <summary>
        /// The items the settings call for: the licence key of a licensed product, and the channel
        /// of a serial module.
        /// </summary>
        protected void standardPromptsExtension() {
            if (!string.IsNullOrEmpty(Settings.licenseKey)) {
                nd.addString("LicenseKey", "Licence key", "The licence key of this product", string.Empty, false, true);
            }
            if (Settings.isSerial) {
                nd.addString(attr_chanID, "Channel", "The serial channel of the unit", string.Empty, false, false);
            }
        }

        /// <summary>
        /// Ends the definition: the host applies configurations through func from now on.
        /// </summary>
        protected void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func) {
            CPLLCIO.fillIn(nd.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func);
            nd.ConfigurationController = ConfigurationController;
            onEnd();
        }

        protected void removePropertiesUI() {
            _args.Definition.Items.RemoveAll(item => item.Id == "Enable" || item.Id == "Disable");
        }

        /// <summary>
        /// Stores the values so nd.getString reads them; Attributes tells which changed. A null value
        /// clears its item.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            eDict.Clear();
            Attributes.Clear();
            lock (nd.values) {
                foreach (KeyValuePair<string, DriverEntityValue?> item in values ?? new Dictionary<string, DriverEntityValue?>()) {
                    string value = item.Value?.StringValue;
                    string prior;
                    nd.values.TryGetValue(item.Key, out prior);
                    Attributes[item.Key] = new CPLLCSDKAttribute { Changed = value != prior };
                    if (value == null) {
                        nd.values.Remove(item.Key);
                    } else {
                        nd.values[item.Key] = value;
                    }
                }
            }
            return handleApplyConfigurationItemsReturn();
        }

        public ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
            return eDict.Count == 0 ? null : new ConfigurationItemErrors(eDict);
        }

        public void onEnd() {
            onEnd(false);
        }

        /// <summary>
        /// The end of a configuration pass.
        /// </summary>
        public virtual void onEnd(bool reset) {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtensionBase)}.onEnd({reset})");
        }

        /// <summary>
        /// The host asks for a refresh.
        /// </summary>
        public virtual void onUpdate() {
        }

        public virtual void licenseStateChanged(bool state) {
        }

        public virtual void onIsLicensed() {
            onConsole?.Invoke("onIsLicensed()");
        }

        /// <summary>
        /// Leaves the extension unlicensed in effect.
        /// </summary>
        public virtual void onLicenseExpired() {
            onConsole?.Invoke("onLicenseExpired()");
            licenseStateChanged(false);
        }
    }
}
