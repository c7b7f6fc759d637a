using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Persists the last turntable settings, so the turntable and animation windows open with the
/// frame count, timing and output folder used last time.
/// </summary>
internal static class TurntableRenderSettingsStore
{
    private const string FileName = "TurntableRenderSettings.json";

    /// <summary>
    /// A missing or unreadable file gives the defaults; a blank output folder becomes the user's
    /// Videos folder.
    /// </summary>
    public static TurntableRenderSettings Load()
    {
        TurntableRenderSettings settings = null;
        try
        {
            string path = GetPersistencePath();
            if (File.Exists(path))
                settings = JsonSerializer.Deserialize<TurntableRenderSettings>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        settings ??= new TurntableRenderSettings();
        if (string.IsNullOrWhiteSpace(settings.OutputParentDirectory))
            settings.OutputParentDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Power Surfacing", "Turntables");
        return settings;
    }

    /// <summary>
    /// Write failures are swallowed; the settings then apply to this session only.
    /// </summary>
    public static void Save(TurntableRenderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            string path = GetPersistencePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string GetPersistencePath() => Path.Combine(GlobalCore.GetLocalUserAppDataPath(), FileName);
}
