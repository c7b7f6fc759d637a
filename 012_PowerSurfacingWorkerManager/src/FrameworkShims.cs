using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PowerSurfacing.WorkerManager;

/// <summary>
/// Members of newer .NET that the control panel calls and that .NET Framework 4.8 lacks (the rest
/// come from the Polyfill package).
/// </summary>
internal static class FrameworkShims
{
    extension(Path)
    {
        /// <summary>
        /// True for a path that names one place whatever the current drive and folder are: a UNC
        /// path or a drive letter with a separator on Windows, a path from / elsewhere.
        /// </summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1])
              || path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2]);
    }

    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var result = new StringBuilder();
            int start = 0;
            for (int index; (index = text.IndexOf(oldValue, start, comparison)) >= 0; start = index + oldValue.Length)
                result.Append(text, start, index - start).Append(newValue);
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>
        /// The .NET Framework dialog has no title of its own to set; it always shows the
        /// description inside the dialog, so the setting is accepted and has no effect.
        /// </summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    private static bool IsSeparator(char c) => c == '\\' || c == '/';
}

/// <summary>
/// The start-up settings that newer .NET generates for WinForms programs.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
