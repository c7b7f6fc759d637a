/*
 * Internal codes 0 to 3 for how two views relate, and Contains, at 0, is the default.
 */
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sorting
{
    [PersistedEnum("psiw.solidsharp.sorting.mutualviewposition")]
    internal enum MutualViewPosition
    {
        Contains = 0,
        ContainedIn = 1,
        NonOverlapping = 2,
        Overlapping = 3
    }
}
