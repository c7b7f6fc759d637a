namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Stand-in for the quad tessellators' message resources, which are not in the tree. It decodes
    /// nothing and returns the resource number as text.
    /// </summary>
    internal static class MyResources
    {
        internal static string GetString(int id)
        {
            return id.ToString();
        }
    }

    /// <summary>
    /// Stand-in for the kernel's error-message resources, which are not in the tree. Each message is
    /// its own name.
    /// </summary>
    internal static class IwExtErrorMessages
    {
        internal static string SolutionNotFound => nameof(SolutionNotFound);
    }

    namespace Properties
    {
        /// <summary>
        /// Stand-in for the settings resources, which are not in the tree. Each setting is its own name.
        /// </summary>
        internal sealed class Settings
        {
            internal static Settings Default { get; } = new Settings();

            internal string NormalizedFace => nameof(NormalizedFace);
        }
    }
}
