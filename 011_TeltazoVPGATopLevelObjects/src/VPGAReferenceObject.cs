/*
 * Displays another geometric object by reference. The referenced object is the first
 * AbsGeometricObject among this node's inputs, and this node copies its placement, colours and
 * material instances once at construction. Render and GetCachesToPick first run
 * UpdateMeshesInternal, which wraps the referenced object's static SubD mesh caches in new caches
 * and copies its graphics-cache primitive lists. Ray, box and pseudo-box queries are forwarded to
 * the referenced object between a pair of SwapTransforms calls in try/finally, so the second call
 * runs even if the query throws. Mesh attributes are reapplied only while graphics are invalid and
 * dynamic viewing is off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Mesh;

using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using Teltazo.OpenGL;
using SkiaSharp;
using static Teltazo.VPGATopLevelObjects.ConvertColors;
using Avalonia.Media;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Reference to another geometric object.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.vpgareferenceobject", 1)]
    public class VPGAReferenceObject : AbsGeometricObject
    {
        /// <summary>
        /// Scans Inputs in order and returns the first item that is an AbsGeometricObject. It
        /// returns null when Inputs is null or holds no such item. The two-argument constructor
        /// adds the object as an input, which is how it is found here.
        /// </summary>
        public AbsGeometricObject ObjectBeingReferenced
        {
            get
            {
                if (Inputs != null)
                {
                    foreach (var geo in Inputs)
                    {
                        if (geo is AbsGeometricObject)
                            return geo as AbsGeometricObject;
                    }
                }

                return null;
            }
        }

        public override string GetTypeName()
        {
            return "Reference";
        }

        public override string GetObjectStatusString()
        {
            //this routine will automatically return the default status string if the mouse is over a brep
            //but not in brep edit mode, or object selection mode
            if (Global.OpenContext is null || Global.OpenContext.ObjectExec?.ActiveSelectionFilter != SolidsSharp.Core.TopologyType.AllSubObjects)
            {
                // The executive's selection is reported only if it is an AbstractBrepSelection
                // with at least one item. An empty selection, or one of another type, falls
                // through to the bounding-box string.
                var selection = AbsExecutive?.CurrentSelection as AbstractBrepSelection;
                if (selection is not null && selection.GetSelectionCount() > 0)
                    return BrepExecutive.GetSelectionStatusString(selection, PointInWorldSpace);
            }

            return GetBoundingBoxStatusString();
        }

        /// <summary>
        /// Delegates to the referenced object and returns null when there is none.
        /// </summary>
        public override SolidsSharp.Core.IwTArray<int> GetUniqueIDToMaterialIndexMap(int numMaterials)
        {
            return ObjectBeingReferenced?.GetUniqueIDToMaterialIndexMap(numMaterials);
        }

        /// <summary>
        /// Always asserts failure and leaves the geometry unchanged.
        /// </summary>
        public override void TransformGeometry(IwAxis2Placement placement)
        {
            IwAssert.Fails();
        }

        /// <summary>
        /// Creates a reference with no input, so ObjectBeingReferenced stays null until an input is
        /// added; Pick, IsInsideOf and UpdateMeshesInternal check for that.
        /// </summary>
        public VPGAReferenceObject(GraphNode parent)
            : base(parent)
        {
        }

        /// <summary>
        /// The referenced object must be non-null, because its bounding box, placement, scale,
        /// colours and materials are read directly.
        /// </summary>
        public VPGAReferenceObject(GraphNode parent, AbsGeometricObject objectBeingReferenced)
            : base(parent)
        {
            AddInput(objectBeingReferenced);

            new RefExecutive(this); //add an executive that gives the ability to edit the object with a gizmo

            // These values are copied once here, and nothing in this class refreshes them later
            // from the referenced object.
            LocalBoundingBox = objectBeingReferenced.LocalBoundingBox;

            NodePivotPlacement = objectBeingReferenced.NodePivotPlacement;
            NodePlacement = objectBeingReferenced.NodePlacement;
            NodeScale = objectBeingReferenced.NodeScale;


            ObjectColor = objectBeingReferenced.ObjectColor;
            ObjectColorBackFaces = objectBeingReferenced.ObjectColorBackFaces;

            EdgeColor = objectBeingReferenced.EdgeColor;

            VertexColor = objectBeingReferenced.VertexColor;
            HideVertices = objectBeingReferenced.HideVertices;

            CopyMaterialInstancesFrom(objectBeingReferenced);
        }
        /// <summary>
        /// First shares the DisplayMaterials value. If the source has at least one child, it then
        /// creates a new container under this node and one new IwMaterialInstance per source
        /// instance, skipping children of other types. With a missing or empty source container
        /// nothing is created.
        /// </summary>
        void CopyMaterialInstancesFrom(AbsGeometricObject objectBeingReferenced)
        {
            DisplayMaterials = objectBeingReferenced.DisplayMaterials;

            IwMaterialInstanceContainer sourceContainer = objectBeingReferenced.MaterialInstances;
            if (sourceContainer == null || sourceContainer.Children == null || sourceContainer.Children.Size == 0)
                return;

            IwMaterialInstanceContainer instances = new IwMaterialInstanceContainer(this);

            foreach (GraphNode node in sourceContainer.Children)
                if (node is IwMaterialInstance instance)
                    new IwMaterialInstance(instances, instance);
        }

        /// <summary>
        /// Left empty because mesh caches are rebuilt in UpdateMeshesInternal, which Render and
        /// GetCachesToPick call.
        /// </summary>
        public override void UpdateMeshes()
        {
        }

        /// <summary>
        /// The copy is created in the open context's object container and points at the same
        /// referenced object rather than duplicating it. After the attribute copy, it is renamed
        /// after the referenced object. It requires a referenced object, since its members are
        /// read.
        /// </summary>
        public override AbsGeometricObject Copy()
        {
            var obj = new VPGAReferenceObject(Global.OpenContext.GraphicObjContainer, ObjectBeingReferenced);
            CopyAttributesTo(obj);
            obj.Name = ObjectBeingReferenced.Name;
            return obj;
        }

        public void UpdateMeshesInternal()
        {
            // If any graphics validation is outstanding, the mesh graphics flag is invalidated as
            // well.
            if (!IsValid(ValidationTypes.AllGraphics))
                Invalidate(ValidationTypes.None | ValidationTypes.MeshGraphics);

            if (ObjectBeingReferenced == null)
                return;

            // Only the referenced object's static SubD collection is mirrored, and its absence
            // asserts.
            MeshCollection meshCollection = ObjectBeingReferenced.GetMeshCollection(MeshTypes.StaticSubDMesh);

            if (meshCollection == null)
            {
                IwAssert.Fails();
                return;
            }

            var shadedMesh = meshCollection.ShadedMeshGCM;
            var edges = meshCollection.ScreenMeshEdgeGCM;
            var points = meshCollection.ScreenMeshPointGCM;
            var auxEdges = meshCollection.AuxScreenMeshEdgeGCM;
            var auxShadedMesh = meshCollection.AuxShadedMeshGCM;

            // A missing shaded mesh is accepted only for a brep object whose brep exists and has
            // no faces; any other case asserts.
            if (shadedMesh is null)
            {
                var brepObject = ObjectBeingReferenced as VPGABrepObject;
                if (brepObject is null || brepObject.Brep is null || brepObject.Brep.HasFaces)
                    IwAssert.Fails();
            }

            // Returns early when this node's shaded cache already wraps the same VBMesh as the
            // source, so caches are rebuilt only after the source mesh changes. In that case the
            // primitive-list copy and the final Invalidate are skipped too.
            var alreadyHaveShadedMesh = GetMeshCollection(MeshTypes.StaticSubDMesh);
            if (alreadyHaveShadedMesh != null)
            {
                var shadedMeshGCM = alreadyHaveShadedMesh.ShadedMeshGCM;
                if (shadedMeshGCM != null && shadedMesh != null)
                {
                    var alreadyDisplayingStaticMesh = shadedMeshGCM.Mesh.VBMesh == shadedMesh.Mesh.VBMesh;
                    if (alreadyDisplayingStaticMesh)
                        return;
                }
            }



            {
                // Each non-null source cache is wrapped in a new one. Shaded meshes take this
                // node's ObjectColor and visibility; edges and points keep the source's base
                // colour and cache type. Missing sources stay null in the assigned collection.
                ShadedGraphicsCacheMesh newStaticMesh = null;
                if (shadedMesh != null)
                {
                    newStaticMesh = new ShadedGraphicsCacheMesh(shadedMesh, ObjectColor, IsNodeVisible);
                }

                ScreenSpaceEdgeGCM newEdges = null;
                if (edges != null)
                {
                    newEdges = new ScreenSpaceEdgeGCM(edges, edges.BaseColor, edges.CacheType, IsNodeVisible);
                }

                ScreenSpacePointGCM newPoints = null;
                if (points != null)
                {
                    newPoints = new ScreenSpacePointGCM(points, points.BaseColor, points.CacheType);
                }

                ShadedGraphicsCacheMesh newAuxShadedMesh = null;
                if (auxShadedMesh != null)
                {
                    newAuxShadedMesh = new ShadedGraphicsCacheMesh(auxShadedMesh, ObjectColor, IsNodeVisible);
                }

                ScreenSpaceEdgeGCM newAuxEdges = null;
                if (auxEdges != null)
                {
                    newAuxEdges = new ScreenSpaceEdgeGCM(auxEdges, auxEdges.BaseColor, auxEdges.CacheType, IsNodeVisible);
                }

                AssignMeshCollection(MeshTypes.StaticSubDMesh, newStaticMesh, newEdges, newPoints, newAuxEdges, newAuxShadedMesh);
            }

            // Primitive lists are replaced wholesale: they are cleared, then each non-null list
            // from the referenced object's graphics cache is copied in.
            GraphicCache.ClearPrimitives(true);

            for (int i = 0; i < ObjectBeingReferenced.GraphicCache.GetNumberPrimitiveLists(); i++)
            {
                var primitiveList = ObjectBeingReferenced.GraphicCache.GetPrimitiveList(i);

                if (primitiveList != null)
                {
                    primitiveList.Copy(out GraphicsCachePrimitiveList newPrimitiveList);
                    GraphicCache.AddPrimitiveList(newPrimitiveList);

                }
            }

            // Invalidating all graphics lets SetAllMeshesAttributes, which returns early while
            // graphics are valid, reapply colours and selection state to the new caches.
            Invalidate(ValidationTypes.AllGraphics);
        }

        public override void Render(Viewport viewport)
        {
            //we need the zbuffer enabled. Otherwise the ref geometry might be rendered before the graphics cache has a chance to generate.
            ZBufferEnabled = true;
            DepthMode = DepthMode.SomeDepthOffset;

            // Caches are rebuilt before attributes are applied, and both happen before the base
            // render, so the drawn caches reflect the current source mesh.
            UpdateMeshesInternal();
            SetAllMeshesAttributes();
            base.Render(viewport);
        }

        public override bool RayFire(IwVector3d rayPoint, IwVector3d rayVector, out SelectionHit rayHit)
        {
            try
            {
                // The referenced object's own ray test runs with transforms swapped. The finally
                // block swaps back on both return and exception, and rayHit is whatever the
                // referenced object produced.
                SwapTransforms(ObjectBeingReferenced);
                return ObjectBeingReferenced.RayFire(rayPoint, rayVector, out rayHit);
            }
            finally
            {
                SwapTransforms(ObjectBeingReferenced);
            }
        }

        public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
        {
            MeshCollection meshCollection = GetMeshCollection(meshType);
            if (meshCollection == null)
                return;

            ScreenSpaceEdgeGCM edgeGCM = meshCollection.ScreenMeshEdgeGCM;
            if (edgeGCM == null)
                return;

            // The object counts as selected only in AllSubObjects mode, when it is selected and is
            // not the object being edited.
            var selected = false;
            // Object & subobject selection
            if (Global.OpenContext.ObjectExec.ActiveSelectionFilter == SolidsSharp.Core.TopologyType.AllSubObjects && Global.OpenContext.ObjectExec.IsObjectSelected(this) && this != Global.OpenContext.GraphicObjContainer.EditObject)
                selected = true;

            // Hover is flagged only for an unselected object under the mouse. This is detected
            // through the object viewer, or through the viewport in AllSubObjects mode.
            var objectUnderCursor = false;
            if (Global.IsObjectViewerNodeOrAncestorUnderMouse(this) ||
                (Global.OpenContext.ObjectExec.ActiveSelectionFilter == SolidsSharp.Core.TopologyType.AllSubObjects &&
                Global.IsObjectOrAncestorUnderMouse(this))
            )
            {
                if (Global.OpenContext.ObjectExec.IsObjectSelected(this) == false)
                    objectUnderCursor = true;
            }

            EdgeSelection selectionEdges = AbsExecutive?.CurrentSelection as EdgeSelection;
            // Selected edge ids are passed only when this object is selected and the current
            // selection is an EdgeSelection; otherwise the set is null.
            HashSet<int> edgeIdsNodeSelection = Global.OpenContext.ObjectExec.IsObjectSelected(this) && selectionEdges != null ? new HashSet<int>(selectionEdges.GetSelectedIds()) : null;
            var edgesUnderCursor = GetSubObjectIdsUnderCursor<IwEdge>();

            bool brepInEditMode = (Global.OpenContext.GraphicObjContainer.EditObject == this);

            // Edges take the object colour when faces are hidden and black otherwise. For example,
            // with HideFaces false the edge base colour is black.
            if (HideFaces)
                edgeGCM.BaseColor = ObjectColor;
            else
                edgeGCM.BaseColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Black);

            // When the referenced object is not a VPGABrepObject, no brep is passed.
            var brepObject = ObjectBeingReferenced as VPGABrepObject;
            // A null brep is passed when the referenced object is not a VPGABrepObject.
            edgeGCM.SetAttributes(brepObject?.Brep, edgeIdsNodeSelection, edgesUnderCursor, selected, objectUnderCursor, brepInEditMode, !HideSpecialColors);
        }

        public override void SetScreenSpaceVertexMeshAttributes(MeshTypes meshType)
        {
            MeshCollection meshCollection = GetMeshCollection(meshType);
            if (meshCollection == null)
                return;

            var pointGCM = meshCollection.ScreenMeshPointGCM;
            if (pointGCM == null)
                return;

            // Unlike the edge and shaded paths, no hover or edit-mode state is computed here; two
            // literal false values are passed in those positions.
            var vertexUnderCursor = GetSubObjectIdsUnderCursor<IwVertex>();

            var selectionVertices = AbsExecutive?.CurrentSelection as VertexSelection;
            var vertexIdsNodeSelection = Global.OpenContext.ObjectExec.IsObjectSelected(this) && selectionVertices != null ? new HashSet<int>(selectionVertices.GetSelectedIds()) : null;

            var selected = false;
            // Object & subobject selection
            if (Global.OpenContext.ObjectExec.ActiveSelectionFilter == SolidsSharp.Core.TopologyType.AllSubObjects && Global.OpenContext.ObjectExec.IsObjectSelected(this) && this != Global.OpenContext.GraphicObjContainer.EditObject)
                selected = true;

            var brepObject = ObjectBeingReferenced as VPGABrepObject;
            pointGCM.SetAttributes(brepObject?.Brep, vertexIdsNodeSelection, vertexUnderCursor, false, false, selected, !HideSpecialColors);
        }

        public virtual void SetShadedMeshAttributes(MeshTypes meshType)
        {
            MeshCollection meshCollection = GetMeshCollection(meshType);
            if (meshCollection == null)
                return;

            if (meshCollection.ShadedMeshGCM == null)
                return;

            var selected = false;
            // Object & subobject selection
            if (Global.OpenContext.ObjectExec.ActiveSelectionFilter == SolidsSharp.Core.TopologyType.AllSubObjects && Global.OpenContext.ObjectExec.IsObjectSelected(this) && this != Global.OpenContext.GraphicObjContainer.EditObject)
                selected = true;

            var objectUnderCursor = false;
            if (Global.IsObjectViewerNodeOrAncestorUnderMouse(this) ||
                (Global.OpenContext.ObjectExec.ActiveSelectionFilter == SolidsSharp.Core.TopologyType.AllSubObjects &&
                Global.IsObjectOrAncestorUnderMouse(this))
            )
            {
                if (Global.OpenContext.ObjectExec.IsObjectSelected(this) == false)
                    objectUnderCursor = true;
            }

            bool brepInEditMode = (Global.OpenContext.GraphicObjContainer.EditObject == this);

            //this has to go after object and subobject selection, the speculative selection doesn't work for UI design.
            if (!selected)
                meshCollection.ShadedMeshGCM.BaseColor = ObjectColor;

            // Material instances come from this node's own container, which holds the copies made
            // at construction, not from the referenced object.
            IwTArray<IwMaterialInstance> materialInstances = null;
            if (MaterialInstances != null)
                materialInstances = MaterialInstances.GetChildren<IwMaterialInstance>();

            IwTArray<int> includedNonShadedFaceIndexes = null;
            // Collects the ids of brep, mesh or poly faces under the cursor. If any are found,
            // whole-object hover is switched off below so only those faces are marked.
            foreach (var subObj in (GetSubObjectsUnderCursor<IwAObject>() ?? new HashSet<IwAObject>()).OfType<IIdentifiable>())
                if (subObj is IwFace || subObj is IwMeshFace || subObj is IwPolyFace)
                {
                    includedNonShadedFaceIndexes ??= new IwTArray<int>();
                    includedNonShadedFaceIndexes.Add(subObj.UniqueId);
                }

            if (includedNonShadedFaceIndexes?.Size > 0)
                objectUnderCursor = false;

            // Face selection is passed only when this object is selected and the executive's
            // selection is a FaceSelection.
            FaceSelection faces = Global.OpenContext.ObjectExec.IsObjectSelected(this) ? AbsExecutive?.CurrentSelection as FaceSelection : null;
            meshCollection.ShadedMeshGCM.SetAttributes(this, (ObjectBeingReferenced as VPGABrepObject)?.Brep, materialInstances, faces, selected, includedNonShadedFaceIndexes, objectUnderCursor, false, brepInEditMode);
        }

        public override void SetAllMeshesAttributes(bool staticMeshModified = true)
        {
            // Skipped during dynamic viewing and while graphics are already valid. Validate at the
            // end makes later calls return early until something invalidates again.
            if (Global.DynamicViewingModeActive)
                return;

            if (IsValid(ValidationTypes.AllGraphics))
                return;

            SetScreenSpaceEdgeMeshAttributes(MeshTypes.StaticSubDMesh);
            SetScreenSpaceVertexMeshAttributes(MeshTypes.StaticSubDMesh);
            SetShadedMeshAttributes(MeshTypes.StaticSubDMesh);

            // Each setter returns quietly when its collection or cache is missing.
            // UpdateMeshesInternal assigns only the static collection.
            SetScreenSpaceEdgeMeshAttributes(MeshTypes.DynamicSubDMesh);
            SetScreenSpaceVertexMeshAttributes(MeshTypes.DynamicSubDMesh);
            SetShadedMeshAttributes(MeshTypes.DynamicSubDMesh);

            Validate(ValidationTypes.AllGraphics);
        }

        public override bool Pick(TopologyType subObjType, int x, int y)
        {
            // Every Pick overload refuses when there is no referenced object or this node is
            // hidden, unselectable or animation-hidden. Otherwise it defers to the base picker.
            if (ObjectBeingReferenced == null || !IsNodeVisible || !IsNodeSelectable || !IsAnimationVisible)
                return false;

            return base.Pick(subObjType, x, y);
        }

        public override bool IsInsideOf(IwPseudoBox box, bool fullyInside)
        {
            // Returns false with no referenced object; otherwise it forwards the box test under
            // swapped transforms.
            if (ObjectBeingReferenced == null)
                return false;
            try
            {
                SwapTransforms(ObjectBeingReferenced);
                return ObjectBeingReferenced.IsInsideOf(box, fullyInside);
            }
            finally
            {
                SwapTransforms(ObjectBeingReferenced);
            }

        }
        public override bool Pick(IwSubObjectFilterType subObjFilter, int x, int y)
        {
            if (ObjectBeingReferenced == null || !IsNodeVisible || !IsNodeSelectable || !IsAnimationVisible)
                return false;

            return base.Pick(subObjFilter, x, y);
        }

        public override bool GetCachesToPick(out ScreenSpaceEdgeGCM staticEdgeGCM, out ScreenSpacePointGCM staticPointGCM, out ShadedGraphicsCacheMesh staticGcmToPick, out ScreenSpaceEdgeGCM dynamicEdgeGCM, out ScreenSpacePointGCM dynamicPointGCM, out ShadedGraphicsCacheMesh dynamicGcmToPick)
        {
            // Refreshes caches first. It then exposes only the static collection's caches, each
            // null if that collection is absent; the dynamic outputs are always null and the
            // method returns false.
            UpdateMeshesInternal();
            var staticCollection = GetMeshCollection(MeshTypes.StaticSubDMesh);
            staticEdgeGCM = staticCollection?.ScreenMeshEdgeGCM;
            staticPointGCM = staticCollection?.ScreenMeshPointGCM;
            staticGcmToPick = staticCollection?.ShadedMeshGCM;

            dynamicEdgeGCM = null;
            dynamicPointGCM = null;
            dynamicGcmToPick = null;
            return false;
        }

        public override bool Pick(int screenX, int screenY, IwSubObjectFilterType pickingFilter)
        {
            if (ObjectBeingReferenced == null || !IsNodeVisible || !IsNodeSelectable || !IsAnimationVisible)
                return false;

            return base.Pick(screenX, screenY, pickingFilter);
        }

        public override bool Pick(int screenX, int screenY, AbsGeometricObject objectToHilight = null)
        {
            if (ObjectBeingReferenced == null || !IsNodeVisible || !IsNodeSelectable || !IsAnimationVisible)
                return false;

            // The objectToHilight argument is ignored, and this node itself is passed to the base
            // instead.
            return base.Pick(screenX, screenY, this);
        }

        public override IwPseudoBox CreateWorldSpacePseudoBox(int x, int y, int x2, int y2)
        {
            try
            {
                // Builds the pseudo-box through the referenced object with its transforms swapped
                // for the duration of the call.
                SwapTransforms(ObjectBeingReferenced);
                return ObjectBeingReferenced.CreateWorldSpacePseudoBox(x, y, x2, y2);
            }
            finally
            {
                SwapTransforms(ObjectBeingReferenced);
            }
        }

        public override void Edit(EditOptionsFlags options = 0)
        {
            // Turns this node's selection off, then opens the referenced object for editing. The
            // options argument is not forwarded, so the referenced object's default options apply.
            SelectionOff(); 
            ObjectBeingReferenced.Edit();
        }

        public override string ToString()
        {
            var result = "Ref Obj";

            // Labels the object Ref Brep or Ref SubD only on an exact type match; subclasses and
            // other types stay Ref Obj. A brep reference therefore prints as "Ref Brep: " followed
            // by the GUID and the name.
            if (ObjectBeingReferenced != null)
            {
                if (ObjectBeingReferenced.GetType() == typeof(VPGABrepObject))
                    result = "Ref Brep";
                else if (ObjectBeingReferenced.GetType() == typeof(VPGASubDObject))
                    result = "Ref SubD";
            }

            return $"{result}: {UniqueGUID.ToString()} {Name}";
        }
    }
}
