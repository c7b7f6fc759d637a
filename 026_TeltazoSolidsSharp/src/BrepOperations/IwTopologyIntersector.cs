using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Intersects the topology of two breps for the boolean (IwMerge): the primary brep and the
    /// other brep, their tolerances, and the relation between objects of the one and their
    /// counterparts in the other (faces, edges, vertices, surfaces and curves found to be the
    /// same). IwParallelTopologyIntersector runs the surface/surface phase on two tasks.
    /// </summary>
    public partial class IwTopologyIntersector : IwAObject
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
                // Topology glued away since it was related (sewing disposes the vertex or edge it
                // deletes) has no pair any more.
                if (pair.Key is T inBrep && pair.Value is T inOther && !inBrep.IsDisposed && !inOther.IsDisposed)
                {
                    rInBrep.Add(inBrep);
                    rInOther.Add(inOther);
                }
            }
        }

        /// <summary>
        /// Deletes the faces from their brep, with the edges and vertices they leave connected to
        /// nothing, and forgets their relations. bSkipShellNesting is passed on to
        /// IwBrep.DeleteFacesAndSurroundingWireEdgesVertices: when set, the regions and shells
        /// around the removed faces are not repaired.
        /// </summary>
        public void DeleteFaces(IwTArray<IwFace> faces, bool bSkipShellNesting)
        {
            // A face deleted already has no brep left and is passed over (the revolve's axis check
            // deletes its profile face for each piece of the axis inside it).
            IwTArray<IwFace> aFaces = new IwTArray<IwFace>();
            for (int i = 0; i < faces.Size; i++)
            {
                IwFace pFace = faces[i];
                if (pFace.IsDisposed)
                    continue;
                aFaces.Add(pFace);
                IwAObject pOther = GetOther(pFace);
                if (pOther != null)
                    RemoveRelationship(pFace, pOther);
                IwAObject pInBrep = GetBrep(pFace);
                if (pInBrep != null)
                    RemoveRelationship(pInBrep, pFace);
                m_bTopologyDeleted = true;
            }
            if (aFaces.Size > 0)
                aFaces[0].Brep.DeleteFacesAndSurroundingWireEdgesVertices(aFaces, bSkipShellNesting, false);
        }

        /// <summary>Surface/surface intersection results registered for a surface pair.</summary>
        private sealed class IwExistingSSI
        {
            public IwTArray<IwCurve> m_3DCurves;
            public IwTArray<IwCurve> m_UVCurves1;
            public IwTArray<IwCurve> m_UVCurves2;
            public IwTArray<IwTsectCurveType> m_curveTypes;
            public IwTArray<double> m_deviations;
        }

        private readonly Dictionary<(IwSurface, IwSurface), IwExistingSSI> m_existingSSI = new Dictionary<(IwSurface, IwSurface), IwExistingSSI>();

        /// <summary>
        /// Registers the intersection of two surfaces so that it is taken as given instead of
        /// computed (empty arrays make the pair be skipped). The arrays are in the order of
        /// IwSurface.GlobalSurfaceIntersect. Every caller passes false for both flags; they are
        /// not read.
        /// </summary>
        public void RegisterExistingSSI(IwSurface pSurface1, IwSurface pSurface2, bool bOption1,
            IwTArray<IwCurve> p3DCurves, IwTArray<IwCurve> pSurface1UVCurves, IwTArray<IwCurve> pSurface2UVCurves,
            IwTArray<IwTsectCurveType> pCurveTypes, IwTArray<double> pDeviations, bool bOption2)
        {
            m_existingSSI[(pSurface1, pSurface2)] = new IwExistingSSI
            {
                m_3DCurves = p3DCurves,
                m_UVCurves1 = pSurface1UVCurves,
                m_UVCurves2 = pSurface2UVCurves,
                m_curveTypes = pCurveTypes,
                m_deviations = pDeviations
            };
        }

        /// <summary>Forgets every registered surface/surface intersection.</summary>
        public void ClearExistingSSI()
        {
            m_existingSSI.Clear();
        }

        /// <summary>
        /// Fills the arrays with the intersection of pSurface (primary brep) and pOtherSurface:
        /// the registered one when the pair (in either order) was registered, which sets
        /// bGotExisting, else the one computed over both natural domains. bGotSSIs tells whether
        /// any curve was found.
        /// </summary>
        protected void CheckIfHaveExistingSSI(IwSurface pSurface, IwSurface pOtherSurface,
            out bool bGotSSIs, out bool bGotExisting,
            IwTArray<IwCurve> r3DCurves, IwTArray<IwCurve> rSurfaceUVCurves, IwTArray<IwCurve> rOtherSurfaceUVCurves,
            IwTArray<IwTsectCurveType> rCurveTypes, IwTArray<double> rDeviations)
        {
            IwExistingSSI existing;
            bool bReversed = false;
            if (!m_existingSSI.TryGetValue((pSurface, pOtherSurface), out existing))
                bReversed = m_existingSSI.TryGetValue((pOtherSurface, pSurface), out existing);

            bGotExisting = existing != null;
            if (existing != null)
            {
                // Registered the other way round, the UV curves of the two surfaces swap places.
                r3DCurves.Append(existing.m_3DCurves);
                rSurfaceUVCurves.Append(bReversed ? existing.m_UVCurves2 : existing.m_UVCurves1);
                rOtherSurfaceUVCurves.Append(bReversed ? existing.m_UVCurves1 : existing.m_UVCurves2);
                rCurveTypes.Append(existing.m_curveTypes);
                rDeviations.Append(existing.m_deviations);
            }
            else
            {
                pSurface.GlobalSurfaceIntersect(pSurface.NaturalUVDomain, pOtherSurface, pOtherSurface.NaturalUVDomain,
                    new bool[] { true, true }, m_d3DApproximationTolerance, m_dAngleToleranceRad,
                    r3DCurves, rSurfaceUVCurves, rOtherSurfaceUVCurves, rCurveTypes, rDeviations);
            }
            bGotSSIs = r3DCurves.Size > 0;
        }

        /// <summary>Drops the relations.</summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed && disposing)
            {
                m_pBToO.Clear();
                m_pOToB.Clear();
                m_pSubset = null;
                m_existingSSI.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
