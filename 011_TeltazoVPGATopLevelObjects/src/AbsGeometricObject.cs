/*
 * Abstract base for displayable, selectable geometry nodes in the object graph. It persists
 * display colors, visibility flags, transparency, transforms and a local bounding box. It also
 * keeps render state that is not persisted: a graphics cache and one mesh collection per mesh
 * type. Drawing and picking both go through UpdateGraphicCache, which rebuilds meshes when
 * validation flags have been cleared; Render then draws the resulting GraphicsCache and the Pick
 * overloads query it. Hover state lives in three parallel arrays plus the global hit under the
 * mouse. Selections, undo, redo, edit snapshots and most invalidations are routed to the first
 * AbstractExecutive child, and transforms are delegated to AssemblyTransforms.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Xml;
using System.Xml.Linq;


namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// PersistedField numbers 1 to 20 are each used exactly once in this class, so a new persisted
    /// field needs a number outside that range.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.absgeometricobject", 1)]
    public abstract class AbsGeometricObject : GraphNode
    {
        [PersistedField(1)]
        private bool m_hideSpecialColors = false;

        public bool HideSpecialColors
        {
            get { return m_hideSpecialColors; }
            set { m_hideSpecialColors = value; }
        }

        public virtual void Draw()
        {
        }

        /// <summary>
        /// Besides the node flag, the setter pushes selectability onto every mesh already in the
        /// graphics cache. Meshes added to the cache later are not touched here, and with no cache
        /// only the node flag changes.
        /// </summary>
        public override bool IsNodeSelectable
        {
            get { return base.IsNodeSelectable; }
            set
            {
                base.IsNodeSelectable = value;
                GraphicsCache cache = GraphicCache;
                if (cache != null)
                {
                    foreach (AbsGraphicsCacheMesh mesh in cache.MeshCaches)
                    {
                        mesh.IsSelectable = value;
                    }
                }
            }
        }

        /// <summary>
        /// Holds the executive snapshot written by SaveStateBeforeEdit and read by
        /// RestoreStateBeforeEdit. It is null when no snapshot is held, and its position is left at
        /// 0 after saving.
        /// </summary>
        [field: PersistedField(2)]
        protected MemoryStream StateBeforeEditing { get; set; }

        /// <summary>
        /// Colors are stored as vectors with x, y and z holding red, green and blue and w holding
        /// alpha, as scRGB values. The defaults are opaque green for back faces and cross-hatch,
        /// opaque white for the object and hatching, and opaque black for edges and vertices.
        /// </summary>
        [PersistedField(3)]
        IwVector4d m_objectColorBackFaces = new IwVector4d(0, 1, 0, 1);
        [PersistedField(4)]
        IwVector4d m_objectColorCrossHatch = new IwVector4d(0, 1, 0, 1);
        [PersistedField(5)]
        IwVector4d m_objectColor = new IwVector4d(1, 1, 1, 1);
        [PersistedField(6)]
        IwVector4d m_hatchingColor = new IwVector4d(1, 1, 1, 1);
        [PersistedField(7)]
        IwVector4d m_edgeColor = new IwVector4d(0, 0, 0, 1);
        [PersistedField(8)]
        IwVector4d m_vertexColor = new IwVector4d(0, 0, 0, 1);
        [PersistedField(9)]
        private string m_statusBarString = null;
        /// <summary>
        /// Only stored here; Render reads it on each call to choose a built-in effect for the
        /// shaded meshes.
        /// </summary>
        [PersistedField(10)]
        private ShaderDisplayStyle m_shaderDisplay;
        [PersistedField(11)]
        protected DepthMode m_depthMode;

        /// <summary>
        /// Each color property converts between its vector and IwColor. The getter passes w first
        /// because FromScRgb takes alpha before red, green and blue, and the setter copies the four
        /// channels back without range checks.
        /// </summary>
        public IwColor ObjectColorBackFaces { get { return IwColor.FromScRgb((float)m_objectColorBackFaces.w, (float)m_objectColorBackFaces.x, (float)m_objectColorBackFaces.y, (float)m_objectColorBackFaces.z); } set { m_objectColorBackFaces.x = value.ScR; m_objectColorBackFaces.y = value.ScG; m_objectColorBackFaces.z = value.ScB; m_objectColorBackFaces.w = value.ScA; } }

        public IwColor ObjecColorCrossHatch { get { return IwColor.FromScRgb((float)m_objectColorCrossHatch.w, (float)m_objectColorCrossHatch.x, (float)m_objectColorCrossHatch.y, (float)m_objectColorCrossHatch.z); } set { m_objectColorCrossHatch.x = value.ScR; m_objectColorCrossHatch.y = value.ScG; m_objectColorCrossHatch.z = value.ScB; m_objectColorCrossHatch.w = value.ScA; } }
        /// <summary>
        /// Unlike the other colors, setting ObjectColor also copies the new red, green and blue
        /// into the diffuse color of the first material instance's definition. This happens only
        /// outside a database operation and only when that whole chain of objects exists; alpha is
        /// not passed on.
        /// </summary>
        public IwColor ObjectColor 
        { 
            get 
            { 
                return IwColor.FromScRgb((float)m_objectColor.w, (float)m_objectColor.x, (float)m_objectColor.y, (float)m_objectColor.z); 
            } 
            set 
            { 
                m_objectColor.x = value.ScR; 
                m_objectColor.y = value.ScG; 
                m_objectColor.z = value.ScB; 
                m_objectColor.w = value.ScA;

                // An alpha above 1 is reported by assertion but is still kept.
                if (m_objectColor.w > 1)
                    IwAssert.Fails();

                if (!GlobalCore.InsideDBOperation)
                {
                    // With no material instances there is nothing to update, so the setter returns
                    // after storing the color.
                    if (MaterialInstances == null || MaterialInstances.Children == null || MaterialInstances.Children.Size <= 0)
                        return;

                    //when "Use Material Colors" is off, we cannot see our dynamic color change when drag handler moving/selecting
                    IwMaterialInstance materialInstance = MaterialInstances.Children[0] as IwMaterialInstance;
                    if (materialInstance !=null && materialInstance.BaseMaterial!=null && materialInstance.BaseMaterial.MaterialDef != null)
                    {
                        var materialDef = materialInstance.BaseMaterial.MaterialDef;
                        materialDef.DiffuseColor = new IwVector3d(m_objectColor.x, m_objectColor.y, m_objectColor.z);
                        // Calls NotifyChanged after the diffuse color is replaced so that the
                        // material definition reports the change.
                        materialDef.NotifyChanged();
                    }
                }
            } 
        }
        public IwColor HatchingColor { get { return IwColor.FromScRgb((float)m_hatchingColor.w, (float)m_hatchingColor.x, (float)m_hatchingColor.y, (float)m_hatchingColor.z); } set{ m_hatchingColor.x = value.ScR; m_hatchingColor.y = value.ScG; m_hatchingColor.z = value.ScB; m_hatchingColor.w = value.ScA; } }
        public IwColor EdgeColor { get { return IwColor.FromScRgb((float)m_edgeColor.w, (float)m_edgeColor.x, (float)m_edgeColor.y, (float)m_edgeColor.z); } set { m_edgeColor.x = value.ScR; m_edgeColor.y = value.ScG; m_edgeColor.z = value.ScB; m_edgeColor.w = value.ScA; } }
        public IwColor VertexColor { get { return IwColor.FromScRgb((float)m_vertexColor.w, (float)m_vertexColor.x, (float)m_vertexColor.y, (float)m_vertexColor.z); } set { m_vertexColor.x = value.ScR; m_vertexColor.y = value.ScG; m_vertexColor.z = value.ScB; m_vertexColor.w = value.ScA; } }

        [NonSerialized]
        private IwVector3d m_rotationCenter = IwVector3d.Zero;
 
        /// <summary>
        /// Created by UpdateGraphicCache, UpdateNodeGraphicsCache or AssignMeshCollection, and
        /// released by Dispose or ClearAllGraphicsCaches. Render, IsInsideOf and the Pick overloads
        /// all treat null as nothing to draw or pick.
        /// </summary>
        [NonSerialized]
        protected GraphicsCache m_GraphicCache = null;
        public GraphicsCache GraphicCache
        {
            get
            {
                return m_GraphicCache;
            }
            set
            {
                m_GraphicCache = value;
            }
        }

        /// <summary>
        /// IsMoveable and IsDeletable both read and write the same frozen flag, inverted, so
        /// setting either one changes the other. For example, IsDeletable = false also makes
        /// IsMoveable false.
        /// </summary>
        public bool IsMoveable
        {
            get { return !(TestFlag(ListNodeBitFlags.FrozenBitFlag)); }
            set { SetFlag(ListNodeBitFlags.FrozenBitFlag, !(value)); }
        }

        public bool IsDeletable
        {
            get { return !(TestFlag(ListNodeBitFlags.FrozenBitFlag)); }
            set { SetFlag(ListNodeBitFlags.FrozenBitFlag, !(value)); }
        }

        /// <summary>
        /// The properties ending in Bit read and write raw flags in the node's second flag word
        /// without invalidating anything. The matching properties without the suffix, further down,
        /// compare first and invalidate graphics data only when the value actually changes.
        /// </summary>
        public bool UseTransparencyBit
        {
            get { return TestFlag2(ListNodeBitFlags2.UseTransparency); }
            set { SetFlag2(ListNodeBitFlags2.UseTransparency, value); }
        }
        public bool HideFacesBit
        {
            get { return TestFlag2(ListNodeBitFlags2.HideFaces); }
            set { SetFlag2(ListNodeBitFlags2.HideFaces, value); }
        }
        public bool HideCrossHatchBit
        {
            get { return TestFlag2(ListNodeBitFlags2.HideCrossHatchBitFlag); }
            set { SetFlag2(ListNodeBitFlags2.HideCrossHatchBitFlag, value); }
        }
        public bool HideEdgesBit
        {
            get { return TestFlag2(ListNodeBitFlags2.HideEdges); }
            set { SetFlag2(ListNodeBitFlags2.HideEdges, value); }
        }
        public bool HideVerticesBit
        {
            get { return TestFlag2(ListNodeBitFlags2.HideVertices); }
            set { SetFlag2(ListNodeBitFlags2.HideVertices, value); }
        }
        public bool HideTrianglesBit
        {
            get { return TestFlag2(ListNodeBitFlags2.HideTriangles); }
            set { SetFlag2(ListNodeBitFlags2.HideTriangles, value); }
        }
        public bool HideConstraintsBit
        {
            get { return TestFlag2(ListNodeBitFlags2.HideConstraints); }
            set { SetFlag2(ListNodeBitFlags2.HideConstraints, value); }
        }
        public bool HideDimensionsBit
        {
            get { return TestFlag2(ListNodeBitFlags2.HideDimensions); }
            set { SetFlag2(ListNodeBitFlags2.HideDimensions, value); }
        }
        public bool HidePrimitivesBit
        {
            get { return TestFlag2(ListNodeBitFlags2.HidePrimitives); }
            set { SetFlag2(ListNodeBitFlags2.HidePrimitives, value); }
        }
        public bool DisplayMaterialsBit
        {
            get { return TestFlag2(ListNodeBitFlags2.DisplayMaterials); }
            set { SetFlag2(ListNodeBitFlags2.DisplayMaterials, value); }
        }


        /// <summary>
        /// MeshGraphics is invalidated only on a real change, so assigning the current value costs
        /// nothing.
        /// </summary>
        public bool DisplayMaterials
        {
            get { return DisplayMaterialsBit; }
            set
            {
                if (DisplayMaterialsBit != value)
                {
                    DisplayMaterialsBit = value;
                    Invalidate(ValidationTypes.MeshGraphics);
                }
            }
        }
        public bool ZBufferEnabledBit
        {
            get { return TestFlag2(ListNodeBitFlags2.ZBufferEnabled); }
            set { SetFlag2(ListNodeBitFlags2.ZBufferEnabled, value); }
        }
        public bool HideConstraintGeometryBit
        {
            get { return TestFlag2(ListNodeBitFlags2.HideConstraintGeometry); }
            set { SetFlag2(ListNodeBitFlags2.HideConstraintGeometry, value); }
        }
        public bool HideReferenceGeometryBit
        {
            get { return TestFlag2(ListNodeBitFlags2.HideReferenceGeometry); }
            set { SetFlag2(ListNodeBitFlags2.HideReferenceGeometry, value); }
        }



        /// <summary>
        /// A virtual wrapper over the raw flag that invalidates nothing; it is virtual, so an
        /// object type can override it to react to the change.
        /// </summary>
        public virtual bool ZBufferEnabled
        {
            get
            {
                return ZBufferEnabledBit;
            }
            set
            {
                if (ZBufferEnabledBit != value)
                {
                    ZBufferEnabledBit = value;
                }
            }
        }

        /// <summary>
        /// A plain field access; the style takes effect in Render, which maps it to a built-in
        /// effect each time it draws.
        /// </summary>
        public ShaderDisplayStyle ShaderDisplay
        {
            get { return m_shaderDisplay; }
            set { m_shaderDisplay = value; }
        }

        public DepthMode DepthMode
        {
            get { return m_depthMode; }
            set { m_depthMode = value; }
        }
        public IwVector3d RotationCenter
        {
            get { return m_rotationCenter; }
            set { m_rotationCenter = value; }
        }
        [NonSerialized]
        private bool m_useRotationCenter;
        public bool UseRotationCenter
        {
            get { return m_useRotationCenter; }
            set { m_useRotationCenter = value; }
        }
        [NonSerialized]
        private bool m_usePaintSelection = false;
        public bool UsePaintSelection
        {
            get { return m_usePaintSelection; }
            set { m_usePaintSelection = value; }
        }
        /// <summary>
        /// Set by BeginDynamicMode and cleared by EndDynamicMode, which acts only while this is
        /// true.
        /// </summary>
        [NonSerialized]
        private bool m_inDynamicMode;

        public override bool IsInteractiveCommand { get { return false; } }
        public bool InDynamicMode { get { return m_inDynamicMode; } set { m_inDynamicMode = value; } }

        /// <summary>
        /// Flags stored by BeginDynamicMode. EndDynamicMode invalidates them on the current editing
        /// object and forward through the graph.
        /// </summary>
        [field: NonSerialized]
        public ValidationTypes EndDynamicModeValidation { get; set; }

        /// <summary>
        /// Scans the children in order and returns the first AbstractExecutive. It returns null
        /// when there are no children or none of that type. The lookup runs on every access and is
        /// not cached, and many members below use the result without a null check, so they require
        /// an executive child to be present.
        /// </summary>
        public virtual AbstractExecutive AbsExecutive
        {
            get
            {
                if (Children == null)
                    return null;
                if (Children.Size < 1)
                    return null;

                foreach (var child in Children)
                {
                    if (child is AbstractExecutive)
                        return child as AbstractExecutive;
                }
                return null;
            }
        }

        [NonSerialized]
        protected CommandModeManager m_commandModeManager;
        /// <summary>
        /// Created on first access with this object as owner and kept until Dispose, so callers
        /// never receive null before disposal.
        /// </summary>
        public CommandModeManager CommandModeManager
        {
            get
            {
                if (m_commandModeManager == null)
                {
                    m_commandModeManager = new CommandModeManager(this);
                }
                return m_commandModeManager;
            }
        }

        /// <summary>
        /// Hover state is kept in three parallel arrays: the sub-objects under the cursor, the
        /// selection hits that produced them, and, for each hit, how many sub-objects it covers.
        /// SetSubObjectUnderCursor records 1 per hit and SetSubObjectsUnderCursor records the list
        /// size. ClearSubObjectsUnderCursor resets all three together.
        /// </summary>
        [NonSerialized]
        private IwTArray<IIdentifiable> m_subObjectsUnderCursor;
        [NonSerialized]
        private IwTArray<SelectionHit> m_subObjectsUnderCursorHits;
        [NonSerialized]
        private IwTArray<int> m_subObjectsUnderCursorPerHit;
        /// <summary>
        /// Has an empty body; the hover setters call it before and after they change the arrays.
        /// </summary>
        protected void InvalidateSubObjsUnderCursor()
        {

        }

        /// <summary>
        /// Each of these getters creates an empty array on first read, so callers may use Size, Add
        /// or ReSet without a null check. Assigning null just makes the next read create a fresh
        /// array.
        /// </summary>
        public IwTArray<IIdentifiable> SubObjectsUnderCursor
        {
            get
            {
                if (m_subObjectsUnderCursor == null)
                    m_subObjectsUnderCursor = new IwTArray<IIdentifiable>();
                return m_subObjectsUnderCursor;
            }
            set
            {
                m_subObjectsUnderCursor = value;
            }
        }

        public IwTArray<SelectionHit> SubObjectsUnderCursorHits
        {
            get
            {
                if (m_subObjectsUnderCursorHits == null)
                    m_subObjectsUnderCursorHits = new IwTArray<SelectionHit>();
                return m_subObjectsUnderCursorHits;
            }
            set
            {
                m_subObjectsUnderCursorHits = value;
            }
        }

        public IwTArray<int>? SubObjectsUnderCursorPerHit {
            get
            {
                if (m_subObjectsUnderCursorPerHit == null)
                    m_subObjectsUnderCursorPerHit = new IwTArray<int>();
                return m_subObjectsUnderCursorPerHit;
            }
            set
            {
                m_subObjectsUnderCursorPerHit = value;
            }
        }

        /// <summary>
        /// Null when the parent is not an AbstractTopLevelCommand.
        /// </summary>
        public AbstractTopLevelCommand ContainerCmd
        {
            get
            {
                return Parent as AbstractTopLevelCommand;
            }
        }


        /// <summary>
        /// Defaults are applied only outside a database operation: z-buffer on, triangles hidden,
        /// clockwise culling and no depth offset. Inside a database operation these keep their
        /// field defaults. Because ZBufferEnabled is virtual, an override of it runs here before
        /// the derived constructor body.
        /// </summary>
        public AbsGeometricObject(GraphNode owner)
            : base(owner)
        {
            if (!GlobalCore.InsideDBOperation)
            {
                ZBufferEnabled = true;
                HideTrianglesBit = true;
                CullMode = CullDirectionMode.Clockwise;
                DepthMode = DepthMode.NoDepthOffset;
            }
        }

        /// <summary>
        /// Unlike the owner constructor, this one always applies its defaults. The object color
        /// comes from the current graphics color and passes through the ObjectColor setter, so it
        /// may also update the first material's diffuse color. HideTrianglesBit is not set here.
        /// </summary>
        public AbsGeometricObject(GraphNode source, CopyConstructorFlags flags)
            : base(source, flags)
        {
            ZBufferEnabled = true;
            CullMode = CullDirectionMode.Clockwise;
            ObjectColor = IwColor.FromArgb(Gfx.CurrentColor.A, Gfx.CurrentColor.R, Gfx.CurrentColor.G, Gfx.CurrentColor.B);
            DepthMode = DepthMode.NoDepthOffset;
        }

        /// <summary>
        /// The base version ignores the adjustment factor and the filter and only publishes the hit
        /// globally.
        /// </summary>
        public virtual void SetHitUnderMouse(SelectionHit hit, double adjustmentFactor, TopologyType selectionFilter)
        {
            Global.HitUnderMouse = hit;
        }

        /// <summary>
        /// Repaints are switched off while the object and then the hit sub-object are selected. The
        /// finally block switches them back on and repaints every view once, even if a step throws.
        /// Editing starts only when the click left exactly one selected sub-object, the action
        /// cleared the list first, and this type allows single-click editing. AbsExecutive must
        /// exist, because its result is used without a check.
        /// </summary>
        public virtual void SelectObjSubObjWithClosestHit(SelectionHit hit, SelectAction action, TopologyType selectionFilter)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                SelectionOn(action);
                AbstractExecutive exec = AbsExecutive;
                exec.SelectSubObject(hit.GetHitSubObject(), action);

                if (exec.GetSelectionCount() == 1)
                {
                    if (action == SelectAction.ClearSelectionListFirst)
                    {
                        if (CanEditOnSingleClick())
                        {
                            Edit(EditOptionsFlags.None);
                        }
                    }
                }
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Adds one tag that marks the whole object as found, and stamps the group with this
        /// object's GUID, overwriting any GUID the group already had.
        /// </summary>
        public void AddTopLevelObjectToSelectionGroup(IwSelectionGroup selGroup)
        {
            var tag = new IwSelectionTag();
            tag.SelectedObjectName = Name;
            tag.SelectionTagType = IwSelectionTagType.EntireObject;
            tag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
            selGroup.TopLevelObjectUniqueGUID = UniqueGUID;

            selGroup.SelectionTags.Add(tag);
        }
    

        /// <summary>
        /// Builds a list holding one group for this object. The group receives the GUID twice: once
        /// from its constructor and once from AddTopLevelObjectToSelectionGroup.
        /// </summary>
        public ExternalSelectionsList CreateExternalSelectionListForThisObject()
        {
            var selList = new ExternalSelectionsList();
            var group = new IwSelectionGroup(UniqueGUID);
            selList.SelectionGroups.Add(group);
            AddTopLevelObjectToSelectionGroup(group);
            return selList;
        }

        //adds any selected topological entities to the "selected tags" collection for the external selection provided.
        public virtual void AddCurrentSelectedToExternalSelection(ExternalSelectionsList externalSelection)
        {

        }

        /// <summary>
        /// Serializes the executive's subgraph into a new memory stream. Every node reached by the
        /// traversal is numbered by its position in the collected array. The executive is then
        /// forced to index 0 and the last serialization index is reset to -1. All of this must
        /// happen before WriteObjectToDB runs.
        /// </summary>
        public virtual void SaveStateBeforeEdit()
        {
            StateBeforeEditing = new MemoryStream();
            IwDatabaseIO io = new IwDatabaseIO(IwIOType.WriteToDatabase, StateBeforeEditing);

            //Set all the indices in the graph
            IwTArray<GraphNode> nodes = new IwTArray<GraphNode>();
            // The traversal adds nodes through hashNodes, and the numbering loop below reads them
            // back through the nodes array that hashNodes was built on.
            IwHashArray<GraphNode> hashNodes = new IwHashArray<GraphNode>(nodes, 20);

            AbsExecutive.TraverseGraphCollectNodes(hashNodes);
            for (int i = 0; i < nodes.Size; ++i)
                nodes[i].IndexForSerialization = i;
            AbsExecutive.IndexForSerialization = 0;
            IwAObject.LastSerializationIndex = -1;

            // The writer is disposed before the stream is rewound. Rewinding leaves the snapshot
            // ready to be read from its start.
            IwAObject.WriteObjectToDB(AbsExecutive, io);
            io.Dispose();
            StateBeforeEditing.Position = 0;
        }

        /// <summary>
        /// Requires a snapshot from SaveStateBeforeEdit; without one it asserts and changes
        /// nothing. It reads a new executive from the stream, disposes the current executive and
        /// adds the new one as a child. The snapshot is then disposed and cleared, so a second
        /// restore without a new save asserts. Everything is invalidated because data derived from
        /// the old executive no longer matches.
        /// </summary>
        public virtual void RestoreStateBeforeEdit()
        {
            if (StateBeforeEditing == null)
            {
                IwAssert.Fails();
                return;
            }
            StateBeforeEditing.Position = 0;
            AbstractExecutive exec = IwAObject.ReadObjectFromDB(new IwDatabaseIO(IwIOType.ReadFromDatabase, StateBeforeEditing)) as AbstractExecutive;

            AbsExecutive.Dispose();
            AddChild(exec);
            StateBeforeEditing.Dispose();
            StateBeforeEditing = null;
            Invalidate(ValidationTypes.All);

            Global.RepaintAllViews();
        }

        /// <summary>
        /// Drops the snapshot without restoring it. Calling it when no snapshot is held does
        /// nothing harmful.
        /// </summary>
        public virtual void RemoveStateBeforeEdit()
        {
            //MemoryStream should be disposed if not being used.
            if (StateBeforeEditing != null)
            {
                StateBeforeEditing.Dispose();
            }
            StateBeforeEditing = null;
        }

        /// <summary>
        /// True when any direct output of this node is a top-level Brep command; with no outputs it
        /// returns false.
        /// </summary>
        public bool AreBrepCommandsBelowMeInPart()
        {
            IwTArray<GraphNode> outputs = GetOutputs();

            foreach (var n in outputs)
            {
                if (n is AbstractTopLevelBrepCommand)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The base versions of the selection-group hooks below do nothing or return null.
        /// </summary>
        public virtual IwTArray<TYPE>? GetSubObjectsInSelectionGroup<TYPE>(IwSelectionGroup selGroup) where TYPE : IwAObject
        {
            return null;
        }

        public virtual void SelectSubObjectsUsingSelectionGroup(IwSelectionGroup selGroup)
        {

        }

        public virtual IwSelectionGroup? CreateSelectionGroupFromSubObjectSelection()
        {
            return null;
        }

        /// <summary>
        /// SelectObjSubObjWithClosestHit checks this; the default means a single click never starts
        /// editing.
        /// </summary>
        public virtual bool CanEditOnSingleClick()
        {
            return false;
        }

        public virtual bool BecomesTransparentOnEditing()
        {
            return true;
        }


        public virtual bool HasBetterRayfire()
        {
            return false;
        }

        /// <summary>
        /// The base version always misses and returns a default hit; meshIndex, pickTol and
        /// bestAnswer are not used here.
        /// </summary>
        public virtual bool RayFire(IwVector3d rayPoint, IwVector3d rayVector, double pickTol, int meshIndex, out SelectionHit hit, double bestAnswer = 1e20)
        {
            hit = new SelectionHit();
            return false;
        }

        public virtual IwTArray<int>? GetUniqueIDToMaterialIndexMap(int numMaterials)
        {
            return null;
        }

        /// <summary>
        /// Copies display settings through the public setters, so the destination runs its own
        /// invalidation and its ObjectColor material update. The draft-angle display info is
        /// assigned directly. Name, placement and the frozen flag are not copied here;
        /// CopyAttributesTo handles those.
        /// </summary>
        public virtual void MoveAttributesTo(AbsGeometricObject destination)
        {
            destination.ZBufferEnabled = ZBufferEnabled;
            destination.DepthMode = DepthMode;
            destination.ObjectColor = ObjectColor;
            destination.ObjectColorBackFaces = ObjectColorBackFaces;
            destination.EdgeColor = EdgeColor;
            destination.VertexColor = VertexColor;
            destination.HideVertices = HideVertices;
            destination.HideEdges = HideEdges;
            destination.HideFaces = HideFaces;
            destination.DepthMode = DepthMode;
            destination.DisplayMaterials = DisplayMaterials;
            destination.HatchingColor = HatchingColor;
            destination.HideTriangles = HideTriangles;
            destination.m_draftAngleDisplayInfo = this.m_draftAngleDisplayInfo;
        }

        /// <summary>
        /// Writes the object color field directly, which skips the ObjectColor setter, its alpha
        /// check and its material update. The other colors, material display and transparency go
        /// through their setters. The closing Invalidate passes ValidationTypes.None.
        /// </summary>
        public void CopyAppearanceTo(AbsGeometricObject destination)
        {
            destination.m_objectColor = m_objectColor;
            destination.ObjectColorBackFaces = ObjectColorBackFaces;
            destination.ObjecColorCrossHatch = ObjecColorCrossHatch;
            destination.EdgeColor = EdgeColor;
            destination.VertexColor = VertexColor;
            destination.HatchingColor = HatchingColor;
            destination.DisplayMaterials = DisplayMaterials;
            destination.UseTransparency = UseTransparency;
            destination.Transparency = Transparency;
            destination.Invalidate(ValidationTypes.None);
        }

        public virtual Type GetSubObjectCommandModeType()
        {
            return typeof(VPGASubObjectSelectionCmdMode);
        }

        [field: NonSerialized]
        public AbsGeometricObject GroundPlane { get; set; }

        [PersistedField(12)]
        private ObjectOffsetType objectOffset = ObjectOffsetType.ObjectCenter;
        /// <summary>
        /// Moves the pivot to a point of the local bounding box chosen by the offset type. Points
        /// are given in box parameters, where 0 is the minimum and 1 the maximum on each axis. For
        /// a box from (0,0,0) to (10,4,2), ObjectCenter gives (5,2,1) and MinimumYZMaxumumX gives
        /// (10,0,0). ResetToDefault gives the identity pivot. Only the pivot placement changes; the
        /// node placement stays as it was.
        /// </summary>
        public virtual ObjectOffsetType ObjectOffset
        {
            get { return objectOffset; }
            set
            {
                // Starting from the node origin supplies the pivot for any offset type that has no
                // case below.
                IwVector3d targetOrigin = NodePlacement.Origin;

                objectOffset = value;

                IwExtent3d extents = LocalBoundingBox;

                switch (objectOffset)
                {
                    case ObjectOffsetType.ObjectCenter:
                        {
                            targetOrigin = extents.Evaluate(0.5, 0.5, 0.5);
                            break;
                        }
                    case ObjectOffsetType.MinimumXYZ:
                        {
                            targetOrigin = extents.Evaluate(0, 0, 0);
                            break;
                        }
                    case ObjectOffsetType.MinimumYZMaxumumX:
                        {
                            targetOrigin = extents.Evaluate(1, 0, 0);
                            break;
                        }
                    case ObjectOffsetType.MinimumXZMaximumY:
                        {
                            targetOrigin = extents.Evaluate(0, 1, 0);
                            break;
                        }
                    case ObjectOffsetType.MinimumZMaximumXY:
                        {
                            targetOrigin = extents.Evaluate(1, 1, 0);
                            break;
                        }
                    case ObjectOffsetType.MinimumXYMaximumZ:
                        {
                            targetOrigin = extents.Evaluate(0, 0, 1);
                            break;
                        }
                    case ObjectOffsetType.MinimumYMaximumXZ:
                        {
                            targetOrigin = extents.Evaluate(1, 0, 1);
                            break;
                        }
                    case ObjectOffsetType.MaximumXYZ:
                        {
                            targetOrigin = extents.Evaluate(1, 1, 1);
                            break;
                        }
                    case ObjectOffsetType.MinimumXMaximumYZ:
                        {
                            targetOrigin = extents.Evaluate(0, 1, 1);
                            break;
                        }
                    case ObjectOffsetType.MinimumYCenterXZ:
                        {
                            targetOrigin = extents.Evaluate(0.5, 0, 0.5);
                            break;
                        }
                    case ObjectOffsetType.MinimumXCenterYZ:
                        {
                            targetOrigin = extents.Evaluate(0, 0.5, 0.5);
                            break;
                        }
                    case ObjectOffsetType.MinimumZCenterXY:
                        {
                            targetOrigin = extents.Evaluate(0.5, 0.5, 0);
                            break;
                        }
                    case ObjectOffsetType.MaximumYCenterYZ:
                        {
                            targetOrigin = extents.Evaluate(0.5, 1, 0.5);
                            break;
                        }
                    case ObjectOffsetType.MaximumZCenterXY:
                        {
                            targetOrigin = extents.Evaluate(0.5, 0.5, 1);
                            break;
                        }
                }

                if (objectOffset == ObjectOffsetType.ResetToDefault)
                    NodePivotPlacement = new IwAxis2Placement(false);
                else
                    NodePivotPlacement = new IwAxis2Placement(targetOrigin);
            }
        }

        /// <summary>
        /// Returns the container child found by GetSingleChild. Setting removes and disposes any
        /// existing container before adding the new one, so the old container must not be used
        /// after the assignment.
        /// </summary>
        public IwMaterialInstanceContainer MaterialInstances
        {
            get
            {
                return GetSingleChild<IwMaterialInstanceContainer>();
            }
            set
            {
                IwMaterialInstanceContainer oldContainer = GetSingleChild<IwMaterialInstanceContainer>();
                if (oldContainer != null)
                {
                    RemoveChild(oldContainer);
                    oldContainer.Dispose();
                }

                AddChild(value);
            }
        }

        [field: PersistedField(13)]
        public CullDirectionMode CullMode { get; set; }
        /// <summary>
        /// The DraftAngle properties below read and write fields of this object directly.
        /// </summary>
        [PersistedField(14)]
        protected IwDraftAngleDisplayInformation m_draftAngleDisplayInfo;


        public DraftAngleDisplayType DraftAngleDisplayType
        {
            get
            {
                return m_draftAngleDisplayInfo.DraftAngleDisplayType;
            }
            set
            {
                m_draftAngleDisplayInfo.DraftAngleDisplayType = value;
            }
        }

        public IwVector3d DraftAnglePlanePoint
        {
            get
            {
                return m_draftAngleDisplayInfo.DraftAnglePlanePoint;
            }
            set
            {
                m_draftAngleDisplayInfo.DraftAnglePlanePoint = value;
            }
        }

        public IwVector3d DraftAnglePlaneNormal
        {
            get
            {
                return m_draftAngleDisplayInfo.DraftAnglePlaneNormal;
            }
            set
            {
                m_draftAngleDisplayInfo.DraftAnglePlaneNormal = value;
            }
        }
        public bool DraftAngleFlipDirection
        {
            get
            {
                return m_draftAngleDisplayInfo.DraftAngleFlipDirection;
            }
            set
            {
                m_draftAngleDisplayInfo.DraftAngleFlipDirection = value;
            }
        }

        public double DraftAngleMinimum
        {
            get
            {
                return m_draftAngleDisplayInfo.DraftAngleMinimum;
            }
            set
            {
                m_draftAngleDisplayInfo.DraftAngleMinimum = value;
            }
        }
        /// <summary>
        /// Cached text that is rebuilt when it is null or when Geometry is invalid. Reading it
        /// marks Geometry valid on this node, so a later IsValid(Geometry) check returns true until
        /// something invalidates Geometry again. A value assigned through the setter raises
        /// PropertyChanged, but it is replaced on the next read after a geometry invalidation.
        /// </summary>
        public string StatusBarString
        {
            get
            {
                if (m_statusBarString == null || !IsValid(ValidationTypes.Geometry))
                {
                    m_statusBarString = GetObjectStatusString();
                    Validate(ValidationTypes.Geometry);
                }
                return m_statusBarString;
            }
            set
            {
                m_statusBarString = value;
                NotifyPropertyChanged("StatusBarString");
            }
        }

        /// <summary>
        /// Returns the executive's status text, or null without an executive. A null result makes
        /// StatusBarString rebuild it on every read.
        /// </summary>
        public virtual string GetObjectStatusString()
        {
            if (AbsExecutive != null)
            {
                return AbsExecutive.GetStatusString();
            }
            return null;
        }

        /// <summary>
        /// The object name is the given display name, else the node name, else the type name when
        /// the name is blank. An invalid box or a non-finite dimension gives the unavailable text.
        /// Otherwise each dimension is printed with six significant digits. For example, 12.5, 3
        /// and 0.25 with unit "in" give "Part - Bounding box (X/Y/Z): 12.5 x 3 x 0.25 in". No unit
        /// suffix is written when the abbreviation is null or empty.
        /// </summary>
        internal string GetBoundingBoxStatusString(string displayName = null)
        {
            string objectName = displayName ?? Name;
            if (string.IsNullOrWhiteSpace(objectName))
            {
                objectName = GetTypeName();
            }

            IwExtent3d bbox = WorldSpaceBoundingBox;
            IwVector3d dims = bbox.DiagonalVector;

            if (!bbox.IsValid() || !double.IsFinite(dims.x) || !double.IsFinite(dims.y) || !double.IsFinite(dims.z))
            {
                return $"{objectName} - Bounding box unavailable";
            }

            // Find a PlatformContext ancestor so the user sees their actual display unit
            // (e.g. "in" / "ft") instead of the bare internal count, which is otherwise
            // ambiguous between internal and display units.
            PlatformContext unitContext = null;
            // The walk starts at this node itself, so a PlatformContext reports its own units. The
            // nearest match wins, and the open context is used when no ancestor matches.
            for (GraphNode n = this; n != null; n = n.Parent)
            {
                if (n is PlatformContext pc) { unitContext = pc; break; }
            }
            unitContext ??= Global.OpenContext;

            string unitAbbrev = unitContext?.ModelUnitsAbreviation;

            return $"{objectName} - Bounding box (X/Y/Z): {dims.x:G6} x {dims.y:G6} x {dims.z:G6}{(string.IsNullOrEmpty(unitAbbrev) ? "" : " " + unitAbbrev)}";
        }

        /// <summary>
        /// Reading StatusBarString here may rebuild the cached text and mark Geometry valid before
        /// the ribbon is updated.
        /// </summary>
        public virtual void PrintWindowStatus()
        {
            var statusString = StatusBarString;
            GlobalCore.UICallback.SetRibbonWindowStatus(statusString);
        }

        /// <summary>
        /// Bakes the current placement into the geometry and then resets the placement to identity,
        /// so the world position stays the same. The order matters: resetting first would lose the
        /// transform. The base TransformGeometry only asserts, so this needs an override of it to
        /// do anything.
        /// </summary>
        public void PushTransformToGeometry()
        {
            IwAxis2Placement my2p = NodePlacement;
            TransformGeometry(my2p);
            IwAxis2Placement newPlacement = new IwAxis2Placement(false);
            NodePlacement = newPlacement;
        }

        /// <summary>
        /// Passes true to AssemblyTransforms.World, whereas AuthoredWorldTransformMatrix passes
        /// false.
        /// </summary>
        public virtual IwMatrix WorldTransformMatrix
        {
            get
            {
                return AssemblyTransforms.World(this, true);
            }
        }

        public virtual void TransformGeometry(IwAxis2Placement placement)
        {
            IwAssert.Fails();
        }

        /// <summary>
        /// Each Hide wrapper changes its raw bit only when the value really changes, and then
        /// invalidates. Faces, cross-hatch, edges, dimensions, constraints and primitives
        /// invalidate Shader; vertices and triangles invalidate GraphicAttributes. Through the
        /// Invalidate override, the executive is invalidated as well.
        /// </summary>
        public bool HideFaces
        {
            get { return HideFacesBit; }
            set
            {
                if (value != HideFacesBit)
                {
                    Invalidate(ValidationTypes.Shader);
                    HideFacesBit = value;
                }
            }
        }
        public bool HideCrossHatch
        {
            get { return HideCrossHatchBit; }
            set
            {
                if (value != HideCrossHatchBit)
                {
                    Invalidate(ValidationTypes.Shader);
                    HideCrossHatchBit = value;
                }
            }
        }

        public bool HideEdges
        {
            get { return HideEdgesBit; }
            set
            {
                if (value != HideEdgesBit)
                {
                    HideEdgesBit = value;
                    Invalidate(ValidationTypes.Shader);
                }
            }
        }

        public bool HideVertices
        {
            get { return HideVerticesBit; }
            set
            {
                if (value != HideVerticesBit)
                {
                    Invalidate(ValidationTypes.GraphicAttributes);
                    HideVerticesBit = value;
                }
            }
        }

        public bool HideTriangles
        {
            get { return HideTrianglesBit; }
            set
            {
                if (value != HideTrianglesBit)
                {
                    HideTrianglesBit = value;
                    Invalidate(ValidationTypes.GraphicAttributes);
                }
            }
        }

        public bool HideDimensions
        {
            get { return HideDimensionsBit; }
            set
            {
                if (value != HideDimensionsBit)
                {
                    HideDimensionsBit = value;
                    Invalidate(ValidationTypes.Shader);
                }
            }
        }

        public bool HideConstraints
        {
            get { return HideConstraintsBit; }
            set
            {
                if (value != HideConstraintsBit)
                {
                    HideConstraintsBit = value;
                    Invalidate(ValidationTypes.Shader);
                }
            }
        }

        public bool HidePrimitives
        {
            get { return HidePrimitivesBit; }
            set
            {
                if (value != HidePrimitivesBit)
                {
                    HidePrimitivesBit = value;
                    Invalidate(ValidationTypes.Shader);
                }
            }
        }

        /// <summary>
        /// Creates the container when it is missing. This relies on the container's constructor
        /// attaching it to this node, because the loop then reads it back through
        /// MaterialInstances. Each definition gets a new view-dependent material from the open
        /// context's template; the material is registered in the context's material container and
        /// an instance of it is added here. Existing instances are kept, so repeated calls append
        /// more.
        /// </summary>
        public void SetupMaterials(IwTArray<IwMaterialDefinition> materials)
        {
            if (MaterialInstances == null)
            {
                new IwMaterialInstanceContainer(this);
            }

            for (int i = 0; i < materials.Size; i++)
            {
                IwMaterialDefinition glMat = materials[i];
                IwMaterial mat = Global.OpenContext.MaterialTemlateContainer[BuiltinMaterialType.ViewDependent].Instantiate();
                mat.MaterialDef = glMat;
                Global.OpenContext.MaterialContainer.AddChild(mat);
                MaterialInstances.AddChild(new IwMaterialInstance(MaterialInstances, mat));
            }
        }

        /// <summary>
        /// Empty in the base class; UpdateGraphicCache calls it while MeshGraphics is invalid.
        /// </summary>
        public virtual void SetAllMeshesAttributes(bool staticMeshModified = true)
        {
            
        }
        /// <summary>
        /// Background job body for UpdateGraphicCachesWithProgress. The job argument must be the
        /// array of objects, and null entries are skipped. View repaints stay disabled until the
        /// loop ends or throws. One outer task is reported over 0 to 100, and a single progress
        /// report of 1 is sent before the loop starts.
        /// </summary>
        private static void bw_DoUpdateGraphicCaches(object sender, DoWorkEventArgs e)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                IwTArray<AbsGeometricObject> updateMeBrepRoot = e.Argument as IwTArray<AbsGeometricObject>;
                BackgroundWorker worker = sender as BackgroundWorker;
                var progressTracker = new IwProgressPrinter(worker);
                progressTracker.SetCurrentOuterTask("Creating Graphics", 0, 100);

                worker.ReportProgress(1, "Creating Graphics");

                foreach (var sbr in updateMeBrepRoot)
                {
                    if (sbr == null)
                        continue;

                    sbr.UpdateGraphicCache();
                }
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
            }
        }

        /// <summary>
        /// The three colors come from the platform settings. Vertex scales are 2 for highlight and
        /// 4 for hover and hover-highlight. Edge scales are 2 for hover, 1.5 for highlight and 2.5
        /// for hover-highlight. Both branches of the editing-object test assign these same values.
        /// </summary>
        public virtual void GetHoverHighlightHoverAndHilight(out IwColor hover, out IwColor hilight, out IwColor hoverHilight,
            out double hoverEdgeScale, out double hoverVertexScale,
             out double hilightEdgeScale, out double hilightVertexScale,
             out double hoverHilightEdgeScale, out double hoverHilightVertexScale)
        {
            hover = Global.PlatformSettings.HoverColor;
            hilight = Global.PlatformSettings.SubObjHighlightColor;
            hoverHilight = Global.PlatformSettings.HoverHighlightColor;
            if (GlobalCore.UICallback.GetEditingObject() == this)
            {
                hilightVertexScale = 2;
                hoverVertexScale = 4;
                hoverHilightVertexScale = 4;

                hoverEdgeScale = 2;
                hilightEdgeScale = 1.5;
                hoverHilightEdgeScale = 2.5;
            }
            else
            {
                hilightVertexScale = 2;
                hoverVertexScale = 4;
                hoverHilightVertexScale = 4;

                hoverEdgeScale = 2;
                hilightEdgeScale = 1.5;
                hoverHilightEdgeScale = 2.5;
            }
        }

        /// <summary>
        /// Returns the first VPGABrepObject child named ReferenceBrepGeometry, which is the name
        /// SetConstraintBrep gives the object it creates.
        /// </summary>
        public VPGABrepObject ConstraintBrepObject
        {
            get
            {
                IwTArray<VPGABrepObject> outputBrepObj = GetChildren<VPGABrepObject>();

                foreach (var bo in outputBrepObj)
                {
                    if (bo.Name == "ReferenceBrepGeometry")
                    {
                        return bo;
                    }
                }
                return null;
            }
            // Setting removes and disposes every VPGARealBrepObject child first, then adds the
            // value only if it is a VPGARealBrepObject. The value must already carry the
            // ReferenceBrepGeometry name, because the check afterwards uses the getter and asserts
            // when the getter finds nothing. Null just removes them all.
            set
            {
                if (value != null)
                {
                    //remove all constraint geometry
                    IwTArray<GraphNode> children = GetChildren();
                    foreach (var child in children)
                    {
                        if (child is VPGARealBrepObject)
                        {
                            RemoveChild(child);
                            child.Dispose();
                        }
                    }

                    if (value is VPGARealBrepObject)
                    {
                        AddChild(value);
                    }

                    if (ConstraintBrepObject == null && value != null)
                    {
                        IwAssert.Fails();
                        return;
                    }
                }
                else
                {
                    //remove all constraint geometry
                    IwTArray<GraphNode> children = GetChildren();
                    foreach (var child in children)
                    {
                        if (child is VPGARealBrepObject)
                        {
                            RemoveChild(child);
                            child.Dispose();
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// With no reference geometry the setter does nothing, not even store the flag. Otherwise
        /// it stores the flag and sets the reference node's visibility to the opposite.
        /// </summary>
        public bool HideReferenceGeometry
        {
            get { return HideReferenceGeometryBit; }
            set
            {
                if (ReferenceGeometry != null)
                    if (HideReferenceGeometryBit != value)
                    {
                        HideReferenceGeometryBit = value;
                        ReferenceGeometry.IsNodeVisible = !HideReferenceGeometryBit;
                    }
            }
        }

        [NonSerialized] private bool m_showReferenceGeometryOutsideOfEditMode;

        public bool ShowReferenceGeometryOutsideOfEditMode
        {
            get { return m_showReferenceGeometryOutsideOfEditMode; }
            set { m_showReferenceGeometryOutsideOfEditMode = value; }
        }

        /// <summary>
        /// Read from the input slot named ReferenceGeometry. An empty slot or one holding several
        /// inputs gives null.
        /// </summary>
        public AbsGeometricObject ReferenceGeometry
        {
            get
            {
                IwTArray<GraphNode> nodes = GetNamedInputs("ReferenceGeometry");

                if (nodes != null && nodes.Size == 1)
                {
                    return nodes[0] as AbsGeometricObject;
                }

                return null;
            }
            // A non-null value first clears every input in the slot. It is then added unless it is
            // a sketch object; mesh objects are always added. A rejected sketch leaves the slot
            // empty, and the check that follows asserts. Null clears the slot and, on a SubD
            // object, also turns off constraining to reference geometry.
            set
            {
                if (value != null)
                {
                    //remove reference geometry
                    IwTArray<GraphNode> children = GetNamedInputs("ReferenceGeometry");
                    foreach (var child in children)
                    {
                        RemoveInput(child);
                    }
                    if (value is VPGAMeshObject)
                        AddNamedInput(value, "ReferenceGeometry");
                    else if (!(value is VPGASketchObject))
                        AddNamedInput(value, "ReferenceGeometry");

                    if (ReferenceGeometry == null && value != null)
                    {
                        IwAssert.Fails();
                        return;
                    }
                }
                else
                {
                    //remove all reference geometry
                    IwTArray<GraphNode> children = GetNamedInputs("ReferenceGeometry");
                    foreach (var child in children)
                    {
                        RemoveInput(child);
                    }
                    if (this is VPGASubDObject subDObject)
                        subDObject.SubDExec.IsConstrainedToReferenceGeometry = false;
                }
            }
        }


        /// <summary>
        /// Not serialized; null means full opacity.
        /// </summary>
        [NonSerialized] private double? m_animationPreviewOpacity;
        [Browsable(false)] public double AnimationPreviewOpacity => m_animationPreviewOpacity ?? 1.0;
        /// <summary>
        /// Multiplies the preview opacity by the opacity derived from Transparency, which is read
        /// as a percentage. For example, preview 0.5 and Transparency 40 with UseTransparency on
        /// give 0.5 × 0.6 = 0.3. With UseTransparency off, only the preview factor counts.
        /// </summary>
        [Browsable(false)] public double EffectiveOpacity => AnimationPreviewOpacity * (UseTransparency ? Math.Clamp(1.0 - Transparency/100, 0,1) : 1);
        /// <summary>
        /// False only when the preview opacity is 0; Render and UpdateNodeGraphicsCache then skip
        /// their work entirely.
        /// </summary>
        [Browsable(false)] public bool IsAnimationVisible => AnimationPreviewOpacity > 0;
        /// <summary>
        /// Whether the object is shown: the node visibility, unless an object type decides otherwise.
        /// </summary>
        [Browsable(false)] public virtual bool IsVisible { get => IsNodeVisible; set => IsNodeVisible = value; }
        /// <summary>
        /// True when the object's history entry lies after its part's rollback marker.
        /// </summary>
        public bool IsRolledBack() => HistoryRollback.IsRolledBack(this);
        /// <summary>
        /// Sets temporary opacity used when rendering this object's graphics cache.
        /// Null resets to full opacity; non-finite values are rejected.
        /// </summary>
        public void SetAnimationPreviewOpacity(double? opacity)
        {
            if (opacity is double x && !double.IsFinite(x))
                throw new ArgumentOutOfRangeException(nameof(opacity));
            // Finite values are clamped into 0 to 1, so 1.7 is stored as 1 and -0.2 as 0.
            m_animationPreviewOpacity = opacity is null ? null : double.Clamp(opacity.Value, 0, 1);
        }
        /// <summary>
        /// World-space bounding box, computed from local bounds + WorldTransformMatrix.
        /// </summary>
        public IwExtent3d WorldSpaceBoundingBox => AssemblyTransforms.TransformBounds(LocalBoundingBox, WorldTransformMatrix);


        public delegate void SetGraphicsCacheCallback(GraphicsCache cache);
        public delegate void UpdateGraphicsCallback();

        public static int CurrentDBVersion = 1;
        public static UpdateGraphicsCallback UpdateGraphicsEvent;



        public delegate void UpdateNodePlacementCallback(AbsGeometricObject node, IwAxis2Placement newPlacement);
        /// <summary>
        /// Raised by the NodePlacement setter before the edit is applied; it is not serialized.
        /// </summary>
        [field: NonSerialized] public event UpdateNodePlacementCallback UpdateNodePlacementEvent;

        /// <summary>Authored local assembly transform used to compute the world transform.</summary>
        [PersistedField(16)] IwAxis2Placement m_nodePlacement = new IwAxis2Placement(false);
        /// <summary>
        /// Packed local matrix. When present it takes priority over m_nodePlacement in
        /// LocalTransformMatrix, and it stays null until that property's setter runs.
        /// </summary>
        [PersistedField(17)] private IwTArray<double> m_localAssemblyTransform;
        /// <summary>
        /// Set for the duration of a call by Render with a parent transform, and held between the
        /// two SwapTransforms calls of a swap.
        /// </summary>
        [NonSerialized] internal IwMatrix TemporaryWorldTransform;
        /// <summary>
        /// The swap partner, and the temporary transform that was in place before the swap, so that
        /// the second SwapTransforms call can restore it.
        /// </summary>
        [NonSerialized] AbsGeometricObject m_swapPartner; [NonSerialized] IwMatrix m_savedSwapTransform;
        /// <summary>The local transform of this node relative to its parent.</summary>
        public IwMatrix LocalTransformMatrix
        {
            // A packed matrix set through this property wins; otherwise the matrix comes from the
            // placement, scale included.
            get => m_localAssemblyTransform is not null ? AssemblyTransforms.Unpack([.. m_localAssemblyTransform]) : m_nodePlacement.GetIwMatrixWithScale();
            // Validates the matrix before either field changes. It then stores both the packed
            // matrix and a placement derived from it, so the two agree, and calls
            // AssemblyTransforms.Invalidate. The diagnostic trace is completed only after all
            // those steps; the using statement disposes it either way.
            set
            {
                using var trace=Diagnostics.DiagnosticSessionRecorder.Transform(this,value); AssemblyTransforms.Validate(value); m_localAssemblyTransform=new IwTArray<double>(AssemblyTransforms.Pack(value)); m_nodePlacement=AssemblyTransforms.EditingPlacement(value); AssemblyTransforms.Invalidate(); trace?.Complete(); }
        }

        /// <summary>The tree path that identifies this exact occurrence node.</summary>
        public AssemblyObjectPath OccurrencePath => AssemblyObjectPath.FromNode(this);

        /// <summary>The world transform generated solely by persisted authored transforms.</summary>
        public IwMatrix AuthoredWorldTransformMatrix => AssemblyTransforms.World(this,false);

        /// <summary>
        /// Virtual so an object type can supply a different geometry transform; by default it is
        /// the authored world transform.
        /// </summary>
        public virtual IwMatrix AuthoredGeometryTransformMatrix => AuthoredWorldTransformMatrix;
        public void SetWorldTransformMatrix(IwMatrix matrix) => AssemblyTransforms.SetWorld(this,matrix);

        /// <summary>
        /// The getter derives a placement from the authored world transform, not from the local
        /// transform. The setter raises UpdateNodePlacementEvent before
        /// AssemblyTransforms.EditPlacement applies the edit, so handlers still see the old
        /// placement through the getter.
        /// </summary>
        public virtual IwAxis2Placement NodePlacement 
        { 
            get 
            { 
                return AssemblyTransforms.EditingPlacement(AuthoredWorldTransformMatrix);
            }
            set
            {
                UpdateNodePlacementEvent?.Invoke(this, value);
                AssemblyTransforms.EditPlacement(this,value);
            }
        }

        /// <summary>The placement derived from the effective world transform.</summary>
        [Browsable(false)]
        public IwAxis2Placement EffectiveNodePlacement => AssemblyTransforms.EditingPlacement(WorldTransformMatrix);

        [NonSerialized] private bool m_hasAnimationPreview;
        [Browsable(false)] public bool HasAnimationPreview => m_hasAnimationPreview;

        [NonSerialized] public IwVector3d OldNodeScale = new IwVector3d(1.0, 1.0, 1.0);
        [NonSerialized] public IwVector3d OldNodeOrigin = new IwVector3d(0.0, 0.0, 0.0);

        [NonSerialized] private IwAxis2Placement m_animationPreviewDelta = new IwAxis2Placement(false);
        /// <summary>
        /// Returns the identity when no preview is active, whatever the stored delta holds.
        /// </summary>
        [Browsable(false)] public IwAxis2Placement AnimationPreviewDelta => m_hasAnimationPreview ? m_animationPreviewDelta : new IwAxis2Placement(false);
        /// <summary>
        /// Null clears the preview flag and resets the delta to identity. In either case
        /// AssemblyTransforms is invalidated so the change is picked up.
        /// </summary>
        public void SetAnimationPreviewDelta(IwAxis2Placement? delta)
        {
            m_hasAnimationPreview = delta.HasValue;
            m_animationPreviewDelta = delta ?? new IwAxis2Placement(false);
            AssemblyTransforms.Invalidate();
        }
        /// <summary>
        /// With a preview active, the placement is transformed by the delta, scale included;
        /// otherwise it is returned unchanged.
        /// </summary>
        protected IwAxis2Placement ApplyAnimationPreview(IwAxis2Placement placement)
            => m_hasAnimationPreview ? placement.TransformAxis2PlacementWithScale(m_animationPreviewDelta) : placement;

        /// <summary>
        /// The pivot is separate from the node placement; ObjectOffset sets it.
        /// </summary>
        [PersistedField(15)] private IwAxis2Placement m_nodePivotPlacement = new IwAxis2Placement(false);
        public IwAxis2Placement NodePivotPlacement
        {
            get { return m_nodePivotPlacement; }
            set { m_nodePivotPlacement = value; }
        }

        /// <summary>
        /// The setter reads the whole placement, changes its scale and writes it back, so the
        /// placement event and the edit run just as for any other placement change.
        /// </summary>
        public IwVector3d NodeScale
        {
            get { return NodePlacement.Scale; }
            set { IwAxis2Placement p = NodePlacement; p.Scale = value; NodePlacement = p; }
        }


        /// <summary>
        /// Copies name, placement, pivot, scale and the frozen flag before the base attributes.
        /// NodeScale is written after NodePlacement, so its read-modify-write applies to the copied
        /// placement. IsMoveable and IsDeletable write the same flag.
        /// </summary>
        public void CopyAttributesTo(AbsGeometricObject destination)
        {
            destination.Name = Name;
            destination.NodePlacement = NodePlacement;
            destination.NodePivotPlacement = NodePivotPlacement;
            destination.NodeScale = NodeScale;
            destination.IsMoveable = IsMoveable;
            destination.IsDeletable = IsDeletable;
            base.CopyAttributesTo(destination);
        }

        /// <summary>
        /// Holds one collection per mesh type. InitializeGraphRecursive rebuilds it empty and
        /// Dispose sets it to null. GetMeshCollection and ClearAllGraphicsCaches check for null;
        /// GetNumberMeshCollections and AssignMeshCollection do not.
        /// </summary>
        [NonSerialized]
        Dictionary<MeshTypes, MeshCollection> m_meshCollections = new Dictionary<MeshTypes, MeshCollection>();

        /// <summary>Swaps the world transforms of this object and another one; calling again with the same object restores both.</summary>
        /// <param name="otherObject">The object to swap transforms with.</param>
        public void SwapTransforms(AbsGeometricObject otherObject){if(!ReferenceEquals(m_swapPartner,otherObject)){if(m_swapPartner is not null||otherObject.m_swapPartner is not null)throw new InvalidOperationException("Nested reference transform swap.");IwMatrix mine=WorldTransformMatrix,other=otherObject.WorldTransformMatrix;m_savedSwapTransform=TemporaryWorldTransform;otherObject.m_savedSwapTransform=otherObject.TemporaryWorldTransform;TemporaryWorldTransform=other;otherObject.TemporaryWorldTransform=mine;m_swapPartner=otherObject;otherObject.m_swapPartner=this;}else{TemporaryWorldTransform=m_savedSwapTransform;otherObject.TemporaryWorldTransform=otherObject.m_savedSwapTransform;m_swapPartner=otherObject.m_swapPartner=null;}}

        public IwVector3d PointInWorldSpace(IwVector3d nodeSpacePoint)
        {
            return WorldTransformMatrix.TransformPoint(nodeSpacePoint);
        }

        /// <summary>
        /// Subtracting the transformed origin removes the translation but keeps rotation and scale.
        /// For example, with a pure translation of (5,0,0), the vector (1,0,0) becomes (6,0,0) −
        /// (5,0,0) = (1,0,0).
        /// </summary>
        public IwVector3d VectorInWorldSpace(IwVector3d nodeSpaceVector)
        {
            return WorldTransformMatrix.TransformPoint(nodeSpaceVector) - WorldTransformMatrix.TransformPoint(IwVector3d.Zero);
        }
        /// <summary>
        /// Inverts the world transform on each call.
        /// </summary>
        public IwVector3d PointInNodeSpace(IwVector3d worldSpacePoint)
        {
            return AssemblyTransforms.Inverse(WorldTransformMatrix).TransformPoint(worldSpacePoint);
        }

        /// <summary>
        /// Uses the same subtraction as VectorInWorldSpace, through the inverse transform, so only
        /// translation is removed.
        /// </summary>
        public IwVector3d VectorInNodeSpace(IwVector3d worldSpaceVector)
        {
            IwVector3d origin = IwVector3d.Zero;
            IwVector3d originCenterWorldSpace = PointInNodeSpace(origin);
            return PointInNodeSpace(worldSpaceVector) - originCenterWorldSpace;
        }
        /// <summary>
        /// Returns placements built from the symmetry plane, with -1 scale on the mirrored axes,
        /// optionally preceded by the identity. With ZSymmetry the list is the identity, if
        /// requested, plus one placement with scale (1,1,-1). ZXSymmetry also adds the further
        /// placements below. Other symmetry types add no mirror placement. The symmetry description
        /// comes from the executive, so an executive child must exist.
        /// </summary>
        public IwTArray<IwAxis2Placement> GetSymmetryTransforms(bool includeNoMirrorTransform)
        {
            IwTArray<IwAxis2Placement> trans = new IwTArray<IwAxis2Placement>();

            if (includeNoMirrorTransform)
                trans.Add(new IwAxis2Placement(false));

            SymmetryDescription symmetryInfo = GetSymmetryDescription();

            if (symmetryInfo.SymmetryType == IwSymmetryType.ZSymmetry ||
                symmetryInfo.SymmetryType == IwSymmetryType.ZXSymmetry ||
                symmetryInfo.SymmetryType == IwSymmetryType.ZXSymmetry)
            {
                IwAxis2Placement i2p = symmetryInfo.SymmetryPlane;
                i2p.Scale = new IwVector3d(1, 1, -1);
                trans.Add(i2p);
            }
            if (symmetryInfo.SymmetryType == IwSymmetryType.ZXSymmetry)
            {
                IwAxis2Placement i2p = symmetryInfo.SymmetryPlane;
                i2p.Scale = new IwVector3d(-1, 1, 1);
                trans.Add(i2p);
            }
            if (symmetryInfo.SymmetryType == IwSymmetryType.ZXSymmetry)
            {
                IwAxis2Placement i2p = symmetryInfo.SymmetryPlane;
                i2p.Scale = new IwVector3d(-1, 1, -1);
                trans.Add(i2p);
            }


            if (symmetryInfo.SymmetryType == IwSymmetryType.ZXSymmetry)
            {
                IwAxis2Placement i2p = symmetryInfo.SymmetryPlane;
                i2p.Scale = new IwVector3d(1, -1, 1);
                trans.Add(i2p);
            }
            if (symmetryInfo.SymmetryType == IwSymmetryType.ZXSymmetry)
            {
                IwAxis2Placement i2p = symmetryInfo.SymmetryPlane;
                i2p.Scale = new IwVector3d(-1, -1, 1);
                trans.Add(i2p);
            }
            if (symmetryInfo.SymmetryType == IwSymmetryType.ZXSymmetry)
            {
                IwAxis2Placement i2p = symmetryInfo.SymmetryPlane;
                trans.Add(i2p);
            }


            return trans;
        }
        [PersistedField(18)]
        IwExtent3d m_localBoundingBox;
        // The bounding box is kept in local (object) space. When setting it, the box is
        // grown to include the mirrored copies for each mirror axis of the symmetry plane.
        public virtual IwExtent3d LocalBoundingBox
        {
            get { return m_localBoundingBox; }

            set
            {
                // Mirroring happens only when symmetry is set, all its parts are visible and it is
                // not rotational. Loop 0 mirrors in Z, loop 1 in X and loop 2 in Y. ZSymmetry
                // stops after Z and ZXSymmetry after X; other mirror types use all three. Corners
                // are taken from the box as it has grown so far, so later mirrors also copy
                // earlier mirrored corners. For example, with the plane at the origin, a box
                // spanning z from 1 to 3 grows to span -3 to 3.
                SymmetryDescription symmetryInfo = GetSymmetryDescription();

                if (symmetryInfo.SymmetryType != IwSymmetryType.NoSymmetry)
                {
                    if (symmetryInfo.AllPartsOfSymmetryAreVisible)
                    {
                        if (symmetryInfo.SymmetryType != IwSymmetryType.RotationalSymmetry)
                        {
                            IwAxis2Placement newPlacement = symmetryInfo.SymmetryPlane;

                            for (int loop = 0; loop < 3; loop++)
                            {
                                if (loop == 0)
                                {
                                    newPlacement.Scale = new IwVector3d(1, 1, -1);
                                }
                                if (loop == 1)
                                {
                                    newPlacement.Scale = new IwVector3d(-1, 1, 1);
                                }
                                if (loop == 2)
                                {
                                    newPlacement.Scale = new IwVector3d(1, -1, 1);
                                }
                                IwVector3d[] corners = new IwVector3d[8];
                                value.ComputeEightCorners(corners);
                                for (int i = 0; i < 8; i++)
                                {
                                    value.AddPoint3d(newPlacement.MirrorPoint(corners[i]));
                                }

                                if ((symmetryInfo.SymmetryType == IwSymmetryType.ZSymmetry && (loop == 0)) ||
                                    (symmetryInfo.SymmetryType == IwSymmetryType.ZXSymmetry && (loop == 1)) ||
                                    (symmetryInfo.SymmetryType == IwSymmetryType.ZXSymmetry && (loop == 2)))
                                    break;
                            }
                        }
                    }
                }

                m_localBoundingBox = value;

            }
        }

        /// <summary>
        /// Builds a selection volume in node space for the screen rectangle between two corners
        /// given in either order. A zero-width or zero-height rectangle is widened by one pixel, so
        /// (10,20)-(10,5) becomes x from 10 to 11 and y from 5 to 20. Each corner ray is reduced to
        /// its point nearest the center of the bounding sphere, giving a rectangle at the object's
        /// depth. The box is then stretched ten sphere radii along the view ray in both directions
        /// to cover the object's whole depth.
        /// </summary>
        public virtual IwPseudoBox CreateNodeSpacePseudoBox(int x, int y, int x2, int y2)
        {
            int minX = Math.Min(x, x2);
            int minY = Math.Min(y, y2);
            int maxX = Math.Max(x, x2);
            int maxY = Math.Max(y, y2);
            if (maxX == minX)
            {
                maxX = minX + 1;
            }
            if (maxY == minY)
            {
                maxY = minY + 1;
            }
            // Sets the global world transform used by the ray creation below; this method does not
            // reset it.
            Global.SetCurrentWorldTransform(WorldTransformMatrix);
            Global.ActiveViewport.CreateNodeSpaceRay(minX, minY, this, out IwVector3d startPoint, out IwVector3d startRay);
            Global.ActiveViewport.CreateNodeSpaceRay(maxX, minY, this, out IwVector3d startPoint2, out IwVector3d startRay2);
            Global.ActiveViewport.CreateNodeSpaceRay(minX, maxY, this, out IwVector3d startPoint3, out IwVector3d startRay3);
            Global.ActiveViewport.CreateNodeSpaceRay(maxX, maxY, this, out IwVector3d startPoint4, out IwVector3d startRay4);

            IwExtent3d localBBox = LocalBoundingBox;

            IwVector3d local;
            IwVector3d center = new IwVector3d(0, 0, 0);
            double radius = 0;
            localBBox.ComputeSphereBound(out center, out radius);

            local = IwGeometryUtilities.LineClosestPoint(startPoint, startRay, center);
            var local2 = IwGeometryUtilities.LineClosestPoint(startPoint2, startRay2, center);
            var local3 = IwGeometryUtilities.LineClosestPoint(startPoint3, startRay3, center);
            var local4 = IwGeometryUtilities.LineClosestPoint(startPoint4, startRay4, center);

            IwVector3d xAxis = local2 - local;
            IwVector3d yAxis = local3 - local;

            // The view ray becomes the box's Z axis. The rectangle's X and Y edges are projected
            // into the plane across it so the basis stays perpendicular to the view. If either
            // projection is shorter than 1e-12, fixed X and Y axes are used instead.
            startRay.Unitize();
            IwVector3d treatedZAxis_NodeSpace = startRay;
            IwVector3d treatedXAxis_NodeSpace = new IwVector3d(0,0,0); 
            IwGeometryUtilities.VectorProjectToPlane(xAxis, treatedZAxis_NodeSpace, out treatedXAxis_NodeSpace);
            IwVector3d treatedYAxis_NodeSpace = new IwVector3d(0,0,0); 
            IwGeometryUtilities.VectorProjectToPlane(yAxis,  treatedZAxis_NodeSpace, out treatedYAxis_NodeSpace);

            double lenX = treatedXAxis_NodeSpace.Length();
            double lenY = treatedYAxis_NodeSpace.Length();

            if (lenX < 1e-12 || lenY < 1e-12)
            {
                treatedXAxis_NodeSpace.Set(1.0, 0.0, 0.0);
                treatedYAxis_NodeSpace.Set(0.0, 1.0, 0.0);
            }

            treatedXAxis_NodeSpace.Unitize();
            treatedYAxis_NodeSpace.Unitize();

            IwPseudoBox pseudoBox = new IwPseudoBox();
            pseudoBox.Init();
            pseudoBox.SetBasis(treatedXAxis_NodeSpace, treatedYAxis_NodeSpace, treatedZAxis_NodeSpace);
            pseudoBox.AddPoint3d(local);
            pseudoBox.AddPoint3d(local2);
            pseudoBox.AddPoint3d(local3);
            pseudoBox.AddPoint3d(local4);
            pseudoBox.AddPoint3d(local - 10.0 * radius * treatedZAxis_NodeSpace);
            pseudoBox.AddPoint3d(local + 10.0 * radius * treatedZAxis_NodeSpace);

            return pseudoBox;
        }

        /// <summary>
        /// World-space variant of the method above. Three corner rays are enough, because the first
        /// corner's start point and those of its two neighbours span the rectangle in the projected
        /// basis. The box extends 1e6 units each way along the first ray, rather than by a size
        /// taken from the object.
        /// </summary>
        public virtual IwPseudoBox CreateWorldSpacePseudoBox(int x, int y, int x2, int y2)
        {
            int minX = Math.Min(x, x2);
            int minY = Math.Min(y, y2);
            int maxX = Math.Max(x, x2);
            int maxY = Math.Max(y, y2);
            if (maxX == minX)
            {
                maxX = minX + 1;
            }
            if (maxY == minY)
            {
                maxY = minY + 1;
            }
            Global.SetCurrentWorldTransform(WorldTransformMatrix);
            Global.ActiveViewport.CreateWorldSpaceRay64(minX, minY, out IwVector3d startPoint,out  IwVector3d startRay);
            Global.ActiveViewport.CreateWorldSpaceRay64(maxX, minY, out IwVector3d startPoint2, out IwVector3d startRay2);
            Global.ActiveViewport.CreateWorldSpaceRay64(minX, maxY, out IwVector3d startPoint3, out IwVector3d startRay3);
            var direction = startPoint2 - startPoint;
            var w = startPoint3 - startPoint;
            startRay.Unitize();

            IwVector3d projectOff = new IwVector3d(0, 0, 0);
            IwGeometryUtilities.VectorProjectToPlane(direction, startRay, out projectOff);
            IwVector3d projectOff2 = new IwVector3d(0, 0, 0);
            IwGeometryUtilities.VectorProjectToPlane(w, startRay, out projectOff2);

            double lenX = projectOff.Length();
            double lenY = projectOff2.Length();

            if (lenX < 1e-12 || lenY < 1e-12)
            {
                projectOff.Set(1.0, 0.0, 0.0);
                projectOff2.Set(0.0, 1.0, 0.0);
            }

            projectOff.Unitize();
            projectOff2.Unitize();

            IwPseudoBox pseudoBox = new IwPseudoBox();
            pseudoBox.Init();
            pseudoBox.SetBasis(projectOff, projectOff2, startRay);
            pseudoBox.AddPoint3d(startPoint);
            pseudoBox.AddPoint3d(startPoint2);
            pseudoBox.AddPoint3d(startPoint3);
            pseudoBox.AddPoint3d(startPoint - 1e6 * startRay);
            pseudoBox.AddPoint3d(startPoint + 1e6 * startRay);
            return pseudoBox;
        }
        /// <summary>
        /// Builds a reflection across the plane through the symmetry origin. The plane normal is
        /// the symmetry plane's X axis for axis 0, its Y axis for 1, and its Z axis for any other
        /// value. The matrix is I − 2nnᵀ with translation 2n(n·p) in the last row, which assumes a
        /// unit normal. For normal (0,0,1) and origin (0,0,5), z maps to 10 − z, so z = 2 goes to
        /// 8. The reflection is then multiplied with the world transform.
        /// </summary>
        public IwMatrix GetMirrorTransform(int axis)
        {
            SymmetryDescription symmetryInfo = GetSymmetryDescription();

            IwVector3d position = symmetryInfo.SymmetryPlane.Origin;
            IwVector3d mirrorVector = symmetryInfo.SymmetryPlane.ZAxis;
            if (axis == 0)
            {
                mirrorVector = symmetryInfo.SymmetryPlane.XAxis;
            }
            else if (axis == 1)
            {
                mirrorVector = symmetryInfo.SymmetryPlane.YAxis;
            }
            double a = mirrorVector.x;
            double b = mirrorVector.y;
            double c = mirrorVector.z;
            double x = mirrorVector.Dot(position);

            IwMatrix mMatrix = new IwMatrix(4, 4);
            mMatrix[0, 0] = 1 - (2 * a * a);
            mMatrix[1, 0] = -2 * a * b;
            mMatrix[2, 0] = -2 * a * c;
            mMatrix[3, 0] = 2 * a * x;

            mMatrix[0, 1] = -2 * b * a;
            mMatrix[1, 1] = 1 - (2 * b * b);
            mMatrix[2, 1] = -2 * b * c;
            mMatrix[3, 1] = 2 * b * x;

            mMatrix[0, 2] = -2 * c * a;
            mMatrix[1, 2] = -2 * c * b;
            mMatrix[2, 2] = 1 - (2 * c * c);
            mMatrix[3, 2] = 2 * c * x;

            mMatrix[0, 3] = 0;
            mMatrix[1, 3] = 0;
            mMatrix[2, 3] = 0;
            mMatrix[3, 3] = 1;

            IwMatrix mirroredTM = new IwMatrix(4, 4);
            mMatrix.Multiply(WorldTransformMatrix, mirroredTM);
            return mirroredTM;
        }

        [field: PersistedField(20)]
        public IwSnappingParameters SnappingParameters { get; set; }

        /// <summary>
        /// The base version asserts and returns null, so callers get a copy only from an override.
        /// </summary>
        public virtual AbsGeometricObject Copy()
        {
            IwAssert.Fails();
            return null;
        }

        public virtual void UpdateMeshes()
        {
            
        }

        [PersistedField(19)]
        double m_transparency;
        /// <summary>
        /// Stored as a percentage clamped to 0–100; for example, 150 becomes 100. Shader is
        /// invalidated only when the new value differs from the stored one.
        /// </summary>
        public virtual double Transparency
        {
            get { return m_transparency;}
            set
            {
                if (m_transparency != value)
                {
                    m_transparency = value;
                    if (m_transparency < 0.0)
                        m_transparency = 0.0;
                    if (m_transparency > 100.0)
                        m_transparency = 100.0;

                    Invalidate(ValidationTypes.Shader);
                }
            }
        }
        /// <summary>
        /// Shader is invalidated before the flag changes, and only when the value differs.
        /// </summary>
        public virtual bool UseTransparency
        {
            get
            {
                return UseTransparencyBit;
            }
            set
            {
                if (UseTransparencyBit != value)
                {
                    Invalidate(ValidationTypes.Shader);
                    UseTransparencyBit = value;
                }
            }
        }

        /// <summary>
        /// Skipped entirely while the preview opacity is 0. A Brep object gets a cache created if
        /// it has none, with GraphicAttributes invalidated so its meshes get built, and both curves
        /// and meshes enabled for display and picking. UpdateGraphicCache then rebuilds whatever is
        /// invalid.
        /// </summary>
        public override void UpdateNodeGraphicsCache()
        {
            if (!IsAnimationVisible)
                return;
            base.UpdateNodeGraphicsCache();
            if (this is VPGABrepObject)
            {
                if (m_GraphicCache == null)
                {
                    m_GraphicCache = new GraphicsCache();
                    Invalidate(ValidationTypes.GraphicAttributes);
                }
                m_GraphicCache.DisplayType = GraphicsCacheDisplayType.BothCurveAndMesh;
                m_GraphicCache.PickingType = GraphicsCachePickingType.BothCurveAndMesh;
            }
            UpdateGraphicCache();
        }

        /// <summary>
        /// Only shaded meshes that hold a mesh are changed; with no cache nothing happens.
        /// </summary>
        public void SetAllFacesToMaterial(BuiltInVulkanEffects materialId)
        {
            if (GraphicCache != null)
            {
                foreach (var mesh in GraphicCache.MeshCaches)
                {
                    ShadedGraphicsCacheMesh shadedMesh = mesh as ShadedGraphicsCacheMesh;
                    if (shadedMesh != null && shadedMesh.Mesh != null)
                    {
                        shadedMesh.Mesh.SetAllToMaterial(materialId);
                    }
                }
            }
        }

        /// <summary>
        /// Renders with a world transform combined with the parent's. The previous temporary
        /// transform is restored in finally, so an exception does not leave the combined transform
        /// in place.
        /// </summary>
        public virtual void Render(Viewport viewport, IwMatrix parentTransform)
        {
            var old=TemporaryWorldTransform; TemporaryWorldTransform=AssemblyTransforms.WithParent(this,parentTransform);
            try{Render(viewport);} finally{TemporaryWorldTransform=old;}
        }

        /// <summary>
        /// Skipped while the preview opacity is 0. Visible geometric children are rendered first,
        /// each through the one-argument overload. The shader style then sets one built-in effect
        /// on all shaded meshes; any other style leaves the face materials as they are. The cache
        /// is drawn only when it exists and both this node and its parent are visible, so Parent
        /// must not be null.
        /// </summary>
        public virtual void Render(Viewport viewport)
        {
            if (!IsAnimationVisible)
                return;
            


            foreach (var child in GetChildren())
            {
                AbsGeometricObject childAbsGO = child as AbsGeometricObject;
                if (childAbsGO != null && childAbsGO.IsNodeVisible)
                {
                    (child as AbsGeometricObject).Render(viewport);
                }
            }

            if (ShaderDisplay == ShaderDisplayStyle.Zebra)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.Zebra);
            }
            else if (ShaderDisplay == ShaderDisplayStyle.Normal)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.Normal);
            }
            else if (ShaderDisplay == ShaderDisplayStyle.Cavity)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.Cavity);
            }
            else if (ShaderDisplay == ShaderDisplayStyle.DraftAngle)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.DraftAngle);
            }
            else if (ShaderDisplay == ShaderDisplayStyle.Curvature || ShaderDisplay == ShaderDisplayStyle.Distance)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.ColoredVertices);
            }
            else if (ShaderDisplay == ShaderDisplayStyle.Clay || ShaderDisplay == ShaderDisplayStyle.Chrome)
            {
                SetAllFacesToMaterial(BuiltInVulkanEffects.OrenNayer);
            }

            if (m_GraphicCache != null && IsNodeVisible && Parent.IsNodeVisible)
            {
                m_GraphicCache.Draw(this);
            }
        }

        /// <summary>
        /// Brings the cache up to date first, creating it if missing, so the ray is tested against
        /// current meshes.
        /// </summary>
        public virtual bool RayFire(IwVector3d rayPoint, IwVector3d rayVector, out SelectionHit rayHit)
        {
            UpdateGraphicCache();
            return m_GraphicCache.RayFire(rayPoint, rayVector, this, out rayHit);
        }

        /// <summary>
        /// An object without a graphics cache counts as inside any box.
        /// </summary>
        public virtual bool IsInsideOf(IwPseudoBox box, bool fullyInside)
        {
            if (GraphicCache == null)
                return true;

            return GraphicCache.IsInsideOf(box, fullyInside, WorldTransformMatrix);
        }

        /// <summary>
        /// Copies the typed objects into a base-typed array to serve as the job argument. UI
        /// actions are blocked while the UI callback's progress runner executes
        /// bw_DoUpdateGraphicCaches, and they are re-enabled as soon as RunJobWithProgress returns
        /// or throws.
        /// </summary>
        public static void UpdateGraphicCachesWithProgress<TYPE>(IwTArray<TYPE> objects, string taskTitle) where TYPE : AbsGeometricObject
        {
            IwTArray<AbsGeometricObject> objArray = new IwTArray<AbsGeometricObject>();
            foreach (var o in objects)
            {
                objArray.Add(o);
            }
            Global.CommandModeController.UIActionsTurnedOff = true;
            try
            {
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += bw_DoUpdateGraphicCaches;
                GlobalCore.UICallback.RunJobWithProgress(bw, objArray, taskTitle, false);
            }
            finally
            {
                Global.CommandModeController.UIActionsTurnedOff = false;
            }
        }

        /// <summary>
        /// Creates the cache on first use. If any of the GraphicAttributes, MeshGraphics,
        /// CrosshatchGraphics or Shader flags is invalid, it rebuilds meshes through UpdateMeshes
        /// and then marks those flags valid. A recoverable tessellation error is rethrown when
        /// failure propagation is on; otherwise it goes to OnGraphicCacheUpdateFailed and the flags
        /// stay invalid, so the next call tries again. Any other exception escapes.
        /// </summary>
        public virtual void UpdateGraphicCache()
        {
            try
            {
                if (m_GraphicCache == null)
                {
                    m_GraphicCache = new GraphicsCache();
                    Invalidate(ValidationTypes.None);
                }

                if (!IsValid(ValidationTypes.GraphicAttributes)
                     || !IsValid(ValidationTypes.GraphicAttributes)
                     || !IsValid(ValidationTypes.GraphicAttributes)
                     || !IsValid(ValidationTypes.GraphicAttributes)
                     || !IsValid(ValidationTypes.GraphicAttributes)
                     || !IsValid(ValidationTypes.MeshGraphics)
                     || !IsValid(ValidationTypes.GraphicAttributes)
                     || !IsValid(ValidationTypes.GraphicAttributes)
                     || !IsValid(ValidationTypes.CrosshatchGraphics)
                     || !IsValid(ValidationTypes.Shader))
                {
                    UpdateMeshes();
                    Validate(ValidationTypes.Shader);
                    Validate(ValidationTypes.GraphicAttributes);
                    Validate(ValidationTypes.GraphicAttributes);
                    Validate(ValidationTypes.GraphicAttributes);
                    Validate(ValidationTypes.GraphicAttributes);
                    Validate(ValidationTypes.GraphicAttributes);
                    Validate(ValidationTypes.MeshGraphics);
                    Validate(ValidationTypes.GraphicAttributes);
                    Validate(ValidationTypes.GraphicAttributes);
                    Validate(ValidationTypes.CrosshatchGraphics);

                }

                // SetAllMeshesAttributes is empty in the base class.
                if (!IsValid(ValidationTypes.MeshGraphics))
                {
                    SetAllMeshesAttributes();
                    Validate(ValidationTypes.MeshGraphics);
                }
            }
            catch (Exception error) when (BrepTessellationRecovery.IsRecoverable(error))
            {
                if (BrepTessellationRecovery.PropagateGraphicCacheFailures)
                    throw;
                OnGraphicCacheUpdateFailed(error);
            }
        }

        /// <summary>
        /// The base version only posts an assertion message; an override can react to the failure
        /// in its own way.
        /// </summary>
        protected virtual void OnGraphicCacheUpdateFailed(Exception error)
        {
            IwAssert.Message("Tessellation failed");
        }

        /// <summary>
        /// Counts vertices only in screen-space edge caches of type Edges; other mesh kinds add
        /// nothing. A graphics cache must exist.
        /// </summary>
        public int GetTotalWireframePoints()
        {
            int result = 0;
            foreach (var mesh in m_GraphicCache.MeshCaches)
            {
                ScreenSpaceEdgeGCM edgeGCM = mesh as ScreenSpaceEdgeGCM;
                if (edgeGCM != null && edgeGCM.CacheType == GraphicsCacheObjType.Edges)
                {
                    result += edgeGCM.Mesh.VBMesh.Vertices.Size;
                }
            }
            return result;
        }

        /// <summary>
        /// Adds an arbitrary IwsMaterial to the object with the given color name
        /// if the object does not already have an IwsMaterialInstance in its material instance container.
        /// Provided for customizing objects en masse.
        /// </summary>
        /// <param name="colorName">The color name.</param>
        /// <returns>index of the material instance</returns>
        public int FindOrAddMaterialInstance(string colorName)
        {
            // Matches base material names case-insensitively by lowercasing both, so "Red" finds
            // "red"; instances without a base material name are skipped. Each child is expected to
            // be an IwMaterialInstance. When nothing matches, a new instance is created, and its
            // index is taken to be the last child's, which relies on the constructor appending it
            // to MaterialInstances. The container must already exist.
            for (int i = 0; i < MaterialInstances.Children.Size; ++i)
            {
                IwMaterialInstance m = MaterialInstances.Children[i] as IwMaterialInstance;
                if(m.BaseMaterial?.Name != null && (m.BaseMaterial.Name.ToLower() == colorName.ToLower()))
                { 
                    return i;
                }
            }
            new IwMaterialInstance(MaterialInstances, Global.OpenContext.MaterialContainer, colorName);
            return MaterialInstances.Children.Size - 1;
        }
        /// <summary>
        /// Both branches turn material display on. With definitions, the work is delegated to the
        /// other overload. Otherwise a container is ensured and one instance for the material named
        /// "SubD Default" is added from the open context.
        /// </summary>
        public void SetupMaterials(int numberMaterials, IwTArray<IwMaterialDefinition> materials = null)
        {
            if (materials != null)
            {
                DisplayMaterials = true;
                SetupMaterials(materials);
            }
            else
            {
                DisplayMaterials = true;
                if (MaterialInstances == null)
                {
                    new IwMaterialInstanceContainer(this);
                }
                new IwMaterialInstance(MaterialInstances, Global.OpenContext.MaterialContainer, "SubD Default");
            }
        }

        /// <summary>
        /// Runs only once. Outputs are detached and disposed, then the graphics cache, the hover
        /// arrays, the command mode manager and every mesh collection are disposed, with each field
        /// set to null. Base disposal runs last and IsDisposed is set afterwards, so a second call
        /// does nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (Outputs != null)
                    {
                        foreach (var output in GetOutputs())
                        {
                            RemoveOutput(output);
                            output.Dispose();
                        }
                    }

                    if (m_GraphicCache != null)
                    {
                        m_GraphicCache.Dispose();
                        m_GraphicCache = null;
                    }

                    if (m_subObjectsUnderCursor != null)
                    {
                        m_subObjectsUnderCursor.Dispose();
                        m_subObjectsUnderCursor = null;
                    }

                    if(m_subObjectsUnderCursorHits!=null)
                    {
                        m_subObjectsUnderCursorHits.Dispose();
                        m_subObjectsUnderCursorHits = null;
                    }

                    if (m_subObjectsUnderCursorPerHit != null)
                    {
                        m_subObjectsUnderCursorPerHit.Dispose();
                        m_subObjectsUnderCursorPerHit = null;
                    }

                    if (m_commandModeManager != null)
                    {
                        m_commandModeManager.Dispose();
                        m_commandModeManager = null;
                    }

                    if(m_meshCollections != null)
                    {
                        foreach (var collection in m_meshCollections)
                        {
                            collection.Value.Dispose();
                        }
                        m_meshCollections = null;
                    }
                }
                base.Dispose(disposing);
                IsDisposed = true;
            }
        }

        /// <summary>
        /// The base version finds nothing: the out flag is false, the transform is the identity,
        /// and the result is null.
        /// </summary>
        public virtual IwTArray<int> FenceSelection(
            TopologyType currentSelectionType, 
            IwPseudoBox pseudoBox, 
            bool mustBeCompletelyInsideBox, 
            bool frontFacingOnly,
            IwVector3d viewVector,
            out bool firstObjectFound, 
            out IwAxis2Placement firstObjectTransform)
        {
            firstObjectFound = false;
            firstObjectTransform = new IwAxis2Placement(false);
            return null;
        }

        public virtual void OnCurrentSubobjectSelectionTypeChanged(TopologyType type, bool clearSelection)
        {

        }

        public virtual void BeginDynamicMode(ValidationTypes endDynamicModeValidation)
        {
            EndDynamicModeValidation = endDynamicModeValidation;
            InDynamicMode = true;
        }

        /// <summary>
        /// Acts only after BeginDynamicMode. It invalidates the stored flags on the global current
        /// editing object and everything downstream of it, whichever object that is, then leaves
        /// dynamic mode and repaints. With no editing object, only the mode is cleared and the
        /// views repainted.
        /// </summary>
        public virtual void EndDynamicMode()
        {
            if (InDynamicMode)
            {
                if (Global.CurrentEditingObject != null)
                {
                    Global.CurrentEditingObject.Invalidate(EndDynamicModeValidation);
                    Global.CurrentEditingObject.InvalidateForward(EndDynamicModeValidation);
                }
                InDynamicMode = false;
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Forwards the flags to the executive child before invalidating this node, except when the
        /// value is exactly MeshGraphics; a combined value that includes MeshGraphics is still
        /// forwarded. Without an executive, only this node is invalidated.
        /// </summary>
        public override void Invalidate(ValidationTypes flagsToInvalidate)
        {
            if (AbsExecutive != null && flagsToInvalidate != ValidationTypes.MeshGraphics)
            {
                AbsExecutive.Invalidate(flagsToInvalidate);
            }
            base.Invalidate(flagsToInvalidate);
        }

        public override void RefreshAllGuidMaps()
        {
            // This function has been turned off.
        }

        public override void Validate(ValidationTypes flagsToValidate)
        {
            base.Validate(flagsToValidate);
        }

        public override bool IsValid(ValidationTypes flagsToTest)
        {
            return base.IsValid(flagsToTest);
        }

        /// <summary>
        /// Null removes the current constraint object. Otherwise the brep's ID mappers first assign
        /// IDs to its new topology. The brep then goes into the existing ReferenceBrepGeometry
        /// child, or into a new VPGARealBrepObject created with this node as owner; later lookups
        /// through ConstraintBrepObject depend on the name set here. A new child gets 1 degree
        /// tolerances, no surface info display and hidden faces, with edges and vertices shown.
        /// This node is fully invalidated at the end.
        /// </summary>
        public void SetConstraintBrep(IwBrep newConstraintBrep)
        {
            if (newConstraintBrep != null)
            {
                newConstraintBrep.IDMappersAssignIDsToNewTopology();
            }

            AbsGeometricObject geoObj = this;

            if (newConstraintBrep == null)
            {
                if (geoObj.ConstraintBrepObject != null)
                {
                    geoObj.ConstraintBrepObject.Dispose();
                    geoObj.ConstraintBrepObject = null;
                }

                return;
            }

            if (geoObj.ConstraintBrepObject == null)
            {
                var breperoo = new VPGARealBrepObject(geoObj);
                breperoo.Brep = newConstraintBrep;
                breperoo.AngleToleranceDeg = 1.0;
                breperoo.CurveAngleToleranceDeg = 1.0;
                breperoo.HideFaces = false;
                breperoo.HideEdges = false;
                breperoo.HideVertices = false;

                breperoo.SurfaceInfoDisplay = SurfaceDisplayType.None;
                breperoo.HideFaces = true; 
                breperoo.Name = "ReferenceBrepGeometry"; 
                breperoo.Invalidate(ValidationTypes.All);
                breperoo.Invalidate(ValidationTypes.GraphicAttributes);
            }
            else
            {
                var brep = geoObj.ConstraintBrepObject;
                brep.Brep = newConstraintBrep;
                brep.Invalidate(ValidationTypes.All);
                brep.Invalidate(ValidationTypes.GraphicAttributes);
            }

            geoObj.Invalidate(ValidationTypes.All);
        }

        /// <summary>
        /// Rebuilds the constraint brep from every VPGARealBrepObject input. Each input brep is
        /// copied, stripped of topological edges and vertices, moved into this node's space, and
        /// merged using combine-only. If there is no such input, the result is null, which removes
        /// the constraint object. If the input list itself is null, nothing changes.
        /// </summary>
        public void UpdateConstraintBrep()
        {
            IwBrep? result = null;
            if (Inputs == null)
                return;
            foreach (var item in Inputs)
            {
                if (item is VPGARealBrepObject)
                {
                    VPGARealBrepObject vrbp = item as VPGARealBrepObject;

                    IwAxis2Placement inverted = NodePlacement.Invert();
                    IwAxis2Placement Nodes_placement = vrbp.NodePlacement;
                    IwBrep tBrep = new IwBrep(vrbp.Brep);// create copy
                    tBrep.RemoveTopologicalEdgesAndVertices(false);

                    // transform from the brep object's space into world space
                    IwVector3d scaleOriginal = Nodes_placement.Scale;
                    // Transform receives the placement with unit scale, and the original scale as
                    // a separate argument.
                    Nodes_placement.Scale = new IwVector3d(1, 1, 1);
                    tBrep.Transform(Nodes_placement, scaleOriginal);

                    // then back into this object's node space
                    IwVector3d scaleInverted = inverted.Scale;
                    inverted.Scale = new IwVector3d(1, 1, 1);
                    tBrep.Transform(inverted, new IwVector3d(1, 1, 1));

                    // The inverse scale is applied last, on its own, with an identity placement,
                    // after the inverse rigid move.
                    tBrep.Transform(new IwAxis2Placement(false), scaleInverted);

                    if (result == null)
                    {
                        result = tBrep;
                    }
                    else
                    {
                        IwMergeOperationType mergeOpType = IwMergeOperationType.CombineOnly;

                        result.MergeBrep(tBrep, mergeOpType, 0, true);
                        
                    }
                }
            }

            SetConstraintBrep(result); 
        }

        /// <summary>
        /// The base version returns an empty array, so the radius query finds nothing.
        /// </summary>
        public virtual IwTArray<IIdentifiable> GetObjectsWithinRadius(IIdentifiable subObject, IwVector3d centerPoint, IwVector3d viewVector, double radius, bool onlyIfCompletelyInside = true)
        {
            return new IwTArray<IIdentifiable>();
        }

        /// <summary>
        /// Replaces the hover list with everything the radius query returns. The returned array is
        /// disposed when the using block ends, after its items have been appended. The hit array
        /// and per-hit count array are left as they were.
        /// </summary>
        public void SetSubObjectUnderCursorWithRadius(IIdentifiable subObject, IwVector3d centerPoint, IwVector3d viewVector, double radius, bool onlyIfCompletelyInside = true)
        {
            InvalidateSubObjsUnderCursor();
            SubObjectsUnderCursor.ReSet();
            using (IwTArray<IIdentifiable> objectsInRadius = GetObjectsWithinRadius(subObject, centerPoint, viewVector, radius, onlyIfCompletelyInside))
            {
                SubObjectsUnderCursor.Append(objectsInRadius);
                InvalidateSubObjsUnderCursor();
                Invalidate(ValidationTypes.MeshGraphics);
            }
        }

        public virtual void SelectSubObjectsUnderCursor(TopologyType selectionFilter)
        {

        }

        /// <summary>
        /// Clears hover state across the parent's geometric descendants, then records the
        /// sub-object. When the hit names a sub-object, that hit is recorded too, with a count of
        /// 1. The previous repaint-disabled state is restored rather than switched back on, so an
        /// enclosing caller keeps its own setting.
        /// </summary>
        public virtual void SetSubObjectUnderCursor(IIdentifiable subObject, SelectionHit? hit = null, TopologyType selectionFilter = default)
        {
            bool oldRepaintAllViewsDisabled = GlobalCore.RepaintAllViewsDisabled;
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                ClearSubObjectsUnderCursor(false, true);
                if (subObject != null)
                {
                    SubObjectsUnderCursor.Add(subObject);
                }
                if (hit.HasValue && hit.Value.hitSubObject != null)
                {
                    SubObjectsUnderCursorHits.Add(hit.Value);
                    SubObjectsUnderCursorPerHit.Add(1);
                }
                InvalidateSubObjsUnderCursor();
                Invalidate(ValidationTypes.MeshGraphics);
                GlobalCore.UICallback.RefreshObjectViewerSelections();
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = oldRepaintAllViewsDisabled;
            }
        }

        /// <summary>
        /// After clearing, a hit that belongs to another node hands the whole call to that node and
        /// returns. Otherwise the list and any hit replace the hover state, with the hit's count
        /// set to the list size. A call without a hit leaves the hit arrays empty.
        /// </summary>
        public void SetSubObjectsUnderCursor(IwTArray<IIdentifiable> subObjects, SelectionHit? hit = null)
        {
            bool oldRepaintAllViewsDisabled = GlobalCore.RepaintAllViewsDisabled;
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {
                ClearSubObjectsUnderCursor(false, true);
                if (hit.HasValue && hit.Value.hitNode != this)
                {
                    hit.Value.hitNode.SetSubObjectsUnderCursor(subObjects, hit);
                    return;
                }
                InvalidateSubObjsUnderCursor();
                SubObjectsUnderCursor.ReSet();
                SubObjectsUnderCursorHits.ReSet();
                SubObjectsUnderCursorPerHit.ReSet();
                SubObjectsUnderCursor.Append(subObjects);
                if (hit.HasValue)
                {
                    SubObjectsUnderCursorHits.Add(hit.Value);
                    SubObjectsUnderCursorPerHit.Add(subObjects.Size);
                }
                InvalidateSubObjsUnderCursor();
                Invalidate(ValidationTypes.MeshGraphics);
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = oldRepaintAllViewsDisabled;
            }
        }

        /// <summary>
        /// In recursive mode, every other geometric descendant of the parent that still has hover
        /// state is cleared non-recursively, so the calls do not bounce back and forth. Then the
        /// global hit under the mouse and this node's three arrays are cleared. Parent must not be
        /// null. skipInvalidateSomethingDestroyed only skips the call to the empty
        /// InvalidateSubObjsUnderCursor.
        /// </summary>
        public void ClearSubObjectsUnderCursor(bool skipInvalidateSomethingDestroyed = false, bool recursive = true)
        {
            if (recursive)
            {
                foreach (AbsGeometricObject sibling in Parent.GetChildrenRecursive<AbsGeometricObject>())
                {
                    if (sibling != this && sibling.HaveSubObjectsUnderCursor(false))
                    {
                        sibling.ClearSubObjectsUnderCursor(false, false);
                        sibling.Invalidate(ValidationTypes.MeshGraphics);
                        Invalidate(ValidationTypes.MeshGraphics);
                    }
                }
            }
            Global.HitUnderMouse = null;
            if (!skipInvalidateSomethingDestroyed)
            {
                InvalidateSubObjsUnderCursor();
            }
            SubObjectsUnderCursor.ReSet();
            SubObjectsUnderCursorHits.ReSet();
            SubObjectsUnderCursorPerHit.ReSet();
            Invalidate(ValidationTypes.MeshGraphics);
            GlobalCore.UICallback.RefreshObjectViewerSelections();
        }

        /// <summary>
        /// True in any of three cases: in recursive mode, another geometric descendant of the
        /// parent has hover state; the global hit under the mouse names a sub-object of this node;
        /// or this node's hover list is non-empty. The hit array on its own does not count.
        /// </summary>
        public bool HaveSubObjectsUnderCursor(bool recursive = true)
        {
            if (recursive)
            {
                foreach (AbsGeometricObject sibling in Parent.GetChildrenRecursive<AbsGeometricObject>())
                {
                    if (sibling != this && sibling.HaveSubObjectsUnderCursor(false))
                    {
                        return true;
                    }
                }
            }
            if (Global.HitUnderMouse.HasValue)
            {
                if (Global.HitUnderMouse.Value.hitSubObject != null)
                {
                    if (Global.HitUnderMouse.Value.hitNode == this)
                    {
                        return true;
                    }
                }
            }
            if (SubObjectsUnderCursor.Size > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Invalidates mesh graphics, then wraps the selection in a SelectionCmd for the executive
        /// and sends it.
        /// </summary>
        public virtual void SendSelection(AbstractTopologySelection selection)
        {
            Invalidate(ValidationTypes.MeshGraphics);
            SelectionCmd selectionCmd = new SelectionCmd(AbsExecutive, selection);
            selectionCmd.Send();
        }

        /// <summary>
        /// Sends a newly created Face selection to which no ids are added. Nothing is sent if no
        /// selection can be created.
        /// </summary>
        public virtual void ClearSelection()
        {
            AbstractTopologySelection selection = AbstractTopologySelection.CreateSelection(AbsExecutive, TopologyType.Face);
            if (selection != null)
            {
                SendSelection(selection);
            }
        }

        /// <summary>
        /// Returns the placement of the first recorded hit, or the identity when there are no hits.
        /// </summary>
        public IwAxis2Placement GetFirstSubobjectTransform()
        {
            if (SubObjectsUnderCursorHits.Size > 0)
            {
                return SubObjectsUnderCursorHits[0].placement;
            }
            return new IwAxis2Placement(false);
        }

        /// <summary>
        /// The selection type comes from the first item, so the sequence must not be empty, because
        /// First throws on an empty sequence. Items of other types are still added by id. With
        /// useCurrentSelection and a matching type, the ids are added to a copy of the current
        /// selection; otherwise they form a new selection. Items that are not IIdentifiable are
        /// skipped.
        /// </summary>
        public virtual void AddToSelection(IEnumerable<IwAObject> subObjects, bool useCurrentSelection = false, IwAxis2Placement? placement = null)
        {
            AbstractTopologySelection selection = AbstractTopologySelection.CreateSelection(AbsExecutive, subObjects.First() as IIdentifiable);
            if (selection != null)
            {
                selection.Clear();
            }
            if (selection == null)
                return;

            if (useCurrentSelection && AbsExecutive.CurrentSelection != null && selection.SelectionType == AbsExecutive.CurrentSelection.SelectionType)
            {
                selection.Dispose();
                selection = AbsExecutive.CurrentSelection.Copy();
            }

            IwTArray<int> ids = new IwTArray<int>();
            foreach (IwAObject subObject in subObjects)
            {
                IIdentifiable identifiable = subObject as IIdentifiable;
                if (identifiable != null)
                {
                    ids.Add(identifiable.UniqueId);
                }
            }
            selection.AddIDArray(ids);
            SendSelection(selection);
        }

        /// <summary>
        /// Unlike AddToSelection, this always starts from a copy of the current selection when the
        /// types match. Each id flips its state; with toggleOffOnly, only ids that are already
        /// selected are flipped, so nothing gets added. CreateSelection must return non-null here,
        /// because the result is used unchecked.
        /// </summary>
        public virtual void ToggleSelection(IEnumerable<IwAObject> subObjects, bool toggleOffOnly = false)
        {
            AbstractTopologySelection selection = AbstractTopologySelection.CreateSelection(AbsExecutive, subObjects.First() as IIdentifiable);
            selection.Clear();
            if (AbsExecutive.CurrentSelection != null && selection.SelectionType == AbsExecutive.CurrentSelection.SelectionType)
            {
                selection.Dispose();
                selection = AbsExecutive.CurrentSelection.Copy();
            }

            IwTArray<int> ids = new IwTArray<int>();
            foreach (IwAObject subObject in subObjects)
            {
                IIdentifiable identifiable = subObject as IIdentifiable;
                if (identifiable != null)
                {
                    ids.Add(identifiable.UniqueId);
                }
            }

            foreach (int id in ids)
            {
                if (toggleOffOnly)
                {
                    if (selection.IsSelected(id))
                    {
                        selection.ToggleIndex(id);
                    }
                }
                else
                {
                    selection.ToggleIndex(id);
                }
            }
            SendSelection(selection);
        }

        /// <summary>
        /// Returns null when nothing is hovered at all. Otherwise it collects sub-objects of the
        /// requested type, skipping disposed ones: first from hits on this node, then from the
        /// hover list. If none result, the global hit under the mouse is used. When the object
        /// under the mouse is this one, the exact hit is used if it has the type, else the closest
        /// hit sub-object. When it is another object, that object is cast to the type. Null means
        /// nothing of the type was found.
        /// </summary>
        public virtual HashSet<TYPE1> GetSubObjectsUnderCursor<TYPE1>() where TYPE1 : IwAObject
        {
            if (SubObjectsUnderCursor.Size == 0)
            {
                if (!Global.HitUnderMouse.HasValue && SubObjectsUnderCursorHits.Size == 0)
                    return null;
            }

            HashSet<TYPE1> result = new HashSet<TYPE1>();
            if (SubObjectsUnderCursorHits.Size > 0)
            {
                foreach (SelectionHit hit in SubObjectsUnderCursorHits)
                {
                    if (hit.hitNode == this)
                    {
                        TYPE1 hitObject = hit.hitSubObject as TYPE1;
                        if (hitObject != null && !hitObject.IsDisposed)
                        {
                            result.Add(hitObject);
                        }
                    }
                }
            }

            foreach (IIdentifiable identifiable in SubObjectsUnderCursor)
            {
                TYPE1 subObject = identifiable as TYPE1;
                if (subObject != null && !subObject.IsDisposed)
                {
                    result.Add(subObject);
                }
            }

            if (result.Count == 0)
            {
                if (Global.HitUnderMouse.HasValue)
                {
                    if (Global.ObjectUnderMouse == this)
                    {
                        IIdentifiable hitSubObject = Global.HitUnderMouse.Value.GetHitSubObject();
                        IIdentifiable closestHitSubObject = Global.HitUnderMouse.Value.GetClosestHitSubObject();
                        if (hitSubObject != null)
                        {
                            TYPE1 typedHit = hitSubObject as TYPE1;
                            if (typedHit == null)
                            {
                                TYPE1 typedClosest = closestHitSubObject as TYPE1;
                                if (typedClosest != null)
                                {
                                    result.Add(typedClosest);
                                    return result;
                                }
                                return null;
                            }
                            if (typedHit.IsDisposed)
                                return null;
                            result.Add(typedHit);
                            return result;
                        }
                    }
                    else
                    {
                        object objectUnderMouse = Global.ObjectUnderMouse;
                        result.Add(objectUnderMouse as TYPE1);
                        return result;
                    }
                }
                return null;
            }
            return result;
        }

        /// <summary>
        /// Returns whichever element the set enumerates first, or the default when the set is null
        /// or empty.
        /// </summary>
        public virtual TYPE1 GetHitSubObjectUnderCursor<TYPE1>() where TYPE1 : IwAObject
        {
            HashSet<TYPE1> subObjects = GetSubObjectsUnderCursor<TYPE1>();
            if (subObjects != null && subObjects.Count > 0)
            {
                foreach (TYPE1 subObject in subObjects)
                {
                    return subObject;
                }
            }
            return default(TYPE1);
        }

        /// <summary>
        /// Never returns null; it returns an empty set when nothing is hovered. Only IIdentifiable
        /// sub-objects contribute ids.
        /// </summary>
        public HashSet<int> GetSubObjectIdsUnderCursor<TYPE2>() where TYPE2 : IwAObject
        {
            HashSet<TYPE2> subObjects = GetSubObjectsUnderCursor<TYPE2>();
            HashSet<int> ids = new HashSet<int>();
            if (subObjects != null)
            {
                foreach (TYPE2 subObject in subObjects)
                {
                    IIdentifiable identifiable = subObject as IIdentifiable;
                    if (identifiable != null)
                    {
                        ids.Add(identifiable.UniqueId);
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// Null when the type has no collection, or after Dispose has cleared the dictionary.
        /// </summary>
        public MeshCollection GetMeshCollection(MeshTypes meshType)
        {
            if (m_meshCollections != null && m_meshCollections.ContainsKey(meshType))
            {
                return m_meshCollections[meshType];
            }
            return null;
        }

        /// <summary>
        /// Also clears the caches of a mesh reference geometry and of the constraint brep object.
        /// It then disposes each mesh collection, empties the dictionary, and disposes and drops
        /// the graphics cache, which the next update rebuilds.
        /// </summary>
        public void ClearAllGraphicsCaches()
        {
            if (ReferenceGeometry != null)
            {
                VPGAMeshObject referenceMesh = ReferenceGeometry as VPGAMeshObject;
                if (referenceMesh != null)
                {
                    referenceMesh.ClearAllGraphicsCaches();
                }
            }
            if (ConstraintBrepObject != null)
            {
                VPGABrepObject constraintBrep = ConstraintBrepObject;
                if (constraintBrep != null)
                {
                    constraintBrep.ClearAllGraphicsCaches();
                }
            }
            if (m_meshCollections != null)
            {
                foreach (var collection in m_meshCollections)
                {
                    collection.Value.Dispose();
                }
                m_meshCollections.Clear();
            }
            if (GraphicCache != null)
            {
                GraphicCache.Dispose();
            }
            GraphicCache = null;
        }

        public int GetNumberMeshCollections()
        {
            return m_meshCollections.Count;
        }

        /// <summary>
        /// Removes the dictionary entry first, then takes each of the collection's five meshes out
        /// of the graphics cache before disposing the collection. A type with no collection is left
        /// alone.
        /// </summary>
        public void ClearMeshCollection(MeshTypes meshType)
        {
            MeshCollection collection = GetMeshCollection(meshType);
            if (collection != null)
            {
                m_meshCollections.Remove(meshType);
                if (collection.ShadedMeshGCM != null)
                {
                    GraphicCache.MeshCaches.RemoveElement(collection.ShadedMeshGCM);
                }
                if (collection.ScreenMeshPointGCM != null)
                {
                    GraphicCache.MeshCaches.RemoveElement(collection.ScreenMeshPointGCM);
                }
                if (collection.ScreenMeshEdgeGCM != null)
                {
                    GraphicCache.MeshCaches.RemoveElement(collection.ScreenMeshEdgeGCM);
                }
                if (collection.AuxScreenMeshEdgeGCM != null)
                {
                    GraphicCache.MeshCaches.RemoveElement(collection.AuxScreenMeshEdgeGCM);
                }
                if (collection.AuxShadedMeshGCM != null)
                {
                    GraphicCache.MeshCaches.RemoveElement(collection.AuxShadedMeshGCM);
                }
                collection.Dispose();
            }
        }

        /// <summary>
        /// Wraps the given meshes in a new collection that becomes the owner of each non-null mesh,
        /// then hands it to the other overload. The two auxiliary meshes are optional.
        /// </summary>
        public void AssignMeshCollection(MeshTypes meshType, ShadedGraphicsCacheMesh shadedMesh, ScreenSpaceEdgeGCM screenEdgeMesh, ScreenSpacePointGCM screenPointMesh, ScreenSpaceEdgeGCM optAuxScreenMeshEdgeGCM = null, ShadedGraphicsCacheMesh optAuxShadedMeshGCM = null)
        {
            MeshCollection collection = new MeshCollection(this, meshType);
            collection.ShadedMeshGCM = shadedMesh;
            if (shadedMesh != null)
            {
                shadedMesh.Owner = collection;
            }
            collection.ScreenMeshPointGCM = screenPointMesh;
            if (screenPointMesh != null)
            {
                screenPointMesh.Owner = collection;
            }
            collection.ScreenMeshEdgeGCM = screenEdgeMesh;
            if (screenEdgeMesh != null)
            {
                screenEdgeMesh.Owner = collection;
            }
            collection.AuxScreenMeshEdgeGCM = optAuxScreenMeshEdgeGCM;
            if (optAuxScreenMeshEdgeGCM != null)
            {
                optAuxScreenMeshEdgeGCM.Owner = collection;
            }
            collection.AuxShadedMeshGCM = optAuxShadedMeshGCM;
            if (optAuxShadedMeshGCM != null)
            {
                optAuxShadedMeshGCM.Owner = collection;
            }
            AssignMeshCollection(meshType, collection);
        }

        /// <summary>
        /// Makes the new collection the owner of each of its meshes and creates the graphics cache
        /// if needed. For each of the five slots: a mesh shared with the old collection stays in
        /// the cache and is detached from the old collection, so disposing the old collection does
        /// not dispose it; a different old mesh is removed from the cache and disposed; a new mesh
        /// not already present is added.
        /// </summary>
        public void AssignMeshCollection(MeshTypes meshType, MeshCollection newCollection)
        {
            if (newCollection.ShadedMeshGCM != null)
            {
                newCollection.ShadedMeshGCM.Owner = newCollection;
            }
            if (newCollection.ScreenMeshPointGCM != null)
            {
                newCollection.ScreenMeshPointGCM.Owner = newCollection;
            }
            if (newCollection.ScreenMeshEdgeGCM != null)
            {
                newCollection.ScreenMeshEdgeGCM.Owner = newCollection;
            }
            if (newCollection.AuxScreenMeshEdgeGCM != null)
            {
                newCollection.AuxScreenMeshEdgeGCM.Owner = newCollection;
            }
            if (newCollection.AuxShadedMeshGCM != null)
            {
                newCollection.AuxShadedMeshGCM.Owner = newCollection;
            }

            if (GraphicCache == null)
            {
                GraphicCache = new GraphicsCache();
            }

            MeshCollection oldCollection = GetMeshCollection(meshType);

            bool addMesh = true;
            if (oldCollection != null && oldCollection.ShadedMeshGCM == newCollection.ShadedMeshGCM)
            {
                addMesh = false;
                oldCollection.ShadedMeshGCM = null;
            }
            else if (oldCollection != null && oldCollection.ShadedMeshGCM != null)
            {
                GraphicCache.MeshCaches.RemoveElement(oldCollection.ShadedMeshGCM);
                oldCollection.ShadedMeshGCM.Dispose();
                oldCollection.ShadedMeshGCM = null;
            }
            if (addMesh && newCollection.ShadedMeshGCM != null)
            {
                GraphicCache.MeshCaches.Add(newCollection.ShadedMeshGCM);
            }

            addMesh = true;
            if (oldCollection != null && oldCollection.ScreenMeshPointGCM == newCollection.ScreenMeshPointGCM)
            {
                addMesh = false;
                oldCollection.ScreenMeshPointGCM = null;
            }
            else if (oldCollection != null && oldCollection.ScreenMeshPointGCM != null)
            {
                GraphicCache.MeshCaches.RemoveElement(oldCollection.ScreenMeshPointGCM);
                oldCollection.ScreenMeshPointGCM.Dispose();
                oldCollection.ScreenMeshPointGCM = null;
            }
            if (addMesh && newCollection.ScreenMeshPointGCM != null)
            {
                GraphicCache.MeshCaches.Add(newCollection.ScreenMeshPointGCM);
            }

            addMesh = true;
            if (oldCollection != null && oldCollection.ScreenMeshEdgeGCM == newCollection.ScreenMeshEdgeGCM)
            {
                addMesh = false;
                oldCollection.ScreenMeshEdgeGCM = null;
            }
            else if (oldCollection != null && oldCollection.ScreenMeshEdgeGCM != null)
            {
                GraphicCache.MeshCaches.RemoveElement(oldCollection.ScreenMeshEdgeGCM);
                oldCollection.ScreenMeshEdgeGCM.Dispose();
                oldCollection.ScreenMeshEdgeGCM = null;
            }
            if (addMesh && newCollection.ScreenMeshEdgeGCM != null)
            {
                GraphicCache.MeshCaches.Add(newCollection.ScreenMeshEdgeGCM);
            }

            addMesh = true;
            if (oldCollection != null && oldCollection.AuxScreenMeshEdgeGCM == newCollection.AuxScreenMeshEdgeGCM)
            {
                addMesh = false;
                oldCollection.AuxScreenMeshEdgeGCM = null;
            }
            else if (oldCollection != null && oldCollection.AuxScreenMeshEdgeGCM != null)
            {
                GraphicCache.MeshCaches.RemoveElement(oldCollection.AuxScreenMeshEdgeGCM);
                oldCollection.AuxScreenMeshEdgeGCM.Dispose();
                oldCollection.AuxScreenMeshEdgeGCM = null;
            }
            if (addMesh && newCollection.AuxScreenMeshEdgeGCM != null)
            {
                GraphicCache.MeshCaches.Add(newCollection.AuxScreenMeshEdgeGCM);
            }

            addMesh = true;
            if (oldCollection != null && oldCollection.AuxShadedMeshGCM == newCollection.AuxShadedMeshGCM)
            {
                addMesh = false;
                oldCollection.AuxShadedMeshGCM = null;
            }
            else if (oldCollection != null && oldCollection.AuxShadedMeshGCM != null)
            {
                GraphicCache.MeshCaches.RemoveElement(oldCollection.AuxShadedMeshGCM);
                oldCollection.AuxShadedMeshGCM.Dispose();
                oldCollection.AuxShadedMeshGCM = null;
            }
            if (addMesh && newCollection.AuxShadedMeshGCM != null)
            {
                GraphicCache.MeshCaches.Add(newCollection.AuxShadedMeshGCM);
            }

            // Visibility comes from the virtual predicates; the auxiliary shaded mesh is always
            // shown.
            if (newCollection.ShadedMeshGCM != null)
            {
                newCollection.ShadedMeshGCM.Visible = IsMeshVisible(meshType);
            }
            if (newCollection.ScreenMeshEdgeGCM != null)
            {
                newCollection.ScreenMeshEdgeGCM.Visible = IsWireframeMeshVisible(meshType);
            }
            if (newCollection.ScreenMeshPointGCM != null)
            {
                newCollection.ScreenMeshPointGCM.Visible = IsPointMeshVisible(meshType);
            }
            if (newCollection.AuxScreenMeshEdgeGCM != null)
            {
                newCollection.AuxScreenMeshEdgeGCM.Visible = IsWireframeMeshVisible(meshType);
            }
            if (newCollection.AuxShadedMeshGCM != null)
            {
                newCollection.AuxShadedMeshGCM.Visible = true;
            }

            // ClearMeshCollection must run before Add. It disposes the old collection, which now
            // holds only meshes that were replaced, and removes its key; Dictionary.Add throws if
            // the key still exists.
            ClearMeshCollection(meshType);
            m_meshCollections.Add(meshType, newCollection);
        }

        /// <summary>
        /// Delegates to the executive, so an executive child must exist.
        /// </summary>
        public virtual SymmetryDescription GetSymmetryDescription()
        {
            return AbsExecutive.GetSymmetryDescription();
        }

        /// <summary>
        /// The current command mode may handle the undo itself. Otherwise the executive steps back.
        /// If its stack still has a last command and the current mode is not the sub-object
        /// selection mode, that mode is popped and the one below it restarted; otherwise the
        /// current mode is restarted. Everything is then invalidated and the main window repainted.
        /// </summary>
        public virtual void Undo()
        {
            if (CommandModeManager.CurrentCommandMode != null)
            {
                bool handled;
                CommandModeManager.CurrentCommandMode.Undo(out handled);
                if (handled)
                    return;
            }

            AbsExecutive.Undo(Teltazo.SubCommands.CommandStack.StackChangeType.MoveBack);
            if (AbsExecutive.CommandStack.LastCommand != null && !(CommandModeManager.CurrentCommandMode is VPGASubObjectSelectionCmdMode))
            {
                CommandModeManager.PopCommandMode(false);
                if (CommandModeManager.CurrentCommandMode != null)
                {
                    CommandModeManager.CurrentCommandMode.RestartMode();
                }
            }
            else if (CommandModeManager.CurrentCommandMode != null)
            {
                CommandModeManager.CurrentCommandMode.RestartMode();
            }
            Invalidate(ValidationTypes.All);
            GlobalCore.UICallback.RepaintMainWindow();
        }

        /// <summary>
        /// Unlike Undo, the command mode cannot intercept this; the current mode is only restarted.
        /// </summary>
        public virtual void Redo()
        {
            AbsExecutive.Redo(Teltazo.SubCommands.CommandStack.StackChangeType.MoveForward);
            CommandModeManager.CurrentCommandMode?.RestartMode();
            Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
            GlobalCore.UICallback.RepaintMainWindow();
        }

        public virtual void UIEventHandler(object sender, EventArgs e)
        {
            Invalidate(ValidationTypes.None);
            UpdateNode();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// m_meshCollections is not serialized, so it is replaced here with an empty dictionary
        /// after base initialization. Mesh graphics are invalidated so the next update rebuilds
        /// them.
        /// </summary>
        public override void InitializeGraphRecursive()
        {
            base.InitializeGraphRecursive();
            m_meshCollections = new Dictionary<MeshTypes, MeshCollection>();
            Invalidate(ValidationTypes.MeshGraphics);
        }

        /// <summary>
        /// The defaults show every mesh kind; AssignMeshCollection reads these predicates to set
        /// visibility.
        /// </summary>
        public virtual bool IsMeshVisible(MeshTypes meshType)
        {
            return true;
        }

        public virtual bool IsPointMeshVisible(MeshTypes meshType)
        {
            return true;
        }

        public virtual bool IsWireframeMeshVisible(MeshTypes meshType)
        {
            return true;
        }

        /// <summary>
        /// Returns when the type has no collection. Otherwise the shaded, edge and point meshes
        /// must all be non-null, because each is called without a check.
        /// </summary>
        protected void RemoveHighlights(MeshTypes meshType)
        {
            MeshCollection collection = GetMeshCollection(meshType);
            if (collection == null)
                return;
            collection.ShadedMeshGCM.RemoveHighlights(false);
            collection.ScreenMeshEdgeGCM.RemoveHighlights(false);
            collection.ScreenMeshPointGCM.RemoveHighlights(false);
        }

        /// <summary>
        /// The base versions only assert, so any call to them needs an override to do real work.
        /// </summary>
        public virtual void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshType)
        {
            IwAssert.Fails();
        }

        public virtual void SetScreenSpaceVertexMeshAttributes(MeshTypes meshType)
        {
            IwAssert.Fails();
        }

        /// <summary>
        /// Any option other than None first rolls the owning part back to this object's parent
        /// command, so Parent must then be an AbstractTopLevelCommand. The executive is put in
        /// temporary edit mode only for None. Every command mode except the bottom one is popped
        /// before the distributor for this object is pushed.
        /// </summary>
        public override void Edit(EditOptionsFlags options = EditOptionsFlags.None)
        {
            if (options != EditOptionsFlags.None)
            {
                AbstractTopLevelCommand topLevelCommand = Parent as AbstractTopLevelCommand;
                topLevelCommand.OwningPart.TemporaryRollBackTo(topLevelCommand);
            }
            Invalidate(ValidationTypes.MeshGraphics);
            VPGACommandModeDistributor distributor = new VPGACommandModeDistributor(this);
            if (AbsExecutive != null)
            {
                AbsExecutive.IsInTemporaryEditMode = options == EditOptionsFlags.None;
            }
            while (Global.CommandModeController.CommandStackCount > 1)
            {
                Global.CommandModeController.PopCommandMode(true, true);
            }
            Global.CommandModeController.PushCommandMode(distributor);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// The status bar is refreshed only while the object executive's UI updates for selection
        /// are enabled.
        /// </summary>
        public override void SelectionOn(SelectAction action)
        {
            Global.OpenContext.ObjectExec.SelectCallbackAddObject(this, action);
            if (!Global.OpenContext.ObjectExec.SelectCallbackAddObjectUIUPdateDisabled)
            {
                PrintWindowStatus();
            }
        }

        /// <summary>
        /// Leaves the command-mode distributor if it is on top, clears the editing object, removes
        /// this object from the selection, and sets the status text to "Nothing Selected".
        /// </summary>
        public override void SelectionOff()
        {
            if (Global.CommandModeController.CurrentCommandMode is VPGACommandModeDistributor)
            {
                Global.CommandModeController.PopCommandMode(true, false);
            }
            GlobalCore.UICallback.SetEditingObject(null, false);
            Global.OpenContext.ObjectExec.SelectCallbackRemoveObject(this);
            GlobalCore.UICallback.SetRibbonWindowStatus("Nothing Selected");
        }

        /// <summary>
        /// The base version returns no caches and false. A true result makes the sub-object Pick
        /// run a second pass over the dynamic caches.
        /// </summary>
        public virtual bool GetCachesToPick(out ScreenSpaceEdgeGCM staticEdgeGCM, out ScreenSpacePointGCM staticPointGCM, out ShadedGraphicsCacheMesh staticGcmToPick, out ScreenSpaceEdgeGCM dynamicEdgeGCM, out ScreenSpacePointGCM dynamicPointGCM, out ShadedGraphicsCacheMesh dynamicGcmToPick)
        {
            staticEdgeGCM = null;
            staticPointGCM = null;
            staticGcmToPick = null;
            dynamicEdgeGCM = null;
            dynamicPointGCM = null;
            dynamicGcmToPick = null;
            return false;
        }

        public virtual bool GetCrossHatchCachesToPick(out ScreenSpaceEdgeGCM staticEdgeGCM, out ScreenSpacePointGCM staticPointGCM, out ShadedGraphicsCacheMesh staticGcmToPick, out ScreenSpaceEdgeGCM dynamicEdgeGCM, out ScreenSpacePointGCM dynamicPointGCM, out ShadedGraphicsCacheMesh dynamicGcmToPick)
        {
            staticEdgeGCM = null;
            staticPointGCM = null;
            staticGcmToPick = null;
            dynamicEdgeGCM = null;
            dynamicPointGCM = null;
            dynamicGcmToPick = null;
            return false;
        }

        /// <summary>
        /// Maps the topology type to a filter, where any type not listed means all sub-object
        /// types, then removes the kinds hidden on this object. If nothing remains — for example,
        /// Edge requested while HideEdges is on — it returns false without picking. Any exception
        /// during picking is swallowed and reported as no pick.
        /// </summary>
        public virtual bool Pick(TopologyType subObjType, int x, int y)
        {
            IwSubObjectFilterType filter;
            switch (subObjType)
            {
                case TopologyType.Vertex:
                    filter = IwSubObjectFilterType.Vertex;
                    break;
                case TopologyType.Edge:
                    filter = IwSubObjectFilterType.Edge;
                    break;
                case TopologyType.Face:
                    filter = IwSubObjectFilterType.Face;
                    break;
                case TopologyType.Constraint:
                    filter = IwSubObjectFilterType.Constraint;
                    break;
                case TopologyType.Dimension:
                    filter = IwSubObjectFilterType.Dimension;
                    break;
                case TopologyType.Primitive:
                    filter = IwSubObjectFilterType.Primitive;
                    break;
                default:
                    filter = IwSubObjectFilterType.AllSubObjectTypes;
                    break;
            }

            try
            {
                if (HideEdges)
                    filter &= ~IwSubObjectFilterType.Edge;
                if (HideVertices)
                    filter &= ~IwSubObjectFilterType.Vertex;
                if (HideFaces)
                    filter &= ~IwSubObjectFilterType.Face;
                if (HideConstraints)
                    filter &= ~IwSubObjectFilterType.Constraint;
                if (HideDimensions)
                    filter &= ~IwSubObjectFilterType.Dimension;

                if (filter != IwSubObjectFilterType.None)
                    return Pick(filter, x, y);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// SubD corner objects are never picked. Children are picked first and their result is
        /// combined with a logical OR, so a child hit still returns true when this node is hidden
        /// or has no cache. The world transform is read before the cache update, and the finally
        /// block resets the global world transform.
        /// </summary>
        public override bool Pick(int screenX, int screenY, IwSubObjectFilterType pickingFilter)
        {
            try
            {
                if (IsSubDCorner)
                    return false;

                bool childPicked = false;
                foreach (var child in GetChildren())
                {
                    if (child is AbsGeometricObject && child.Pick(screenX, screenY, pickingFilter))
                    {
                        childPicked = true;
                    }
                }

                IwMatrix worldTransform = WorldTransformMatrix;
                UpdateGraphicCache();
                if (m_GraphicCache == null)
                    return childPicked;

                bool picked = false;
                if (IsNodeVisible && IsNodeSelectable)
                {
                    picked = m_GraphicCache.Pick(screenX, screenY, this, worldTransform, pickingFilter);
                }
                return picked | childPicked;
            }
            finally
            {
                Global.ReSetCurrentWorldTransform();
            }
        }

        /// <summary>
        /// Works like the override above, but always uses all sub-object types and credits hits to
        /// objectToHilight, which is this node by default. It tests IsVisible and IsSelectable
        /// rather than the node flags. Children receive null, so each of them credits itself.
        /// </summary>
        public virtual bool Pick(int screenX, int screenY, AbsGeometricObject objectToHilight = null)
        {
            try
            {
                bool childPicked = false;
                foreach (var child in GetChildren())
                {
                    if (child is AbsGeometricObject && (child as AbsGeometricObject).Pick(screenX, screenY, null))
                    {
                        childPicked = true;
                    }
                }

                IwMatrix worldTransform = WorldTransformMatrix;
                UpdateGraphicCache();
                if (objectToHilight == null)
                {
                    objectToHilight = this;
                }
                if (m_GraphicCache == null)
                    return childPicked;

                bool picked = false;
                if (IsVisible && IsSelectable)
                {
                    picked = m_GraphicCache.Pick(screenX, screenY, objectToHilight, worldTransform, IwSubObjectFilterType.AllSubObjectTypes);
                }
                return picked | childPicked;
            }
            finally
            {
                Global.ReSetCurrentWorldTransform();
            }
        }

        /// <summary>
        /// Sub-object pick at a screen point. Children are picked first, and a hidden or
        /// unselectable node returns only their result. Vertices, edges, cross-hatch and faces are
        /// each tested against a freshly emptied hit list, with a second pass over dynamic caches
        /// when GetCachesToPick returns true.
        /// </summary>
        public virtual bool Pick(IwSubObjectFilterType subObjFilter, int x, int y)
        {
            if (IsSubDCorner)
                return false;

            bool childPicked = false;
            foreach (var child in GetChildren())
            {
                if (child is AbsGeometricObject && (child as AbsGeometricObject).Pick(subObjFilter, x, y))
                {
                    childPicked = true;
                }
            }

            if (!IsNodeVisible || !IsNodeSelectable)
                return childPicked;

            // The hits gathered before this call are saved here and appended back in finally,
            // after this node has left at most its single winning hit in the list.
            IwTArray<SelectionHit> savedHits = Global.GetSortedSelectionHits();
            try
            {
                Global.SetCurrentWorldTransform(WorldTransformMatrix);

                bool skipFaces = HideFaces;
                bool skipCrossHatch = HideCrossHatch;
                bool skipEdges = HideEdges;
                bool skipVertices = HideVertices;

                Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out IwVector3d rayStart, out IwVector3d rayVector);

                bool useDynamicCaches = GetCachesToPick(out ScreenSpaceEdgeGCM staticEdgeGCM, out ScreenSpacePointGCM staticPointGCM, out ShadedGraphicsCacheMesh staticGcmToPick,
                    out ScreenSpaceEdgeGCM dynamicEdgeGCM, out ScreenSpacePointGCM dynamicPointGCM, out ShadedGraphicsCacheMesh dynamicGcmToPick);
                GetCrossHatchCachesToPick(out ScreenSpaceEdgeGCM crossHatchEdgeGCM, out ScreenSpacePointGCM crossHatchPointGCM, out ShadedGraphicsCacheMesh crossHatchGcmToPick,
                    out dynamicEdgeGCM, out dynamicPointGCM, out dynamicGcmToPick);

                Global.ClearSelectionHits();
                bool vertexHit = false;
                SelectionHit closestVertexHit = new SelectionHit();
                if (subObjFilter.HasFlag(IwSubObjectFilterType.Vertex) && !skipVertices)
                {
                    for (int pass = 0; pass < 2; pass++)
                    {
                        ScreenSpacePointGCM pointGCM = staticPointGCM;
                        if (pass == 1)
                        {
                            if (!useDynamicCaches)
                                continue;
                            pointGCM = dynamicPointGCM;
                        }
                        if (pointGCM != null && pointGCM.Pick(x, y, 0, this, out double vertexDistance))
                        {
                            vertexHit = true;
                        }
                    }
                }
                // A vertex hit skips the face and edge tests that follow, so a vertex wins over
                // anything behind it.
                if (vertexHit)
                {
                    closestVertexHit = Global.GetClosestSelectionHit();
                    closestVertexHit.rayStart = rayStart;
                    closestVertexHit.rayVector = rayVector;
                    skipFaces = true;
                    skipEdges = true;
                }

                Global.ClearSelectionHits();
                bool edgeHit = false;
                SelectionHit closestEdgeHit = new SelectionHit();
                if (subObjFilter.HasFlag(IwSubObjectFilterType.Edge) && !skipEdges)
                {
                    for (int pass = 0; pass < 2; pass++)
                    {
                        ScreenSpaceEdgeGCM edgeGCM = staticEdgeGCM;
                        if (pass == 1)
                        {
                            if (!useDynamicCaches)
                                continue;
                            edgeGCM = dynamicEdgeGCM;
                        }
                        // Open-mesh edge caches are never picked as edges.
                        if (edgeGCM != null && edgeGCM.CacheType != GraphicsCacheObjType.OpenMeshEdges && edgeGCM.Pick(x, y, 0, this, out double edgeDistance))
                        {
                            edgeHit = true;
                        }
                    }
                }
                if (edgeHit)
                {
                    closestEdgeHit = Global.GetClosestSelectionHit();
                    closestEdgeHit.rayStart = rayStart;
                    closestEdgeHit.rayVector = rayVector;
                }

                bool crossHatchHit = false;
                SelectionHit closestCrossHatchHit = new SelectionHit();
                // Cross-hatch is tested only when a cross-hatch cache exists, and it counts only
                // when the filter includes faces.
                if (crossHatchEdgeGCM != null && !skipCrossHatch)
                {
                    Global.ClearSelectionHits();
                    if (subObjFilter.HasFlag(IwSubObjectFilterType.Face) && crossHatchEdgeGCM.Pick(x, y, 0, this, out double crossHatchDistance))
                    {
                        crossHatchHit = true;
                    }
                    if (crossHatchHit)
                    {
                        closestCrossHatchHit = Global.GetClosestSelectionHit();
                        closestCrossHatchHit.rayStart = rayStart;
                        closestCrossHatchHit.rayVector = rayVector;
                    }
                }

                bool faceHit = false;
                Global.ClearSelectionHits();
                // Faces are tested whatever the filter says; the result is used only when the
                // filter includes faces.
                if (!skipFaces)
                {
                    for (int pass = 0; pass < 2; pass++)
                    {
                        ShadedGraphicsCacheMesh shadedGCM = staticGcmToPick;
                        if (pass == 1)
                        {
                            if (!useDynamicCaches)
                                continue;
                            shadedGCM = dynamicGcmToPick;
                        }
                        if (shadedGCM != null && shadedGCM.Pick(x, y, 0, this, out double faceDistance))
                        {
                            faceHit = true;
                        }
                    }
                }

                // Priority is face first, when faces are requested, then vertex, edge and
                // cross-hatch. A face hit outside a face filter is ignored.
                if (faceHit && subObjFilter.HasFlag(IwSubObjectFilterType.Face))
                {
                    SelectionHit closestFaceHit = Global.GetClosestSelectionHit();
                    closestFaceHit.rayStart = rayStart;
                    closestFaceHit.rayVector = rayVector;
                    if (subObjFilter.HasFlag(IwSubObjectFilterType.Face))
                    {
                        Global.ClearSelectionHits();
                        Global.AddSelectionHit(closestFaceHit);
                        return true;
                    }
                }
                else
                {
                    // Without a usable face result, a vertex beats an edge, which beats
                    // cross-hatch; the winner replaces the hit list with its single hit.
                    if (vertexHit)
                    {
                        Global.ClearSelectionHits();
                        Global.AddSelectionHit(closestVertexHit);
                        return true;
                    }
                    if (edgeHit)
                    {
                        Global.ClearSelectionHits();
                        Global.AddSelectionHit(closestEdgeHit);
                        return true;
                    }
                    if (crossHatchHit)
                    {
                        Global.ClearSelectionHits();
                        Global.AddSelectionHit(closestCrossHatchHit);
                        return true;
                    }
                }
                // No hit on this node: the list is emptied and the children's result is returned.
                Global.ClearSelectionHits();
                return childPicked;
            }
            finally
            {
                // Saved hits are appended after any winning hit, and the global world transform is
                // reset on every exit path.
                foreach (SelectionHit savedHit in savedHits)
                {
                    Global.AddSelectionHit(savedHit);
                }
                Global.ReSetCurrentWorldTransform();
            }
        }
    }
}
