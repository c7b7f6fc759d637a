namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Colour indices a screen-space point writes into the colour field of its packed flags (the
    /// colorIndex argument of <see cref="PrimitiveFlags.MakeFlags"/>); each value is an index into
    /// the viewport palette that UICallbackClass.GetColorPalatte supplies.
    /// </summary>
    public enum materialShadingPreset : byte
    {
        unselectableColorCoded = 1,     // green
        onlyLight = 3,                  // yellow
        symmetryBrep = 5,               // purple
        sketchDiagnostic = 9,           // crease edge colour
        indalidValenceColorCoded = 13,  // singularity vertex colour
        brepPointColorCoded = 15,       // constrained-to-vertex colour
        brepSurfaceColorCoded = 16,     // constrained-to-face colour
        brepCurveColorCoded = 17,       // constrained-to-edge colour
        specificDefaultColorCoded = 21, // standard vertex colour
        lightBlue1 = 36,                // powder blue
        lightBlue = 40,                 // light blue
        lightBlue2 = 43,                // lavender
        brepDiagnostic = 44,            // red
        SpecularMessage1 = 44,          // red: strongest soft-selection weight
        SpecularMessage0 = 48           // orange
    }
}
