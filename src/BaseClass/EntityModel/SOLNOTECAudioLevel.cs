/*
 * Capability models shared between a device and its host: SOLNOTECAudioLevel holds volume and mute
 * state plus the callbacks a device sets to receive volume commands, and SOLNOTECRange gives a
 * level's bounds and step.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
  [SOLNOTECApi("audioLevel")]
  public class SOLNOTECAudioLevel
  {
    /// <summary>
    /// The receiver join passes Pulse for one step, High to start repeating and Low to stop.
    /// </summary>
    public Action<SOLNOTECCommandFunction> onRaise;

    public Action<SOLNOTECCommandFunction> onLower;

    public Action<double> onSetDecibels;

    public Action<double> onSetRelative;

    public Action onMute;

    public Action onUnmute;

    public Action onToggleMute;

    public SOLNOTECRange decibelRange { get; set; }

    public SOLNOTECRange relativeRange { get; set; }

    public bool hasMinIsNegativeInfinity { get; set; }

    public bool hasMode { get; set; }

    public bool hasSetMode { get; set; }

    public bool hasSetToDefault { get; set; }

    public double decibels { get; set; }

    public double relative { get; set; }

    public bool isMuted { get; set; }
  }

  [SOLNOTECApi("range")]
  public class SOLNOTECRange
  {
    public double min { get; set; }

    public double max { get; set; }

    public double step { get; set; }
  }
}
