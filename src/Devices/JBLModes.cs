/*
 * Maps short surround-mode codes to display names and back, by linear search over one ordered
 * list. Unknown codes get the name "Mode " plus the code, and code() strips that prefix again, so
 * an unlisted code makes a round trip. For example, name("XYZ") gives "Mode XYZ" and code("Mode
 * XYZ") gives "XYZ".
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
  public static class JBLModes
  {
    /// <summary>
    /// The order here sets the order of supported modes that JBLReceiver.buildModes publishes. Each
    /// code and each name appears once, so both lookups are unambiguous.
    /// </summary>
    public static readonly List<KeyValuePair<string, string>> all = new List<KeyValuePair<string, string>>
    {
      new KeyValuePair<string, string>("BST", "Cinema Music"),
      new KeyValuePair<string, string>("HSE", "Hall in Space"),
      new KeyValuePair<string, string>("SPC", "Space Theatre"),
      new KeyValuePair<string, string>("ON", "Multi Ch. Stereo"),
      new KeyValuePair<string, string>("SFE", "Scene Focus"),
      new KeyValuePair<string, string>("CNM", "Concert"),
      new KeyValuePair<string, string>("THA", "Cinema DSP"),
      new KeyValuePair<string, string>("5CH", "5ch Analog Direct"),
      new KeyValuePair<string, string>("ANA", "Analog Direct 2ch"),
      new KeyValuePair<string, string>("1CH", "Analog Direct 1ch"),
      new KeyValuePair<string, string>("MON", "Monitor 2ch"),
      new KeyValuePair<string, string>("HP2", "Headphone"),
      new KeyValuePair<string, string>("74D", "7.1ch Movie"),
      new KeyValuePair<string, string>("64D", "6.1ch Music"),
      new KeyValuePair<string, string>("74S", "7.1ch Stereo"),
      new KeyValuePair<string, string>("64S", "6.1ch Stereo"),
      new KeyValuePair<string, string>("51D", "5.1ch Music"),
      new KeyValuePair<string, string>("42S", "4.2ch Stereo"),
      new KeyValuePair<string, string>("41S", "4.1ch Stereo"),
      new KeyValuePair<string, string>("32S", "3.2ch Stereo"),
      new KeyValuePair<string, string>("31S", "3.1ch Stereo"),
      new KeyValuePair<string, string>("OET", "On Earphone"),
      new KeyValuePair<string, string>("PHP", "2ch Music"),
      new KeyValuePair<string, string>("O2S", "Neural:X 2chsource"),
    };

    /// <summary>
    /// Matching ignores case, so name("hse") returns "Hall in Space".
    /// </summary>
    public static string name(string code)
    {
      foreach (KeyValuePair<string, string> mode in JBLModes.all)
      {
        if (String.Equals(mode.Key, code, StringComparison.OrdinalIgnoreCase)) return mode.Value;
      }

      return "Mode " + code;
    }

    /// <summary>
    /// Returns null when the name is neither listed nor in the "Mode " form; JBLReceiver.setMode
    /// then sends nothing.
    /// </summary>
    public static string code(string name)
    {
      foreach (KeyValuePair<string, string> mode in JBLModes.all)
      {
        if (String.Equals(mode.Value, name, StringComparison.OrdinalIgnoreCase)) return mode.Key;
      }

      if (name != null && name.StartsWith("Mode ", StringComparison.OrdinalIgnoreCase))
      {
        // Removes the five-character "Mode " prefix and trims, so "Mode  ABC " gives "ABC".
        return name.Substring(5).Trim();
      }

      return null;
    }
  }
}
