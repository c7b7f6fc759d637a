/*
 * Writes a list of named preset settings to one indented JSON file after the user picks a path in
 * a save dialog. The file holds a version, a type label and the entries. Export returns true only
 * when the file is written. A null or empty list, a cancelled dialog, or a caught I/O, permission
 * or serialization error returns false, and the first and last cases show a message box.
 */
using Avalonia.Controls;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.AvaloniaUI;

/// <summary>Exports a preset group to a single readable file.</summary>
internal static class RenderPresetFileExporter
{
    public static bool Export<T>(ApplicationWindow owner,
        string presetType, IReadOnlyList<(string Name, T Settings)> presets, string suggestedFileName)
    {
        // Null and empty lists are treated alike, so no dialog opens when there is nothing to
        // write.
        if (presets == null || presets.Count == 0)
        {
            MessageBox.Show(owner, "There are no presets to export.", "Export presets",
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, 520);
            return false;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export " + presetType + " presets",
            Filter = "Power Surfacing preset files (*.pspreset.json)|*.pspreset.json|JSON files (*.json)|*.json",
            DefaultExt = ".pspreset.json", AddExtension = true, OverwritePrompt = true, FileName = suggestedFileName,
        };
        // ShowDialog yields a nullable bool, so both false and null count as a cancel.
        if (dialog.ShowDialog(owner) != true)
            return false;
        try
        {
            string json = System.Text.Json.JsonSerializer.Serialize(new PresetFile<T>
            {
                PresetType = presetType,
                Presets = presets.Select(preset => new PresetEntry<T> { Name = preset.Name, Settings = preset.Settings }).ToArray(),
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // Collapsing CRLF to LF first and then expanding every LF makes all line endings CRLF.
            // Expanding directly would turn an existing CRLF into CR CR LF.
            json = json.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // The encoder writes UTF-8 without a byte order mark, and the appended CRLF ends the
            // file with a line break.
            File.WriteAllText(dialog.FileName, json + "\r\n", new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
            ex is System.Text.Json.JsonException || ex is NotSupportedException)
        {
            // Only the four filtered exception types reach this message box; any other exception
            // propagates to the caller.
            MessageBox.Show(owner, "Unable to export presets.\n\n" + ex.Message, "Export presets",
                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, 520);
            return false;
        }
    }

    sealed class PresetFile<T>
    {
        /// <summary>
        /// Every written file carries version 1, because nothing here changes the default.
        /// </summary>
        public int Version { get; set; } = 1;
        public string PresetType { get; set; } = string.Empty;
        public IReadOnlyList<PresetEntry<T>> Presets { get; set; } = Array.Empty<PresetEntry<T>>();
    }

    sealed class PresetEntry<T>
    {
        public T? Settings { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
