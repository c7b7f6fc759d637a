namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Stand-in for the kernel's hidden message catalog, which is not in the tree. It decodes
    /// nothing: StringTable.GetString returns the string number as text.
    /// </summary>
    internal static class MessageCatalog
    {
        internal static class StringTable
        {
            internal static string GetString(int id)
            {
                return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
