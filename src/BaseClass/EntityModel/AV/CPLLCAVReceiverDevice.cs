namespace SOLNOTEC.BaseClass.EntityModel.AV
{
  /// <summary>
  /// An AV receiver: it offers power, audio level and media routing from the start.
  /// </summary>
  public class CPLLCAVReceiverDevice : SOLNOTECBaseDevice
  {
    public CPLLCAVReceiverDevice()
    {
      this.Capabilities.devicePower = new SOLNOTECDevicePower();
      this.Capabilities.audioLevel = new SOLNOTECAudioLevel();
      this.Capabilities.mediaDevice = new SOLNOTECMediaDevice();
    }
  }
}
