using PBRTextures;

namespace PBRTextures;

/// <summary>
/// Describes one physical texture file and the production assumptions needed to
/// assign it correctly to a material.
/// </summary>
public sealed class TextureMap
{
    private ColorSpace? _colorSpace;
    private TextureChannel? _channel;

    public TextureMap(string filePath, TextureMapType mapType = TextureMapType.Unknown)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Relative paths resolve against the current directory at construction time.
        FilePath = Path.GetFullPath(filePath);
        MapType = mapType;
    }

    public string FilePath { get; }
    public string FileName => Path.GetFileName(FilePath);
    public string DirectoryPath => Path.GetDirectoryName(FilePath)!;
    public string Extension => Path.GetExtension(FilePath).ToLowerInvariant();

    public TextureMapType MapType { get; }

    /// <summary>
    /// A stable, user-provided name for custom channels. Custom inputs cannot be
    /// inferred reliably because vendors and render engines choose their own names.
    /// </summary>
    public string? CustomName { get; init; }

    public ColorSpace ColorSpace
    {
        // An explicit value always wins. Otherwise it is derived from MapType on every read.
        get => _colorSpace ?? MapType.DefaultColorSpace();
        init => _colorSpace = value;
    }

    public TextureChannel Channel
    {
        // The default depends on Image, so it can change after Refresh.
        get => _channel ?? DefaultChannel();
        init => _channel = value;
    }

    /// <summary>
    /// For packed textures only. Describes the channel layout of the packed file.
    /// </summary>
    public ChannelLayout? ChannelLayout { get; init; }

    public NormalMapConvention NormalConvention { get; init; }

    /// <summary>
    /// Optional material/output name this texture belongs to.
    /// </summary>
    public string? MaterialName { get; init; }

    /// <summary>
    /// Explicit or detected UDIM tile number, if present in the file name.
    /// </summary>
    public int? UdimTile { get; init; }

    public IReadOnlyList<string> Modifiers { get; init; } = Array.Empty<string>();

    /// <summary>
    /// -1 means the file has not been checked yet or was missing at the last Refresh.
    /// </summary>
    public long FileSizeBytes { get; private set; } = -1;
    public DateTime? LastWriteTimeUtc { get; private set; }
    public ImageInfo? Image { get; private set; }

    /// <summary>
    /// Hits the file system on every call, independently of the cached fields.
    /// </summary>
    public bool Exists => File.Exists(FilePath);
    public (int Width, int Height)? Resolution => Image is { IsValid: true } image ? (image.Width, image.Height) : null;

    /// <summary>
    /// Standard map types key by type alone, so two maps of the same type share a key.
    /// </summary>
    public string Key => MapType switch
    {
        TextureMapType.Packed => "packed:" + (ChannelLayout?.Signature ?? FileName),
        TextureMapType.Custom => "custom:" + (CustomName ?? FileName),
        _ => MapType.ToString()
    };

    public string DisplayName => MapType switch
    {
        TextureMapType.Packed => ChannelLayout?.Name ?? "Packed",
        TextureMapType.Custom => CustomName ?? "Custom",
        _ => MapType.ToString()
    };

    /// <summary>
    /// Returns true whenever the file exists, even if the header is unreadable. With
    /// readImageMetadata false, Image keeps its previous value.
    /// </summary>
    public bool Refresh(bool readImageMetadata = true)
    {
        FileInfo info = new(FilePath);
        if (!info.Exists)
        {
            FileSizeBytes = -1;
            LastWriteTimeUtc = null;
            Image = null;
            return false;
        }

        FileSizeBytes = info.Length;
        LastWriteTimeUtc = info.LastWriteTimeUtc;

        if (readImageMetadata)
            Image = ImageHeaderReader.TryRead(FilePath, out ImageInfo imageInfo)
                ? imageInfo
                : null;

        return true;
    }

    public static TextureMap FromFile(
        string filePath,
        TextureMapType mapType = TextureMapType.Unknown,
        bool readImageMetadata = true)
    {
        TextureMap map = new(filePath, mapType);
        // A missing file does not throw. The map just keeps its "not found" state.
        map.Refresh(readImageMetadata);
        return map;
    }

    private TextureChannel DefaultChannel()
    {
        if (MapType == TextureMapType.Packed)
            return TextureChannel.Rgba;

        if (MapType.IsScalar())
            return TextureChannel.Red;

        // Without a readable header, Image is null and Rgb is chosen.
        return Image?.HasAlpha == true ? TextureChannel.Rgba : TextureChannel.Rgb;
    }

    public override string ToString()
        => Image is { IsValid: true } image
            ? $"{DisplayName}: {FileName} ({image})"
            : $"{DisplayName}: {FileName}";
}
