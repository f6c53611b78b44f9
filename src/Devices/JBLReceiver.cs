/*
 * Presents the device as a receiver with power, audio level, ten HDMI source routes and
 * surround-mode capabilities. Capability callbacks are wired in the constructor to private methods
 * that turn requests into protocol commands through CPLLCJBL.command or hold. Incoming values flow
 * the other way: CPLLCJBL calls apply, which updates the capability state and reports whether the
 * command was recognised and valid. Volume maps between decibels and a three-digit-or-longer
 * device value, and sources map between nodes "Source1" to "Source10" and zero-based device
 * positions. build must run before apply can route sources, because it creates the nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;

namespace SOLNOTEC.Devices
{
  public class JBLReceiver : CPLLCAVReceiverDevice
  {
    public const string cOutput = "output";

    /// <summary>
    /// Number of HDMI inputs; nodes Source1 to Source10 are created and route accepts only ordinals
    /// in that range.
    /// </summary>
    public const int cSources = 10;

    /// <summary>
    /// The decibel range -80 to +12 in steps of 0.5 spans 92 dB; it is used for the published
    /// range, for clamping and for the relative mapping.
    /// </summary>
    public const double cMin = -80;

    public const double cMax = 12;

    public const double cStep = 0.5;

    private readonly CPLLCJBL _jbl;

    private readonly object _receiverLock = new object();

    /// <summary>
    /// Display names of all known surround modes. It only grows, across builds and as unknown modes
    /// are reported, and it is guarded by _receiverLock.
    /// </summary>
    private readonly List<string> _modes = new List<string>();

    /// <summary>
    /// Wires every capability request to a method that forwards it to the given controller; the
    /// receiver is marked available until polling says otherwise.
    /// </summary>
    public JBLReceiver(CPLLCJBL jbl)
    {
      this._jbl = jbl;

      this.Number = 1;
      this.Name = "JBL HDMI";
      this.Manufacturer = "JBL";
      this.Model = "MC14";
      this.isAvailable = true;

      this.power.onOn = this.powerOn;
      this.power.onOff = this.powerOff;
      this.power.onToggle = this.powerToggle;

      this.audio.onRaise = this.volumeUp;
      this.audio.onLower = this.volumeDown;
      this.audio.onSetDecibels = this.setDecibels;
      this.audio.onSetRelative = this.setRelative;
      this.audio.onMute = this.mute;
      this.audio.onUnmute = this.unmute;
      this.audio.onToggleMute = this.toggleMute;

      this.media.onRoute = this.route;
    }

    public SOLNOTECDevicePower power
    {
      get { return this.Capabilities.devicePower; }
    }

    public SOLNOTECAudioLevel audio
    {
      get { return this.Capabilities.audioLevel; }
    }

    public SOLNOTECMediaDevice media
    {
      get { return this.Capabilities.mediaDevice; }
    }

    public SOLNOTECAudioSurround surround
    {
      get { return this.Capabilities.audioSurround; }
    }

    public CPLLCJBL jbl
    {
      get { return this._jbl; }
    }

    /// <summary>
    /// Under _receiverLock, resets the power and audio capability flags and ranges, then rebuilds
    /// media nodes and the mode list; called by CPLLCJBL.Link on every link.
    /// </summary>
    public void build(IList<string> sourceNames)
    {
      this.onConsole?.Invoke(String.Format("build({0})", (sourceNames != null ? sourceNames.Count : 0)));

      lock (this._receiverLock)
      {
        this.power.hasSetReadyTimeAfterPowerOff = false;
        this.power.hasSetReadyTimeAfterPowerOn = false;

        this.audio.decibelRange = new SOLNOTECRange { min = JBLReceiver.cMin, max = JBLReceiver.cMax, step = JBLReceiver.cStep };
        // The relative step is one 0.5 dB step as a fraction of the 92 dB span: 0.5 / 92, about
        // 0.0054.
        this.audio.relativeRange = new SOLNOTECRange { min = 0, max = 1, step = JBLReceiver.cStep / (JBLReceiver.cMax - JBLReceiver.cMin) };
        this.audio.hasMinIsNegativeInfinity = false;
        this.audio.hasMode = false;
        this.audio.hasSetMode = false;
        this.audio.hasSetToDefault = false;

        this.buildMedia(sourceNames);

        this.buildModes();
      }
    }

    /// <summary>
    /// Returns true only when the command is handled and its value is valid; unknown commands
    /// return false. CPLLCJBL raises onUpdate only when this is true and the value changed.
    /// </summary>
    public bool apply(string name, string value)
    {
      this.onConsole?.Invoke("apply() " + name + " = " + value);

      lock (this._receiverLock)
      {
        switch (name)
        {
          case Lexicon.CMD_POWER:
            // Any power value other than ON maps to Unknown rather than Off.
            SOLNOTECDevicePowerState powerState = (value == Lexicon.ON) ?
              SOLNOTECDevicePowerState.On : SOLNOTECDevicePowerState.Unknown;
            this.power.state = powerState;
            this.isOn = powerState == SOLNOTECDevicePowerState.On;
            return true;
          case Lexicon.CMD_VOLUME:
          case Lexicon.Q_VOLUME:
            double decibels;
            if (!JBLReceiver.toDecibels(value, out decibels)) return false;

            this.audio.decibels = decibels;
            // Maps decibels linearly into 0 to 1 and clamps. Example: device value "800" is -20
            // dB, giving (−20 + 80) / 92, about 0.652.
            this.audio.relative = Math.Max(0, Math.Min(1, (decibels - JBLReceiver.cMin) / (JBLReceiver.cMax - JBLReceiver.cMin)));
            return true;
          case Lexicon.CMD_MUTE:
            if (value != Lexicon.OFF && value != Lexicon.ON) return false;
            this.audio.isMuted = (value == Lexicon.ON);
            return true;
          case Lexicon.CMD_SOURCE:
            int position;
            // The device reports a zero-based position, so position 2 selects node "Source3";
            // positions with no such node are rejected.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out position)) return false;

            string node = JBLReceiver.sourceId(position + 1);
            if (!this.media.nodes.ContainsKey(node)) return false;

            // Replaces the whole active-route table with a single output route, where audio and
            // video follow the same input.
            this.media.activeRoutes = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>
            {
              { JBLReceiver.cOutput, new SOLNOTECMediaDeviceActiveRoute { Video = node, Audio = node } },
            };
            return true;
          case Lexicon.CMD_MODE:
            string mode = JBLModes.name(value);

            // A reported mode missing from the list is added and the supported list republished,
            // so the current mode always appears among the supported ones.
            if (!this._modes.Contains(mode))
            {
              this._modes.Add(mode);
              this.surround.supportedModes = this._modes.ToList();
            }

            this.surround.mode = mode;
            return true;
        }

        return false;
      }
    }

    /**** Volume ****/
    public static bool toDecibels(string value, out double db)
    {
      db = 0;

      int v;
      if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return false;

      db = (v - 1000.0) / 10;
      return true;
    }

    /// <summary>
    /// Rounds to the 0.5 dB step, clamps to −80..+12, then reverses the offset. Example: −20.3 /
    /// 0.5 = −40.6, rounds to −41, giving −20.5 dB and 1000 − 205 = "795". +15 clamps to 12 and
    /// gives "1120". Math.Round rounds halves to even, so 0.25 dB becomes 0.
    /// </summary>
    public static string fromDecibels(double db)
    {
      double clamped = Math.Max(JBLReceiver.cMin, Math.Min(JBLReceiver.cMax, Math.Round(db / JBLReceiver.cStep) * JBLReceiver.cStep));
      return ((int)Math.Round(1000 + clamped * 10)).ToString("000", CultureInfo.InvariantCulture);
    }

    private void sendDecibels(double decibels)
    {
      this.onConsole?.Invoke(String.Format("sDb({0})", decibels));

      this._jbl.command(Lexicon.CMD_VOLUME, JBLReceiver.fromDecibels(decibels));
    }

    /**** Media ****/
    public static string sourceId(int source)
    {
      return String.Format("Source{0}", source);
    }

    /// <summary>
    /// Missing, null or blank names fall back to "HDMI In n". For example, names ["Sat", " "] give
    /// "Sat" for Source1 and "HDMI In 2" for Source2, and Source3 onward use defaults.
    /// </summary>
    private void buildMedia(IList<string> names)
    {
      this.onConsole?.Invoke("buildMedia()");

      List<SOLNOTECMediaDeviceContentAttribute> attributes = new List<SOLNOTECMediaDeviceContentAttribute>
      {
        SOLNOTECMediaDeviceContentAttribute.Video,
        SOLNOTECMediaDeviceContentAttribute.Audio,
      };

      Dictionary<string, SOLNOTECMediaDeviceNode> nodes = new Dictionary<string, SOLNOTECMediaDeviceNode>();
      Dictionary<string, SOLNOTECMediaDeviceConnector> connectors = new Dictionary<string, SOLNOTECMediaDeviceConnector>();
      List<string> sources = new List<string>();

      for (int source = 1; source <= JBLReceiver.cSources; source++)
      {
        string node = JBLReceiver.sourceId(source);

        string name = (names != null && names.Count >= source) ? (names[source - 1] ?? string.Empty).Trim() : string.Empty;
        if (string.IsNullOrEmpty(name)) name = String.Format("HDMI In {0}", source);

        sources.Add(node);

        nodes[node] = new SOLNOTECMediaDeviceNode
        {
          Entity = null,
          Name = name,
          ContentAttributes = attributes,
          SubContainerId = null,
        };

        connectors[node] = new SOLNOTECMediaDeviceConnector
        {
          Name = name,
          Node = node,
          Group = null,
          SlotLabel = String.Format("HDMI {0}", source),
          Type = SOLNOTECMediaDeviceConnectorType.Generic,
          ContentAttributes = attributes,
        };
      }

      // The output node's Entity is carried over from the previous build, so a relink does not
      // lose it.
      string current = (this.media.nodes != null && this.media.nodes.ContainsKey(JBLReceiver.cOutput))
        ? this.media.nodes[JBLReceiver.cOutput].Entity : null;

      nodes[JBLReceiver.cOutput] = new SOLNOTECMediaDeviceNode
      {
        Entity = current,
        Name = "Output",
        ContentAttributes = attributes,
        SubContainerId = null,
      };

      connectors[JBLReceiver.cOutput] = new SOLNOTECMediaDeviceConnector
      {
        Name = "HDMI Out",
        Node = JBLReceiver.cOutput,
        Group = null,
        SlotLabel = null,
        Type = SOLNOTECMediaDeviceConnectorType.Hdmi,
        ContentAttributes = attributes,
      };

      this.media.hasNodeSubContainers = false;
      this.media.nodes = nodes;
      this.media.connectors = connectors;
      this.media.availableRoutes = new Dictionary<string, SOLNOTECMediaDeviceAvailableRoute>
      {
        {
          JBLReceiver.cOutput, new SOLNOTECMediaDeviceAvailableRoute
          {
            VideoSources = sources,
            AudioSources = sources.ToList(),
          }
        },
      };

      // Existing active routes are kept across rebuilds; only a missing table is replaced with an
      // empty one.
      if (this.media.activeRoutes == null)
      {
        this.media.activeRoutes = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>();
      }
    }

    /// <summary>
    /// Uses the output route's video source, falling back to audio. The node id must be "Source"
    /// plus 1 to 10, and the six-character prefix is stripped. Example: "Source3" sends position
    /// "2". Anything else is ignored without sending.
    /// </summary>
    private void route(Dictionary<string, SOLNOTECMediaDeviceActiveRoute> routes)
    {
      this.onConsole?.Invoke(String.Format("route({0})", (routes != null ? routes.Count : 0)));

      SOLNOTECMediaDeviceActiveRoute output;
      if (routes == null || !routes.TryGetValue(JBLReceiver.cOutput, out output) || output == null) return;

      string source = !string.IsNullOrEmpty(output.Video) ? output.Video : output.Audio;
      if (string.IsNullOrEmpty(source) || source == JBLReceiver.cOutput || !source.StartsWith("Source")) return;

      int ordinal;
      if (!int.TryParse(source.Substring(6), out ordinal) || ordinal < 1 || ordinal > JBLReceiver.cSources) return;

      this._jbl.command(Lexicon.CMD_SOURCE, (ordinal - 1).ToString(CultureInfo.InvariantCulture));
    }

    /**** Modes ****/
    private void buildModes()
    {
      this.onConsole?.Invoke("buildModes()");

      foreach (KeyValuePair<string, string> entry in JBLModes.all)
      {
        if (!this._modes.Contains(entry.Value)) this._modes.Add(entry.Value);
      }

      SOLNOTECAudioSurround surround = this.Capabilities.audioSurround ?? new SOLNOTECAudioSurround();
      surround.supportedModes = this._modes.ToList();
      surround.onSetMode = this.setMode;

      this.Capabilities.audioSurround = surround;
    }

    /// <summary>
    /// Translates a display name back to a code; unrecognised names are logged and nothing is sent.
    /// </summary>
    private void setMode(string mode)
    {
      this.onConsole?.Invoke("sMd(" + mode);

      string code = JBLModes.code(mode);
      if (code == null)
      {
        this.onConsole?.Invoke("sMd(" + mode + ") Unrecognised mode");
        return;
      }

      this._jbl.command(Lexicon.CMD_MODE, code);
    }

    /**** Receiver Commands ****/
    private void powerOn()
    {
      this._jbl.command(Lexicon.CMD_POWER, Lexicon.ON);
    }

    private void powerOff()
    {
      this._jbl.command(Lexicon.CMD_POWER, Lexicon.OFF);
    }

    /// <summary>
    /// Toggles from the last reported state; when that state is Unknown the device is told to turn
    /// ON.
    /// </summary>
    private void powerToggle()
    {
      this._jbl.command(Lexicon.CMD_POWER, (this.power.state == SOLNOTECDevicePowerState.On) ? Lexicon.OFF : Lexicon.ON);
    }

    /// <summary>
    /// Press, hold and release handling, including the repeat timer, is delegated to CPLLCJBL.hold.
    /// </summary>
    private void volumeUp(SOLNOTECCommandFunction function)
    {
      this._jbl.hold(Lexicon.CMD_VOLUME, true, function);
    }

    private void volumeDown(SOLNOTECCommandFunction function)
    {
      this._jbl.hold(Lexicon.CMD_VOLUME, false, function);
    }

    private void setDecibels(double decibels)
    {
      this.sendDecibels(decibels);
    }

    /// <summary>
    /// Maps 0 to 1 linearly onto −80..+12 dB. For example, 0.5 gives −80 + 46 = −34 dB, sent as
    /// "660". Out-of-range input is clamped by fromDecibels.
    /// </summary>
    private void setRelative(double relative)
    {
      this.sendDecibels(JBLReceiver.cMin + (relative * (JBLReceiver.cMax - JBLReceiver.cMin)));
    }

    private void mute()
    {
      this._jbl.command(Lexicon.CMD_MUTE, Lexicon.ON);
    }

    private void unmute()
    {
      this._jbl.command(Lexicon.CMD_MUTE, Lexicon.OFF);
    }

    /// <summary>
    /// Sends the device's own toggle value rather than computing it from the stored mute state.
    /// </summary>
    private void toggleMute()
    {
      this._jbl.command(Lexicon.CMD_MUTE, Lexicon.TOGGLE);
    }
  }
}
