/*
 * Holds static state for the class: a lock object, the 32-bit integer bounds, a byte flag and two
 * in-memory streams, which the static constructor creates once.
 */
namespace A
{
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Security;

    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Surface;


    internal sealed class RuntimeState
    {
        private static readonly object s_syncRoot = new object();
        private static readonly int s_maxValue = 0x7fffffff;
        private static readonly int s_minValue = -2147483648;
        private static readonly MemoryStream s_firstBuffer = null;
        private static readonly MemoryStream s_secondBuffer = null;
        private static readonly byte s_flag;
        static RuntimeState()
        {
            // Each stream starts at capacity zero but can still grow as data is written.
            s_firstBuffer = new MemoryStream(0);
            s_secondBuffer = new MemoryStream(0);

        }
    }
}
