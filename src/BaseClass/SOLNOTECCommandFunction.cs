namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// How a held command is given: Low releases (stop), High presses and holds (one step now, then
  /// repeats), Pulse is a single step.
  /// </summary>
  public enum SOLNOTECCommandFunction
  {
    Low,
    High,
    Pulse,
  }
}
