namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Stand-in for the kernel's message localisation, which is not in the tree: GetText returns the
    /// text it is given, untranslated.
    /// </summary>
    internal static class Locale
    {
        internal static string GetText(string text)
        {
            return text;
        }
    }
}
