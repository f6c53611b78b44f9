using System;
using System.Globalization;

namespace SOLNOTEC.Devices
{
  /// <summary>
  /// The unit's serial vocabulary. A frame is '#', a two-digit prefix (device and id), a 4-char
  /// command and its value, ended by CR: "#10POWR ON\r". The unit answers in the same shape.
  /// </summary>
  public static class Lexicon
  {
    public const string CMD_WAKE = "WAKE";

    public const string CMD_POWER = "POWR";

    public const string CMD_VOLUME = "VOLM";

    /// <summary>
    /// The volume query; the unit answers it under this name, not under CMD_VOLUME.
    /// </summary>
    public const string Q_VOLUME = "VOLQ";

    public const string CMD_MUTE = "MUTE";

    public const string CMD_SOURCE = "SRCE";

    public const string CMD_MODE = "MODE";

    public const string ON = "ON";

    public const string OFF = "OFF";

    public const string Q = "?";

    public const string UP = "UP";

    public const string DOWN = "DOWN";

    public const string TOGGLE = "TOGGLE";

    /// <summary>
    /// What the unit answers to a command it refuses.
    /// </summary>
    public const string ERROR = "ERROR";

    public static readonly string[] queries = { CMD_POWER, Q_VOLUME, CMD_MUTE, CMD_SOURCE, CMD_MODE };

    public static string frame(int device, int id, string name, string parameter)
    {
      return String.Format(CultureInfo.InvariantCulture, "#{0}{1}{2} {3}\r", device % 10, id % 10, name, parameter);
    }
  }
}
