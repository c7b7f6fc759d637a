/*
 * Shows another geometry node as a separate scene object with its own placement, scale and color
 * while reusing that node's meshes and pick logic. The referenced node is the first
 * AbstractGeomObject among the inputs, added in the constructor. Render rebuilds this node's mesh
 * caches from the referenced node's caches when they change, then recomputes selection and
 * highlight attributes, then draws. Picking, ray and box queries are forwarded to the referenced
 * node between paired SwapTransforms calls. Editing opens the referenced node's own edit.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Process;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using System;
using System.Collections.Generic;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    public class VPGARefObject : AbstractGeomObject
    {
        /// <summary>
        /// Scans Inputs in order and returns the first AbstractGeomObject, or null when Inputs is
        /// null or holds none. The delegating methods below require it to be non-null.
        /// </summary>
        public AbstractGeomObject ObjectBeingReferenced
        {
            get
            {
                if (Inputs != null)
                {
                    foreach (Node n in Inputs)
                    {
                        if (n is AbstractGeomObject)
                            return n as AbstractGeomObject;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// A reference holds no geometry of its own to transform, so the call is reported through
        /// IwAssert.Fails.
        /// </summary>
        public override void TransformGeometry(IwAxis2Placement placement)
        {
            IwAssert.Fails();
        }
        /// <summary>
        /// The referenced object is added as an input first, because ObjectBeingReferenced reads it
        /// from there. Bounding box, pivot, placement, scale and color are copied once as starting
        /// values; later changes on either side are not copied here.
        /// </summary>
        public VPGARefObject(Node parent, GraphicObject objectBeingReferenced)
            : base(parent)
        {
            AddInput(objectBeingReferenced);
            AbsExecutive = new RefExecutive(this);

            LocalBoundingBox = objectBeingReferenced.LocalBoundingBox;

            NodePivotPlacement = objectBeingReferenced.NodePivotPlacement;
            NodePlacement = objectBeingReferenced.NodePlacement;
            NodeScale = objectBeingReferenced.NodeScale;

            ObjectColor = objectBeingReferenced.ObjectColor;
        }
        /// <summary>
        /// Left empty because mesh building happens in UpdateMeshesInternal, which Render calls.
        /// </summary>
        public override void UpdateMeshes()
        {
            
        }
        /// <summary>
        /// Creates a second reference to the same referenced object in the open context's container
        /// rather than copying that object. It then copies this node's attributes and takes the
        /// referenced object's name.
        /// </summary>
        public override GraphicObject Copy()
        {
            VPGARefObject newRefObject = new VPGARefObject(Global.OpenContext.GraphicObjContainer, ObjectBeingReferenced);
            CopyAttributesTo(newRefObject);
            newRefObject.Name = ObjectBeingReferenced.Name;

            return newRefObject;
        }
        /// <summary>
        /// Mirrors the referenced object's PLAIN mesh caches into this node. If this node's shaded
        /// mesh already shares its owning mesh with the source, it returns at once, skipping both
        /// the primitive copy and the ATTRIB_MESH invalidation. Otherwise each source cache present
        /// is wrapped in a new cache with this node's color and visibility, and absent ones stay
        /// null. All five are assigned together, primitive lists are replaced with copies of the
        /// source's non-null lists, and ATTRIB_MESH is invalidated so the attribute pass reruns.
        /// </summary>
        public void UpdateMeshesInternal()
        {
            // When the output mesh is stale, the edge, point and mesh flags are invalidated along
            // with it.
            if (!IsValid(ValidationTypes.MESH_OUT))
            {
                Invalidate(ValidationTypes.MESH_EDGE | ValidationTypes.MESH_POINT | ValidationTypes.MESH | ValidationTypes.MESH_OUT);
            }
            MeshCollection meshes = ObjectBeingReferenced.GetMeshCollection(MeshTypes.PLAIN);
            if (meshes == null)
                IwAssert.Fails();
            var shadedMesh = meshes.ShadedMeshGCM as OglShadedGraphicsCacheMesh;
            var screenMeshEdgeGCM = meshes.ScreenMeshEdgeGCM as OglScreenSpaceEdgeGCM;
            var screenMeshPointGCM = meshes.ScreenMeshPointGCM as OglScreenSpacePointGCM;
            var auxScreenGCM = meshes.AuxScreenMeshEdgeGCM as OglScreenSpaceEdgeGCM;
            var auxShadedMesh = meshes.AuxShadedMeshGCM as OglShadedGraphicsCacheMesh;

            if (shadedMesh == null)
                IwAssert.Fails();

            MeshCollection meshesTrg = GetMeshCollection(MeshTypes.PLAIN);
            if (meshesTrg != null)
            {
                var shadedMeshTrg = meshesTrg.ShadedMeshGCM as OglShadedGraphicsCacheMesh;
                if (shadedMeshTrg != null && shadedMesh != null)
                {
                    var meshTrg = shadedMeshTrg.Mesh;
                    var meshInner = shadedMesh.Mesh;
                    if (meshTrg.MyMesh.m_owningMesh == meshInner.MyMesh.m_owningMesh)
                        return; //output mesh not changed
                }
            }

            OglShadedGraphicsCacheMesh newShadedGCM = null;
            if (shadedMesh != null)
                newShadedGCM = new OglShadedGraphicsCacheMesh(shadedMesh, ObjectColor, IsVisible);

            OglScreenSpaceEdgeGCM newScreenSpaceEdgeGCM = null;
            if (screenMeshEdgeGCM != null)
                newScreenSpaceEdgeGCM = new OglScreenSpaceEdgeGCM(screenMeshEdgeGCM, screenMeshEdgeGCM.BaseColor, screenMeshEdgeGCM.CacheType, IsVisible);

            OglScreenSpacePointGCM newSceenSpacePointGCM = null;
            if (screenMeshPointGCM != null)
                newSceenSpacePointGCM = new OglScreenSpacePointGCM(screenMeshPointGCM, screenMeshPointGCM.BaseColor, screenMeshPointGCM.CacheType);

            OglShadedGraphicsCacheMesh newAuxShadedGCM = null;
            if (auxShadedMesh != null)
                newAuxShadedGCM = new OglShadedGraphicsCacheMesh(auxShadedMesh, ObjectColor, IsVisible);

            OglScreenSpaceEdgeGCM newAuxScreenSpaceEdgeGCM = null;
            if (auxScreenGCM != null)
                newAuxScreenSpaceEdgeGCM = new OglScreenSpaceEdgeGCM(auxScreenGCM, screenMeshEdgeGCM.BaseColor, screenMeshEdgeGCM.CacheType, IsVisible);

            AssignMeshCollection(MeshTypes.PLAIN, newShadedGCM, newScreenSpaceEdgeGCM, newSceenSpacePointGCM, newAuxScreenSpaceEdgeGCM, newAuxShadedGCM);

            // Primitives are cleared before copying so that lists from an earlier rebuild do not
            // stay alongside the new ones.
            this.GraphicCache.ClearPrimitives(true);
            for (int i = 0; i < this.ObjectBeingReferenced.GraphicCache.GetNumberPrimitiveLists(); i++)
            {
                var priml = this.ObjectBeingReferenced.GraphicCache.GetPrimitiveList(i);
                if (priml != null)
                {
                    AbsGraphicsCachePrimitiveList newPriml;
                    priml.Copy(out newPriml);
                    this.GraphicCache.AddPrimitiveList(newPriml);
                }
            }

            Invalidate(ValidationTypes.ATTRIB_MESH);
        }
        /// <summary>
        /// Meshes are rebuilt before attributes are set on them, and both happen before the base
        /// class draws. DepthMode is set to SomeDepthOffset on every render.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            DepthMode = DepthMode.SomeDepthOffset;
            UpdateMeshesInternal();
            SetAllMeshesAttributes(true);
            base.Render(viewport);
        }
        /// <summary>
        /// The referenced object computes the hit. SwapTransforms runs again in finally, so the
        /// pair is completed whether RayFire returns or throws; the pick methods below follow the
        /// same pattern.
        /// </summary>
        public override bool RayFire(IwVector3d rayPoint, IwVector3d rayVector, out SelectionHit rayHit)
        {
            try
            {
                SwapTransforms(ObjectBeingReferenced);
                return ObjectBeingReferenced.RayFire(rayPoint, rayVector, out rayHit);
            }
            finally
            {
                SwapTransforms(ObjectBeingReferenced);
            }
        }
        /// <summary>
        /// Edge attributes are set from the referenced Brep, so they are only set when the
        /// referenced object is a VPGABrepObject.
        /// </summary>
        public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
        {
            MeshCollection meshCollection = GetMeshCollection(meshType);
            if (meshCollection == null)
                return;

            var pEdgeRepGCM = meshCollection.ScreenMeshEdgeGCM;
            if (pEdgeRepGCM == null)
                return;

            // The selection highlight applies only when this node is not the edit object. The
            // under-mouse flag needs the node to be unselected, so the two flags are never both
            // true.
            bool isSelected = false;
            if (Global.OpenContext.ObjectExec.IsSelected(UniqueId) && this != Global.OpenContext.GraphicObjContainer.EditObject)
                isSelected = true;

            bool isUnderMouse = false;
            if (Global.ObjectUnderMouse == this && !Global.OpenContext.ObjectExec.IsSelected(Global.ObjectUnderMouse.UniqueId))
                isUnderMouse = true;

            HashSet<int> subObjectsSelected = null;

            HashSet<int> subObjectsUnderPoint = GetSubObjectIdsUnderCursor(typeof(IwEdge));
            bool editModeActive = (Global.OpenContext.GraphicObjContainer.EditObject == this);
            // Edges take the object color when faces are hidden, and black otherwise.
            if (this.HideFaces == true)
            {
                pEdgeRepGCM.BaseColor = this.ObjectColor;
            }
            else
            {
                pEdgeRepGCM.BaseColor = (IwColor)System.Windows.Media.Colors.Black;
            }
            VPGABrepObject obj = ObjectBeingReferenced as VPGABrepObject;
            if (obj != null)
                pEdgeRepGCM.SetAttributes(obj.Brep, subObjectsSelected, subObjectsUnderPoint, isSelected, isUnderMouse, editModeActive);
        }
        public override void SetScreenSpaceVertexMeshAttributes(MeshTypes meshType)
        {
            MeshCollection meshCollection = GetMeshCollection(meshType);
            if (meshCollection == null)
                return;

            var vertexRepGCM = meshCollection.ScreenMeshPointGCM;
            if (vertexRepGCM == null)
                return;

            HashSet<int> subObjectsUnderCursor = GetSubObjectIdsUnderCursor(typeof(IwVertex));

            HashSet<int> subObjectsSelected = null;

            bool isSelected = false;
            if (Global.OpenContext.ObjectExec.IsSelected(UniqueId) && this != Global.OpenContext.GraphicObjContainer.EditObject)
                isSelected = true;

            VPGABrepObject obj = ObjectBeingReferenced as VPGABrepObject;
            if (obj != null)
                vertexRepGCM.SetAttributes(obj.Brep, subObjectsSelected, subObjectsUnderCursor, isSelected);
        }
        /// <summary>
        /// Passes this node itself to SetAttributes, so shaded attributes are set whatever type the
        /// referenced object has.
        /// </summary>
        public virtual void SetShadedMeshAttributes(MeshTypes meshType)
        {
            MeshCollection meshCollection = GetMeshCollection(meshType);

            if (meshCollection == null)
                return;

            if (meshCollection.ShadedMeshGCM == null)
                return;

            bool isSelected = false;
            bool isUnderMouse = false;

            if (Global.OpenContext.ObjectExec.IsSelected(UniqueId) && this != Global.OpenContext.GraphicObjContainer.EditObject)
                isSelected = true;

            GetSubObjectsUnderCursor(typeof(IwFace));

            if (Global.ObjectUnderMouse == this && !Global.OpenContext.ObjectExec.IsSelected(Global.ObjectUnderMouse.UniqueId))
                isUnderMouse = true;

            

            // When selected, the base color is left unchanged here rather than reset to
            // ObjectColor.
            if (isSelected == false)
            {
                meshCollection.ShadedMeshGCM.BaseColor = ObjectColor;
            }

            bool inEditMode = false;
            if (Global.OpenContext.GraphicObjContainer.EditObject == this)
                inEditMode = true;

            meshCollection.ShadedMeshGCM.SetAttributes(this, null, null, null, isSelected, null, isUnderMouse, false, inEditMode, null, null);
        }
        // This will update meshes based on set colors, visible and selected attributes if node is invalidated
        public override void SetAllMeshesAttributes(bool staticMeshModified = true)
        {
            // Skipped entirely in viewing mode, and whenever ATTRIB_MESH is still valid;
            // UpdateMeshesInternal invalidates that flag after each rebuild.
            if (Global.ViewingModeActive == true)
                return;

            if (IsValid(ValidationTypes.ATTRIB_MESH))
            {
                return;
            }

            // The edge, vertex and shaded passes run on PLAIN and then AUXILIARY. Marking
            // ATTRIB_MESH valid afterwards makes later renders skip this work until the next
            // invalidation.
            SetScreenSpaceEdgeMeshAttributes(MeshTypes.PLAIN);
            SetScreenSpaceVertexMeshAttributes(MeshTypes.PLAIN);
            SetShadedMeshAttributes(MeshTypes.PLAIN);

            SetScreenSpaceEdgeMeshAttributes(MeshTypes.AUXILIARY);
            SetScreenSpaceVertexMeshAttributes(MeshTypes.AUXILIARY);
            SetShadedMeshAttributes(MeshTypes.AUXILIARY);
            
            Validate(ValidationTypes.ATTRIB_MESH);
        }
        /// <summary>
        /// Delegated like RayFire, with the same SwapTransforms pair around the call.
        /// </summary>
        public override bool Pick(SubObjectType subObjType, int x, int y)
        {
            try
            {
                SwapTransforms(ObjectBeingReferenced);
                return ObjectBeingReferenced.Pick(subObjType, x, y);
            }
            finally
            {
                SwapTransforms(ObjectBeingReferenced);
            }
        }
        //BoxPick
        public override bool IsInsideOf(IwPseudoBox box, bool fullyInside)
        {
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
        //BoxPick 2
        public override bool Pick(IwSubObjectFilterType subObjFilter, int x, int y)
        {
            try
            {
                SwapTransforms(ObjectBeingReferenced);
                return ObjectBeingReferenced.Pick(subObjFilter, x, y);
            }
            finally
            {
                SwapTransforms(ObjectBeingReferenced);
            }
        }

        // This function is used to as notification that the object under the mouse is nothing (invalid)
        // Only used by the select command to make sure that invalidated for highlighting
        public override bool Pick(int screenX, int screenY, IwSubObjectFilterType pickingFilter)
        {
            try
            {
                SwapTransforms(ObjectBeingReferenced);
                return ObjectBeingReferenced.Pick(screenX, screenY, pickingFilter);
            }
            finally
            {
                SwapTransforms(ObjectBeingReferenced);
            }
        }
        // This computes whether the sub objects (either vertex or face) are under the ScreenSpace mouse position
        // and associates them with the node if recent enough for later use
        public override bool Pick(int screenX, int screenY, GraphicObject objectToHilight = null)
        {
            try
            {
                SwapTransforms(ObjectBeingReferenced);
                // Whatever the caller passed is replaced by this node, so the referenced object's
                // pick is told to highlight the reference rather than itself.
                objectToHilight = this;
                return ObjectBeingReferenced.Pick(screenX, screenY, objectToHilight);
            }
            finally
            {
                SwapTransforms(ObjectBeingReferenced);
            }
        }
        /// <summary>
        /// The world-space box is built by the referenced object while the transforms are swapped.
        /// </summary>
        public override IwPseudoBox CreateWorldSpacePseudoBox(int x, int y, int x2, int y2)
        {
            try
            {
                SwapTransforms(ObjectBeingReferenced);
                return ObjectBeingReferenced.CreateWorldSpacePseudoBox(x, y, x2, y2);
            }
            finally
            {
                SwapTransforms(ObjectBeingReferenced);
            }
        }

        /// <summary>
        /// Editing a reference edits the referenced object. The options argument is not forwarded;
        /// NONE is passed instead.
        /// </summary>
        public override void Edit(EditOptionsFlags options = EditOptionsFlags.NONE)
        {
            SelectionOff();
            ObjectBeingReferenced.Edit(EditOptionsFlags.NONE);

        }

        /// <summary>
        /// Uses exact type comparisons, so a subclass of VPGABrepObject or VPGASubDObject shows as
        /// Ref Obj, as does a missing reference.
        /// </summary>
        public override string ToString()
        {
            var outString = "Ref Obj";
            if (ObjectBeingReferenced != null)
            {
                if (ObjectBeingReferenced.GetType() == typeof(VPGABrepObject))
                {
                    outString = "Ref Brep";
                }
                else if (ObjectBeingReferenced.GetType() == typeof(VPGASubDObject))
                {
                    outString = "Ref SubD";
                }
            }
            return outString + ": " + UniqueId + " " + Name;
        }
    }
}
