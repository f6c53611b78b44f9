/*
 * Routing model for a media device: nodes keyed by id, the connectors on them, the sources each
 * output node may take, and the sources routed now. onRoute is the callback through which a host
 * asks the device for new routes, and activeRoutes is where the device reports the result.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
  /// <summary>
  /// Nodes, connectors and routes are keyed by node id.
  /// </summary>
  [SOLNOTECApi("mediaDevice")]
  public class SOLNOTECMediaDevice
  {
    /// <summary>
    /// Receives the requested routes keyed by output node. The receiver join sets Video and Audio
    /// to the same source, and the device tests expect an unknown output or an unknown source to
    /// send nothing.
    /// </summary>
    public Action<Dictionary<string, SOLNOTECMediaDeviceActiveRoute>> onRoute;

    public Dictionary<string, SOLNOTECMediaDeviceNode> nodes { get; set; }

    public Dictionary<string, SOLNOTECMediaDeviceConnector> connectors { get; set; }

    public Dictionary<string, SOLNOTECMediaDeviceAvailableRoute> availableRoutes { get; set; }

    public Dictionary<string, SOLNOTECMediaDeviceActiveRoute> activeRoutes { get; set; }

    public bool hasNodeSubContainers { get; set; }
  }

  [SOLNOTECApi("mediaDeviceNode")]
  public class SOLNOTECMediaDeviceNode
  {
    /// <summary>
    /// The extension tests expect the receiver's slot node to carry the controller id from the
    /// creation args.
    /// </summary>
    public string Entity { get; set; }

    public string Name { get; set; }

    public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }

    public string SubContainerId { get; set; }
  }

  [SOLNOTECApi("mediaDeviceConnector")]
  public class SOLNOTECMediaDeviceConnector
  {
    public string Name { get; set; }

    public string Node { get; set; }

    public string Group { get; set; }

    public string SlotLabel { get; set; }

    public SOLNOTECMediaDeviceConnectorType Type { get; set; }

    public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }
  }

  public enum SOLNOTECMediaDeviceConnectorType
  {
    Generic,
    Hdmi,
  }

  public enum SOLNOTECMediaDeviceContentAttribute
  {
    Video,
    Audio,
  }

  /// <summary>
  /// The sources routed to an output node.
  /// </summary>
  [SOLNOTECApi("mediaDeviceActiveRoute")]
  public class SOLNOTECMediaDeviceActiveRoute
  {
    /// <summary>
    /// Either one may be null; when the receiver join publishes a route it uses Video and falls
    /// back to Audio.
    /// </summary>
    public string Video { get; set; }

    public string Audio { get; set; }
  }

  /// <summary>
  /// The sources an output node can take.
  /// </summary>
  [SOLNOTECApi("mediaDeviceAvailableRoute")]
  public class SOLNOTECMediaDeviceAvailableRoute
  {
    public List<string> VideoSources { get; set; }

    public List<string> AudioSources { get; set; }
  }
}
