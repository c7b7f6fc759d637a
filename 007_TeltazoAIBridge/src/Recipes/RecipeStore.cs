/*
 * Keeps recipes as JSON files in one directory, by default under local application data, with each
 * file named after the recipe's name after invalid file-name characters are replaced. Get first
 * tries that exact file and, if it is not there, scans every file through List, which skips files
 * that fail to load and sorts the rest by name. Save and Delete use the same file-name rule, and
 * files that lack a name take theirs from the file name when loaded. Serialization is handed to
 * RecipeJson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Teltazo.AIBridge;

namespace Teltazo.AIBridge.Recipes
{
    /// <summary>
    /// File-backed store at %LocalAppData%\Teltazo\AIBridge\Recipes\*.json
    /// </summary>
    public sealed class RecipeStore
    {
        private readonly string _directory;

        /// <summary>
        /// A null directory selects the default path; the directory is created at once, so
        /// construction can throw on I/O errors.
        /// </summary>
        public RecipeStore(string directory = null)
        {
            _directory = directory ?? GetDefaultDirectory();
            Directory.CreateDirectory(_directory);
        }

        public string DirectoryPath
        {
            get { return _directory; }
        }

        public static string GetDefaultDirectory()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "Teltazo", "AIBridge", "Recipes");
        }

        /// <summary>
        /// Only top-level *.json files are read; a file that throws while being read or parsed is
        /// skipped silently, and null results are dropped.
        /// </summary>
        public IReadOnlyList<RecipeDefinition> List()
        {
            List<RecipeDefinition> result = new List<RecipeDefinition>();
            if (!Directory.Exists(_directory))
            {
                return result;
            }

            foreach (string file in Directory.EnumerateFiles(_directory, "*.json", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    RecipeDefinition recipe = LoadFromFile(file);
                    if (recipe != null)
                    {
                        result.Add(recipe);
                    }
                }
                catch
                {
                    // Skip unreadable recipe files.
                }
            }

            return System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(result, r => r.Name, StringComparer.OrdinalIgnoreCase));
        }

        public RecipeDefinition Get(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // The fast path depends on the file name matching the sanitized name; it returns
            // whatever recipe that file holds, and unlike List it lets load errors propagate.
            string path = Path.Combine(_directory, SanitizeFileName(name) + ".json");
            if (File.Exists(path))
            {
                return LoadFromFile(path);
            }

            // The fallback finds recipes whose Name differs from their file name, matching Name
            // regardless of case.
            foreach (RecipeDefinition recipe in List())
            {
                if (string.Equals(recipe.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return recipe;
                }
            }

            return null;
        }

        public void Save(RecipeDefinition recipe)
        {
            if (recipe == null)
            {
                throw new ArgumentNullException("recipe");
            }
            if (string.IsNullOrWhiteSpace(recipe.Name))
            {
                throw new ArgumentException("Recipe.Name is required.", "recipe");
            }

            Directory.CreateDirectory(_directory);
            // Saving overwrites any existing file at that path, so two names that sanitize to the
            // same string share one file.
            string path = Path.Combine(_directory, SanitizeFileName(recipe.Name) + ".json");
            File.WriteAllText(path, RecipeJson.Serialize(recipe));
        }

        public bool Delete(string name)
        {
            RecipeDefinition recipe = Get(name);
            if (recipe == null)
            {
                return false;
            }
            // The path is rebuilt from the loaded recipe's Name, so a recipe found only through
            // the fallback scan, stored under some other file name, gives false and its file
            // stays.
            string path = Path.Combine(_directory, SanitizeFileName(recipe.Name) + ".json");
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }

        /// <summary>
        /// Copies sample recipes into the user store when missing (never overwrites).
        /// </summary>
        public void EnsureSeededFrom(string sampleDirectory)
        {
            if (string.IsNullOrWhiteSpace(sampleDirectory) || !Directory.Exists(sampleDirectory))
            {
                return;
            }

            Directory.CreateDirectory(_directory);
            foreach (string source in Directory.EnumerateFiles(sampleDirectory, "*.json"))
            {
                // Samples are matched to existing files by file name only; an existing file is
                // never replaced.
                string dest = Path.Combine(_directory, Path.GetFileName(source));
                if (!File.Exists(dest))
                {
                    File.Copy(source, dest);
                }
            }
        }

        private static RecipeDefinition LoadFromFile(string path)
        {
            RecipeDefinition recipe = RecipeJson.Deserialize(File.ReadAllText(path));
            // A recipe with no name takes its file name without extension, so "box.json" becomes
            // "box".
            if (recipe != null && string.IsNullOrWhiteSpace(recipe.Name))
            {
                recipe.Name = Path.GetFileNameWithoutExtension(path);
            }
            return recipe;
        }

        /// <summary>
        /// Each invalid file-name character becomes '_' before trimming, so " a:b " becomes "a_b"
        /// wherever ':' is invalid.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name.Trim();
        }
    }
}
