/*
 * Holds the editing state shared by sub-object executives: persisted selection, symmetry and
 * soft-selection settings, plus a runtime current selection, previous selection, named selection
 * sets and an undo/redo CommandStack. Selection changes go through the CurrentSelection setter,
 * which records the affected ids in IdsToUpdate and raises the selection events. Commands enter
 * through SendAndExecute, which pushes them on the stack and executes them, and UndoWithResult and
 * RedoWithResult walk that stack; each path reports the resulting GeomOperationTypes through
 * OnMeshModified. WriteToDB and ReadFromDB handle the command stack and selections in one fixed
 * order. Reference geometry and the constraint brep are looked up among the Parent node's inputs
 * and children.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using static Teltazo.SolidsSharp.Core.GlobalLibrary;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// The class derives from GraphNode, so Parent, GetChildren, GetNamedInputs and IsDisposed used
    /// below are inherited members of the node graph this executive belongs to.
    /// </summary>
    [PersistedCustomDataAttribute(1)]
    [PersistedContractAttribute("psiw.subcommands.abstractexecutive", 1)]
    [Serializable]
    public abstract class AbstractExecutive : GraphNode
    {
#region Customer-Facing Member Data

#region Persisted

        /// <summary>
        /// This field changes only through CurrentSelectionType, whose setter also empties the
        /// current selection when the type changes.
        /// </summary>
        [PersistedFieldAttribute(1)]
        private TopologyType m_currentSelectionType;


        /// <summary>
        /// This flag is static, so one value is shared by every executive. OnSelectionChanged sets
        /// it to true on every call, and nothing in this class sets it back to false.
        /// </summary>
        public static bool IconsNeedUpdate = false;

        /// <summary>
        /// PrepareConstraints, GetAllBrepConstraints and AddConstraint read and attach constraint
        /// attributes on the object this returns.
        /// </summary>
        public abstract IwAObject GetTopLevelObject();


        public TopologyType CurrentSelectionType
        {
            get { return m_currentSelectionType; }
            set 
            { 
                // The selection is cleared only when the type actually changes, so assigning the
                // same type again leaves the selection untouched.
                if(value != m_currentSelectionType)
                {
                    m_currentSelectionType = value;
                    // In the base class, ClearSelection empties the existing selection object in
                    // place rather than replacing it. The CurrentSelection setter is not used, so
                    // no SelectionChanged event is raised.
                    ClearSelection();
                }
            }
        }

        [field: PersistedField(2)]
        public TopologyType ActiveSelectionFilter { get; set; }

        [field: PersistedField(3)]
        public SubObjectOptions ActiveFilterOptions { get; set; }

        /// <summary>
        /// SendAndExecute sets this to true when a command reports that it modifies geometry.
        /// Nothing in this class resets it to false.
        /// </summary>
        [field: PersistedField(4)]
        public bool GeometryModifiedDuringEdit
        {
            get;
            set;
        }

        [field: PersistedField(5)]
        public bool IsInTemporaryEditMode
        {
            get;
            set;
        }

        [field: PersistedField(6)]
        public bool IsTemporarySketch
        {
            get;
            set;
        }

		[PersistedFieldAttribute(7)]
        private IwExtent3d m_localBoundingBox;

        public IwExtent3d LocalBoundingBox
        {
            get { return m_localBoundingBox; }
            set { m_localBoundingBox = value; }
        }



        /// <summary>
        /// This is the backing store for every Symmetry* property and for
        /// BothSidesOfSymmetryAreVisible. GetSymmetryDescription copies its values into a new
        /// instance.
        /// </summary>
        [PersistedFieldAttribute(8)]
        private SymmetryDescription m_symmetryDescription;




        /// <summary>
        /// These are persisted settings only. SetSoftSelectionOnCurrentSelection takes its values
        /// as parameters and writes them onto the selection, not onto these properties.
        /// </summary>
        [field: PersistedField(9)]
        public bool SoftSelectionEnabled { get; set; }

        [field: PersistedField(10)]
        public double SoftSelectionRings { get; set; }

#endregion

#region Not-Persisted

        /// <summary>
        /// Although this field is marked NonSerialized, WriteToDB and ReadFromDB write and read it
        /// explicitly, together with m_previousSelection and the selection sets.
        /// </summary>
        [NonSerialized()]
        private AbstractTopologySelection m_currentSelection = null;

        /// <summary>
        /// The CurrentSelection setter fills this field when the replaced selection has a different
        /// runtime type from the new one.
        /// </summary>
        [NonSerialized()]
        private AbstractTopologySelection m_previousSelection = null;

        [NonSerialized()]
        private IwTArray<AbstractTopologySelection> m_selectionSets = null;

        /// <summary>
        /// InvalidateSelection adds the ids of both the old and the new selection here on every
        /// selection change. Nothing in this class removes them.
        /// </summary>
        [NonSerialized()]
        private HashSet<int> m_idsToUpdate = null;

        /// <summary>
        /// This cache is filled by the ReferenceGeometry getter. It is released when
        /// IsConstrainedToReferenceGeometry is set to false, and on Dispose.
        /// </summary>
        [NonSerialized()]
        private IwReferenceGeometryContainer m_referenceGeometry = null;

        /// <summary>
        /// This flag is persisted, but the container it refers to is not. After a load, the next
        /// ReferenceGeometry read rebuilds the container and sets the flag to true again.
        /// </summary>
        [PersistedFieldAttribute(11)]
        protected bool m_isConstrainedToReferenceGeometry = false;
        
        /// <summary>
        /// WriteToDB asserts if either soft-select object is non-null when saving.
        /// </summary>
        [NonSerialized()]
        protected IwSoftSelect m_softSel = null;
        [NonSerialized()]
        protected IwMeshSoftSelect m_meshSoftSel = null;

        /// <summary>
        /// This flag gates only the two selection events in OnSelectionChanged. MeshModified still
        /// fires while it is set.
        /// </summary>
        [NonSerialized()]
        private bool m_eventsSuspended = false;

        /// <summary>
        /// The base version reports an assertion failure and returns null. Only a derived override
        /// produces a selection.
        /// </summary>
        public virtual AbstractTopologySelection CreateSelection(TopologyType selectionType)
        {
            IwAssert.Fails();
            return null;
        }

        public virtual AbstractTopologySelection CreateSelection(IIdentifiable selectedSubObject)
        {
            IwAssert.Fails();
            return null;
        }

        public virtual string GetStatusString()
        {
            return "UNIMPLEMENTED Status";
        }

        /// <summary>
        /// The method builds a new selection instead of mutating the current one. It copies
        /// CurrentSelection when the sub-object is of the same type, and otherwise creates an empty
        /// selection. It then assigns the result through the setter so that ids and events are
        /// updated. Example: with the current vertex selection {3,5}, toggling vertex 7 gives
        /// {3,5,7}. ClearSelectionListFirst on vertex 7 gives {7}, because it clears and then takes
        /// the Add branch. Selecting an edge while the current selection holds vertices starts from
        /// an empty edge selection.
        /// </summary>
        public virtual void SelectSubObject(IIdentifiable subObject, SelectAction selectionAction)
        {
            if (subObject == null)
                return;

            // The base GetSubObjectTypeOfIIdentifiable returns Unknown, so the selection type here
            // depends on a derived override.
            TopologyType subObjectType = GetSubObjectTypeOfIIdentifiable(subObject);
            AbstractTopologySelection newSelection;
            if (CurrentSelection == null || CurrentSelection.SelectionType != subObjectType)
                newSelection = AbstractTopologySelection.CreateSelection(this, subObjectType);
            else
                newSelection = CurrentSelection.Copy();

            if (newSelection == null)
                return;

            if (selectionAction == SelectAction.ClearSelectionListFirst)
                newSelection.Clear();

            if (selectionAction == SelectAction.ToggleSelection)
                newSelection.ToggleIndex(subObject.UniqueId);
            else
                newSelection.Add(subObject.UniqueId, null);

            CurrentSelection = newSelection;
        }

        /// <summary>
        /// This builds the same new selection as SelectSubObject, but instead of assigning
        /// CurrentSelection it wraps the selection in a SelectionCmd and sends that. Keep the two
        /// methods' selection rules in step if either one changes.
        /// </summary>
        public virtual void SendSelectSubObject(IIdentifiable subObject, SelectAction selectionAction)
        {
            if (subObject == null)
                return;

            TopologyType subObjectType = GetSubObjectTypeOfIIdentifiable(subObject);
            AbstractTopologySelection newSelection;
            if (CurrentSelection == null || CurrentSelection.SelectionType != subObjectType)
                newSelection = AbstractTopologySelection.CreateSelection(this, subObjectType);
            else
                newSelection = CurrentSelection.Copy();

            if (newSelection == null)
                return;

            if (selectionAction == SelectAction.ClearSelectionListFirst)
                newSelection.Clear();

            if (selectionAction == SelectAction.ToggleSelection)
                newSelection.ToggleIndex(subObject.UniqueId);
            else
                newSelection.Add(subObject.UniqueId, null);

            SelectionCmd selCmd = new SelectionCmd(this, newSelection);
            selCmd.Send();
        }

        /// <summary>
        /// The set is created lazily on the first read. Setting it to null makes the next read
        /// start again from an empty set.
        /// </summary>
        public HashSet<int> IdsToUpdate
        {
            get
            {
                if (m_idsToUpdate == null)
                    m_idsToUpdate = new HashSet<int>();
                return m_idsToUpdate;
            }

            set { m_idsToUpdate = value; }
        }

        public override void Invalidate(ValidationTypes flagsToInvalidate)
        {
            base.Invalidate(flagsToInvalidate);
        }

        /// <summary>
        /// The write order is: base data, a flag and the optional command stack, the current and
        /// previous selections, then the set count followed by each set. ReadFromDB reads the same
        /// sequence, so any change here must be mirrored there. Example: with two selection sets,
        /// the int 2 is written, then two selection objects.
        /// </summary>
        public override void WriteToDB(IwDatabaseIO db)
        {
            base.WriteToDB(db);
            db.DebugWritePosition();
            // The SavePosition calls here line up one-for-one with the ValidatePosition calls in
            // ReadFromDB, at the same points in the stream.
            db.SavePosition();

            // The flag tells ReadFromDB whether a command stack follows, so that it calls
            // ReadCommandStackFromDB only when one was written.
            if (this.CommandStack == null)
            {
                db.WriteBoolean(false);
            }
            else
            {
                db.WriteBoolean(true);
                this.CommandStack.WriteCommandStackToDB(db);
            }

            // Either selection may be null here. On reading, the `as` cast turns anything that is
            // not an AbstractTopologySelection into null.
            IwAObject.WriteObjectToDB(CurrentSelection, db);
            IwAObject.WriteObjectToDB(PreviousSelection, db);

            // The SelectionSets getter creates an empty array if none exists, so a count of 0 is
            // still written and the reader stays aligned.
            int selectionSetCount = SelectionSets.Size;
            db.WriteInt(selectionSetCount);
            foreach (AbstractTopologySelection selectionSet in SelectionSets)
            {
                IwAObject.WriteObjectToDB(selectionSet, db);
            }

            //  soft selection state is not written
            if (SoftSel != null)
                IwAssert.Fails();
            if (MeshSoftSel != null)
                IwAssert.Fails();

            db.SavePosition();
            db.DebugWritePosition();
        }

        public override void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            // db.BackPointer refers to this executive for the whole read. The finally block
            // restores the previous value even if a read throws, so an enclosing read sees its own
            // back pointer again.
            object previousBackPointer = db.BackPointer;
            db.BackPointer = this;
            try
            {
                base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);
                db.DebugWritePosition();
                db.ValidatePosition();

                bool hasCommandStack;
                db.ReadBoolean(out hasCommandStack);
                if (!hasCommandStack)
                    this.CommandStack = null;
                else
                    this.CommandStack = CommandStack.ReadCommandStackFromDB(this, db);

                // These fields are assigned directly, bypassing the CurrentSelection and
                // PreviousSelection setters. No ids are recorded, no events fire, and no earlier
                // selection is disposed.
                m_currentSelection = IwAObject.ReadObjectFromDB(db) as AbstractTopologySelection;
                m_previousSelection = IwAObject.ReadObjectFromDB(db) as AbstractTopologySelection;

                int selectionSetCount;
                db.ReadInt(out selectionSetCount);
                // ReSet empties the list first, so sets that existed before the read are not mixed
                // with the loaded ones.
                SelectionSets.ReSet();
                for (int i = 0; i < selectionSetCount; i++)
                {
                    SelectionSets.Add(IwAObject.ReadObjectFromDB(db) as AbstractTopologySelection);
                }

                db.ValidatePosition();
                db.DebugWritePosition();
            }
            finally
            {
                db.BackPointer = previousBackPointer;
            }
        }

        public virtual TopologyType GetSubObjectTypeOfIIdentifiable(IIdentifiable idObj)
        {
            return TopologyType.Unknown;
        }

        public override void UpdateNode()
        {
        }

        public override void InvalidateForward(ValidationTypes invalidateType)
        {
        }

        /// <summary>
        /// Ids from both sides are recorded, so items that leave the selection and items that join
        /// it are both listed. Example: old {1,2} and new {2,3} add 1, 2 and 3 to IdsToUpdate.
        /// </summary>
        private void InvalidateSelection(AbstractTopologySelection oldSelection, AbstractTopologySelection newSelection)
        {
            if (oldSelection != null)
            {
                foreach (int id in oldSelection.GetSelectedIds())
                    IdsToUpdate.Add(id);
            }

            if (newSelection != null)
            {
                foreach (int id in newSelection.GetSelectedIds())
                    IdsToUpdate.Add(id);
            }
        }

        /// <summary>
        /// Assigning a different object disposes the old previous selection first. Reassigning the
        /// same object keeps it. The CurrentSelection setter writes m_previousSelection directly,
        /// so that path skips this disposal.
        /// </summary>
        public AbstractTopologySelection PreviousSelection
        {
            get { return m_previousSelection; }
            set 
            {
                if (m_previousSelection != null && m_previousSelection != value)
                {
                    m_previousSelection.Dispose();
                    m_previousSelection = null;
                }

                m_previousSelection = value; 
            }
        }

        public int GetPreviousSelectionCount()
        {
            if (PreviousSelection == null)
                return 0;
            return PreviousSelection.GetSelectionCount();
        }

        public AbstractTopologySelection CurrentSelection
        {
            get { return m_currentSelection; }
            set 
            {
                // Only a change of runtime selection type moves the old current selection into
                // m_previousSelection. Replacing one vertex selection with another vertex
                // selection leaves the previous selection unchanged.
                if (m_currentSelection != null && value != null && m_currentSelection.GetType() != value.GetType())
                    m_previousSelection = m_currentSelection;
                // This returns early only when both the old and new values are null. Reassigning
                // the same non-null object still records ids and raises the events, which is how
                // in-place edits are announced.
                if (m_currentSelection == value && m_currentSelection == null)
                    return;

                InvalidateSelection(m_currentSelection, value);
                m_currentSelection = value;
                OnSelectionChanged();
            }
        }

        public virtual int GetSelectionCount()
        {
            if (CurrentSelection == null)
                return 0;
            return CurrentSelection.GetSelectionCount();
        }

        public IwTArray<AbstractTopologySelection> SelectionSets
        {
            get
            {
                if (m_selectionSets == null)
                    m_selectionSets = new IwTArray<AbstractTopologySelection>();
                return m_selectionSets;
            }

            set { m_selectionSets = value; }
        }

        /// <summary>
        /// This returns early when the sets were never created, so it doesn't allocate an array
        /// just to empty it. Each set is disposed before the list is reset.
        /// </summary>
        public void ClearSelectionSets()
        {
            if (m_selectionSets == null)
                return;

            foreach(AbstractTopologySelection selectionSet in SelectionSets)
            {
                selectionSet.Dispose();
            }
            SelectionSets.ReSet();
        }

        public AbstractExecutive(GraphNode owner) : base(owner)
        {
            ActiveSelectionFilter = TopologyType.Unknown;
            // This goes through the setter. If the stored value differs from Unknown, the virtual
            // ClearSelection runs before any derived constructor body has run.
            CurrentSelectionType = TopologyType.Unknown;
            ActiveFilterOptions = SubObjectOptions.None;
        }

        public IwAxis2Placement SymmetryPlane
        {
            get { return m_symmetryDescription.SymmetryPlane; }
            set { m_symmetryDescription.SymmetryPlane = value; }
        }

        public IwSymmetryType SymmetryType
        {
            get { return m_symmetryDescription.SymmetryType; }
            set { m_symmetryDescription.SymmetryType = value; }
        }

        public bool SymmetryForAllBodies
        {
            get { return m_symmetryDescription.SymmetryForAllBodies; }
            set { m_symmetryDescription.SymmetryForAllBodies = value; }
        }

        /// <summary>
        /// This is true for every SymmetryType except NoSymmetry.
        /// </summary>
        public bool UsingSymmetry
        {
            get
            {
                if (SymmetryType == IwSymmetryType.NoSymmetry)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// This is stored in the visibility flag of the symmetry description, separate from
        /// SymmetryForAllBodies.
        /// </summary>
        public bool BothSidesOfSymmetryAreVisible
        {
            get { return m_symmetryDescription.AllPartsOfSymmetryAreVisible; }
            set { m_symmetryDescription.AllPartsOfSymmetryAreVisible = value; }
        }

        public double SymmetryRotationalAngle
        {
            get { return m_symmetryDescription.SymmetryRotationalAngle; }
            set { m_symmetryDescription.SymmetryRotationalAngle = value; }
        }

        public int NumberSymmetryRotations
        {
            get { return m_symmetryDescription.NumberSymmetryRotations; }
            set { m_symmetryDescription.NumberSymmetryRotations = value; }
        }

        /// <summary>
        /// The values are copied one by one into a new instance, so later property sets on this
        /// executive don't change the returned object. The SymmetryPlane value itself is assigned,
        /// not cloned.
        /// </summary>
        public SymmetryDescription GetSymmetryDescription()
        {
            return new SymmetryDescription()
            {
                SymmetryPlane = this.SymmetryPlane,
                SymmetryType = this.SymmetryType,
                SymmetryForAllBodies = this.SymmetryForAllBodies,
                AllPartsOfSymmetryAreVisible = this.BothSidesOfSymmetryAreVisible,
                SymmetryRotationalAngle = this.SymmetryRotationalAngle,
                NumberSymmetryRotations = this.NumberSymmetryRotations
            };
        }

        /// <summary>
        /// Returns true if user has selected either topology or mesh subobjects
        /// </summary>
        public bool HasAnySelection
        {
            // Only CurrentSelection is examined. The previous selection and the selection sets
            // don't count.
            get
            {
                bool anySelection = false;

                //  check to see if the current selection has anything in it
                if (this.CurrentSelection != null)
                {
                    if (this.CurrentSelection.GetSelectionCount() > 0)
                    {
                        anySelection = true;
                    }
                }

                return anySelection;
            }
        }

        public IwReferenceGeometryContainer ReferenceGeometry
        {
            get
            { 
                // The cached container is returned as is. Otherwise, zero ReferenceGeometry inputs
                // gives null. Exactly one input whose children include a MeshExecutive wraps that
                // mesh, caches it and sets the constrained flag. Any other case, such as two
                // inputs or no MeshExecutive child, asserts and returns null.
                if (m_referenceGeometry != null)
                    return m_referenceGeometry;

                //  look for a mesh executive under the parent's reference geometry input
                IwTArray<GraphNode> refGeom = Parent.GetNamedInputs("ReferenceGeometry");
                if (refGeom.Size == 0)
                    return null;
                if (refGeom.Size == 1)
                {
                    foreach (GraphNode c in refGeom[0].GetChildren())
                    {
                        if (c is MeshExecutive)
                        {
                            IwMesh mesh = (c as MeshExecutive).Mesh;
                            m_referenceGeometry = new IwMeshClassReferenceGeometryContainer(mesh);
                            // Setting the flag to true does nothing else. Only setting it to false
                            // releases the cached container.
                            this.IsConstrainedToReferenceGeometry = true;
                            return m_referenceGeometry;
                        }
                    }
                }

                IwAssert.Fails();
                return null;
            }
        }

        public bool IsConstrainedToReferenceGeometry
        {
            get { return m_isConstrainedToReferenceGeometry; }
            set 
            { 
                m_isConstrainedToReferenceGeometry = value;
                // Disposing here means the next ReferenceGeometry read searches the parent again
                // and sets the flag back to true.
                if (!value && m_referenceGeometry != null)
                {
                    m_referenceGeometry.Dispose();
                    m_referenceGeometry = null;
                }
            }
        }

        public IwBrep ConstraintBrep
        {
            get
            {
                // Every read rescans Parent's children. The first child named either
                // ReferenceBrepGeometry or ReferenceBrep is used, then its first BrepExecutive
                // child's Brep. Null is returned if either step finds nothing.
                IwTArray<GraphNode> children = Parent.GetChildren();
                GraphNode refGeom = null;
                foreach (GraphNode c in children)
                {
                    if (c.Name == "ReferenceBrepGeometry" || c.Name == "ReferenceBrep")
                    {
                        refGeom = c;
                        break;
                    }
                }

                if (refGeom == null)
                    return null;

                foreach (GraphNode c in refGeom.GetChildren())
                {
                    if (c is BrepExecutive)
                    {
                        return (c as BrepExecutive).Brep;
                    }
                }

                return null;
            }
        }

        public GraphNode GetConstraintBrepObject()
        {
            // Only the name ReferenceBrepGeometry is matched here, not ReferenceBrep. This returns
            // the container node itself, not the BrepExecutive under it.
            IwTArray<GraphNode> children = Parent.GetChildren();
            GraphNode refGeom = null;
            foreach (GraphNode c in children)
            {
                if (c.Name == "ReferenceBrepGeometry")
                {
                    refGeom = c;
                    break;
                }
            }

            if (refGeom == null)
                return null;


            return refGeom;
        }


        public void PrepareConstraints()
        {
            //  we need to work on a bunch of constraints so that they are in a 'prepared' state for modeling - re-setup samples and coincident surfaces - but this should only have to be done once
            BrepConstraintAttribute.PrepareBrepConstraints((IwPolyBrep)GetTopLevelObject(), this.ConstraintBrep, false);
        }

        /// <summary>
        /// Gets all brep constraints attached to the top level object, targeted at the constraint brep
        /// </summary>
        public IwTArray<BrepConstraintAttribute> GetAllBrepConstraints()
        {
            // As a side effect, each matching attribute's ConstraintTarget is set to the current
            // ConstraintBrep, so calling this retargets the constraints. ConstraintBrep is
            // evaluated again for every attribute.
            IwAObject topObject = this.GetTopLevelObject();
            IwTArray<BrepConstraintAttribute> brepConstraints = new IwTArray<BrepConstraintAttribute>();

            IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
            topObject.GetAttributes(attributes);
            foreach (IwAttribute attribute in attributes)
            {
                if (attribute is BrepConstraintAttribute)
                {
                    BrepConstraintAttribute bca = attribute as BrepConstraintAttribute;
                    if (bca != null)
                    {
                        bca.ConstraintTarget = this.ConstraintBrep;
                        brepConstraints.Add(bca);
                    }
                }
            }

            return brepConstraints;
        }


        /// <summary>
        /// CommandStack must be non-null here. ReadFromDB leaves it null when the data was saved
        /// without a stack.
        /// </summary>
        public void ClearCommandStack()
        {
            this.CommandStack.Dispose();
            this.CommandStack = new CommandStack(this);
        }

        #endregion

        public IwSoftSelect SoftSel
        {
            get { return m_softSel; }
            set { m_softSel = value; }
        }

        public IwMeshSoftSelect MeshSoftSel
        {
            get { return m_meshSoftSel; }
            set { m_meshSoftSel = value; }
        }

        /// <summary>
        /// This is not serialized by attribute. WriteToDB and ReadFromDB store it behind a boolean
        /// flag.
        /// </summary>
        [field: NonSerialized()]
        public CommandStack CommandStack { get; set; }

        protected override void Dispose(bool disposing)
        {
            // The IsDisposed guard makes a second Dispose call do nothing.
            if(!IsDisposed)
            {
                if (disposing)
                {
                    if (m_currentSelection != null)
                    {
                        m_currentSelection.Dispose();
                        m_currentSelection = null;
                    }

                    // Reading ReferenceGeometry runs its getter. With nothing cached, it searches
                    // Parent's inputs and may build a container only to dispose it straight away.
                    if (ReferenceGeometry != null)
                    {
                        ReferenceGeometry.Dispose();
                        m_referenceGeometry = null;
                    }
                }
                base.Dispose(disposing);
            }
        }

        public void AddConstraint(BrepConstraintAttribute constraint)
        {
            IwAObject obj = this.GetTopLevelObject();

            IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
            obj.GetAttributes(attributes);

            //  make sure this is not already on the parent object (Body/Mesh - Surface/SubD)
            foreach (IwAttribute attribute in attributes)
            {
                // A constraint equal to one already attached triggers the assertion message and
                // the method returns without adding it again.
                if (constraint == attribute)
                {
                    IwAssert.Message("Constraint Already in List");
                    return;
                }
            }
            // add the constraint to the top level object
            obj.AddAttribute(constraint);
        }

        internal void RebuildAndThrow()
        {
        }

        public virtual Teltazo.SolidsSharp.Core.GeomOperationTypes SendAndExecute(AbstractSubObjectCommand cmd)
        {
            // A diagnostics scope is opened only for SubD and mesh executives. Otherwise `send` is
            // null, which `using` accepts.
            using (var send = this is SubDExecutive || this is MeshExecutive ? SketchCommandDiagnostics.Begin(cmd, "Send", CommandStack.StackChangeType.Update) : null)
            {
                if (cmd.ThisCommandModifiesGeometry())
                    this.GeometryModifiedDuringEdit = true;

                // The camera and display state are captured before the push and the execute, so
                // the command carries the view state in which it ran. The `as` cast stores null
                // for a display state of any other type.
                cmd.CameraDuringCommandExecution = GlobalCallback.GetCopyOfActiveViewportCamera();
                cmd.DisplayStateDuringCommand = (GlobalCallback.GetDisplayStateOfActiveObject() as DisplayState);
                // The command is pushed before it executes, so it is on the stack even if Execute
                // throws.
                this.CommandStack.PushCommand(cmd);
                GeomOperationTypes retVal = cmd.Execute();

                // An All result returns without calling OnMeshModified. Any other result goes to
                // OnMeshModified, which ignores None.
                if (retVal == GeomOperationTypes.All)
                {
                    this.RebuildAndThrow();
                    if (send != null)
                        send.Complete(retVal);
                    return retVal;
                }

                OnMeshModified(retVal);
                if (send != null)
                    send.Complete(retVal);
                return retVal;
            }
        }

        /// <summary>
        /// The base versions of LoadInitialStateForRebuild and SaveInitialStateForRebuild report
        /// failure through the out parameter.
        /// </summary>
        public virtual void LoadInitialStateForRebuild(out bool successful)
        {
            successful = false;
        }

        public virtual void SaveInitialStateForRebuild(out bool successful)
        {
            successful = false;
        }

        public void Undo(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            this.UndoWithResult(change);
        }

        /// <summary>
        /// MoveOneBack returns null when there is nothing left to undo. The method then returns
        /// None without opening a diagnostics scope or raising any event.
        /// </summary>
        public GeomOperationTypes UndoWithResult(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            AbstractSubObjectCommand cmd = this.CommandStack.MoveOneBack(change);
            if (cmd != null)
            {
                using (var undo = SketchCommandDiagnostics.Begin(cmd, "HistoryUndo", change))
                {
                    var retVal = cmd.Undo(change);
                    // Unlike SendAndExecute, an All result here still flows on to OnMeshModified,
                    // so listeners receive All.
                    if (retVal == GeomOperationTypes.All)
                    {
                        this.RebuildAndThrow();
                    }
                    OnMeshModified(retVal);
                    if (undo != null)
                        undo.Complete(retVal);
                    return retVal;
                }
            }
            else
            {
                return GeomOperationTypes.None;
            }
        }

        /// <summary>
        /// Tests whether the result of an Execution for the command is valid for the type of file the executive represents. SubObjectPreview files may not allow 'invalid' states
        /// to accumulate in the model, e.g., invalid topology or invalid SubD data model states.
        /// </summary>
        public virtual bool IsValidExecuteResult(out AbstractTopologySelection selectionForProblem)
        {
            selectionForProblem = null;
            return true;
        }

        public void Redo(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveForward)
        {
            this.RedoWithResult(change);
        }

        public GeomOperationTypes RedoWithResult(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveForward)
        {
            AbstractSubObjectCommand cmd = this.CommandStack.MoveOneForward(change);
            if (cmd != null)
            {
                using (var redo = SketchCommandDiagnostics.Begin(cmd, "HistoryRedo", change))
                {
                    // Redo replays the command through Execute, the same call SendAndExecute uses,
                    // rather than through a separate redo method.
                    GeomOperationTypes retVal = cmd.Execute();

                    if (retVal == GeomOperationTypes.All)
                    {
                        this.RebuildAndThrow();
                    }
                    OnMeshModified(retVal);
                    if (redo != null)
                        redo.Complete(retVal);
                    return retVal;
                }
            }
            else
            {
                return GeomOperationTypes.None;
            }
        }

        /// <summary>
        /// The instance event's backing field is not serialized, so subscribers are not carried
        /// through serialization. The static event fires for a selection change on any executive.
        /// </summary>
        [field: NonSerialized()]
        public event System.Action SelectionChanged;
        public static event System.Action StaticSelectionChanged;

        public bool EventsSuspended
        {
            get
            {
                return m_eventsSuspended;
            }
            set
            {
                m_eventsSuspended = value;
            }
        }

        protected virtual void OnSelectionChanged()
        {
            // after executing a command, we need to re-focus the keyboard on the ribbon bar
            // for keyboard events to work.
            GlobalCore.UICallback.FocusKeyboardOnRibbonWindow();
            // EventsSuspended blocks only the two events. The keyboard focus call above and the
            // IconsNeedUpdate flag below run in every case.
            if (SelectionChanged != null && !EventsSuspended)
                SelectionChanged();
            if (StaticSelectionChanged != null && !EventsSuspended)
                StaticSelectionChanged();

            IconsNeedUpdate = true;
        }

        [field: NonSerialized()]
        public event System.Action<GeomOperationTypes> MeshModified;

        /// <summary>
        /// Listeners are not notified when the operation left the object unchanged; with no argument
        /// everything counts as changed.
        /// </summary>
        public void OnMeshModified(GeomOperationTypes operationTypes = GeomOperationTypes.All)
        {
            // The default argument All is what SendAndExecute skips but UndoWithResult and
            // RedoWithResult pass through.
            if (MeshModified != null && operationTypes != GeomOperationTypes.None)
                MeshModified(operationTypes);
        }


        public virtual IwSurface CreateReferenceSurfaceFromSelection(int numberRings)
        {
            // The base version reports "Not Implemented" and returns null whatever the ring count.
            IwAssert.Message("Not Implemented");
            return null;
        }

        /// <summary>
        /// The method branches on the runtime type of CurrentSelection: poly selections use
        /// SoftSel, mesh selections use MeshSoftSel, and any other type is left untouched. Example:
        /// a poly selection with the arguments true and 2.0 gets a new IwSoftSelect with
        /// ExpansionFactor 2.0. Vertex weights are computed, and a SelectionCmd carrying the same
        /// selection object is sent. Afterwards SoftSel or MeshSoftSel is non-null, which WriteToDB
        /// asserts against.
        /// </summary>
        public void SetSoftSelectionOnCurrentSelection(bool softSelectionEnabled,double softSelectionRings)
        {
            if(CurrentSelection != null)
            {
                AbstractPolySelection newPolySelection = CurrentSelection as AbstractPolySelection;
                if (newPolySelection != null)
                {
                    newPolySelection.SoftSelectionEnabled = softSelectionEnabled;
                    newPolySelection.SoftSelectionRings = softSelectionRings;
                    // A new IwSoftSelect is created whenever soft selection is enabled, or when
                    // none exists yet. When disabling, an existing one is kept and only its factor
                    // is updated.
                    if (softSelectionEnabled || SoftSel == null)
                        SoftSel = new IwSoftSelect();
                    SoftSel.ExpansionFactor = softSelectionRings;
                    if (softSelectionEnabled)
                        CurrentSelection.ComputeVertexWeights(SoftSel);
                    SelectionCmd selCmd = new SelectionCmd(this, CurrentSelection);
                    selCmd.Send();


                }
                else
                {
                    AbstractMeshSelection newMeshSelection = CurrentSelection as AbstractMeshSelection;
                    if (newMeshSelection != null)
                    {
                        newMeshSelection.SoftSelectionEnabled = softSelectionEnabled;
                        newMeshSelection.SoftSelectionRings = softSelectionRings;
                        // Unlike the poly branch, the mesh soft-select object is created once and
                        // reused whether soft selection is enabled or disabled.
                        if (MeshSoftSel == null)
                            MeshSoftSel = new IwMeshSoftSelect();
                        MeshSoftSel.ExpansionFactor = softSelectionRings;
                        if (softSelectionEnabled)
                            CurrentSelection.ComputeVertexWeights(MeshSoftSel);
                        SelectionCmd selCmd = new SelectionCmd(this, CurrentSelection);
                        selCmd.Send();
                    }

                }




            }

        }

        /// <summary>
        /// Only the selection's vertex weights are cleared. The soft-select objects and the
        /// selection's soft-selection flags stay as they are, and no command is sent.
        /// </summary>
        public void ClearSoftSelection()
        {
            if (CurrentSelection != null)
            {
                CurrentSelection.ClearVertexWeights();
            }
        }

        /// <summary>
        /// In the base class the selection is emptied in place, so its type is kept, no ids are
        /// recorded in IdsToUpdate and no event is raised.
        /// </summary>
        public virtual void ClearSelection()
        {
            if (CurrentSelection != null)
            {
                CurrentSelection.Clear();
            }
        }

#endregion
    }
}
