/*
 * Keeps an ordered list of polygon edges together with a numeric weight, so that loops can be
 * ranked against each other, for example inside a sorted collection. The constructor checks the
 * edges before storing them, CompareTo ranks loops by weight and then by node number, and Dispose
 * releases the edge array.
 */
namespace Adjacency {
    using System;
    using global::Teltazo.SolidsSharp.Core;
    using global::Teltazo.SolidsSharp.Polygon;
    
    internal sealed class EdgeLoop : IwAObject, IComparable<EdgeLoop> {
        private double loopWeight;
        private IwTArray<IwPolyEdge> loop;
        
        internal EdgeLoop(IwTArray<IwPolyEdge> loop, double loopWeight) {
            // Each edge is compared with every later edge in the list, so each pair is checked
            // once; if an earlier edge's Mate is the same object as a later edge, IwAssert.Fails
            // is raised.
            for (int fromIdx = 0; (fromIdx < loop.Size); fromIdx = (fromIdx + 1)) {
                IwPolyEdge edge = loop[fromIdx];
                for (int predicateIdx = (fromIdx + 1); (predicateIdx < loop.Size); predicateIdx = (predicateIdx + 1)) {
                    IwPolyEdge matingCheckEdge = loop[predicateIdx];
                    if ((object.ReferenceEquals(edge.Mate, matingCheckEdge) == true)) {
                        IwAssert.Fails();
                    }
                }
            }
            // Only the array reference is stored, and Dispose later disposes that same array, so
            // the caller hands ownership of it to this loop.
            this.Loop = loop;
            this.LoopWeight = loopWeight;
        }
        
        internal double LoopWeight {
            get {
                return this.loopWeight;
            }
            set {
                this.loopWeight = value;
            }
        }
        
        internal IwTArray<IwPolyEdge> Loop {
            get {
                return this.loop;
            }
            set {
                this.loop = value;
            }
        }
        
        /// <summary>
        /// Ties on weight fall back to the node number of each loop's first edge; for example,
        /// weights 2.5 and 2.5 with node numbers 4 and 7 give a negative result, so this loop sorts
        /// first.
        /// </summary>
        public int CompareTo(EdgeLoop that) {
            int compareVal;
            double thisWeight = this.LoopWeight;
            compareVal = thisWeight.CompareTo(that.LoopWeight);
            if ((compareVal == 0)) {
                int thisNodeNumber = this.Loop.FirstElement.NodeNumber;
                compareVal = thisNodeNumber.CompareTo(that.Loop.FirstElement.NodeNumber);
            }
            return compareVal;
        }
        
        /// <summary>
        /// The IsDisposed guard turns repeated calls into no-ops, and the edge array is disposed
        /// only on an explicit Dispose.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if ((this.IsDisposed == false)) {
                if (disposing) {
                    this.Loop.Dispose();
                }
                this.IsDisposed = true;
            }
        }
    }
}
