namespace SOLNOTEC.SDK.Host
{
    /// <summary>
    /// What flavours an extension: what it is, its licence, and what it offers the host.
    /// </summary>
    public class CPLLCSDKDeviceSettings {
        public bool isExtension { get; set; }
        public bool isDevice { get; set; }
        public string licenseKey { get; set; }
        public string licenseBundle { get; set; }
        public bool hasActions { get; set; }
        public bool hasEvents { get; set; }
        public bool hasEnableDisable { get; set; }
        public bool useSaveState { get; set; }
        public bool promptPolling { get; set; }
        public bool isSerial { get; set; }
        public bool hasUi { get; set; }
        public bool isTesting { get; set; }
    }
}
