namespace Teltazo.VPGATopLevelObjects;

using SubCommands;
using Teltazo.OpenGL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolidsSharp.Core;
using SolidsSharp.Core.Persistence;
using SolidsSharp.Polygon;

public partial class VPGASubDObject : AbsGeometricObject
{
    #region Overrides

    #region IwAObject

    public override     void SetScreenSpaceVertexMeshAttributes(MeshTypes meshType)
    {
        MeshCollection? meshCollection = this.GetMeshCollection(meshType);

        if(null == meshCollection)
            return;

        ScreenSpacePointGCM vertexMesh = meshCollection.ScreenMeshPointGCM;
        if (null == vertexMesh)
            return;

        TopologyType activeSelectionFilter = Global.OpenContext.ObjectExec.ActiveSelectionFilter;
        bool isSelect = false;
        bool isSoftSelect = false;

        if(Global.OpenContext.ObjectExec.IsObjectSelected(this) && this != Global.OpenContext.GraphicObjContainer.EditObject)
           isSelect = true;

        if (null == Global.OpenContext.GraphicObjContainer.EditObject)
        {
            if (activeSelectionFilter != TopologyType.Vertex)
            {
                isSoftSelect = false;
                isSelect = false;
            }

            if (Global.IsObjectViewerNodeOrAncestorUnderMouse(this) ||
                (Global.ObjectUnderMouse == this && activeSelectionFilter == TopologyType.Vertex))
            {
                isSoftSelect = true;
            }
        }

        HashSet<int>? vertexIdsUnderCursor = this.GetSubObjectIdsUnderCursor<IwPolyVertex>();
        HashSet<int>? softSelectedVertexIds = null;
        AbstractPolySelection polySelection = SubDExec.CurrentSelection;
        if (polySelection is PolyVertexSelection)
        {
            softSelectedVertexIds = new HashSet<int>(polySelection.GetSelectedIds());
        }
        SelectionCommandMode? cmdMode = Global.GetSelectionCmdMode();
        
        if(cmdMode != null && cmdMode.SoftSelectionEnabled == true)
        {
            if (polySelection is PolyFaceSelection)
            {
                IwTArray<WeightedPolyVertex> weightedVertexArray = ((PolyFaceSelection)polySelection).GetWeightedPolyVertices();
                if(weightedVertexArray.Size > 0)
                    softSelectedVertexIds = new HashSet<int>();

                foreach (WeightedPolyVertex weightedVertex in weightedVertexArray) 
                {
                    if(weightedVertex.Vertex != null)
                        softSelectedVertexIds.Add(weightedVertex.Vertex.UniqueId);
                }
            }
            if (polySelection is PolyEdgeSelection)
            {
                IwTArray<WeightedPolyVertex> weightedVertexArray = ((PolyEdgeSelection)polySelection).GetWeightedPolyVertices();
                if(weightedVertexArray.Size > 0)
                    softSelectedVertexIds = new HashSet<int>();

                foreach (WeightedPolyVertex weightedVertex in weightedVertexArray) 
                {
                    if(weightedVertex.Vertex != null)
                        softSelectedVertexIds.Add(weightedVertex.Vertex.UniqueId);
                }
            }
            if (polySelection is PolyVertexSelection)
            {
                IwTArray<WeightedPolyVertex> weightedVertexArray = ((PolyVertexSelection)polySelection).GetWeightedPolyVertices();
                if(weightedVertexArray.Size > 0)
                    softSelectedVertexIds = new HashSet<int>();

                foreach (WeightedPolyVertex weightedVertex in weightedVertexArray) 
                {
                    if(weightedVertex.Vertex != null)
                        softSelectedVertexIds.Add(weightedVertex.Vertex.UniqueId);
                }
            }
        }

        IwPolyBrep polyVertices = this.SubDExec.ControlMesh;
        bool constraintEnabled = false;
        if (this.SubDExec.ConstraintBrep != null)
            constraintEnabled = true;

        bool isEditObject = Global.OpenContext.GraphicObjContainer.EditObject == this;

        vertexMesh.BaseColor = VertexColor;
        vertexMesh.SetAttributes(polyVertices, softSelectedVertexIds, vertexIdsUnderCursor, constraintEnabled, isSelect, 
            isSoftSelect, isEditObject, !this.HideSpecialColors);
    }

    public override void Evaluate()
    {
        if (this.SubDExec == null)
            return;

        if ((false == IsValid(ValidationTypes.AllGraphics))
            && false == Global.DynamicModeActive)
        {
            if (null != this.SubDExec.ConstraintBrep)
            {
                IwTArray<IwPolyVertex> cageVertices = this.SubDExec.ControlMesh.GetPolyVertices();
                Dictionary<IwPolyVertex, IwVector3d> verticesToMove = new();
                foreach (IwPolyVertex vertex in cageVertices)
                {
                    if (vertex.IsVisible)
                        verticesToMove.Add(vertex, IwVector3d.Zero);
                }
                if (verticesToMove.Count > 0)
                    this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(verticesToMove);
            }

            IwExtent3d bbox = new IwExtent3d(true);
            this.SubDExec.ControlMesh.CalculateBoundingBox(ref bbox);

            if (this.SubDExec.SymmetryType != IwSymmetryType.NoSymmetry &&
                this.SubDExec.BothSidesOfSymmetryAreVisible == true)
            {
                IwAxis2Placement placement = new(bbox.Min);
                IwVector3d diagonal = bbox.DiagonalVector;
                IwPolyBrep.CreateBox(this.SubDExec.ControlMesh.Tolerance, diagonal.x, diagonal.y, diagonal.z,
                    placement, out IwPolyBrep polyBrep);
                IwSubdivisionTweaker.ExplodeSymmetry(polyBrep, this.SubDExec.GetSymmetryDescription(), null, null);
                bbox = polyBrep.CalculateBoundingBox();
                polyBrep.Dispose();
            }

            this.LocalBoundingBox = bbox;

#if DEBUG
            // check if polyface boundingboxes are sane and reset/recalc if they are not
            this.SubDModelViewManager.CheckPolyfaceBoundingBoxes();
#endif

            Validate(ValidationTypes.AllGraphics);
            InvalidateForward(ValidationTypes.AllGraphics);
        }
        
        base.Evaluate();
    }

    public  virtual     void SetShadedMeshAttributes(MeshTypes meshType)
    {
        MeshCollection? meshCollection = this.GetMeshCollection(meshType);

        if (null == meshCollection)
            return;

        TopologyType activeSelectionFilter = Global.OpenContext.ObjectExec.ActiveSelectionFilter;
        bool isSelect = false;
        bool isSoftSelect = false;
        
        AbstractPolySelection polySelection = SubDExec.CurrentSelection;
        PolyFaceSelection? faceSelection = polySelection as PolyFaceSelection;
        
        if(Global.OpenContext.ObjectExec.IsObjectSelected(this) && this != Global.OpenContext.GraphicObjContainer.EditObject)
           isSelect = true;

        bool isEditObject = false;
        if (this == Global.OpenContext.GraphicObjContainer.EditObject)
            isEditObject = true;

        HashSet<IwPolyFace>? facesUnderCursor = this.GetSubObjectsUnderCursor<IwPolyFace>();
        IwTArray<int>? polyFacesUnderCursor = null;
        if (facesUnderCursor != null)
        {
            if (isEditObject || activeSelectionFilter != TopologyType.Vertex) 
            {
                polyFacesUnderCursor = new IwTArray<int>();
                foreach (IwPolyFace face in facesUnderCursor)
                {
                    if (null != face)
                        polyFacesUnderCursor.Add(face.UniqueId);
                }
            }
        }
        if (null == Global.OpenContext.GraphicObjContainer.EditObject)
        {
            if (activeSelectionFilter != TopologyType.Vertex)
            {
                isSoftSelect = false;
                isSelect = false;
            }

            if (Global.IsObjectViewerNodeOrAncestorUnderMouse(this) ||
                (Global.ObjectUnderMouse == this && activeSelectionFilter == TopologyType.Vertex))
            {
                isSoftSelect = true;
            }
        }

        bool isConstraintBrep = false;
        if(this == Global.OpenContext.GraphicObjContainer.EditObject)
            isConstraintBrep = true;
        
        bool constraintEnabled = false;
        if (this.SubDExec.ConstraintBrep != null)
            constraintEnabled = true;

        IwPolyBrep polyVertices = this.SubDExec.ControlMesh;
        meshCollection.ShadedMeshGCM?.SetAttributes(
            this,
            polyVertices,
            this.MaterialInstances.GetChildren<IwMaterialInstance>(),
            faceSelection,
            isSelect,
            polyFacesUnderCursor,
            isSoftSelect,
            constraintEnabled,
            isConstraintBrep,
            null);

        polyFacesUnderCursor?.Dispose();
    }

    public override     bool IsPointMeshVisible(MeshTypes meshType)
    {
        return this.HideVertices == false;
    }
    
    public override     bool IsWireframeMeshVisible(MeshTypes meshType)
    {
        if (meshType == MeshTypes.StaticControlMesh || meshType == MeshTypes.DynamicControlMesh)
            return IsControlMeshWireframeVisible();
        else
            return IsSubdMeshWireframeVisible();
    }

    protected   bool IsControlMeshWireframeVisible()
    {
        if (this.HideEdges == true)
            return false;

        return (Global.ActiveViewport.DisplayWireframe == true && (this.DisplayMode == SubDDisplayMode.ControlMesh || 
                                                                   this.DisplayMode == SubDDisplayMode.SubDCage)) || 
               (this.HideEdges == false);
    }

    protected   bool IsSubdMeshWireframeVisible()
    {
        return this.DisplayMode == SubDDisplayMode.SubDMesh;
    }

    IwTArray<MeshCollection> GetControlMesheCollections()
    {
        IwTArray<MeshCollection> meshCollections = new();
        MeshCollection? tempCollection = this.GetMeshCollection(MeshTypes.StaticControlMesh);
        if (tempCollection != null)
            meshCollections.Add(tempCollection);
        tempCollection = this.GetMeshCollection(MeshTypes.DynamicControlMesh);
        if (tempCollection != null)
            meshCollections.Add(tempCollection);

        return meshCollections;
    }

    IwTArray<MeshCollection> GetSubDMeshCollections()
    {
        IwTArray<MeshCollection> meshCollections = new();
        MeshCollection? tempCollection = this.GetMeshCollection(MeshTypes.StaticSubDMesh);
        if (tempCollection != null)
            meshCollections.Add(tempCollection);
        tempCollection = this.GetMeshCollection(MeshTypes.DynamicSubDMesh);
        if (tempCollection != null)
            meshCollections.Add(tempCollection);

        return meshCollections;
    }
    
    public      void Draw(int lMode)
    {
        if (this.SubDModelViewManager == null)
            return;
        
        if (this.SubDExec == null)
            return;
        
        if (this.SubDExec.ControlMesh == null)
            return;
        
        // Update graphic cache should have been called prior to draw, this simply sets the visibility flags for each.
        IwTArray<MeshCollection> meshCollections = GetControlMesheCollections();
        foreach (MeshCollection meshCollection in meshCollections)
        {
            {
                meshCollection.ScreenMeshEdgeGCM.Visible = this.IsControlMeshWireframeVisible();
                meshCollection.ScreenMeshPointGCM.Visible = this.IsControlMeshWireframeVisible();
            }
        }
        
        meshCollections = GetSubDMeshCollections();
        foreach (MeshCollection meshCollection in meshCollections)
        {
            meshCollection.ScreenMeshEdgeGCM.Visible = IsSubdMeshWireframeVisible();
            meshCollection.ScreenMeshPointGCM.Visible = IsSubdMeshWireframeVisible();
        }
    }
    
    public override     void Draw()
    {
        Draw(0);
    }

    public void ResetBrepTweakTable()
    {
        if (this.SubDExec.BrepConstraintTweaker != null)
        {
            this.SubDExec.BrepConstraintTweaker.Dispose();
            this.SubDExec.BrepConstraintTweaker = null;
            this.SubDModelViewManager.MeshModificationTypesSinceLastUpdate |=
                GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.ControlAndSubD | GeomOperationTypes.All |
                GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.GraphicalChangeOnly;
            this.Invalidate(ValidationTypes.CrosshatchGraphics | ValidationTypes.AllGraphics | ValidationTypes.None |
                            ValidationTypes.AllGraphics);
        }
    }

    public override void Render(Viewport viewport)
    {
        if(this.ShaderDisplay == ShaderDisplayStyle.HDRI)   
            SetAllFacesToMaterial(BuiltInVulkanEffects.HDRI);
        if(this.ShaderDisplay == ShaderDisplayStyle.Phong)
            SetAllFacesToMaterial(BuiltInVulkanEffects.Phong);
        if(this.ShaderDisplay == ShaderDisplayStyle.Normal)
            SetAllFacesToMaterial(BuiltInVulkanEffects.Normal);
        if(this.ShaderDisplay == ShaderDisplayStyle.Cavity)
            SetAllFacesToMaterial(BuiltInVulkanEffects.Cavity);
        if (this.ShaderDisplay == ShaderDisplayStyle.Default || this.ShaderDisplay == ShaderDisplayStyle.VertexNormalLines)
            SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
        if(this.ShaderDisplay == ShaderDisplayStyle.Occlusion)
            SetAllFacesToMaterial(BuiltInVulkanEffects.Occlusion);
        if(this.ShaderDisplay == ShaderDisplayStyle.OrenNayerOcclusionShader)
            SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
        if(this.ShaderDisplay == ShaderDisplayStyle.OrenNayerMaterials)
            SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayerMaterials);
        
        if (this.ShowReferenceGeometryOutsideOfEditMode && Global.CurrentEditingObject == null)
        {
            // Ensure depth mode is suitable when displaying the reference mesh so it remains on top of whatever is behind it.
            if (this.ReferenceGeometry != null && !this.HideReferenceGeometry)
            {
                this.ReferenceGeometry.DepthMode = DepthMode.NoDepthOffset;
                ZBufferEnabled = true;
                bool wireframeEnabled = Global.ActiveViewport.DisplayWireframe;
                Global.ActiveViewport.DisplayWireframe = false;
                if (this.ShaderDisplay == ShaderDisplayStyle.Curvature || this.ShaderDisplay == ShaderDisplayStyle.Distance
                    || this.ShaderDisplay == ShaderDisplayStyle.Default || this.ShaderDisplay == ShaderDisplayStyle.VertexNormalLines)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
                if(this.ShaderDisplay == ShaderDisplayStyle.Phong)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.Phong);
                if(this.ShaderDisplay == ShaderDisplayStyle.Normal)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.Normal);
                if(this.ShaderDisplay == ShaderDisplayStyle.Cavity)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.Cavity);
                if (this.ShaderDisplay == ShaderDisplayStyle.HDRI)   
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.HDRI);
                if (this.ShaderDisplay == ShaderDisplayStyle.OrenNayerOcclusionShader)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
                if(this.ShaderDisplay == ShaderDisplayStyle.OrenNayerMaterials)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayerMaterials);

                this.ReferenceGeometry.UpdateGraphicCache();
                Global.ActiveViewport.DisplayWireframe = wireframeEnabled;
            }
            return;
        }
        else
        {
            if (GetNumberMeshCollections() == 0 && this.SubDExec.ControlMesh.GetFirstPolyFace() != null)
                ForceFullUpdate(DisplayMode != 0);
            
            if (this.ReferenceGeometry != null && !this.HideReferenceGeometry && this.ReferenceGeometry.IsNodeVisible)
            {

                if (DrawOverReferenceMesh)
                {
                    this.ReferenceGeometry.DepthMode = DepthMode.BigDepthOffset;
                } else
                {
                    this.ReferenceGeometry.DepthMode = DepthMode.SomeDepthOffset;
                }
                ZBufferEnabled = true;
                bool wireframeEnabled = Global.ActiveViewport.DisplayWireframe;
                Global.ActiveViewport.DisplayWireframe = false;
                this.ReferenceGeometry.UpdateGraphicCache();
                if (this.ShaderDisplay == ShaderDisplayStyle.Curvature || this.ShaderDisplay == ShaderDisplayStyle.Distance
                    || this.ShaderDisplay == ShaderDisplayStyle.Default || this.ShaderDisplay == ShaderDisplayStyle.VertexNormalLines)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
                if(this.ShaderDisplay == ShaderDisplayStyle.Phong)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.Phong);
                if(this.ShaderDisplay == ShaderDisplayStyle.Normal)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.Normal);
                if(this.ShaderDisplay == ShaderDisplayStyle.Cavity)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.Cavity);
                if(this.ShaderDisplay == ShaderDisplayStyle.HDRI)   
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.HDRI);
                if(this.ShaderDisplay == ShaderDisplayStyle.OrenNayerOcclusionShader)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
                if(this.ShaderDisplay == ShaderDisplayStyle.OrenNayerMaterials)
                    (this.ReferenceGeometry as VPGAMeshObject).SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayerMaterials);

                Global.ActiveViewport.DisplayWireframe = wireframeEnabled;
            } else if (this.ReferenceGeometry != null && this.HideReferenceGeometry == true)
            {
                this.ZBufferEnabled = true;
            }
        }

        if(this.IsVisible == false)
            return;
        
        if (this.SubDModelViewManager != null && this.SubDExec != null && this.SubDExec.ControlMesh != null)
        {
            // Update graphic cache should have been called prior to draw, this simply sets the visibility flags for each.
            IwTArray<MeshCollection> meshCollections = GetControlMesheCollections();
            foreach (MeshCollection meshCollection in meshCollections)
            {
                {
                    if (this.DisplayMode == SubDDisplayMode.ControlMesh)
                    {
                        meshCollection.ShadedMeshGCM.Visible = true;
                        if (meshCollection.AuxShadedMeshGCM != null)
                            meshCollection.AuxShadedMeshGCM.Visible = true;
                        if (meshCollection.AuxScreenMeshEdgeGCM != null)
                            meshCollection.AuxScreenMeshEdgeGCM.Visible = true;
                    }
                    else
                    {
                        meshCollection.ShadedMeshGCM.Visible = false;
                        if (meshCollection.AuxShadedMeshGCM != null)
                            meshCollection.AuxShadedMeshGCM.Visible = false;
                        if (meshCollection.AuxScreenMeshEdgeGCM != null)
                            meshCollection.AuxScreenMeshEdgeGCM.Visible = false;
                    }
                    meshCollection.ScreenMeshEdgeGCM.Visible = this.IsControlMeshWireframeVisible();
                    meshCollection.ScreenMeshPointGCM.Visible = (DisplayMode == SubDDisplayMode.ControlMesh || this.DisplayMode == SubDDisplayMode.SubDCage) && !this.HideVertices;

                }
            }
        }
        
        IwTArray<MeshCollection> subdMeshCollections = GetSubDMeshCollections();
        foreach (MeshCollection meshCollection in subdMeshCollections)
        {
            {
                if (this.DisplayMode == SubDDisplayMode.SubDMesh || DisplayMode == SubDDisplayMode.SubDCage)
                {
                    if(meshCollection.ShadedMeshGCM != null)
                        meshCollection.ShadedMeshGCM.Visible = true;
                    if (meshCollection.AuxShadedMeshGCM != null)
                        meshCollection.AuxShadedMeshGCM.Visible = true;
                    if (meshCollection.AuxScreenMeshEdgeGCM != null)
                        meshCollection.AuxScreenMeshEdgeGCM.Visible = true;
                }
                else
                {
                    if(meshCollection.ShadedMeshGCM != null)
                        meshCollection.ShadedMeshGCM.Visible = false;
                    if (meshCollection.AuxShadedMeshGCM != null)
                        meshCollection.AuxShadedMeshGCM.Visible = false;
                    if (meshCollection.AuxScreenMeshEdgeGCM != null)
                        meshCollection.AuxScreenMeshEdgeGCM.Visible = false;
                }
                meshCollection.ScreenMeshEdgeGCM.Visible = this.IsSubdMeshWireframeVisible();
                meshCollection.ScreenMeshPointGCM.Visible = this.IsSubdMeshWireframeVisible();
            }
        }

        this.DepthMode = DepthMode.SomeDepthOffset;
        base.Render(viewport);

        if (Global.CurrentEditingObject == this && this.ConstraintBrepObject != null && this.ConstraintBrepObject.IsNodeVisible)
        {
            this.ConstraintBrepObject.NodePlacement = this.NodePlacement;
            this.ConstraintBrepObject.NodeScale = this.NodeScale;
            this.ConstraintBrepObject.UpdateNodeGraphicsCache();
            this.ConstraintBrepObject.Render(viewport);
        }
    }

    #endregion IwAObject

    #endregion Overrides

    public SubDDisplayMode DisplayMode
    {
        get => m_displayMode;
        set
        {
            if (m_displayMode != value)
            {
                m_displayMode = value;
                Invalidate(ValidationTypes.Geometry | ValidationTypes.CrosshatchGraphics
                    | ValidationTypes.AllGraphics);
                Invalidate(ValidationTypes.AllGraphics);
                Invalidate(ValidationTypes.None);
            }
        }
    }
    
    public int SubdivisionLevel
    {
        get
        {
            if (this.SubDModelViewManager == null)
                return 0;

            return this.SubDModelViewManager.SubdivisionLevel;
        }
        set
        {
            if (this.SubDModelViewManager.SubdivisionLevel != value)
            {
                // Redraw the UI change
                this.SubDModelViewManager.SubdivisionLevel = value;
                this.Invalidate(ValidationTypes.Geometry | ValidationTypes.CrosshatchGraphics | ValidationTypes.AllGraphics);
            }
        }
    }
    
    public IwSubdivisionSurfaceType SubdivisionType
    {
        get
        {
            if (SubDExec == null)
                return default;
            return SubDExec.SubdivisionSurfaceType;
        }
        set
        {
            SubDExec.SubdivisionSurfaceType = value;
        }
    }

    public bool FilletPostProcessEnabled
    {
        get
        {
            if (this.SubDModelViewManager == null)
                return false;
            return this.SubDExec.FilletPreprocessEnabled;
        }
        set
        {
            this.SubDExec.FilletPreprocessEnabled = value;
            this.Invalidate(ValidationTypes.Geometry | ValidationTypes.CrosshatchGraphics | ValidationTypes.AllGraphics);
        }
    }

    public bool SmoothMesh
    {
        get => m_smoothMesh;
        set
        {
            m_smoothMesh = value;
            if (m_smoothMesh == true)
            {
                if (this.SubDExec.ControlMesh != null)
                    this.SubDExec.ControlMesh.UpdateNormalInformation();
            }
            this.SubDModelViewManager.MeshModificationTypesSinceLastUpdate = GeomOperationTypes.GraphicalChangeOnly;
            this.Invalidate(ValidationTypes.Geometry | ValidationTypes.CrosshatchGraphics | ValidationTypes.AllGraphics);
        }
    }

    public bool AlreadyHasSmoothMesh { set { m_smoothMesh = value; } }

    #region VPG Specific Methods

    public void UpdateTransformGizmo()
    {
        VPGASubObjectSelectionCmdMode? fcm = null;

        // Lookup the stack of command modes as apart of the App
        foreach(AbstractSubObjectCommandMode currentMode in CommandModeManager.CommandModeStack)
        {
            fcm = currentMode as VPGASubObjectSelectionCmdMode;

            if(fcm != null)
            {
                break;
            }
        }

        // Ensure a SelectionCmdMode was located
        if(fcm != null)
        {
            // Update the transformation gizmo if required.
            fcm.SnapGizmoPlacementToSelection();
        }

    }
    #endregion

#region Pick

    public override bool Pick(int screenX, int screenY, IwSubObjectFilterType subObjFilter)
    {
        return Pick(subObjFilter, screenX, screenY);
    }

    public override bool Pick(int screenX, int screenY, AbsGeometricObject objectToHilight)
    {
        bool readyToDraw = false;

        IwSubObjectFilterType selMask = IwSubObjectFilterType.Vertex | IwSubObjectFilterType.Edge | IwSubObjectFilterType.Face;

        try
        {
            readyToDraw = Pick(selMask, screenX, screenY);
        }
        catch (Exception)
        {
            readyToDraw = false;
        }

        return readyToDraw;
    }

#endregion
}
