namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Stand-in for the kernel's hidden message table, which is not in the tree. It decodes
    /// nothing: GetMsg returns the message number as text.
    /// </summary>
    internal static class IwMsg
    {
        internal static string GetMsg(int id)
        {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
