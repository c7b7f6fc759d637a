namespace A
{
    /// <summary>
    /// Stand-in for the kernel's hidden-string table, which is not in the tree. It decodes
    /// nothing: ij returns the string number as text and Text returns its argument.
    /// </summary>
    internal static class ac
    {
        internal static string ij(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string Text(string text)
        {
            return text;
        }
    }
}
