/*
 * Groups several edges that lie on one shared curve into a single composite edge, which takes
 * ownership of that curve while it has members. The constructor and AddEdge widen the composite's
 * parameter interval by union and raise its tolerance to the largest member tolerance. RemoveEdge
 * rebuilds both values from the remaining members. Once only one member is left, it hands the
 * curve back to that edge and asks the brep to delete the composite. GetEdges and GetSortedEdges
 * copy the members out, and Brep is read from the last member.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
    public class IwCEdge : IwEdge
    {
        /// <summary>
        /// Set once from the first edge, and used only by RemoveEdge to delete this composite.
        /// </summary>
        IwBrep m_pBrep;
        internal IwTArray<IwEdge> m_pEdges;

        /** Construct a composite edge from an edge and its twin. */
        public IwCEdge(IwEdge pEdge1, IwEdge pEdge2)
        {
            IwAssert.IsTrue(pEdge1 != null && pEdge2 != null);
            IwAssert.IsTrue(pEdge1.Curve == pEdge2.Curve);
            IwBrep pBrep1;
            pBrep1 = pEdge1.Brep;
            m_pEdges = new IwTArray<IwEdge>( );
            m_pEdges.Add(pEdge1);
            m_pEdges.Add(pEdge2);
            m_pCurve = pEdge1.Curve;
            // Ownership stays with the composite until RemoveEdge returns the curve to the last
            // surviving member.
            m_pCurve.SetOwner(this);
            // The union of both member intervals is stored in m_vInterval; for example, [0,1] and
            // [0.5,2] give [0,2].
            pEdge1.m_vInterval.Union(pEdge2.m_vInterval, ref m_vInterval);
            m_dTol = Math.Max(pEdge1.m_dTol, pEdge2.m_dTol);
            m_pBrep = pEdge1.Brep;
        }
        public void ReplaceEdgeList(IwTArray<IwEdge> newEdges)
        {
            // The interval is cleared first so that it is rebuilt only from the new members'
            // intervals by AddEdge.
            m_vInterval.Init();
            m_pEdges.Clear();
            foreach(IwEdge pEdge in newEdges)
            {
                AddEdge(pEdge);
            }
        }

        /** Add an edge to a CEdge. */
        public void AddEdge(IwEdge pEdgeToAdd)
        {
            // Every member must lie on the composite's curve.
            if(pEdgeToAdd.Curve != m_pCurve)
            {
                IwAssert.Fails();
            }
            int i;
            // This is a linear scan by reference, so adding the same edge object twice trips the
            // assert.
            for(i=0; i<m_pEdges.Size; ++i)
            {
                if(pEdgeToAdd == m_pEdges[i])
                {
                    IwAssert.Fails();
                }
            }
            m_pEdges.Add(pEdgeToAdd);
            // Adding can only widen the interval; shrinking happens only through the full rebuild
            // in RemoveEdge.
            m_vInterval.Union(pEdgeToAdd.m_vInterval, ref m_vInterval);
            m_dTol = Math.Max(pEdgeToAdd.m_dTol, m_dTol);
        }

        /** Remove an edge from a CEdge. Removing the last edge results in deleting the CEdge. */
        public void RemoveEdge(IwEdge pEdgeToRemove)
        {
            int i;
            for(i=0; i<m_pEdges.Size; ++i)
            {
                if(m_pEdges[i] == pEdgeToRemove)
                {
                    m_pEdges.RemoveAt(i, 1);
                    IwEdge pEdge;
                    int n;
                    // With one member left, the composite is dissolved rather than kept with a
                    // single edge.
                    if(m_pEdges.Size == 1)
                    {
                        pEdge = m_pEdges.LastElement;
                        m_pCurve.SetOwner(pEdge);
                        m_pBrep.DeleteCEdge(this);
                    }
                    else if(m_pEdges.Size > 0)
                    {
                        pEdge = m_pEdges[0];
                        m_vInterval = pEdge.m_vInterval;
                        m_dTol = pEdge.m_dTol;
                        for (n=1; n<m_pEdges.Size; ++n )
                        {
                            pEdge = m_pEdges[n];
                            m_vInterval.Union(pEdge.m_vInterval, ref m_vInterval);
                            m_dTol = Math.Max(m_dTol, pEdge.m_dTol);
                        }
                    }
                    // Only the first match is removed.
                    return;
                }
            }
            /* Didn't find it. */
            IwAssert.Message("Edge not found in CEdge owner");
            IwAssert.Fails( );
        }

        /** Get all the edges of a composite edge. */
        public void GetEdges(IwTArray<IwEdge> rEdges )
        {
            // The caller's array is emptied before the members are appended.
            rEdges.ReSet( );
            int n = rEdges.Append(m_pEdges);
        }

        /// <summary>
        /// The member edges in a new array, ordered along the shared curve by the start of each
        /// member's interval.
        /// </summary>
        public IwTArray<IwEdge> GetSortedEdges()
        {
            IwTArray<IwEdge> sorted = new IwTArray<IwEdge>();
            // OrderBy is stable, so members whose intervals start at the same value keep their
            // stored order.
            foreach (IwEdge pEdge in m_pEdges.OrderBy(e => e.m_vInterval.Min))
                sorted.Add(pEdge);
            return sorted;
        }

        public override IwBrep Brep
        {
            get
            {
                // An empty composite reports a message and has no brep.
                if(m_pEdges.Size == 0)
                {
                    IwAssert.Message("No edges in CEdge");
                    return null;
                }
                return m_pEdges.LastElement.Brep;
            }
        }
    }
}
