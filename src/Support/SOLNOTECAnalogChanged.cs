namespace SOLNOTEC.Support
{
    /// <summary>
    /// Delivers a new analog value.
    /// </summary>
    public delegate void SOLNOTECAnalogChanged(ushort analog);
}
