namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Stand-in for the brep operations' message resources, which are not in the tree. It decodes
    /// nothing: each message is its own name.
    /// </summary>
    internal static class Messages
    {
        internal static string CurveIntervalToString => nameof(CurveIntervalToString);
    }

    namespace LocalizationResources
    {
        /// <summary>
        /// Stand-in for the offset's localized warning texts, which are not in the tree. Each text is
        /// its own name.
        /// </summary>
        internal static class Resources
        {
            internal static string ENOMEM_EXTENDEDEDGEPROCESS_IDGENOPM_E => nameof(ENOMEM_EXTENDEDEDGEPROCESS_IDGENOPM_E);
            internal static string ENOMEM_MATEDEDGEPROCESS_IDGENOPM => nameof(ENOMEM_MATEDEDGEPROCESS_IDGENOPM);
            internal static string InputCouldNotBeMatedWithOutput => nameof(InputCouldNotBeMatedWithOutput);
        }
    }
}
