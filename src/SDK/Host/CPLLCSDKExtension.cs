using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Host
{
    /**
    *  Crestron SDK Extension class. Provides a licencing framework and other pertinent support.
    *
    *  CPLLCSDKExtension provides APIs to recognize whether it is the license manager so module providers
    *  can segregate that logic.
    */
    public class CPLLCSDKExtension : CPLLCSDKExtensionBase
    {
        private readonly object __polling = new Object();                           // Protect _polling in parallel
        private LicenseKey _key;                                                    // License method
        private SOLNOTECDebugSwitch _debugSwitch;                                      // Support debugging levels

        private bool _isLicenseManager;                                             // Current system determined to be a license manager
        private bool _useNativePools;                                               // Allow use of native underlying services

        private SOLNOTECPolling _polling;                                              // Background recurring link operation
        private int _iteration;                                                     // Background interation counter
        private Thread _pThread;                                                    // Background remembered thread
        private int _pIteration;                                                    // Background remembered iteration
        private volatile bool _cancel;                                              // Background cancelling
        private bool _setupping = true;                                             // First configuration pass
        private bool useSetup;

        /// <summary></summary>
        /// <param name="args"></param>
        /// <param name="resources"></param>
        /// <param name="device"></param>
        /// <param name="settings"></param>
        /// <param name="module">Module documentation ID for licensing purposes.</param>
        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module)
                : base(args, resources, "SOLNOTEC.SDK.Host") {
            // Set before the try so it is in place even if the rest of the constructor faults;
            // Dispose undoes it with SOLNOTECPolling.release(this).
            SOLNOTECPolling.ambient = this;
            // Faults are reported through onException rather than thrown, so the instance can
            // exist half-built. This is why Dispose reaches licenseKey and debugSwitch through
            // null checks.
            try {
                Entity = this;                                  // Crestron requires the underlying base member "Entity" be set to something
                Base = this;

                Device = device;
                Settings = settings;                            // Settings flavors this extension
                _module = module;                               // module ID

                // nativePools always returns false, so this is always false.
                _useNativePools = nativePools(args);            // Should we be using native pools?

                // Startup
                _debugSwitch = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting());
                // Must follow the creation of _debugSwitch, because Dumps writes through
                // debugSwitch.Log. It must also precede the first onConsole call.
                onConsole = Dumps;
                isTesting = _debugSwitch.isOn;                  // Is debugging on for testing/debugging?
                // Settings keeps its own copy of isTesting; the onChanged handler in
                // establishDebugging keeps the two in step afterwards.
                Settings.isTesting = isTesting;

                if (!Settings.hasUi) {
                    removePropertiesUI();                       // Remove Enable/Disable if no UI
                }

                onConsole?.Invoke($"CPLLCSDKExtension(...): isTesting={isTesting}");

                establishLicense();
                establishDebugging();

            } 
            catch (Exception e) {
                onException($"Faulted in CPLLCSDKExtension(...) constructor", e);
            }
        }

        internal LicenseKey licenseKey {
            get { return _key; }
            set { _key = value; }
        }

        internal SOLNOTECDebugSwitch debugSwitch {
            get { return _debugSwitch; }
            set { _debugSwitch = value; }
        }

        internal SOLNOTECLogger logger {
            get { return debugSwitch.Logger; }
        }

        /// <summary>
        /// True when this assembly is the license manager.
        /// </summary>
        public bool isLicenseManager {
            get { return _isLicenseManager; }
        }

        /// <summary>
        /// True when native underlying pools are used.
        /// </summary>
        public bool useNativePools {
            get { return _useNativePools; }
        }

        /// <summary>
        /// Schedules the link action on the back-off poller, or reschedules it. Does nothing once
        /// cancelled. A link run that is executing on this thread but whose iteration was advanced
        /// by another thread's linkDone is stale, and its retry is dropped.
        /// </summary>
        protected void linkAgain(Action link) {
            onConsole?.Invoke("public void linkAgain() {...}");
            lock (__polling) {                                  // Lock access to _polling until it has been set

                if (_cancel) {                                  // If we're cancelling..
                    return;                                     // Get out
                }

                // Abort reentrancies on the same thread from a stale iteration
                if (_pThread == Thread.CurrentThread && _pIteration != _iteration) {
                    onConsole?.Invoke(".. {reentrant}");
                    return;                                     // Get out and let future update handle bumping time
                }


                // A later linkDone bumps _iteration, so a callback queued with this snapshot
                // becomes a no-op in runLink.
                int snapshot = _iteration;                      // Remember our iteration at this moment

                // _polling is null again after every linkDone, so the first retry after a success
                // builds a new poller with fresh back-off.
                bool first = _polling == null;
                if (first) {                                    // If this is the first loop
                    _polling = new SOLNOTECPolling();
                    _polling.scope = this;
                    _polling.onException = onException;
                    _polling.backoffMaximum = 900;              // 15 minutes, if curve 1 (default curve)
                }
                // Rebound on every call, so only the newest snapshot is run when the poller times
                // out.
                _polling.onTimedout = () => runLink(link, snapshot);
                if (first) {
                    // Started only when created; later calls just rebind the callback and report
                    // another failure.
                    _polling.Start(60);
                }
                // Every call reports Failed, the first included. Only linkDone and Dispose clear
                // the poller.
                _polling.Failed();                              // No matter what, fail
            }
        }

        /// <summary>
        /// Runs the link action for the given iteration unless it is stale or cancelled.
        /// </summary>
        private void runLink(Action link, int snapshot) {
            onConsole?.Invoke($"after bump, SOLNOTECPolling._iteration = {snapshot}");
            // The staleness check and the recording of thread and iteration happen under the lock.
            // link itself runs outside it, so other threads calling linkAgain or linkDone are not
            // blocked while it runs.
            lock (__polling) {
                if (_cancel || snapshot != _iteration) {
                    return;                                     // Cancelled or stale
                }
                _pThread = Thread.CurrentThread;
                _pIteration = snapshot;
            }
            try {
                link?.Invoke();
            } finally {
                // Cleared even when link throws, so later calls on this thread are not mistaken
                // for reentrancy.
                lock (__polling) {
                    _pThread = null;
                }
            }
        }

        /// <summary>
        /// Marks a successful link: the iteration advances and the poller is dropped, and the next
        /// linkAgain starts over.
        /// </summary>
        protected void linkDone() {
            onConsole?.Invoke("protected void linkDone() {...}");
            AccruePolling(false);
        }

        /// <summary>
        /// Advances the iteration and releases the current polling; optionally cancels all further polling.
        /// </summary>
        private void AccruePolling(bool cancel) {
            onConsole?.Invoke($"AccruePolling(cancel={cancel})");
            SOLNOTECPolling polling;
            lock (__polling) {
                if (cancel) {
                    // Sticky: nothing resets _cancel, so after Dispose every linkAgain returns at
                    // once.
                    _cancel = true;
                }
                _iteration++;
                // If linkDone is called from inside runLink, _pIteration is kept current. A
                // linkAgain made afterwards in the same run is then not treated as stale.
                if (_pThread == Thread.CurrentThread) {
                    _pIteration = _iteration;
                }
                polling = _polling;
                _polling = null;
            }
            // Disposed after the lock is released, so __polling is never held across the poller's
            // Dispose.
            polling?.Dispose();
        }

        /// <summary>
        ///  Disposes of this Extension class instance, its license key, debug switch and polling.
        /// </summary>
        public override void Dispose() {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtension)}.Dispose()");
            licenseKey?.Dispose();
            debugSwitch?.Dispose();

            // Cancels before base.Dispose, so any callback still pending finds _cancel set and
            // returns.
            AccruePolling(true);                                // Cancel and release polling
            SOLNOTECPolling.release(this);

            base.Dispose();
        }

        /// <summary>
        /// When debugging or rather our enable/disable changes, the device may want to know for a myriad of reasons.
        /// </summary>
        /// <param name="on">Current residency state of debugging/testing in Extension</param>
        public virtual void debuggingChanged(bool on) {
        }

        /// <summary>
        /// Establish debugging enable/disable method and hook its change event
        /// </summary>
        protected void establishDebugging() {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtension)} {nameof(establishDebugging)}()");
            debugSwitch.onException = onException;
            // The switch only writes to the console while testing.
            debugSwitch.onConsole = isTesting ? toConsole : null;
            debugSwitch.onChanged = on => {
                // The argument is replaced by the switch's current isOn, so the handler always
                // applies the live state.
                on = debugSwitch.isOn;
                isTesting = on;
                Settings.isTesting = on;
                debugSwitch.onConsole = on ? toConsole : null;
                onConsole?.Invoke($"{nameof(debugSwitch)}.{nameof(debugSwitch.onChanged)}(...{on}) nd?={(nd != null)}");
                // nd may be null; it is only touched when present.
                if (nd != null) {
                    nd.onConsole = on ? toConsole : null;
                }
                debuggingChanged(on);
            };
            debugSwitch.alsoOn = () => {
                // A missing Resources or InitLogger counts as off.
                return Resources?.InitLogger?.DebugEnabled == true;            // Crestron wants this on too please
            };
            // Started last, once every handler above is in place.
            debugSwitch.Start();
        }
        /**
        * Establish licensing for devices here.
        *
        * The license manager itself is always licensed; otherwise a license key is set up from the settings.
        */
        protected void establishLicense() {
            string assembly = Assembly.GetExecutingAssembly().GetName().Name;
            // Detected by exact assembly name. Only a non-manager gets a LicenseKey, so licenseKey
            // stays null for the manager.
            _isLicenseManager = assembly == "SOLNOTEC.LicenseManager.Host";

            onConsole?.Invoke($"establishLicense(): assembly={assembly} isLicenseManager={isLicenseManager}");

            if (isLicenseManager) {                         // We _are_ the License Manager
                isLicensed = true;                          // We are always licensed
            } else {                                        // We aren't the License Manager
                licenseKey = new LicenseKey(Assembly.GetExecutingAssembly(), 7200);
                licenseKey.setID(Settings.licenseKey);
                licenseKey.setBundle(Settings.licenseBundle);
                isLicensed = licenseKey.isLicensed;
                // isLicensed is seeded from the key before the handler is hooked. The equality
                // check in onLicenseStateChanged then reacts only to real transitions.
                licenseKey.onLicensed = onLicenseStateChanged;
            }
        }

        /// <summary>
        /// Follows the license key's state and notifies when it changes.
        /// </summary>
        private void onLicenseStateChanged() {
            onConsole?.Invoke($"onLicenseStateChanged(): key={licenseKey.isLicensed} isLicensed={isLicensed}");
            // Repeated notifications with the same state do not repeat onIsLicensed or
            // onLicenseExpired.
            if (isLicensed == licenseKey.isLicensed) {
                return;
            }
            // Updated before the callbacks so they see the new state.
            isLicensed = licenseKey.isLicensed;
            if (isLicensed) {
                onIsLicensed();
            } else {
                onLicenseExpired();
            }
            licenseStateChanged(isLicensed);
        }

        public override void onEnd(bool reset) {
            onConsole?.Invoke($"onEnd(reset={reset}) isLicensed={isLicensed}");
            base.onEnd(reset);                              // Have extension base end
            // Runs after the base has ended, on every call while unlicensed.
            if (!isLicensed) {                              // Not licensed
                onLicenseExpired();
            }
        }
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            onConsole?.Invoke($"{nameof(CPLLCSDKExtension)} {nameof(ApplyConfigurationItems)}() {action}/{stepId}");
            // True only on a NewConfiguration while still in the first setup pass. It is computed
            // before _setupping can be cleared below.
            useSetup = _setupping && action == DataDrivenConfigurationController.ApplyConfigurationAction.NewConfiguration;
            // The setup pass survives OptionalChange actions and config-page steps. Any other
            // action on another step ends it, even before the config-page early return.
            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.OptionalChange && stepId != DRIVER_CONFIG_PAGE) {
                _setupping = false;
            }
            if (stepId == DRIVER_CONFIG_PAGE) {
                return null;                                // Nothing to do
            }
            base.ApplyConfigurationItems(action, stepId, values);
            // The isLicenseManager check also keeps the null licenseKey of the manager from being
            // used. The key is applied only when the base reported no errors.
            if (eDict.Count == 0 && !isLicenseManager) {
                bool readLicenceKey = Attributes.ContainsKey("LicenseKey");
                bool licenseKeyChanged = readLicenceKey && Attributes["LicenseKey"].Changed;
                if (licenseKeyChanged) {
                    // Refreshed only when the attribute changed; otherwise the previous
                    // _licenseKey is passed on.
                    _licenseKey = nd.getString("LicenseKey");
                }
                licenseKey.applyKey(readLicenceKey, licenseKeyChanged, _licenseKey);
            }
            onConsole?.Invoke($"{nameof(CPLLCSDKExtension)} {nameof(ApplyConfigurationItems)}() pre-exit..");
            return handleApplyConfigurationItemsReturn();
        }
        /// <summary>
        /// Establish a generic configuration controller that applies the configuration values through the given delegate.
        /// </summary>
        /// <param name="func">A delegate function to apply the config values to our extensions.</param>
        protected void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func) {
            onConsole?.Invoke($"Extension {nameof(establishConfiguration)}()");
            // Definition items are filled in before the controller is built over the same args.
            CPLLCIO.fillIn(nd.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func);
            nd.ConfigurationController = ConfigurationController;
        }

        /*  MARK: Static members  */

        /// <summary>
        /// Whether native pools are to be used; currently never.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static bool nativePools(DriverControllerCreationArgs args) {
            // args is ignored.
            return false;
        }

        /// <summary>
        /// A hook for the C# code to handle extension base at completion. During the first new configuration
        /// with polling active, unreachable errors are ignored.
        /// </summary>
        /// <returns></returns>
        public ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
            // Completed applying all config changes?
            onConsole?.Invoke($"handleApplyConfigurationItemsReturn() {{{useSetup}}}");
            // Only during the first NewConfiguration pass, and only while a poller exists, meaning
            // linkAgain is still pending.
            if (useSetup) {
                bool polling;
                lock (__polling) {
                    polling = _polling != null;
                }
                if (polling) {
                    // Unreachable errors are dropped because polling will keep retrying; other
                    // errors are kept. Keys are gathered first and removed afterwards, so eDict is
                    // not changed while it is enumerated.
                    List<string> deletable = new List<string>();
                    foreach (KeyValuePair<string, string> it in eDict) {
                        if (it.Value == EXCEPTION_CODE_UNREACHABLE_PROP) {
                            deletable.Add(it.Key);
                        }
                    }
                    foreach (string key in deletable) {
                        eDict.Remove(key);
                    }
                    if (deletable.Count > 0) {
                        onConsole?.Invoke("^ Ignored, device\'s polling in future");
                    }
                }
            }
            return base.handleApplyConfigurationItemsReturn();
        }


        /// <summary>
        /// Specialized support for invalid IP address error.
        /// </summary>
        protected void invalidIPAddress() {
            onConsole?.Invoke($"invalidIPAddress()");
            CPLLCIO.invalidIPAddress(eDict, nd);
        }

        /// <summary>
        /// Specialized support for username/password errors.
        /// </summary>
        protected void invalidUsernamePassword() {
            onConsole?.Invoke($"invalidUsernamePassword()");
            CPLLCIO.invalidUsernamePassword(eDict, nd);
        }

        /// <summary>
        /// Specialized support for invalid token.
        /// </summary>
        protected void invalidToken() {
            onConsole?.Invoke($"invalidToken()");
            CPLLCIO.invalidToken(eDict, nd);
        }

        /// <summary>
        /// Spacialized support for invalid URL.
        /// </summary>
        protected void invalidURL() {
            onConsole?.Invoke($"invalidURL()");
            CPLLCIO.invalidURL(eDict, nd);
        }

        /* MARK: internal */
        private void Dumps(string text) {
            // Console output is routed into the debug switch's log.
            debugSwitch.Log(text);
        }
    }
}
