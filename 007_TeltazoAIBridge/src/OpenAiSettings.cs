/*
 * Holds the service key, model names and base address for requests. Load fills the key and address
 * from environment variables or else a per-user openai.env file. The transcriber and interpreter
 * call EnsureConfigured before each request to check that the key and both model names are
 * present.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Teltazo.AIBridge
{
    public sealed class OpenAiSettings
    {
        public const string DefaultCommandModel = "gpt-4.1-mini";
        public const string DefaultTranscriptionModel = "gpt-4o-mini-transcribe";

        public OpenAiSettings()
        {
        }

        /// <summary>
        /// Load replaces this with the trimmed environment or file value, or with null when neither
        /// has one, and EnsureConfigured then throws.
        /// </summary>
        public string ApiKey = "YOUR_OPENAI_API_KEY";
        /// <summary>
        /// Load does not touch the model fields, so these initializers are the models used unless a
        /// caller sets them.
        /// </summary>
        public string CommandModel = "gpt-5.4";
        public string TranscriptionModel = "gpt-4o-mini-transcribe";
        public string BaseAddress = "https://api.openai.com/v1/";

        /// <summary>
        /// Reads the key and the service's base address from the environment (OPENAI_API_KEY,
        /// OPENAI_BASE_URL) or else from openai.env; a key found in neither is left blank, so
        /// EnsureConfigured says where to set it.
        /// </summary>
        public static OpenAiSettings Load()
        {
            var settings = new OpenAiSettings();
            settings.ApiKey = FirstNonEmpty(Environment.GetEnvironmentVariable("OPENAI_API_KEY"), ReadSettingFileValue("OPENAI_API_KEY"));
            // The environment wins over the file, and the initializer's address is the last
            // fallback, so a loaded address is never blank.
            settings.BaseAddress = FirstNonEmpty(Environment.GetEnvironmentVariable("OPENAI_BASE_URL"), ReadSettingFileValue("OPENAI_BASE_URL"), settings.BaseAddress);
            return settings;
        }

        public void EnsureConfigured()
        {
            if (string.IsNullOrWhiteSpace(ApiKey))
            {
                throw new InvalidOperationException("OpenAI is not configured. Set OPENAI_API_KEY or add it to %LocalAppData%\\Teltazo\\AIBridge\\openai.env.");
            }

            if (string.IsNullOrWhiteSpace(CommandModel) || string.IsNullOrWhiteSpace(TranscriptionModel))
            {
                throw new InvalidOperationException("OpenAI command and transcription model names must be configured.");
            }
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, trimmed; returns null
        /// when all are blank.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return null;
        }

        /// <summary>
        /// The file is re-read for each key. Blank lines, lines starting with #, and lines with no
        /// = or a leading = are skipped. Keys match ignoring case, and the first match wins. The
        /// value is trimmed and stripped of surrounding quotes, so KEY = "value" yields value. Any
        /// read error is swallowed and gives null.
        /// </summary>
        private static string? ReadSettingFileValue(string key)
        {
            try
            {
                var settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Teltazo",
                    "AIBridge",
                    "openai.env");
                if (!File.Exists(settingsPath)) return null;
                foreach (var line in File.ReadAllLines(settingsPath))
                {
                    var trimmed = line?.Trim();
                    if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#")) continue;
                    var separator = trimmed.IndexOf('=');
                    if (separator <= 0) continue;
                    var currentKey = trimmed[..separator].Trim();
                    if (!string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase)) continue;
                    return trimmed[(separator + 1)..].Trim().Trim('"', '\'');
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
