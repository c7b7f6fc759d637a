namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Stand-in for the kernel's hidden-string table of external messages, which is not in the tree.
    /// It decodes nothing: aA returns the string number as text.
    /// </summary>
    internal static class ExternMessages
    {
        internal static string aA(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
