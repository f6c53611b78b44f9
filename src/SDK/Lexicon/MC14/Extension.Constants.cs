using SOLNOTEC.Devices;

namespace SOLNOTEC.SDK.Lexicon.MC14
{
    public partial class Extension
    {
        /// <summary>
        /// The module's documentation id, for licensing.
        /// </summary>
        public const string ID = "SOLNOTEC.SDK.Lexicon.MC14";

        /// <summary>
        /// The product id that licence keys are issued for.
        /// </summary>
        public const string PRODUCT_ID = "MC14";

        public const string MC200_NAME = "MC14 Receiver";

        /// <summary>
        /// The unit is on a serial line and has no web page.
        /// </summary>
        public const string MC200_URL = "";

        /// <summary>
        /// The output node that JBLReceiver.build makes; its entity is the host's controller.
        /// </summary>
        public const string RECEIVER_DEVICE_SLOT = JBLReceiver.cOutput;
    }
}
