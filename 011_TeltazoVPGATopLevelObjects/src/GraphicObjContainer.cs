/*
 * Serves as the document-level graph node that holds the persisted section-view settings, manages
 * the shared rollback marker across part histories and assemblies, and answers visibility queries
 * over the model tree. Each section property setter writes into SectionDescription and then
 * usually calls RegenerateAllGraphics, which invalidates the mesh graphics of every visible
 * geometric object. The static CreateCrossSectionMesh reads those settings back from the open
 * context's document. It intersects cached shaded meshes with section planes and, in cutaway mode,
 * hides geometry above the plane and builds a cap mesh through CutTriangleWithPlane and
 * MakePolygonalFacesFromLines. Rollback handling walks the tree with HistoryNodes, and once
 * ConsolidateRollbacksAtEnd sets UsesSingleRollback, AddChild keeps new children ahead of the
 * marker. GetVisibleCommandsInTree stops at rollback markers, and its result feeds picking, the
 * scene box, regeneration and id lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContractAttribute("psiw.vpgatoplevelobjects.graphicobjcontainer", 1)]
    public class GraphicObjContainer : IwCoreGraphicObjContainer
    {

        [PersistedFieldAttribute(1)]
        public IwTArray<Guid> SOSIdsOfOtherVisibleObjects;
        [PersistedFieldAttribute(2)]
        public IwTArray<double> SOSOriginalTransparencyOfObjects;
        [PersistedFieldAttribute(3)]
        public IwTArray<bool> SOSOriginalUseTransparencyOfObjects;
        [PersistedField(4)]
        private Guid m_persistentEditObjectID = Guid.NewGuid();
        [PersistedField(5)]
        public IwSectionDescription SectionDescription;

        public GraphicObjContainer(GraphNode context) : base(context)
        {
            // Outside a database operation a fresh section description is created. Inside one the
            // field stays null here, so it must come from persisted field 5 before any section
            // property is read, because every section getter and setter dereferences it.
            if (!GlobalCore.InsideDBOperation)
            {
                SectionDescription = new IwSectionDescription(true);
            }
        }

        public override void UpdateNodeGraphicsCache()
        {
            // With parallel processing switched off, the work budget is limited to one thread. The
            // limit covers every update in the using block.
            int threadCount = Global.PlatformSettings.ParallelProcessingOn ? IwParallelWorkBudget.AvailableThreads : 1;
            using (IwParallelWorkBudget.Limit(threadCount))
            {
                // Every geometric descendant has its WorldTransformMatrix getter read and the
                // value thrown away. Only the getter's side effects matter, and this pass runs
                // before any child updates its graphics cache.
                foreach (AbsGeometricObject child in GetChildrenRecursive<AbsGeometricObject>())
                {
                    _ = child.WorldTransformMatrix;
                }

                // The assembly definition container under this document's parent is refreshed
                // before the document's own children. Either step is skipped when there is no
                // parent or no such child.
                Parent?.GetSingleChild<VPGAAssemblyDefinitionContainer>()?.UpdateNodeGraphicsCache();
                foreach (GraphNode child in GetChildren())
                {
                    child?.UpdateNodeGraphicsCache();
                }
            }
        }

        // A document either uses one rollback across history containers or a separate rollback per container.
        [field: PersistedField(6)]
        public bool UsesSingleRollback { get; private set; }

        // Collects every rollback marker and history container beneath a parent, recursing into
        // part histories and assemblies.
        private IEnumerable<GraphNode> HistoryNodes(GraphNode parent)
        {
            // Each level copies its child list with ToArray before yielding, so changes a caller
            // makes to the tree during the lazy walk do not disturb this foreach. The walk is
            // depth-first: a container is yielded before its descendants, markers are yielded but
            // not entered, and all other children are neither yielded nor entered.
            foreach (GraphNode child in parent.GetChildren().ToArray())
            {
                if (child is RollbackCommand)
                {
                    yield return child;
                }

                if (child is PartHistoryContainer || child is VPGAAssemblyObject)
                {
                    yield return child;
                    foreach (GraphNode grandChild in HistoryNodes(child))
                    {
                        yield return grandChild;
                    }
                }
            }
        }

        public bool CanMoveSharedRollbackToEnd()
        {
            // The result is true when at least one marker with the shared rollback name lives
            // anywhere other than directly under this document. For example, a shared marker
            // inside a part history gives true, while one that is a direct child of the document
            // gives false.
            return HistoryNodes(this)
                .OfType<RollbackCommand>()
                .Any(marker => marker.Name == "------ Rollback ------" && !ReferenceEquals(marker.Parent, this));
        }

        // Keeps a single rollback marker placed after every part history command. Extra shared
        // markers are removed before one is reattached.
        public void ConsolidateRollbacksAtEnd(PartHistoryContainer destination = null)
        {
            // The history nodes are snapshotted once before anything is moved. Later removals
            // therefore cannot change which histories and markers are processed.
            GraphNode[] nodes = HistoryNodes(this).ToArray();
            // The destination has to be one of the history nodes reachable from this document.
            // Otherwise the method throws before it changes anything.
            if (destination != null && !nodes.Contains(destination))
            {
                throw new ArgumentException("The destination history must belong to this document.", nameof(destination));
            }

            // Every part history first moves its own local rollback to its end. Only after that is
            // the shared marker handled.
            foreach (PartHistoryContainer history in nodes.OfType<PartHistoryContainer>())
            {
                history.MoveLocalRollbackToEnd();
            }

            // Only markers carrying the shared name are gathered here. Rollback commands with any
            // other name are left where they are.
            RollbackCommand[] markers = nodes
                .OfType<RollbackCommand>()
                .Where(marker => marker.Name == "------ Rollback ------")
                .ToArray();
            // The first shared marker found is reused. When none exists, a new one is created with
            // a null context and the shared name.
            RollbackCommand marker = markers.FirstOrDefault() ?? new RollbackCommand(null)
            {
                Name = "------ Rollback ------"
            };
            // Every shared marker, including the one being kept, is detached from its parent. All
            // markers except the kept one are then disposed. For example, two histories that each
            // hold a shared marker end with the first marker kept and unattached and the second
            // one disposed.
            foreach (RollbackCommand extraMarker in markers)
            {
                extraMarker.Parent?.RemoveChild(extraMarker);
                if (!ReferenceEquals(extraMarker, marker)) extraMarker.Dispose();
            }

            // The flag is set before reattaching, so that from now on AddChild places new children
            // ahead of the marker.
            UsesSingleRollback = true;
            if (destination == null)
            {
                // base.AddChild is called directly, which appends the marker as the document's
                // last child and places it after every history container. This also skips the
                // marker lookup done in this class's AddChild override.
                base.AddChild(marker);
            }
            else
            {
                destination.AppendRollbackMarker(marker);
            }
        }

        // Moves the shared rollback marker to the end of the given container.
        internal RollbackCommand TakeRollbackForPart(PartHistoryContainer part)
        {
            // This delegates to TakeRollbackForContainer, so part histories get exactly the same
            // consolidate-then-move behaviour.
            return TakeRollbackForContainer(part);
        }

        internal RollbackCommand TakeRollbackForContainer(GraphNode container)
        {
            // Consolidation with no destination leaves exactly one shared marker as a direct child
            // of this document. That is why the Single call below can find it; Single would throw
            // on zero or several matches.
            ConsolidateRollbacksAtEnd();
            RollbackCommand marker = GetChildren().OfType<RollbackCommand>().Single(item => item.Name == "------ Rollback ------");
            // The marker is removed from the document before being attached to the target. History
            // containers receive it through AppendRollbackMarker, and any other container receives
            // it through plain AddChild.
            RemoveChild(marker);
            if (container is PartHistoryContainer historyContainer)
            {
                historyContainer.AppendRollbackMarker(marker);
            }
            else
            {
                container.AddChild(marker);
            }
            return marker;
        }

        public override void AddChild(GraphNode child)
        {
            // During a database operation children are appended exactly as given. Loaded order is
            // kept and the rollback placement rule is not applied.
            if (GlobalCore.InsideDBOperation)
            {
                base.AddChild(child);
                return;
            }

            // Document history insertion must keep the single rollback marker after every local history.
            RollbackCommand rollback = UsesSingleRollback
                ? GetChildren().OfType<RollbackCommand>().FirstOrDefault(item => item.Name == "------ Rollback ------")
                : null;
            // Adding the marker itself falls through to a plain append. Any other child is
            // inserted just before the marker. For example, children [H1, marker] followed by
            // adding H2 give [H1, H2, marker]. Without single-rollback mode, or without a marker
            // directly under the document, the child is simply appended.
            if (rollback != null && !ReferenceEquals(child, rollback))
            {
                InsertChildBefore(child, rollback);
                return;
            }
            base.AddChild(child);
        }

        /// <summary>
        /// Whether the active render engine performs the section cutaway in its shaders.
        /// </summary>
        public bool UsesShaderSectionCutaway =>
            Graphics.ActiveRenderEngine == RenderEngine.Vulkan && SectioningActive && SectionShowCutaway;

        /// <summary>
        /// Property that indicates whether or not sectioning is to be active.
        /// </summary>
        public bool SectioningActive
        {
            get => SectionDescription.SectioningActive;
            set
            {
                // The value is stored first. When sectioning is now on but the section box has a
                // zero diagonal, the placement is rebuilt from the viewport. Graphics are
                // regenerated even when the value did not change.
                SectionDescription.SectioningActive = value;
                if (SectionDescription.SectioningActive)
                {
                    if (SectionBoundingBox.DiagonalVector.Length() == 0)
                        ResetSectionPlacement();
                }
                RegenerateAllGraphics();
            }
        }

        /// <summary>
        /// Property indicating whether section cutaway should or should not be shown.
        /// </summary>
        public bool SectionShowCutaway
        {
            get => SectionDescription.SectionShowCutaway;
            set
            {
                // This follows the same pattern as SectioningActive: store the value, reset the
                // placement if the box is degenerate, then always regenerate.
                SectionDescription.SectionShowCutaway = value;
                if (SectionDescription.SectionShowCutaway)
                {
                    if (SectionBoundingBox.DiagonalVector.Length() == 0)
                        ResetSectionPlacement();
                }
                RegenerateAllGraphics();
            }
        }

        /// <summary>
        /// Property that determines whether or not the geometric object in the document with sectioning will
        /// have a cap on it or not. Cutaway must be active for the cap to work right.
        /// </summary>
        public bool SectionShowCap
        {
            get => SectionDescription.SectionShowCap;
            set
            {
                // Setting the same value returns early. A changed value only repaints views and,
                // unlike the other setters, does not invalidate any meshes.
                if (SectionDescription.SectionShowCap == value)
                    return;

                SectionDescription.SectionShowCap = value; 
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Property that determines whether the direction of the cutaway is flipped or not.
        /// </summary>
        public bool SectionFlipCutaway
        {
            get => SectionDescription.SectionFlipCutaway;
            set
            {
                // The placement reset depends on SectionShowCutaway, not SectioningActive, because
                // flipping only affects the cutaway side. Regeneration happens in every case.
                SectionDescription.SectionFlipCutaway = value;
                if (SectionDescription.SectionShowCutaway)
                {
                    if (SectionBoundingBox.DiagonalVector.Length() == 0)
                        ResetSectionPlacement();
                }
                RegenerateAllGraphics();
            }
        }
       
        /// <summary>
        /// Property that determines whether x-ray mode is on or not.
        /// </summary>
        public bool SectionXRayMode
        {
            get => SectionDescription.SectionXRayMode;
            set
            {
                SectionDescription.SectionXRayMode = value;
                if (SectionDescription.SectioningActive)
                {
                    var xMode = SectionDescription.SectionXRayMode;
                }
                // Meshes are regenerated only while sectioning is active. CreateCrossSectionMesh
                // copies the x-ray flag into DisableZBuffer on the section line mesh.
                if (SectionDescription.SectioningActive)
                {
                    if (SectionBoundingBox.DiagonalVector.Length() == 0)
                        ResetSectionPlacement();
                    RegenerateAllGraphics();
                }
            }
        }

       
        /// <summary>
        /// Property that controls the number of sections (cutaway, lines, x-ray) are to be displayed 
        /// in the graphics. This is always 1 or greater.
        /// </summary>
        public int SectionNumberOfSections
        {
            get => SectionDescription.NumberOfSections;
            set
            {
                // No range check happens here. In CreateCrossSectionMesh a value of n spaces the
                // planes at fractions (i+1)/(n+1), and a value of 0 cuts no planes.
                SectionDescription.NumberOfSections = value;
                if (SectionDescription.SectioningActive)
                    RegenerateAllGraphics();
            }
        }

        /// <summary>
        /// Property that controls whether or not Normal Z-Axis of the sectioning transformation
        /// is considered when drawing the transparent representation of the section lines in the
        /// screen window.
        /// </summary>
        public bool SectionZAxis
        {
            get => SectionDescription.SectionZAxis;
            set
            {
                // Like the X and Y setters, this returns early on an unchanged value and
                // regenerates only while sectioning is active. The enabled axes choose which plane
                // normals CreateCrossSectionMesh cuts with.
                if (SectionDescription.SectionZAxis == value)
                    return;

                SectionDescription.SectionZAxis = value; 
                if (SectionDescription.SectioningActive)
                {
                    if (SectionBoundingBox.DiagonalVector.Length() == 0)
                        ResetSectionPlacement();
                    RegenerateAllGraphics();
                }
            }
        }

        /// <summary>
        /// Property that controls whether or not X-Axis of the sectioning transformation
        /// is considered when drawing the transparent representation of the section lines in the
        /// screen window.
        /// </summary>
        public bool SectionXAxis
        {
            get => SectionDescription.SectionXAxis;
            set
            {
                if (SectionDescription.SectionXAxis == value)
                    return;

                SectionDescription.SectionXAxis = value;
                if (SectionDescription.SectioningActive)
                {
                    if (SectionBoundingBox.DiagonalVector.Length() == 0)
                        ResetSectionPlacement();
                    RegenerateAllGraphics();
                }
            }
        }

        /// <summary>
        /// Property that controls whether or not Normal Y-Axis of the sectioning transformation
        /// is considered when drawing the transparent representation of the section lines in the
        /// screen window.
        /// </summary>
        public bool SectionYAxis
        {
            get => SectionDescription.SectionYAxis;
            set
            {
                if (SectionDescription.SectionYAxis == value)
                    return;

                SectionDescription.SectionYAxis = value;
                if (SectionDescription.SectioningActive)
                {
                    if (SectionBoundingBox.DiagonalVector.Length() == 0)
                        ResetSectionPlacement();
                    RegenerateAllGraphics();
                }
            }
        }

        /// <summary>
        /// The bounding box to use to compute the section extent. Note: it can be updated
        /// with an assignment.
        /// </summary>
        public IwExtent3d SectionBoundingBox
        {
            get => SectionDescription.SectionBoundingBox;
            set => SectionDescription.SectionBoundingBox = value;
        }

        /// <summary>
        /// The transformation to use to compute the section placement. Note: it can be updated
        /// with an assignment.
        /// </summary>
        public IwAxis2Placement SectionTransformation
        {
            get => SectionDescription.SectionTransformation;
            set => SectionDescription.SectionTransformation = value;
        }

        /// <summary>
        /// Utility method to reset the section placement. Uses the zoom box (current bounding box of object)
        /// and canonical placement.
        /// </summary>
        public void ResetSectionPlacement()
        {      
            // The box is taken from the active viewport's zoom box and then grown by a relative
            // 0.01.
            SectionBoundingBox = Global.ActiveViewport.ZoomBox;
            SectionBoundingBox.ExpandRelative(0.01);
            // The placement is read into a local, reset to the world origin with unit X and Y
            // axes, and written back. The assignment makes the change stick whether the getter
            // returns a copy or a shared object. The origin is the world origin, not the centre of
            // the box.
            IwAxis2Placement t = SectionTransformation;
            t.SetCanonical(new IwVector3d(0, 0, 0), IwVector3d.UnitX, IwVector3d.UnitY);
            SectionTransformation = t;
        }

        /// <summary>
        /// Update all the graphics for the view for when the visibility of a geometric 
        /// object has changed.
        /// </summary>
        public void RegenerateAllGraphics()
        {

            // Only objects returned by GetVisibleGeomObjectsInTree are invalidated, so anything
            // hidden, suppressed or below the rollback keeps its current mesh. All views are
            // repainted once after the loop.
            foreach (AbsGeometricObject g in GetVisibleGeomObjectsInTree())
            {
                if (g != null)
                {
                    g.Invalidate(ValidationTypes.MeshGraphics);
                    g.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics);
                }
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// The override is left empty, so invalidations that reach the document do not travel
        /// further forward from here.
        /// </summary>
        public override void InvalidateForward(ValidationTypes invalidateType)
        {
           // no downstream graphics here
        }

        /// <summary>
        /// Create the mesh of line faces for facilitating the cross section as a mesh.
        /// This is passed to OpenGL to display the lines that support the cut for the cross section of the model.
        /// </summary>
        public static ScreenSpaceEdgeGCM CreateCrossSectionMesh(ShadedGraphicsCacheMesh shadedGCM, ScreenSpaceEdgeGCM edgeGCM, ScreenSpacePointGCM pointGCM, bool showFaces, out ShadedGraphicsCacheMesh shadedSectionGCM, AbsGeometricObject geomObject)
        {
            // The method is static, so settings come from the document of the open context, not
            // from geomObject's own parent.
            GraphicObjContainer doc = Global.OpenContext.GraphicObjContainer;
            // Both outputs are null when there is no shaded mesh, when the Vulkan shaders perform
            // the cutaway, or when all three axes are off. In the last case the cutaway hiding
            // below is skipped as well.
            if (shadedGCM == null || doc.UsesShaderSectionCutaway || (doc.SectionXAxis==false && doc.SectionYAxis==false && doc.SectionZAxis==false))
            {
                shadedSectionGCM = null;
                return null;
            }

            shadedSectionGCM = null;
            IwTArray<IwVector3d> cachePoints = new IwTArray<IwVector3d>();
            IwTArray<int> attributes = new IwTArray<int>();
        
            // The section line mesh always exists from here on. Segments collected below are
            // appended to its vertex buffer and given pixel-sized thickness.
            ScreenSpaceEdgeGCM cm = ScreenSpaceEdgeGCM.CreateInFactory(Global.PlatformSettings.EdgeStandardColor, GraphicsCacheObjType.Section, false);

            cm.SizeInPixelUnits = Global.PlatformSettings.EdgeThicknessPixels;

            // The tolerance scales with the section box. For example, a diagonal of 100 gives an
            // edge tolerance of 1e-10.
            double edgeTol = doc.SectionBoundingBox.DiagonalVector.Length() * 1e-12;
            IwVector3d center = default;
            double radius = default;
            // The radius from the sphere bound is replaced for each axis at the line further down.
            doc.SectionBoundingBox.ComputeSphereBound(out center, out radius);
            IwVector3d origin = doc.SectionTransformation.Origin;
            int index = 0;
            // Pass 0 cuts along the transformation's Z axis, pass 1 along X and pass 2 along Y. A
            // disabled axis skips its pass through continue.
            for (int a = 0; a < 3; a++)
            {
                IwVector3d normal = doc.SectionTransformation.ZAxis;
                if (a == 0)
                {
                    normal = doc.SectionTransformation.ZAxis;
                    if (!doc.SectionZAxis)
                        continue;
                }
                if (a == 1)
                {
                    normal = doc.SectionTransformation.XAxis;
                    if (!doc.SectionXAxis)
                        continue;
                }
                if (a == 2)
                {
                    normal = doc.SectionTransformation.YAxis;
                    if (!doc.SectionYAxis)
                        continue;
                }

                int num = 0;
                double firstT, lastT;
                // The section box is intersected with the line through the origin along the
                // normal, and half the parameter span becomes the radius. For example, firstT -5
                // and lastT 5 give a radius of 5, a start at origin - 5n and a through vector of
                // 10n.
                doc.SectionBoundingBox.IntersectLine(origin, normal, out num, out firstT, out lastT);
                radius = (lastT - firstT) / 2;

                IwVector3d start = origin - radius * normal;
                IwVector3d through = normal * radius * 2;

                IwVector3d[] planeNormals = new[] { normal };
                IwSolutionArray solutions = new IwSolutionArray(8);
                // One intersect solver per axis, using this single normal, collects face
                // intersection segments into FaceIntersections. That list is reset before each
                // plane.
                IwGraphicsCacheSolver solver = new IwGraphicsCacheSolver(IwSolverOperationType.Intersect, IwSolutionRequestedType.All, edgeTol, 0, planeNormals, solutions);
                IwGCLSPointFace localSolver = new IwGCLSPointFace(solver, false);
                solver.FaceIntersections = new IwTArray<CacheFaceIntersectionSegment>();

                for (int i = 0; i < doc.SectionNumberOfSections; i++)
                {
                    // For example, three sections give fractions 0.25, 0.5 and 0.75 along the
                    // span, so no plane lies at either end.
                    double fraction = ((i + 1) / (double)(doc.SectionNumberOfSections + 1));
                    IwVector3d planePoint = start + fraction * through;
                    // In cutaway mode each enabled axis contributes only one plane, and that plane
                    // passes through the section origin.
                    if (doc.SectionShowCutaway)
                    { 
                        planePoint = origin;
                        if (i > 0)
                            break; // we just want to display the outside section at center point.
                    }

                    CacheVertexPrimitive vertexPrim = new CacheVertexPrimitive(null, planePoint, 0);
                    // The plane is represented as a one-vertex tree at planePoint. Solving this
                    // tree against the mesh tree yields the segments where the plane crosses the
                    // faces.
                    IwTree<IwAObject> planeTree = new IwTree<IwAObject>(planePoint, edgeTol, vertexPrim);
                    solver.FaceIntersections.ReSet();
                    localSolver.SetPoint(planePoint);

                    // The shaded mesh's search tree is built lazily from geomObject the first time
                    // it is needed. The cutaway block further down relies on it existing.
                    if (shadedGCM.CacheTree == null)
                        shadedGCM.BuildTree(geomObject);

                    solver.SolveTrees(planeTree, shadedGCM.CacheTree.tree, localSolver);
                    for (int f = 0; f < solver.FaceIntersections.Size; f++)
                    {
                        CacheFaceIntersectionSegment interSec = solver.FaceIntersections[f];
                        // Segments shorter than 1e-12 are dropped, so degenerate touches add
                        // nothing.
                        if (interSec.startPoint.DistanceBetween(interSec.endPoint) < 1e-12)
                            continue;

                        // Each segment adds a pair of line indices taken before its vertices are
                        // appended. For example, with 4 vertices already present it adds 4 and 5.
                        // The aux value 1.2 marks plane cut lines, while edges clipped on the
                        // plane further down use 1.0.
                        attributes.Add(cm.Mesh.VBMesh.Vertices.Size);
                        attributes.Add(cm.Mesh.VBMesh.Vertices.Size + 1);
                        cm.Mesh.VBMesh.Vertices.Add((IwVector3f)interSec.startPoint);
                        cm.Mesh.VBMesh.Vertices.Add((IwVector3f)interSec.endPoint);
                        cm.Mesh.VBMesh.AuxData1f.Add(1.2f);
                        cm.Mesh.VBMesh.AuxData1f.Add(1.2f);
                        // Double-precision copies of every segment's end points are kept in
                        // cachePoints. They feed MakePolygonalFacesFromLines for the cap.
                        cachePoints.Add(interSec.startPoint);
                        cachePoints.Add(interSec.endPoint);
                        // Every plane cut segment maps to unique id 0. Clipped edges further down
                        // map to the id of their source edge instead.
                        cm.Mapper.AddMapping(0, index++);
                    }
                    vertexPrim.Dispose();
                    planeTree.Dispose();
                }
            }
            
            if ( doc.SectionShowCutaway )
            {
                // Hide the faces that are above or in the plane of the cutaway section so the
                // inside can be seen.
                uint hideFilter = PrimitiveFlags.MakeFlags(false, false, 0, true, true, false, false);
                // The cutaway normal is the first enabled axis in the order Z, X, Y. The early
                // return at the top guarantees at least one axis is enabled.
                IwVector3d planeNormal = doc.SectionTransformation.ZAxis;
                if (!doc.SectionZAxis)
                {
                    planeNormal = doc.SectionTransformation.XAxis;
                    if (!doc.SectionXAxis)
                    {
                        planeNormal = doc.SectionTransformation.YAxis;
                    }
                }
                // Flipping negates the normal, which swaps which side of the plane counts as above
                // and gets hidden.
                if (doc.SectionFlipCutaway)
                    planeNormal = -planeNormal;

                IwVector3d[] planeNormals = new[] { planeNormal };

                IwSolutionArray planeSolutions = new IwSolutionArray(8);
                // The classify solver reuses one tree at the section origin and one normal. It is
                // run in turn against the face, edge and vertex trees.
                IwGraphicsCacheSolver planeSolver = new IwGraphicsCacheSolver(IwSolverOperationType.PlaneClassify, IwSolutionRequestedType.All, edgeTol, 0, planeNormals, planeSolutions);
                IwGCLSPointFace localFaceSolver = new IwGCLSPointFace(planeSolver, false);
                planeSolver.FacesAbovePlane = new IwTArray<CacheFacePrimitive>();
                planeSolver.FacesOnPlane = new IwTArray<CacheFacePrimitive>();

                IwVector3d cutAwayPoint = doc.SectionTransformation.Origin;
                CacheVertexPrimitive cutawayVertexPrim = new CacheVertexPrimitive(null, cutAwayPoint, 0);
                IwTree<IwAObject> cutWayTree = new IwTree<IwAObject>(cutAwayPoint, edgeTol, cutawayVertexPrim);
                localFaceSolver.SetPoint(cutAwayPoint);

                // Each face found above or on the plane has its entry in the shaded attributes,
                // indexed by its MeshID, set to the hide filter.
                if (shadedGCM.CacheTree != null)
                {
                    planeSolver.SolveTrees(cutWayTree, shadedGCM.CacheTree.tree, localFaceSolver);

                    uint[] shadedGCMAttributes = shadedGCM.GetAttributes();
                    foreach (CacheFacePrimitive facePrim in planeSolver.FacesAbovePlane)
                    {
                        shadedGCMAttributes[facePrim.MeshID] = hideFilter;
                    }
                    foreach (CacheFacePrimitive facePrim in planeSolver.FacesOnPlane)
                    {
                        shadedGCMAttributes[facePrim.MeshID] = hideFilter;
                    }
                }

                // Update edge GCM to hide the edges that are either above or on the plane.
                if (edgeGCM.CacheTree == null)
                    edgeGCM.BuildTree(null);

                if (edgeGCM.CacheTree != null)
                {
                    planeSolver.EdgesAbovePlane = new IwTArray<CacheEdgePrimitive>();
                    planeSolver.EdgesOnPlane = new IwTArray<CacheEdgePrimitive>();
                    // Edges above or on the plane are collected by MeshID and hidden in the edge
                    // mesh. The on-plane list is kept for clipping below.
                    IwGCLSPointEdge localEdgeSolver = new IwGCLSPointEdge(planeSolver, false);
                    localEdgeSolver.SetPoint(cutAwayPoint);

                    planeSolver.SolveTrees(cutWayTree, edgeGCM.CacheTree.tree, localEdgeSolver);
                    IwTArray<int> indexes = new IwTArray<int>();
                    foreach (CacheEdgePrimitive edgeArc in planeSolver.EdgesAbovePlane)
                    {
                        indexes.Add(edgeArc.MeshID);
                    }
                    foreach (CacheEdgePrimitive edgeArc in planeSolver.EdgesOnPlane)
                    {
                        indexes.Add(edgeArc.MeshID);
                    }

                    edgeGCM.HideEntities(indexes);
                }

                // Update vertex GCM to hide the vertices that are either above or on the plane.
                if (pointGCM.CacheTree == null)
                    pointGCM.BuildTree(null);

                if ((pointGCM.CacheTree != null) && (pointGCM.CacheTree.tree != null))
                {
                    // Only an above-plane list is requested for vertices, so vertices lying
                    // exactly on the plane stay visible.
                    planeSolver.VerticesAbovePlane = new IwTArray<CacheVertexPrimitive>();
            
                    IwGCLSPointVertex localVertexSolver = new IwGCLSPointVertex(planeSolver, false);
                    localVertexSolver.SetPoint(cutAwayPoint);

                    planeSolver.SolveTrees(cutWayTree, pointGCM.CacheTree.tree, localVertexSolver);
                    IwTArray<int> indexes = new IwTArray<int>();
                    foreach (CacheVertexPrimitive vertPrim in planeSolver.VerticesAbovePlane)
                    {
                        indexes.Add(vertPrim.MeshID);
                    }

                    pointGCM.HideEntities(indexes);
                }

                // Each edge on the plane is clipped where it crosses the plane. LinePlaneIntersect
                // gives a parameter along start to end, and a value in [0,1] replaces whichever
                // end point classifies Inside. For example, an edge from z=-1 to z=3 cut by the
                // plane z=0 gives a parameter of 0.25 and an intersection at z=0.
                if (planeSolver.EdgesOnPlane != null && planeSolver.EdgesOnPlane.Size > 0)
                {
                    foreach (CacheEdgePrimitive edgeArc in planeSolver.EdgesOnPlane)
                    {
                        IwVector3d start = edgeArc.Start;
                        IwVector3d end = edgeArc.End;
                        IwVector3d startEndVec = end - start;
                        double parm;
                        bool parallel;
                        IwGeometryUtilities.LinePlaneIntersect(start, startEndVec, cutAwayPoint, planeNormal, out parm, out parallel);
                        if (!parallel && parm >= 0 && parm <= 1)
                        {
                            IwVector3d lineIntersectPoint = start + parm * (startEndVec);
                            if (IwGeometryUtilities.PlaneClassifyPoint(cutAwayPoint, planeNormal, end, 1e-12) == IwPointClassification.Inside)
                            {
                                end = lineIntersectPoint;
                            }
                            else
                            {
                                start = lineIntersectPoint;
                            }
                        }
                        if (start.DistanceBetween(end) < 1e-12)
                            continue;
                        cachePoints.Add(start);
                        cachePoints.Add(end);
                        cm.Mesh.VBMesh.Vertices.Add((IwVector3f)start);
                        cm.Mesh.VBMesh.Vertices.Add((IwVector3f)end);
                        cm.Mesh.VBMesh.AuxData1f.Add(1.0f);
                        cm.Mesh.VBMesh.AuxData1f.Add(1.0f);
                        // The clipped edge keeps a mapping to the unique id of the original edge,
                        // so it can be traced back to that edge.
                        int arcOriginalMeshIndex = edgeGCM.Mapper.GetCorrespondingUniqueID(edgeArc.MeshID);
                        cm.Mapper.AddMapping(arcOriginalMeshIndex, index++);
                    }
                }
                // Every collected segment, from plane cuts and clipped edges, is used to build cap
                // polygons in the cutaway plane. The result is null when no segment was collected.
                IwPolyBrep onFaces = MakePolygonalFacesFromLines(cachePoints, cutAwayPoint, planeNormal);

                // The section shaded mesh is built only when faces lie on the plane or cap
                // polygons exist. Otherwise shadedSectionGCM stays null.
                if (planeSolver.FacesOnPlane.Size > 0 || onFaces != null)
                {
                    // Now we need to create a new shadedGCM from what we have here. Create it in the factory.
                    shadedSectionGCM = ShadedGraphicsCacheMesh.CreateInFactory(geomObject.ObjectColor, GraphicsCacheObjType.Faces, true);
                    IwTArray<int> sectionAttributes = new IwTArray<int>();
                    IwTArray<IwVector3f> points = new IwTArray<IwVector3f>();
                    IwTArray<IwVector3f> normals = new IwTArray<IwVector3f>();
                    IwTArray<IwVector3f> quadPoints = new IwTArray<IwVector3f>();
                    IwTArray<IwVector3f> quadNormals = new IwTArray<IwVector3f>();
                    int numFacesOnPlane = planeSolver.FacesOnPlane.Size;
                    CacheFacePrimitive[] onFaceAry = planeSolver.FacesOnPlane.DataArray;
                    shadedGCM.GetTriangles(out IwTArray<int> triangleData, out uint[] _, out IwVector3f[] verts, out IwVector3f[] normArray);
                    int[] indices = triangleData.DataArray;
                    for (int f = 0; f < numFacesOnPlane; f++)
                    {
                        // MeshID times 3 is taken as the start of that face's triangle in the
                        // index list.
                        int indexOfFace = onFaceAry[f].MeshID * 3;
                        CutTriangleWithPlane(cutAwayPoint, planeNormal, indexOfFace, indices, verts, normArray, quadPoints, quadNormals);
                        int newIndex = points.Size;
                        for (int n = 0; n < quadPoints.Size; n++)
                        {

                            points.Add(quadPoints[n]);
                            normals.Add(quadNormals[n]);

                        }
                        // CutTriangleWithPlane leaves 0, 3 or 6 points. Three points add one
                        // triangle and six points add two, each using consecutive indices that
                        // start at newIndex.
                        if (quadPoints.Size >= 3)
                        {
                            sectionAttributes.Add(newIndex++);
                            sectionAttributes.Add(newIndex++);
                            sectionAttributes.Add(newIndex++);
                        }
                        if (quadPoints.Size >= 4)
                        {
                            sectionAttributes.Add(newIndex++);
                            sectionAttributes.Add(newIndex++);
                            sectionAttributes.Add(newIndex++);
                        }
                    }

                    // Cap triangles are appended after the cut triangles, with numPoints
                    // continuing the index count. Every cap vertex takes the plane normal. Any
                    // face that is not a triangle hits the assert and is skipped.
                    if (onFaces != null)
                    {
                        IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
                        IwTArray<IwPolyFace> faces = onFaces.GetPolyFaces();
                        int numPoints = points.Size;
                        foreach (IwPolyFace face in faces)
                        {
                            face.GetPolyVertices(vertices);
                            if (vertices.Size == 3)
                            {
                                for (int p = 0; p < 3; p++)
                                {
                                    points.Add((IwVector3f)vertices[p].Point);
                                    normals.Add((IwVector3f)planeNormal);
                                    sectionAttributes.Add(numPoints++);
                                }
                            }
                            else
                            {
                                IwAssert.Fails();
                            }
                        }
                    }

                    triangleData.Dispose();
                    shadedSectionGCM.GenerateMesh(points, normals, null, sectionAttributes);
                    // The cap copies the front and back colours of the source mesh's first subset,
                    // so it matches the cut object.
                    shadedSectionGCM.Mesh.Subsets[0].Color = shadedGCM.Mesh.Subsets[0].Color;
                    shadedSectionGCM.Mesh.Subsets[0].ColorBack = shadedGCM.Mesh.Subsets[0].ColorBack;
                }
            }

            if (cm != null)
            {
                // In x-ray mode the section lines are drawn without the depth buffer. The mesh is
                // generated with the section cap effect before the line index pairs are attached.
                cm.DisableZBuffer = doc.SectionXRayMode;
                cm.GenerateMesh(BuiltInVulkanEffects.SectionCap);
                cm.SetAttributes(attributes);
            }
            return cm;
        }

        /// <summary>
        /// Compute the new points that result from cutting the given triangle with the given plane.
        /// </summary>
        /// <param name="planePoint">Point on plane to cut with.</param>
        /// <param name="planeNormal">Normal defining plane.</param>
        /// <param name="indexOfFace">Index within indices to start of triangle.</param>
        /// <param name="indices">Array of indices used for mesh.</param>
        /// <param name="verts">Vertices in mesh.</param>
        /// <param name="normals">Normals in mesh. (Passed through to output.)</param>
        /// <param name="newPoints">The points resulting from the intersection.</param>
        /// <param name="newNormals">The normals of the result. Interpolated for new vertices ones.</param>
        public static void CutTriangleWithPlane(IwVector3d planePoint, IwVector3d planeNormal, int indexOfFace, int[] indices, IwVector3f[] verts, IwVector3f[] normals, IwTArray<IwVector3f> newPoints, IwTArray<IwVector3f> newNormals)
        {
            // The output arrays are cleared on entry because CreateCrossSectionMesh reuses the
            // same arrays for every face.
            newPoints.ReSet();
            newNormals.ReSet();
            // The tolerance grows with planePoint.MaxDimension. For example, a value of 1000 gives
            // 1.001e-9.
            double absTolerance = 1e-12 * (1 + planePoint.MaxDimension);

            // The loop walks the edges (0,1), (1,2) and then (2,0), wrapping back to the first
            // corner.
            for (int f = 0; f < 3; f++)
            {
                IwVector3d currentPoint = verts[indices[f + indexOfFace]].GetVector3d();
                IwVector3d currentNormal = normals[indices[f + indexOfFace]].GetVector3d();

                int nextFaceIndex = f + 1 + indexOfFace;
                if (f == 2) nextFaceIndex = indexOfFace;
                IwVector3d nextPoint = verts[indices[nextFaceIndex]].GetVector3d();
                IwVector3d nextNormal = normals[indices[nextFaceIndex]].GetVector3d();

                // Despite the OutSide names, these flags are true when a corner classifies Inside.
                // Such corners are dropped, and corners that are not Inside are kept.
                bool currentPointOutSide = IwGeometryUtilities.PlaneClassifyPoint(planePoint, planeNormal, currentPoint, absTolerance) == IwPointClassification.Inside;
                bool nextPointOutSide = IwGeometryUtilities.PlaneClassifyPoint(planePoint, planeNormal, nextPoint, absTolerance) == IwPointClassification.Inside;

                // On a crossing edge the current corner is kept only when it is the surviving end,
                // and then the interpolated crossing point is added. The normal is blended
                // linearly and not renormalised. For example, with A kept, B dropped and C kept,
                // the output is A, P1 (on AB), P2 (on BC), C.
                if (currentPointOutSide != nextPointOutSide)
                {
                    if (nextPointOutSide == true)
                    {
                        newPoints.Add((IwVector3f)currentPoint);
                        newNormals.Add((IwVector3f)currentNormal);
                    }

                    double parm;
                    bool parallel;
                    if (IwGeometryUtilities.LinePlaneIntersect(currentPoint, nextPoint - currentPoint, planePoint, planeNormal, out parm, out parallel))
                    {
                        if (!parallel)
                        {
                            newPoints.Add((IwVector3f)(currentPoint + parm * (nextPoint - currentPoint)));
                            newNormals.Add((IwVector3f)(currentNormal + parm * (nextNormal - currentNormal)));
                        }
                    }
                }
                else if (!currentPointOutSide && !nextPointOutSide)
                {
                    newPoints.Add((IwVector3f)currentPoint);
                    newNormals.Add((IwVector3f)currentNormal);
                }
            }

            // Check that higher up process correctly did whole triangles inside/outside.
            // We are only cutting within triangle. It should have done all or nothing.
            if (newPoints.Size != 0 && newPoints.Size != 3 && newPoints.Size != 4)
                IwAssert.Fails();

            // Make each case uniform 4 corners of two triangles.
            if (newPoints.Size == 4)
            {
                // For example, A, P1, P2, C becomes A, P1, P2, P2, C, A, which gives the triangles
                // (A, P1, P2) and (P2, C, A).
                newPoints.InsertAt(2, newPoints[2]);
                newPoints.Add(newPoints[0]);
                newNormals.InsertAt(2, newNormals[2]);
                newNormals.Add(newNormals[0]);
            }
        }

        /// <summary>
        /// Take an array of points where each pair indicates a line and create an IwPolyBrep of faces
        /// that correspond to the different sections that are cut out by the lines that overlap the
        /// bounding box.
        /// </summary>
        /// <param name="pointsOfLines">Pairs of points composing a line.</param>
        /// <param name="planePoint">Point on plane of operation.</param>
        /// <param name="planeNormal">Normals to the plane.</param>
        public static IwPolyBrep MakePolygonalFacesFromLines(IwTArray<IwVector3d> pointsOfLines, IwVector3d planePoint, IwVector3d planeNormal)
        {
            // An empty point list returns null, so CreateCrossSectionMesh builds no cap polygons
            // from it.
            if (pointsOfLines.Size == 0)
                return null;

            IwExtent3d planeSurfaceBBox = new IwExtent3d();
            planeSurfaceBBox.Init();

            // Create quadrilateral plane to the same size as the bounding box, but located in the
            // plane of the sections.

            foreach (IwVector3d point in pointsOfLines)
            {
                IwVector3d pointOnPlane = IwVector3d.Zero;
                IwGeometryUtilities.PointProjectToPlane(point, planePoint, planeNormal, out pointOnPlane);
                planeSurfaceBBox.AddPoint3d(pointOnPlane);
            }

            planeSurfaceBBox.ExpandRelative(0.1);

            IwBSPlane surface = new IwBSPlane(planePoint, planeNormal, planeSurfaceBBox);
            IwExtent2d surfaceDomain = surface.NaturalUVDomain;

            IwVector3d corner1 = default, corner2 = default, corner3 = default, corner4 = default;
            // The four corners come from the domain minimum, the (1,0) corner, the maximum and the
            // (0,1) corner of the plane's natural domain, taken in loop order.
            surface.EvaluatePoint(surfaceDomain.Min, out corner1);
            surface.EvaluatePoint(surfaceDomain.Evaluate(1.0, 0.0), out corner2);
            surface.EvaluatePoint(surfaceDomain.Max, out corner3);
            surface.EvaluatePoint(surfaceDomain.Evaluate(0.0, 1.0), out corner4);

            IwTArray<IwVector3d> corners = new IwTArray<IwVector3d>();
            corners.Add(corner1);
            corners.Add(corner2);
            corners.Add(corner3);
            corners.Add(corner4);

            // Create polygonal faces interior to the quad.
            IwPolyBrep polyBrep = new IwPolyBrep(1e-8);
            polyBrep.CreatePoly(null, corners, null, out IwPolyFace _);

            // The quad's first edge is held so the region touching the border can be found again
            // after the merge.
            IwPolyFace face = polyBrep.GetFirstPolyFace();
            IwPolyEdge edge = face.GetFirstPolyEdge();

            IwTArray<IwVector3d> lineStarts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> lineEnds = new IwTArray<IwVector3d>();
            IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> resultingFaces = new IwTArray<IwPolyFace>();
            // Points are read as pairs (i-1, i). For example, 5 points give 2 segments and the
            // last point is ignored.
            for (int i = 1; i < pointsOfLines.Size; i += 2)
            {
                IwVector3d start = pointsOfLines[i - 1];
                IwVector3d end = pointsOfLines[i];

                IwVector3d startProject = IwVector3d.Zero, endProject = IwVector3d.Zero;
                IwGeometryUtilities.PointProjectToPlane(start, planePoint, planeNormal, out startProject);
                IwGeometryUtilities.PointProjectToPlane(end, planePoint, planeNormal, out endProject);

                // Fill in separate arrays for the call to merge.
                lineStarts.Add(startProject);
                lineEnds.Add(endProject);
            }

            face.MergeLineSegmentsIntoFace(lineStarts, lineEnds, newEdges, resultingFaces, false);
            // After the merge, the face owning the quad's first boundary edge is deleted. That
            // face is a region touching the padded border.
            IwPolyFace facesToRemove = edge.PolyFace;
            polyBrep.DeletePolyFace(facesToRemove, false, true, true);

            // Each pass deletes every face that has no lamina edge, and passes repeat until one
            // deletes nothing. Deleting a face can give its neighbours lamina edges, which changes
            // the outcome of the next pass.
            bool boolDidChangeSomething = true;
            while (boolDidChangeSomething)
            {
                HashSet<IwPolyFace> facesThatHaveLaminaEdges = new HashSet<IwPolyFace>();
                foreach (IwPolyEdge laminaEdge in polyBrep.GetLaminaEdges())
                {
                    if (laminaEdge.PolyFace != null)
                    {
                        facesThatHaveLaminaEdges.Add(laminaEdge.PolyFace);
                    }
                }

                boolDidChangeSomething = false;

                foreach (IwPolyFace pFace in polyBrep.GetPolyFaces())
                {
                    if (!facesThatHaveLaminaEdges.Contains(pFace))
                    {
                        polyBrep.DeletePolyFace(pFace, false, true, true);
                        boolDidChangeSomething = true;
                    }
                }
            }

            int fixCount = 0;
            // The triangulation is fixed before returning because CreateCrossSectionMesh accepts
            // only three-vertex faces. The fix count is not used.
            polyBrep.FixTriangulation(out fixCount);

            return polyBrep;
        }

        /// <summary>
        /// Generic method to get graphical geometric objects that are visible in scene (not suppressed, has graphcis).
        /// </summary>
        /// <returns>A list of geometric objects in this container.</returns>
        public IwTArray<AbsGeometricObject> GetVisibleGeomObjectsInTree(bool includeAnimationHidden = false)
        {
            IwTArray<AbsGeometricObject> visibleObjects = new IwTArray<AbsGeometricObject>();
            IwTArray<AbstractTopLevelCommand> commands = GetVisibleCommandsInTree(includeAnimationHidden);
            // Only direct children of the visible commands are considered. Assemblies are left
            // out, and anything hidden, suppressed or animation-hidden is skipped unless
            // includeAnimationHidden is set. AddUnique removes duplicates.
            foreach (AbstractTopLevelCommand command in commands)
            {
                foreach (GraphNode part in command.GetChildren())
                {
                    var child = part as AbsGeometricObject;
                    if (child != null && part is not VPGAAssemblyObject && part.IsNodeVisible && !part.IsNodeSuppressed)
                    {
                        if (!includeAnimationHidden && !child.IsAnimationVisible)
                        {
                            continue;
                        }
                        visibleObjects.AddUnique(child);
                    }
                }
            }

            // Geometric objects attached directly to the document.
            foreach (GraphNode child in GetChildren())
            {
                var geomChild = child as AbsGeometricObject;
                if (geomChild != null && child is not VPGAAssemblyObject && child.IsNodeVisible && !child.IsNodeSuppressed)
                {
                    if (!includeAnimationHidden && !geomChild.IsAnimationVisible)
                    {
                        continue;
                    }
                    visibleObjects.AddUnique(geomChild);
                }
            }

            return visibleObjects;
        }

        public IwTArray<AbstractTopLevelCommand> GetVisibleCommandsInTree(bool includeAnimationHidden = false)
        {
            IwTArray<AbstractTopLevelCommand> commands = new IwTArray<AbstractTopLevelCommand>();

            void Visit(GraphNode parent)
            {
                foreach (GraphNode child in parent.GetChildren())
                {
                    // A rollback marker ends the visit of the rest of this parent's children. For
                    // example, document children [H1, marker, H2] yield only H1's commands.
                    if (child is RollbackCommand)
                    {
                        return;
                    }

                    if (!child.IsNodeVisible || child.IsNodeSuppressed)
                    {
                        continue;
                    }

                    // An assembly is entered only if it is animation-visible or animation-hidden
                    // items are requested. Either way it contributes no command of its own.
                    if (child is VPGAAssemblyObject assembly)
                    {
                        if (includeAnimationHidden || assembly.IsAnimationVisible)
                        {
                            Visit(assembly);
                        }
                        continue;
                    }

                    if (child is PartHistoryContainer history)
                    {
                        // For a history, the commands above its own rollback are collected first.
                        // The history is then visited to reach nested histories and assemblies,
                        // which makes the resulting order depth-first.
                        foreach (AbstractTopLevelCommand command in history.GetOrderedCommandsAboveRollback())
                        {
                            if (command.IsNodeVisible && !command.IsNodeSuppressed)
                            {
                                commands.AddUnique(command);
                            }
                        }
                        Visit(history);
                    }
                }
            }

            Visit(this);
            return commands;
        }

        /// <summary>
        /// Pick objects in 3D (mouse picks, etc.). This method will clear out
        /// picks before doing the pick.
        /// </summary>
        /// <param name="screenX">Screen X coordinate of picking location.</param>
        /// <param name="screenY">Screen Y coordinate of picking location.</param>
        /// <returns>Whether picked something or not.</returns>
        public override bool Pick(int screenX, int screenY, IwSubObjectFilterType subObjectFilter)
        {
            bool changed = false;

            // Clear things out first.
            Global.ClearSelectionHits();

            IwTArray<AbsGeometricObject> objects = GetVisibleGeomObjectsInTree();
            foreach (AbsGeometricObject obj in objects)
            {
                if (obj.Pick(screenX, screenY, subObjectFilter))
                    changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Get bounding box of all objects that are visible and selectable.
        /// </summary>
        /// <returns>Extent (i.e. bounding box) of all considered objects.</returns>
        public IwExtent3d GetSceneBBox()
        {
            IwExtent3d sceneExtent = new IwExtent3d();
            sceneExtent.Init();
            bool found = false;

            IwTArray<AbsGeometricObject> objects = GetVisibleGeomObjectsInTree();

            foreach (AbsGeometricObject obj in objects)
            {
                // Objects must be both selectable and visible to count. Their world-space boxes
                // are unioned into sceneExtent.
                if (obj.IsNodeSelectable &&
                    obj.IsNodeVisible)
                {
                    IwExtent3d objBBox = obj.WorldSpaceBoundingBox;
                    objBBox.Union(sceneExtent, ref sceneExtent);
                    found = true;
                }
            }

            // With no qualifying object, the result is a point box at the origin instead of an
            // empty extent.
            if (!found)
                sceneExtent.AddPoint3d(new IwVector3d(0,0,0));

            return sceneExtent;
        }
        
        /// <summary>
        /// Recomputes the extent of every part (PartHistoryContainer.RecomputeExtent).
        /// </summary>
        public void UpdatePartExtent()
        {
            foreach (PartHistoryContainer part in GetChildrenRecursive<PartHistoryContainer>())
            {
                part.RecomputeExtent();
            }
        }

        /// <summary>
        /// Only direct children are searched, not descendants. Nodes not of the requested type are
        /// left out.
        /// </summary>
        public IwTArray<TYPE> GetObjectsOfType<TYPE>() where TYPE : GraphNode
        {
            IwTArray<TYPE> objects = new IwTArray<TYPE>();

            IwTArray<GraphNode> objs = GetChildren();
            foreach (GraphNode node in objs)
            {
                if (node is TYPE)
                {
                    TYPE tNode = (TYPE)node;
                    objects.Add(tNode);
                }
            }
            return objects;
        }


        public IwTArray<GraphNode> GetAllObjects()
        {
            // The result is a new array holding the document's direct children in their current
            // order.
            IwTArray<GraphNode> objects = new IwTArray<GraphNode>();

            IwTArray<GraphNode> objs = GetChildren();
            foreach (GraphNode node in objs)
            {
                objects.Add(node);
            }
            return objects;
        }

        /// <summary>
        /// Tell all objects to delete themselves
        /// </summary>
        public override void DeleteAllChildren()
        {
            // Each non-null child is first removed from the document and then disposed.
            IwTArray<GraphNode> objs = GetChildren();
            for (int i = 0; i < objs.Size; i++)
            {
                GraphNode node = objs[i];
                if (node != null)
                {
                    RemoveChild(node);
                    node.Dispose();
                }
            }
        }

        public override void RemoveChild(GraphNode child)
        {
            base.RemoveChild(child);
        }

        /// <summary>
        /// Object that can be edited (the thing near the cursor if they double click).
        /// </summary>
        [NonSerialized]
        private AbsGeometricObject m_editObject;

        public AbsGeometricObject EditObject
        {
            get => m_editObject;
            set
            {
                // Assigning the current object again does nothing. Otherwise both the previous and
                // the new object, when they are sketch objects, get their graphic attributes
                // invalidated so their drawing updates.
                if (m_editObject == value)
                    return;

                AbsGeometricObject oldObject = m_editObject;
                m_editObject = value;

                if (oldObject is VPGASketchObject)
                    oldObject.Invalidate(ValidationTypes.GraphicAttributes);

                if (value is VPGASketchObject)
                    value.Invalidate(ValidationTypes.GraphicAttributes);

            }
        }

        public AbsGeometricObject PersistentEditObject
        {
            get
            {
                // The object is found through the stored id. A null result comes from an empty id
                // or from a match that is not a geometric object.
                if (m_persistentEditObjectID == Guid.Empty)
                    return null;
                else
                    return GetChildByGuid(m_persistentEditObjectID) as AbsGeometricObject;
            }

            set
            {
                // Assigning null stores a fresh random id instead of Guid.Empty, so the getter's
                // empty check does not catch it and the result depends on the child lookup. A
                // non-null value stores its UniqueGUID.
                if (value == null)
                    m_persistentEditObjectID = Guid.NewGuid();
                else
                    m_persistentEditObjectID = value.UniqueGUID;
            }
        }

        public override string ToString()
        {
            return "Graphic Object Container: " + NodeNumber;
        }
        
        public AbsGeometricObject GetNodeFromId (Guid objectUniqueID)
        {
            // Without a GUID map, only visible geometric objects are searched in a linear scan.
            // With the map, any registered node is found, and a node that is not a geometric
            // object yields null.
            if (GuidMap == null)
            {
                IwTArray<AbsGeometricObject> visibleNodes = GetVisibleGeomObjectsInTree();
                foreach (AbsGeometricObject node in visibleNodes)
                {
                    if (node.UniqueGUID == objectUniqueID)
                    {
                        return node;
                    }
                }
                return null;
            }
            if (GuidMap.ContainsKey(objectUniqueID))
                return GuidMap[objectUniqueID] as AbsGeometricObject;
            return null;
        }
    }
}
