using System.Resources;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// The kernel's display strings (Resources.resx beside this file, embedded as
    /// Teltazo.SolidsSharp.Core.Resources).
    /// </summary>
    internal static class Resources
    {
        internal static readonly ResourceManager sResourceManager =
            new ResourceManager("Teltazo.SolidsSharp.Core.Resources", typeof(Resources).Assembly);

        internal static string ASCIINotSupported => sResourceManager.GetString("ASCIINotSupported");
    }
}
