/*
 * Stores the tunnel id, an auto-reconnect flag and an API key in settings.json. The key is
 * encrypted with Windows DPAPI for the current user and saved as base64. Save validates its input,
 * either encrypts a new key or keeps the previous one, and replaces the file through a temporary
 * copy. Load reads the file back and checks it, and ReadKey decrypts the key. ImportPreviousSetup
 * makes a first settings file from an older config and key file, but only when no settings file
 * exists yet.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PowerSurfacing.Automation;

public sealed class McpTunnelConfigurationStore
{
    /// <summary>
    /// Save and ReadKey must use the same entropy, or keys already stored can no longer be
    /// decrypted.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PowerSurfacing.McpTunnel.v1");

    public McpTunnelConfigurationStore(string? directory = null)
    {
        DirectoryPath = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PowerSurfacing", "McpTunnel", "Managed");
    }

    public string DirectoryPath { get; }
    private string SettingsPath => Path.Combine(DirectoryPath, "settings.json");

    public McpTunnelSettings Load()
    {
        // A missing file yields empty settings rather than an error. A file that exists but is
        // invalid throws.
        if (!File.Exists(SettingsPath)) return new("", false, "");
        var settings = JsonSerializer.Deserialize<McpTunnelSettings>(File.ReadAllText(SettingsPath))
            ?? throw new InvalidDataException("Tunnel settings are empty.");
        ValidateId(settings.TunnelId);
        if (string.IsNullOrEmpty(settings.ProtectedApiKey)) throw new InvalidDataException("Tunnel credentials are missing.");
        return settings;
    }

    public McpTunnelSettings Save(string tunnelId, string? newKey, bool autoReconnect, McpTunnelSettings previous)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The bundled tunnel launcher requires Windows.");
        tunnelId = tunnelId.Trim();
        ValidateId(tunnelId);
        // A null or blank newKey keeps the stored encrypted key, so the id or flag can be changed
        // without entering the key again.
        var protectedKey = previous.ProtectedApiKey;
        if (!string.IsNullOrWhiteSpace(newKey))
        {
            newKey = newKey.Trim();
            // After trimming, the key must start with "sk-", must not start with "sk-admin-", must
            // be 20 to 1024 characters long and must contain no whitespace.
            if (!newKey.StartsWith("sk-", StringComparison.Ordinal) || newKey.StartsWith("sk-admin-", StringComparison.Ordinal) || newKey.Length is < 20 or > 1024 || newKey.Any(char.IsWhiteSpace))
                throw new ArgumentException("Enter a runtime API key with Tunnels Read and Use permissions, not an administrator key.");
            var bytes = Encoding.UTF8.GetBytes(newKey);
            try { protectedKey = Convert.ToBase64String(ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        // With no new key and no previous key, nothing can be saved.
        if (protectedKey.Length == 0) throw new ArgumentException("Enter a runtime API key before saving the tunnel setup.");
        var settings = new McpTunnelSettings(tunnelId, autoReconnect, protectedKey);
        Directory.CreateDirectory(DirectoryPath);
        // The temporary name is unique for each save and sits beside the target. The move with
        // overwrite replaces the settings in one step, and the finally block removes the temporary
        // file if the write or the move fails.
        var temporary = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            WriteText(temporary, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, SettingsPath, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return settings;
    }

    public string ReadKey(McpTunnelSettings settings)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Unprotect throws if the data was protected by another user or with different entropy.
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(settings.ProtectedApiKey), Entropy, DataProtectionScope.CurrentUser);
        try { return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public McpTunnelSettings ImportPreviousSetup()
    {
        // An existing settings file always wins, so importing happens at most once.
        if (File.Exists(SettingsPath)) return Load();
        var previousConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "tunnel-client", "power-surfacing-studio.yaml");
        var previousKey = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PowerSurfacing", "McpTunnel", "ControlPlaneApiKey.txt");
        if (!OperatingSystem.IsWindows() || !File.Exists(previousConfig) || !File.Exists(previousKey))
            return new("", false, "");
        // The file is parsed as JSON. A missing property makes GetProperty throw
        // KeyNotFoundException.
        using var document = JsonDocument.Parse(File.ReadAllText(previousConfig));
        var control = document.RootElement.GetProperty("control_plane");
        // The setup is imported only if the base URL, with trailing slashes removed, matches
        // exactly and api_key points to the key file as "file:" plus its path, compared
        // case-insensitively.
        if (control.GetProperty("base_url").GetString()?.TrimEnd('/') != "https://api.openai.com"
            || !string.Equals(control.GetProperty("api_key").GetString(), "file:" + previousKey, StringComparison.OrdinalIgnoreCase))
            return new("", false, "");
        // Import goes through Save, so the tunnel id and the key text must pass the same checks.
        // Reconnecting automatically starts off.
        return Save(control.GetProperty("tunnel_id").GetString() ?? "", File.ReadAllText(previousKey), false, new("", false, ""));
    }

    internal static void ValidateId(string id)
    {
        // "tunnel_" followed by 16 to 64 ASCII letters or digits passes. Fifteen characters, or
        // any underscore after the prefix, fails.
        if (string.IsNullOrEmpty(id) || !Regex.IsMatch(id, @"^tunnel_[A-Za-z0-9]{16,64}$", RegexOptions.CultureInvariant))
            throw new ArgumentException("Enter the tunnel ID from OpenAI Platform tunnel settings.");
    }

    internal static void WriteText(string path, string text)
        => File.WriteAllText(path, text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n") + "\r\n", new UTF8Encoding(false));
}
