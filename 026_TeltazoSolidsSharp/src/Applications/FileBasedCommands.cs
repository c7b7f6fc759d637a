/*
 * Reads geometry from files, runs a shelling, offset, decimation, point-cloud or smoothing
 * operation on it, and writes the result back out. The main path, PowerShellBrepWithFiles, works
 * in stages selected by the conversion type string: a shell stage builds an offset mesh, a quad
 * wrap stage fits a quad polygon to that mesh, and a conversion stage turns the quad into a brep,
 * measures it against the original and writes it. Those stages share the offset mesh, the quad
 * polygon and the placement and scale that map between working and original units, so a later
 * stage depends on an earlier one having set them. The other methods each read one input, run a
 * single operation and write one file.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System.Text;

namespace Teltazo.SolidsSharp.Applications;


/// <summary>
/// Holds only static entry points, so no state carries over from one call to the next.
/// </summary>
public class FileBasedCommands
{
    internal static void ShellBrepWithFiles(IwProgressPrinter tracker,  string conversionType, string inputBrepFile, string? inputShellFacesFile, string outputShelledBrepFile, double shellDistance = -10.0, bool thicken = false)
    {
    }

    /// <summary>
    /// The conversion type picks the stages: "Full", "OffsetMeshOnly", "OffsetPreview" and
    /// "QuadWrapOnly" run the shell stage; "Full" and "QuadWrapOnly" run the quad wrap; "Full" and
    /// "QuadToBrepOnly" run the brep conversion when an output path is given. The only file write
    /// is in that last stage. Distances arrive in model units and are rescaled to working units
    /// inside the shell stage.
    /// </summary>
    public static void PowerShellBrepWithFiles(IwProgressPrinter tracker,  string conversionType, string inputBrepFile, string? inputShellFacesFile, string outputShelledBrepFile, double shellDistance = -10.0, double clearanceDistance = 10.0, double creaseAngle = 10.0, double quadSizePercent = 0.5, int shrinkWrapLevel = 1, bool notClosedSolid = false, bool followBoundary = false)
    {
        shrinkWrapLevel = 2;

        // These three carry results and the way back to model units from one stage block to the
        // next; identity and unit scale stand until the shell stage replaces them.
        IwMesh? finalOffSetMesh = null;
        IwAxis2Placement workPlacement = IwAxis2Placement.Identity;
        IwVector3d inverseScaleVector = new IwVector3d(1.0, 1.0, 1.0);

        // The executor starts with no mesh; its original brep, distances and offset surfaces are
        // filled in by the shell stage before any build call.
        var exec = new IwShellingExec(null, shellDistance, quadSizePercent, shrinkWrapLevel);

        exec.Tracker = tracker;

        // Thicken changes two later steps: the trimmed surfaces are oriented after reading, and
        // the optional shell faces file is ignored.
        if (followBoundary)
            exec.Thicken = true;
        
        // ############################ Shell BREP
        if (conversionType == "Full" || conversionType == "OffsetMeshOnly" || conversionType == "OffsetPreview" || conversionType == "QuadWrapOnly")
        {
            // The two numbers mark this task's span of overall progress; the stages use
            // consecutive spans 0–2, 2–10, 10–15, 15–50, 50–60, 60–75, 75–90, 90–98 and 98–100.
            tracker.SetCurrentTask("Reading Files", 0, 2.0);
            tracker.UpdateCurrentTaskPercentage(0.01);

            IwBrep brep = new();
            brep.ReadFromFile(inputBrepFile, IwFileType.BinaryFileType, false);

            if (exec.Thicken)
            {
                var parallelCall = new IwTimerCallback();

                // Orients the trimmed surfaces before the bounding box and outward-facing tests
                // read them.
                brep.OrientTrimmedSurfaces(true, out bool _, true, parallelCall);
            }

            IwExtent3d bounds = new();
            // The extent is initialised before the box is computed into it.
            bounds.Init();

            brep.CalculateBoundingBox(ref bounds, true);

            var maxDimensionValue = bounds.DiagonalVector.MaxDimension;
            // The model is scaled so its largest box side becomes 100 working units. With a
            // largest side of 250 the factor is 0.4 and its inverse 2.5.
            double workValue = 100.0 / maxDimensionValue;

            IwVector3d scaleVector = new IwVector3d(workValue, workValue, workValue);
            inverseScaleVector = new IwVector3d(1.0 / workValue, 1.0 / workValue, 1.0 / workValue);
            // The box centre is taken at parameter (0.5, 0.5, 0.5). For a centre at (100, 50, 0)
            // and factor 0.4 the forward offset becomes (-40, -20, 0).
            IwVector3d centerVector = bounds.Evaluate(0.5, 0.5, 0.5);
            // To work on a scaled and centered model.
            centerVector *= workValue;

            IwAxis2Placement orgiginalPlacement = new IwAxis2Placement(-centerVector);
            
            // The back placement uses the unscaled centre, (100, 50, 0) in the example, so that
            // together with the inverse scale it undoes the forward move.
            workPlacement = new IwAxis2Placement(centerVector/workValue);

            brep.Transform(orgiginalPlacement, scaleVector);

            IwBrep? shell = null;

            IwTArray<IwFace>? result = null;

            // Faces from the second file are brought into the same working frame before they are
            // matched against the brep; matching is skipped when thickening.
            if (inputShellFacesFile != null && !exec.Thicken)
            {
                shell = new();
                shell.ReadFromFile(inputShellFacesFile, IwFileType.BinaryFileType, false);
                shell.Transform(orgiginalPlacement, scaleVector);

                result = IwShellingExec.FindFaceCoincidences(brep, shell);
            }


            // Both distances move to working units here; the default -10 with factor 0.4 becomes
            // -4. Everything after this reads the scaled values from the executor.
            shellDistance *= workValue;
            clearanceDistance *= workValue;

            exec.ShellDistance = shellDistance;
            exec.ClearanceDistance = clearanceDistance;
            exec.OriginalBrep = brep;
            HashSet<IwFaceuse> facesPointOutward = new HashSet<IwFaceuse>();

            // Sews the brep into a solid on all processors when it doesn't already form a manifold
            // solid; the outward-face test below depends on the result.
            if (!exec.OriginalBrep.IsManifoldSolid())
            {
                var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

                IwSew.SewIntoSolid(exec.OriginalBrep, options, out bool _, out int _, out double _, out double _);
            }

            
            // Only for inward shelling with matched faces: those faces are pushed out past the
            // shell depth by four quad sizes more. With distance -4 and a quad size of 0.5 they
            // move 4 + 2 = 6 units, and the brep is sewn again if that breaks the solid.
            if (result != null && shellDistance < 0 && result.Size > 0)
            {
                // Editing stays on until just before the distance measurements, where it is turned
                // off again.
                exec.OriginalBrep.EditingEnabled = true;

                exec.OriginalBrep.ExtrudeOffsetFaces(result, Math.Abs(exec.ShellDistance) + exec.QuadSizeAbsolute * 4);

                if (!exec.OriginalBrep.IsManifoldSolid())
                {
                    var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

                    IwSew.SewIntoSolid(exec.OriginalBrep, options, out bool _, out int _, out double _, out double _);
                }
            }

            // Without a manifold solid there is no inside and outside to test, so every face's
            // upward faceuse counts as outward.
            if (!exec.OriginalBrep.IsManifoldSolid())
            {
                foreach (var f in exec.OriginalBrep.GetFaces())
                {
                    facesPointOutward.Add(f.UpwardFaceuse);
                }

            }
            else
            {
                IwTArray<IwFaceuse> infiniteRegionfaceuses = new();
                // For a solid, the faceuses bounding the infinite region are the ones facing out
                // of the material.
                var shells = exec.OriginalBrep.InfiniteRegion.GetShells();

                foreach (var regionShell in shells)
                {
                    regionShell.GetFaceuses(infiniteRegionfaceuses);

                    foreach (var fu in infiniteRegionfaceuses)
                    {
                        facesPointOutward.Add(fu);
                    }
                }
            }

            var facesInOriginal = brep.GetFaces();

            // One offset surface is kept per underlying surface, so faces sharing a surface reuse
            // the first one built.
            exec.OffsetSurfaces.Clear();
            foreach (var originalFace in facesInOriginal)
            {
                var distance = exec.ShellDistance;
                
                IwSurface ss = originalFace.Surface;
                if(!exec.OffsetSurfaces.ContainsKey(ss))
                {
                    // A face whose upward use does not face outward gets the distance negated, so
                    // every offset moves the same way relative to the solid: -4 becomes +4 for
                    // such a face.
                    if (!facesPointOutward.Contains(originalFace.UpwardFaceuse))
                    {
                        distance = -distance;
                    }

                    var offSurface = new IwOffsetSurface(distance, ss);
                    exec.OffsetSurfaces.Add(ss, offSurface);
                }


            }

            tracker.SetCurrentTask("Building Tessellated Poly ", 2.0, 10);
            tracker.UpdateCurrentTaskPercentage(0.01);
            // The offset poly below is built after the tessellated poly, and the point cloud
            // offset reads both.
            exec.BuildTessellatedPoly();

            tracker.SetCurrentTask("Building Offset Poly " + exec.TessellatedPoly.GetNumberPolyFaces().ToString(), 10, 15.0);
            tracker.UpdateCurrentTaskPercentage(0.01);
            exec.BuildOffsetPoly();
            tracker.SetCurrentTask("Point Cloud Creation " + exec.OffsetPoly.GetNumberPolyFaces().ToString(), 15,50);
            tracker.UpdateCurrentTaskPercentage(0.01);

           bool preview = false;
            if (conversionType == "OffsetPreview")
                preview = true;

            // Points closer than a tenth of the shell depth are not added; a depth of 4 gives 0.4
            // working units.
            double minPointDist = Math.Abs(exec.ShellDistance) / 10.0d;
            exec.PointCloudOffsetCreation(followBoundary, preview, false, 0, minPointDist);

            var offSetPoly = exec.OffsetPoly;

            // Without an offset poly the method ends here, with nothing written and no quad or
            // brep stage run.
            if(offSetPoly == null) return;
            exec.OffsetPoly.FixTriangulation(out int _);
            tracker.SetCurrentTask("Creating Offset Mesh " + exec.OffsetPoly.GetNumberPolyFaces().ToString(), 50, 60);
            tracker.UpdateCurrentTaskPercentage(0.01);

            finalOffSetMesh = offSetPoly.CreateMeshStructureFromPolyBrep(true, true);

            // These modes end with the offset mesh, so it is moved back to the original placement
            // and scale here. In "Full" and "QuadWrapOnly" it stays in working units for quad
            // wrapping.
            if(conversionType == "OffsetMeshOnly" || conversionType == "OffsetPreview")
            {
                finalOffSetMesh.Transform(workPlacement, inverseScaleVector);
            }
        }
        IwPolyBrep? postQuad = null;
       
        if (conversionType == "Full" || conversionType == "QuadWrapOnly")
        {
            // finalOffSetMesh is only set by the shell branch above, which "QuadWrapOnly" also runs
            // to build that mesh.
            tracker.SetCurrentTask("Quad Wrap Offset Mesh " + finalOffSetMesh.FaceVertexCounts.Size.ToString(), 60, 75.0);
            tracker.UpdateCurrentTaskPercentage(0.01);

            // timer1 is restarted at each step and reports that step, while totalQuadWrapTimer
            // spans the whole quad wrap.
            HiPerfTimer totalQuadWrapTimer = new HiPerfTimer();

            HiPerfTimer timer1 = new HiPerfTimer();

            totalQuadWrapTimer.Start();
            timer1.Start();

            // The loop and the merge after it are written for several meshes, but only the single
            // offset mesh is added here.
            IwTArray<IwMesh> meshes = new IwTArray<IwMesh>();
            meshes.Add(finalOffSetMesh);

            IwTArray<IwPolyBrep> finalWrappedPolys = new IwTArray<IwPolyBrep>();

            foreach (var mesh in meshes)
            {
                // Create mesh normal to point mapping before duplicating the mesh
                // Otherwise, faces will be a wrong cyclic order if flat faces with multiple normals are there
                mesh.CreateOneToOneNormalPointMapping();
                IwExtent3d bboxMesh;

                bboxMesh = mesh.GetOrCalculateBoundingBox(false, false);

                // The mesh box stands in for the brep box only when no original brep was read.
                if (exec.OriginalBrep == null)
                    exec.BrepBoundingBox = bboxMesh;

                // Set quad size to extra to be safe
                var quadSize = exec.QuadSizeAbsolute;
                
                // Each shrink wrap level doubles the factor: level 1 gives ×2, level 2 ×4, up to
                // ×16 at level 4. A base size of 0.5 at level 2 gives a wrap quad size of 2.0.
                // Levels outside 1–4 keep the base size.
                if(shrinkWrapLevel == 1)
                    quadSize *=2.0;
                else if (shrinkWrapLevel == 2)
                    quadSize *=4.0;
                else if (shrinkWrapLevel == 3)
                    quadSize *=8.0;
                else if (shrinkWrapLevel == 4)
                    quadSize *=16.0;

                IwPolyBrep? quad = null;

                var boundingDiagonal = bboxMesh.DiagonalVector;
                double cageQuadSize = boundingDiagonal.Length() / 1.5 * quadSizePercent/100;

                if (quad == null)
                {
                    IwQuadWrapWithCurvature wrapper = new IwQuadWrapWithCurvature(mesh, quadSize, notClosedSolid, followBoundary, creaseAngle);
                    quad = wrapper.QuadWrapMesh(null, null);


                }

                timer1.ShowAndReStart("Finished QuadWrapMesh");

                // Cleanup uses 0.8 of the base quad size, not the enlarged wrap size.
                IwQuadWrapCleanup.CleanUpAfterQuadWrapWithCurvature(quad, mesh, true, 90.0, 8, creaseAngle, exec.QuadSizeAbsolute *.8);

                // Open surfaces, or wraps that follow the boundary, get crease vertices at corners
                // sharper than 45 and repairs to triangles along the boundary.
                if(notClosedSolid | followBoundary)
                {
                    IwQuadWrapCleanup.MakeCreaseVerticesAtCorners(quad, 45 );
                    IwQuadWrapCleanup.FixTrianglesOnBoundaries(quad, mesh);
                }

                timer1.ShowAndReStart("Finished CleanUPAfterQuadWrap");

                // IDs are cleared and regenerated after cleanup has changed the polygon.
                quad.IDMappersClear();
                quad.IDMappersGenerateUniqueIDs();

                postQuad = quad;

                IwTArray<IwVector3d> uvs = new IwTArray<IwVector3d>();

                // Counting isolated dots
                var vertices = postQuad.GetPolyVertices();
                IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
                IwTArray<IwPolyVertex> isolatedDots = IwPolyVertex.CreateArray();

                // A vertex with no starting edges is an isolated dot; these are collected first
                // and deleted in a separate pass after the walk.
                foreach (var vertex in vertices)
                {
                    vertex.GetStartingPolyEdges(edges);
                    if (edges.Size == 0)
                        isolatedDots.Add(vertex);
                }

                if (isolatedDots.Size > 0)
                {
                    foreach (var iso in isolatedDots)
                    {

                        postQuad.DeleteStandalonePolyVertex(iso);

                    }

                }

                // Every remaining vertex is constrained to the reference mesh and then projected
                // onto it.
                foreach (IwPolyVertex v in postQuad.GetPolyVertices())
                {
                    v.IsConstrainedToReference = true;
                }

                postQuad.ProjectConstrainedVerticesToMesh(mesh);

                IwExtent3d boundingBoxQuad = postQuad.CalculateBoundingBox();
                var diagonal2 = boundingBoxQuad.DiagonalVector;
                // The tolerance is one millionth of the largest box side; a 100-unit quad gets
                // 1e-4.
                var tol = diagonal2.MaxDimension * 1e-6;
                postQuad.SetTolerance(tol, false);

                finalWrappedPolys.Add(postQuad);
            }

            // Get all sewed PolyBreps to a PolyBrep

             if (finalWrappedPolys.Size == 0)
                 IwAssert.Throw(IwThrowExceptions.ComputationError);

            // Any further wrapped polys would be copied into the first; with one mesh there is
            // nothing to copy.
            var finalWrappedPolysPrime = finalWrappedPolys.FirstElement;
            for (int iter = 1; iter < finalWrappedPolys.Size; iter++)
                finalWrappedPolysPrime.CopyFacesFrom(finalWrappedPolys[iter], null, false, false, null, null, false, false);

            int numOpenEdges = finalWrappedPolysPrime.GetNumberLaminaEdges();
            
            // Only "QuadWrapOnly" ends with the quad, so it alone moves the quad back to model
            // units here; in "Full" the quad stays in working units until after the brep is built.
            if(conversionType != "Full")
            {
                finalWrappedPolysPrime.Transform(workPlacement, inverseScaleVector);

                IwTArray<IwPolyEdge> creaseEdges = finalWrappedPolysPrime.GetPolyEdges();
                IwTArray<IwPolyVertex> cornerVertices2 = finalWrappedPolysPrime.GetPolyVertices();


                // This needs to be in here otherwise the cad model won't contain the crease information
                // It will calculate at creation, but once read from file it will need to be calculated again.
                foreach (var edge in creaseEdges)
                {

                    // A crease edge or vertex is flagged as a corner so the flag is stored with
                    // the model.
                    if (edge.IsSubDCrease(out var sharpness))
                        edge.IsSubDCorner = true;

                }

                foreach (var vertex in cornerVertices2)
                {
                    if (vertex.IsSubDCrease(out var sharpness))
                        vertex.IsSubDCorner = true;
                }
            }


            timer1.ShowAndReStart("Total Time of QuadWrap");
            totalQuadWrapTimer.ShowAndReStart("Total Time n QuadWrap = ");
        }


        if (outputShelledBrepFile != null)
        {
            if (conversionType == "Full" || conversionType == "QuadToBrepOnly")
            {
                // This stage reads postQuad and finalOffSetMesh, which in this method only the
                // quad wrap and shell stages set.
                tracker.SetCurrentTask("Creating CAD Brep " + postQuad.GetNumberPolyFaces().ToString(), 75, 90);
                tracker.UpdateCurrentTaskPercentage(0.01);
                // Now, we take the polygonal reconstruction and create a trimmed NURBS representation of it.                
                double toleranceForWrappedQuad = exec.QuadSizeAbsolute / 1e+2;

                // Vertices are constrained again before the converge points and parent sets are
                // gathered from them.
                foreach (var polyV in postQuad.GetPolyVertices())
                    polyV.IsConstrainedToReference = true;

                var preciseModelPoints = IwSSExec.GetPreciseConvergePoints(postQuad, true);
                var doTweakingUsingScaledQuadWrap = true;
                var includeSubDTags = true;

                var offSet = new IwAxis2Placement(false);
                // Collects the parents carrying constraint flags, and separately those carrying
                // open-edge constraint flags, for the tweak table build.
                var people = new HashSet<IIdentifiable>();
                IwSSExec.GetParentsWithConstraintFlags(postQuad, ref people);
                var peopleOpenEdges = new HashSet<IIdentifiable>();
                IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(postQuad, ref peopleOpenEdges);
                // The offset mesh, still in working units here, is the reference geometry for the
                // tweaks.
                var meshRefContainer = new IwMeshClassReferenceGeometryContainer(finalOffSetMesh);

                IwSubdivisionTweaker? tweaker = new IwSubdivisionTweakerVersion2();

                IwBrep? convertedBrep = null;
                IwSubDToBrepTags? outTags = null;

                if(shrinkWrapLevel >= 0)
                {
                    var mySymmetry = new SymmetryDescription(IwSymmetryType.NoSymmetry);

                    // The same level is passed as both levels of the tweak table build.
                    tweaker = IwSSExec.CreatePreciseBrepConstraintTweakTables(shrinkWrapLevel, shrinkWrapLevel, 1.0e-6,
                                            doTweakingUsingScaledQuadWrap, null, 15, postQuad,
                                            IwSubdivisionSurfaceType.WrappedQuadTriMesh, preciseModelPoints, null, null, people, meshRefContainer, peopleOpenEdges);

                    IwSSExec.SetupMaterialIDAndRemoveTweaks(postQuad, tweaker, IwSubdivisionSurfaceType.WrappedQuadTriMesh, shrinkWrapLevel, false, false);
                    
                    // The level is adjusted after the tweaks are set up and before conversion: 0
                    // becomes 1, and 1 becomes 2 when quadSizePercent is above 0.5; other levels
                    // stay as they are.
                    if (shrinkWrapLevel == 0)
                        shrinkWrapLevel = 1;
                    else if (shrinkWrapLevel == 1 && quadSizePercent > 0.5)
                        shrinkWrapLevel = 2;
                }
                else
                {
                    shrinkWrapLevel = 1;


                   // This branch builds the tweaks from the original brep and its tessellated mesh
                   // at level 1, then frees the vertices from the reference.
                   tweaker = IwSSExec.UpdateOffsetTweakTableFromStartLevel(exec.OriginalBrep.Tolerance, shrinkWrapLevel, shrinkWrapLevel, 3,
                        postQuad, IwSubdivisionSurfaceType.WrappedQuadTriMesh, shellDistance, toleranceForWrappedQuad, followBoundary, exec.OriginalBrep, exec.TessellatedMesh);

                    IwSSExec.SetupMaterialIDAndRemoveTweaks(postQuad, tweaker, IwSubdivisionSurfaceType.WrappedQuadTriMesh, shrinkWrapLevel, false, false);
                    
                    foreach (var polyV in postQuad.GetPolyVertices())
                        polyV.IsConstrainedToReference = false;

                    shrinkWrapLevel = 1;
                }

                var symTransform = new SymmetryDescription(IwSymmetryType.NoSymmetry);

                // Converts the subdivision quad into a brep at the chosen level and returns the
                // brep and its subdivision tags.
                IwSubDConversionInterface.ConvertSubDMeshToBrep(postQuad, tweaker, false, null, null, null, shrinkWrapLevel, 0,
                        IwSubdivisionSurfaceType.WrappedQuadTriMesh, symTransform, 
                        false, false, true, 0.0, true, true, true, includeSubDTags, true, tracker, out convertedBrep, out outTags);

                IwTArray<IwEdge> lamina2 = new IwTArray<IwEdge>();

                convertedBrep.GetLaminaEdges(lamina2);
                
                //Sew the brep at the end paired leftovers..
                if (lamina2.Size > 0)
                {



                    // Open edges left after conversion are sewn with 100 times the brep tolerance,
                    // 1e-2 for a tolerance of 1e-4, aiming for a manifold solid and splitting
                    // edges at vertices.
                    var conv2 = new IwSew(new IwSewCallBack(), convertedBrep.Tolerance * 100.0, true);
                    var options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                    conv2.m_bMakingManifoldSolid = true;            
                    conv2.m_bSplitEdgesWithVertices = true;
                    
                    conv2.DoSewing(convertedBrep, options, null, null, out int numBoundaryMergesLoop2, out int numEdgeMergesLoop2, out double percentAreaLeft2, out double maxGapChange2);
                    
                }

                IwTArray<IwFace>? convertedBrepFaces = convertedBrep.GetFaces();

                IwTArray<IwVector3d> allTargetRelatedPoints = new IwTArray<IwVector3d>();
                IwTArray<double> distance = new IwTArray<double>();

                // Editing on the original model is turned off, one query drops the face caches built
                // while it was edited, and every face's trimmed cache is built before the parallel
                // distance queries read from them.
                exec.OriginalBrep.EditingEnabled = false;
                IwSSExec.CanGetDistanceToOriginalBrep(exec.OriginalBrep, IwVector3d.Zero, out _, out _, out _);
                foreach (IwFace originalFace in exec.OriginalBrep.GetFaces())
                    _ = IwSurface.GetSurfaceCacheRef(originalFace.Surface).Tree;

                tracker.SetCurrentTask("Measuring Results " + convertedBrepFaces.Size.ToString(), 90, 98);
                tracker.UpdateCurrentTaskPercentage(0.01);
                // Each converted face is sampled at every pairing of its u and v knots, 16 samples
                // for four knots each way; repeated knot values give repeated samples. Each sample
                // records its nearest distance to the original brep.
                Parallel.ForEach(convertedBrepFaces, f =>
                {
                    IwTArray<double> arr1 = new IwTArray<double>();
                    IwTArray<double> arr2 = new IwTArray<double>();
                    IwSolutionArray? solutions = new IwSolutionArray(5);
                    IwTArray<IwVector3d> related3DPoints = new IwTArray<IwVector3d>();
                    IwTArray<double> related3DDistance = new IwTArray<double>();




                    IwSurface fSurface = f.Surface;
                    fSurface.GetKnots(IwSrfParamType.UDirection, arr1);
                    fSurface.GetKnots(IwSrfParamType.VDirection, arr2);

                    for (int i = 0; i < arr1.Size; i++)
                    {
                        var u = arr1[i];

                        for (int j = 0; j < arr2.Size; j++)
                        {
                            var v = arr2[j];
                            IwVector2d uv = new IwVector2d { x = u, y = v };
                            fSurface.EvaluatePoint(uv, out IwVector3d fsPoint);
                            IwVector3d[] holdout = null;
                            // Looks for a single minimum-distance solution on the original brep,
                            // with the brep tolerance and a very large distance bound.
                            IwTopologySolver.BrepPointSolve(exec.OriginalBrep, fsPoint, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, exec.OriginalBrep.Tolerance, 1.7976931348623158e+307, holdout, solutions);
                            if (solutions.Size == 0)
                            {
                                // A sample with no solution fails the assertion and is not
                                // recorded.
                                IwAssert.Fails();
                            }
                            else
                            {
                                var sol = solutions[0];

                                double currentDist = sol.StartValues.SolutionValue;

                                related3DPoints.Add(fsPoint);
                                related3DDistance.Add(currentDist);
                            }


                        }
                    }

                    if (related3DPoints.Size > 0)
                    {
                        // One lock guards both shared arrays, so each face's points and distances
                        // are appended in the same order and stay paired.
                        lock (allTargetRelatedPoints)
                        {
                            allTargetRelatedPoints.Append(related3DPoints);
                            distance.Append(related3DDistance);
                        }
                    }


                });
                // Minimum, maximum and sum are taken over all samples in working units.
                var minDist = 1.7976931348623158e+307;
                double maxDist = 0;
                double avgDist = 0;

                foreach (var v in distance)
                {
                    if (v < minDist)
                        minDist = v;

                    if (v > maxDist)
                        maxDist = v;

                    avgDist += v;
                }

                avgDist = avgDist / distance.Size;

                // All three scale components are equal, so x alone converts back to model units;
                // with an inverse factor of 2.5 a working distance of 0.4 becomes 1.0.
                minDist *= inverseScaleVector.x;
                maxDist *= inverseScaleVector.x;

                if (!(notClosedSolid | followBoundary))
                {
                    convertedBrep.IsManifoldSolid();
                }

                //Move it back
                finalOffSetMesh.Transform(workPlacement, inverseScaleVector);
                // Moved back only in this stage for "Full", since "QuadWrapOnly" never reaches it.
                postQuad.Transform(workPlacement, inverseScaleVector);

                // Only when the surface is both open and follows its boundary is the original brep
                // combined with the result and their open edges joined. The gap limit is eight
                // times the working shell depth, 32 for a depth of 4.
                if (notClosedSolid & followBoundary)
                {
                    convertedBrep.MergeBrep(exec.OriginalBrep, IwMergeOperationType.CombineOnly, 0, true);

                    convertedBrep.ConnectLaminaEdges(Math.Abs(exec.ShellDistance) * 8);

                    convertedBrep.IsManifoldSolid();
                }

                //Move it back
                convertedBrep.Transform(workPlacement, inverseScaleVector);

                tracker.SetCurrentTask("Writing Files ", 98.0, 100);
                tracker.UpdateCurrentTaskPercentage(0.01);

                // The brep is written in model units, after the transform above.
                convertedBrep.WriteToFile(outputShelledBrepFile, IwFileType.BinaryFileType, true);
            
                Thread.Sleep(1000);
            }
        }



    }

    // ############################ Offset Mesh Only

    public static void OffsetMesh(IwProgressPrinter tracker,  string inputMeshFileName, string outputMeshOffsetReaultFileName, double offsetDistance = 1.0, double clearenceDistance = 10, double quadSizePercent = 0.5, int extraSubdivideAndSmoothLevels = 1)
    {
        // Unlike the shell path, this method works on the mesh in its own units without rescaling.
        var mesh = IwMesh.ReadFromFile(inputMeshFileName, IwFileType.BinaryFileType);
        // A mesh read without normals gets one normal per point before the executor uses it.
        if (mesh.NormalVectors.Size == 0)
        {
            mesh.OneToOneNormals = false;
            mesh.CreateOneToOneNormalPointMapping();
        }


        // Whether all faces carry flat normals decides how normals are rebuilt on the output.
        bool maintainFacetedNormals = mesh.DoesMeshHaveAllFlatFaceNormals();

        var exec = new IwShellingExec(mesh, offsetDistance, clearenceDistance, quadSizePercent, maintainFacetedNormals);

        exec.Tracker = tracker;

        exec.BuildOffsetPoly();

        var bbox = exec.TessellatedMesh.GetOrCalculateBoundingBox(true, true);

        // The minimum point spacing is the box diagonal over 1000 times quadSizePercent, capped at
        // a tenth of the offset. A diagonal of 200 at 0.5 gives 0.1; a diagonal of 2000 gives 1.0,
        // which for an offset of 1 is cut to 0.1.
        double minDistForPointCreation = bbox.DiagonalVector.Length() / 1000.0d * quadSizePercent;

        if (minDistForPointCreation > Math.Abs(exec.ShellDistance))
            minDistForPointCreation = Math.Abs(exec.ShellDistance) / 10.0;

        bool preview = false;
        bool outputDebugFiles = true;

        // Boundary following and debug output are always on here.
        exec.PointCloudOffsetCreation(true, preview, outputDebugFiles, extraSubdivideAndSmoothLevels, minDistForPointCreation);
        
        var offSetPoly = exec.OffsetPoly;

        // Without an offset poly nothing is written.
        if (offSetPoly == null) return;


        exec.OffsetPoly.FixTriangulation(out int _);
        var finalOffSetMesh = offSetPoly.CreateMeshStructureFromPolyBrep(true, true);
        // Flat input normals are rebuilt as flat normals shared per face; otherwise each point
        // gets its own normal.
        if (maintainFacetedNormals)
        {
            finalOffSetMesh.CreateManyToOneFlatNormals();
        }
        else
            finalOffSetMesh.CreateOneToOneNormalPointMapping();

        finalOffSetMesh.WriteToFile(outputMeshOffsetReaultFileName, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);
    }
    /// <summary>
    /// The input format is chosen by a case-sensitive substring test on the name, so the first
    /// matching extension anywhere in it wins.
    /// </summary>
    public static void DecimateMesh(IwProgressPrinter tracker,  string inputMeshFileName, string outputMeshOffsetReaultFileName, double reductionPercentage, double maxError)
    {

        IwPolyBrep? mesh = null;
        // STL and IwPoly inputs keep true and so always get flat normals; OBJ and IwMesh inputs
        // take it from their normals.
        bool maintainFacetedNormals = true;

        if (inputMeshFileName.Contains(".obj"))
        {
            IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
            IwMesh.ReadFromWavefrontObjFile(inputMeshFileName, 1e-6, true, out IwMesh imesh, materials, null);

            mesh = imesh.CreatePolyBrepFromMesh(false);
            maintainFacetedNormals = imesh.DoesMeshHaveAllFlatFaceNormals();
        }
        else if (inputMeshFileName.Contains(".stl"))
        {
            IwPolyBrep.ReadFromSTLFile(inputMeshFileName, out mesh, false, 1, tracker);
        }
        else if (inputMeshFileName.Contains(".IwMesh"))
        {
            var mesh3d = IwMesh.ReadFromFile(inputMeshFileName, IwFileType.BinaryFileType);
            mesh = mesh3d.CreatePolyBrepFromMesh(false);
            maintainFacetedNormals = mesh3d.DoesMeshHaveAllFlatFaceNormals();
        }
        else if (inputMeshFileName.Contains(".IwPoly"))
        {
            mesh = IwPolyBrep.ReadFromFile(inputMeshFileName, IwFileType.BinaryFileType);
        }

        IwPolyDecimate decimate = new IwPolyDecimate(mesh, reductionPercentage, maxError, false);
        // Decimation works on the poly in place, and the reduced poly is then turned into the mesh
        // that is written.
        decimate.DoQuadricDecimation();

        var finalOffSetMesh = mesh.CreateMeshStructureFromPolyBrep(false, false);
        if (maintainFacetedNormals)
        {
            finalOffSetMesh.CreateManyToOneFlatNormals();
        }
        else
            finalOffSetMesh.CreateOneToOneNormalPointMapping();

        finalOffSetMesh.WriteToFile(outputMeshOffsetReaultFileName, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);
    }
    public static void PointCloudToMesh(string inputMeshFileName, string outputMeshOffsetReaultFileName, double quadSizePercent)
    {
        // Prints a summary of the inputs to the console before any work is done.
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("ShellingAPI.exe");
        sb.AppendLine();
        sb.AppendFormat("Conversion Type: PointCloud");
        sb.AppendLine();
        sb.AppendFormat("Input Mesh File:  {0}", inputMeshFileName);
        sb.AppendLine();
        sb.AppendFormat("Output Mesh Offset Result File:  {0}", outputMeshOffsetReaultFileName);
        sb.AppendLine();
        sb.AppendFormat("Quad Size Percent = {0}", quadSizePercent);
        sb.AppendLine();
        Console.Write(sb.ToString());

        IwPolyBrep? inPolyBr = null;

        // Only OBJ files in lower or upper case are read, and only the first poly they hold is
        // used.
        if (inputMeshFileName.Contains(".obj") || inputMeshFileName.Contains(".OBJ"))
        {
            IwTArray<IwPolyBrep> meshes = new IwTArray<IwPolyBrep>();
            IwTArray<string> materials = new IwTArray<string>();
            IwTArray<IwMaterialDefinition> materials2 = new IwTArray<IwMaterialDefinition>();
            IwPolyBrep.ReadManyFromWavefrontObjFile(inputMeshFileName, 1e-8, meshes, materials, materials2, null);
            inPolyBr = meshes[0];
        }
        
        
        IwShellingExec exec = new IwShellingExec(quadSizePercent);
        exec.PointCloudToPoly(inPolyBr, out IwPolyBrep newInPoly);

        // The result is written as a poly file rather than a mesh, with its version given as 50.
        newInPoly.WriteToFile(outputMeshOffsetReaultFileName, IwFileType.BinaryFileType, true, 50);
    }
    public static void SmoothMesh(IwProgressPrinter tracker,  string inputMeshFileName, string outputMeshOffsetReaultFileName, double standardDeviationCentroids, double standardDeviationNormals, int extraSubdivideAndSmoothLevels)
    {
        IwMesh? mesh = null;

        if (inputMeshFileName.Contains(".obj"))
        {
            IwTArray<IwMaterialDefinition> materials = new IwTArray<IwMaterialDefinition>();
            IwMesh.ReadFromWavefrontObjFile(inputMeshFileName, 1e-6, true, out mesh, materials, null);
        }
        else if (inputMeshFileName.Contains(".IwMesh"))
        {
            mesh = IwMesh.ReadFromFile(inputMeshFileName, IwFileType.BinaryFileType);
        }
        // The progress label covers the check and subdivision of uneven edges before smoothing.
        tracker.SetCurrentOuterTask("Subdividing Uneven Meshe", 10, 15);
        var mstats = IwMeshStats.ComputeMeshStats(mesh);
        tracker.UpdateCurrentTaskPercentage(0.2);

        // Subdivides only when the longest edge is more than twice the average, splitting edges
        // down to twice the average. An average of 1 and a longest edge of 3 gives a limit of 2.
        // The old mesh is disposed and replaced by the subdivided one.
        if (mstats.MaximumEdgeLength > 2.0 * mstats.AverageEdgeLength)
        {
            double maxAllowableEdge = mstats.AverageEdgeLength * 2.0;
            IwMeshSubdivider subber = new IwMeshSubdivider(mesh.VertexPoints, mesh.NormalVectors, mstats.MeshBox, maxAllowableEdge);
            subber.Subdivide(mesh);
            mesh.Dispose();
            mesh = subber.GetAndRemoveMesh();
        }
        tracker.UpdateCurrentTaskPercentage(0.01);

        double var = Math.Abs(1.0 * mesh.NormalVectors.Size - 1.0 * mesh.VertexPoints.Size) / (mesh.VertexPoints.Size * 1.0);

        // The flat-normal check runs on the mesh after subdivision, and decides how normals are
        // rebuilt on the smoothed result.
        bool maintainFacetedNormals = mesh.DoesMeshHaveAllFlatFaceNormals();

        // Applies the extra subdivide-and-smooth levels with the centroid and normal deviations.
        var offSetMesh = mesh.SubdivideAndSmoothMesh(extraSubdivideAndSmoothLevels, standardDeviationCentroids, standardDeviationNormals);
        if (maintainFacetedNormals)
        {
            offSetMesh.CreateManyToOneFlatNormals();
        }
        else
            offSetMesh.CreateOneToOneNormalPointMapping();

        offSetMesh.WriteToFile(outputMeshOffsetReaultFileName, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);
    }
}
