using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Intersects the topology of two breps for the boolean (IwMerge): the primary brep and the
    /// other brep, their tolerances, and the relation between objects of the one and their
    /// counterparts in the other (faces, edges, vertices, surfaces and curves found to be the
    /// same). IwParallelTopologyIntersector runs the surface/surface phase on two tasks.
    /// </summary>
    public class IwTopologyIntersector : IwAObject
    {
        /// <summary>The primary brep.</summary>
        public IwBrep m_brep;
        /// <summary>The brep intersected with the primary one.</summary>
        public IwBrep m_otherBrep;
        /// <summary>The 3D tolerance for approximated intersection curves.</summary>
        public double m_d3DApproximationTolerance;
        /// <summary>The angle tolerance, in radians.</summary>
        public double m_dAngleToleranceRad;
        /// <summary>Objects of the primary brep to their counterparts in the other.</summary>
        public Dictionary<IwAObject, IwAObject> m_pBToO = new Dictionary<IwAObject, IwAObject>();
        /// <summary>Objects of the other brep to their counterparts in the primary one.</summary>
        public Dictionary<IwAObject, IwAObject> m_pOToB = new Dictionary<IwAObject, IwAObject>();
        /// <summary>When set, only these surfaces of the other brep are intersected.</summary>
        public Dictionary<IwAObject, IwAObject> m_pSubset;
        /// <summary>True to treat tangent intersections as crossings.</summary>
        public bool m_bIgnoreTangency;
        /// <summary>True to skip the tangency tests between surfaces.</summary>
        public bool m_bIgnoreSurfaceTangency;
        /// <summary>True to intersect wire edges too.</summary>
        public bool m_bIntersectWireEdges = true;
        /// <summary>Non-zero to intersect lamina edges with each other.</summary>
        public int m_lIntersectLaminaEdges;
        /// <summary>Set when the intersection deleted topology.</summary>
        public bool m_bTopologyDeleted;

        /// <summary>An intersector with no breps yet (see SetPrimaryBrep, SetOtherBrep).</summary>
        public IwTopologyIntersector()
        {
        }

        /// <summary>An intersector of two breps with the given tolerances.</summary>
        public IwTopologyIntersector(IwBrep pBrep, IwBrep pOtherBrep, double d3DApproximationTolerance, double dAngleToleranceRadians)
        {
            m_brep = pBrep;
            m_otherBrep = pOtherBrep;
            m_d3DApproximationTolerance = d3DApproximationTolerance;
            m_dAngleToleranceRad = dAngleToleranceRadians;
        }

        /// <summary>Sets the primary brep.</summary>
        public void SetPrimaryBrep(IwBrep pBrep)
        {
            m_brep = pBrep;
        }

        /// <summary>Sets the other brep.</summary>
        public void SetOtherBrep(IwBrep pOtherBrep)
        {
            m_otherBrep = pOtherBrep;
        }

        /// <summary>The other brep.</summary>
        public IwBrep GetOtherBrep()
        {
            return m_otherBrep;
        }

        /// <summary>Sets the 3D tolerance for approximated intersection curves.</summary>
        public void Set3DApproximationTolerance(double dTolerance)
        {
            m_d3DApproximationTolerance = dTolerance;
        }

        /// <summary>
        /// Restricts the intersection to the given surfaces of the other brep; an empty or null
        /// array lifts the restriction.
        /// </summary>
        public void SetSubset(IwTArray<IwAObject> subset)
        {
            if (subset == null || subset.Size == 0)
            {
                m_pSubset = null;
                return;
            }
            m_pSubset = new Dictionary<IwAObject, IwAObject>();
            foreach (IwAObject obj in subset)
                m_pSubset[obj] = obj;
        }

        /// <summary>Records pInBrep (primary brep) and pInOther (other brep) as counterparts.</summary>
        public void Relate(IwAObject pInBrep, IwAObject pInOther)
        {
            m_pBToO[pInBrep] = pInOther;
            m_pOToB[pInOther] = pInBrep;
        }

        /// <summary>Forgets the relation between pInBrep and pInOther.</summary>
        public void RemoveRelationship(IwAObject pInBrep, IwAObject pInOther)
        {
            m_pBToO.Remove(pInBrep);
            m_pOToB.Remove(pInOther);
        }

        /// <summary>The counterpart in the other brep of an object of the primary one, or null.</summary>
        public IwAObject GetOther(IwAObject pInBrep)
        {
            if (pInBrep != null && m_pBToO.TryGetValue(pInBrep, out IwAObject other))
                return other;
            return null;
        }

        /// <summary>The counterpart in the primary brep of an object of the other one, or null.</summary>
        public IwAObject GetBrep(IwAObject pInOther)
        {
            if (pInOther != null && m_pOToB.TryGetValue(pInOther, out IwAObject inBrep))
                return inBrep;
            return null;
        }

        /// <summary>
        /// Fills the arrays with the related vertex pairs: rInBrep[i] of the primary brep is the
        /// counterpart of rInOther[i].
        /// </summary>
        public void GetCommonVertices(IwTArray<IwVertex> rInBrep, IwTArray<IwVertex> rInOther)
        {
            GetCommon(rInBrep, rInOther);
        }

        /// <summary>
        /// Fills the arrays with the related edge pairs: rInBrep[i] of the primary brep is the
        /// counterpart of rInOther[i].
        /// </summary>
        public void GetCommonEdges(IwTArray<IwEdge> rInBrep, IwTArray<IwEdge> rInOther)
        {
            GetCommon(rInBrep, rInOther);
        }

        private void GetCommon<T>(IwTArray<T> rInBrep, IwTArray<T> rInOther) where T : IwAObject
        {
            rInBrep.ReSet();
            rInOther.ReSet();
            foreach (KeyValuePair<IwAObject, IwAObject> pair in m_pBToO)
            {
                if (pair.Key is T inBrep && pair.Value is T inOther)
                {
                    rInBrep.Add(inBrep);
                    rInOther.Add(inOther);
                }
            }
        }

        /// <summary>Drops the relations.</summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed && disposing)
            {
                m_pBToO.Clear();
                m_pOToB.Clear();
                m_pSubset = null;
            }
            base.Dispose(disposing);
        }
    }
}
