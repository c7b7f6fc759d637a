namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Stand-in for the kernel's hidden string loader, which is not in the tree. It decodes
    /// nothing: StrLoad returns the string number as text.
    /// </summary>
    internal static class Utl
    {
        internal static string StrLoad(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
