using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Teltazo
{
    /// <summary>
    /// User-interface text by key for the current UI culture. The table is read once from
    /// Languages/&lt;culture&gt;.txt beside the application (for example Languages/de-DE.txt, then
    /// Languages/de.txt), one KEY=text entry a line, '#' starting a comment. A key the table does not
    /// hold reads back as the key itself.
    /// </summary>
    public sealed class Languages
    {
        private static readonly Lazy<Languages> instance = new(() => new Languages(CultureInfo.CurrentUICulture));
        private readonly Dictionary<string, string> texts = new(StringComparer.Ordinal);

        public static Languages Instance => instance.Value;

        private Languages(CultureInfo culture)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Languages");
            foreach (string name in new[] { culture.Name, culture.TwoLetterISOLanguageName })
            {
                string path = Path.Combine(folder, name + ".txt");
                if (string.IsNullOrEmpty(name) || !File.Exists(path))
                    continue;
                foreach (string line in File.ReadLines(path))
                {
                    int split = line.IndexOf('=');
                    if (line.TrimStart().StartsWith('#') || split <= 0)
                        continue;
                    // The first file found wins for a key, so a regional table overrides the
                    // language-wide one.
                    texts.TryAdd(line.Substring(0, split).Trim(), line.Substring(split + 1).Trim());
                }
            }
        }

        public string this[string key] => key != null && texts.TryGetValue(key, out string text) ? text : key;
    }
}
