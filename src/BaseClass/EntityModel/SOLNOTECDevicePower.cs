/*
 * Power capability: callbacks for on, off and toggle, and the last reported power state.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
  [SOLNOTECApi("devicePower")]
  public class SOLNOTECDevicePower
  {
    public Action onOn;

    public Action onOff;

    public Action onToggle;

    public bool hasSetReadyTimeAfterPowerOff { get; set; }

    public bool hasSetReadyTimeAfterPowerOn { get; set; }

    /// <summary>
    /// Starts as Unknown so that a state never reported can't be read as Off.
    /// </summary>
    public SOLNOTECDevicePowerState state { get; set; } = SOLNOTECDevicePowerState.Unknown;
  }

  public enum SOLNOTECDevicePowerState
  {
    On,
    Off,
    Unknown,
  }
}
