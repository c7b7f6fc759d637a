/*
 * Writes and reads material definitions as JSON. Each document holds a format tag, a version
 * number and a "material" object with every public instance field of the definition, found by
 * reflection. Texture-map fields are recursed into as nested objects of their own public fields.
 * All other fields go through System.Text.Json, with fields included and enums written as names.
 * Files are UTF-8 without a byte-order mark with CRLF line endings, and each material file can
 * have a PNG preview with the same base name beside it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SkiaSharp;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Avalonia.Media.Imaging;
using AvaloniaBitmap = Avalonia.Media.Imaging.Bitmap;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaPixelFormat = Avalonia.Platform.PixelFormat;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// JSON .psmat serializer. Public fields are written and read by reflection.
    /// </summary>
    internal static class MaterialFileSerializer
    {
        public const string FileExtension = ".psmat";

        public const string FileFilter = "Power Surfacing Material (*.psmat)|*.psmat";

        private const string FormatName = "PowerSurfacingMaterial";
        private const int CurrentVersion = 1;

        /// <summary>
        /// A material without a definition raises an error instead of producing an empty file.
        /// </summary>
        public static void Save(string fileName, IwMaterial material)
        {
            if (material is null) throw new ArgumentNullException(nameof(material));
            IwMaterialDefinition definition = material.MaterialDef;
            if (definition is null) throw new InvalidOperationException("The material does not contain a material definition.");
            Save(fileName, definition);
        }

        internal static void Save(string fileName, IwMaterialDefinition definition)
        {
            if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentException("A material file name is required.", nameof(fileName));
            if (definition is null) throw new ArgumentNullException(nameof(definition));
            // GetFullPath comes first so a bare file name still yields a folder, the working
            // directory, instead of an empty string.
            string directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

            JsonObject root = new JsonObject
            {
                ["format"] = FormatName,
                ["version"] = CurrentVersion,
                ["material"] = SerializePublicFields(definition)
            };

            // Line endings are forced to CRLF whatever newline the serializer's indentation used,
            // and the file then ends with one more CRLF.
            string text = NormalizeCrLf(root.ToJsonString(JsonOptions));
            File.WriteAllText(fileName, text + "\r\n", new UTF8Encoding(false));
        }

        /// <summary>
        /// Builds a path that is not yet taken in the given folder from a material name, creating
        /// the folder if needed.
        /// </summary>
        internal static string GetAvailableFilePath(string directory, string materialName)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A Created Materials directory is required.", nameof(directory));
            Directory.CreateDirectory(directory);

            string safeName = materialName ?? string.Empty;
            foreach (char invalid in Path.GetInvalidFileNameChars())
                safeName = safeName.Replace(invalid, '_');

            // For example, "Red/Blue." becomes "Red_Blue." after the replacement loop and then
            // "Red_Blue" here. A name that ends up blank becomes "Material".
            safeName = safeName.Trim().TrimEnd('.', ' ');
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "Material";

            string fileName = Path.Combine(directory, safeName + FileExtension);
            int number = 2;
            // Numbering starts at 2. If "Steel.psmat" or "Steel.png" exists, the next tries are
            // "Steel (2).psmat", then "Steel (3).psmat", and so on.
            while (File.Exists(fileName) || File.Exists(GetPreviewBitmapPath(fileName)))
            {
                fileName = Path.Combine(directory, safeName + " (" + number + ")" + FileExtension);
                number++;
            }

            return fileName;
        }

        /// <summary>
        /// Puts a PNG copy of the preview bitmap beside the material file and returns the PNG's
        /// path; a missing source throws FileNotFoundException.
        /// </summary>
        internal static string SavePreviewBitmap(string materialFileName, string sourceBitmapPath)
        {
            if (string.IsNullOrWhiteSpace(materialFileName)) throw new ArgumentException("A material file name is required.", nameof(materialFileName));
            if (string.IsNullOrWhiteSpace(sourceBitmapPath) || !File.Exists(sourceBitmapPath)) throw new FileNotFoundException("The MDL material preview bitmap is unavailable.", sourceBitmapPath);

            string target = GetPreviewBitmapPath(materialFileName);
            string folder = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);

            if (Path.GetExtension(sourceBitmapPath).Equals(".png", StringComparison.OrdinalIgnoreCase))
            {
                // With overwrite set to false, the copy throws if a preview with that name already
                // exists.
                File.Copy(sourceBitmapPath, target, false);
            }
            else
            {
                using Stream input = File.OpenRead(Path.GetFullPath(sourceBitmapPath));
                // Non-PNG sources are decoded fully on load, and only the first frame is
                // re-encoded as PNG.
                BitmapDecoder decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(decoder.Frames[0]));
                using (Stream stream = File.Create(target))
                    encoder.Save(stream);
            }

            return target;
        }

        internal static string GetPreviewBitmapPath(string materialFileName)
            => Path.ChangeExtension(Path.GetFullPath(materialFileName), ".png");

        public static IwMaterialDefinition Load(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentException("A material file name is required.", nameof(fileName));

            JsonNode node = JsonNode.Parse(File.ReadAllText(fileName));
            if (!(node is JsonObject root)) throw new InvalidDataException("The material file is not a JSON object.");

            string format = root["format"]?.GetValue<string>();
            if (!string.Equals(format, FormatName, StringComparison.Ordinal)) throw new InvalidDataException("The file is not a Power Surfacing material.");

            int version = root["version"]?.GetValue<int>() ?? 0;
            // Only the current version is accepted; a missing version reads as 0 and is rejected.
            if (version < CurrentVersion || version > CurrentVersion) throw new InvalidDataException($"Material file version {version} is not supported.");
            if (!(root["material"] is JsonObject fields)) throw new InvalidDataException("The material file does not contain a material definition.");

            var definition = new IwMaterialDefinition();
            // Which keys are present is recorded before deserializing, because afterwards the
            // fields hold values either way.
            bool hasLegacyIntentionalDoubleSided = fields.ContainsKey("DoubleSided");
            bool hasAuthoredDoubleSided = fields.ContainsKey("DoubleSidedExplicitlyAuthored");
            DeserializePublicFields(fields, definition);
            // In files without the explicit flag, the flag becomes true whenever a DoubleSided key
            // is present at all, whatever its value.
            if (!hasAuthoredDoubleSided) definition.DoubleSidedExplicitlyAuthored = hasLegacyIntentionalDoubleSided;
            // A missing or blank name falls back to the file name without its extension.
            if (string.IsNullOrWhiteSpace(definition.MaterialName)) definition.MaterialName = Path.GetFileNameWithoutExtension(fileName);
            PowderCoatingPresets.RestoreBundledTextures(definition);
            RubberMaterialPresets.RestoreBundledTextures(definition);
            definition.NotifyChanged();
            return definition;
        }

        /// <summary>
        /// Builds a JSON object keyed by field name, writing null field values as JSON null.
        /// </summary>
        private static JsonObject SerializePublicFields(object source)
        {
            var fields = new JsonObject();
            FieldInfo[] publicFields = source.GetType().GetFields(PublicInstanceFields);
            int index;
            for (index = 0; index < publicFields.Length; index++)
            {
                FieldInfo field = publicFields[index];
                object value = field.GetValue(source);
                if (value is null)
                {
                    fields[field.Name] = null;
                }
                else if (field.FieldType == typeof(IwTextureMap))
                {
                    // Texture maps are recursed into field by field instead of being passed to the
                    // serializer, which matches the branch in DeserializePublicFields.
                    fields[field.Name] = SerializePublicFields(value);
                }
                else
                {
                    fields[field.Name] = JsonSerializer.SerializeToNode(value, field.FieldType, JsonOptions);
                }
            }

            return fields;
        }

        /// <summary>
        /// Keys missing from the JSON leave the field's constructed value, and keys with no
        /// matching field are ignored.
        /// </summary>
        private static void DeserializePublicFields(JsonObject source, object destination)
        {
            FieldInfo[] publicFields = destination.GetType().GetFields(PublicInstanceFields);
            int index;
            for (index = 0; index < publicFields.Length; index++)
            {
                FieldInfo field = publicFields[index];
                if (!source.TryGetPropertyValue(field.Name, out JsonNode node)) continue;
                if (node is null)
                {
                    // JSON null clears reference and Nullable fields but leaves plain value-type
                    // fields at their current value instead of failing.
                    if (!field.FieldType.IsValueType || Nullable.GetUnderlyingType(field.FieldType) != null)
                        field.SetValue(destination, null);
                    continue;
                }

                if (field.FieldType == typeof(IwTextureMap))
                {
                    if (!(node is JsonObject textureObject))
                        throw new InvalidDataException("Material field '" + field.Name + "' is not a texture definition.");

                    // A new texture is built each time, replacing any texture the destination
                    // already held.
                    var texture = new IwTextureMap();
                    DeserializePublicFields(textureObject, texture);
                    field.SetValue(destination, texture);
                }
                else
                {
                    // The node goes back through text so the shared options apply, letting enum
                    // fields be read from their names.
                    object value = JsonSerializer.Deserialize(node.ToJsonString(), field.FieldType, JsonOptions);
                    field.SetValue(destination, value);
                }
            }
        }

        private static JsonSerializerOptions CreateJsonOptions()
        {
            // IncludeFields makes nested values serialize their public fields as well as their
            // properties, and the string-enum converter is used in both directions.
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                IgnoreReadOnlyProperties = true,
                WriteIndented = true,
                Converters = { new JsonStringEnumConverter() }
            };
        }

        /// <summary>
        /// Collapses every line break to LF before expanding, so existing CRLFs are not doubled:
        /// "a\nb\r\nc\rd" becomes "a\r\nb\r\nc\r\nd".
        /// </summary>
        private static string NormalizeCrLf(string text)
            => text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");

        private static readonly BindingFlags PublicInstanceFields = BindingFlags.Instance | BindingFlags.Public;
        private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    }
}
