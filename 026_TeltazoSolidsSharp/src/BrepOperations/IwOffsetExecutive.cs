using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Runs an offset of a brep whose geometry comes from an IwOffsetGeometryCreation: every face
    /// (except the shell faces, which are left out) is copied on its own into the offset brep and
    /// given its offset surface, with its edges lifted onto it (the straight edges between planes
    /// first made to meet their neighbours on the planes' intersections); every other manifold
    /// edge between two offset faces is then handed to the geometry creation, which mates, trims
    /// or extends the two offset edges or returns a bridging surface that becomes a face. The
    /// result is sewn.
    /// </summary>
    public class IwOffsetExecutive
    {
        private IwOffsetOperationType m_eOperation;
        private IwOffsetGeometryCreation m_pGeometry;
        private IwBrep m_pBrep;
        private IwBrep m_pOffsetBrep;
        private IwTArray<IwFace> m_aShellFaces = new IwTArray<IwFace>();
        private bool m_bExtendConvexEdges;
        private bool m_bSkipSelfIntersection;
        // Edgeuse of the input brep -> its copy in the offset brep.
        private Dictionary<IwEdgeuse, IwEdgeuse> m_mOffsetEdgeuses = new Dictionary<IwEdgeuse, IwEdgeuse>();
        // Face of the input brep -> its copy in the offset brep, given its offset surface.
        private Dictionary<IwFace, IwFace> m_mOffsetFaces = new Dictionary<IwFace, IwFace>();
        // Edges of the input whose offset edges TrimPlanarEdges has made meet.
        private HashSet<IwEdge> m_sPlanarEdges = new HashSet<IwEdge>();
        private Dictionary<IwSurface, (IwSurface, IwExtent2d)> m_mExtendedSurfaces = new Dictionary<IwSurface, (IwSurface, IwExtent2d)>();

        public IwOffsetExecutive(IwOffsetOperationType eOperation, IwOffsetGeometryCreation pGeometry, IwBrep pBrep)
        {
            IwAssert.NotNull(pGeometry);
            IwAssert.NotNull(pBrep);
            m_eOperation = eOperation;
            m_pGeometry = pGeometry;
            m_pBrep = pBrep;
        }

        /// <summary>The faces of the input left out of the offset (the openings of a shell).</summary>
        public void SetShellFaces(IwTArray<IwFace> crShellFaces)
        {
            m_aShellFaces.ReSet();
            if (crShellFaces != null)
                m_aShellFaces.Append(crShellFaces);
        }

        public void GetShellFaces(IwTArray<IwFace> rShellFaces)
        {
            rShellFaces.ReSet();
            rShellFaces.Append(m_aShellFaces);
        }

        /// <summary>With true, convex and tangent edges are closed by extending the neighbouring offset surfaces.</summary>
        public void SetExtendConvexEdges(bool bExtendConvexEdges) { m_bExtendConvexEdges = bExtendConvexEdges; }

        public bool ExtendConvexEdgesFlag => m_bExtendConvexEdges;

        public void SetSkipSelfIntersection(bool bSkip) { m_bSkipSelfIntersection = bSkip; }

        public double TangencyTolDegrees => m_pGeometry.GetTangencyTolDegrees();

        /// <summary>True for an inward offset: a negative offset distance.</summary>
        public bool GetInset() { return m_pGeometry.GetOffsetDistance() < 0.0; }

        public IwOffsetOperationType OperationType => m_eOperation;

        /// <summary>The copy in the offset brep of an edgeuse of the input brep, or null.</summary>
        public IwEdgeuse GetOffsetEdgeuse(IwEdgeuse pOriginalEdgeuse)
        {
            if (pOriginalEdgeuse != null && m_mOffsetEdgeuses.TryGetValue(pOriginalEdgeuse, out IwEdgeuse pOffset))
                return pOffset;
            return null;
        }

        /// <summary>The brep of offset faces built by DoExtendedOffset (null before).</summary>
        public IwBrep GetOffsetBrep() { return m_pOffsetBrep; }

        /// <summary>
        /// An extended version of pSurface and its UV domain, made once per surface: a B-spline
        /// surface (or the base of an offset surface) grown by its own domain size on every side
        /// with G2 continuity (the extension takes G1, G2 or infinite continuity); any other
        /// surface is returned as it is.
        /// </summary>
        public void GetCreateExtendedSurface(IwSurface pSurface, ref IwExtent2d rDomain, out IwSurface rpExtended)
        {
            if (!m_mExtendedSurfaces.TryGetValue(pSurface, out (IwSurface, IwExtent2d) extended))
            {
                extended = (pSurface, pSurface.NaturalUVDomain);
                IwBSplineSurface pBSpline = pSurface as IwBSplineSurface;
                IwOffsetSurface pOffset = pSurface as IwOffsetSurface;
                if (pBSpline == null && pOffset != null)
                    pBSpline = pOffset.BaseSurface as IwBSplineSurface;
                if (pBSpline != null)
                {
                    IwExtent2d domain = pBSpline.NaturalUVDomain;
                    IwVector2d diagonal = domain.DiagonalVector;
                    domain.ExpandAbsolute(diagonal.x, diagonal.y);
                    pBSpline.CreateExtendedTrimmedSurface(domain, IwContinuityType.GeometricContinuity1And2, out IwSurface pExtended);
                    if (pExtended != null)
                    {
                        if (pOffset != null && pSurface != pBSpline)
                            pExtended = new IwOffsetSurface(pOffset.OffsetDistance, pExtended, true);
                        extended = (pExtended, pExtended.NaturalUVDomain);
                    }
                }
                m_mExtendedSurfaces[pSurface] = extended;
            }
            rpExtended = extended.Item1;
            rDomain = extended.Item2;
        }

        /// <summary>
        /// Builds the offset brep (GetOffsetBrep) and rpResult, a new brep holding its faces and the
        /// bridging faces, sewn.
        /// </summary>
        public void DoExtendedOffset(out IwBrep rpResult)
        {
            double dTolerance = m_pBrep.Tolerance;
            m_mOffsetEdgeuses.Clear();
            m_mOffsetFaces.Clear();
            m_sPlanarEdges.Clear();
            m_pOffsetBrep = new IwBrep();
            m_pOffsetBrep.SetTolerance(dTolerance);
            m_pOffsetBrep.EditingEnabled = true;

            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            m_pBrep.GetFaces(faces);
            IwTArray<IwFace> offsetFaces = new IwTArray<IwFace>();
            IwTArray<IwFace> single = new IwTArray<IwFace>();
            IwTArray<IwFace> copied = new IwTArray<IwFace>();
            IwTArray<IwSurface> newSurfaces = new IwTArray<IwSurface>();
            IwSSIData selfIntersections = new IwSSIData();
            for (int i = 0; i < faces.Size; i++)
            {
                IwFace pFace = faces[i];
                if (m_aShellFaces.DoesContainElement(pFace))
                    continue;
                // Each face is copied on its own, so the offset faces share no edges.
                single.ReSet();
                single.Add(pFace);
                m_pBrep.CopyFaces(single, m_pOffsetBrep, copied);
                if (copied.Size != 1)
                    continue;
                IwFace pCopy = copied[0];
                MapEdgeuses(pFace, pCopy);
                m_pGeometry.FaceuseOffset(OutwardFaceuse(pFace), m_bSkipSelfIntersection, newSurfaces, selfIntersections);
                if (newSurfaces.Size > 0)
                {
                    m_pOffsetBrep.ReplaceSurface(pCopy, newSurfaces[0], false, null, true, false, true);
                    m_mOffsetFaces[pFace] = pCopy;
                }
                offsetFaces.Add(pCopy);
            }
            // The straight edges between planes meet their neighbours first: their trim curves
            // are set to the lines LiftEdges lifts.
            foreach (KeyValuePair<IwFace, IwFace> offset in m_mOffsetFaces)
                TrimPlanarEdges(offset.Key, offset.Value);
            foreach (IwFace pCopy in m_mOffsetFaces.Values)
                LiftEdges(pCopy);

            // Edges between two offset faces: the geometry creation closes the gap between the two
            // offset edges, or returns a bridging surface.
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            m_pBrep.GetEdges(edges);
            IwTArray<IwCurve> trimCurves = new IwTArray<IwCurve>();
            IwTArray<IwOrientationType> trimOrients = new IwTArray<IwOrientationType>();
            for (int i = 0; i < edges.Size; i++)
            {
                IwEdge pEdge = edges[i];
                if (!pEdge.IsManifold() || m_sPlanarEdges.Contains(pEdge))
                    continue;
                IwEdgeuse pEdgeuse = pEdge.PrimaryEdgeuse;
                IwEdgeuse pOtherEdgeuse = pEdgeuse.Radial;
                IwEdgeuse pOffsetEdgeuse = GetOffsetEdgeuse(pEdgeuse);
                IwEdgeuse pOtherOffsetEdgeuse = GetOffsetEdgeuse(pOtherEdgeuse);
                if (pOffsetEdgeuse == null && pOtherOffsetEdgeuse == null)
                    continue;
                try
                {
                    // In an inset the offset faces of a convex edge overlap: their edges are
                    // mated on the faces' intersection.
                    if (GetInset() && pOffsetEdgeuse != null && pOtherOffsetEdgeuse != null && pEdgeuse.IsConvexRadialSector(10, false))
                    {
                        m_pGeometry.MateEdges(this, pEdgeuse, pOtherEdgeuse, pOffsetEdgeuse, pOtherOffsetEdgeuse);
                        continue;
                    }
                    m_pGeometry.EdgeuseOffset(this, pEdgeuse, pOtherEdgeuse, pOffsetEdgeuse, pOtherOffsetEdgeuse,
                        out IwSurface pBridge, trimCurves, trimOrients, selfIntersections);
                    if (pBridge != null && trimCurves.Size > 0)
                    {
                        IwTArray<int> loops = new IwTArray<int>();
                        loops.Add(trimCurves.Size);
                        m_pOffsetBrep.MakeFaceWithCurves(m_pOffsetBrep.InfiniteRegion, loops, trimCurves, null, trimOrients,
                            new IwTArray<IwVector3d>(), pBridge, pBridge.NaturalUVDomain, IwOrientationType.SameOrientation,
                            out IwRegion _, out IwShell _, out IwFace _);
                    }
                }
                catch (Exception error) when (!IsFatal(error))
                {
                    IwAssert.Warning(error.Message);
                }
            }

            rpResult = new IwBrep();
            rpResult.SetTolerance(dTolerance);
            rpResult.EditingEnabled = true;
            m_pOffsetBrep.GetFaces(faces);
            m_pOffsetBrep.CopyFaces(faces, rpResult, null);
            SewResult(rpResult, false);
        }

        private static bool IsFatal(Exception error)
        {
            return error is OutOfMemoryException || error is StackOverflowException;
        }

        // The faceuse on the outer side: the one in the infinite region's shell, if any.
        private IwFaceuse OutwardFaceuse(IwFace pFace)
        {
            IwFaceuse pFaceuse = pFace.UpwardFaceuse;
            IwFaceuse pOther = pFaceuse.OtherFaceuse;
            if (pFaceuse.Shell.Region != m_pBrep.InfiniteRegion && pOther != null && pOther.Shell.Region == m_pBrep.InfiniteRegion)
                return pOther;
            return pFaceuse;
        }

        // Pairs the edgeuses of pFace with those of its copy by the midpoints of their edges; the
        // edgeuse on the face's other side (its mate) gets the same copy, as the radial of a
        // neighbour's edgeuse lies there where the upward faceuse is inside (the cylinder's top).
        private void MapEdgeuses(IwFace pFace, IwFace pCopy)
        {
            IwTArray<IwEdgeuse> originals = new IwTArray<IwEdgeuse>();
            IwTArray<IwEdgeuse> copies = new IwTArray<IwEdgeuse>();
            pFace.UpwardFaceuse.GetEdgeuses(originals);
            pCopy.UpwardFaceuse.GetEdgeuses(copies);
            for (int i = 0; i < originals.Size; i++)
            {
                IwVector3d sMid = EdgeMidpoint(originals[i].Edge);
                IwEdgeuse pBest = null;
                double dBest = double.MaxValue;
                for (int j = 0; j < copies.Size; j++)
                {
                    double d = EdgeMidpoint(copies[j].Edge).DistanceBetween(sMid);
                    if (d < dBest)
                    {
                        dBest = d;
                        pBest = copies[j];
                    }
                }
                if (pBest != null)
                {
                    m_mOffsetEdgeuses[originals[i]] = pBest;
                    m_mOffsetEdgeuses[originals[i].Mate] = pBest;
                }
            }
        }

        private static IwVector3d EdgeMidpoint(IwEdge pEdge)
        {
            pEdge.Curve.EvaluatePoint(pEdge.Interval.Evaluate(0.5), out IwVector3d sMid);
            return sMid;
        }

        // Sets the trim curve of each straight edge of a planar offset face to the line between
        // its two vertices moved onto the planes around them (OffsetVertexPoint).
        private void TrimPlanarEdges(IwFace pFace, IwFace pCopy)
        {
            double dTolerance = m_pBrep.Tolerance;
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            pFace.UpwardFaceuse.GetEdgeuses(edgeuses);
            for (int i = 0; i < edgeuses.Size; i++)
            {
                IwEdge pEdge = edgeuses[i].Edge;
                IwEdgeuse pOffset = GetOffsetEdgeuse(edgeuses[i]);
                if (pOffset == null || !pEdge.Curve.IsLine(10, dTolerance, out IwVector3d _, out IwVector3d _))
                    continue;
                // The line runs as the copied edge's curve does, from the vertex at its start.
                IwEdge pOffsetEdge = pOffset.Edge;
                pOffsetEdge.Curve.EvaluatePoint(pOffsetEdge.Interval.Min, out IwVector3d sStart);
                IwVertex pStart = pEdge.StartVertex;
                IwVertex pEnd = pEdge.EndVertex;
                if (pEnd.Point.DistanceBetween(sStart) < pStart.Point.DistanceBetween(sStart))
                    (pStart, pEnd) = (pEnd, pStart);
                if (!OffsetVertexPoint(pStart, out IwVector3d sNewStart) || !OffsetVertexPoint(pEnd, out IwVector3d sNewEnd))
                    continue;
                pCopy.Surface.DropPoint(sNewStart, out IwVector2d sStartUV);
                pCopy.Surface.DropPoint(sNewEnd, out IwVector2d sEndUV);
                IwBSplineCurve.CreateLineSegment(2, new IwVector3d(sStartUV.x, sStartUV.y, 0.0),
                    new IwVector3d(sEndUV.x, sEndUV.y, 0.0), out IwBSplineCurve pUVLine);
                pOffset.SetUVTrimCurve(pUVLine);
                m_sPlanarEdges.Add(pEdge);
            }
        }

        // Where every face around a vertex of the input is planar, the point nearest the vertex
        // on all their planes (the offset planes, the input planes of faces not offset), found
        // by projecting onto the planes in turn.
        private bool OffsetVertexPoint(IwVertex pVertex, out IwVector3d rPoint)
        {
            rPoint = pVertex.Point;
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            pVertex.GetFaces(faces);
            IwVector3d[] points = new IwVector3d[faces.Size];
            IwVector3d[] normals = new IwVector3d[faces.Size];
            for (int i = 0; i < faces.Size; i++)
            {
                IwSurface pSurface = m_mOffsetFaces.TryGetValue(faces[i], out IwFace pCopy) ? pCopy.Surface : faces[i].Surface;
                if (!GetPlane(pSurface, m_pBrep.Tolerance, out points[i], out normals[i]))
                    return false;
            }
            for (int k = 0; k < 100; k++)
                for (int i = 0; i < faces.Size; i++)
                    rPoint = rPoint - normals[i] * normals[i].Dot(rPoint - points[i]);
            return true;
        }

        // A point and the unit normal of a surface that is planar at its domain's corners.
        private static bool GetPlane(IwSurface pSurface, double dTolerance, out IwVector3d rPoint, out IwVector3d rNormal)
        {
            IwExtent2d domain = pSurface.NaturalUVDomain;
            pSurface.EvaluateNormal(domain.Evaluate(0.5, 0.5), true, true, out rPoint, out rNormal);
            rNormal.Unitize();
            for (int i = 0; i < 4; i++)
            {
                pSurface.EvaluatePoint(domain.Evaluate(i % 2, i / 2), out IwVector3d sCorner);
                if (Math.Abs(rNormal.Dot(sCorner - rPoint)) > dTolerance)
                    return false;
            }
            return true;
        }

        // Puts the edges of a face whose surface was replaced onto the new surface: each edge
        // curve becomes its edgeuse's UV trim curve (made from the edge where it has none) lifted
        // onto the surface, as the B-spline that approximates it.
        private void LiftEdges(IwFace pFace)
        {
            IwSurface pSurface = pFace.Surface;
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            pFace.UpwardFaceuse.GetEdgeuses(edgeuses);
            for (int i = 0; i < edgeuses.Size; i++)
            {
                IwCurve pUVCurve = edgeuses[i].UVTrimCurve;
                if (pUVCurve == null)
                    edgeuses[i].CreateUVTrimCurve(out double _, out pUVCurve, pSurface);
                if (pUVCurve == null)
                    continue;
                pUVCurve.Copy(out IwCurve pUVForLift);
                pUVCurve.Copy(out IwCurve pUVForEdge);
                // A trim made by point dropping is held as a 3D curve, for which the curve on
                // the surface makes no approximation of its own. An edge the inset shrank to a
                // point (its trim a point curve) is not lifted: the offset has collapsed there
                // and the shell fails, where sewing its zero-width faces never ended.
                IwCrvOnSurf pLifted = new IwCrvOnSurf(pUVForLift, pSurface);
                if (!pUVForLift.IsDegenerate())
                    pLifted.MakeNurbCurve();
                m_pGeometry.ReplaceEdgeCurves(edgeuses[i], new IwBSplineCurve(pLifted), pUVForEdge, null);
            }
        }

        // Sews the faces of pResult (first closing a shell), then unifies the normals, as the
        // other callers do after sewing. The faces are not turned outwards: a face keeps
        // its outward side in the faceuse the sewing puts in the infinite region (as the boolean
        // leaves the faces of a subtracted body), where turning it swaps its surface's UV, which
        // an inset face's offset surface does not do. True if the sewing made a solid.
        private static bool SewResult(IwBrep pResult, bool bMakeSolid)
        {
            ParallelOptions parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            bool bSolid = false;
            if (bMakeSolid)
                IwSew.SewIntoSolid(pResult, parallelOptions, out bSolid, out int _, out double _, out double _);
            else
                IwSew.SewIntoShell(pResult, parallelOptions, false, 1.0 / 200.0, out int _, out double _, out double _);
            pResult.OrientTrimmedSurfaces(true, out bool _, true, new IwTimerCallback());
            return bSolid;
        }

        /// <summary>
        /// Offsets pBrep by dOffsetDistance (along the outward side of each face; negative for an
        /// inset) and returns the result in rpResult. The faces in crShellFaces are left out. With
        /// bCloseShell and shell faces, the offset is joined to a copy of the input's other faces
        /// by ruled walls along the openings, so the solid is shelled; otherwise (no shell faces,
        /// as a sheet BrepThickenCmd thickens: its Thicken Into Solid joins the sheet to the
        /// offset) rpResult holds the offset faces only. bExtendSurfaces closes convex edges by
        /// extending the offset surfaces; bSkipSelfIntersection skips the self-intersection of the
        /// offset surfaces; bNonManifold runs the non-manifold offset. dTolerance is the
        /// approximation tolerance of the offset surfaces. A shell that does not sew into a solid
        /// (one thicker than the body allows) leaves rpResult null.
        /// </summary>
        public static void ShellBrep(IwBrep pBrep, double dOffsetDistance, bool bExtendSurfaces, bool bCloseShell,
            bool bSkipSelfIntersection, bool bNonManifold, IwTArray<IwFace> crShellFaces, double dTolerance, out IwBrep rpResult)
        {
            IwOffsetGeometryCreation pGeometry = new IwOffsetGeometryCreation(dOffsetDistance, dTolerance);
            IwOffsetExecutive executive = new IwOffsetExecutive(
                bNonManifold ? IwOffsetOperationType.NonManifoldOffset : IwOffsetOperationType.ShellOffset, pGeometry, pBrep);
            executive.SetShellFaces(crShellFaces);
            executive.SetExtendConvexEdges(bExtendSurfaces);
            executive.SetSkipSelfIntersection(bSkipSelfIntersection);
            executive.DoExtendedOffset(out rpResult);
            if (bCloseShell && executive.m_aShellFaces.Size > 0 && !executive.CloseShell(rpResult))
                rpResult = null;
        }

        // Adds to pResult a copy of the input faces and a ruled wall along each open boundary edge
        // between the input edge and its offset, then sews everything into a solid; true if it is
        // one.
        private bool CloseShell(IwBrep pResult)
        {
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            m_pBrep.GetFaces(faces);
            IwTArray<IwFace> kept = new IwTArray<IwFace>();
            for (int i = 0; i < faces.Size; i++)
                if (!m_aShellFaces.DoesContainElement(faces[i]))
                    kept.Add(faces[i]);
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            IwTArray<IwFace> edgeFaces = new IwTArray<IwFace>();
            for (int i = 0; i < kept.Size; i++)
            {
                kept[i].UpwardFaceuse.GetEdgeuses(edgeuses);
                for (int j = 0; j < edgeuses.Size; j++)
                {
                    IwEdge pEdge = edgeuses[j].Edge;
                    pEdge.GetFaces(edgeFaces);
                    int lKeptFaces = 0;
                    for (int k = 0; k < edgeFaces.Size; k++)
                        if (kept.DoesContainElement(edgeFaces[k])) lKeptFaces++;
                    IwEdgeuse pOffset = GetOffsetEdgeuse(edgeuses[j]);
                    // A seam has the one kept face on both sides.
                    if (lKeptFaces == 1 && edgeFaces.Size == 2 && pOffset != null)
                        MakeWall(pResult, pEdge, pOffset.Edge);
                }
            }
            m_pBrep.CopyFaces(kept, pResult, null);
            return SewResult(pResult, true);
        }

        // A ruled face between an input edge and its offset edge.
        private static void MakeWall(IwBrep pResult, IwEdge pEdge, IwEdge pOffsetEdge)
        {
            IwBSplineCurve pCurve1 = TrimmedNURBS(pEdge);
            IwBSplineCurve pCurve2 = TrimmedNURBS(pOffsetEdge);
            if (pCurve1 == null || pCurve2 == null)
                return;
            // The two curves must run the same way for the ruling to join matching ends.
            IwVector3d s1, e1, s2, e2;
            pCurve1.EvaluatePoint(pCurve1.NaturalInterval.Min, out s1);
            pCurve1.EvaluatePoint(pCurve1.NaturalInterval.Max, out e1);
            pCurve2.EvaluatePoint(pCurve2.NaturalInterval.Min, out s2);
            pCurve2.EvaluatePoint(pCurve2.NaturalInterval.Max, out e2);
            if (s1.DistanceBetween(s2) + e1.DistanceBetween(e2) > s1.DistanceBetween(e2) + e1.DistanceBetween(s2))
                pCurve2.ReverseParameterization();
            IwBSplineSurface.CreateRuledSurface(pCurve1, pCurve2, IwSrfParamType.VDirection, out IwBSplineSurface pWall);
            if (pWall == null)
                return;
            pResult.CreateFaceFromSurface(pWall, pWall.NaturalUVDomain, out IwFace _);
        }

        private static IwBSplineCurve TrimmedNURBS(IwEdge pEdge)
        {
            pEdge.Curve.Copy(out IwCurve pCopy);
            IwExtent1d sInterval = pEdge.Interval;
            pCopy.Trim(ref sInterval);
            return pCopy.GetNURBS(false);
        }

        /// <summary>
        /// Replaces every implicit offset surface (IwOffsetSurface) of the brep's faces by its
        /// explicit B-spline approximation within dTolerance, keeping the faces' trimming.
        /// </summary>
        public static void ReplaceImplicitOffsets(IwBrep pBrep, double dTolerance)
        {
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            pBrep.GetFaces(faces);
            bool bEditing = pBrep.EditingEnabled;
            pBrep.EditingEnabled = true;
            try
            {
                for (int i = 0; i < faces.Size; i++)
                {
                    if (faces[i].Surface is IwOffsetSurface pOffset)
                    {
                        pOffset.CreateExplicitOffset(dTolerance, out IwBSplineSurface pExplicit);
                        if (pExplicit != null)
                            pBrep.ReplaceSurface(faces[i], pExplicit, true, null, true, false, true);
                    }
                }
            }
            finally
            {
                pBrep.EditingEnabled = bEditing;
            }
        }
    }
}
