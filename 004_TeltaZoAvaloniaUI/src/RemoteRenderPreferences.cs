using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// The "Remote Render" tab's globals, persisted as JSON in local application data.
/// </summary>
internal sealed class RemoteRenderPreferences
{
    /// <summary>Shared folder for all participating installs.</summary>
    public string QueueDirectory { get; set; } = "";

    /// <summary>Unique ID for this install.</summary>
    public string ClientId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Watcher on/off for the whole install.</summary>
    public bool Enabled { get; set; }

    public bool TurntableEnabled { get; set; }

    /// <summary>How finished renders travel back. See <see
    /// cref="RenderDeliveryMode" />.</summary>
    public RenderDeliveryMode Delivery { get; set; }

    /// <summary>ClientIds the user has already been notified about.</summary>
    public List<string> Notified { get; set; } = new();

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lordeDex", "1.0.0.0", "RemoteCycles.json");

    internal static RemoteRenderPreferences Load()
    {
        try
        {
            return RenderQueue.ReadJson<RemoteRenderPreferences>(FilePath);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new RemoteRenderPreferences();   // first run or corrupt -> defaults
        }
    }

    internal void Save() => RenderQueue.WriteJson(FilePath, this);
}
