using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Small string and file-name helpers shared by the kernel.
    /// </summary>
    public static class IwUtil
    {
        /// <summary>
        /// Folder under the local application data folder that holds the debug graphics file set.
        /// </summary>
        public static readonly string kDefaultDebugGraphicsFolder =
            Path.DirectorySeparatorChar + Path.Combine("TeltaZo", "SolidsSharp") + Path.DirectorySeparatorChar;

        /// <summary>
        /// File name of the debug graphics file set inside <see cref="kDefaultDebugGraphicsFolder"/>.
        /// </summary>
        public static readonly string kDefaultDebugGraphicsKey = "DebugGraphics.iwd";

        private static readonly Regex s_printfSpec = new Regex(@"%[-+ #0]*\d*(?:\.\d+)?(?:hh|h|ll|l|L)?([sdifgeuxc%])");

        /// <summary>
        /// Makes a composite format string (for string.Format / StringBuilder.AppendFormat) from a
        /// printf-style one: each %s, %d, %ld ... becomes the next {n} placeholder (%f: {n:F6}), %% becomes %,
        /// and braces are escaped.
        /// </summary>
        public static string CreateString(string sPrintfFormat)
        {
            string escaped = sPrintfFormat.Replace("{", "{{").Replace("}", "}}");
            int argIndex = 0;
            return s_printfSpec.Replace(escaped, m => m.Groups[1].Value == "%" ? "%"
                : "{" + argIndex++ + (m.Groups[1].Value == "f" ? ":F6}" : "}"));
        }
    }
}
