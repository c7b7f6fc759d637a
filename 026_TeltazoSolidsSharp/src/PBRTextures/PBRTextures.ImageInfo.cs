namespace PBRTextures;

/// <summary>Describes the properties of a decoded or encoded image: its dimensions, pixel format, and color depth.
/// This is used to generically describe textures regardless of the codec or container they came from.</summary>
public readonly record struct ImageInfo
{
    /// <summary>Initializes a new <see cref="ImageInfo"/> instance.</summary>
    /// <param name="format">The decoded/encoded image format.</param>
    /// <param name="width">The image width in pixels.</param>
    /// <param name="height">The image height in pixels.</param>
    /// <param name="bitsPerChannel">The number of bits per color/alpha channel (for example 8, 10, 16, or 32).</param>
    /// <param name="channels">The number of channels per pixel (for example 1, 2, 3, or 4).</param>
    /// <param name="hasAlpha">Whether the image carries meaningful alpha data.</param>
    /// <param name="isCompressed">Whether the image is stored in a block-compressed GPU format (BC7, ETC2, …).</param>
    public ImageInfo(
        ImageFormat format,
        int width,
        int height,
        int bitsPerChannel = 8,
        int channels      = 0,
        bool hasAlpha      = false,
        bool isCompressed  = false )
    {
        // Values are stored unchecked; zero or negative sizes are allowed and reported through
        // IsValid.
        this.Format         = format;
        this.Width          = width;
        this.Height         = height;
        this.BitsPerChannel = bitsPerChannel;
        // Zero means unknown channel count and makes BitsPerPixel zero.
        this.Channels       = channels;
        this.HasAlpha       = hasAlpha;
        this.IsCompressed   = isCompressed;
    }

    /// <summary>Gets the decoded/encoded image format.</summary>
    public ImageFormat Format { get; init; }

    /// <summary>Gets the image width in pixels.</summary>
    public int Width { get; init; }

    /// <summary>Gets the image height in pixels.</summary>
    public int Height { get; init; }

    /// <summary>Gets the number of bits per color/alpha channel (for example 8, 10, 16, or 32).</summary>
    public int BitsPerChannel { get; init; }

    /// <summary>Gets the number of channels per pixel (for example 1, 2, 3, or 4). A value of <c>0</c> indicates the
    /// channel count is unknown.</summary>
    public int Channels { get; init; }

    /// <summary>Gets a value indicating whether the image carries meaningful alpha data.</summary>
    public bool HasAlpha { get; init; }

    /// <summary>Gets a value indicating whether the image is stored in a block-compressed GPU format (BC7, ETC2, …).</summary>
    public bool IsCompressed { get; init; }

    /// <summary>Gets the bits per pixel of the image, computed as <c>BitsPerChannel * Channels</c>.</summary>
    public int BitsPerPixel => this.BitsPerChannel * this.Channels;

    /// <summary>Gets a value indicating whether the image is square (width equals height).</summary>
    public bool IsSquare => this.Width > 0 && this.Width == this.Height;

    /// <summary>Gets a value indicating whether both dimensions are powers of two (required, or preferred, by many
    /// real-time GPU pipelines).</summary>
    public bool IsPowerOfTwo => IsPow2( this.Width ) && IsPow2( this.Height );

    /// <summary>Gets a value indicating whether the dimensions are valid (both strictly positive).</summary>
    public bool IsValid => this.Width > 0 && this.Height > 0;

    /// <summary>Gets the total number of pixels in the image.</summary>
    public long PixelCount => (long)this.Width * this.Height;

    /// <summary>Gets the aspect ratio of the image (width divided by height), or <c>0</c> when the height is unknown.</summary>
    public double AspectRatio => this.Height <= 0 ? 0d : (double)this.Width / this.Height;

    /// <summary>
    /// A power of two has one set bit, so clearing the lowest set bit leaves zero: 1024 &amp; 1023
    /// is 0, 768 &amp; 767 is 512. Zero and negatives are excluded by the first test.
    /// </summary>
    private static bool IsPow2( int value ) => value > 0 && ( value & ( value - 1 ) ) == 0;

    /// <inheritdoc/>
    /// <remarks>Produces a compact human-readable description such as <c>"1024x1024 Bc7UnormSrgb 8-bit"</c>.</remarks>
    public override string ToString()
    {
        // Sizes are omitted unless both are positive, so a default instance still prints its
        // format.
        if( !this.IsValid )
        {
            return $"{this.Format} (unknown size)";
        }

        // The depth suffix is dropped when BitsPerChannel is zero or negative, as in "512x512
        // Png".
        var bits = this.BitsPerChannel > 0 ? $" {this.BitsPerChannel}-bit" : string.Empty;
        return $"{this.Width}x{this.Height} {this.Format}{bits}";
    }
}
