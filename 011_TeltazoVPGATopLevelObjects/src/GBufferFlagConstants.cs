namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Codes a screen-space point writes into the 4-bit field of its packed flags (the last
    /// argument of <see cref="PrimitiveFlags.MakeFlags"/>) to pick its colour in the G-buffer.
    /// Code 7 is the soft-selection / sketch-hover colour.
    /// </summary>
    public enum GBufferFlagConstants : byte
    {
        defaultColor = 0,
        highlightedComponent = 1,
        customColor = 2
    }
}
