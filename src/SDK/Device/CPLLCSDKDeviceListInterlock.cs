/*
 * Makes the device button list create an interlock UI list, then reads its current value and sets
 * its mode through casts.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using Crestron.SimplSharp;


namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"ListInterlock[{device().Name}][{item}][{number}]");
            return new CPLLCSDKExtensionUIListInterlock(owner(), device().coverType, 100, item, number);
        }

        /// <summary>
        /// Empty when the inherited list isn't an interlock list or its value is null.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// Logs, then forwards; does nothing if the list isn't an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"[SOLNOTEC(SDK)][ListInterlock][{device().Name}].{mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
