/*
 * Turns a polygon mesh into a trimmed NURBS brep by running a fixed sequence of stages on the
 * converter's shared state. The mesh is scaled and recentred, along with any constraint brep,
 * finer mesh, symmetry plane and edge point map. Edges are then classified and cleaned, composite
 * faces and SubD curves are built, and twist vectors and surfaces are computed. Finally NURBS
 * faces are built, sewn and oriented, and mapped back to the input frame. Twist vectors are filled
 * in parallel index ranges over the original mesh's edges. Edge tracing grows loops from seed
 * edges until a pass adds nothing, then marks every traced edge hard.
 */
namespace Teltazo.SolidsSharp.Applications;

using System.Collections.Concurrent;
using Brep;
using Core;
using Polygon;

public partial class IwQuadMeshToNurbs : IwMeshToNurbs
{
        /// <summary>
        /// Runs inside the conversion just before CreateSurfaces, after BuildPhase is switched to
        /// surface building. Each edge with an attribute first gets a zero twist, so an edge whose
        /// start vertex fails the valence-4 test carries zero rather than a value from an earlier
        /// run. Edges without an attribute are left untouched.
        /// </summary>
        internal void ComputeMeshTwistVectors()
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            OrigMesh.GetPolyEdges(edges);
            int numEdges = edges.Size;
            int numCores = Environment.ProcessorCount;
            // Edges are split into contiguous index ranges of numEdges / numCores, floored at one.
            // For example, 1000 edges on 8 cores gives ranges of 125, while 10 edges on 16 cores
            // gives 10 / 16 = 0, raised to 1, so ten one-edge ranges. Each range writes only the
            // attributes of its own edges.
            Parallel.ForEach(
                Partitioner.Create(0, numEdges, Math.Max(1, numEdges / numCores)),
                (range, loopState) =>
            {
                int start = range.Item1;
                int end = range.Item2;
                // Scratch array handed to IsCenterOfValence4Quads; it is created per range so
                // concurrent ranges never share it.
                IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                for (int e = start; e < end; e++)
                {
                    IwPolyEdge polyEdge = edges[e];
                    if (polyEdge.Attr() != null)
                    {
                        polyEdge.Attr().twistComponent = new IwVector3d(0, 0, 0);
                        if (IsCenterOfValence4Quads(polyEdge.StartVertex, polyEdges))
                        {
                            polyEdge.Attr().twistComponent = ComputeEdgeTwistFromMesh(polyEdge);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Drives the whole organic conversion, editing the inputs in place. The constraint brep is
        /// moved back in the finally block, while polygonalMesh and FinerPolyBrep are left in the
        /// scaled, recentred frame. ReSet runs on every exit so converter state does not carry into
        /// the next call.
        /// </summary>
        internal void ConvertOrganicSubDMeshToBrep(IwPolyBrep polygonalMesh, IwBrep constraintBrep, double blendScale, out IwBrep resultingBrep)
        {
            // A tracker already set is reused; only when none is set does the conversion create a
            // printer with its own outer task spanning 0 to 100.
            if (ProgressTracker == null)
            {
                ProgressTracker = new IwProgressPrinter();
                ProgressTracker.SetCurrentOuterTask("ConvertOrganicSubDMeshToBrep", 0, 100);
            }
            // SetCurrentTask ranges are slices of that 0 to 100 span, with set-up taking 0 to 15;
            // within each slice the values passed to UpdateCurrentTaskPercentage climb toward 1.
            ProgressTracker.SetCurrentTask("SetUp", 0, 15);

            HiPerfTimer timer = new HiPerfTimer();
            timer.Start();

            // We make two transformation matrices [this relies on there being no other
            // transformation present like in an iwbrep class which just includes a
            // transformation matrix]. First, scale them all up so that the largest
            // dimension is 100.0.
            IwExtent3d extents = new IwExtent3d();
            polygonalMesh.CalculateBoundingBox(ref extents);
            double diagonalLength = extents.DiagonalVector.Length();
            ProgressTracker.UpdateCurrentTaskPercentage(0.05);

            // The scale maps the bounding-box diagonal, not a side, to 100: a diagonal of 250
            // gives scaleFactor 0.4 and inverseScale 2.5.
            double scaleFactor = 100.0 / diagonalLength;
            IwVector3d transformScale = new IwVector3d(scaleFactor, scaleFactor, scaleFactor);
            IwVector3d inverseScale = new IwVector3d(1.0 / scaleFactor, 1.0 / scaleFactor, 1.0 / scaleFactor);

            // translate it to the origin, but we will transform our result later
            IwVector3d midPoint = extents.Evaluate(0.5, 0.5, 0.5);
            // The midpoint is scaled because points are scaled before being translated, as the
            // edge point loop below does step by step. A box centred at (10, 20, 30) with
            // scaleFactor 0.4 is shifted by (-4, -8, -12), which lands its centre at the origin.
            midPoint *= scaleFactor;
            IwAxis2Placement transformMatrix = new IwAxis2Placement(-midPoint);
            // The inverse uses the same order: a working point p' = s*p - s*m, scaled by 1/s and
            // then shifted by the unscaled midpoint m, returns to p. With the numbers above, the
            // origin maps back to (10, 20, 30).
            IwAxis2Placement inverseMatrix = new IwAxis2Placement(midPoint/scaleFactor);

            polygonalMesh.Transform(transformMatrix, transformScale);
            if (FinerPolyBrep != null)
            {
                FinerPolyBrep.Transform(transformMatrix, transformScale);
            }
            // The symmetry plane is moved into the same frame so later symmetry tests compare
            // against scaled, centred geometry.
            if (UsingSymmetry)
            {
                IwAxis2Placement transform = transformMatrix;
                transform.Scale = transformScale;
                SymmetryPlane = SymmetryPlane.TransformAxis2PlacementWithScale(transform);
            }

            bool useSoftConstraint = false;
            // A supplied constraint brep turns on soft constraints for the curve grid and is moved
            // into the working frame; the finally block moves it back.
            if (constraintBrep != null)
            {
                useSoftConstraint = true;
                constraintBrep.Transform(transformMatrix, transformScale);
            }
            // Edge point lists are rewritten in place with the same scale-then-translate order, so
            // their stored points stay matched with the transformed mesh.
            if (EdgePointMap != null)
            {
                foreach (var edgePointMapping in EdgePointMap)
                {
                    IwTArray<IwVector3d> points = edgePointMapping.Value;
                    for (int i = 0; i < points.Size; i++)
                    {
                        IwVector3d point = points[i];
                        point.x = point.x * transformScale.x;
                        point.y = point.y * transformScale.y;
                        point.z = point.z * transformScale.z;
                        IwVector3d transformedPoint = transformMatrix.TransformPoint(point);
                        points[i] = transformedPoint;
                    }
                }
            }

            ProgressTracker.UpdateCurrentTaskPercentage(zeroAngleDeg);

            resultingBrep = null;
            // initialize building parameters (would be best to put these in a
            // parameter struct etc that could be serialized but that is another
            // level of work.
            NumFaceExpansionRings = 0;
            MaxEdgeAngleDeg = 180.0;
            MaxQuadExtensionAngleDeg = 30.0;
            TangentSurfaceAngleToleranceDeg = 1.0;

            try
            {
                // Create edge list for the mesh, this will initialize edge to face
                // connectivity, initialize face normals, and sort the connectivity so
                // it is handed correctly.

                IwTArray<IwPolyEdge> hardEdges = new IwTArray<IwPolyEdge>();
                // Fills hardEdges by face angle; the same list is passed again to the
                // surface-angle detection after SetupMesh.
                IwMeshToNurbs.EdgeDetectionByFaceAngle(polygonalMesh, EdgeDetectionFaceAngle, hardEdges, false);
                ProgressTracker.UpdateCurrentTaskPercentage(0.15);

                // We just mark the edges as smooth or hard here, splitting later includes a
                // check to make sure that degenerate faces don't get created in the final
                // SubD.
                if (ShouldSplitMeshAtHardEdges)
                    IwMeshToNurbs.SplitMeshAtHardEdges(polygonalMesh, hardEdges);
                ProgressTracker.UpdateCurrentTaskPercentage(0.2);

                // We can't have degenerate edges, this is attempt to just delete them.
                polygonalMesh.RemoveDegenerateFaces(15.0);
                timer.ShowAndReStart("RemoveDegenerateFaces");
                ProgressTracker.UpdateCurrentTaskPercentage(0.25);

                // NOTE: this operates on the original mesh on the read
                // no INVISIBLE edges should be remaining after this
                IwMeshToNurbs.RemoveInvisibleEdges(polygonalMesh, ShouldTriangulateInvalidQuads);
                ProgressTracker.UpdateCurrentTaskPercentage(0.3);

                // Removal runs on both sides of MarkInvisibleQuadEdges, so whatever that call
                // marks is removed before SetupMesh runs; ShouldTriangulateInvalidQuads governs
                // both passes.
                IwMeshToNurbs.MarkInvisibleQuadEdges(polygonalMesh);
                ProgressTracker.UpdateCurrentTaskPercentage(0.35);
                IwMeshToNurbs.RemoveInvisibleEdges(polygonalMesh, ShouldTriangulateInvalidQuads);
                ProgressTracker.UpdateCurrentTaskPercentage(0.4);
                timer.ShowAndReStart("RemoveInvisibleEdges");

                SetupMesh(polygonalMesh, false);
                timer.ShowAndReStart("SetupMesh");
                ProgressTracker.UpdateCurrentTaskPercentage(0.5);

                // Second detection at a fixed 120 degrees surface angle runs only after SetupMesh,
                // reusing the hardEdges list.
                IwMeshToNurbs.EdgeDetectionBySurfaceAngle(polygonalMesh, 120.0, hardEdges, true);
                ProgressTracker.UpdateCurrentTaskPercentage(0.6);
                timer.ShowAndReStart("SplitMeshAtHardEdges");

                bool drawSurfaces = false;

                // Valences and transition ratio checks are computed here, ahead of the curve grid,
                // FixupHighValenceVertices and the valence trace further down.
                ComputeVertexValences(false);
                ProgressTracker.UpdateCurrentTaskPercentage(0.7);
                ComputeTransitionEdgeRatioViolations(false);
                ProgressTracker.UpdateCurrentTaskPercentage(0.8);

                timer.ShowAndReStart("ComputeVertexValences");

                // This slice only advances the tracker; no corner patch work runs between the task
                // start and ItterateToTaskEnd.
                ProgressTracker.SetCurrentTask("Create HV Corner Patches", 15, 20);
                ProgressTracker.ItterateToTaskEnd();

                timer.ShowAndReStart("CreateHighValenceCornerPatches");

                ProgressTracker.SetCurrentTask("Create Curve Grid", 20, 30);
                // useSoftConstraint is true only when a constraint brep was supplied.
                CreateInterpolatedCurveGrid(useSoftConstraint);
                ProgressTracker.ItterateToTaskEnd();

                timer.ShowAndReStart("CreateInterpolatedCurveGrid");

                if (drawSurfaces)
                {
                    IwTArray<IwPolyEdge> compsFinal = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyEdge> finalBroken = new IwTArray<IwPolyEdge>();
                    this.OrigMesh.GetPolyEdges(compsFinal);
                    int end = compsFinal.Size;
                    int bsz = 0;
                    for (int i = 0; i < end; i++)
                    {
                        IwPolyEdge poly = compsFinal[i];
                        IwMTNCompositeEdge comp = poly.GetMTNCompositeEdge();
                        if (comp != null)
                        {
                            bsz++;
                            if (comp.m_edgeList != null && comp.m_edgeList.Size == 0)
                            {
                                finalBroken.Add(poly);
                            }
                        }
                    }

                    if (bsz > 0)
                    {

                        for (int j = 0; j < bsz; j++)
                        {
                            finalBroken[j].Draw();
                        }
                        Gfx.Show();
                    }
                }

                // Runs after the curve grid, with thresholds taken from the converter's
                // HighValenceVertexRemoval settings.
                FixupHighValenceVertices(HighValenceVertexRemovalMinEdgeCount, HighValenceVertexRemovalExpansionRings);
                timer.ShowAndReStart("FixupHighValenceVertices");
                ProgressTracker.UpdateCurrentTaskPercentage(1);

                // With a quad wrap mesh, quad patches are built before the valence trace; the
                // Build Quads slice is set again further down for the composite faces.
                if (UsingQuadWrapMesh)
                {
                    ProgressTracker.SetCurrentTask("Build Quads", 32, 35);
                    ProgressTracker.UpdateCurrentTaskPercentage(zeroAngleDeg);
                    BuildQuadPatches();
                }

                ProgressTracker.SetCurrentTask("Edge Detection", 30, 32);
                ProgressTracker.UpdateCurrentTaskPercentage(0.01);
                EdgeDetectionByValenceTrace(0.0);
                ProgressTracker.UpdateCurrentTaskPercentage(1);
                timer.ShowAndReStart("EdgeDetectionByValenceTrace");

                if (drawSurfaces)
                {
                    Gfx.Erase();
                    this.Draw(0);
                    Gfx.Show();
                }

                ProgressTracker.SetCurrentTask("Build Quads", 32, 35);
                ProgressTracker.UpdateCurrentTaskPercentage(zeroAngleDeg);
                // Composite faces are built after the valence trace has marked edges, and all
                // composites are then built or updated in one call.
                BuildAllCompositeFaces();
                BuildOrUpdateComposites(-1, true, false);

                if (drawSurfaces)
                {
                    Gfx.Erase();
                    this.Draw(0);
                    Gfx.Show();

                    IwTArray<IwMTNCompositeFace> faces = new IwTArray<IwMTNCompositeFace>();
                    GetCompositeFaces(faces);
                    for (int i = 0; i < faces.Size; i++)
                    {
                        IwMTNCompositeFace face = faces[i];
                        if (IsBrokenCompositeEdgeFace(face))
                        {
                            Gfx.Erase();
                            face.Draw(1);
                            Gfx.Show();
                        }
                    }
                }
                ProgressTracker.SetCurrentTask("Cleanup Topology", 35, 40);
                ProgressTracker.UpdateCurrentTaskPercentage(0.4);

                timer.ShowAndReStart("MergeSquareFacesWithSharedCompositeEdge");
                FreezeAllQuadFaces();
                ProgressTracker.UpdateCurrentTaskPercentage(0.6);
                ProgressTracker.UpdateCurrentTaskPercentage(0.8);
                timer.ShowAndReStart("CombineLowPolyFaces");
                UnfreezeAllCompositeFaces();

                // Square faces sharing a composite edge are merged and composites rebuilt, so
                // CreateSubDCurves works from the merged topology.
                MergeSquareFacesWithSharedCompositeEdge();
                BuildOrUpdateComposites(-1, true, false);

                CreateSubDCurves();
                ProgressTracker.UpdateCurrentTaskPercentage(1);
                timer.ShowAndReStart("CreateSubDCurves");

                if (drawSurfaces)
                {
                    Draw(6);
                    Gfx.Show();
                }

                // STEP 4: Compute the normal coefficient list for each interior curve in the mesh where it's neighbors are smoothed.
                BuildPhase = IwMTNBuildPhase.BuildSurfacesForFaces;
                // Twist vectors are computed on the final composite layout, after BuildPhase is
                // switched and before CreateSurfaces reads them.
                ComputeMeshTwistVectors();
                // STEP 5: Create surfaces for the mesh.
                CreateSurfaces(-1, false);
                ProgressTracker.UpdateCurrentTaskPercentage(1);
                ProgressTracker.ItterateToTaskEnd();

                // STEP 6: Optionally correct surface tangency issues in the mesh.
                timer.ShowAndReStart("CreateSurfaces");
                if (ShouldFixTangencies)
                    FixSurfaceTangencies(FixedTangenciesRefinementLevel);
                // ValidatePointers runs after each stage that changes FinalBrep: tangency fixing,
                // face building, knot removal, orientation and the inverse transform.
                FinalBrep.ValidatePointers();

                // STEP 7: Construct the final NURBS brep from the mesh.
                BuildNurbsBrepFaces();
                FinalBrep.ValidatePointers();

                RemoveTrippleKnots();
                FinalBrep.ValidatePointers();
                if (ShouldDoSewing)
                {
                    SewFinalNurbsBrep(2.0, false);
                    timer.ShowAndReStart("SewFinalNurbsBrep");
                }

                IwTimerCallback timerCallback = new IwTimerCallback();
                FinalBrep.OrientTrimmedSurfaces(true, out bool percentSet, true, timerCallback);
                FinalBrep.ValidatePointers();

                // The result is handed over before it is moved back; FinalBrep is cleared
                // afterwards so the converter no longer holds it.
                resultingBrep = FinalBrep;

                // transform our resulting brep as was the mesh earlier as we scaled up and positioned the
                // incoming to better facilitate our calculations (which were often
                // looking at angles, or planes etc).

                resultingBrep.Transform(inverseMatrix, inverseScale);
                FinalBrep.ValidatePointers();
                // SetTolerance runs after the inverse transform, so tolerances follow the brep's
                // original size rather than the working frame.
                resultingBrep.SetTolerance();
                FinalBrep.ValidatePointers();
                FinalBrep = null;
                ProgressTracker.SetCurrentTask("Finalization", 90, 100);
            }
            catch (Exception e)
            {
                // Only a cancellation wrapped as an inner exception is rethrown. Any other failure
                // is reported through IwAssert.Message and the method returns, with resultingBrep
                // still null if the failure came before the hand-over.
                if (e.InnerException is IwCanceledImportException)
                    throw (e.InnerException);
                IwAssert.Message("Fatal Error in Mesh To NURBS conversion");
            }
            finally
            {
                // The constraint brep was transformed in place at the start, so it is moved back
                // even on failure.
                if (constraintBrep != null)
                {
                    constraintBrep.Transform(inverseMatrix, inverseScale);
                }
                // prepare for next time if this is to be kept around
                // or in an exception block.
                ReSet();
            }
        }

        internal void ConvertMechanicalSubDMeshToBrep(IwPolyBrep polygonalMesh, double blendScale, out IwBrep resultingBrep)
        {
            resultingBrep = null;
        }

        /// <summary>
        /// Each seed edge begins its own loop, and the loops are passed to TraceOneLevel repeatedly
        /// until a pass reports no hit. Every collected edge, and its radial twin, is then marked
        /// not smooth. usedEdges and usedVertices belong to the caller and keep what this call
        /// adds.
        /// </summary>
        internal void EdgeDetectionByTracingEdges(
            IwTArray<IwPolyEdge> edgesToTrace,
            HashSet<IwPolyEdge> usedEdges,
            HashSet<IwPolyVertex> usedVertices)
        {
            IwTArray<IwTArray<IwPolyEdge>> edgeLoops = new IwTArray<IwTArray<IwPolyEdge>>();
            // each time we start in a new spot

            foreach (IwPolyEdge polyEdge in edgesToTrace)
            {
                IwTArray<IwPolyEdge> list = new IwTArray<IwPolyEdge>();
                list.Add(polyEdge);

                // Marking the seed and its radial as used up front keeps the trace from returning
                // across either side of the seed; Radial may be null and is then skipped.
                if (!usedEdges.Contains(polyEdge))
                {
                    usedEdges.Add(polyEdge);
                }
                if (polyEdge.Radial!=null&&!usedEdges.Contains(polyEdge.Radial))
                {

                    usedEdges.Add(polyEdge.Radial);
                }
                edgeLoops.Add(list);
            }
            bool finished = false;
            // One flag per loop, all starting true, kept index-aligned with edgeLoops for
            // TraceOneLevel.
            IwTArray<bool> edgeValenceIsEven = new IwTArray<bool>();
            for (int i = 0; i < edgeLoops.Size; i++)
            {
                edgeValenceIsEven.Add(true);
            }

            // The loop ends on the first pass where TraceOneLevel reports no hit.
            while (!finished)
            {
                finished = true;
                bool hit;
                TraceOneLevel(edgeLoops, edgeValenceIsEven, usedEdges, usedVertices, out hit);

                if (hit)
                {
                    finished = false;
                }
            }
            foreach (IwTArray<IwPolyEdge> polyEdgeList in edgeLoops)
            {
                foreach (IwPolyEdge polyEdge in polyEdgeList)
                {
                    // Both halves of each edge are marked, so the hard flag holds whichever side
                    // later reads it.
                    polyEdge.Attr().IsSmooth = false;
                    if (polyEdge.Radial != null)
                        polyEdge.Radial.Attr().IsSmooth = false;
                }
                // Each loop list is disposed once its edges are marked.
                polyEdgeList.Dispose();
            }
        }
}
