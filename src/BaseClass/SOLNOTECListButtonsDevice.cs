namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// A device whose buttons are shown as a list; coverType is how the list is drawn.
  /// </summary>
  public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
  {
    public string coverType { get; set; }
  }
}
