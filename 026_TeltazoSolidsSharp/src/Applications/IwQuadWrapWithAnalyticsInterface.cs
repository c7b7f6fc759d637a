/*
 * Wraps an input mesh and a set of B-rep bodies in a quad subdivision polymesh, then turns that
 * polymesh back into a single B-rep. ExecuteWrap drives the whole run. It builds the wrap engine,
 * prepares the mesh, wraps and cleans the polymesh, and builds a wire-only B-rep from the lamina
 * curves. When analytics are requested, it calls ConvertWithAnalyticsProcessing to merge the input
 * bodies and compute B-rep constraint tweaks. It then adds reference-mesh tweaks, converts to a
 * B-rep, sews open edges and merges seams. The methods share state through the properties
 * WrappedPoly, WireBrep, Mesh, Breps and BrepTweaker, so WireBrep must be built before the
 * analytics step runs.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Holds the inputs and results of a wrap run; ExecuteWrap fills WrappedPoly and ResultingBrep,
    /// and each call overwrites the previous values.
    /// </summary>
    public class IwQuadWrapWithAnalyticsInterface
    {
        internal IwMesh Mesh { get; set; }
        /// <summary>
        /// The array is a new container, but its elements are the caller's bodies.
        /// ConvertWithAnalyticsProcessing merges every body into element 0 in place.
        /// </summary>
        internal IwTArray<IwBrep> Breps { get; set; }
        internal bool ConvertWithAnalytics { get; set; }
        public IwPolyBrep WrappedPoly { get; set; }
        public IwBrep ResultingBrep { get; set; }
        /// <summary>
        /// Rebuilt on every ExecuteWrap call and read by ConvertWithAnalyticsProcessing for the
        /// lamina constraint steps.
        /// </summary>
        internal IwBrep WireBrep { get; set; }
        /// <summary>
        /// Assigned only by ConvertWithAnalyticsProcessing, so it stays null unless analytics
        /// conversion ran.
        /// </summary>
        internal IwSubdivisionTweaker BrepTweaker { get; set; } = null;
        internal IwSubdivisionTweaker RefMeshTweaker { get; set; } = null;

        /// <summary>
        /// Strips topological edges and vertices from each input body, turning editing on only
        /// around that call, so the bodies the caller passed are modified.
        /// </summary>
        public IwQuadWrapWithAnalyticsInterface(IwMesh mesh, IwTArray<IwBrep> breps)
        {
            Mesh = mesh;
            Breps = new IwTArray<IwBrep>(breps);
            foreach (IwBrep brep in breps)
            {
                brep.EditingEnabled = true;
                brep.RemoveTopologicalEdgesAndVertices(false);
                brep.EditingEnabled = false;
            }
        }

        /// <summary>
        /// Requires WireBrep to be set already and Breps to hold at least one body, because
        /// Breps[0] is read even when there is nothing to merge. It always returns Success and
        /// leaves its tweak table in BrepTweaker.
        /// </summary>
        internal IwStatus ConvertWithAnalyticsProcessing(IwQuadWrapWithAnalytics qwa, IwPolyBrep WrappedPoly, int brepTweakLevels, out IwBrep trimAndSewBrep)
        {
            qwa.FixOpenBoundariesAndCreaseEdges(WrappedPoly);

            foreach (IwPolyFace polyFace in WrappedPoly.GetPolyFaces())
            {
                // Faces with six or more edges only produce a diagnostic message, and processing
                // continues with them.
                if(polyFace.GetNumberOfPolyEdges() > 5)
                {
                    IwAssert.Message("6+ Sided Polygon Found -" + polyFace.GetNumberOfPolyEdges());
                }
            }


            // Folds bodies 1..n into body 0; with a single body the loop does nothing and that
            // body is used as is.
            for (int i = 1; i < Breps.Size; i++)
            {
                Breps[0].MergeBrep(Breps[i], IwMergeOperationType.CombineOnly, 0, false);
            }
            Breps[0].IDMappersGenerateUniqueIDs();
            trimAndSewBrep = Breps[0];

            // set up some stuff
            IwExtent3d extents = new IwExtent3d();
            trimAndSewBrep.CalculateBoundingBox(ref extents);
            double diag = extents.DiagonalVector.Length();
            // The tolerance is one hundred-thousandth of the bounding-box diagonal, so a diagonal
            // of 200 gives 0.002.
            trimAndSewBrep.SetTolerance(diag * 0.00001, false);
            trimAndSewBrep.EditingEnabled = true;
            trimAndSewBrep.RemoveTopologicalEdgesAndVertices(false);
            // Constraints are set before the lamina refinement steps, which read the flags those
            // constraints write.
            qwa.SetupBrepConstraints(WrappedPoly, WireBrep);
            qwa.InsertEdgesInLargeAngleCorners(WrappedPoly, WireBrep);
            qwa.SplitLaminaEdgesWithLargeCurveAngle(WrappedPoly, WireBrep);
            qwa.EqualizeLaminaEdgeLengthsOnCurve(WrappedPoly, WireBrep);
            qwa.MakeLaminaBoundariesNiceQuads(WrappedPoly, WireBrep);
            WrappedPoly.CreateWireEdgesOnLaminas(); // Populate wireboundary ONLY when nice quads. after make laminas nice quads
            // Collapses valence-2 vertices and duplicate faces left by the lamina edits before the
            // holes are filled.
            WrappedPoly.RemoveValence2VerticesAndDeleteDuplicateFaces();
            WrappedPoly.FillLaminaHoles(10, null, null, true);
            qwa.SmoothSubDResult(WrappedPoly, qwa.MeshPrep.Tolerance);

            // Reset Polyvertex/Edges constraintflags as there may be some deleted/freed poly vertices and edges
            WrappedPoly.IDMappersClear();
            WrappedPoly.IDMappersGenerateUniqueIDs();

            // Recompute the BREP exclusion zone constraints with the new topology. This will fix the vertices on the B-Spline mesh boundary
            // For example PolyVertexCreation in LaminaCurvatureQuadWrap would set the flag EdgeSnapping = true;
            qwa.SetupBrepConstraints(WrappedPoly, WireBrep);

            // Topology has changed here which means the flags need to be moved again.
            qwa.RemoveMeshConstraintsNearBrepConstraints(WrappedPoly);
            // Runs after the constraints are recomputed and the mesh flags are removed, so the
            // constraint data matches the final topology.
            BrepConstraintAttribute.PrepareBrepConstraints(WrappedPoly, WireBrep, false);

            // Generate converge points after establishing constraints
            var convergePoints = IwSSExec.GetPreciseConvergePoints(WrappedPoly, true);

            // Non-lamina vertices with fewer than three edges only trigger a message; the next
            // removal pass deals with them.
            foreach(IwPolyVertex polyVertex in WrappedPoly.GetPolyVertices())
            {
                if (!polyVertex.IsLaminaVertex() && polyVertex.ComputeValence() < 3)
                {
                    IwAssert.Message("^^^^^^^^^^^^^^^^^^^^^ Valence 2 Vertex Found ^^^^^^^^^^^^^^^^^^^^^^^^^^^^");
                }
            }

            WrappedPoly.RemoveValence2VerticesAndDeleteDuplicateFaces();




            SymmetryDescription symmetryDesc = new SymmetryDescription(IwSymmetryType.NoSymmetry);

            // Builds the B-rep constraint tweaks with Catmull-Clark rules, using brepTweakLevels
            // for both level arguments and the converge points computed above.
            var TweakTable1 = IwSSExec.CreatePreciseBrepConstraintTweakTables(brepTweakLevels, brepTweakLevels, 0.00001, false, null, 15, WrappedPoly, IwSubdivisionSurfaceType.PixarCatmulClark, convergePoints);

            BrepTweaker = TweakTable1;
            return IwStatus.Success;
        }
        /// <summary>
        /// Uses a fixed mesh tolerance of about 1e-4. Note that the constructor receives the
        /// arguments in a different order than this method's parameters: coincident, quad size,
        /// face removal, then smoothing.
        /// </summary>
        internal IwQuadWrapWithAnalytics BuildQWA(double edgeCoincidentPercent, double edgeSmoothingFactor, double quadSizePercentage, double maxFaceRemovalPercent)
        {
            double meshTolerance = 9.999999999999999e-05;
            return new IwQuadWrapWithAnalytics(Mesh, Breps, meshTolerance , edgeCoincidentPercent,  quadSizePercentage, maxFaceRemovalPercent, edgeSmoothingFactor);
        }
        /// <summary>
        /// Always returns Success; the result is stored in ResultingBrep, and maxLaminaEdgesToFill
        /// goes only to the cleanup pass.
        /// </summary>
        public IwStatus ExecuteWrap(double quadSizePercentage, double maxFaceRemovalPercent, double edgeSmoothingFactor, double edgeCoincidentPercent, bool convertWithAnalytics, int brepTweakTableLevels,  int maxLaminaEdgesToFill = 30)
        {
            Console.WriteLine("ExecuteWrap 0");
            IwQuadWrapWithAnalytics qwa = BuildQWA(edgeCoincidentPercent, edgeSmoothingFactor, quadSizePercentage, maxFaceRemovalPercent);
            bool performCloseMesh = true;

            // Wrapping seems to get sketchy when there are any holes in the mesh - so close them
            Console.WriteLine("ExecuteWrap 1");
            // With analytics, mesh preparation closes holes and Mesh is replaced by the prepared
            // mesh; otherwise the original mesh becomes the preparation result unchanged.
            if (convertWithAnalytics)
            {
                qwa.MeshPrep.PrepareForQuadWrapWithAnalytics(performCloseMesh, false);
                Mesh = qwa.Mesh;
            }
            else
            {
                qwa.MeshPrep.ResultMeshWithStrings = Mesh;
            }

            WrappedPoly = qwa.QuadWrapWithCurvature();

            double degeneracyTolRatio = 0;
            // Both cleanup passes use 0.8 of the SubD edge length, so an edge length of 5 gives 4.
            IwQuadWrapCleanup.CleanUpAfterQuadWrapWithCurvature(WrappedPoly, Mesh,  true, 80.0, maxLaminaEdgesToFill, degeneracyTolRatio, qwa.SubDEdgeLength * 0.8);
            IwQuadWrapCleanup.FixupFiveSidedByExtensions(WrappedPoly, Mesh, qwa.SubDEdgeLength * 0.8);
            // The cleanup changes topology, so IDs are cleared and regenerated before any
            // constraint lookups.
            WrappedPoly.IDMappersClear();
            WrappedPoly.IDMappersGenerateUniqueIDs();

            IwBrep shrinkWrapBrep = null;
            IwMeshClassReferenceGeometryContainer meshRefObject = null;

            meshRefObject = new IwMeshClassReferenceGeometryContainer(Mesh);
            WireBrep = null;
            WireBrep = new IwBrep();
            double diag = WrappedPoly.Tolerance;
            // The wire body takes the first input body's tolerance; with no bodies it keeps its
            // default.
            if(Breps.Size > 0)
            {
                WireBrep.SetTolerance(Breps[0].Tolerance, false);
            }

            if (qwa.MeshPrep.LaminaCurves != null)
            {
                // Each lamina curve becomes its own shell: a vertex at the curve's start and a
                // wire edge over its whole natural interval to its end point. Curves are not
                // joined to one another here.
                foreach (IwCurve crv in qwa.MeshPrep.LaminaCurves)
                {
                    IwVertex newVertex;
                    IwShell newShell;

                    WireBrep.MakeShellVertex(WireBrep.InfiniteRegion, crv.StartPoint, out newShell, out newVertex);

                    IwEdge newEdge;
                    IwVertex newWireOrientVertex;
                    WireBrep.MakeWireEdgeVertex(WireBrep.InfiniteRegion, newVertex, crv, crv.NaturalInterval, IwOrientationType.SameOrientation, crv.EndPoint, out newEdge, out newWireOrientVertex);
                }



            }
            WireBrep.IDMappersGenerateUniqueIDs();
            IwSubdivisionTweaker tweakTable = null;
            // Without analytics, no B-rep constraint tweaks exist, shrinkWrapBrep stays null and
            // every poly vertex is tied to the reference mesh instead.
            if (convertWithAnalytics)
            {
                ConvertWithAnalyticsProcessing(qwa, WrappedPoly, brepTweakTableLevels, out shrinkWrapBrep);
                tweakTable = BrepTweaker;
            }

            else
            {
                foreach (IwPolyVertex pVertex in WrappedPoly.GetPolyVertices())
                {
                    pVertex.IsConstrainedToReference = true;
                }
            }


            // These parent sets steer the reference-mesh tweak computation below toward
            // constrained lamina vertices and open mesh edges.
            HashSet<IIdentifiable> laminaVerticesWithConstraints = new HashSet<IIdentifiable>();
            IwSSExec.GetParentsWithConstraintFlags(WrappedPoly, ref laminaVerticesWithConstraints);
            HashSet<IIdentifiable> meshOpenEdgesWithConstraints = new HashSet<IIdentifiable>();
            IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(WrappedPoly, ref meshOpenEdgesWithConstraints);

            Console.WriteLine("Doing Shrink Wrap - CreatePreciseBrepConstraintTweakTables");
            var tweakPoints = IwSSExec.GetPreciseConvergePoints(WrappedPoly, true);
            IwAxis2Placement symAx = new IwAxis2Placement(false);
            SymmetryDescription symmetryDesc = new SymmetryDescription(IwSymmetryType.NoSymmetry);
            // Reference-mesh tweaks use level 0, tolerance 0.001 and dyadic T-mesh rules, and they
            // receive the B-rep tweak table, which may be null.
            RefMeshTweaker = IwSSExec.CreatePreciseBrepConstraintTweakTables(0, 0, 0.001, true, tweakTable, 15, WrappedPoly, IwSubdivisionSurfaceType.DyadicTMesh, tweakPoints, null, null, laminaVerticesWithConstraints, meshRefObject, meshOpenEdgesWithConstraints);

            Console.WriteLine("Doing Shrink Wrap - SetupMaterialIDAndRemoveTweaks");

            //Material ID tagging
            IwSSExec.SetupMaterialIDAndRemoveTweaks(WrappedPoly, RefMeshTweaker, IwSubdivisionSurfaceType.DyadicTMesh, 0, true, false);
            IwSubdivisionTweaker finalTweaker = RefMeshTweaker;
            // When B-rep tweaks exist, they are combined with the reference-mesh tweaks, B-rep
            // table first; otherwise the reference-mesh tweaks are used alone.
            if (tweakTable != null)
            {
                finalTweaker = IwSubdivisionTweaker.CombineTweakTables(new IwTArray<IwSubdivisionTweaker>() { tweakTable, RefMeshTweaker });
            }

            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            WrappedPoly.GetLaminaEdges(laminaEdges);

            // Re-assign all the lamina edge faces back to the original material IDs
            foreach(IwPolyEdge edge in laminaEdges)
            {
                edge.PolyFace.MaterialID = 2;
            }
            IwProgressPrinter printer1 = new IwProgressPrinter();
            bool addHolesForNonManifoldVert = true;
            IwBrep copyOfWireAdded = null;
            // Conversion receives a new body built from WireBrep rather than WireBrep itself.
            if (WireBrep != null)
            {
                copyOfWireAdded = new IwBrep(WireBrep);
            }

            var progress = new IwProgressPrinter();
            Console.WriteLine("ConvertSubDMeshToBrep");
            // Convert the wrapped mesh result back to Brep
            IwSubDConversionInterface.ConvertSubDMeshToBrep(
                WrappedPoly,
                finalTweaker,
                true,
                copyOfWireAdded,
                shrinkWrapBrep,
                meshRefObject,
                brepTweakTableLevels,
                0,
                IwSubdivisionSurfaceType.DyadicTMesh,
                new SymmetryDescription(IwSymmetryType.NoSymmetry),
                false,
                false,
                true,
                0.0,
                true,
                true,
                true,
                false,
                addHolesForNonManifoldVert,
                progress,
                out IwBrep convertedResult1,
                out IwSubDToBrepTags brepTags1);

            // Now sew the faces back together
            IwTArray<IwEdge> laminaBrepEdges = new IwTArray<IwEdge>();
            convertedResult1.GetLaminaEdges(laminaBrepEdges);
            // Sewing runs only when the converted body has lamina edges. Its tolerance is 100
            // times the body tolerance, so 0.001 becomes 0.1.
            if (laminaBrepEdges.Size > 0)
            {
                IwSewCallBack sewingUserCallBack = new IwSewCallBack();

                IwSew boundarySewObject = new IwSew(sewingUserCallBack, convertedResult1.Tolerance * 100, true, false);
                ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
                boundarySewObject.m_bMakingManifoldSolid = true;
                boundarySewObject.m_bSplitEdgesWithVertices = true;
                boundarySewObject.DoSewing(convertedResult1, options, null,null, out int numSewOps, out int numFaceEdgesInverted, out double minMatedSeamLength, out double maxMatedSeamLength, false);
            }
            IwTArray<IwFace> allFaces = convertedResult1.GetFaces();

            convertedResult1.SetMakeComposites(true);
            convertedResult1.EditingEnabled = true;

            // Counts how many times a face's edge uses return to a vertex already seen. Any repeat
            // marks the face as a candidate for seam merging.
            foreach (var face in allFaces)
            {
                IwTArray<IwEdgeuse> faceEdgeUses = face.GetUpwardEdgesuses();

                HashSet<IwVertex> distinctVertices = new HashSet<IwVertex>();

                int matchingVertexCount = 0;
                foreach (var edgeUse in faceEdgeUses)
                {
                    IwVertex v = edgeUse.Vertexuse.Vertex;
                    if (distinctVertices.Contains(v))
                    {
                        matchingVertexCount++;

                    }
                    else
                        distinctVertices.Add(v);

                }

                if (matchingVertexCount > 0)
                {
                    IwSurface splineSurf = face.Surface;
                    // The directions cross over: closed U iso boundaries lead to a merge along V,
                    // and closed V boundaries to a merge along U, each passing a copy of the
                    // surface taken just before.
                    splineSurf.CreateIsoBoundaries(IwSrfParamType.UDirection, convertedResult1.Tolerance, out var uMinIsoCurve, out var uMaxIsoCurve);

                    bool uIso1Closed = uMinIsoCurve.IsClosed();
                    bool uIso2Closed = uMaxIsoCurve.IsClosed();

                    if (uIso1Closed || uIso2Closed)
                    {
                        IwTArray<IwFace> oppositeSurfaces = new IwTArray<IwFace>();
                        IwTArray<IwEdge> oppositeEdges = new IwTArray<IwEdge>();
                        splineSurf.Copy(out var origSurface);
                        convertedResult1.MergeSeamCurveOnSurface(splineSurf, IwSrfParamType.VDirection, true, oppositeSurfaces, oppositeEdges, false, false, origSurface);

                    }

                    // The V check runs after any U merge, on the same surface object.
                    splineSurf.CreateIsoBoundaries(IwSrfParamType.VDirection, convertedResult1.Tolerance, out var vMinIsoCurve, out var vMaxIsoCurve);

                    bool vIso1Closed = vMinIsoCurve.IsClosed();
                    bool vIso2Closed = vMaxIsoCurve.IsClosed();
                    if (vIso1Closed || vIso2Closed)
                    {
                        IwTArray<IwFace> oppositeSurfaces = new IwTArray<IwFace>();
                        IwTArray<IwEdge> oppositeEdges = new IwTArray<IwEdge>();
                        splineSurf.Copy(out var origSurface);
                        convertedResult1.MergeSeamCurveOnSurface(splineSurf, IwSrfParamType.UDirection, true, oppositeSurfaces, oppositeEdges, false, false, origSurface);

                    }
                }
            }

            // The sewn and seam-merged body is published here; the intermediate results are not
            // kept.
            ResultingBrep = convertedResult1;
            return IwStatus.Success;
        }
    }
}
