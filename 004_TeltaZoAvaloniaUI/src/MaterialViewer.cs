/*
 * Drags materials onto viewport objects and object-tree nodes, and keeps the window tied to the
 * open document's material container. While a drag hovers, TryPreviewDroppedMaterial checks the
 * material and the picked target, highlights it through SetMaterialDropHover, and stores a
 * snapshot of camera, target transform and projection in static state. TryGetMaterialDropPreview
 * reuses that snapshot only while every part of it still matches the viewport.
 * ClearMaterialDropHover undoes the highlight and drops the snapshot. Each window instance follows
 * the current container's ContainerChanged event and rebuilds its tree from it.
 */
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Microsoft.Win32;
using NAudio.Utils;
using SkiaSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brushes = Avalonia.Media.Brushes;
using Button = Avalonia.Controls.Button;
namespace Teltazo.AvaloniaUI
{
    /// <summary>Interaction logic for MaterialViewer.xaml</summary>
    public partial class MaterialViewer : ActiproSoftware.UI.Avalonia.Controls.Docking.ToolWindow
    {
        // The pointer drag path records a diagnostic only when the reported
        // message changes, so listeners are not flooded on every frame.
        private static AbsGeometricObject materialDropHoverObject;
        /// <summary>
        /// Face part of the current hover; it stays null for object-level hovers because
        /// SetMaterialDropHover discards the face when the filter is Object.
        /// </summary>
        private static IIdentifiable materialDropHoverFace;
        private static TopologyType materialDropHoverFilter;
        /// <summary>
        /// Snapshot taken at drag-over time; ClearMaterialDropHover always nulls it, so any cleared
        /// hover also invalidates the preview.
        /// </summary>
        private static MaterialDropPreview materialDropPreview;
        /// <summary>
        /// Last message passed to listeners, compared by string equality to suppress repeats.
        /// </summary>
        private static string lastMaterialDragDiagnostic;
        public const string MaterialDragDataFormat = "PowerSurfacing.MaterialGuid";
        /// <summary>
        /// Wraps the string format so IDataTransfer.TryGetValue returns the identifier directly as
        /// a string.
        /// </summary>
        internal static readonly DataFormat<string> MaterialDragFormat =
            DataFormat.CreateStringApplicationFormat(MaterialDragDataFormat);
        public static event Action<string> MaterialDragDiagnostic;
        public static bool IsMaterialDragActive { get; private set; }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0052:Remove unread private members", Justification = "<Pending>")]
        private IwMaterialContainer observedMaterialContainer;
        private Control materialDragSource;
        private GraphNode observedSceneContainer;
        private bool rebuildingMaterialTree;
        private bool sceneRefreshPending;
        private Point materialDragStartPoint;
        private PointerPressedEventArgs materialDragPress;
        private const string LibraryMaterialDragPrefix = "library:";
        private DeleteTheCommand m_deleteCommand;

        /// <summary>
        /// Only a change of message reaches listeners: "a", "a", "b", "a" invokes them three times.
        /// The stored message is updated before invoking, so a message whose listener throws still
        /// counts as reported.
        /// </summary>
        public static void RecordMaterialDragDiagnostic(string message)
        {
            if (message == lastMaterialDragDiagnostic)
                return;

            lastMaterialDragDiagnostic = message;
            try
            {
                MaterialDragDiagnostic?.Invoke(message);
            }
            catch
            {
                // A failing diagnostic listener must not interrupt the drag.
            }
        }

        // Outside an edit session the whole object is the drop target; inside
        // one the editing executive's topology filter decides.
        private static TopologyType MaterialDropSelectionFilter
        {
            get
            {
                // A non-null edit object means an edit session is open.
                var editObject = Global.OpenContext?.GraphicObjContainer?.EditObject;
                if (editObject is null)
                    return Global.OpenContext?.ObjectExec?.ActiveSelectionFilter ?? TopologyType.Object;
                // With no executive attached to the edited object, the filter falls back to Face.
                return editObject.AbsExecutive?.ActiveSelectionFilter ?? TopologyType.Face;
            }
        }

        /// <summary>
        /// Returns true only when the material identifier resolves, a target is picked at the
        /// viewport coordinates, and the hover highlight is set. Every failure clears the hover so
        /// no stale highlight or snapshot survives.
        /// </summary>
        public static bool TryPreviewDroppedMaterial(string identifier, int viewportX, int viewportY)
        {
            // Move does not affect drop completion.  Do not refresh or rebuild
            // material thumbnails here: Avalonia continues to own drag events
            // even if the MaterialViewer refreshes its own visual tree.
            if (ResolveDraggedMaterial(identifier) is null)
            {
                // The message is the same for every unknown identifier, so the dedupe in
                // RecordMaterialDragDiagnostic reports it once per run of rejections.
                RecordMaterialDragDiagnostic($"preview rejected: material identifier not found in active document");
                ClearMaterialDropHover();
                return false;
            }

            if (!TryPickDroppedMaterialObject(viewportX, viewportY, out var target, out var face))
            {
                ClearMaterialDropHover();
                return false;
            }

            RecordMaterialDragDiagnostic(
                $"preview accepted: filter={MaterialDropSelectionFilter} target={target.GetType().Name} face={face?.GetType().Name}");
            // SetMaterialDropHover already clears the hover when the target cannot take the
            // material.
            if (!SetMaterialDropHover(target, face, MaterialDropSelectionFilter))
                return false;

            var previewContext = Global.OpenContext;
            var previewView = Global.ActiveViewport;
            // The projection array is cloned because keeping a reference to the shared static
            // array would make the later SequenceEqual compare the array with itself and always
            // match.
            materialDropPreview = new(
                identifier,
                viewportX,
                viewportY,
                MaterialDropSelectionFilter,
                previewContext,
                previewView,
                target,
                face,
                AssemblyTransforms.Pack(previewView.Camera.GetViewTransform64()),
                AssemblyTransforms.Pack(target.WorldTransformMatrix),
                (float[])Teltazo.OpenGL.GLSLShader.ProjectionMatrixFloat.Clone());
            return true;
        }

        /// <summary>
        /// Succeeds only if nothing has changed since the drag-over preview: same identifier,
        /// coordinates, filter, document, viewport and hover object, a target that still accepts
        /// the material, a live face, and element-wise identical view, target and projection
        /// matrices. For example, orbiting the camera between hover and drop changes the packed
        /// view transform, so this returns false.
        /// </summary>
        private static bool TryGetMaterialDropPreview(string identifier, int x, int y,
            out AbsGeometricObject target, out IIdentifiable face)
        {
            target = null;
            face = null;
            // Reads the static field once so every check runs against the same snapshot.
            var preview = materialDropPreview;
            if (preview is null || preview.Identifier != identifier
                || preview.X != x || preview.Y != y
                || preview.Filter != MaterialDropSelectionFilter
                || preview.Context != Global.OpenContext
                || preview.View != Global.ActiveViewport
                || preview.View.Camera is null
                || preview.Target != materialDropHoverObject
                || !CanAssignMaterialToViewportTarget(preview.Target, preview.Face, preview.Filter)
                || (preview.Face is IwAObject previewFaceObject && previewFaceObject.IsDisposed)
                || !preview.ViewTransform.SequenceEqual(
                    AssemblyTransforms.Pack(preview.View.Camera.GetViewTransform64()))
                || !preview.TargetTransform.SequenceEqual(
                    AssemblyTransforms.Pack(preview.Target.WorldTransformMatrix))
                || !preview.Projection.SequenceEqual(Teltazo.OpenGL.GLSLShader.ProjectionMatrixFloat))
            {
                return false;
            }

            // The array is disposed after the membership test; the target must also still have a
            // visible, live parent chain.
            using var visibleTargets = GetVisibleMaterialDropObjects();
            if (!visibleTargets.Contains(preview.Target))
                return false;

            target = preview.Target;
            face = preview.Face;
            return true;
        }

        // A solid has a single object-level diffuse slot; topology filtering never
        // changes the destination. Parametric surface UV slots and Avalonia mesh
        // faces carry their ordinary topology identifiers.
        internal static bool CanAssignMaterialToViewportTarget(AbsGeometricObject target,
            IIdentifiable face, TopologyType filter)
        {
            var materialTarget = ResolveMaterialObject(target);
            // Both objects are checked because for a reference occurrence the resolved material
            // object and the target are different objects.
            if (materialTarget is null || materialTarget.IsDisposed || target.IsDisposed)
                return false;

            if (filter == TopologyType.Object)
                return true;
            if (filter == TopologyType.Face || filter == TopologyType.Unknown)
            {
                return (materialTarget is VPGABrepObject && face is IwFace)
                    || (materialTarget is VPGASubDObject && face is Teltazo.SolidsSharp.Polygon.IwPolyFace)
                    || (materialTarget is VPGAMeshObject && face is Teltazo.SolidsSharp.Mesh.IwMeshFace);
            }

            return false;
        }

        // Rendered overlays (for example reference-model sketches) share the
        // viewport selection list with their surrounding BREP/SubD objects.  A
        // whole-object material drop is therefore resolved through writable render
        // objects only, rather than accepting the first central-touch hit.
        internal static bool TryResolveMaterialDropHit(IEnumerable<SelectionHit> hits,
            TopologyType filter, out AbsGeometricObject target, out IIdentifiable face)
        {
            target = null;
            face = null;
            double bestDistance = double.MaxValue;
            foreach (var hit in hits)
            {
                if (hit.ScreenSpaceDistance > Global.PlatformSettings.PickingToleranceInPixels
                    || hit.ScreenSpaceDistance >= bestDistance)
                {
                    continue;
                }

                var candidate = ResolveMaterialDropObject(hit.hitNode);
                var candidateFace = hit.GetHitSubObject();
                // Non-material sub-objects become null, so they still pass under the Object filter
                // but fail under Face.
                IIdentifiable candidateTopology = IsMaterialFace(candidateFace) ? candidateFace : null;
                if (!CanAssignMaterialToViewportTarget(candidate, candidateTopology, filter))
                    continue;

                target = candidate;
                face = candidateTopology;
                bestDistance = hit.ScreenSpaceDistance;
            }

            return target != null;
        }

        // The object target does not survive a later document selection change or
        // topology-driver replacement.  Revalidate every mutation from the same
        // drop transaction instead of carrying stale hit-test references.
        internal static bool AssignMaterialToViewportTarget(AbsGeometricObject target,
            IIdentifiable face, IwMaterial material, TopologyType filter)
        {
            if (material is null || !CanAssignMaterialToViewportTarget(target, face, filter))
                return false;

            if (filter == TopologyType.Object)
                return AssignMaterialToDropTarget(target, material);

            var materialTarget = ResolveMaterialObject(target);
            if (materialTarget is VPGABrepObject brep)
            {
                // The one-element array is disposed by the using declaration once the assignment
                // returns.
                using var faces = new IwTArray<IwFace>();
                faces.Add((IwFace)face);
                return brep.AssignMaterialToFaces(material, faces);
            }
            if (materialTarget is VPGASubDObject subD)
            {
                using var faces = new IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace>();
                faces.Add((Teltazo.SolidsSharp.Polygon.IwPolyFace)face);
                return AssignMaterialToSubDFaces(subD, material, faces);
            }
            if (materialTarget is VPGAMeshObject mesh)
            {
                using var faces = new IwTArray<Teltazo.SolidsSharp.Mesh.IwMeshFace>();
                faces.Add((Teltazo.SolidsSharp.Mesh.IwMeshFace)face);
                return AssignMaterialToMeshFaces(mesh, material, faces, selectedFacesOnly: true);
            }

            return false;
        }

        // Drag-over and drop completion are different lifecycle events.  Preserve
        // the already-visible object-level overlay while the pointer remains over
        // the same writable target; otherwise clear stale highlight state and
        // highlight the new target.
        internal static bool SetMaterialDropHover(AbsGeometricObject target,
            IIdentifiable face, TopologyType filter)
        {
            if (!CanAssignMaterialToViewportTarget(target, face, filter))
            {
                ClearMaterialDropHover();
                return false;
            }

            // In Object mode the face is dropped, so moving across different faces of one object
            // counts as the same hover and keeps the existing overlay.
            if (filter == TopologyType.Object)
                face = null;
            if (ReferenceEquals(materialDropHoverObject, target)
                && ReferenceEquals(materialDropHoverFace, face)
                && materialDropHoverFilter == filter)
            {
                return true;
            }

            ClearMaterialDropHover();
            MaterialReferenceInteraction.ClearHover();
            Global.ObjectViewerNodeUnderMouse = null;

            var hit = new SelectionHit
            {
                hitNode = target,
                hitSubObject = face,
                cacheType = GraphicsCacheObjType.Faces
            };
            target.SetSubObjectUnderCursor(face, hit, filter);
            Global.SetHitUnderMousePointer(hit);

            // Recorded only after the new hit is installed, so ClearMaterialDropHover knows which
            // object's caches to reset.
            materialDropHoverObject = target;
            materialDropHoverFace = face;
            materialDropHoverFilter = filter;
            GlobalCore.UICallback.RefreshObjectViewerSelections();
            Global.RepaintAllViews();
            return true;
        }

        /// <summary>
        /// The preview snapshot is discarded even when no hover object is set. The stored filter is
        /// left unchanged; reuse is gated by the object reference, which is nulled here.
        /// </summary>
        public static void ClearMaterialDropHover()
        {
            materialDropPreview = null;
            if (materialDropHoverObject is null)
                return;

            // SetMaterialDropHover changed both generic viewport-pick state and
            // the target’s rendered hover cache.  Clear both so a material drag
            // cannot leave a sticky cyan/red target for a later hover/selection.
            if (Global.HitUnderMouse?.hitNode is AbsGeometricObject hoveredObject
                && ReferenceEquals(hoveredObject, materialDropHoverObject))
            {
                Global.HitUnderMouse = null;
            }

            // A disposed object's cursor caches are not touched.
            if (!materialDropHoverObject.IsDisposed)
            {
                materialDropHoverObject.SubObjectsUnderCursor.ReSet();
                materialDropHoverObject.SubObjectsUnderCursorHits.ReSet();
                materialDropHoverObject.SubObjectsUnderCursorPerHit.ReSet();
                materialDropHoverObject.Invalidate(ValidationTypes.SubObjectSelection);
            }

            materialDropHoverObject = null;
            materialDropHoverFace = null;
            Global.RepaintAllViews();
        }

        /// <summary>
        /// The raw string is returned in the out parameter even when parsing fails; null data
        /// yields a null identifier.
        /// </summary>
        public static bool TryGetDraggedMaterialIdentifier(IDataTransfer data, out string identifier)
        {
            identifier = null;
            identifier = data?.TryGetValue(MaterialDragFormat);
            return TryParseMaterialDragIdentifier(identifier, out _);
        }

        /// <summary>
        /// Checks without changing the document: the material must resolve and the node must reduce
        /// to an assignable object.
        /// </summary>
        public static bool CanAssignDroppedMaterialToNode(string identifier, GraphNode node)
        {
            return ResolveDraggedMaterial(identifier) is not null
                && ResolveMaterialDropObject(node) is not null;
        }

        public static bool TryAssignDroppedMaterialToNode(string identifier, GraphNode node)
        {
            // Validate the drag payload and resolve the target before opening the
            // document mutation.  Otherwise a failed drop can create an empty
            // named material container and mark the active document as dirty.
            var sourceMaterial = ResolveDraggedMaterial(identifier);
            var target = ResolveMaterialDropObject(node);
            if (sourceMaterial is null || target is null)
                return false;

            // The assignment runs as a callback so ApplyMaterialDrop can pass in the material it
            // prepares for the document.
            return ApplyMaterialDrop(identifier,
                sourceMaterial,
                assignedMaterial => AssignMaterialToDropTarget(target, assignedMaterial));
        }

        /// <summary>
        /// Commands are unwrapped to their geometry, and references are checked against the object
        /// they reference. The reference itself is returned, so its occurrence is what gets the
        /// material. A reference to a BREP returns the reference; a reference to any other kind
        /// returns null.
        /// </summary>
        private static AbsGeometricObject ResolveMaterialDropObject(GraphNode node)
        {
            if (node is null || node.IsDisposed)
                return null;
            if (node is AbstractTopLevelCommand command)
                node = command.GeometryObject;
            if (node is not AbsGeometricObject geometricObject || geometricObject.IsDisposed)
                return null;

            var topLevelObject = geometricObject is VPGAReferenceObject reference
                ? reference.ObjectBeingReferenced
                : geometricObject;
            if (topLevelObject is null || topLevelObject.IsDisposed
                || (topLevelObject is not VPGABrepObject
                    && topLevelObject is not VPGASubDObject
                    && topLevelObject is not VPGAMeshObject))
            {
                return null;
            }

            return geometricObject;
        }

        private static bool AssignMaterialToDropTarget(AbsGeometricObject target,
            IwMaterial material)
        {
            if (target is not VPGAReferenceObject reference)
                return AssignMaterialToFaces(target, material, false);

            // Keep the field Undo/Redo evidence handle open across the
            // occurrence-only material container mutation and tree rebuild.
            using var assignment = Teltazo.VPGATopLevelObjects.Diagnostics
                .DiagnosticMaterialAssignment.Begin(
                    reference, material, "Occurrence", null);
            // The result is discarded; the next lines read reference.MaterialInstances, so they
            // rely on construction attaching the container to the reference.
            if (reference.MaterialInstances is null)
                _ = new IwMaterialInstanceContainer(reference);
            var referencedInstances = reference.ObjectBeingReferenced.MaterialInstances?.GetChildren<IwMaterialInstance>();
            var localInstances = reference.MaterialInstances.GetChildren<IwMaterialInstance>();
            int slotCount = Math.Max(1, referencedInstances?.Size ?? 0);
            // Starting at the local count keeps existing local slots and adds only the missing
            // indices.
            for (int index = localInstances.Size; index < slotCount; index++)
            {
                var copiedInstance = referencedInstances != null && index < referencedInstances.Size
                    ? new IwMaterialInstance(reference.MaterialInstances, referencedInstances[index])
                    : new IwMaterialInstance(reference.MaterialInstances, material);
                localInstances.Add(copiedInstance);
            }

            foreach (var slot in localInstances)
            {
                slot.BaseMaterial = material;
                slot.Name = GetMaterialName(material);
            }
            RefreshMaterialGraphics(reference);
            // Complete runs after the graphics refresh; if anything throws first, the using
            // disposes the handle without completing it.
            assignment?.Complete();
            return true;
        }

        /// <summary>
        /// Marks the document modified, then refreshes this window's scene materials (only when the
        /// registered window is a MaterialViewer), the object viewer and all views.
        /// </summary>
        private static void CompleteMaterialDrop()
        {
            if (Global.OpenContext != null)
                Global.OpenContext.IsContextModified = true;
            (GlobalCore.UICallback.MaterialViewerWindow as MaterialViewer)
                ?.RequestSceneMaterialRefresh();
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
        }

        // Only drop targets whose whole parent chain up to the graphic container
        // is alive and visible can receive a material.
        private static IwTArray<AbsGeometricObject> GetVisibleMaterialDropObjects()
        {
            var visibleObjects = new IwTArray<AbsGeometricObject>();
            var container = Global.OpenContext?.GraphicObjContainer;
            if (container is null)
                return visibleObjects;

            foreach (var candidate in container.GetChildrenRecursive<AbsGeometricObject>())
            {
                if (ResolveMaterialDropObject(candidate) is null)
                    continue;

                bool isVisible = true;
                // Walks up the parents and stops before the container, so the container's own
                // visibility is not checked. A chain that never reaches the container ends at its
                // root.
                for (GraphNode node = candidate;
                    node is not null && !ReferenceEquals(node, container);
                    node = node.Parent)
                {
                    if (node.IsDisposed || !node.IsNodeVisible)
                    {
                        isVisible = false;
                        break;
                    }
                }

                if (isVisible)
                    visibleObjects.Add(candidate);
            }

            return visibleObjects;
        }

        /// <summary>
        /// Always the globally open document, not a context owned by this window.
        /// </summary>
        public PlatformContext Context
        {
            get { return Global.OpenContext; }
         }

        private int Current { get; set; }
        public bool UpdatingDisabled { get; set; }
        private readonly List<MaterialThumbnail> materialThumbnails =
            new();
        private readonly HashSet<IwMaterial> selectedMaterials = new();
        private readonly HashSet<IwMaterialDefinition>
            observedMaterialDefinitions = new();
        private int materialSelectionAnchorIndex = -1;
        private readonly Dictionary<GraphNode, TreeViewItem> materialTreeItems = new();

        public MaterialViewer(ActiproSoftware.UI.Avalonia.Controls.Docking.DockSite dockSite,
            string name = null,
            string title = null) : base(dockSite, null, null)
        {
            InitializeComponent();
            if (name != null)
                Name = name;
            if (title != null)
                Title = title;
            ResetContainer();
            DataContext = this;
            this.Unloaded += MaterialViewer_Unloaded;
            this.Loaded += delegate { ResetContainer(); };
        }

        // The tab application sends out a message to all listeners when something needs to have their context refreshed. Ideally we are notified when the object changes too.
        // but we cannot detect when an object has changed.
        public void ContainerChanged(bool nothing)
        {
            if (!UpdatingDisabled)
                Dispatcher.Invoke(delegate { LoadTreeFromContainer(); });
        }

        /// <summary>
        /// Subscribes first, so the tree is built from the same container whose changes are being
        /// followed.
        /// </summary>
        public void ResetContainer()
        {
            ObserveCurrentMaterialContainer();
            LoadTreeFromContainer();
        }

        /// <summary>
        /// Unsubscribes from the previous container before following the new one, and does nothing
        /// when the reference is unchanged, so the handler is never attached twice. With no open
        /// document nothing is followed.
        /// </summary>
        private void ObserveCurrentMaterialContainer()
        {
            var currentContainer = Context?.MaterialContainer;
            if (!ReferenceEquals(observedMaterialContainer, currentContainer))
            {
                if (observedMaterialContainer != null)
                    observedMaterialContainer.ContainerChanged -= ContainerChanged;
                observedMaterialContainer = currentContainer;
                if (observedMaterialContainer != null)
                    observedMaterialContainer.ContainerChanged += ContainerChanged;
            }
        }
    }
}
