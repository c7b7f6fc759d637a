/*
 * Writes baked texture images as separate files under one output directory and returns the
 * forward-slash relative URI a glTF document can reference. Two dictionaries persist across calls
 * on one instance. The first caches the URI per image key, so each key is written once. The second
 * records which key owns each relative path, so a different key that derives the same file name
 * gets a numbered suffix instead of overwriting it. File names come from the source map's parent
 * folder and file stem after sanitizing, plus a role suffix for generated images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    internal sealed class GltfExternalImageWriter
    {
        private readonly string m_outputDirectory;
        /// <summary>
        /// Case-insensitive, so keys that differ only by letter case share a single file and URI.
        /// </summary>
        private readonly Dictionary<string, string> m_uriByImageKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the relative path with platform separators, not the returned URI, matching how
        /// the collision loop looks paths up.
        /// </summary>
        private readonly Dictionary<string, string> m_imageKeyByUri = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public GltfExternalImageWriter(string outputDirectory)
        {
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                throw new ArgumentException("A portable glTF package requires an output directory.", nameof(outputDirectory));
            }

            m_outputDirectory = outputDirectory;

            // Creating the directory here makes any failure to create it surface in the
            // constructor rather than on the first write.
            Directory.CreateDirectory(outputDirectory);
        }

        /// <summary>
        /// Example: a generated key "orm|…" with source "C:\maps\Wood\oak.png" yields
        /// "textures/Wood/oak_orm.png". If another key already holds that path, the loop tries
        /// "oak_orm_2.png", then "oak_orm_3.png", and so on.
        /// </summary>
        public string WriteImage(GltfTextureBaker.BakedImage image, string imageKey, IwTextureMap sourceMap, bool isGeneratedImage)
        {
            string uri;
            if (m_uriByImageKey.TryGetValue(imageKey, out uri))
            {
                return uri;
            }

            string modelFolder = "source-textures";
            string materialNameBase = "texture";
            // Without a source file name, images fall back to folder "source-textures" and base
            // name "texture".
            if (!string.IsNullOrWhiteSpace(sourceMap?.FileName))
            {
                string directory = Path.GetDirectoryName(sourceMap.FileName);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    string name = Path.GetFileName(directory);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        modelFolder = name;
                    }
                }

                string nameBase = Path.GetFileNameWithoutExtension(sourceMap.FileName);
                if (!string.IsNullOrWhiteSpace(nameBase))
                {
                    materialNameBase = nameBase;
                }
            }

            string relativeFolder = Path.Combine("textures", SanitizePathPart(modelFolder));
            // Only "image/jpeg" gets ".jpg"; every other MIME type is written with ".png".
            string extension = image.MimeType == "image/jpeg" ? ".jpg" : ".png";
            string fileNameBase = SanitizePathPart(materialNameBase);
            // The role suffix keeps several images generated from one source, such as ORM and
            // normal maps, from sharing a base name.
            if (isGeneratedImage)
            {
                fileNameBase += GetGeneratedImageSuffix(imageKey);
            }

            string relativePath = Path.Combine(relativeFolder, fileNameBase + extension);
            int suffix = 2;
            while (true)
            {
                string existingImageKey;
                if (!m_imageKeyByUri.TryGetValue(relativePath, out existingImageKey) ||
                    string.Equals(existingImageKey, imageKey, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                relativePath = Path.Combine(relativeFolder, fileNameBase + "_" + suffix + extension);
                suffix++;
            }

            string fullPath = Path.Combine(m_outputDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            // WriteAllBytes replaces any file already at that path, including one from an earlier
            // run.
            File.WriteAllBytes(fullPath, image.Bytes);

            // glTF URIs need forward slashes, so platform backslashes are converted; the path
            // stays relative to the output directory.
            string gltfUri = relativePath.Replace(Path.DirectorySeparatorChar, '/');
            m_uriByImageKey[imageKey] = gltfUri;
            m_imageKeyByUri[relativePath] = imageKey;
            return gltfUri;
        }

        /// <summary>
        /// Prefixes are matched case-insensitively; both base-color-alpha variants map to
        /// "_basecolor", and unknown prefixes get "_generated".
        /// </summary>
        private static string GetGeneratedImageSuffix(string imageKey)
        {
            if (imageKey.StartsWith("orm|", StringComparison.OrdinalIgnoreCase))
            {
                return "_orm";
            }

            if (imageKey.StartsWith("normal|", StringComparison.OrdinalIgnoreCase))
            {
                return "_normalgl";
            }

            if (imageKey.StartsWith("basecolor-alpha|", StringComparison.OrdinalIgnoreCase) ||
                imageKey.StartsWith("basecolor-alpha-ao|", StringComparison.OrdinalIgnoreCase))
            {
                return "_basecolor";
            }

            if (imageKey.StartsWith("occlusion|", StringComparison.OrdinalIgnoreCase))
            {
                return "_occlusion";
            }

            return "_generated";
        }

        /// <summary>
        /// Each input character yields exactly one output character, e.g. "My Wood" becomes
        /// "My_Wood", so only empty input falls back to "texture".
        /// </summary>
        private static string SanitizePathPart(string value)
        {
            var builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.')
                {
                    builder.Append(c);
                }
                else
                {
                    builder.Append('_');
                }
            }

            return builder.Length == 0 ? "texture" : builder.ToString();
        }
    }
}
