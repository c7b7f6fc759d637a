namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Stand-in for the kernel's hidden-string decoder, which is not in the tree. It decodes
    /// nothing and returns the text it is given.
    /// </summary>
    internal static class Decryptor
    {
        internal static string Decrypt(string text, int key1, int key2)
        {
            return text;
        }
    }
}
