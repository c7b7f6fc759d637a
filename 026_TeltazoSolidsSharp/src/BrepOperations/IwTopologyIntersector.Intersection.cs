using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwTopologyIntersector
    {
        /// <summary>Surface/surface intersection of one surface pair, kept for all faces on them.</summary>
        private sealed class IwPairSSI
        {
            public IwTArray<IwCurve> m_3DCurves = new IwTArray<IwCurve>();
            public IwTArray<IwCurve> m_UVCurves1 = new IwTArray<IwCurve>();
            public IwTArray<IwCurve> m_UVCurves2 = new IwTArray<IwCurve>();
            public IwTArray<IwTsectCurveType> m_curveTypes = new IwTArray<IwTsectCurveType>();
            public IwTArray<double> m_deviations = new IwTArray<double>();
        }

        private Dictionary<(IwSurface, IwSurface), IwPairSSI> m_pairSSI;

        /// <summary>
        /// Intersects the two breps face by face and inserts the intersection curves into both as
        /// edges (splitting faces and edges), relating each new or reused edge and vertex of the
        /// primary brep with its counterpart in the other one (see GetOther, GetCommonEdges). A
        /// subset (SetSubset) limits the other brep to the faces on the listed surfaces. Faces made
        /// by the splits are intersected in further passes until no new face pair remains.
        /// </summary>
        public virtual void IntersectInsertRelate()
        {
            IwAssert.NotNull(m_brep);
            IwAssert.NotNull(m_otherBrep);
            bool bBrepEditing = m_brep.EditingEnabled;
            bool bOtherEditing = m_otherBrep.EditingEnabled;
            m_brep.EditingEnabled = true;
            m_otherBrep.EditingEnabled = true;
            m_pairSSI = new Dictionary<(IwSurface, IwSurface), IwPairSSI>();
            try
            {
                HashSet<(IwFace, IwFace)> donePairs = new HashSet<(IwFace, IwFace)>();
                IwTArray<IwFace> brepFaces = new IwTArray<IwFace>();
                IwTArray<IwFace> otherFaces = new IwTArray<IwFace>();
                // Each pass meets the faces made by the splits of the pass before; ten passes
                // bound a topology that keeps changing.
                for (int lPass = 0; lPass < 10; lPass++)
                {
                    m_brep.GetFaces(brepFaces);
                    m_otherBrep.GetFaces(otherFaces);
                    IwExtent3d[] otherBoxes = new IwExtent3d[otherFaces.Size];
                    for (int j = 0; j < otherFaces.Size; j++)
                    {
                        otherFaces[j].CalculateBoundingBox(ref otherBoxes[j]);
                        otherBoxes[j].ExpandAbsolute(m_otherBrep.Tolerance * 10.0);
                    }
                    bool bNewPair = false;
                    for (int i = 0; i < brepFaces.Size; i++)
                    {
                        IwFace pFace = brepFaces[i];
                        IwExtent3d sBox = new IwExtent3d();
                        pFace.CalculateBoundingBox(ref sBox);
                        sBox.ExpandAbsolute(m_brep.Tolerance * 10.0);
                        for (int j = 0; j < otherFaces.Size; j++)
                        {
                            IwFace pOtherFace = otherFaces[j];
                            if (m_pSubset != null && !m_pSubset.ContainsKey(pOtherFace.Surface))
                                continue;
                            if (sBox.AreDisjoint(otherBoxes[j]) || !donePairs.Add((pFace, pOtherFace)))
                                continue;
                            bNewPair = true;
                            IntersectFacePair(pFace, pOtherFace, sBox);
                        }
                    }
                    if (!bNewPair)
                        break;
                }
            }
            finally
            {
                m_pairSSI = null;
                m_brep.EditingEnabled = bBrepEditing;
                m_otherBrep.EditingEnabled = bOtherEditing;
            }
        }

        /// <summary>
        /// Inserts the intersection curves of one face pair into both faces, transversal curves
        /// before coincident ones, and relates what was made.
        /// </summary>
        protected void IntersectFacePair(IwFace pFace, IwFace pOtherFace, IwExtent3d crFaceBox)
        {
            IwSurface pSurface = pFace.Surface;
            IwSurface pOtherSurface = pOtherFace.Surface;
            IwPairSSI ssi = null;
            if (m_pairSSI == null || !m_pairSSI.TryGetValue((pSurface, pOtherSurface), out ssi))
            {
                ssi = new IwPairSSI();
                CheckIfHaveExistingSSI(pSurface, pOtherSurface, out bool bGotSSIs, out bool bGotExisting,
                    ssi.m_3DCurves, ssi.m_UVCurves1, ssi.m_UVCurves2, ssi.m_curveTypes, ssi.m_deviations);
                if (m_pairSSI != null)
                    m_pairSSI[(pSurface, pOtherSurface)] = ssi;
            }
            IwExtent3d sOtherBox = new IwExtent3d();
            pOtherFace.CalculateBoundingBox(ref sOtherBox);
            sOtherBox.ExpandAbsolute(m_d3DApproximationTolerance);
            for (int iTry = 0; iTry < 2; iTry++)
            {
                for (int k = 0; k < ssi.m_3DCurves.Size; k++)
                {
                    bool bCoincident = ssi.m_curveTypes.Size > k && ssi.m_curveTypes[k] == IwTsectCurveType.Coincident;
                    if (bCoincident != (iTry == 1))
                        continue;
                    IwCurve pCurve = ssi.m_3DCurves[k];
                    if (pCurve.IsDegenerate(m_d3DApproximationTolerance))
                        continue;
                    IwExtent3d sCurveBox = new IwExtent3d();
                    pCurve.CalculateBoundingBox(pCurve.NaturalInterval, ref sCurveBox);
                    sCurveBox.ExpandAbsolute(m_d3DApproximationTolerance);
                    if (sCurveBox.AreDisjoint(crFaceBox) || sCurveBox.AreDisjoint(sOtherBox))
                        continue;
                    IwCurve pUV1 = ssi.m_UVCurves1.Size > k ? ssi.m_UVCurves1[k] : null;
                    IwCurve pUV2 = ssi.m_UVCurves2.Size > k ? ssi.m_UVCurves2[k] : null;
                    IwCurveClass pClass1 = new IwCurveClass(pCurve, pCurve.NaturalInterval, sCurveBox, pUV1, m_d3DApproximationTolerance);
                    IwCurveClass pClass2 = new IwCurveClass(pCurve, pCurve.NaturalInterval, sCurveBox, pUV2, m_d3DApproximationTolerance);
                    if (m_bIgnoreTangency)
                    {
                        pClass1.SetIgnoreTangency(true);
                        pClass2.SetIgnoreTangency(true);
                    }
                    pFace.CurveOnClassify(true, pClass1);
                    pOtherFace.CurveOnClassify(true, pClass2);
                    MergeAndRelate(pClass1, pClass2);
                }
            }
        }

        /// <summary>
        /// Gives the two classes of one curve the same intervals, inserts the intervals that lie on
        /// both breps into both and relates the resulting edges and end vertices pairwise.
        /// Returns false when the classes had no interval on both breps.
        /// </summary>
        protected bool MergeAndRelate(IwCurveClass pClass1, IwCurveClass pClass2)
        {
            if (pClass1.Size == 0 || pClass2.Size == 0)
                return false;
            pClass1.Homogenize(pClass2);
            pClass1.CleanupAndValidate(pClass2);
            if (pClass1.Size != pClass2.Size || !pClass1.HaveValidInterval(pClass2))
                return false;
            pClass1.LinkMateCurveClasses(pClass2);
            pClass1.MergeClassifications(pClass2, true, null, null, null, null, null, null);
            for (int i = 0; i < pClass1.Size; i++)
            {
                IwCurveInterval interval1 = pClass1[i];
                IwCurveInterval interval2 = pClass2[i];
                if (interval1.MidPointClass.ObjectUsed is IwEdge pEdge1 && interval2.MidPointClass.ObjectUsed is IwEdge pEdge2)
                {
                    Relate(pEdge1, pEdge2);
                    RelateVertices(interval1.StartPointClass, interval2.StartPointClass);
                    RelateVertices(interval1.EndPointClass, interval2.EndPointClass);
                }
            }
            return true;
        }

        private void RelateVertices(IwPointClass crInBrep, IwPointClass crInOther)
        {
            IwVertex pVertex1 = PointClassVertex(crInBrep);
            IwVertex pVertex2 = PointClassVertex(crInOther);
            if (pVertex1 != null && pVertex2 != null)
            {
                Relate(pVertex1, pVertex2);
                if (pVertex2.Tolerance > pVertex1.Tolerance)
                    pVertex1.Tolerance = pVertex2.Tolerance;
            }
        }

        private static IwVertex PointClassVertex(IwPointClass crPointClass)
        {
            if (crPointClass.ObjectUsed is IwVertex pVertex)
                return pVertex;
            if (crPointClass.ObjectUsed is IwVertexuse pVertexuse)
                return pVertexuse.Vertex;
            return null;
        }

        /// <summary>
        /// Inserts pCurve, a curve lying on pBrepSurface of the primary brep, into the faces on that
        /// surface and relates the edges made with their counterparts in the other brep: the given
        /// edge pOptOtherEdge (the curve runs along it) or else the faces on pOptOtherSurface.
        /// pOptBrepEdgeuse, when given, is the edgeuse of the primary brep the curve runs along
        /// instead of the faces. rbMerged tells whether anything was inserted.
        /// </summary>
        public void MergeCurveOnSurfaces(IwSurface pBrepSurface, IwSurface pOptOtherSurface, double dTolerance,
            IwCurve pCurve, IwExtent3d crCurveBox, IwCurve pOptBrepUVCurve, IwCurve pOptOtherUVCurve,
            IwEdgeuse pOptBrepEdgeuse, IwEdge pOptOtherEdge, out bool rbMerged)
        {
            rbMerged = false;
            bool bBrepEditing = m_brep.EditingEnabled;
            bool bOtherEditing = m_otherBrep.EditingEnabled;
            m_brep.EditingEnabled = true;
            m_otherBrep.EditingEnabled = true;
            try
            {
                IwTArray<IwFace> brepFaces = new IwTArray<IwFace>();
                if (pOptBrepEdgeuse == null)
                    IwBrep.GetFacesOfSurface(pBrepSurface, brepFaces);
                else
                    brepFaces.Add(null);
                IwTArray<IwFace> otherFaces = new IwTArray<IwFace>();
                if (pOptOtherEdge == null && pOptOtherSurface != null)
                    IwBrep.GetFacesOfSurface(pOptOtherSurface, otherFaces);
                else
                    otherFaces.Add(null);
                for (int i = 0; i < brepFaces.Size; i++)
                {
                    for (int j = 0; j < otherFaces.Size; j++)
                    {
                        IwCurveClass pClass1 = new IwCurveClass(pCurve, pCurve.NaturalInterval, crCurveBox, pOptBrepUVCurve, dTolerance);
                        IwCurveClass pClass2 = new IwCurveClass(pCurve, pCurve.NaturalInterval, crCurveBox, pOptOtherUVCurve, dTolerance);
                        if (m_bIgnoreTangency)
                        {
                            pClass1.SetIgnoreTangency(true);
                            pClass2.SetIgnoreTangency(true);
                        }
                        if (brepFaces[i] != null)
                            brepFaces[i].CurveOnClassify(true, pClass1);
                        else
                            SetEdgeuseClass(pClass1, pOptBrepEdgeuse);
                        if (otherFaces[j] != null)
                            otherFaces[j].CurveOnClassify(true, pClass2);
                        else if (pOptOtherEdge != null)
                            SetEdgeuseClass(pClass2, pOptOtherEdge.PrimaryEdgeuse);
                        else
                            continue;
                        if (MergeAndRelate(pClass1, pClass2))
                            rbMerged = true;
                    }
                }
            }
            finally
            {
                m_brep.EditingEnabled = bBrepEditing;
                m_otherBrep.EditingEnabled = bOtherEditing;
            }
        }

        /// <summary>
        /// Inserts the curve of a fillet edge, lying on pSurface of the primary brep, into the faces
        /// on that surface and relates what was made with pFilletEdge of the other brep (see
        /// MergeCurveOnSurfaces).
        /// </summary>
        public void MergeFilletEdgeOnSurfaces(IwSurface pSurface, double dTolerance, IwCurve pCurve, IwCurve pOptUVCurve,
            IwEdge pFilletEdge, out bool rbMerged)
        {
            IwExtent3d sBox = new IwExtent3d();
            pCurve.CalculateBoundingBox(ref sBox);
            MergeCurveOnSurfaces(pSurface, null, dTolerance, pCurve, sBox, pOptUVCurve, null, null, pFilletEdge, out rbMerged);
        }

        /// <summary>
        /// Imprints the faces on two coincident surfaces on each other: every boundary edge of a
        /// face on one surface is inserted into the faces on the other surface that it crosses, and
        /// the coinciding edges and vertices are related. rBrepFaces[i] and rOtherFaces[i] are then
        /// the pairs of faces that cover the same area.
        /// </summary>
        public void MergeCoincidentSurfaces(IwSurface pBrepSurface, IwSurface pOtherSurface,
            IwTArray<IwFace> rBrepFaces, IwTArray<IwFace> rOtherFaces)
        {
            rBrepFaces.ReSet();
            rOtherFaces.ReSet();
            bool bBrepEditing = m_brep.EditingEnabled;
            bool bOtherEditing = m_otherBrep.EditingEnabled;
            m_brep.EditingEnabled = true;
            m_otherBrep.EditingEnabled = true;
            try
            {
                ImprintEdges(pOtherSurface, pBrepSurface, false);
                ImprintEdges(pBrepSurface, pOtherSurface, true);

                IwTArray<IwFace> brepFaces = new IwTArray<IwFace>();
                IwTArray<IwFace> otherFaces = new IwTArray<IwFace>();
                IwBrep.GetFacesOfSurface(pBrepSurface, brepFaces);
                IwBrep.GetFacesOfSurface(pOtherSurface, otherFaces);
                for (int i = 0; i < brepFaces.Size; i++)
                {
                    if (!FindPointInFace(brepFaces[i], out IwVector3d sPoint))
                        continue;
                    for (int j = 0; j < otherFaces.Size; j++)
                    {
                        IwPointClass sClass = new IwPointClass();
                        otherFaces[j].Point3DClassify(sPoint, m_d3DApproximationTolerance, true, ref sClass);
                        if (sClass.PointClass == IwPointClassType.Face)
                        {
                            rBrepFaces.Add(brepFaces[i]);
                            rOtherFaces.Add(otherFaces[j]);
                            break;
                        }
                    }
                }
            }
            finally
            {
                m_brep.EditingEnabled = bBrepEditing;
                m_otherBrep.EditingEnabled = bOtherEditing;
            }
        }

        /// <summary>
        /// Inserts the boundary edges of the faces on pFromSurface into the faces on pToSurface.
        /// bFromIsBrep tells that pFromSurface is the primary brep's, for the order of the relations.
        /// </summary>
        private void ImprintEdges(IwSurface pFromSurface, IwSurface pToSurface, bool bFromIsBrep)
        {
            IwTArray<IwFace> fromFaces = new IwTArray<IwFace>();
            IwTArray<IwEdge> fromEdges = new IwTArray<IwEdge>();
            IwTArray<IwEdge> faceEdges = new IwTArray<IwEdge>();
            IwTArray<IwFace> toFaces = new IwTArray<IwFace>();
            IwBrep.GetFacesOfSurface(pFromSurface, fromFaces);
            for (int i = 0; i < fromFaces.Size; i++)
            {
                fromFaces[i].GetEdges(faceEdges);
                for (int j = 0; j < faceEdges.Size; j++)
                    if (!fromEdges.DoesContainElement(faceEdges[j]))
                        fromEdges.Add(faceEdges[j]);
            }
            for (int i = 0; i < fromEdges.Size; i++)
            {
                IwEdge pEdge = fromEdges[i];
                IwEdgeuse pEdgeuse = pEdge.PrimaryEdgeuse;
                if (pEdgeuse == null || pEdgeuse.Face == null || !EdgeLiesOnSurface(pEdge, pToSurface))
                    continue;
                // The faces of pToSurface change as edges are inserted, so they are fetched anew.
                IwBrep.GetFacesOfSurface(pToSurface, toFaces);
                for (int j = 0; j < toFaces.Size; j++)
                {
                    IwExtent1d sInterval = pEdge.Interval;
                    IwCurveClass pOnEdge = new IwCurveClass(pEdge.Curve, sInterval, null, m_d3DApproximationTolerance);
                    SetEdgeuseClass(pOnEdge, pEdgeuse);
                    IwCurveClass pOnFace = new IwCurveClass(pEdge.Curve, sInterval, null, m_d3DApproximationTolerance);
                    toFaces[j].CurveOnClassify(true, pOnFace);
                    if (bFromIsBrep)
                        MergeAndRelate(pOnEdge, pOnFace);
                    else
                        MergeAndRelate(pOnFace, pOnEdge);
                }
            }
        }

        // Whether pEdge lies on pSurface: its ends and three inner points are within the tolerance
        // of the surface along its normal (a point beyond the surface's domain drops to its
        // boundary, off along the surface). Faces that are only tangent along a common edge reach
        // MergeCoincidentSurfaces too, and their other edges must not be imprinted.
        private bool EdgeLiesOnSurface(IwEdge pEdge, IwSurface pSurface)
        {
            double dTol = Math.Max(m_d3DApproximationTolerance, pEdge.Tolerance) * 10.0;
            for (int k = 0; k <= 4; k++)
            {
                pEdge.Curve.EvaluatePoint(pEdge.Interval.Evaluate(k / 4.0), out IwVector3d sPoint);
                pSurface.DropPoint(sPoint, out IwVector2d sUV);
                pSurface.EvaluateNormal(sUV, false, false, out IwVector3d sOnSurface, out IwVector3d sNormal);
                if (Math.Abs((sPoint - sOnSurface).Dot(sNormal)) > dTol)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A point inside the face: the first of a 5 by 5 grid over its UV domain (centre first)
        /// that classifies as on the face. False when none does.
        /// </summary>
        private bool FindPointInFace(IwFace pFace, out IwVector3d rPoint)
        {
            IwExtent2d sDomain = pFace.UVDomain;
            IwSurface pSurface = pFace.Surface;
            for (int k = -1; k < 25; k++)
            {
                IwVector2d sUV = k < 0 ? sDomain.Evaluate(0.5, 0.5) : sDomain.Evaluate((k % 5 + 0.5) / 5.0, (k / 5 + 0.5) / 5.0);
                pSurface.EvaluatePoint(sUV, out rPoint);
                IwPointClass sClass = new IwPointClass();
                pFace.Point3DClassify(rPoint, m_d3DApproximationTolerance, true, ref sClass);
                if (sClass.PointClass == IwPointClassType.Face)
                    return true;
            }
            rPoint = new IwVector3d();
            return false;
        }

        /// <summary>
        /// Fills the first interval of a class from an edgeuse: vertexuse, then edge, then
        /// vertexuse, all with zero deviation. Each end is then redone as an on-edge point when the
        /// curve end lies too far from the vertex.
        /// </summary>
        public static void SetEdgeuseClass(IwCurveClass curveClass,
            IwEdgeuse edgeuse)
        {
            // Edge-edgeuse case
            curveClass.OriginatingSurface = edgeuse.Face.Surface;

            IwEdge pEdge = edgeuse.Edge;
            IwEdgeuse pPrimaryEdgeuse = pEdge.PrimaryEdgeuse;
            IwVertexuse pVtxuse1 = pPrimaryEdgeuse.Vertexuse;
            IwVertexuse pVtxuse2 =
                pPrimaryEdgeuse.CCWEdgeuse.Vertexuse;

            // The ends are swapped when the primary edgeuse runs opposite to the edge curve, so
            // that start and end follow the curve's direction.
            if (pPrimaryEdgeuse.Orientation
                == IwOrientationType.OppositeOrientation)
            {
                IwVertexuse temp = pVtxuse1;
                pVtxuse1 = pVtxuse2;
                pVtxuse2 = temp;
            }

            IwCurveInterval info = curveClass[0];

            info.StartPointClass.ObjectUsed = pVtxuse1;
            info.StartPointClass.PointClass = IwPointClassType.Vertexuse;
            info.StartPointClass.Deviation = 0.0;

            info.MidPointClass.ObjectUsed = edgeuse.Edge;
            info.MidPointClass.PointClass = IwPointClassType.Edge;
            info.MidPointClass.Deviation = 0.0;

            info.EndPointClass.ObjectUsed = pVtxuse2;
            info.EndPointClass.PointClass = IwPointClassType.Vertexuse;
            info.EndPointClass.Deviation = 0.0;

            // Redo start and/or end if on edge

            IwVector3d vStart, vEnd;
            curveClass.Curve.EvaluatePoint(curveClass.Interval.Min, out vStart);
            curveClass.Curve.EvaluatePoint(curveClass.Interval.Max, out vEnd);

            // Check the Start of the Curve
            double dTol = pVtxuse1.Vertex.Tolerance + curveClass.Tolerance;
            bool bFound;
            double startT, startD;
            IwCurve edgeCurve = pEdge.Curve;
            if (vStart.DistanceBetween(pVtxuse1.Vertex.Point) > dTol)
            {
                // The found flag is not checked. The returned parameter and distance are stored
                // whether or not the drop succeeded.
                edgeCurve.DropPoint(pEdge.Interval,
                    vStart, null, dTol, null, out bFound, out startT, out startD);
                info.StartPointClass.ObjectUsed = pEdge;
                info.StartPointClass.PointClass = IwPointClassType.Edge;
                info.StartPointClass.Deviation = startD;
                info.StartPointClass.CrvParameter = startT;
            }

            // Now End
            dTol = pVtxuse2.Vertex.Tolerance + curveClass.Tolerance;
            if (vEnd.DistanceBetween(pVtxuse2.Vertex.Point) > dTol)
            {
                edgeCurve.DropPoint(pEdge.Interval, vEnd, null,
                    dTol, null, out bFound, out startT, out startD);
                info.EndPointClass.ObjectUsed = pEdge;
                info.EndPointClass.PointClass = IwPointClassType.Edge;
                info.EndPointClass.Deviation = startD;
                info.EndPointClass.CrvParameter = startT;
            }
        }

        /// <summary>
        /// Closes an open intersection at pVertex, a common vertex of the primary brep with a single
        /// intersection edge: another such loose end within ten times the tolerance (and its
        /// counterpart in the other brep) is glued onto it. rbClosed tells whether that happened.
        /// </summary>
        public void CloseIntersectionLoop(IwVertex pVertex, out bool rbClosed)
        {
            rbClosed = false;
            IwTArray<IwVertex> looseEnds = new IwTArray<IwVertex>();
            CollectLooseEnds(looseEnds);
            double dGap = 10.0 * Math.Max(m_brep.Tolerance, m_d3DApproximationTolerance);
            for (int i = 0; i < looseEnds.Size && !rbClosed; i++)
            {
                IwVertex pCandidate = looseEnds[i];
                if (pCandidate != pVertex && pCandidate.Point.DistanceBetween(pVertex.Point) <= dGap)
                    rbClosed = GlueCommonVertices(pVertex, pCandidate);
            }
        }

        /// <summary>
        /// Intersects again the faces around pVertexInBrep with the faces around pVertexInOther, its
        /// counterpart. rbClosed tells whether pVertexInBrep then has more than one intersection edge.
        /// </summary>
        public void ReIntersectAtVertex(IwVertex pVertexInBrep, IwVertex pVertexInOther, out bool rbClosed)
        {
            IwTArray<IwFace> brepFaces = new IwTArray<IwFace>();
            IwTArray<IwFace> otherFaces = new IwTArray<IwFace>();
            pVertexInBrep.GetFaces(brepFaces);
            pVertexInOther.GetFaces(otherFaces);
            bool bBrepEditing = m_brep.EditingEnabled;
            bool bOtherEditing = m_otherBrep.EditingEnabled;
            m_brep.EditingEnabled = true;
            m_otherBrep.EditingEnabled = true;
            try
            {
                for (int i = 0; i < brepFaces.Size; i++)
                {
                    IwExtent3d sBox = new IwExtent3d();
                    brepFaces[i].CalculateBoundingBox(ref sBox);
                    sBox.ExpandAbsolute(m_brep.Tolerance * 10.0);
                    for (int j = 0; j < otherFaces.Size; j++)
                        IntersectFacePair(brepFaces[i], otherFaces[j], sBox);
                }
            }
            finally
            {
                m_brep.EditingEnabled = bBrepEditing;
                m_otherBrep.EditingEnabled = bOtherEditing;
            }
            rbClosed = !pVertexInBrep.IsDisposed && CountIntersectionEdges(pVertexInBrep) > 1;
        }

        /// <summary>
        /// Glues together the loose ends among crVertices (common vertices of the primary brep with a
        /// single intersection edge) that lie within ten times the tolerance of each other, in both
        /// breps. rbModifiedCommonEdges tells whether any pair was glued.
        /// </summary>
        public void FixGaps(IwTArray<IwVertex> crVertices, out bool rbModifiedCommonEdges)
        {
            rbModifiedCommonEdges = false;
            double dGap = 10.0 * Math.Max(m_brep.Tolerance, m_d3DApproximationTolerance);
            for (int i = 0; i < crVertices.Size; i++)
            {
                IwVertex pVertex = crVertices[i];
                if (pVertex == null || pVertex.IsDisposed)
                    continue;
                for (int j = i + 1; j < crVertices.Size; j++)
                {
                    IwVertex pOther = crVertices[j];
                    if (pOther == null || pOther.IsDisposed || pOther.Point.DistanceBetween(pVertex.Point) > dGap)
                        continue;
                    if (GlueCommonVertices(pVertex, pOther))
                    {
                        rbModifiedCommonEdges = true;
                        crVertices[j] = null;
                    }
                }
            }
        }

        // Common vertices of the primary brep with exactly one intersection edge.
        private void CollectLooseEnds(IwTArray<IwVertex> rLooseEnds)
        {
            rLooseEnds.ReSet();
            foreach (KeyValuePair<IwAObject, IwAObject> pair in m_pBToO)
                if (pair.Key is IwVertex pVertex && !pVertex.IsDisposed && CountIntersectionEdges(pVertex) == 1)
                    rLooseEnds.Add(pVertex);
        }

        // The edges at pVertex that are related to the other brep (a closed one counts twice).
        private int CountIntersectionEdges(IwVertex pVertex)
        {
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            pVertex.GetEdges(edges);
            int lCount = 0;
            for (int i = 0; i < edges.Size; i++)
                if (GetOther(edges[i]) != null)
                    lCount += edges[i].IsClosed() ? 2 : 1;
            return lCount;
        }

        // Glues pToDelete onto pSurvivor in the primary brep, and their counterparts likewise in the
        // other brep; the relation of the deleted vertex is dropped.
        private bool GlueCommonVertices(IwVertex pSurvivor, IwVertex pToDelete)
        {
            IwVertex pOtherSurvivor = GetOther(pSurvivor) as IwVertex;
            IwVertex pOtherToDelete = GetOther(pToDelete) as IwVertex;
            if (pOtherSurvivor == null || pOtherToDelete == null)
                return false;
            RemoveRelationship(pToDelete, pOtherToDelete);
            m_brep.GlueVertices(pSurvivor, pToDelete, null);
            if (pOtherSurvivor != pOtherToDelete)
                m_otherBrep.GlueVertices(pOtherSurvivor, pOtherToDelete, null);
            return true;
        }
    }
}
