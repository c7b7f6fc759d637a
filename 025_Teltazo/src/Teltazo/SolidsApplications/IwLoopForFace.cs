/*
 * Keeps edge loops ordered by a numeric weight so that the lightest loop can be taken first.
 * IwLoopForFace pairs a loop of poly edges with its weight and compares by weight, then by the
 * first edge's NodeNumber. IwLoopForFaceSorter stores loops in a TreeBag and shifts the weight of
 * any incoming loop that compares equal to one already held, so every stored entry is distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.AdvancedSorting;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    //SORTS FROM SMALLEST TO BIGGEST
    class IwLoopForFaceSorter : IwAObject
    {
        /// <summary>
        /// Raises the incoming weight by max(1, weight) × 1e-12 until no held loop compares equal:
        /// weight 5 steps by 5e-12, weight 0.3 by 1e-12. This changes the caller's object, and a
        /// held loop's weight must not change afterwards or the tree order breaks.
        /// </summary>
        internal void Add(IwLoopForFace loopForFace)
        {
            while (m_treeSort.Contains(loopForFace))
            {
                loopForFace.LoopWeight += Math.Max(1.0, loopForFace.LoopWeight) * 1e-12;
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
            return m_treeSort.First();
        }

        internal bool Contains(IwLoopForFace loopForFace)
        {
            return m_treeSort.Contains(loopForFace);
        }

        internal TreeBag<IwLoopForFace> m_treeSort = new TreeBag<IwLoopForFace>();
    }

    class IwLoopForFace : IwAObject, IComparable<IwLoopForFace>
    {
        internal double LoopWeight { get; set; }
        internal IwTArray<IwPolyEdge> Loop { get; set; }

        /// <summary>
        /// Asserts that no edge's Mate appears later in the same loop.
        /// </summary>
        internal IwLoopForFace(IwTArray<IwPolyEdge> loop, double loopWeight)
        {
            for (int k = 0; k < loop.Size; k++)
            {
                IwPolyEdge edge = loop[k];
                for (int g = k + 1; g < loop.Size; g++)
                {
                    IwPolyEdge edge2 = loop[g];
                    if (ReferenceEquals(edge.Mate, edge2))
                    {
                        IwAssert.Fails();
                    }
                }
            }
            Loop = loop;
            LoopWeight = loopWeight;
        }

        /// <summary>
        /// Ties on weight fall back to the first edge's NodeNumber, so Loop must not be empty.
        /// </summary>
        public int CompareTo(IwLoopForFace that)
        {
            int res = LoopWeight.CompareTo(that.LoopWeight);
            if (res == 0)
            {
                res = Loop.FirstElement.NodeNumber.CompareTo(that.Loop.FirstElement.NodeNumber);
            }
            return res;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    Loop.Dispose();
                }
                IsDisposed = true;
            }
        }

        public void d()
        {
            Gfx.Cyan();
            Draw();
            Gfx.Show(false);
        }
        public void Draw()
        {
            foreach (IwPolyEdge edge in Loop)
            {
                edge.Draw();
            }
        }
    }
}
