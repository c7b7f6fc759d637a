/*
 * Wraps a quad-wrap run that turns a mesh into a brep, optionally bending the result to fit a set
 * of input breps. ExecuteWrap is the entry point. It builds an IwQuadWrapWithAnalytics, wraps and
 * cleans the polygon into WrappedPoly, and builds WireBrep from the lamina curves. On the
 * analytics path it then calls ConvertWithAnalyticsProcessing, which reads WireBrep and Breps and
 * leaves a brep-constraint tweaker in BrepTweaker. After that it builds RefMeshTweaker against the
 * reference mesh, converts the subdivision polygon into a brep, sews open edges and merges seams.
 * Results are kept in the properties, so state flows between the two methods through them rather
 * than through return values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Core;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsApplications
{
    public class IwQuadWrapWithAnalyticsInterface
    {
        #region Private Members

        private IwMesh m_Mesh;
        private IwTArray<IwBrep> m_Breps;
        private bool m_ConvertWithAnalytics;
        private IwPolyBrep m_WrappedPoly;
        private IwBrep m_ResultingBrep;
        private IwBrep m_WireBrep;
        private IwSubdivisionTweaker m_BrepTweaker;
        private IwSubdivisionTweaker m_RefMeshTweaker;
        #endregion

        #region Constructors

        /// <summary>
        /// Each input brep is made editable only long enough to strip its topological edges and
        /// vertices, then locked again, so the caller's brep objects are changed in place.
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

        #endregion

        #region Public Properties

        public IwMesh Mesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; }
        }

        public IwTArray<IwBrep> Breps
        {
            get { return m_Breps; }
            set { m_Breps = value; }
        }

        public bool ConvertWithAnalytics
        {
            get { return m_ConvertWithAnalytics; }
            set { m_ConvertWithAnalytics = value; }
        }

        public IwPolyBrep WrappedPoly
        {
            get { return m_WrappedPoly; }
            set { m_WrappedPoly = value; }
        }

        public IwBrep ResultingBrep
        {
            get { return m_ResultingBrep; }
            set { m_ResultingBrep = value; }
        }

        public IwBrep WireBrep
        {
            get { return m_WireBrep; }
            set { m_WireBrep = value; }
        }

        public IwSubdivisionTweaker BrepTweaker
        {
            get { return m_BrepTweaker; }
            set { m_BrepTweaker = value; }
        }

        public IwSubdivisionTweaker RefMeshTweaker
        {
            get { return m_RefMeshTweaker; }
            set { m_RefMeshTweaker = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Expects ExecuteWrap to have already set WireBrep and produced the wrapped polygon. It
        /// merges every brep into Breps[0], which changes that brep, and hands it back as
        /// trimAndSewBrep. It then refines the polygon against the brep constraints and stores the
        /// resulting tweak tables in BrepTweaker. The WrappedPoly parameter hides the property of
        /// the same name. It returns IW_SUCCESS on every path.
        /// </summary>
        public IwStatus ConvertWithAnalyticsProcessing(IwQuadWrapWithAnalytics qwa,
            IwPolyBrep WrappedPoly, int brepTweakLevels, out IwBrep trimAndSewBrep)
        {

            //Now find places where there are no constrains and in faces with 4 edges put lamina
            // edges onto the diagonal. - InsertEdgesTOSplitStretchedFaces is an alternate method
            qwa.FixOpenBoundariesAndCreaseEdges(WrappedPoly);

            //Debug test to find faces with more than four edges. 
            foreach (IwPolyFace face in WrappedPoly.GetPolyFaces())
            {
                // Only reports through IwAssert; the face is left as it is and processing
                // continues.
                if (face.GetNumberOfPolyEdges() > 5)

                    IwAssert.Message("Poly face has more than 4 edges. Number of edges= " + face.GetNumberOfPolyEdges());
            }

            // if there are more than one breps, merge all the breps into one before processing with
            // other algorithms like "GetLaminaEdgeConstraintFromBrepAndPoly". 
            // If we dont merge all the breps into one brep before processing, those algorithms will
            // not work properly since all the bounadaries of the breps might not constrain all the laminas
            // of polybrep. 
            for (int breptotalBreps = 1; breptotalBreps < Breps.Size; breptotalBreps++)
            {
                // The loop starts at 1, so every other brep is melded into Breps[0]; with a single
                // brep nothing is merged.
                Breps[0].MergeBrep(Breps[breptotalBreps], IwMergeOperationType.EMeld, 0, false);
            }

            // The merge brings in entities from several breps, so IDs are regenerated to keep them
            // unique before the constraints refer to them.
            Breps[0].IDMappersGenerateUniqueIDs();

            trimAndSewBrep = Breps[0];

            //Calculate the tolerance for the break

            IwExtent3d brepBBox = new IwExtent3d();
            trimAndSewBrep.CalculateBoundingBox(ref brepBBox);
            double breptotalsize = brepBBox.DiagonalVector.Length();
            // Tolerance is relative to model size, 1e-5 of the bounding-box diagonal; for a 100 x
            // 100 x 100 box the diagonal is about 173.2, giving about 0.00173.
            trimAndSewBrep.SetTolerance(breptotalsize * 0.00001);
            // Editing is left enabled on this brep from here on, through tweak table creation and
            // final conversion.
            trimAndSewBrep.EditingEnabled = true;
            trimAndSewBrep.RemoveTopologicalEdgesAndVertices(false);

            //From the above Laminas constrained to Brep edges and vertex points - rebuild them for
            // constraining strings for automation
            qwa.SetupBrepConstraints(WrappedPoly, WireBrep);

            //Find edges that form angles (could be more than90) - in between two points that create a large
            // curvature angle. Put new nodes on those edges to make the desired output with creases in it.
            qwa.InsertEdgesInLargeAngleCorners(WrappedPoly, WireBrep);

            //Look at the lamina edges with denser points, if curvature starts in that area
            //split the edge in to two to avoid grid patterns
            qwa.SplitLaminaEdgesWithLargeCurveAngle(WrappedPoly, WireBrep);

            //Look at the nodes with large edges in between and split it equally
            qwa.EqualizeLaminaEdgeLengthsOnCurve(WrappedPoly, WireBrep);

            //Check only edge facets
            qwa.MakeLaminaBoundariesNiceQuads(WrappedPoly, WireBrep);

            //Create wire edges on polygon laminas 
            WrappedPoly.CreateWireEdgesOnLaminas();

            //Remove valence two vertices, for finding edge owners in tweaking
            WrappedPoly.RemoveValence2VerticesAndDeleteDuplicateFaces();

            //Fill Lamina Holes
            WrappedPoly.FillLaminaHoles(10, null, null, true, false);

            //Bring the polygon inside the frame work
            qwa.SmoothSubDResult(WrappedPoly, qwa.MeshPrep.Tolerance);

            //Sanity
            WrappedPoly.IDMappersClear();
            // The steps above add, remove and fill faces and vertices, so IDs are rebuilt and the
            // brep constraints are set up again against the new IDs.
            WrappedPoly.IDMappersGenerateUniqueIDs();
            qwa.SetupBrepConstraints(WrappedPoly, WireBrep);

            qwa.RemoveMeshConstraintsNearBrepConstraints(WrappedPoly);

            BrepConstraintAttribute.PrepareBrepConstraints(WrappedPoly, WireBrep, false);

            // Converge points are taken only after the constraints are prepared, and are fed to
            // the tweak tables below.
            Dictionary<IwPolyVertex, IwVector3d> convergePoints = IwSSExec.GetPreciseConvergePoints(WrappedPoly, false);

            foreach (IwPolyVertex polyVertex in WrappedPoly.GetPolyVertices())
            {
                if (polyVertex.IsLaminaVertex())
                    continue;

                // Interior vertices with fewer than three edges are only reported, not repaired.
                if (polyVertex.ComputeValence() < 3)
                {
                    IwAssert.Message("Error");
                }
            }

            // Runs again because constraint setup and smoothing may have left valence-2 vertices
            // behind.
            WrappedPoly.RemoveValence2VerticesAndDeleteDuplicateFaces();

            //Create brep in Tweaker
            //use Shrink Wrap method.

            var BrepTolerance = 0.00001;
            // Passed to the tweak tables while still empty.
            var OriginalVerticesHashSet = new HashSet<IIdentifiable>();

            // The same level count is used for both level arguments. The tolerance is the fixed
            // absolute 1e-5 rather than the relative brep tolerance set above. The tweaks target
            // the merged trimAndSewBrep using crease-aware bicubic subdivision.
            IwSubdivisionTweaker tweaker = IwSSExec.CreatePreciseBrepConstraintTweakTables(brepTweakLevels,
                                                                                         brepTweakLevels,
                                                                                         BrepTolerance, false,
                                                                                         null,
                                                                                         IwSSExec.DEFAULT_ADAPTIVE_TESS_LEVEL,
                                                                                         WrappedPoly,
                                                                                         IwSubdivisionSurfaceType.EBicubicCCCreases,
                                                                                         convergePoints, null, null,
                                                                                         OriginalVerticesHashSet,
                                                                                         trimAndSewBrep,
                                                                                         null
                                                                                         );

            BrepTweaker = tweaker;

            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// The tolerance is fixed at 0.0001. The constructor takes its arguments in a different
        /// order from this method's parameters, with edgeSmoothingFactor passed last.
        /// </summary>
        public IwQuadWrapWithAnalytics BuildQWA(double edgeCoincidentPercent, double edgeSmoothingFactor,
            double quadSizePercentage, double maxFaceRemovalPercent)
        {
            var desiredTolerance = 0.0001;
            var qwa = new IwQuadWrapWithAnalytics(Mesh, Breps, desiredTolerance, edgeCoincidentPercent,
                quadSizePercentage, maxFaceRemovalPercent, edgeSmoothingFactor);
            return qwa;
        }

        /// <summary>
        /// Runs the whole pipeline and sets WrappedPoly, WireBrep, RefMeshTweaker, ResultingBrep
        /// and, on the analytics path, Mesh and BrepTweaker. It always returns IW_SUCCESS.
        /// </summary>
        public IwStatus ExecuteWrap(double quadSizePercentage, double maxFaceRemovalPercent,
            double edgeSmoothingFactor, double edgeCoincidentPercent, bool convertWithAnalytics,
                    int brepTweakTableLevels, int maxLaminaEdgesToFill = 30)
        {
            Console.WriteLine("Creating Quad Wrap Object...");
            IwQuadWrapWithAnalytics qwa = BuildQWA(edgeCoincidentPercent, edgeSmoothingFactor, quadSizePercentage, maxFaceRemovalPercent);

            bool addBorderFaces = true;
            Console.WriteLine("Beginning quad wrap process...");
            // With analytics, MeshPrep builds its own result mesh with strings and Mesh is
            // replaced by the wrapper's mesh, so every later step uses that mesh. Otherwise the
            // current Mesh is used as the result mesh directly.
            if (convertWithAnalytics)
            {
                qwa.MeshPrep.SetResultMeshWithStrings(addBorderFaces, true);
                Mesh = qwa.Mesh;
            }
            else
                qwa.MeshPrep.ResultMeshWithStrings = Mesh;
            WrappedPoly = qwa.QuadWrapWithCurvature();

            var iActualMinEdgesForLaMinaHole = 0.0;

            // The cleanup and repair passes use a length of 0.8 of the subdivision edge length; an
            // edge length of 5.0 gives 4.0.
            IwQuadWrapCleanup.CleanUpAfterQuadWrapWithCurvature(WrappedPoly, Mesh, true, 
                80.0,
                maxLaminaEdgesToFill, 
                iActualMinEdgesForLaMinaHole, qwa.SubDEdgeLength*.8);
            IwQuadWrapCleanup.RepairQuadWraps(WrappedPoly, Mesh, qwa.SubDEdgeLength*.8);
            // IDs are reset after cleanup because the repair passes change the polygon's topology.
            WrappedPoly.IDMappersClear();
            WrappedPoly.IDMappersGenerateUniqueIDs();

            IwBrep trimAndSewBrep = null;

            // Wraps Mesh after any replacement above, so the reference geometry matches the mesh
            // that was wrapped.
            IwMeshClassReferenceGeometryContainer refMeshClass = new IwMeshClassReferenceGeometryContainer(Mesh);
            WireBrep = null;
            WireBrep = new IwBrep();
            var finalWrapTol = WrappedPoly.Tolerance;
            // Only the first brep supplies the wire brep tolerance; with no breps the new brep
            // keeps its default tolerance.
            if (Breps.Size > 0)
                WireBrep.SetTolerance(Breps[0].Tolerance);

            if (qwa.MeshPrep.LaminaCurves != null)
            {
                foreach (IwCurve curve in qwa.MeshPrep.LaminaCurves)
                {
                    IwShell targetShell = null;
                    IwVertex targetVertex = null;
                    IwEdge edge = null;
                    IwVertex vertex = null;

                    // Each lamina curve gets its own shell vertex at its start point and a wire
                    // edge to its end point in the infinite region. Curves are not joined to one
                    // another here.
                    WireBrep.MakeShellVertex(WireBrep.InfiniteRegion, curve.StartPoint, ref targetShell, ref targetVertex);
                    WireBrep.MakeWireEdgeVertex(WireBrep.InfiniteRegion, targetVertex, curve,
                        curve.NaturalInterval, IwOrientationType.OOutside,
                        curve.EndPoint, ref edge, ref vertex);
                }
            }

            WireBrep.IDMappersGenerateUniqueIDs();

            // Convert result to brep
            IwSubdivisionTweaker tweaker = null;
            // Only this path gives trimAndSewBrep and a brep tweaker; otherwise both stay null
            // going into the final conversion.
            if (convertWithAnalytics)
            {
                IwStatus status = ConvertWithAnalyticsProcessing(qwa, WrappedPoly, brepTweakTableLevels, out trimAndSewBrep);

                tweaker = BrepTweaker;
            }
            else
            {
                foreach (IwPolyVertex vertex in WrappedPoly.GetPolyVertices())
                {
                    // Without brep analytics, every vertex is flagged so that the mesh tweak
                    // tables pull it onto the reference mesh.
                    vertex.IsConstrainedToReference = true;
                }
            }

            HashSet<IIdentifiable> originalVerticesHashSet = new HashSet<IIdentifiable>();
            // Collects the constrained and open-edge parents after the flags above are set, so
            // these sets reflect the branch that was taken.
            IwSSExec.GetParentsWithConstraintFlags(WrappedPoly, ref originalVerticesHashSet);
            HashSet<IIdentifiable> meshOpenEdgeHashSet = new HashSet<IIdentifiable>();
            IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(WrappedPoly, ref meshOpenEdgeHashSet);

            Console.WriteLine("Making tweaker with mesh info...");

            // Now create the final tweaker to shrink wrap against original scans
            Dictionary<IwPolyVertex, IwVector3d> theConvergePoints =
                    IwSSExec.GetPreciseConvergePoints(WrappedPoly, true);
            IwAxis2Placement cutAxis = new IwAxis2Placement();

            double BrepTolerance = 0.001;
            // Projection constraints are cleared so that only the reference-mesh tweaks built next
            // apply.
            IwSSExec.RemoveAllProjectionConstraints(WrappedPoly);

            // Levels are 0 and 0 with a 0.001 tolerance, fitting the refined mesh against the
            // reference mesh class.
            RefMeshTweaker = IwSSExec.CreatePreciseBrepConstraintTweakTables(0,0,BrepTolerance,
                 true, null, IwSSExec.DEFAULT_ADAPTIVE_TESS_LEVEL,
                WrappedPoly, IwSubdivisionSurfaceType.EBicubicRefinedMesh, theConvergePoints,
                null,
                null,
                originalVerticesHashSet,
                refMeshClass,
                meshOpenEdgeHashSet
                );

            Console.WriteLine("Removing extra tweak attributes...");
            // Sanity
            IwSSExec.SetupMaterialIDAndRemoveTweaks(WrappedPoly, RefMeshTweaker,
                IwSubdivisionSurfaceType.EBicubicRefinedMesh, 0, true, false);

            IwSubdivisionTweaker finalTweaker = RefMeshTweaker;
            // On the analytics path the brep tweaks and the mesh tweaks are combined, with the
            // brep tweaker listed first; otherwise the mesh tweaker is used alone.
            if (tweaker != null)
            {
                var combinedTweaks = new IwTArray<IwSubdivisionTweaker>
                    {
                        tweaker, RefMeshTweaker
                    };
                finalTweaker = IwSubdivisionTweaker.CombineTweakTables(combinedTweaks);
            }

            // Set lamina edges to be material 2
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            WrappedPoly.GetLaminaEdges(laminaEdges);
            // Faces that own a lamina edge are tagged with material 2 before conversion, so open
            // borders carry a distinct material ID.
            foreach (IwPolyEdge edge in laminaEdges)
            {
                edge.PolyFace.MaterialID = 2;
            }

            IwProgressPrinter progressPrinter = new IwProgressPrinter();
            bool meldEdgesWithRefGeom = true;
            IwBrep wireBrep = null;
            if (WireBrep != null)
            {
                // The converter receives a new brep built from WireBrep rather than WireBrep
                // itself.
                wireBrep = new IwBrep(WireBrep);
            }

            IwProgressPrinter iwProPrinter = new IwProgressPrinter();
            Console.WriteLine("Creating final results...");
            // trimAndSewBrep goes in as the merged input brep, or null, and is replaced by the
            // converted result through the out argument.
            IwSubDConversionInterface.ConvertSubDMeshToBrep(WrappedPoly, finalTweaker, true, wireBrep, trimAndSewBrep,
                refMeshClass, brepTweakTableLevels, 0, IwSubdivisionSurfaceType.EBicubicRefinedMesh,
                new SymmetryDescription(), false, false, true, 0.0, true, true, true,
                meldEdgesWithRefGeom, iwProPrinter, out trimAndSewBrep, out IwBrepTags iwBrepTags);


            IwTArray<IwEdge> laminaEdgesArray = new IwTArray<IwEdge>();
            trimAndSewBrep.GetLaminaEdges(laminaEdgesArray);

            // Sewing runs only when the converted brep still has open lamina edges. Its tolerance
            // is 100 times the brep tolerance, so 0.001 gives 0.1.
            if (laminaEdgesArray.Size > 0)
            {
                IwSew sewingInterface = new IwSew(
                    new IwSewCallBack(),
                    trimAndSewBrep.Tolerance * 100.0, false, false);

                // check multicore processing
                ParallelOptions po = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount
                };

                sewingInterface.m_bMakingManifoldSolid = true;

                sewingInterface.m_bSplitEdgesWithVertices = true;

                // Sew together
                sewingInterface.DoSewing(trimAndSewBrep, po, null, null,
                    out _, out _, out _, out _);
            }

            IwTArray<IwFace> bFaces = trimAndSewBrep.GetFaces();
            // Composites are enabled and editing is turned on before the seam merges below change
            // faces.
            trimAndSewBrep.SetMakeComposites(true);
            trimAndSewBrep.EditingEnabled = true;
            // For each face, counts edge uses whose vertex has already been seen. For edge uses
            // with vertices A, B, A, C the count is 1. A positive count means the boundary passes
            // through a vertex more than once, and only those faces get seam merging.
            foreach (IwFace f in bFaces)
            {
                IwTArray<IwEdgeuse> use;
                use = f.GetUpwardEdgesuses();

                HashSet<IwVertex> vertexHashSet = new HashSet<IwVertex>();

                int collapseCount = 0;
                foreach (IwEdgeuse eUse in use)
                {
                    IwVertex vertex = eUse.Vertexuse.Vertex;
                    if (vertexHashSet.Contains(vertex))
                    {
                        collapseCount++;
                    }
                    else
                        vertexHashSet.Add(vertex);
                }

                if (collapseCount > 0)
                {
                    IwSurface surface = f.Surface;
                    IwCurve biso = null;
                    IwCurve iiso = null;
                    // If either U-direction iso boundary of the surface is closed, the seam is
                    // merged in the V parameter direction.
                    surface.CreateIsoBoundaries(IwSrfParamType.EUParam, trimAndSewBrep.Tolerance, ref biso,
                        ref iiso);
                    {
                        bool bClosedB = biso.IsClosed();
                        bool iClosedB = iiso.IsClosed();
                        if (bClosedB || iClosedB)
                        {
                            IwTArray<IwFace> unchangedFaceList = new IwTArray<IwFace>();
                            IwTArray<IwEdge> dirtyEdgeList = new IwTArray<IwEdge>();
                            // The merge is given a copy of the surface along with the original.
                            surface.Copy(out var surfCopy);
                            IwStatus stats = trimAndSewBrep.MergeSeamCurveOnSurface(surface, IwSrfParamType.EVParam,
                                true,
                                unchangedFaceList, dirtyEdgeList, false, false, surfCopy);
                        }
                    }
                    IwCurve bisoa = null;
                    IwCurve iisoa = null;
                    // Same check for the V-direction iso boundaries; if either is closed, the seam
                    // is merged in the U parameter direction.
                    surface.CreateIsoBoundaries(IwSrfParamType.EVParam, trimAndSewBrep.Tolerance, ref bisoa,
                        ref iisoa);
                    {
                        bool bClosedA = bisoa.IsClosed();
                        bool iClosedA = iisoa.IsClosed();
                        if (bClosedA || iClosedA)
                        {
                            IwTArray<IwFace> unchangedFaceList = new IwTArray<IwFace>();
                            IwTArray<IwEdge> dirtyEdgeList = new IwTArray<IwEdge>();
                            surface.Copy(out var surfCopy);
                            IwStatus stats = trimAndSewBrep.MergeSeamCurveOnSurface(surface, IwSrfParamType.EUParam,
                                true,
                                unchangedFaceList, dirtyEdgeList, false, false, surfCopy);
                        }
                    }
                }
            }

            // The sewn and seam-merged brep becomes the result.
            ResultingBrep = trimAndSewBrep;

            return IwStatus.IW_SUCCESS;
        }

        #endregion
    }
}
