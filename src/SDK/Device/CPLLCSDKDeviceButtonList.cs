using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device's buttons shown on the owner's UI as a list; newList chooses the kind of list.
    /// </summary>
    public class CPLLCSDKDeviceButtonList {
        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECListButtonsDevice _device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public Action<string> onConsole;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number) {
            _owner = owner;
            _device = device;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number) {
            return new CPLLCSDKExtensionUIButtonList(owner(), item, number);
        }

        protected ICPLLCOwner owner() => _owner;

        /// <summary>
        /// The device, with its list settings.
        /// </summary>
        protected SOLNOTECListButtonsDevice device() => _device;
    }
}
