using System;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using System.Collections.Generic;
using Teltazo;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// A graphic object that represents the Sub-D primitive.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.vpgasubdobject", 1)]
    public partial class VPGASubDObject : AbsGeometricObject
    {
        /// <summary>
        /// What a level-of-detail or tweak edit invalidates: everything but the shader, as the SubD
        /// edit modes do after a change.
        /// </summary>
        public const ValidationTypes SUBD_REFRESH = ValidationTypes.All ^ ValidationTypes.Shader;

        /// <summary>
        /// Keeps a match of the names of points in the subd to the cloth problem...
        /// </summary>
        [PersistedField(1)]
        public Dictionary<string, IwVector3f> m_savedSubDHistoryToUVS;

        /// <summary>
        /// Not serialized, so after a load it is null until it is set again.
        /// </summary>
        [NonSerialized]
        private object m_editingFeature;	// used to keep track of what is currently being edited, i.e., for mirror feature

        /// <summary>
        /// Display Mode
        /// </summary>
        [field: PersistedField(2)]
		public SubDModelViewManager SubDModelViewManager { get; set; }

		/// <summary>
		/// Gets the real subd exec cast as a subd executive.
		/// </summary>
		public SubDExecutive SubDExec => base.AbsExecutive as SubDExecutive;

		/// <summary>
		/// Gets a string name describing the given type of graphics object.
		/// </summary>
		/// <returns></returns>
		public override string GetTypeName()
        {
            return "Polygon";
        }

        /// <summary>
        /// The transformation method.
        /// </summary>
        /// <param name="placement"></param>
        public override void TransformGeometry(IwAxis2Placement placement)
        {
            var origScale = placement.Scale;
            // Scale is cleared on the placement so the control mesh moves by rotation and
            // translation only; the original per-axis scale goes to Transform as its own argument
            // so it is applied once, not twice.
            placement.Scale = new IwVector3d(1, 1, 1); // use only to transform polybrep
                                                        // scale by 3 components is applied in transform

            SubDExec.ControlMesh.Transform(placement, origScale);
        }

		/// <summary>
		/// Gets or sets the local bounding box represented in this object's inherent UCS - the box that represents the extents
		/// of the geometry in XYZ prior to any transformation.
		/// </summary>
		public override IwExtent3d LocalBoundingBox
        {
            get
            {
                return base.LocalBoundingBox;
            }
            set
            {
                base.LocalBoundingBox = value;
                IwVector3d diag = value.DiagonalVector;
                // A box that is flat or empty on any axis leaves the tolerance unchanged, so
                // degenerate extents never drive it toward zero.
                if (diag.x > 1.0e-12 && diag.y > 1.0e-12 && diag.z > 1.0e-12)
                {
                    double length = diag.Length();
                    if (length > 1.0e-12)
                    {
                        // The tolerance follows the box size at one part in 1e8, so a box with
                        // diagonal 100 gives a tolerance of 1e-6.
                        double tol = length * 1.0e-8;
                        double currentTol = SubDExec.ControlMesh.Tolerance;
                        // The tolerance is reset only when the new value is more than ten times
                        // larger or smaller than the current one, so small box changes leave it
                        // alone. With a current tolerance of 1e-6, any new value from 1e-7 to 1e-5
                        // keeps it.
                        if(tol > (currentTol * 10.0) || tol < (currentTol / 10.0))
                            SubDExec.ControlMesh.SetTolerance(tol, true);
                    }
                }
              
                // Reading ObjectOffset and assigning it back makes its setter run again, so the
                // offset is recomputed from the new box.
                ObjectOffsetType temp = ObjectOffset;
                ObjectOffset = temp;	// we need this to force the offset to be recalculated
            }
        }

        /// <summary>
		/// DrawOverReferenceMesh should be true at all times for Sub-D. OnResetBBoxEvent is used during init in
		/// createGraphicObjectListPublic via setting the value to false before generating the UpdateStatsList initialization. This
		/// sets the "LocalBoundingBox" to an empty box.  OnResetBBoxEvent calls LocalBoundingBox.SetEmptyBox and then does not
		/// return it to its original value after the box is modified. This results in the sub-d object being drawn at size 1x1x1.
		/// If  DrawOverReferenceMesh is not of this object's type, then recalculating the bounding box during an edit reuses the
		/// calculated 1x1x1 box as the true box.
		/// </summary>
        [PersistedField(3)]
        protected bool m_drawOverReferenceMesh;

        /// <summary>
        /// When set to True, this object is always rendered on top of the reference mesh.
        /// </summary>
        public bool DrawOverReferenceMesh
        {
            get
            {
                return m_drawOverReferenceMesh;
            }
            set
            {
                m_drawOverReferenceMesh = value;
            }
        }

        /// <summary>
        /// We should only allow control mesh faces to be picked during editing when the subd mesh is displayed.
        /// </summary>
        public bool PickFromSubDMesh => (this.DisplayMode == SubDDisplayMode.SubDMesh);

        /// <summary>
        /// Used to keep track of what is currently being edited, used if more than one edit feature is active.
        /// </summary>
        public object EditingFeature
        {
            get
            {
                return m_editingFeature;
            }
            set
            {
                m_editingFeature = value;
            }
        }

		/// <summary>
		/// How to handle vertices that are too close together.
		/// </summary>
		[field: PersistedField(4)]
		public VertexAdjustmentType VertexAdjustment { get; set; }

		/// <summary>
		/// Determines how the reference mesh is affected after the SubD has been converted.
		/// </summary>
		[field: PersistedField(5)]
		public ConversionPostProcess PostProcess { get; set; }

        /// <summary>
        /// The resulting solid part.
        /// </summary>
        [PersistedField(6)]
        protected IwBrep m_convertedBrep;

        public IwBrep ConvertedBrep
        {
            get
            {
                return m_convertedBrep;
            }
            set
            {
                // The old brep is disposed when it is replaced, so this object owns the body it
                // holds. Setting the same instance again would dispose the object being stored.
                if (m_convertedBrep != null)
                    m_convertedBrep.Dispose();
                m_convertedBrep = value;
            }
        }

        [NonSerialized]
        private IwTArray<object> m_convertedSWBodies;

        public IwTArray<object> ConvertedSWBodies
        {
            get
            {
                // The list is created on first access. It is not serialized, so after a load it
                // starts out empty.
                if (m_convertedSWBodies == null)
                    m_convertedSWBodies = new IwTArray<object>();
                return m_convertedSWBodies;
            }
        }

        /// <summary>
        /// If True the SubD is in mesh mode
        /// </summary>
        [field: PersistedField(7)]
        public bool IsEditOfReferenceMesh { get; set; }

        [field: PersistedField(8)]
        public VPGAMeshObject MeshBeingEdited { get; set; }

        [field: PersistedField(9)]
        public bool UpdatingBodyFrozen { get; set; }

        [field: PersistedField(10)]
        public bool WasEdited { get; set; }  // used by ctop commands

        [field: PersistedField(11)]
        public byte[] FeaturePid { get; set; }

        [field: PersistedField(12)]
		public string FileName { get; set; }

		/// <summary>
		/// Controls whether SubD selection can be clicked through backfaces.
		/// </summary>
		[PersistedField(13)]
		public bool SeeThroughSelection;

        [PersistedField(14)]
        private IwSubDToBrepTags m_newTagMap;

        public IwSubDToBrepTags NewTagMap
        {
            get
            {
                return m_newTagMap;
            }
            set
            {
                // The old tag map is disposed when it is replaced, under the same ownership rule
                // as ConvertedBrep.
                if (m_newTagMap != null)
                    m_newTagMap.Dispose();
                m_newTagMap = value;
            }
        }

        [PersistedField(15)]
        public bool inRefMeshMode;

		/// <summary>
		/// Gets or sets the curvature display in the UI.
		/// </summary>
		[PersistedField(16)]
		public CurvatureDisplayType curvatureDisplayType;

        [PersistedField(17)]
        private bool m_highlightSubD;

        [PersistedField(18)]
        private SubDDisplayMode m_displayMode;

        [PersistedField(19)]
        private bool m_smoothMesh;

        /// <summary>
        /// Create the default constructor.
        /// </summary>
        public VPGASubDObject() : this(null)
        {
            // set default colors
            ObjectColor = Global.PlatformSettings.SubDDefaultColor;
            ObjectColorBackFaces = Global.PlatformSettings.SubDDefaultBackFaceColor;
            EdgeColor = Global.PlatformSettings.EdgeStandardColor;
            VertexColor = Global.PlatformSettings.VertexStandardColor;
        }

        /// <summary>
        /// Create the basic SubD Object from an abstract executive and an abstract mesh.
        /// </summary>
        /// <param name="owner"></param>
        public VPGASubDObject(GraphNode owner)
            : this(owner, null /* start polybrep */, null /* tempMaterials */, true /* generate unique Ids */,
                   true /* use initial state for rebuild */ )
        {
            // Outside a database operation the platform default colors are applied again after the
            // chained constructor, so loaded objects keep the colors they were saved with.
            if (!GlobalCore.InsideDBOperation)
            {
                // Try to enforce the new color
                IwColor defaultColor = Global.PlatformSettings.SubDDefaultColor;
                ObjectColor = defaultColor;
                ObjectColorBackFaces = Global.PlatformSettings.SubDDefaultBackFaceColor;
                EdgeColor = Global.PlatformSettings.EdgeStandardColor;
                VertexColor = Global.PlatformSettings.VertexStandardColor;
            }
        }

        /// <summary>
        /// Creates the graphic
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="startPolyBrep"></param>
        /// <param name="materials"></param>
        /// <param name="generateUniqueIDs">whether or not to generate unique Ids.. Default does generate unique Ids.
        /// Other creation paths exists if ids should not generate
        /// Case where ids should be generated uniquely are those where the polybrep comes from other than a sp3 load.
        /// </param>
        public VPGASubDObject(GraphNode owner, IwPolyBrep startPolyBrep, IwTArray<IwMaterialDefinition> materials = null,
                              bool generateUniqueIDs = true, bool saveInitialStateForRebuild = true)
            : base(owner)
        {
            m_drawOverReferenceMesh = true;
            m_highlightSubD = true;
            if (!GlobalCore.InsideDBOperation)
            {
                // Outside a database operation a new object gets a unique display name. Objects
                // loaded inside one keep the name that was saved.
                Name = Global.OpenContext.GetUniqueName("Sub-D Object ");  // NOTE we do not need a unique ID, go figure, we need a unique name!!!
            }

            // set the default polybrep.  When and if we actually subdivide a face of this object, we will create an IwSubDivider object
            if (startPolyBrep != null)
                if (generateUniqueIDs)
                    startPolyBrep.IDMappersGenerateUniqueIDs();
                else
                    startPolyBrep.IDMappersGenerateUsingExistingUniqueIDs();

            // The executive is not assigned here; SubDExec reads it through base.AbsExecutive, so
            // this constructor must hook itself to this object.
            new SubDExecutive(this, startPolyBrep);
            if (saveInitialStateForRebuild)
            {
                SubDExec.SaveInitialStateForRebuild(out bool _);
            }

            this.SubDModelViewManager = new SubDModelViewManager();

            SubdivisionLevel = 3;
            this.DisplayMode = SubDDisplayMode.ControlMesh;
            // initialize our colors again (they were already initialized in the 'Non generation' case)
            ObjectColor = Global.PlatformSettings.SubDDefaultColor;
            ObjectColorBackFaces = Global.PlatformSettings.SubDDefaultBackFaceColor;
            EdgeColor = Global.PlatformSettings.EdgeStandardColor;
            VertexColor = Global.PlatformSettings.VertexStandardColor;
            HighlightSubDMesh = false; // default setting


            // set the ranges or range manager, a la old MPoint code
            if (startPolyBrep != null)
            {
                IwExtent3d box = new IwExtent3d();
                startPolyBrep.CalculateBoundingBox(ref box);
                // Assigning the box through the property also brings the control-mesh tolerance
                // into line with the size of the starting geometry.
                LocalBoundingBox = box;
            }

            // A default material set is created only when none exists; explicit materials passed
            // in are applied after it.
            if (MaterialInstances == null)
            {
                // create a standard material.
                SetupMaterials(7, null);
            }

            if (materials != null)
            {
                SetupMaterials(materials);
            }
        }  // VPGASubDObject constructor

        /// <summary>
        /// Clean up all referenecs to unmanaged and AutoDispose objects.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (this.SubDModelViewManager != null)
                    {
                        this.SubDModelViewManager.Dispose();
                        this.SubDModelViewManager = null;
                    }
                }
                base.Dispose(disposing);
            }
        }

        #region edit mode

        /// <summary>
        /// End editing forces end edit mode on the object.
        /// </summary>
        public override void EndEditing(bool cancelAndRemoveEdits, out bool deleteObject)
        {
            // Repainting is turned off for the whole teardown so the intermediate states are never
            // drawn; the finally block always turns it back on and forces one repaint.
            GlobalCore.RepaintAllViewsDisabled = true;

            try
            {
                if (cancelAndRemoveEdits)
                {
                    // Cancel goes back to the state saved in BeginModelEdit; accept throws that
                    // saved state away. Exactly one of the two runs for each edit session.
                    RestoreStateBeforeEdit();
                }
                else
                {
                    RemoveStateBeforeEdit();
                }

                deleteObject = false;

                var container = this.Parent as SubDContainerCmd;
                var mesh = container.GetSingleInput<VPGAMeshObject>();
                PartHistoryContainer tmpPartHistoryContainer = container.OwningPart;

                if (mesh != null)
                {
                    Teltazo.VPGATopLevelObjects.VPGASubDObject subDObject = this;
                    VPGAMeshObject vpgaMeshObject = mesh;
                    // New in Command Mode
                    subDObject.SubDExec.ControlMesh.FixNonQuadsWithTriangulation(out int _);
                    IwMesh newMesh = subDObject.SubDExec.ControlMesh.CreateMeshStructureFromPolyBrep(false, false);
                    IwMesh parentMesh = vpgaMeshObject.Mesh;
                    // The face count before the merge marks where the new faces start in the
                    // parent mesh.
                    int preMergeFaceCount = parentMesh.FaceVertexCounts.Size;
                    // New in Command Mode
                    parentMesh.MergeMesh(newMesh, true);
                    int postMergeFaceCount = parentMesh.FaceVertexCounts.Size;
                    // Select new faces
                    MeshFaceSelection faceSelection = AbstractMeshSelection.CreateSelection(vpgaMeshObject.MeshExec, TopologyType.Face) as MeshFaceSelection;
                    // Face indices here are taken as 1-based: after the merge the new faces run
                    // from preMergeFaceCount + 1 through postMergeFaceCount. Only the faces that
                    // came from this Sub-D get selected.
                    for (int i = preMergeFaceCount + 1; i <= postMergeFaceCount; i++)
                    {
                        faceSelection.Add(i);
                    }

                    vpgaMeshObject.MeshExec.CurrentSelection = faceSelection;
                    vpgaMeshObject.Invalidate(ValidationTypes.All);

                    // Return to MeshManip
                    while (!DiagnosticReplayExecution.IsActive && Global.CommandModeController.CommandStackCount > 1)
                    {
                        Global.CommandModeController.PopCommandMode(true, true);
                    }

                    // The container is disposed before the mesh is opened for editing again, so
                    // after a merge the Sub-D container no longer exists.
                    container.Dispose();
                    if (!DiagnosticReplayExecution.IsActive)
                    {
                        vpgaMeshObject.Edit();
                    }

                    // Callback not included. Handles refreshing Object Browser, etc.
                    GlobalCore.UICallback.RefreshObjectViewer();
                    Global.RepaintAllViews();
                }
                else
                {
                    // this actually manages an IwExecutive
                    if (SubDExec != null)
                    {
                        // A Sub-D with no faces asks the user before editing ends. If the answer
                        // is no, the method returns with deleteObject false and edit mode still
                        // on; the finally block still re-enables and repaints the views.
                        if (SubDExec.ControlMesh.GetNumberPolyFaces() == 0)
                        {
                            bool deleteIt = GlobalCore.UICallback.DisplayQuestionMessage("Sub-D Object is Empty.  Are you Sure?",
                                                                                        "Yes");
                            if (deleteIt)
                            {
                                deleteObject = true;
                                GlobalCore.UICallback.DisplayMessage("Warning",
                                                                    "Exiting edit mode when there are no faces in the SubD. Deleting the SubD Object.");
                            }
                            else
                            {
                                return; // don't end of edit
                            }
                        }

                        VPGARealBrepObject brepObject = container.ResultingPartBrep;
                        // A missing result body, or one with no faces, counts as modified so the
                        // conversion runs again below and a result is produced even if no edits
                        // were made.
                        if (brepObject == null)
                        {
                            SubDExec.GeometryModifiedDuringEdit = true;
                        }
                        else if (brepObject.Brep != null && brepObject.Brep.GetFaces().Size == 0)
                        {
                            SubDExec.GeometryModifiedDuringEdit = true;
                        }

                        // The conversion is run right here, inside the operation, so the resulting
                        // body is current before the command stack is unwound.
                        if (SubDExec.GeometryModifiedDuringEdit)  // Sub-D had edits
                        {
                            // set flag so that resulting body updated when command updated graph.
                            container.DoSubDToBrepConversion = true;
                            container.RecomputeLevels();
                            GlobalCore.UICallback.SetEditingObject(null, false);
                            container.Invalidate(ValidationTypes.Geometry);

                            // but now lets do it here (inside op)  -- calling executeinternal to avoid any pushback
                            container.PublicExecuteInternal();

                            // Don't want to draw from Command Mode if we recreated the result
                            this.IsNodeVisible = false;
                        }
                        else
                        {
                            // With no geometry changes, the body that is already there is shown
                            // again in place of the control mesh.
                            this.IsNodeVisible = false;
                            container.ResultingPartBrep.IsNodeVisible = true;
                        }

                        // back in normal editing mode
                        Global.OpenContext.GraphicObjContainer.EditObject = null;

                        // if we returned to hide stage, reset it.
                        tmpPartHistoryContainer.TemporaryRollBackRemove(container);
                        container.UpdateBelowMeInCommandStack();

                        if (CommandModeManager.CommandModeStack.Count > 0)
                        {
                            CommandModeManager.PopCommandMode(true);
                        }

                        while (Global.CommandModeController.CommandStackCount > 1)
                        {
                            Global.CommandModeController.PopCommandMode(true, true);
                        }
                    }

                    GlobalCore.UICallback.RefreshObjectViewer();

                }
            }
            finally // ensure flag gets reset, even if there is an exception inside
            {
                GlobalCore.RepaintAllViewsDisabled = false;

                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Like IwAObject Edit(), but brings the minimum exec into this realm.
        /// </summary>
        public override void Edit(EditOptionsFlags options = 0)
        {
            // The edit session starts before the command stack is cleared and this object's
            // distributor becomes the only mode on it.
            BeginModelEdit((options == EditOptionsFlags.TemporaryEditMode));

            Global.CommandModeController.ClearCommandStack();

            VPGACommandModeDistributor cmdModeDistributor = new VPGACommandModeDistributor(this);
            Global.CommandModeController.PushCommandMode(cmdModeDistributor);

            GlobalCore.UICallback.SetPropertyGridObject(this);
            GlobalCore.UICallback.SetEditingObject(this, false);
            GlobalCore.UICallback.RefreshObjectViewer();
        }

        /// <summary>
        /// This particular function can be called to isolate Sub-D editing portion of the entire
        /// Sub-D edit process.  Normally you would call Edit();
        ///
        /// If temporary is true, then the container is rolledback to the previous container object.
        /// </summary>
        public void BeginModelEdit(bool temporary)
        {
            using (var mutation = DiagnosticSessionRecorder.SubDEdit(this, temporary))
            {
                // save state
                SaveStateBeforeEdit();

                SubDContainerCmd container = this.Parent as SubDContainerCmd;

                PartHistoryContainer tmpPartHistoryContainer = container.OwningPart;
                if (!temporary)
                {
                    // A normal edit rolls the part history back to this container. A temporary
                    // edit shows the later history at 75 transparency instead.
                    tmpPartHistoryContainer.TemporaryRollBackTo(container);
                }
                else
                {
                    tmpPartHistoryContainer.TemporaryTransparencyRollBackTo(container, 75.0);
                }

                // The modified flag is cleared at the start of every session. EndEditing reads it
                // to decide whether a new conversion is needed.
                AbsExecutive.GeometryModifiedDuringEdit = false;

                this.IsNodeVisible = true;
                if (container.ResultingPartBrep != null) // will be null if part is empty. re-visit when we handle default parts and open edit these objects after remove all curves was done
                {
                    container.ResultingPartBrep.IsNodeVisible = false;
                }
                this.AbsExecutive.IsInTemporaryEditMode = temporary;

                // The recorded mutation is marked complete only when every step above has run
                // without throwing.
                mutation?.Complete();
            }
        }

        /// <summary>
        /// Derived classes should override if they want to allow single-click editing.
        /// </summary>
        /// <returns></returns>
        public override bool CanEditOnSingleClick()
        {
            return true;
        }

        #endregion // Edit mode


        /// <summary>
        /// Gets the type of command mode that should be used to process and select a subobject within an object.  Subclasses that support something
        /// other than the default implementation should override this to return the correct type of command mode that should be used to edit / process
        /// the subobjects of this type of object.
        /// </summary>
        /// <returns>Returns the default type of command mode to create to process subobject selections / operations on this type of object.</returns>
        public override Type GetSubObjectCommandModeType() // this is what "must override."  Just makes a command mode distributor.
        {
            return typeof(VPGASubDSubObjectSelectionCmdMode);
        }

        #region Graphics APIs

        /// <summary>
        /// Makes a copy of this object.
        /// </summary>
        /// <returns>A newly allocated object, a copy of this object.</returns>
        public override AbsGeometricObject Copy()
        {
			// The copy goes through a serialize-and-read round trip of the control mesh, so the
			// new object shares no poly-brep data with this one.
			SubDExec.ControlMesh.WritePolyBrepToMemoryStream(out System.IO.MemoryStream outStream, 50);

            IwPolyBrep newBrep = new IwPolyBrep(SubDExec.ControlMesh.Tolerance);
            newBrep.ReadPolyBrepFromMemoryStream(outStream);

            // The edge visibility argument is the opposite of HideEdges on this object.
            VPGASubDObject newSubd = Global.OpenContext.AddSubDObjectFromPolyBrep(newBrep, Global.OpenContext.GraphicObjContainer, !HideEdges, false, this);

            CopyAttributesTo(newSubd);

            return newSubd;
        }

        /// <summary>
        /// When we change the subobject selection type, for instance, if we are picking vertices, but now we are picking edges, we need to clear the
        /// current selection (so that the heterogenous selection does not persist).  A selection can be either a select group or a regular selection.
        /// </summary>
        /// <param name="type">The new current selection type</param>
        public override void OnCurrentSubobjectSelectionTypeChanged(TopologyType type, bool clearSelection)
        {
            switch (type)
            {
                // Any selection type other than Face, Edge or PolyVertex leaves the current
                // selection unchanged, even when clearSelection is true.
                default:
                    return;

                case TopologyType.Face:
                    if (clearSelection)
                    {
                        SubDExec.CurrentSelection = new PolyFaceSelection(SubDExec);
                    }
                    break;

                case TopologyType.Edge:
                    if (clearSelection)
                    {
                        SubDExec.CurrentSelection = new PolyEdgeSelection(SubDExec);
                    }
                    break;

                case TopologyType.Vertex:
                    if (clearSelection)
                    {
                        SubDExec.CurrentSelection = new PolyVertexSelection(SubDExec);
                    }
                    break;
            }
        }

        /// <summary>
        /// Face update optimization for when mirror was active used by SubD objects.
        /// Perform box test on polyedge
        /// </summary>
        /// <param name="subD"></param>
        /// <param name="e"></param>
        /// <param name="symmetryTrans"></param>
        /// <param name="pseudoBox"></param>
        /// <param name="tolerance"></param>
        /// <param name="mustBeCompletelyInsideBox"></param>
        /// <returns></returns>
        public bool PolyEdgePseudoBoxTest(VPGASubDObject subD, IwPolyEdge e, IwAxis2Placement symmetryTrans, IwPseudoBox pseudoBox,
                                          double tolerance, bool mustBeCompletelyInsideBox)
        {
            // For an edge with no display polyline this returns false, so such an edge is never
            // selected.
            bool included = false;
            SubDEdgePolyLine polyLine = subD.GetSubDEdgePolyLine(e);
            if (polyLine != null)
            {
                IwTArray<IwVector3d> polyLinePoints = polyLine.Points;
                bool allPointsInBox = true;
                foreach (IwVector3d point in polyLinePoints)
                {
                    // Points are mirrored by the symmetry transform before the test, so the same
                    // edge is checked once for each mirrored copy.
                    IwVector3d mirroredPoint = symmetryTrans.MirrorPoint(point);
                    if (!pseudoBox.ContainsPoint3d(mirroredPoint, tolerance))
                    {
                        allPointsInBox = false;
                        // In whole-inside mode the first point outside ends the test; in touch
                        // mode the first point inside decides it.
                        if (mustBeCompletelyInsideBox == true)
                            break;
                        continue;
                    }
                    if (mustBeCompletelyInsideBox == false)
                    {
                        included = true; // some of the points in the box
                        break;
                    }
                }
                if (mustBeCompletelyInsideBox == true && allPointsInBox == true)
                    included = true;
            }
            return included;
        }

        /// <summary>
        /// Get a list of polyvertices, polyedges, or control mesh faces from the mouse pseudobox and view vector
        /// </summary>
        /// <param name="currentSelectionType"></param>
        /// <param name="pseudoBox"></param>
        /// <param name="mustBeCompletelyInsideBox"></param>
        /// <param name="frontFacingOnly"></param>
        /// <param name="viewVector"></param>
        /// <param name="firstObjectFound"></param>
        /// <param name="firstObjectTransform"></param>
        /// <returns></returns>
        public IwTArray<int> FenceSelectionUsingSubDMesh(TopologyType currentSelectionType, IwPseudoBox pseudoBox,
                                                         bool mustBeCompletelyInsideBox, bool frontFacingOnly,
                                                         IwVector3d viewVector, out bool firstObjectFound,
                                                         out IwAxis2Placement firstObjectTransform)
        {
            firstObjectFound = false;
            firstObjectTransform = new IwAxis2Placement(false);
            // The geometry is read from the object currently being edited, not from this one.
            VPGASubDObject subd = Global.CurrentEditingObject as VPGASubDObject;
            IwTArray<int> vertIndexArray = new IwTArray<int>();

            double tolerance = SubDExec.ControlMesh.Tolerance;

            IwTArray<IwPolyFace> faceContainer = new IwTArray<IwPolyFace>();

            // The copies are looped over outermost, so an item hit in more than one mirrored copy
            // is added once for each copy that hits it.
            IwTArray<IwAxis2Placement> symmetryTransforms = subd.GetSymmetryTransforms(true);

            if(currentSelectionType == TopologyType.Vertex)
            {
                IwTArray<IwPolyVertex> vertexArray = SubDExec.ControlMesh.GetPolyVertices();
                int vertexCount = vertexArray.Size;
                foreach (IwAxis2Placement symmetryTrans in symmetryTransforms)
                {
                    for (int polyVertexIndex = 0; polyVertexIndex < vertexCount; polyVertexIndex++)
                    {
                        IwPolyVertex vertex = vertexArray[polyVertexIndex];
                        if(vertex.IsVisible)
                        {
                            IwVector3d vertPoint = subd.GetSubDVertexPoint(vertex.UniqueId);
                            IwVector3d mirroredPoint = symmetryTrans.MirrorPoint(vertPoint);
                            if (pseudoBox.ContainsPoint3d(mirroredPoint, vertex.Tolerance))
                            {
                                // facing stays true only when every adjacent face points away from
                                // viewVector, meaning a non-negative dot product, and only then is
                                // the vertex left out. With frontFacingOnly false it stays false,
                                // so every vertex inside the box is kept.
                                bool facing = false;
                                if (frontFacingOnly == true)  // if select through is false, then only check the front facing (display) faces
                                {
                                    bool allFrontFacing = true;
                                    vertex.GetPolyFaces(faceContainer);
                                    foreach (IwPolyFace polyFace in faceContainer)
                                    {
                                        IwVector3d normal = polyFace.GetNormal();
                                        normal = symmetryTrans.MirrorVector(normal);
                                        // Normals are mirrored along with the points so that a
                                        // mirrored copy is judged by its own orientation.
                                        if (normal.Dot(viewVector) < 0)
                                        {
                                            allFrontFacing = false;
                                            break;
                                        }
                                    }
                                    if (allFrontFacing == true)
                                        facing = true;
                                }
                                if (facing == false) // exclude facing if front facing only
                                {
							        vertIndexArray.Add(vertex.UniqueId);
                                    if (!firstObjectFound)
                                    {
                                        // The first hit records which symmetry copy it came from,
                                        // and the caller gets that transform back.
                                        firstObjectFound = true;
                                        firstObjectTransform = symmetryTrans;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if(currentSelectionType == TopologyType.Edge)
            {
                IwTArray<IwPolyEdge> edgeArray = SubDExec.ControlMesh.GetPolyEdges();
                foreach (IwAxis2Placement symmetryTrans in symmetryTransforms)
                {
                    for (int edgeIndex = 0; edgeIndex < edgeArray.Size; edgeIndex++)
                    {
                        IwPolyEdge edge = edgeArray[edgeIndex];
                        if (edge.IsVisible)  // the level also... Work Item 1290
                        {
                            if (PolyEdgePseudoBoxTest(subd, edge, symmetryTrans, pseudoBox, tolerance, mustBeCompletelyInsideBox))  // need to create subd display polyline.
                            {
                                if (frontFacingOnly == true) // if select through is false, then only check the front facing (display) faces
                                {
                                    bool allFrontFacing = true;
                                    IwPolyFace polyFace = edge.PolyFace;
                                    if (polyFace != null)
                                    {
                                        IwVector3d normal = polyFace.GetNormal();
                                        normal = symmetryTrans.MirrorVector(normal);
                                        if (normal.Dot(viewVector) < 0)
                                        {
                                            allFrontFacing = false;
                                        }
                                    }

                                    // An edge has two sides, its own face and the radial edge's
                                    // face. Either side can be missing on a boundary, and a
                                    // missing side is not counted.
                                    IwPolyEdge polyEdgeRadial = edge.Radial;  // vector in opposite direction of first face - see driver code.
                                    if (polyEdgeRadial != null)
                                    {
                                        IwPolyFace polyFaceRadial = polyEdgeRadial.PolyFace;
                                        if (polyFaceRadial != null)
                                        {
                                            IwVector3d normal = polyFaceRadial.GetNormal();
                                            normal = symmetryTrans.MirrorVector(normal);
                                            if (normal.Dot(viewVector) < 0)
                                            {
                                                allFrontFacing = false;
                                            }
                                        }
                                    }
                                    // An edge is skipped only when both of its faces face away
                                    // from viewVector by the same sign test used for vertices.
                                    if (allFrontFacing == true)
                                        continue; // skip this edge
                                }
                                vertIndexArray.Add(edge.UniqueId);
                                if (!firstObjectFound)
                                {
                                    firstObjectFound = true;
                                    firstObjectTransform = symmetryTrans;
                                }
                            }
                        }
                    }
                }
            }
            else // faces
            {
                TriangleCache polyFaceTriangleCache = new TriangleCache();

                IwTArray<IwPolyFace> faceArray = SubDExec.ControlMesh.GetPolyFaces();

                IwTArray<IwPolyEdge> edgeContainer = new IwTArray<IwPolyEdge>();
                IwTArray<IwVector3d> facePoints = new IwTArray<IwVector3d>();

                foreach (IwAxis2Placement symmetryTrans in symmetryTransforms)
                {
                    foreach (IwPolyFace face in faceArray)
                    {
                        if (face.IsVisible)  // the level also... Work Item 1290
                        {
                            bool aPointInside = false;
                            bool aNonPointInside = false;
                            subd.GetSubDFacePoints(face, polyFaceTriangleCache, facePoints);
                            bool isFaceInBox = false;
                            foreach (IwVector3d point in facePoints)
                            {
                                IwVector3d mirrorPoint = symmetryTrans.MirrorPoint(point);
                                if (pseudoBox.ContainsPoint3d(mirrorPoint, tolerance))
                                {
                                    aPointInside = true;
                                }
                                else
                                {
                                    aNonPointInside = true;
                                }
                            }
                            // An empty point list never sets aPointInside, so a face with no
                            // display points is never selected in either mode.
                            if (mustBeCompletelyInsideBox == true)
                            {
                                if (aPointInside == true && aNonPointInside == false)
                                {
                                    isFaceInBox = true;
                                }
                            }
                            else
                            {
                                if (aPointInside == true)
                                    isFaceInBox = true;
                            }
                            if (isFaceInBox == true)
                            {
                                if (frontFacingOnly == true) // if select through is false, then only check the front facing (display) faces
                                {
                                    // Faces are kept only when the mirrored normal does not point
                                    // along viewVector, so a dot product of exactly zero still
                                    // counts as facing the viewer. This test is the reverse of the
                                    // sign used for vertices and edges.
                                    if (symmetryTrans.MirrorVector(face.GetNormal()).Dot(viewVector) > 0) // a convex object with single symmetry has one back face using a fair amount of edges...
                                                                                                        // Another back face is this face.  with more than two symmetry, we don't know - maybe displaying all faces...
                                        continue;
                                }
                                vertIndexArray.Add(face.UniqueId);
                                if (!firstObjectFound)
                                {
                                    firstObjectFound = true;
                                    firstObjectTransform = symmetryTrans;
                                }
                            }
                        }
                    }
                }
                // The triangle cache is disposed once every symmetry copy has been checked.
                polyFaceTriangleCache.Dispose();
            }
            return vertIndexArray;
        }

        #endregion
    }
}
