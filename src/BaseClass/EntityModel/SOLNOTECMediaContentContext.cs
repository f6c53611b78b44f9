/*
 * Describes what media a device can capture or present: microphone, camera and display flags, and
 * how suited its speaker is.
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
  [SOLNOTECApi("mediaContentContext")]
  public class SOLNOTECMediaContentContext
  {
    public bool hasMicrophone { get; set; }

    public bool hasVideoCamera { get; set; }

    public bool hasVideoDisplay { get; set; }

    public SOLNOTECMediaContentContextSuitability speaker { get; set; }
  }

  public enum SOLNOTECMediaContentContextSuitability
  {
    None,
    Primary,
  }
}
