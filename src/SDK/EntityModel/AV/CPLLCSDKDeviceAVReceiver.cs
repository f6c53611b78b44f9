/*
 * Binds a receiver's capabilities to the host's command and property tables. Link registers one
 * host command per action; each is a closure over the capabilities object taken when Link runs,
 * and it converts the host's loosely typed value before calling the device callback. command
 * records each name and wraps its action so that a throw goes to onException instead of back to
 * the host. Update copies the receiver's current state into the host's properties, and Dispose
 * stops Update and removes exactly the names Link added. The owner shares both tables, so every
 * write locks the table itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.EntityModel.AV
{
    /// <summary>
    /// Joins an AV receiver to the host: Link puts the host's named commands on the receiver's
    /// capabilities, Update publishes the receiver's state as the host's named properties.
    /// </summary>
    public class CPLLCSDKDeviceAVReceiver : IDisposable {
        private readonly ICPLLCOwner _owner;
        private readonly CPLLCAVReceiverDevice _receiver;
        /// <summary>
        /// Holds the names this object registered, so Dispose removes only its own commands;
        /// calling Link twice adds each name twice, and the second Remove of a name does nothing.
        /// </summary>
        private readonly List<string> _commands = new List<string>();
        /// <summary>
        /// Volatile so that a value written by licenseStateChanged is seen by an Update running on
        /// another thread.
        /// </summary>
        private volatile bool _licensed;
        private volatile bool _disposed;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public CPLLCSDKDeviceAVReceiver(ICPLLCOwner owner, CPLLCAVReceiverDevice receiver) {
            _owner = owner;
            _receiver = receiver;
            _licensed = owner.isLicensed;
        }

        public void Link() {
            onConsole?.Invoke($"{nameof(CPLLCSDKDeviceAVReceiver)}.{nameof(Link)}()");
            SOLNOTECCapabilities c = _receiver.Capabilities;
            command("PowerOn", value => c.devicePower.onOn?.Invoke());
            command("PowerOff", value => c.devicePower.onOff?.Invoke());
            command("PowerToggle", value => c.devicePower.onToggle?.Invoke());
            // The value is "press" (one step), "hold" (steps until "release") or "release".
            command("VolumeRaise", value => c.audioLevel.onRaise?.Invoke(function(value)));
            command("VolumeLower", value => c.audioLevel.onLower?.Invoke(function(value)));
            command("SetDecibels", value => c.audioLevel.onSetDecibels?.Invoke(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
            command("SetRelative", value => c.audioLevel.onSetRelative?.Invoke(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
            command("Mute", value => c.audioLevel.onMute?.Invoke());
            command("Unmute", value => c.audioLevel.onUnmute?.Invoke());
            command("ToggleMute", value => c.audioLevel.onToggleMute?.Invoke());
            // The value maps each output node to the source node routed to it.
            command("Route", value => c.mediaDevice.onRoute?.Invoke(((IDictionary<string, string>)value).ToDictionary(
                route => route.Key, route => new SOLNOTECMediaDeviceActiveRoute { Video = route.Value, Audio = route.Value })));
            // When the device has no audioSurround capability, the null-conditional makes this
            // command do nothing. A non-string value throws InvalidCastException, which command
            // reports.
            command("SetSurroundMode", value => c.audioSurround?.onSetMode?.Invoke((string)value));
        }

        /// <summary>
        /// Any value other than "hold" or "release", including null or a non-string, counts as a
        /// single press.
        /// </summary>
        private static SOLNOTECCommandFunction function(object value) {
            switch (value as string) {
                case "hold": return SOLNOTECCommandFunction.High;
                case "release": return SOLNOTECCommandFunction.Low;
                default: return SOLNOTECCommandFunction.Pulse;
            }
        }

        private void command(string name, Action<object> action) {
            _commands.Add(name);
            // Replaces any earlier handler registered under the same name, so the last Link wins.
            lock (_owner.Commands) {
                _owner.Commands[name] = value => {
                    try {
                        action(value);
                    }
                    catch (Exception e) {
                        onException?.Invoke($"{nameof(CPLLCSDKDeviceAVReceiver)}: {name}", e);
                    }
                };
            }
        }

        public void Update() {
            if (_disposed) {
                return;
            }
            // A throw anywhere in here, for example from a capability left null, is reported
            // through onException and does not reach the caller.
            try {
                SOLNOTECCapabilities c = _receiver.Capabilities;
                Dictionary<string, object> properties = _owner.Properties;
                lock (properties) {
                    properties["Available"] = _receiver.isAvailable;
                    properties["Licensed"] = _licensed;
                    properties["Power"] = c.devicePower.state.ToString();
                    properties["Decibels"] = c.audioLevel.decibels;
                    properties["Relative"] = c.audioLevel.relative;
                    properties["Muted"] = c.audioLevel.isMuted;
                    // Flattens each route to a single source id, taking Video before Audio, so the
                    // host sees a map from output id to source id; the value is null when the
                    // device has no routes.
                    properties["ActiveRoutes"] = c.mediaDevice.activeRoutes?.ToDictionary(route => route.Key, route => route.Value.Video ?? route.Value.Audio);
                    properties["SurroundMode"] = c.audioSurround?.mode;
                    properties["SupportedModes"] = c.audioSurround?.supportedModes?.ToList();
                    properties["SourceNames"] = c.mediaDevice.nodes?.ToDictionary(node => node.Key, node => node.Value.Name);
                }
            }
            catch (Exception e) {
                onException?.Invoke($"{nameof(CPLLCSDKDeviceAVReceiver)}.{nameof(Update)}()", e);
            }
        }

        public void licenseStateChanged(bool state) {
            _licensed = state;
        }

        /// <summary>
        /// Takes the commands back from the host; Update publishes nothing from now on.
        /// </summary>
        public void Dispose() {
            _disposed = true;
            lock (_owner.Commands) {
                foreach (string name in _commands) {
                    _owner.Commands.Remove(name);
                }
            }
        }
    }
}
