/*
 * Builds NURBS data from a quad mesh. It resamples curves so that each knot lands on a
 * whole-number parameter, and it walks bands of quads across marked poly edges to collect
 * polylines, and optionally fitted curves, on both sides of each quad. It links Brep edgeuses to
 * poly edges of OrigMesh through one shared relation, m_edgeuseToOrigPolyEdge, which the writing
 * methods lock while the reading methods do not. It also smooths vertex Gaussian curvature, grows,
 * checks and splits composite faces, computes trim intervals, floods unfrozen neighbouring faces
 * while disposing their composites, and copies blend curves into composite edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Construction;


namespace Teltazo.SolidsApplications
{
    public partial class IwMeshToNurbs : IwAObject
    {
        //-- make a version of the given curve that is parameterized
        //-- to produce uniform knots. 
        public IwCurve RecreateVBCurveWithUniformKnots(IwCurve curve, IwTArray<double> knots, IwTArray<double> newKnots)
        {
            // vCs holds the new parameter of every sample point: knot i maps to i, and the nine
            // samples inside span i map to i+0.1 … i+0.9. With 3 knots this gives 3 + 2×9 = 21
            // points at parameters 0, 0.1, …, 2.0.
            IwTArray<double> vCs = new IwTArray<double>();
            // The caller's newKnots is cleared and refilled with 0, 1, …, n-1, one entry per input
            // knot, so it matches the parameters given to the knot points in vCs.
            newKnots.ReSet();

            IwTArray<IwVector3d> pntArray = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> normalArray = new IwTArray<IwVector3d>();
            for (int i = 0; i < knots.Size; i++)
            {
                var cs = knots[i];
                IwVector3d point = default(IwVector3d), derivative = default(IwVector3d);
                curve.Evaluate1st(cs, true, ref point, ref derivative);
                pntArray.Add(point);
                newKnots.Add(i * 1.0);
                vCs.Add(i * 1.0);
                // The last knot has no following span, so it adds only its own point.
                if (i < knots.Size - 1)
                {
                    IwExtent1d extent = new IwExtent1d(cs, knots[i + 1]);
                    for (int j = 1; j < 10; j++)
                    {
                        // The samples are taken at the fractions 0.1 … 0.9 of the span's extent,
                        // so the source parameterization decides where the points fall in space.
                        var param = extent.Evaluate(j/10.0);
                        curve.EvaluatePoint(param, ref point);
                        pntArray.Add(point);
                        vCs.Add(i * 1.0 + j/10.0);
                    }
                }
            }

            // Fits the new curve through the samples at the parameters in vCs, within
            // BrepGeometryTolerance, so that every old knot position falls on a whole-number
            // parameter.
            IwCurve nurbCurve = CreateVBCurve(null, pntArray, normalArray, null, vCs, BrepGeometryTolerance);

            return nurbCurve;
        }

        public IwStatus ExtractDirectionalPolyEdges(bool backwardTraverseOnly, HashSet<IwPolyFace> faceHash, IwPolyEdge edgeToStart, HashSet<object> markedObjects, HashSet<IwPolyVertex> cornerVertices, 
                            IwTArray<IwTArray<IwPolyEdge>> polyLines, IwTArray<IwOrientationType> polyLineOrientations)
        {
            IwTArray<IwPolyEdge> edgeSet;
            // The outputs are cleared so that they hold only this walk; polyLines[k] always pairs
            // with polyLineOrientations[k].
            polyLines.ReSet();
            polyLineOrientations.ReSet();
            bool done = false;
            IwPolyEdge curEdge = edgeToStart;

            while (!done)
            {
                edgeSet = new IwTArray<IwPolyEdge>();
                GetConnectedEdgeSet(curEdge, backwardTraverseOnly, markedObjects, cornerVertices, edgeSet);
                polyLines.Add(edgeSet);
                polyLineOrientations.Add(IwOrientationType.iwOrientationType_forward);

                // Two CW steps around a quad reach the edge opposite curEdge. Both steps must be
                // marked, or the walk ends at once without a reversed polyline.
                IwPolyEdge curCCWEdge = curEdge.CWPolyEdge;
                if (!markedObjects.Contains(curCCWEdge))
                {
                    break;
                }

                IwPolyEdge curCScWEdge = curCCWEdge.CWPolyEdge;
                if (!markedObjects.Contains(curCScWEdge))
                {
                    break;
                }

                IwPolyEdge radial = curCScWEdge.Radial;
                if (radial != null)
                {
                    // A radial edge with no face, or with a face outside faceHash, counts as a
                    // boundary of the band.
                    if(radial.PolyFace==null || !faceHash.Contains(radial.PolyFace))
                    {
                        radial = null;// terminate
                    }
                }
                if (radial == null || radial == edgeToStart || !markedObjects.Contains(radial))
                {
                    //-- we have traversed to our edgeToStart, or
                    //-- we have arrived at the end of our host event

                    if (radial != null)
                    {
                        // A radial that exists but is unmarked ends the walk with no closing
                        // polyline. The reversed polyline is added only at a boundary or when the
                        // walk has come back to edgeToStart.
                        if (!markedObjects.Contains(radial))
                        {
                            break;
                        }
                    }

                    done = true;
                    edgeSet = new IwTArray<IwPolyEdge>();
                    // The opposite side of the last quad is gathered with the traversal flag
                    // flipped and recorded as reversed.
                    GetConnectedEdgeSet(curCScWEdge, !backwardTraverseOnly, markedObjects, cornerVertices, edgeSet);
                    polyLines.Add(edgeSet);
                    polyLineOrientations.Add(IwOrientationType.iwOrientationType_reversed);
                    break;
                }

                // Crossing to the radial moves the walk onto the next quad of the band.
                curEdge = radial;
            }

            return IwStatus.IW_SUCCESS;
        }

        public IwStatus ExtractDirectionalCurves(bool backwardTraverseOnly, HashSet<IwPolyFace> faceHash, int quadWrapLevel, IwPolyEdge edgeToStart, HashSet<object> markedObjects, HashSet<IwPolyVertex> cornerVertices, 
            IwTArray<IwCurve> curves, IwTArray<IwTArray<double>> crossingKnots,
            IwTArray<IwTArray<IwPolyEdge>> polyLines, IwTArray<IwOrientationType> polyLineOrientations)
        {
            IwTArray<IwPolyEdge> edgeSet;

            // polyLines, polyLineOrientations and curves are cleared, but crossingKnots is not.
            // Its first entry, whatever it holds on entry, sets the crossing count that every
            // later entry must match.
            polyLines.ReSet();
            polyLineOrientations.ReSet();

            curves.ReSet();

            bool done = false;
            IwPolyEdge curEdge = edgeToStart;
            
            while (!done)
            {
                edgeSet = new IwTArray<IwPolyEdge>();
                GetConnectedEdgeSet(curEdge, backwardTraverseOnly, markedObjects, cornerVertices, edgeSet);
                polyLines.Add(edgeSet);
                polyLineOrientations.Add(IwOrientationType.iwOrientationType_forward);

                // A side whose curve cannot be fitted returns IW_FAILURE. Everything added to the
                // outputs so far stays there.
                IwCurve curve = GetBestCurveFromPolyEdges(quadWrapLevel, edgeSet);
                if (curve == null)
                {
                    return IwStatus.IW_FAILURE;
                }

                IwTArray<double> crossings = new IwTArray<double>();
                GetCrossingKnotsOfPolyEdges(quadWrapLevel, edgeSet, false, curve, crossings);
                // Every polyline must give the same number of crossings as the first. For example,
                // if the first gives 5 and a later one gives 4, the call fails.
                if (crossingKnots.Size > 0)
                {
                    if (crossings.Size != crossingKnots[0].Size)
                    {
                        return IwStatus.IW_FAILURE;
                    }
                }
                crossingKnots.Add(crossings);

                IwAssert.NotNull(curve);
                curves.Add(curve);


                IwPolyEdge curCCWEdge = curEdge.CWPolyEdge;
                if (!markedObjects.Contains(curCCWEdge))
                {
                    break;
                }

                IwPolyEdge curCScWEdge = curCCWEdge.CWPolyEdge;
                if (!markedObjects.Contains(curCScWEdge))
                {
                    break;
                }

                IwPolyEdge radial = curCScWEdge.Radial;
                // As in ExtractDirectionalPolyEdges, a radial edge whose face is not in faceHash
                // is treated as a boundary.
                if (radial != null && (radial.PolyFace == null || !faceHash.Contains(radial.PolyFace)))
                {
                    radial = null;
                }
                if (radial == null || radial == edgeToStart || !markedObjects.Contains(radial))
                {
                    //-- we have traversed to our edgeToStart, or
                    //-- we have arrived at the end of our host event

                    if (radial != null)
                    {
                        if (!markedObjects.Contains(radial))
                        {
                            break;
                        }
                    }

                    done = true;
                    edgeSet = new IwTArray<IwPolyEdge>();
                    GetConnectedEdgeSet(curCScWEdge, !backwardTraverseOnly, markedObjects, cornerVertices, edgeSet);
                    polyLines.Add(edgeSet);
                    polyLineOrientations.Add(IwOrientationType.iwOrientationType_reversed);
                    // add 2nd to the curve

                    curve = GetBestCurveFromPolyEdges(quadWrapLevel, edgeSet);
                    if (curve == null)
                    {
                        return IwStatus.IW_FAILURE;
                    }
                    // The closing side was gathered with the flipped traversal flag. Its curve's
                    // parameterization is therefore reversed first, and its crossings are then
                    // computed with the reversed flag set to true.
                    curve.ReverseParameterization();
                    IwTArray<double> crossings1 = new IwTArray<double>();
                    GetCrossingKnotsOfPolyEdges(quadWrapLevel, edgeSet, true, curve, crossings1);
                    if (crossingKnots.Size > 0)
                    {
                        if (crossings1.Size != crossingKnots[0].Size)
                        {
                            return IwStatus.IW_FAILURE;
                        }
                    }
                    crossingKnots.Add(crossings1);

                    curves.Add(curve);
                    break;
                }

                curEdge = radial;
            }

            return IwStatus.IW_SUCCESS;
        }

        //-- find the polyEdge of the OrigMesh that relates to this edgeuse

        public IwPolyEdge GetRelatedStartingPolyEdge(IwEdgeuse edgeuse)
        {
            // The start vertex of the edgeuse is matched against the start points of the poly
            // edges related to it. The closest one wins.
            IwVector3d pnt = edgeuse.Vertexuse.Vertex.Point;

            IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
            GetPolyedgesOfEdgeuse(edgeuse, edgeSet);
            // The near-maximum starting distance lets the first candidate always win. With no
            // candidates, res stays null and the check below fails.
            double tol = 1.7976931348623158e+307;
            IwPolyEdge res = null;
            foreach (var edge in edgeSet)
            {
                IwVector3d start = edge.StartPoint;
                double delta = start.DistanceBetween(pnt);
                if (delta < tol)
                {
                    tol = delta;
                    res = edge;
                }
            }

            // A best distance above ten times BrepGeometryTolerance raises an assertion failure,
            // but the closest edge is still returned. For example, a tolerance of 0.001 allows up
            // to 0.01.
            if (tol > BrepGeometryTolerance * 10.0)
            {
                
                IwAssert.Fails();
            }
            return res;
        }

        //-- find the polyEdge of the OrigMesh that relates to this edgeuse
        public IwPolyEdge GetRelatedEndingPolyEdge(IwEdgeuse edgeuse)
        {
            // Uses the vertex of the CCW neighbouring edgeuse and compares it with the end points
            // of the candidate edges, mirroring GetRelatedStartingPolyEdge.
            IwVector3d pnt = edgeuse.CCWEdgeuse.Vertexuse.Vertex.Point;

            IwTArray<IwPolyEdge> edgeSet = new IwTArray<IwPolyEdge>();
            GetPolyedgesOfEdgeuse(edgeuse, edgeSet);
            double tol = 1.7976931348623158e+307;
            IwPolyEdge res = null;
            foreach (var edge in edgeSet)
            {
                IwVector3d end = edge.EndPoint;
                double delta = end.DistanceBetween(pnt);
                if (delta < tol)
                {
                    tol = delta;
                    res = edge;
                }
            }

            // The same threshold of ten times the tolerance applies; a larger distance asserts but
            // still returns the nearest edge.
            if (tol > BrepGeometryTolerance * 10.0)
            {

                IwAssert.Fails();
            }
            return res;
        }

        public void RelateEdgeuseOrigPolyEdge(IwEdgeuse edgeuse, IwPolyEdge polyEdge)
        {
            // Writes to the shared relation are locked. GetEdgeuseOfOrigPolyEdge and
            // GetPolyedgesOfEdgeuse read it without taking the lock.
            lock (m_edgeuseToOrigPolyEdge)
            {
                m_edgeuseToOrigPolyEdge.RelatePair(edgeuse, polyEdge);
            }
        }

        public IwEdgeuse GetEdgeuseOfOrigPolyEdge(IwPolyEdge polyEdge)
        {
            // Looks up the edgeuse on the first side of the relation for this poly edge.
            return m_edgeuseToOrigPolyEdge.GetFirst(polyEdge);
        }

        public void GetPolyedgesOfEdgeuse(IwEdgeuse edgeuse, IwTArray<IwPolyEdge> polyEdges)
        {
            // One edgeuse can relate to several poly edges. All of them are put into polyEdges,
            // which the Get…RelatedPolyEdge methods then search.
            m_edgeuseToOrigPolyEdge.GetSeconds(edgeuse, polyEdges);
        }

        /// <summary>
        /// Removes the Brep edge - polyedge relationship from the polyedge side.
        /// </summary>
        public void RemovePolyEdgeEdgeuseRelation(IwPolyEdge polyEdge)
        {
            lock (m_edgeuseToOrigPolyEdge)
            {
                m_edgeuseToOrigPolyEdge.RemoveSecond(polyEdge);
            }
        }

        /// <summary>
        /// Removes the Brep edge - polyedge relationship from the edge side.
        /// </summary>
        public void RemoveEdgeuseFromRelation(IwEdgeuse edgeuse)
        {
            lock (m_edgeuseToOrigPolyEdge)
            {
                m_edgeuseToOrigPolyEdge.RemoveFirst(edgeuse);
            }
        }

        public bool IsFlatRadiusOfCurvature(double radiusOfCurvature)
        {
            // The bound scales with ObjectSize. For example, with ObjectSize 10, a radius above
            // 1000 counts as flat and exactly 1000 does not.
            if (radiusOfCurvature > ObjectSize * 100.0)
            {
                return true;
            }
            return false;
        }

        public void AverageOutVertexCurvatures(int numRingsToAverage)
        {
            IwTArray<IwPolyVertex>vertexArray = new IwTArray<IwPolyVertex>();
            OrigMesh.GetPolyVertices(vertexArray);

            IwTArray<double> gaussK = new IwTArray<double>();
            IwTArray<IwPolyVertex> adjRings = new IwTArray<IwPolyVertex>();

            // Each average is computed from the two adjacent vertex rings and stored before any
            // vertex is written back, so every average uses the original, unsmoothed values.
            foreach (IwPolyVertex vertex in vertexArray)
            {
                vertex.GetAdjacentVertexRings(2, adjRings);
                double temp = 0.0;
                foreach (IwPolyVertex adjVertex in adjRings)
                {
                    temp += adjVertex.Attr().K().gaussK;
                }
                // If the rings come back empty, 0.0/0 makes the average NaN.
                temp /= adjRings.Size;

                gaussK.Add(temp);
            }
            // Writes the averages back in the same order as vertexArray, so gaussK[i] belongs to
            // vertexArray[i].
            for (int i = 0; i < vertexArray.Size; i++)
            {
                vertexArray[i].Attr().K().gaussK = gaussK[i];
            }
        }
    

        public bool IsFaceInComposite(IwPolyFace face)
        {
            // Membership is decided only by the keys of FaceToCompositeMap.
            if(FaceToCompositeMap.ContainsKey(face))
            {
                return true;
            }
            return false;
        }

        public void BuildAllCompositeFaces()
        {
            IwTArray<IwPolyFace> facesToTest = new IwTArray<IwPolyFace>();
            OrigMesh.GetPolyFaces(facesToTest);
            // Each face is tested only when its turn comes, so a face that earlier growth has put
            // into FaceToCompositeMap is not used as a seed.
            for (int q = 0; q < facesToTest.Size; q++)
            {// continually make new composites until no more faces are left to make composites from...
                IwPolyFace face = facesToTest[q];
                if (!IsFaceInComposite(face))
                {
                    IwMTNCompositeFace cFace = new IwMTNCompositeFace(this);
                    cFace.GrowSubDQuadsByFaceCollecting(face);
                }
            }
            IwTArray<IwMTNCompositeFace> comps = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(comps);
        }

        /// <summary>
        /// A composite face counts as broken when any composite edge has a null or empty edge list,
        /// or when the composite edges do not chain end to start.
        /// </summary>
        public bool IsBrokenCompositeEdgeFace( IwMTNCompositeFace pCF)
        {
            bool ret = false;
            IwTArray<IwMTNCompositeEdge> edges = new IwTArray<IwMTNCompositeEdge>();
            edges = pCF.compositeEdges;
            int ntimes = edges.Size;
            for (int i = 0; i < ntimes; i++)
            {
                IwMTNCompositeEdge ce = edges[i];
                if (ce.m_edgeList != null)
                {
                    if (ce.m_edgeList.Size != 0)
                    {
                        continue;
                    }
                }
                ret = true;
                break;
            }
            if (!ret)
            {
                for (int i = 0; i < ntimes; i++)
                {
                    IwMTNCompositeEdge c1 = edges[i];
                    // The modulo wraps the last edge back to the first. With 4 edges, i = 3
                    // compares the end of edges[3] with the start of edges[0]. With no edges, both
                    // loops are skipped and the result is false.
                    IwMTNCompositeEdge c2 = edges[(i + 1) % ntimes];
                    IwVector3d v1 = c1.GetEndPoint();
                    IwVector3d v2 = c2.GetStartPoint();
                    // Any gap of 1e-6 or more between consecutive edge ends marks the face as
                    // broken.
                    if (v1.DistanceBetween(v2) >= 1.0e-6)
                    {
                        ret = true;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Follows a strip of quads by stepping to the opposite edge, two edges counter-clockwise,
        /// and crossing to its radial. The strip ends at a non-manifold edge or at a face outside
        /// the composite. A closed ring ends when the walk returns to its start edge.
        /// </summary>
        public IwTArray<IwPolyFace> FindStripOnCompositeFace(IwMTNCompositeFace cf, IwPolyEdge edgeForStrip)
        {
            HashSet<IwPolyFace> faceHash = cf.FacesOfComposite.CreateHashSet();
            IwTArray<IwPolyFace> facesInStrip = new IwTArray<IwPolyFace>();
            IwPolyEdge curEdge = edgeForStrip;

            while (true)
            {
                IwPolyFace curFace = curEdge.PolyFace;
                // A face outside the composite ends the strip, so the strip never leaves the
                // composite.
                if (!faceHash.Contains(curFace))
                {
                    break;
                }

                facesInStrip.Add(curFace);

                // Two CCW steps around a quad reach the side opposite curEdge, which is where the
                // strip continues.
                IwPolyEdge ccwccwEdge = curEdge.CCWPolyEdge.CCWPolyEdge;

                if (!ccwccwEdge.IsManifold())
                {
                    break;
                }

                curEdge = ccwccwEdge.Radial;
                // Coming back to the start edge means the strip is a closed ring; stopping here
                // keeps the loop from going round again.
                if (curEdge == edgeForStrip)
                {
                    break;
                }
            }

            return facesInStrip;
        }
        /// <summary>
        /// Only composites that have faces and are not frozen are rebuilt. A Quadpatch with exactly
        /// two composite edges may also have strips split off into a new composite.
        /// </summary>
        public void BuildOrUpdateComposites(int quadWrapLevel, bool forceRebuildAll, bool matchAdjacentFaces, bool forceRebuildCompEdges, bool NoDeleteInteriorEdges = false)
        {
            IwTArray<IwMTNCompositeFace> comps = GetCompositeFaces();
            foreach (IwMTNCompositeFace cFace in comps)
            {
                if (cFace.FacesOfComposite.Size > 0)
                {
                    if (!cFace.Frozen)
                    {
                        cFace.RebuildCompositeEdges(forceRebuildCompEdges, matchAdjacentFaces);
                        IwTArray<IwMTNCompositeEdge> cEdges = cFace.compositeEdges;
                        IwTArray<IwPolyVertex> cFaceCornerVertices = new IwTArray<IwPolyVertex>();
                        if ( cEdges != null ) 
                        {
                            if (cEdges.Size > 0)
                            {
                                if (cEdges.Size == 2)
                                {
                                    if (cFace.ShapeType == IwMTNFaceShapeType.Quadpatch)
                                    {
                                        IwPolyEdge pe1 = cEdges[0].GetFirstEdge();
                                        IwPolyEdge pe2 = cEdges[1].GetFirstEdge();
                                        IwTArray<IwPolyFace> strip_faces = null;
                                        // The first side is tried first. The second side is tried
                                        // only when the first edge of side one is non-manifold or
                                        // starts at a valence-4 vertex.
                                        if (pe1.IsManifold() && pe1.StartVertex.ComputeValence() != 4)
                                        {
                                            strip_faces = FindStripOnCompositeFace(cFace, pe1);

                                            IwTArray<IwPolyEdge> cpc = cEdges[0].CloneEdges();
                                            // Strips start from the first edge and from cloned
                                            // edges 1 to Size/2-1. For example, 8 edges give
                                            // strips from edges 0, 1, 2 and 3.
                                            for (int q = 1; q < (cpc.Size / 2); q++)
                                            {
                                                int nf = strip_faces.Append(FindStripOnCompositeFace(cFace, cpc[q]));
                                            }
                                        }
                                        else if (pe2.IsManifold())
                                        {
                                            if (pe2.StartVertex.ComputeValence() != 4)
                                            {
                                                strip_faces = FindStripOnCompositeFace(cFace, pe2);


                                                IwTArray<IwPolyEdge> cpc = cEdges[1].CloneEdges();
                                                for (int q = 1; q < (cpc.Size / 2); q++)
                                                {
                                                    int nf = strip_faces.Append(FindStripOnCompositeFace(cFace, cpc[q]));
                                                }
                                            }
                                        }
                                        if (strip_faces != null)
                                        {
                                            // The collected strip faces become a new composite
                                            // with the same shape type. The original composite's
                                            // edges are then forced to rebuild.
                                            IwMTNCompositeFace newCFace = new IwMTNCompositeFace(this);
                                            newCFace.AddFacesToComposite(strip_faces);
                                            newCFace.RebuildCompositeEdges(true, matchAdjacentFaces);
                                            newCFace.ShapeType = cFace.ShapeType;
                                            cFace.RebuildCompositeEdges(true, matchAdjacentFaces);
                                        }
                                    }
                                }

                                // Gathers the distinct start and end vertices of the composite
                                // edges as corner vertices; AddUnique skips vertices already
                                // present.
                                foreach (IwMTNCompositeEdge cEdge in cEdges)
                                {
                                    IwPolyVertex startV = cEdge.GetStartVertex();
                                    bool added = cFaceCornerVertices.AddUnique(startV);
                                    IwPolyVertex endV = cEdge.GetEndVertex();
                                    added = cFaceCornerVertices.AddUnique(endV);
                                }
                            }
                        }
                    }
                }
            }
        }

        public void ComputeCurveTrimBack(IwCurve curve3D, out IwExtent1d trimIvl)
        {
            //-- compute trimIvl to use for 6 of the trim curves.
            double trimStepBackLength = ObjectSize * TrimStepBack;
            trimStepBackLength=0.00;
            trimIvl = curve3D.NaturalInterval;
            IwVector3d pnt = default(IwVector3d), deriv = default(IwVector3d);
            curve3D.Evaluate1st(trimIvl.Min, true, ref pnt, ref deriv);
            double derivLen = deriv.Length();
            // Converts the step-back length into a parameter distance by dividing it by the curve
            // speed at each end. The result is capped at a twentieth of the interval length.
            double trimStepBackParam = trimStepBackLength/derivLen;
            double ivlLen = trimIvl.Length;
            // For example, on [0,10] with speed 2 and a length of 1, this gives min(0.5, 0.5) =
            // 0.5, so the trim starts at 0.5. With the length at zero, as set above, the ends stay
            // where they are.
            double stepBackLimit = Math.Min(ivlLen/20.0, trimStepBackParam);
            double minTrimParam = trimIvl.Min+stepBackLimit;

            curve3D.Evaluate1st(trimIvl.Max, true, ref pnt, ref deriv);
            derivLen = deriv.Length();
            trimStepBackParam = trimStepBackLength/derivLen;
            stepBackLimit = Math.Min(ivlLen/20.0, trimStepBackParam);
            double maxTrimParam = trimIvl.Max-stepBackLimit;
            trimIvl.SetMinMax(minTrimParam, maxTrimParam);
        }

        public void CollectAdjacentUnfrozenFaces(IwPolyFace startFace, IwTArray<IwPolyFace> adjacentFaces, HashSet<IwPolyFace> globalUsedFaceHash)
        {
            Dictionary<IwPolyFace, IwPolyFace> usedFaceHash = new Dictionary<IwPolyFace, IwPolyFace>();
            adjacentFaces.ReSet();

            IwTArray<IwPolyFace> toDoFaces = new IwTArray<IwPolyFace>();
            toDoFaces.Add(startFace);
            usedFaceHash.Add(startFace, startFace);

            IwTArray<IwPolyFace> localAdjFaces = new IwTArray<IwPolyFace>(); 
            // startFace is always in the result, even when globalUsedFaceHash contains it.
            adjacentFaces.Add(startFace);
            
            while (toDoFaces.Size > 0)
            {
                IwPolyFace doFace = toDoFaces.LastElement;
                toDoFaces.RemoveLast();

                //-- remove the compositeFace that referenced this doFace, 
                //-- regardless of whether it is to be updated or frozen.
                IwMTNCompositeFace srcCompFace = GetCompositeFaceOfFace(doFace);
                if (srcCompFace!=null)
                {
                    srcCompFace.Dispose();
                }
                // Every face taken from the stack has already lost its composite. Neighbours in a
                // frozen composite are never pushed, so those composites survive.
                doFace.GetAdjacentPolyFaces(false, 0.0, localAdjFaces, null);
                foreach (var adjFace in localAdjFaces)
                {
                    
                    IwMTNCompositeFace adjCompFace = GetCompositeFaceOfFace(adjFace);

                    if (adjCompFace != null)
                    {
                        //-- if the adjacent face is a part of a frozen composite,
                        //-- then preserver this composite at all costs.
                        if (adjCompFace.Frozen)
                        {
                            continue;
                        }

                    }

                    //-- skip faces that have already been traversed.
                    if (usedFaceHash.ContainsKey(adjFace))
                    {
                        continue;
                    }

                    // globalUsedFaceHash is only read here. Faces it contains are left out of the
                    // flood and out of the result.
                    if (globalUsedFaceHash.Contains(adjFace))
                    {
                        continue;
                    }

                    //-- this adjacent face is a new face which needs to be considered 
                    //-- for event traversal.
                    usedFaceHash.Add(adjFace, adjFace);
                    toDoFaces.Add(adjFace);
                    adjacentFaces.Add(adjFace);
                }
            }
        }

        private void ReplaceEdgeCurve(IwMTNCompositeEdge d, IwBlendSection e)
        {
            //-- copy the underlying 3D blend curve, 
            IwCurve copyCurve;
            // The blend curve is copied so that the composite edge owns its own curve and can
            // dispose of it separately from the section.
            e.Curve3D.Copy(out copyCurve);

            IwVector3d startPnt = default(IwVector3d), endPnt = default(IwVector3d);
            IwVector3d startWithPnt = default(IwVector3d), endWithPnt = default(IwVector3d);
            // Only an existing curve is replaced; when d.Curve is null, d is left unchanged.
            if (d.Curve != null)
            {
                d.Curve.GetEnds(ref startPnt, ref endPnt);
                copyCurve.GetEnds(ref startWithPnt, ref endWithPnt);

                // If the copy starts nearer the old curve's end than its start, it is reversed to
                // keep the old direction. For example, if the old curve runs from A to B and the
                // copy starts near B, the copy is reversed. Both ends are read before the old
                // curve is disposed.
                if (startWithPnt.DistanceBetween(endPnt) < startWithPnt.DistanceBetween(startPnt))
                {
                    copyCurve.ReverseParameterization();
                }

                d.Curve.Dispose();
                d.Curve = copyCurve;
            }
        }

        private void AppendBlendSurfaceData(IwSurfaceFitting d, IwTArray<IwBlendSection> e, IwTArray<IwContinuityType> f, IwTArray<IwCurve> g)
        {
            // Adds the position curves, blend sections and continuities to the fitting's arrays.
            // It asserts if the first position curve in the fitting is null.
            int something = d.positionCurves.Append(g);
            if (d.positionCurves.Size > 0)
            {
                if (d.positionCurves[0] == null)
                {
                    IwAssert.Fails();
                }
            }

            int something2 = d.blendSections.Append(e);
            int something3 = d.blendContinuities.Append(f);
        }
    }
}
