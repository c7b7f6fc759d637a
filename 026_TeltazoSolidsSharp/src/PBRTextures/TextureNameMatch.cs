namespace PBRTextures;

/// <summary>
///     Result of resolving a texture file name to a <see cref="TextureMapType"/>.
/// </summary>
/// <param name="MaterialName">The name with every recognized suffix removed; empty when the token occupies the whole stem.</param>
/// <param name="MapType">The resolved map type; <see cref="TextureMapType.Unknown"/> when nothing was recognized.</param>
/// <param name="CustomName">
///     The file name stem preserved as typed when <paramref name="MapType"/> is
///     <see cref="TextureMapType.Unknown"/>; <see langword="null"/> when a map type was resolved.
/// </param>
/// <param name="ChannelLayout">
///     The channel layout when the type is <see cref="TextureMapType.Packed"/>, otherwise <see langword="null"/>.
/// </param>
/// <param name="NormalConvention">The normal map convention taken from the alias or from a convention token.</param>
/// <param name="UdimTile">The tile number when a UDIM token was present, otherwise <see langword="null"/>.</param>
/// <param name="Modifiers">Recognized modifier tokens, in file-name order.</param>
/// <param name="MatchedToken">The trailing token the type was resolved from, for diagnostics.</param>
public readonly record struct TextureNameMatch(
    string MaterialName,
    TextureMapType MapType,
    string? CustomName,
    ChannelLayout? ChannelLayout,
    NormalMapConvention NormalConvention,
    int? UdimTile,
    IReadOnlyList<string> Modifiers,
    string? MatchedToken)
{
    /// <summary>
    ///     Gets a value indicating whether the file name resolved to a known map type.
    /// </summary>
    /// <value><see langword="true"/> when <see cref="MapType"/> is anything other than <see cref="TextureMapType.Unknown"/>.</value>
    /// <remarks>
    ///     The map type is the only reliable discriminator: <see cref="MaterialName"/> is
    ///     empty when the suffix started the stem, and <see cref="ChannelLayout"/> is
    ///     <see langword="null"/> whenever the type is not <see cref="TextureMapType.Packed"/>, so neither can
    ///     stand in for it.
    /// </remarks>
    public bool IsMatched
    {
        // Only the map type decides the match, so an empty material name or a null layout on a
        // resolved texture still counts as matched, and a stem kept as custom name never does.
        get => MapType != TextureMapType.Unknown;
    }
}
