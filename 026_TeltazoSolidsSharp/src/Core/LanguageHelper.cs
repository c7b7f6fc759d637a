using System.Globalization;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Culture settings used when the kernel formats or parses numbers.
    /// </summary>
    internal static class LanguageHelper
    {
        internal static CultureInfo InvariantCulture => CultureInfo.InvariantCulture;
    }
}
