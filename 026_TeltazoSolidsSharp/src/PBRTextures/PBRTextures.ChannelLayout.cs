namespace PBRTextures;

/// <summary>Describes how a set of maps are packed into the RGB(A) channels of a single packed texture. Packed maps
/// reduce the number of texture lookups at shading time, at the cost of each channel being usable only by a single
/// logical map. Only channels that carry data are assigned; unused channels are <see cref="TextureMapType.Unknown"/>.</summary>
public sealed class ChannelLayout : IEquatable<ChannelLayout>
{
    /// <summary>Standard metallic-roughness packing in <c>R=AO, G=Roughness, B=Metallic</c> order.</summary>
    public static ChannelLayout Orm { get; } = new( TextureMapType.AmbientOcclusion, TextureMapType.Roughness, TextureMapType.Metallic, TextureMapType.Unknown, "ORM" );

    /// <summary><c>R=AO, G=Roughness, B=Metallic</c>; identical channel order to <see cref="Orm"/> under a different
    /// name.</summary>
    public static ChannelLayout Arm { get; } = new( TextureMapType.AmbientOcclusion, TextureMapType.Roughness, TextureMapType.Metallic, TextureMapType.Unknown, "ARM" );

    /// <summary><c>R=Roughness, G=Metallic, B=AO</c>.</summary>
    public static ChannelLayout Rma { get; } = new( TextureMapType.Roughness, TextureMapType.Metallic, TextureMapType.AmbientOcclusion, TextureMapType.Unknown, "RMA" );

    /// <summary><c>R=Metallic, G=Roughness, B=AO</c>.</summary>
    public static ChannelLayout Mra { get; } = new( TextureMapType.Metallic, TextureMapType.Roughness, TextureMapType.AmbientOcclusion, TextureMapType.Unknown, "MRA" );

    /// <summary><c>R=Metallic, G=AO, B=Roughness</c> authoring convention.</summary>
    public static ChannelLayout Mar { get; } = new( TextureMapType.Metallic, TextureMapType.AmbientOcclusion, TextureMapType.Roughness, TextureMapType.Unknown, "MAR" );

    /// <summary>glTF metallic-roughness packing; green is roughness and blue is metallic, and <c>R</c> is
    /// unused.</summary>
    public static ChannelLayout GltfMetallicRoughness { get; } = new( TextureMapType.Unknown, TextureMapType.Roughness, TextureMapType.Metallic, TextureMapType.Unknown, "MetallicRoughness" );

    /// <summary>Unity-style metallic mask: <c>R=Metallic</c>, <c>G=Occlusion</c>, <c>B</c> unused,
    /// <c>A=Smoothness</c>. Note that Unity uses Smoothness (not Roughness) in the alpha channel.</summary>
    public static ChannelLayout UnityMask { get; } = new( TextureMapType.Metallic, TextureMapType.AmbientOcclusion, TextureMapType.Unknown, TextureMapType.Smoothness, "UnityMask" );

    /// <summary>Initializes a new <see cref="ChannelLayout"/>.</summary>
    /// <param name="red">The map assigned to the red channel; pass <see cref="TextureMapType.Unknown"/> for an unused channel.</param>
    /// <param name="green">The map assigned to the green channel; pass <see cref="TextureMapType.Unknown"/> for an unused channel.</param>
    /// <param name="blue">The map assigned to the blue channel; pass <see cref="TextureMapType.Unknown"/> for an unused channel.</param>
    /// <param name="alpha">The map assigned to the alpha channel; pass <see cref="TextureMapType.Unknown"/> if the layout has no alpha data.</param>
    /// <param name="name">An optional human-readable name; when omitted the layout is identified by its <see cref="Signature"/>.</param>
    public ChannelLayout( TextureMapType red, TextureMapType green, TextureMapType blue, TextureMapType alpha = TextureMapType.Unknown, string? name = null )
    {
        // Channel assignments must be stored before Name, since the fallback name is read from
        // Signature.
        this.Red   = red;
        this.Green = green;
        this.Blue  = blue;
        this.Alpha = alpha;
        // A null name falls back to the signature, so Name is never null.
        this.Name  = name ?? this.Signature;
    }

    /// <summary>Gets a human-readable name for this layout (for example <c>"ORM"</c>), falling back to the channel
    /// <see cref="Signature"/> when no name is supplied.</summary>
    public string Name { get; }

    /// <summary>Gets the semantic map type (or <see cref="TextureMapType.Unknown"/> when unused) packed into the red
    /// channel.</summary>
    public TextureMapType Red { get; }

    /// <summary>Gets the semantic map type (or <see cref="TextureMapType.Unknown"/> when unused) packed into the green
    /// channel.</summary>
    public TextureMapType Green { get; }

    /// <summary>Gets the semantic map type (or <see cref="TextureMapType.Unknown"/> when unused) packed into the blue
    /// channel.</summary>
    public TextureMapType Blue { get; }

    /// <summary>Gets the semantic map type (or <see cref="TextureMapType.Unknown"/> when unused) packed into the alpha
    /// channel.</summary>
    public TextureMapType Alpha { get; }

    /// <summary>Gets the semantic map type carried by the specified channel.</summary>
    /// <param name="channel">The channel to query.</param>
    /// <returns>The packed <see cref="TextureMapType"/>, or <see cref="TextureMapType.Unknown"/> for an unused or
    /// <see cref="TextureChannel.None"/> channel.</returns>
    public TextureMapType this[TextureChannel channel] => channel switch
    {
        TextureChannel.Red => this.Red,
        TextureChannel.Green => this.Green,
        TextureChannel.Blue => this.Blue,
        TextureChannel.Alpha => this.Alpha,
        _ => TextureMapType.Unknown,
    };

    /// <summary>Gets the packed map types (skipping unused channels) in <c>R, G, B, A</c> order.</summary>
    public IEnumerable<TextureMapType> PackedTypes
    {
        // Yields lazily on each enumeration; a map packed into two channels appears twice.
        get
        {
            // Unknown marks an unused channel and is never yielded.
            if( this.Red != TextureMapType.Unknown ) yield return this.Red;
            if( this.Green != TextureMapType.Unknown ) yield return this.Green;
            if( this.Blue != TextureMapType.Unknown ) yield return this.Blue;
            if( this.Alpha != TextureMapType.Unknown ) yield return this.Alpha;
        }
    }

    /// <summary>Determines whether the specified map type is packed into any channel of this layout.</summary>
    /// <param name="type">The map type to look for.</param>
    /// <returns><c>true</c> if the map type occupies at least one channel; otherwise <c>false</c>. Always
    /// <c>false</c> for <see cref="TextureMapType.Unknown"/>.</returns>
    public bool Contains( TextureMapType type )
        => type != TextureMapType.Unknown && ( this.Red == type || this.Green == type || this.Blue == type || this.Alpha == type );

    /// <summary>Tries to find which channel the specified map type occupies.</summary>
    /// <param name="type">The map type to look for.</param>
    /// <param name="channel">When this method returns <c>true</c>, the channel holding the map type; otherwise
    /// <see cref="TextureChannel.None"/>.</param>
    /// <returns><c>true</c> if the map type is packed into this layout; otherwise <c>false</c>.</returns>
    public bool TryGetChannel( TextureMapType type, out TextureChannel channel )
    {
        // Unknown is rejected first so an unused channel is never reported as a match.
        if( type != TextureMapType.Unknown )
        {
            // Channels are checked in R, G, B, A order, so a type packed twice reports its first
            // channel.
            if( this.Red == type )
            {
                channel = TextureChannel.Red;
                return true;
            }
            if( this.Green == type )
            {
                channel = TextureChannel.Green;
                return true;
            }
            if( this.Blue == type )
            {
                channel = TextureChannel.Blue;
                return true;
            }
            if( this.Alpha == type )
            {
                channel = TextureChannel.Alpha;
                return true;
            }
        }

        // The out value is set to None on every failure path, including when type is Unknown.
        channel = TextureChannel.None;
        return false;
    }

    /// <summary>Gets a stable signature identifying this layout by its channel assignments, independent of the
    /// display <see cref="Name"/>.</summary>
    public string Signature => $"{this.Red}|{this.Green}|{this.Blue}|{this.Alpha}";

    /// <summary>Determines whether the specified <see cref="ChannelLayout"/> is equal to the current one.</summary>
    /// <param name="other">The other layout, or <c>null</c>.</param>
    /// <returns><c>true</c> if both layouts assign the same map types to the same channels; otherwise
    /// <c>false</c>. Layouts are compared by channel assignments only, not by <see cref="Name"/>.</returns>
    public bool Equals( ChannelLayout? other ) => other is not null && this.Red == other.Red && this.Green == other.Green && this.Blue == other.Blue && this.Alpha == other.Alpha;

    /// <inheritdoc/>
    public override bool Equals( object? obj ) => this.Equals( obj as ChannelLayout );

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine( this.Red, this.Green, this.Blue, this.Alpha );

    /// <inheritdoc/>
    public override string ToString() => this.Name;
}
