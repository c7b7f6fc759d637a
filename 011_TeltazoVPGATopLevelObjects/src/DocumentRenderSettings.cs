/*
 * Holds the document's Blender render options as one persisted JSON string on a hidden,
 * non-editable graph node named "Render Settings". The Value getter turns that string back into
 * settings, falling back to defaults when it is blank, null or malformed. The setter validates,
 * serializes and stores new settings. Configuration also seeds a blank string with the default
 * settings, so Value has JSON to read.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using System.Text.Json;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Stores document-scoped Blender render options in compact JSON so new
    /// settings do not require additional persisted document nodes.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.documentrendersettings", 1)]
    public sealed class DocumentRenderSettings : GraphNode
    {
        private static readonly JsonSerializerOptions CompactJsonOptions = new JsonSerializerOptions();

        [PersistedField(1)]
        private string m_settingsJson = string.Empty;

        public DocumentRenderSettings()
        {
            ConfigureNode();
        }

        public DocumentRenderSettings(PlatformContext parent) : base(parent)
        {
            ConfigureNode();
        }

        public BlenderRenderSettings Value
        {
            get
            {
                if (string.IsNullOrWhiteSpace(m_settingsJson))
                    return new BlenderRenderSettings();

                try
                {
                    // ValidatedCopy runs on every read, so settings come back validated even if
                    // the stored JSON was written without it.
                    return JsonSerializer.Deserialize<BlenderRenderSettings>(
                        m_settingsJson, CompactJsonOptions)?.ValidatedCopy()
                        ?? new BlenderRenderSettings();
                }
                catch (JsonException)
                {
                    return new BlenderRenderSettings();
                }
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                string normalizedJson = JsonSerializer.Serialize(
                    value.ValidatedCopy(), CompactJsonOptions);
                // Comparing the normalized JSON ordinally skips writes that change nothing, so
                // assigning equal settings does not flag the document as modified.
                if (string.Equals(m_settingsJson, normalizedJson, StringComparison.Ordinal))
                    return;

                m_settingsJson = normalizedJson;
                // The modified flag is raised only outside a database operation and only when the
                // parent is a PlatformContext; under any other parent, only the string is updated.
                if (!GlobalCore.InsideDBOperation && Parent is PlatformContext context)
                    context.IsContextModified = true;
            }
        }

        private void ConfigureNode()
        {
            Name = "Render Settings";
            IsNodeVisible = false;
            IsNodeSelectable = false;
            IsNodeNameEditable = false;
            // A blank string is replaced with serialized default settings, the same JSON the
            // getter would otherwise build on demand.
            if (string.IsNullOrWhiteSpace(m_settingsJson))
                m_settingsJson = JsonSerializer.Serialize(
                    new BlenderRenderSettings(), CompactJsonOptions);
        }
    }
}
