/*
 * Converts a polygon mesh into a sewn NURBS brep, and this part handles setup, edge
 * classification, sewing, splitting, freezing, validation, debug drawing and corner patches.
 * SetupMesh runs first: it sizes everything from the mesh's bounding box and gives each edge,
 * vertex and face an index into the per-element attribute arrays. SetCoplanarEdgeFlags and Draw
 * then read and write those attribute records. The static SplitMeshAtHardEdges overloads turn hard
 * edges into lamina edges. SewFinalNurbsBrep joins FinalBrep's faces and tightens its tolerances.
 */
namespace Teltazo.SolidsApplications
{
    using System;
    
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Polygon;
    using Teltazo.SolidsSharp.Surface;
    using Teltazo.SolidsSharp.Construction;
    using Teltazo.SolidsSharp.BrepOperations;
    
    using System.Threading.Tasks;
    using System.Collections.Concurrent;
    using System.Linq;
    using B = System.Boolean;
    using I = System.Int32;
    using IV = Teltazo.SolidsSharp.Core.IwVector3d;
    using D = System.Double;
    

    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>
        /// Setups the mesh and attributes.
        /// </summary>
        /// <param name="polygonalMesh">The polygonal mesh.</param>
        /// <param name="recomputeVertexNormal">if set to <c>true</c> [recompute vertex normal].</param>
        public void SetupMesh(IwPolyBrep polygonalMesh, B recomputeVertexNormal = false)
        {
            // Stores the mesh that every later step (coplanar flags, validation, drawing) reads
            // through OrigMesh, so this must run before them.
            OrigMesh = polygonalMesh;
            // Compute bounding box of Rhino Mesh
            IwExtent3d extent3D = new IwExtent3d();
            OrigMesh.CalculateBoundingBox(ref extent3D);
            I noEdges;
            IV diagonalVector = extent3D.DiagonalVector;
            // ObjectSize is half the bounding-box diagonal, and all the size-based settings below
            // scale from it. For example, a diagonal of 10 gives ObjectSize 5 and a BlendRadius of
            // 5 / 120 ≈ 0.0417.
            ObjectSize = diagonalVector.Length() / 2.0;
            QuadSize = ObjectSize * QuadSizePercentage;
            BlendRadius = ObjectSize / 120.0;
            BrepGeometryTolerance = ObjectSize * ToleranceScaleFactor;
            PointApproximationTolerance = ObjectSize * PointApproximationScaleFactor;
            //Sanity check on Angle Tolerance.
            TangentEdgeAngleToleranceDeg = zeroAngleDeg; 

            // Each edge's index in this array becomes its UserIndex1, which is the slot of its
            // record in m_polyEdgeAttributes.
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            OrigMesh.GetPolyEdges(polyEdges);
            m_polyEdgeAttributes.SetSize(polyEdges.Size);
            noEdges = polyEdges.Size;
            // Splits the edges into contiguous ranges of noEdges / core_count, with a minimum of
            // 1. For example, 1000 edges on 8 cores gives ranges of 125, and 5 edges on 8 cores
            // gives ranges of 1. Partitioner.Create rejects an empty range, so the mesh needs at
            // least one edge.
            int core_count = Environment.ProcessorCount;

            // edge loop
            var rangePartition = Partitioner.Create(0, noEdges, Math.Max(1, noEdges / core_count));
            var loopResult = Parallel.ForEach(rangePartition,
                (range, loopState) =>
                {
                    // Scratch array for AdjacentPolyEdge, one per range, so ranges running in
                    // parallel do not share it.
                    var localEdges = new IwTArray<IwPolyEdge>();
                    for (var edge_id = range.Item1; edge_id < range.Item2; edge_id++)
                    {
                        IwPolyEdge polyEdge = polyEdges[edge_id];

                        // The index is set and the attribute record stored before the edge's
                        // attributes are read below.
                        polyEdge.UserIndex1 = edge_id;
                        m_polyEdgeAttributes[polyEdge.UserIndex1] = new IwPolyEdgeMTNAttributes();
                        polyEdge.Radial = polyEdge.AdjacentPolyEdge(1, localEdges);

                        IwPolyEdgeMTNAttributes polyEdgeAttributes = polyEdge.Attr();
                        polyEdgeAttributes.radialAngleDeg = 0;
                        polyEdgeAttributes.isCoplanar = false;
                        polyEdgeAttributes.isInterstitialEdge = false;

                        // Non-manifold edges keep these defaults: a radial angle of 0 and a radius
                        // of Double.MaxValue.
                        polyEdgeAttributes.radiusOfCurvature = Double.MaxValue;
                        polyEdgeAttributes.ratioDeviationFromPlane = Double.MaxValue;
                        polyEdgeAttributes.IsDeviationFromPlane = false;

                        if (polyEdge.IsManifold() == true)
                        {
                            IwPolyEdge radialEdge = polyEdge.Radial;
                            // Links the pair both ways, so each edge of a manifold pair can reach
                            // the other through Radial.
                            radialEdge.Radial = polyEdge;

                            IwVector3d disp = polyEdge.EvaluateEdgeCentroidSecondOrder();

                            double rad = disp.Length();
                            double angle = polyEdge.CalculateFaceDifferenceRadialAngleInDegrees();
                            polyEdgeAttributes.radialAngleDeg = angle;

                            // The radius is the length of edgeCentroid plus a vector perpendicular
                            // to the second-order centroid displacement that has the same length
                            // as that displacement.
                            IwVector3d perpdisp = disp.GetOrthoVector();
                            perpdisp.UnitizeVector();
                            perpdisp *= rad;

                            IwVector3d circleCentroid = perpdisp + polyEdgeAttributes.edgeCentroid;
                            polyEdgeAttributes.radiusOfCurvature = circleCentroid.Length();
                        }
                    } //for edges
                }
            );

            ProgressTracker.UpdateCurrentTaskPercentage(0.47);

            // Vertices get the same scheme as edges: the array index becomes UserIndex1 and
            // selects a fresh attribute record.
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
            OrigMesh.GetPolyVertices(verts);
            m_polyVertexAttributes.SetSize(verts.Size);
            for (I o = 0; o < verts.Size; o++)
            {
                IwPolyVertex vert = verts[o];
                vert.UserIndex1 = o;
                m_polyVertexAttributes[vert.UserIndex1] = new IwPolyVertexMTNAttributes();

            }
            
            ProgressTracker.UpdateCurrentTaskPercentage(0.48);

            // Faces store their index in UserLong1 rather than UserIndex1.
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            OrigMesh.GetPolyFaces(faces);
            m_polyFaceAttributes.SetSize(faces.Size);
            for (I o = 0; o < faces.Size; o++)
            {
                IwPolyFace face = faces[o];
                face.UserLong1 = o;
                m_polyFaceAttributes[face.UserLong1] = new IwPolyFaceMTNAttributes();
            }

            ProgressTracker.UpdateCurrentTaskPercentage(0.49);

            IwTArray<IwPolyShell> shells = new IwTArray<IwPolyShell>();
            OrigMesh.GetPolyShells(shells);
            // Records the number of shells found on the mesh.
            NumberShellsProcessed = shells.Size;
        }

        /// <summary>
        /// Sets the coplanar edge flags.
        /// </summary>
        public void SetCoplanarEdgeFlags()
        {

            // edgesOnCurve is reused as scratch for each non-manifold fan.
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesOnCurve = new IwTArray<IwPolyEdge>();

            OrigMesh.GetPolyEdges(edges);

            // get a new mark on the mesh.
            I mark = OrigMesh.NewMark();

            // A new mark keeps each edge from being handled twice. Marking an edge's radial means
            // each manifold pair is evaluated once, from whichever of its two edges comes first.
            foreach (IwPolyEdge polyEdge in edges)
            {
                // check if edge already processed
                if (polyEdge.IsMarked())
                {
                    continue;
                }

                IwPolyEdge radialEdge;
                polyEdge.Mark();

                if (polyEdge.IsManifold() == false)
                    //if initial polyEdge is non-manifold, mark the entire edge-fan, to exclude them from treatment
                {
                    // Every edge in a non-manifold fan is marked, so no edge of the fan is
                    // classified later. Their isCoplanar flags are left unchanged.
                    polyEdge.GetAllRadials(edgesOnCurve);
                    foreach (IwPolyEdge pl in edgesOnCurve)
                    {
                        pl.Mark();
                    }
                    continue;
                }

                radialEdge = polyEdge.Radial;
                radialEdge.Mark();

                D radialAngleInDegree = polyEdge.CalculateFaceDifferenceRadialAngleInDegrees();

                edgesOnCurve.Clear();

                // Use IsCoplanar field of attribute because first edge may yet become smooth via mesh repairing
                polyEdge.Attr().isCoplanar = false;
                // Both edges of the pair are flagged when the angle between the faces is below
                // zeroAngleDeg. Only the first edge is cleared beforehand, so the radial edge
                // keeps its earlier flag when the angle is not below the limit.
                if (radialAngleInDegree < zeroAngleDeg)
                {
                    polyEdge.Attr().isCoplanar = true;
                    radialEdge.Attr().isCoplanar = true;
                }
            } // for edges

        }

        /// <summary>
        /// Sews the final nurbs brep.
        /// </summary>
        /// <param name="sewScale">The sew scale.</param>
        /// <param name="AlwaysGlueVertices"></param>
        public virtual void SewFinalNurbsBrep(D sewScale, B AlwaysGlueVertices = false)
        {
            //# sew
            IwSew sewObj = new IwSew(new IwFastSewCallback(), FinalBrep.Tolerance * sewScale, false, false);
            sewObj.m_bSplitEdgesWithVertices = true; // Very Important
            sewObj.m_bIgnoreProblems = true;         // Very Important
            sewObj.m_bDoRegionNesting = false;       // Most Important
            sewObj.m_bFastEdgeCompare = true;        // Very Important
            sewObj.m_bMakingManifoldSolid = true;

            // Overrides the earlier false, so region nesting is on when DoSewing runs.
            sewObj.m_bDoRegionNesting = true;  //# THIS IS REALLY IMPORTANT when used with IwFastSewCallback
            {
                // Progress during sewing is reported inside the 85–90 band of the outer task.
                ProgressTracker.SetCurrentOuterTask(SolidsApplications.Resources.MsgSewing, 85, 90);
                ProgressTracker.UpdateCurrentTaskPercentageThreaded(0.1);
                I ignorethis, localpcount;
                D vOldGapSize, vNewGapSize;
                // MakeComposites is switched on on FinalBrep just before sewing.
                FinalBrep.MakeComposites = true;
                // The gap sizes and counts returned by DoSewing are not used later in this method.
                sewObj.DoSewing(FinalBrep, this.ParallelOptions, null, null, out ignorethis, out localpcount, out vOldGapSize, out vNewGapSize, AlwaysGlueVertices);
                ProgressTracker.UpdateCurrentTaskPercentageThreaded(0.75);

                // After sewing, the geometry is shrunk and the vertex and edge tolerances are
                // revalidated against the sewn topology.
                FinalBrep.ShrinkGeometry();

                //#4 Update Tolerance
                B vertex_improve_count;
                D max_vertex_tol, max_edge_tol;
                FinalBrep.ValidateAndUpdateTolerances(false, true, null, out vertex_improve_count, out max_vertex_tol, out max_edge_tol, this.ParallelOptions);

                IwExtent3d extent3D = new IwExtent3d();
                extent3D.Init();
                FinalBrep.CalculateBoundingBox(ref extent3D);
                //#5 100% Section Completed
                ProgressTracker.UpdateCurrentTaskPercentageThreaded(1);
            }

        }

        /// <summary>
        /// Initiates splitting of edges that are hard.
        /// </summary>
        /// <param name="mesh">Polygon mesh.</param>
        /// <param name="edgesToSplit">Edges to split may be a subset of the edges on the mesh.</param>
        public static void SplitMeshAtHardEdges(IwPolyBrep mesh, IwTArray<IwPolyEdge> edgesToSplit)
        {
            IwTArray<IwPolyEdge> edgesConnectedToVertex = new IwTArray<IwPolyEdge>();

            // For each vertex, counts the edges starting there that are full creases (IsSubDCrease
            // reports 100) and the edges that are lamina.
            foreach (IwPolyVertex vertex in mesh.GetPolyVertices())
            {
                vertex.GetStartingPolyEdges(edgesConnectedToVertex);
                I noSharpEdges = 0;
                I noOpenEdges = 0;
                foreach (IwPolyEdge polyEdge in edgesConnectedToVertex)
                {

                    //#1 if Manifold
                    if (polyEdge.IsManifold())
                    {
                        // Manifold edges are counted only when they start at this vertex.
                        if (polyEdge.StartVertex == vertex)
                        {
                            D sX;
                            if (polyEdge.IsSubDCrease(out sX))
                            {
                                if (sX == 100) { noSharpEdges++; }
                            }

                        }

                    }
                    //#2No Smooth Check for Lamina Normally
                    else if (polyEdge.IsLamina())
                    {
                        noOpenEdges++;
                    }
                    //#3Smooth Check for everything else
                    else
                    {
                        // Edges that are neither manifold nor lamina are counted as sharp on
                        // crease strength alone, without the start-vertex test.
                        D sX;
                        if (polyEdge.IsSubDCrease(out sX))
                        {
                            if (sX == 100) { noSharpEdges++; }
                        }
                    }
                }
                // A vertex is marked where its crease pattern ends, branches or meets an open
                // boundary. For example, 2 sharp edges with no open edge is a crease passing
                // straight through and stays unmarked, while 1 sharp edge, or 3 or more, marks the
                // vertex.
                if (noSharpEdges == 2 && noOpenEdges >= 1) { vertex.SetFlag(ListNodeBitFlags.Marked); }
                if (noSharpEdges == 1 || noSharpEdges > 2) { vertex.SetFlag(ListNodeBitFlags.Marked); }
            }
            // split interstitial edges between non-toleranced edges
            // since edges were set to Lamina, the verticies would have been split
            // but we will leave this in for safety's sake
            foreach (IwPolyEdge polyEdge in edgesToSplit)
            {
                // Each edge in edgesToSplit becomes a lamina edge and its vertices are split,
                // whether or not its vertices were marked above.
                polyEdge.MakeLaminaAndSplitVertices();
            }

            // clean up any verticies that weren't split (since edges were already Lamina Edges)
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            mesh.GetPolyVertices(polyVertices);
            foreach (IwPolyVertex vertex in polyVertices)
            {
                // A second pass over all vertices, including vertices created by the splits,
                // splits any vertex that still needs it.
                vertex.MakeLaminaAndSplitIfNeeded(null);
            }
        }

        /// <summary>
        /// Initiates splitting of edges that are hard.
        /// </summary>
        /// <param name="mesh">Polygon mesh.</param>
        public static void SplitMeshAtHardEdges(IwPolyBrep mesh)
        {
            // Variant that splits at every edge whose IsSmooth attribute is false. It only makes
            // those edges lamina and does not split vertices.
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            mesh.GetPolyEdges(edges);

            foreach (IwPolyEdge edge in edges)
            {
                // Use IsSmooth field of attribute because first edge may yet become smooth via mesh repairing
                if (edge.Attr().IsSmooth == false)
                {
                    IwPolyEdge radialEdge = edge;

                    if (radialEdge != null)
                    {
                        radialEdge.MakeLamina();
                    };

                }
            }
        }

        /// <summary>
        /// Unfreezes all compisite faces
        /// </summary>
        public void UnfreezeAllCompositeFaces()
        {
            // Clears Frozen on every composite face returned by GetCompositeFaces, whatever its
            // shape type.
            IwTArray<IwMTNCompositeFace> cFaces = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(cFaces);
            foreach (IwMTNCompositeFace cFace in cFaces)
            {
                cFace.Frozen = false;
            }
        }

        /// <summary>
        /// Freezes all quadpatch faces
        /// </summary>
        public void FreezeAllQuadFaces()
        {
            IwTArray<IwMTNCompositeFace> cFaces = new IwTArray<IwMTNCompositeFace>();
            GetCompositeFaces(cFaces);
            foreach (IwMTNCompositeFace cFace in cFaces)
            {
                // Only Quadpatch and Planar faces built from at least MinFacesToFreezeQuadPatch
                // original faces are frozen. For example, with a minimum of 4, a planar face made
                // of 3 faces stays as it was. Other faces are never unfrozen here.
                switch (cFace.ShapeType)
                {
                    case IwMTNFaceShapeType.Quadpatch:
                    case IwMTNFaceShapeType.Planar:
                        if (cFace.GetOriginalFaceCount() >= this.MinFacesToFreezeQuadPatch)
                            cFace.Frozen = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Validates pointers.
        /// </summary>
        public void ValidatePointers()
        {
            // Checks the edges first and then the composite edges. It stops at the first failed
            // assertion.
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            OrigMesh.GetPolyEdges(edges);

            foreach (IwPolyEdge edge in edges)
            {
                if (edge == null)
                {
                    IwAssert.Fails();
                    return;
                }
            }

            IwTArray<IwMTNCompositeEdge> compositeEdges = new IwTArray<IwMTNCompositeEdge>();
            GetCompositeEdges(compositeEdges);
            foreach (IwMTNCompositeEdge compositeEdge in compositeEdges)
            {
                // Refills the same edges array with the edges adjacent to this composite edge. A
                // composite edge with no adjacent edges fails.
                compositeEdge.CollectAdjacentFaces(edges);

                if (edges.Size == 0)
                {
                    IwAssert.Fails();
                    return;
                }

                foreach (IwPolyEdge edge in edges)
                {
                    if (edge == null)
                    {
                        IwAssert.Fails();
                        return;
                    }
                }
            }
        }

        public void Validate()
        {
            // Throws, instead of only asserting, when an edge next to a composite edge has no
            // start vertex.
            IwTArray<IwMTNCompositeEdge> compositeEdges = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            GetCompositeEdges(compositeEdges);
            foreach (IwMTNCompositeEdge compositeEdge in compositeEdges)
            {
                compositeEdge.CollectAdjacentFaces(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    if (edge.StartVertex == null)
                    {
                        IwAssert.Throw(IwThrowExceptions._ITEM_IS_NOT_VALID);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the specified type of drawing.
        /// </summary>
        /// <param name="typeOfDraw">The type of drawing.</param>
        public void Draw(I typeOfDraw, bool drawNormals)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            OrigMesh.GetPolyEdges(edges);
            // Upper bounds for the rainbow ranges. They are computed only for modes 1 and 2, and
            // only from manifold edges.
            D radAngNormalize = 0.0;
            D radOfCrvNormalize = 0.0;

            if (typeOfDraw == 1)
            {
                foreach (IwPolyEdge edge in edges)
                {
                    if (edge.IsManifold() == true)
                    {
                        D angleDegree = edge.Attr().radialAngleDeg;
                        // Mode 1 colours by radial angle over a range of 0 to one fifth of the
                        // largest angle. For example, a largest angle of 50° gives a range of
                        // 0–10.
                        radAngNormalize = Math.Max(radAngNormalize, angleDegree / 5);
                    }
                }
            }

            if (typeOfDraw == 2)
            {
                foreach (IwPolyEdge edge in edges)
                {
                    if (edge.IsManifold() == true)
                    {
                        D curvatureRadius = edge.Attr().radiusOfCurvature;
                        // Mode 2 uses 0 to one twentieth of the largest radius of curvature. Only
                        // manifold edges contribute, so Double.MaxValue defaults from non-manifold
                        // edges are left out.
                        radOfCrvNormalize = Math.Max(radOfCrvNormalize, curvatureRadius / 20.0);
                    }
                }
            }

            foreach (IwPolyEdge edge in edges)
            {
                #region Graphics

                if (edge.IsManifold() == true)
                {
                    // Mode 4 colours over the fixed range 0–1 and draws the edge at once. If the
                    // edge is visible it is drawn again below with that colour.
                    if (typeOfDraw == 4)
                    {
                        IwExtent1d ext1d = new IwExtent1d(0, 1);
                        Gfx.SetRainbowColor(edge.Attr().averageCrossRadiusOfCurvatureNormalized, ext1d);
                        edge.Draw(false);
                    }

                    // Modes 0 and 3 show coplanar edges in yellow, smooth edges in black and other
                    // manifold edges in cyan. Mode 3 skips coplanar and smooth edges entirely,
                    // including their normals, so it shows only hard edges.
                    if (typeOfDraw == 0 || typeOfDraw == 3)
                    {
                        if (edge.Attr().isCoplanar) 
                        {
                            Gfx.Yellow();
                            if (typeOfDraw == 3) { continue; }
                        }
                        else if (edge.Attr().IsSmooth) 
                        {
                            if (typeOfDraw == 3) { continue; } 
                            Gfx.Black();
                        }
                        else
                        {
                            Gfx.Cyan();
                        }
                    }
                    else if (typeOfDraw == 1)
                    {
                        Gfx.SetRainbowColor(edge.Attr().radialAngleDeg, new IwExtent1d(0, radAngNormalize));
                    }
                    else if (typeOfDraw == 2)
                    {
                        Gfx.SetRainbowColor(edge.Attr().radiusOfCurvature, new IwExtent1d(0, radOfCrvNormalize));

                    }
                }
                else if (edge.IsLamina() == true)
                {
                    Gfx.Red();      
                }
                else
                {
                    Gfx.Yellow();
                }

                if (edge.IsVisible)
                {
                    // The argument passed to Draw depends on whether the start vertex is flagged
                    // as a brep vertex.
                    if (edge.StartVertex.Attr().isBrepVertex)
                    {
                        edge.Draw(true);
                    }
                    else
                    {
                        edge.Draw(false);
                    }
                }

                if (drawNormals == true)
                {

                    // The stored start-vertex normal is scaled by a tenth of the edge length. For
                    // example, an edge of length 5 multiplies it by 0.5.
                    D polyEdgeLength = edge.Length();
                    IwVector3d vertvec = edge.Attr().startVertexNormal;

                    vertvec *= (polyEdgeLength / 10);

                    Gfx.Yellow();
                    IwVector3d startPosition = default(IV);
                    // The normal is drawn at the midpoint between the point at 0.1 on this edge
                    // and the point at 0.9 on its CW edge.
                    edge.EvaluatePoint(0.1, ref startPosition);
                    IwVector3d endPosition = default(IV);
                    edge.CWPolyEdge.EvaluatePoint(0.9, ref endPosition);
                    IwVector3d middle = (startPosition + endPosition) / 2;
                    vertvec.Draw(middle);

                }

                #endregion
            }
        }


        /// <summary>
        /// Determines if the vertex will be the start of a composite edge.
        /// </summary>
        /// <param name="vertex"></param>
        /// <returns></returns>
        public bool WillBeBrepVertex(IwPolyVertex vertex)
        {
            // Decides from the number of edges starting at the vertex. More than two, or none,
            // makes it a brep vertex.
            IwTArray<IwPolyEdge> edgesStartingAtV = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(edgesStartingAtV);

            if (edgesStartingAtV.Size > 2)
            {
                //vertexIsValence3OrMore
                return true;
            }

            if (edgesStartingAtV.Size == 0)
            {
                //there are no starting edges
                return true;
            }

            // With two starting edges where at least one is lamina, the vertex is not a brep
            // vertex. Only two non-lamina edges fall through to the angle test.
            if (edgesStartingAtV.Size == 2)
            {
                if (edgesStartingAtV[0].IsLamina() != edgesStartingAtV[1].IsLamina())
                {
                    return false;
                }
            }

            if (edgesStartingAtV.Size == 2)
            {
                if (edgesStartingAtV[0].IsLamina() && edgesStartingAtV[1].IsLamina())
                {
                    return false;
                }
            }

            // A vertex with one starting edge, or two non-lamina edges, becomes a brep vertex only
            // when the angle computed from the first edge's CW edge and the first edge exceeds
            // MaxEdgeAngleDeg. For example, 30° against a limit of 20° returns true.
            if (this.ComputeEdgesAngleRelativeToSurface(edgesStartingAtV[0].CWPolyEdge, edgesStartingAtV[0]) > this.MaxEdgeAngleDeg)
            {
                return true;
            }

            return false;
        }


        public static IwSurface CreateVertexCornerPatch(IwPolyVertex cornerVertex, bool useCornerVertex)
        {
            // Collects a ring of edges around the vertex, fits a surface to their start points and
            // normals, and returns it, or null when the fit fails or is planar.
            IwTArray<IwPolyFace> facesAroundVertex = new IwTArray<IwPolyFace>();
            cornerVertex.GetPolyFaces(facesAroundVertex);

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyEdge> polyEdgesAroundVertex = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> cornerPatchFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> notNeededCornerPatchFaces = new IwTArray<IwPolyFace>();

            // The valence decides below whether the ring is widened.
            I noCornerFaces = cornerVertex.ComputeValence();

            foreach (IwPolyFace polyFace in facesAroundVertex)
            {
                polyFace.GetPolyEdges(polyEdges);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    // Edges not starting at the corner form the ring of the vertex's star. Faces
                    // across those edges that are outside the star become the next layer.
                    if (polyEdge.StartVertex != cornerVertex)
                    {
                        bool ignore = polyEdgesAroundVertex.AddUnique(polyEdge);
                        IwPolyEdge opEdge = polyEdge.Radial;
                        if (opEdge != null)
                        {
                            IwPolyFace opPolyFace = opEdge.PolyFace;
                            if (facesAroundVertex.DoesContainElement(opPolyFace) == false)
                            {
                                bool ignore2 = cornerPatchFaces.AddUnique(opPolyFace);
                            }
                        }
                    }

                }
            }

            // At any valence other than 4, the ring is widened with the edges of the next-layer
            // faces, and then with the edges of the faces beyond them.
            if (noCornerFaces < 4 || noCornerFaces > 4)
            {
                foreach (IwPolyFace patchFaces in cornerPatchFaces) //cornerPatchFaces
                {
                    patchFaces.GetPolyEdges(polyEdges);
                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        if (polyEdge.StartVertex != cornerVertex)
                        {
                            bool a = polyEdgesAroundVertex.AddUnique(polyEdge);
                            IwPolyEdge opEdge = polyEdge.Radial;
                            if (opEdge != null)
                            {
                                IwPolyFace opPolyFace = opEdge.PolyFace;
                                if (facesAroundVertex.DoesContainElement(opPolyFace) == false)
                                {
                                    if (cornerPatchFaces.DoesContainElement(opPolyFace) == false)
                                    {
                                        bool ignore2 = notNeededCornerPatchFaces.AddUnique(opPolyFace);
                                    }
                                }
                            }
                        }

                    }
                }



                foreach (IwPolyFace patchFaces in notNeededCornerPatchFaces)
                {
                    patchFaces.GetPolyEdges(polyEdges);
                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        if (polyEdge.StartVertex != cornerVertex)
                        {
                            bool b = polyEdgesAroundVertex.AddUnique(polyEdge);
                        }
                    }
                }
            }

            IwTArray<IwVector3d> vertexPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vertexNormals = new IwTArray<IwVector3d>();

            // When requested, the corner's first edge is added so that the corner point itself
            // becomes one of the fitting points.
            if (useCornerVertex == true)
            {
                polyEdgesAroundVertex.Add(cornerVertex.FirstPolyEdge);
            }

            foreach (IwPolyEdge vedge in polyEdgesAroundVertex)
            {
                vertexPoints.Add(vedge.StartVertex.Point);
                vertexNormals.Add(vedge.StartVertex.ComputeAverageNormal(false));
            }

            IwExtent3d ext3d = new IwExtent3d();
            ext3d.Init();
            foreach (IwVector3d pt in vertexPoints)
            {
                ext3d.AddPoint3d(pt);
            }
            IwVector3d diag = ext3d.DiagonalVector;
            D diagLength = diag.Length();

            // Scales the points so the bounding-box diagonal becomes 100 and moves the box centre
            // to the origin. For example, a diagonal of 2 gives a scaleFactor of 50. The normals
            // are left unscaled.
            D scaleFactor = 100.0 / diagLength;
            IwVector3d factor2 = new IwVector3d(1.0 / scaleFactor, 1.0 / scaleFactor, 1.0 / scaleFactor);

            IwVector3d bounds = ext3d.Evaluate(0.5, 0.5, 0.5);
            bounds *= scaleFactor;
            IwAxis2Placement placement = new IwAxis2Placement(-bounds);
            IwAxis2Placement back = new IwAxis2Placement(bounds / scaleFactor);

            for (I i = 0; i < vertexPoints.Size; i++)
            {
                IwVector3d p = vertexPoints[i];
                p.x *= scaleFactor;
                p.y *= scaleFactor;
                p.z *= scaleFactor;
                IV vert = placement.TransformPoint(p);
                vertexPoints[i] = vert;
            }

            IwSurface surface = null;

            double tolerance = 1e-3;
            bool isPlanar;
            // The isPlanar output from the fit decides below whether the surface is kept.
            surface = IwSurfaceFitting.CreateFittedSurfaceFromPointsAndNormals(vertexPoints, vertexNormals, 6, zeroAngleDeg, tolerance, 1e-2, 1.0, true, true, out isPlanar);

            if (surface == null)
            {
                return null;
            }

            // A planar fit is disposed and null is returned, so the caller gets a surface only for
            // a curved corner.
            if (surface != null && isPlanar == true)
            {
                surface.Dispose();
                return null;
            }

            // Undoes the normalisation: it scales by 1 / scaleFactor and moves back to the
            // original box centre, which puts the surface in mesh coordinates.
            surface.Transform(back, factor2);
            return surface;
        }


    }
}
