using System;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// A device as the API sees it. Its web address is kept by Capabilities.webConfigurable.
  /// </summary>
  public class SOLNOTECBaseDevice
  {
    public Action<string> onConsole;

    public Action<string, Exception> onException;

    public int Number { get; set; }

    public string Name { get; set; }

    public string Manufacturer { get; set; }

    public string Model { get; set; }

    public bool isAvailable { get; set; }

    public bool isOn { get; set; }

    public SOLNOTECCapabilities Capabilities { get; } = new SOLNOTECCapabilities();

    public string URL
    {
      get { return this.Capabilities.webConfigurable.url; }
      set { this.Capabilities.webConfigurable.url = value; }
    }
  }

  /// <summary>
  /// The capabilities a device offers; a null one is not offered.
  /// </summary>
  public class SOLNOTECCapabilities
  {
    public SOLNOTECDevicePower devicePower { get; set; }

    public SOLNOTECAudioLevel audioLevel { get; set; }

    public SOLNOTECMediaDevice mediaDevice { get; set; }

    public SOLNOTECAudioSurround audioSurround { get; set; }

    public SOLNOTECMediaContentContext mediaContentContext { get; set; }

    public SOLNOTECWebConfigurable webConfigurable { get; set; } = new SOLNOTECWebConfigurable();
  }
}
