namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Stand-in for the hidden-string table used by the quad paving and topology cleanup code,
    /// which is not in the tree. It decodes nothing: j returns the string number as text.
    /// </summary>
    internal static class Q
    {
        internal static string j(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
