namespace Teltazo.SolidsSharp
{
    /// <summary>
    /// Stand-in for the kernel's message-text table, which is not in the tree. It decodes nothing:
    /// each message gives its own name.
    /// </summary>
    internal static class Native
    {
        internal static class vars
        {
            internal const string csNULLGeomArgs = nameof(csNULLGeomArgs);
        }
    }
}
