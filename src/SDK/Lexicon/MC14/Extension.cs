using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Events;

using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.EntityModel.AV;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.Lexicon.MC14
{
    /**
     * Extension class to route between different parts of the Lexicon Supporting code.
     *
     */
    public partial class Extension : CPLLCSDKExtension
    {
        private CPLLCSDKDeviceAVReceiver deviceAVReceiver;
        private JBLReceiver receiver;
        private CPLLCJBL cards;
        private string lastChanID = string.Empty;
        private bool isUp = true;

        /// <summary>
        /// Extension constructor.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="resources"></param>
        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
                : base(args, resources, CARDS(), SETTINGS(), ID) {
            try {
                this.onConsole?.Invoke($"{nameof(Extension)}({nameof(args)},{nameof(resources)}) {nameof(ID)}={ID} {nameof(isTesting)}={isTesting}");
                // Device is what CARDS() built and passed to the base constructor, so the cast
                // holds.
                receiver = (JBLReceiver)this.Device;
                cards = receiver.jbl;
                cards.setConsole((isTesting) ? toConsole : null);
                cards.onException = onException;
                cards.onSend = send;
                cards.onAdd = onDeviceAdded;
                cards.onUpdate = onDeviceUpdated;
                receiver.build(null);
                receiver.media.nodes[RECEIVER_DEVICE_SLOT].Entity = ControllerId;
                deviceAVReceiver = new CPLLCSDKDeviceAVReceiver(this, receiver);
                deviceAVReceiver.onConsole = toConsole;
                deviceAVReceiver.onException = onException;
                establishConfiguration();
                deviceAVReceiver.Link();
                // Transport may be null. Dispose mirrors this check when unsubscribing.
                if (Transport != null) {
                    // Inbound data goes to cards.
                    Transport.DataReceived += received;
                }
            }
            catch (Exception e) {
                onException($"{nameof(Extension)} {nameof(Extension)}() ..", e);
            }
        }
        /// <summary>
        /// Dispose and release internal resources.
        /// </summary>
        public override void Dispose() {
            onConsole?.Invoke($"{nameof(Extension)}.Dispose()");
            // Unsubscribed before cards is disposed, so no incoming data reaches disposed cards.
            if (Transport != null) {
                Transport.DataReceived -= received;
            }
            cards?.Dispose();
            deviceAVReceiver?.Dispose();
            base.Dispose();
        }
        /// <summary>
        /// Update the extension's console switch to reflect debugging or otherwise.
        /// </summary>
        /// <param name="on"></param>
        public override void debuggingChanged(bool on) {
            onConsole?.Invoke($"{nameof(Extension)}.{nameof(debuggingChanged)}({ID},{on})");
            // cards can be null if the constructor faulted.
            cards?.setConsole((on) ? toConsole : null);
        }
        /// <summary>
        /// Licensing event handler. Base class calls us back when the license state changes.
        /// </summary>
        /// <param name="state"></param>
        public override void licenseStateChanged(bool state) {
            onConsole?.Invoke($"{nameof(Extension)}.{nameof(licenseStateChanged)}({ID},{state})");
            // send checks isUp, so outbound data is dropped while unlicensed.
            isUp = state;           // To help preventing runaway tasks with subsequent resources
            cards.enabled = state;
            receiver.isAvailable = state;
            deviceAVReceiver.licenseStateChanged(state);
            deviceAVReceiver.Update();
        }
        /// <summary>
        /// Update the receiver device when asked.
        /// </summary>
        public override void onUpdate() {
            onConsole?.Invoke($"{nameof(Extension)}.{nameof(onUpdate)}()");
            deviceAVReceiver.Update();
        }
        /// <summary>
        /// Called when a device is added; updates the receiver device.
        /// </summary>
        /// <param name="device">The added device.</param>
        private void onDeviceAdded(SOLNOTECBaseDevice device) => deviceAVReceiver?.Update();

        /// <summary>
        /// Called when a device is updated; updates the receiver device.
        /// </summary>
        /// <param name="device">The updated device.</param>
        private void onDeviceUpdated(SOLNOTECBaseDevice device) => deviceAVReceiver?.Update();

        private void establishConfiguration() {
            onConsole?.Invoke($"{nameof(Extension)}.{nameof(establishConfiguration)}()");
            beginExtension(true, true);                                 //  .. base call first
            standardPromptsExtension();
            // One slot per source, numbered 1 to JBLReceiver.cSources. rec_slots reads the same
            // range and the same ids.
            for (int slot = 1; slot <= JBLReceiver.cSources; slot++) {
                nd.addString(rec_slot_id(slot), $"Rec.out {slot}", $"Name of the room in record slot {slot}", string.Empty, false, false);   // Not required
            }
            endExtension(ApplyConfigurationItems);
        }
        /// <summary>
        /// This text is the key the names are stored under; changing it stops previously saved
        /// names from being read.
        /// </summary>
        static String rec_slot_id(int slot) => $"Rec. slot {slot}";         // Naming of room in lexicon room record "slot(s)".

        List<string> rec_slots() {                                        // Return list of configured room names for the record slots
            onConsole?.Invoke($"{nameof(Extension)}.{nameof(rec_slots)} getting..");
            // One entry per source, with index 0 holding slot 1. A missing name becomes empty and
            // padding is trimmed: slot 3 set to " Den " gives "Den" at index 2.
            return Enumerable.Range(1, JBLReceiver.cSources).Select(id => (nd.getString(rec_slot_id(id)) ?? string.Empty).Trim()).ToList();
        }

        // Device data out, route to transport
        void send(string data) {
            // data must not be null; it is trimmed for the log before any check.
            onConsole?.Invoke($"{nameof(Extension)}.{nameof(send)}({data.TrimEnd('\r')})");
            if (!isUp) {
                onConsole?.Invoke($".. disregaurded.  not licensed.");
                return;
            }
            // Nothing is sent until establishCommunications has set a channel ID.
            if (Transport == null || string.IsNullOrEmpty(lastChanID)) {
                onConsole?.Invoke($".. disregaurded. invalid transport/chanID.");
                return;
            }
            Transport.Send(data);
        }
        // Transport data in, route to device
        void received(object sender, GenericEventArgs<string> e) {
            onConsole?.Invoke($"{nameof(Extension)}.{nameof(received)}({(e?.Data ?? string.Empty).TrimEnd('\r')})");
            // A null event or null data is passed on to cards as null.
            cards.Received(e?.Data);
        }


        /*  MARK: Configuration items logic */

        /// <summary>
        /// System update to items; time to update our transport channel ID.
        /// </summary>
        private void establishCommunications() {

            // Communications
            onConsole?.Invoke($"{nameof(Extension)}.{nameof(establishCommunications)}");
            // A blank or unchanged ID is ignored, so SetChannelId runs only on a real change.
            // lastChanID is updated only after SetChannelId returns.
            string channelID = (nd.getString(attr_chanID) ?? string.Empty).Trim();
            if (Transport == null || string.IsNullOrEmpty(channelID) || channelID == lastChanID) {
                return;
            }
            Transport.SetChannelId(channelID);
            lastChanID = channelID;
            onConsole?.Invoke($"{nameof(Extension)}.{nameof(establishCommunications)}(): channelID = {channelID}");
        }
        /// <summary>
        /// Entry for configuration from system for this extension.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="stepId"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            try {
                onConsole?.Invoke($"{nameof(Extension)}.{nameof(ApplyConfigurationItems)}() {ID} {action}/{stepId}");
                if (stepId == DRIVER_CONFIG_PAGE) {
                    return null;                                // Nothing to do
                }
                base.ApplyConfigurationItems(action, stepId, values);
                // && binds tighter than ||: this is a NewConfiguration, or an ActionChange on the
                // action page.
                bool haveCredentials = action == DataDrivenConfigurationController.ApplyConfigurationAction.NewConfiguration ||
                                       action == DataDrivenConfigurationController.ApplyConfigurationAction.ActionChange && stepId == DRIVER_ACTION_PAGE;
                if (eDict.Count == 0 && haveCredentials) {                   // Time to tell the transport our channel to work with
                    establishCommunications();
                }
                if (eDict.Count == 0) {                                     // Apply to Cards and update
                    // cards are linked to the slot names only once a channel exists.
                    if (!string.IsNullOrEmpty(lastChanID)) {
                        cards.Link(rec_slots());
                    }
                    RaiseDefinitionChangedEvent();
                    deviceAVReceiver.Update();
                    onEnd();
                    onConsole?.Invoke($"{nameof(Extension)}.{nameof(ApplyConfigurationItems)}() pre-exit..");
                }
            } catch (Exception e) {
                onException($"Faulted applying configuration for extention {nameof(Extension)}", e);
            }
            // Also reached after a caught exception, so the error state in eDict is still
            // returned.
            return handleApplyConfigurationItemsReturn();               // This is extension base, SDK specific custom handling for when return from ApplyConfigurationItems.
        }

        /*
         MARK: SDK Card Factory support.. 
        */

        /// <summary>
        /// Builds the receiver this extension supports.
        /// </summary>
        /// <returns></returns>
        private static JBLReceiver CARDS() {
            // Static because it is evaluated as a base-constructor argument, before the instance
            // exists.
            JBLReceiver r = new CPLLCJBL().receiver;
            r.Name = MC200_NAME;
            r.URL = MC200_URL;
            r.isAvailable = true;
            r.Capabilities.mediaContentContext = new SOLNOTECMediaContentContext() {
                hasMicrophone = false,
                hasVideoCamera = false,
                hasVideoDisplay = false,
                speaker = SOLNOTECMediaContentContextSuitability.Primary
            };
            return r;
        }

        /// <summary>
        /// These are the settings for our handshake with the parent host (CPLLCSDKExtension::*).  Settings
        /// help to broaden configuration for our entity constructionist (Device) abstraction.
        /// </summary>
        /// <returns>Device settings</returns>
        private static CPLLCSDKDeviceSettings SETTINGS() {
            // Static for the same reason as CARDS.
            return new CPLLCSDKDeviceSettings() {
                isExtension = true,              // This is the Extension class for this device
                licenseKey = PRODUCT_ID,         // This extension has a product ID
                isDevice = false,                // Not a device
                hasActions = false,              // Module has no actions
                hasEvents = false,               // Module has no events
                hasEnableDisable = false,        // Module defines its own vague enable/disable
                useSaveState = false,            // Module does not use save state
                promptPolling = false,           // Module does not have direct control over polling; it measures its own
                isSerial = true                  // Module uses a serial transport
            };
        }
    }
}
