/*
 * Groups the temporary edge loops found on one surface into partial and closed lists, and orders
 * such groups by their total loop count through CompareTo. Dispose releases the contents of both
 * lists before dropping them.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.BrepOperations;


internal class IwSurfaceIntervals : IwAObject, IComparable
{ 
    internal Surface.IwSurface Surface { get; set; }
    internal IwTArray<IwTArray<IwEdge>> PartialLoopTempEdges { get; set; } = new IwTArray<IwTArray<IwEdge>>();
    internal IwTArray<IwTArray<IwEdge>> ClosedLoopTempEdges { get; set; } = new IwTArray<IwTArray<IwEdge>>();
    internal int TotalIntervals => PartialLoopTempEdges.Size + ClosedLoopTempEdges.Size; // number of loops


    internal IwSurfaceIntervals(Surface.IwSurface surface)
    {
        Surface = surface;
    }

    /// <summary>
    /// Compares loop totals only, so groups with equal totals compare as equal; the argument is
    /// expected to be another IwSurfaceIntervals.
    /// </summary>
    public int CompareTo(object that)
    {
        var object1 = that as IwSurfaceIntervals;
        return TotalIntervals.CompareTo(object1.TotalIntervals);
    }
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;
        if (disposing)
        {
            // The inner edge arrays are released through DisposeContents before each list
            // reference is dropped.
            PartialLoopTempEdges.DisposeContents();
            PartialLoopTempEdges = null;
            ClosedLoopTempEdges.DisposeContents();
            ClosedLoopTempEdges = null;
        }
        base.Dispose(disposing);
    }    
}
