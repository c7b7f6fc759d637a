using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// Holds a surface together with the temporary loop edges that lie on it.
    /// </summary>
    internal sealed class SurfaceLoopEdges : IwAObject, IComparable
    {
        private IwSurface surface;                                   // The surface of sub-regions represented by the temporary edges.
        private IwTArray<IwTArray<IwEdge>> partialLoopTempEdges = new IwTArray<IwTArray<IwEdge>>(); // Arrays of partial loop edges on the surface.
        private IwTArray<IwTArray<IwEdge>> closedLoopTempEdges = new IwTArray<IwTArray<IwEdge>>(); // Arrays of closed loop edges on the surface.

        /// <summary>
        /// Constructor. Takes a surface as an argument.
        /// </summary>
        internal SurfaceLoopEdges(IwSurface surface)
        {
            // Only the surface is set here. Both edge collections start as empty arrays, so
            // LoopCount begins at 0.
            Surface = surface;
        }

        /// <summary>
        /// Gets or sets the model surface associated with this instance.
        /// </summary>
        internal IwSurface Surface
        {
            get { return surface; }
            set { surface = value; }
        }

        /// <summary>
        /// Gets or sets the associated partial loop-linked temporary edges.
        /// </summary>
        internal IwTArray<IwTArray<IwEdge>> PartialLoopTempEdges
        {
            get { return partialLoopTempEdges; }
            set { partialLoopTempEdges = value; }
        }

        /// <summary>
        /// Gets or sets the associated closed loop-linked temporary edges.
        /// </summary>
        internal IwTArray<IwTArray<IwEdge>> ClosedLoopTempEdges
        {
            get { return closedLoopTempEdges; }
            set { closedLoopTempEdges = value; }
        }

        /// <summary>
        /// Gets the number of reference loop edges associated with the model surface.
        /// </summary>
        internal int LoopCount
        {
            // Each inner array counts as one loop, whatever its edge count. For example, 2 partial
            // arrays plus 3 closed arrays give 5.
            get { return PartialLoopTempEdges.Size + ClosedLoopTempEdges.Size; }
        }

        /// <summary>
        /// Do the comparison with the 'loop count' within each object.
        /// </summary>
        /// <param name="that">The object to compare with.</param>
        /// <returns>The result of comparing the loop counts.</returns>
        public Int32 CompareTo(Object that)
        {
            SurfaceLoopEdges temp = that as SurfaceLoopEdges;

            Int32 loopCount = LoopCount;

            // Orders by total loop count only, so two instances with equal counts compare as 0
            // even when their edges differ. `that` is cast with `as`, so anything that is not a
            // SurfaceLoopEdges becomes null here.
            return loopCount.CompareTo(temp.LoopCount);
        }

        /// <summary>
        /// IDisposable.Dispose(bool)
        /// </summary>
        /// <param name="disposing">True when called from Dispose.</param>
        protected override void Dispose(Boolean disposing)
        {
            // The IsDisposed guard keeps the edge arrays from being released twice on repeated
            // Dispose calls.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // The inner edge arrays are released before the outer reference is dropped.
                    // Nulling first would leave them unreachable and never disposed.
                    PartialLoopTempEdges.DisposeContents<IwTArray<IwEdge>>();
                    // After disposal LoopCount and CompareTo can no longer be used, since this
                    // property is read through without a null check.
                    PartialLoopTempEdges = null;

                    ClosedLoopTempEdges.DisposeContents<IwTArray<IwEdge>>();
                    ClosedLoopTempEdges = null;
                }
            }

            // Now call the base implementation.
            base.Dispose(disposing);
        }
    }
}
