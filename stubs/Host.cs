// Stand-in for the host: the control system and its SDK, which load, configure and drive the
// extension. It is not the real SDK; it holds only what the driver uses, in the namespaces the
// driver names. The host keeps the driver's configuration items, applies a configuration through
// the driver's controller, reads the entity's named properties and calls its named commands, and
// carries text between the driver and whatever sits on the serial channel the driver chooses.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Events;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// The host's console.
    /// </summary>
    public static class CrestronConsole {
        public static void PrintLine(string text) => Console.WriteLine(text);
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// One item of the driver's configuration, as the installer is asked for it.
    /// </summary>
    public class ConfigurationItem {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
        public bool Required { get; set; }
        public bool Secret { get; set; }
    }

    public class DriverDefinition {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// A configuration value as the host hands it over.
    /// </summary>
    public struct DriverEntityValue {
        public DriverEntityValue(string value) { StringValue = value; }
        public string StringValue { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK.Events
{
    public class GenericEventArgs<T> : EventArgs {
        public GenericEventArgs(T data) { Data = data; }
        public T Data { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// The driver's errors by configuration item id.
    /// </summary>
    public class ConfigurationItemErrors : Dictionary<string, string> {
        public ConfigurationItemErrors(IDictionary<string, string> errors) : base(errors) { }
    }

    /// <summary>
    /// How the host applies a configuration: the values in, the driver's errors (null: none) out.
    /// </summary>
    public abstract class DataDrivenConfigurationController {
        public enum ApplyConfigurationAction { NewConfiguration, OptionalChange, ActionChange }

        public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc _func;

        public DelegateDataDrivenConfigurationController(Crestron.DeviceDrivers.SDK.DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc func) {
            _func = func;
        }

        public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            return _func(action, stepId, values);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs {
        public string ControllerId { get; set; }
        public DriverDefinition Definition { get; } = new DriverDefinition();
        public SerialTransport Transport { get; set; }
    }

    public class DriverImplementationResources {
        public DriverLogger InitLogger { get; } = new DriverLogger();
    }

    public class DriverLogger {
        /// <summary>
        /// The host's debug flag.
        /// </summary>
        public bool DebugEnabled { get; set; }
    }

    /// <summary>
    /// The serial line the host lends the driver: Send writes to whatever sits on the channel set,
    /// and its answers come back through DataReceived.
    /// </summary>
    public class SerialTransport {
        /// <summary>
        /// What sits on each of the host's channels: it reads what is sent and returns its answer.
        /// </summary>
        public Dictionary<string, Func<string, string>> Ports { get; } = new Dictionary<string, Func<string, string>>();
        public string ChannelId { get; private set; }
        public event EventHandler<GenericEventArgs<string>> DataReceived;

        public int listeners => DataReceived?.GetInvocationList().Length ?? 0;

        public void SetChannelId(string channelId) => ChannelId = channelId;

        public void Send(string data) {
            Func<string, string> port;
            if (ChannelId == null || !Ports.TryGetValue(ChannelId, out port)) {
                return;
            }
            string answer = port(data);
            if (!string.IsNullOrEmpty(answer)) {
                DataReceived?.Invoke(this, new GenericEventArgs<string>(answer));
            }
        }
    }

    /// <summary>
    /// What the host loads: it keeps the entity's named properties and commands.
    /// </summary>
    public abstract class ExtensionDriver : IDisposable {
        protected ExtensionDriver(DriverControllerCreationArgs args, DriverImplementationResources resources) {
            ControllerId = args.ControllerId;
            Transport = args.Transport;
            Resources = resources;
        }

        public object Entity { get; protected set; }
        public string ControllerId { get; }
        public SerialTransport Transport { get; }
        public DriverImplementationResources Resources { get; }
        public DataDrivenConfigurationController ConfigurationController { get; protected set; }
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public Dictionary<string, Action<object>> Commands { get; } = new Dictionary<string, Action<object>>();
        public event EventHandler DefinitionChanged;

        protected void RaiseDefinitionChangedEvent() => DefinitionChanged?.Invoke(this, EventArgs.Empty);

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            return null;
        }

        public virtual void Dispose() { }
    }
}
