namespace PBRTextures;

/// <summary>
/// A resolved reference to a specific channel of a specific map. It answers the question every
/// renderer has: "what value goes into <i>this</i> property of <i>this</i> shader?" — and it
/// deals honestly with the two real-world wrinkles: the property may live in another map
/// (a roughness map packed into the metallic map's alpha) and the property may be
/// complementary (glossiness is the inverse of roughness).
/// </summary>
public readonly record struct TextureMapReference(TextureMap Map, TextureChannel Channel, bool Invert = false)
{
    /// <summary>
    /// Appends " (inverted)" only when Invert is set, so a plain reference prints as just file name
    /// and channel, for example "rough.png.A".
    /// </summary>
    public override string ToString() => $"{Map.FileName}.{Channel}{(Invert ? " (inverted)" : string.Empty)}";
}

/// <summary>One finding from <see cref="PBRTexture.Validate"/>.</summary>
public readonly record struct TextureValidationIssue(ValidationSeverity Severity, string Message, TextureMap? Map = null)
{
    /// <summary>
    /// Only severity and message are printed; the map, if any, is left out of the text.
    /// </summary>
    public override string ToString() => $"[{Severity}] {Message}";
}
