/*
 * Reports whether a string is an absolute avares URI naming an asset that Avalonia's AssetLoader
 * can find.
 */
using System;

namespace Teltazo.AvaloniaUI;

public static class WpfResourceHelper
{
    public static bool Exists(string resourceUri)
    {
        if(!Uri.TryCreate(resourceUri,UriKind.Absolute,out Uri uri))
            return false;
        return
            uri.Scheme == "avares" &&
            Avalonia.Platform.AssetLoader.Exists(uri);
    }
}
