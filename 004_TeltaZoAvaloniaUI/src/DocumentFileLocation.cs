/*
 * Turns a chosen document location, given as a POSIX path, a native path or a file URI, into a
 * local file path. TryNormalize does the conversion. ResolvePath wraps it, writes diagnostic
 * records before and after resolving, and throws when the conversion fails.
 */
namespace Teltazo.AvaloniaUI;

public static class DocumentFileLocation
{
    /// <summary>
    /// The string overload re-parses the text as it was supplied (OriginalString), not the Uri's
    /// canonical form.
    /// </summary>
    public static bool TryNormalize(Uri? value, out Uri? location) =>
        TryNormalize(value?.OriginalString, out location);

    public static bool TryNormalize(string? value, out Uri? location)
    {
        location = null;
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (value.StartsWith('/'))
        {
            string posix = string.Join(
                "/", value.Split('/').Select(Uri.EscapeDataString));
            return Uri.TryCreate("file://" + posix, UriKind.Absolute,
                out location);
        }
        // Any other input must parse as an absolute file URI that has no query and no fragment.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !uri.IsFile ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            return false;
        location = new Uri(uri.AbsoluteUri, UriKind.Absolute);
        return true;
    }

    public static string ResolvePath(string? value, string source)
    {
        string format = value?.StartsWith("file:", StringComparison.OrdinalIgnoreCase) == true
            ? "file-uri"
            : value?.StartsWith('/') == true
                ? "native-posix"
                : "native-path";
        Teltazo.VPGATopLevelObjects.DocumentFileDiagnostics.Write(
            "resolve", value, $"source={source} format={format}");
        if (!TryNormalize(value, out var location))
            throw new ArgumentException(
                "The selected document location is not an absolute local file path or file:// URI.");
        string path = location!.LocalPath;
        Teltazo.VPGATopLevelObjects.DocumentFileDiagnostics.Write(
            "resolved", path,
            $"source={source} extension={System.IO.Path.GetExtension(path)}");
        return path;
    }
}
