/*
 * IwLoopForFace holds a loop of poly edges with a weight, and orders by weight, then by the first
 * edge's node number. IwLoopForFaceSorter keeps these loops in a TreeBag. Before each insert it
 * nudges the weight upward while the bag reports an equal entry, and First returns the leading
 * entry in the bag's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sorting;

namespace Teltazo.SolidsSharp.Applications
{
    class IwLoopForFaceSorter : IwAObject
    {
        public IwLoopForFaceSorter()
        {
        }

        internal void Add(IwLoopForFace loopForFace)
        {
            while (m_treeSort.Contains(loopForFace)) // exact same weights can happen
            {
                // The nudge is absolute for small weights and relative for large ones: weight 0.5
                // gains 1e-12, while weight 2e6 gains 2e-6.
                loopForFace.LoopWeight += Math.Max(1.0, loopForFace.LoopWeight) * 1.0e-12; //not exact for any big numbers
            }
            m_treeSort.Add(loopForFace);
        }

        internal void Remove(IwLoopForFace loopForFace)
        {
            m_treeSort.Remove(loopForFace);
        }

        internal int Count
        {
            get { return m_treeSort.Count; }
        }
        internal IwLoopForFace First()
        {
            return m_treeSort.First<IwLoopForFace>();
        }

        internal bool Contains(IwLoopForFace loopForFace)
        {
            return m_treeSort.Contains(loopForFace);
        }

        internal TreeBag<IwLoopForFace> m_treeSort = new TreeBag<IwLoopForFace>();
    }

    class IwLoopForFace : IwAObject, IComparable<IwLoopForFace>
    {
        internal double LoopWeight
        {
            get;
            set;
        }

        internal IwTArray<IwPolyEdge> Loop
        {
            get;
            set;
        }
        /// <summary>
        /// The check compares every pair once, so its cost grows with the square of the loop
        /// length.
        /// </summary>
        internal IwLoopForFace(IwTArray<IwPolyEdge> loop, double loopWeight)
        {
            // ensure no 2 edges in the loop are mates of each other

            IwPolyEdge edgeA;
            IwPolyEdge edgeB;

            for (int ei = 0; ei < loop.Size; ei++)
            {
                edgeA = loop[ei];

                for (int eii = ei + 1; eii < loop.Size; eii++)
                {
                    edgeB = loop[eii];

                    if (edgeA.Mate == edgeB)
                    {
                        IwAssert.Fails();
                    }
                }
            }

            Loop = loop;
            LoopWeight = loopWeight;
        }
        
        public int CompareTo(IwLoopForFace that)
        {
            // Ties on weight fall to node numbers: with equal weights 2.0 and first-edge node
            // numbers 5 and 9, the result is -1.
            int retval = LoopWeight.CompareTo(that.LoopWeight);
            if (retval == 0)
            {
                retval = Loop.FirstElement.NodeNumber.CompareTo(that.Loop.FirstElement.NodeNumber);
            }
            return retval;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // The loop's edge array is disposed with this object, so a caller must not
                    // keep using the array it passed in after disposal.
                    Loop.Dispose();
                }

                IsDisposed = true;
            }
        }

        /// <summary>
        /// Draws the loop's edges in cyan and then shows the drawing.
        /// </summary>
        internal void DebugDraw()
        {
            Gfx.Cyan();
            Draw();
            Gfx.Show(false);
        }

        internal void Draw()
        {
            foreach (IwPolyEdge edge in Loop)
            {
                edge.Draw();
            }
        }
    }
}
