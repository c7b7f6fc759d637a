using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Base class for topology selection.
    /// Keeps track of the objects which are selected.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.abstracttopologyselection", 1)]
    public abstract class AbstractTopologySelection : IwAObject
    {
        #region Fields
        [field: NonSerialized]
        public AbstractExecutive AbsExecutive { get; set; }
        [PersistedField(4)]
        protected HashSet<int> m_selectedIDs = new HashSet<int>();
        #endregion

        #region Properties
        [field: PersistedField(1)]
        public string Name { get; set; }

        public virtual TopologyType SelectionType
        { get { return TopologyType.Unknown; } }

        /// <summary>
        /// Gets a value indicating whether this instance has back pointer constructor.
        /// </summary>
        /// <returns></returns>
        public override bool HasBackPointerConstructor()
        {
            return true;
        }

        [field: PersistedField(2)]
        public bool SoftSelectionEnabled { get; set; }
        [field: PersistedField(3)]
        public double SoftSelectionRings { get; set; }
        /// <summary>
        /// Whether the selection set's sub-objects are shown; the selection set manager sets it once
        /// it has shown or hidden them.
        /// </summary>
        [field: PersistedField(14)]
        public bool IsVisible { get; set; } = true;
        #endregion
        #region Properties (Serialized)
        /// <summary>
        /// Gets or Sets a flag indicating if the bounding box has been computed and saved off already
        /// </summary>
        [field: PersistedField(5)]
        public bool BoundingBoxIsComputed { get; set; }
        /// <summary>
        /// Gets the Bounding Box of the selection in World Coordinates
        /// </summary>
        [field: PersistedField(6)]
        protected IwExtent3d SelectionBoundingBox { get; set; }
        #endregion
        #region Properties (Transformed Saved)
        [field: PersistedField(10)]
        private bool GetSelectionCenterNeedsUpdate { get; set; } = true;
        #endregion
        #region Properties (Transient with Getters/Setters)
        public HashSet<int> Selection
        {
            get { return m_selectedIDs; }
            set { m_selectedIDs = value; }
        }

        protected int CurrentSelectionCount
        {
            get { return Selection.Count; }
        }

        /// <summary>
        /// Gets or Sets the first object selected in selection
        /// </summary>
        [field: PersistedField(7)]
        public int FirstObjectSelected { get; set; }
        [field: PersistedField(8)]
        public IwAxis2Placement FirstObjectTransform { get; set; }

        /// <summary>
        /// Gets or Sets the second object selected in selection
        /// </summary>
        [field: PersistedField(9)]
        public int SecondObjectSelected { get; set; }
        #endregion
        #region Properties (serialized and cached)
        [field: PersistedField(11)]
        private IwVector3d SelectionCenterSaved { get; set; }
        [field: PersistedField(12)]
        private int SelectionCenterDimensionSaved { get; set; }
        [field: PersistedField(13)]
        private IwVector3d SelectionCenterAxisSaved { get; set; }

        #endregion

        #region Methods
        public virtual bool IsSubObjectHidden(int id) { return false; }
        #endregion
        #region Methods (Event Handlers)
        private void SelectionChangedForSelectionCenter()
        {
            GetSelectionCenterNeedsUpdate = true;
        }
        #endregion
        #region Methods (Transformed Saved -- i.e. Efficiencies)
        public IwVector3d GetSelectionCenterEfficient(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionAxis)
        {
            // The cache is cleared only by the executive's SelectionChanged event, so edits made
            // straight to Selection, or a different nodeTransform, can still return a stale
            // center.
            if (GetSelectionCenterNeedsUpdate)
            {
                SelectionCenterSaved = GetSelectionCenter(nodeTransform, out dimension, out dimensionAxis);
                SelectionCenterDimensionSaved = dimension;
                SelectionCenterAxisSaved = dimensionAxis;
                GetSelectionCenterNeedsUpdate = false;
                return SelectionCenterSaved;
            }
            else
            {
                dimension = SelectionCenterDimensionSaved;
                dimensionAxis = SelectionCenterAxisSaved;
                return SelectionCenterSaved;
            }
        }
        #endregion
        
        #region Constructors
        public AbstractTopologySelection()
        {}
        
        /// <summary>
        /// Creates a selection bound to the given executive.
        /// </summary>
        /// <param name="pExecutive"></param>
        public AbstractTopologySelection(AbstractExecutive pExecutive)
        {
            // A null executive leaves soft selection settings at their defaults and is never
            // subscribed to.
            if(pExecutive != null)
            { 
                // Subscribes so the cached center is recomputed after selection changes.
                pExecutive.SelectionChanged += SelectionChangedForSelectionCenter;
                this.SoftSelectionEnabled = pExecutive.SoftSelectionEnabled;
                this.SoftSelectionRings = pExecutive.SoftSelectionRings;
            }
            AbsExecutive = pExecutive;
            FirstObjectSelected = -1;
        }

        protected AbstractTopologySelection(AbstractExecutive pExecutive, params int[] indices)
            : this(pExecutive)
        {
            // The first two indices fill the first and second object slots in the order given.
            if(indices.Length > 0)
            {
                FirstObjectSelected = indices[0];
            }
            if(indices.Length > 1)
            {
                SecondObjectSelected = indices[1];
            }

            foreach(int index in indices)
            {
                Selection.Add(index);
            }
            // Dereferences pExecutive directly, so this constructor needs a non-null executive,
            // unlike the single-argument one.
            this.SoftSelectionEnabled = pExecutive.SoftSelectionEnabled;
            this.SoftSelectionRings = pExecutive.SoftSelectionRings;
        }
        #endregion
        #region Destructors
        protected override void Dispose(bool disposing)
        {
            if(!IsDisposed)
            {
                if(disposing)
                {
                    this.Selection = null;
                }
                base.Dispose(disposing);
            }
        }
        #endregion

        /// <summary>
        /// This does not work if the selection is not an object in the tree.
        /// </summary>
        /// <param name="executive"></param>
        /// <param name="selectionType"></param>
        /// <returns></returns>
        public static AbstractTopologySelection CreateSelection(AbstractExecutive executive, TopologyType selectionType)
        {
            return executive.CreateSelection(selectionType);
        }

        public BitArray GetBitArray()
        {
            // Sized to the maximum id plus one so ids can be used directly as bit positions; an id
            // above the maximum would throw.
            BitArray Flags = new BitArray(GetMaxUniqueId() + 1);
            foreach (int index in Selection)
            {
                Flags[index] = true;
            }
            return Flags;
        }
        /// <summary>
        /// Based on the type of sub object selected, this creates the
        /// appropriate type of topology selection.
        /// </summary>
        /// <param name="executive"></param>
        /// <param name="subObjectSelected"></param>
        /// <returns></returns>
        public static AbstractTopologySelection CreateSelection(AbstractExecutive executive,IIdentifiable subObjectSelected)
        {
            if (executive is RefExecutive)
            {
                return ((RefExecutive)executive).CreateSelection(subObjectSelected);
            }
            else if (executive is SubDExecutive)
            {
                return AbstractPolySelection.CreateSelection((SubDExecutive)executive, subObjectSelected);
            }
            else if (executive is BrepExecutive)
            {
                return AbstractBrepSelection.CreateSelection((BrepExecutive)executive, subObjectSelected);
            }
            else if (executive is MeshExecutive)
            {
                return AbstractMeshSelection.CreateSelection((MeshExecutive)executive, subObjectSelected);
            }
            else if (executive is SketchExecutive)
            {
                return AbstractSketchSelection.CreateSelection((SketchExecutive)executive, subObjectSelected);
            }

            IwAssert.Fails();
            return null;
        }

        /// <summary>
        /// Make a selection out of every topology in the executive.
        /// </summary>
        /// <remarks>
        /// This method requires that the topology selection knows whether it is selecting faces,
        /// edges or vertices. As a result, do not call this method on a topology selection
        /// intended for use in a feature solid select method.
        /// </remarks>
        public void SelectAll ()
        {
            // Ids run from 1 to the maximum inclusive, since zero is never a valid unique id.
            for (int index = 1; index <= this.GetMaxUniqueId(); index ++)
            {
                this.Selection.Add(index);
            }
            // After a bulk select no pick order exists, so both ordered slots are reset.
            this.FirstObjectSelected = -1;
            this.SecondObjectSelected = -1;
            GlobalCore.UICallback.UpdateSubObjectSelectionWindowStatus();
        }

        /// <summary>
        /// Adds an array of unique ids to the current selection.
        /// </summary>
        /// <param name="selectedIds">The selected ids.</param>
        public void AddIDArray(IwTArray<int> selectedIds)
        {
            foreach (int index in selectedIds)
            {
                Add(index);
            }
        }
        public void AddIDArray(int[] selectedIds)
        {
            foreach (int index in selectedIds)
            {
                Add(index);
            }
        }
        /// <summary>
        /// Add infers the place and calls add with the correct id
        /// </summary>
        /// <param name="vert"></param>
        public void Add(IwSketchVertex vert)
        {
            this.Add(vert.UniqueId);
        }
        /// <summary>
        /// Add infers the place and calls add with the correct id
        /// </summary>
        /// <param name="edge"></param>
        public void Add(IwSketchEdge edge)
        {
            this.Add(edge.UniqueId);
        }

        public virtual void Add(int uniqueId, IwAxis2Placement? placement = null)
        {
            // Zero is rejected because ids begin at 1.
            if (uniqueId == 0)
            {
                throw new ArgumentOutOfRangeException("index", "Zero is not a valid unique Id");
            }
            Selection.Add(uniqueId);
            // First and second slots are set only when the count reaches 1 or 2, so re-adding an
            // id that is already selected does not move them.
            if (CurrentSelectionCount == 1)
            {
                this.FirstObjectSelected = uniqueId;
                if (placement != null)
                {
                    this.FirstObjectTransform = placement.Value;
                }
            }
            else if (CurrentSelectionCount == 2)
            {
                this.SecondObjectSelected = uniqueId;
            }
        }

        /// <summary>
        /// Make a copy of this topology selection
        /// </summary>
        /// <returns></returns>
        public virtual AbstractTopologySelection Copy()
        {
            IwAssert.Fails(); //each subclass should override this for its own copy method
            return null;
        }


        /// <summary>
        /// Get the total number of items that are selected.
        /// </summary>
        /// <returns></returns>
        public int GetSelectionCount()
        {
            return Selection.Count;
        }

        /// <summary>
        /// Adds infers the place, and calls Add with the correct id
        /// </summary>
        /// <param name="objectToAdd"></param>
        protected void Add(IIdentifiable objectToAdd)
        {
            Add(objectToAdd.UniqueId);
        }

        /// <summary>
        /// Determines whether the specified value is selected.
        /// </summary>
        /// <param name="uniqueId">unique id.</param>
        /// <returns>
        /// 	<c>true</c> if selected; otherwise, <c>false</c>.
        /// </returns>
        public bool IsSelected(int uniqueId)
        {
            return Selection.Contains(uniqueId);
        }

        /// <summary>
        /// Removes an id.
        /// </summary>
        /// <param name="id">The id.</param>
        public virtual void Remove(int id)
        {
            Selection.Remove(id);
            if (id == this.FirstObjectSelected)
            {
                this.FirstObjectSelected = -1;
                // Removing the first also clears the second, so the second slot is never set while
                // the first is empty.
                this.SecondObjectSelected = -1; // if we're removing the first object you cannot have a second object selected
            }
            else if (id == this.SecondObjectSelected)
            {
                this.SecondObjectSelected = -1;
            }
        }

        /// <summary>
        /// Toggles the index.
        /// </summary>
        /// <param name="index">The index.</param>
        public virtual void ToggleIndex(int index)
        {
            if (IsSelected(index))
            {
                Remove(index);
            }
            else
            {
                this.Add(index);
            }
        }

        public virtual void Invert()
        {
            // Toggles each id from 1 to the maximum, so ids above the maximum stay selected.
            for (int index = 1; index <= this.GetMaxUniqueId(); ++ index)
            {
                this.ToggleIndex(index);
            }
            // Toggle calls Add and Remove, which fill the ordered slots, so they are reset after
            // the loop.
            this.FirstObjectSelected = -1;
            this.SecondObjectSelected = -1;
            GlobalCore.UICallback.UpdateSubObjectSelectionWindowStatus();
        }
        /// <summary>
        /// Clears the current selection.
        /// </summary>
        public virtual void Clear()
        {
            Selection.Clear();
            this.FirstObjectSelected = -1;
            this.SecondObjectSelected = -1;
        }

        /// <summary>
        /// Converts the hashSet of IDs into an IwTArray
        /// </summary>
        /// <returns>IwTArray of integer IDs</returns>
        public IwTArray<int> GetSelectedIds()
        {
            IwTArray<int> returnArray = new IwTArray<int>();
            foreach(var item in Selection)
            {
                returnArray.Add(item);
            }
            return returnArray;
        }

        /// <summary>
        /// Converts the Internal Selection hashSet to a new hashSet of Integers
        /// </summary>
        /// <returns>A new HashSet of Integers</returns>
        public HashSet<int> GetSelectedIdsHash()
        {
            return new HashSet<int>(Selection);
        }

        /// <summary>
        /// Gets an ienumerable type weighting -- this method needs to be overridden by derived classes if
        /// soft selection is to be used on that class of geometry.
        /// </summary>
        /// <returns>Individual vertices and weights</returns>
        public virtual IwTArray<WeightedPolyVertex> GetWeightedPolyVertices()
        {
            IwAssert.Fails();
            return null;
        }

        /// <summary>
        /// Computes the vertex weights.
        /// </summary>
        /// <param name="weightingFunctor">The weighting functor.</param>
        public virtual void ComputeVertexWeights(IVertexWeightingFunctor weightingFunctor)
        {
            IwAssert.Fails();
        }
        
        public virtual void ComputeVertexWeights(IMeshVertexWeightingFunctor meshWeightFunctor)
        {
            IwAssert.Fails();
        }

        /// <summary>
        /// Clears the soft vertex selection, which is used for feature dependence.
        /// </summary>
        public virtual void ClearVertexWeights()
        {}

        /// <summary>
        /// Gets the edges associated with the poly vertices, returned by the GetPolyVertices call.
        /// </summary>
        /// <returns></returns>
        public virtual IwTArray<IwPolyEdge> GetPolyEdges()
        {
            return null;
        }

        /// <summary>
        /// Gets the vertices associated with this selection, used as a return signature to the select method of poly features.
        /// </summary>
        /// <returns></returns>
        public virtual IwTArray<IwPolyVertex> GetPolyVertices()
        {
            return null;
        }

        /// <summary>
        /// Gets the number of vertices in the selection.
        /// </summary>
        /// <returns></returns>
        public virtual int GetNumberOfVertices()
        {
            // Subclasses that keep the null default make this throw.
            return this.GetPolyVertices().Size;
        }


        /// <summary>
        /// Gets an array of all of the selected objects.
        /// </summary>
        public virtual IwTArray<IIdentifiable> GetSelectedObjects()
        {
            var returnArray = new IwTArray<IIdentifiable>();
            foreach (var index in Selection)
            {
                var obj = GetObjectFromID(index);
                if(obj != null)
                {
                    returnArray.Add(obj);
                }
            }

            return returnArray;
        }

        /// <summary>
        /// Gets all of the selected objects of type T
        /// </summary>
        protected IwTArray<T> GetSelected<T>() where T: IIdentifiable
        {
            var returnArray = new IwTArray<T>();
            var selected = GetSelectedObjects();
            int Size = selected.Size;
            IIdentifiable[] DataArray = selected.DataArray;
            for (int Counter = 0; Counter < Size; Counter ++)
            {
                // The type test reads through the indexer and the cast through the backing array,
                // both at the same position.
                if (selected[Counter] is T)
                    returnArray.Add((T)DataArray[Counter]);
            }
            return returnArray;
        }
        protected abstract IIdentifiable GetObjectFromID(int id);
        public abstract int GetMaxUniqueId();

        /// <summary>
        /// Gets the local point average.
        /// </summary>
        /// <returns></returns>
        public abstract IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionAxis);
        public abstract IwExtent3d GetSelectionLocalBoundingBox();
        public abstract IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector);

        /// <summary>
        /// Implements grow selection for this type of topology selection.
        /// </summary>
        /// <param name="numberRings">The number rings.</param>
        /// <param name="maximumAngle">The maximum angle (in radians)</param>
        public abstract IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle);
        /// <summary>
        /// Implements the shrink selection, select all the subobjects, remove the selected ones, return
        /// the remaining ones as an ienumerable of idenifiable.
        /// </summary>
        public abstract IwTArray<IIdentifiable> GetTopologyForSelectionShrink();
        public override string ToString()
        {
            return "Topology Selection " + " Count = " + GetSelectionCount().ToString() + " " + SelectionType.ToString() + " " + GetType().ToString();
        }
    }

    [Serializable]
    [PersistedContract("psiw.subcommands.abstractbrepselection", 1)]
    public abstract class AbstractBrepSelection : AbstractTopologySelection
    {
        #region Properties (Transient Cast of Base)
        ///<summary>
        ///Gets the Executive for this TopologySelection instance.
        ///</summary>
        public BrepExecutive BrepExecutive
        {
            // A reference executive is unwrapped to the one it refers to; the result is null when
            // neither is a Brep executive.
            get { return ((AbsExecutive as RefExecutive)?.ReferencedExecutive ?? AbsExecutive) as BrepExecutive; }
        }

        public IwBrep Brep
        { get { return BrepExecutive.Brep; } }
        #endregion
        #region Static Methods
        public static AbstractBrepSelection CreateSelection(BrepExecutive executive, IwTArray<IIdentifiable> subObjectsSelected)
        {
            // Empty input is rejected because the selection type comes from the first element.
            if (subObjectsSelected.Size == 0)
            {
                IwAssert.Fails();
                return null;
            }

            AbstractBrepSelection returnSelection = null;

            var firstElement = subObjectsSelected.FirstElement;
            var vertex = firstElement as IwVertex;
            var edge = firstElement as IwEdge;
            var face = firstElement as IwFace;
            // Only the first element sets the type; later elements are added by id whatever their
            // kind.
            if (vertex != null)
            {
                returnSelection = new VertexSelection(executive);
            }
            else if (edge != null)
            {
                returnSelection = new EdgeSelection(executive);
            }
            else if (face != null)
            {
                returnSelection = new FaceSelection(executive);
            }
            else
            {
                IwAssert.Fails();
                return null;
            }
            foreach (var selectedObject in subObjectsSelected)
            {
                returnSelection.Add(selectedObject.UniqueId);
            }
            return returnSelection;
        }

        /// <summary>
        /// Creates the selection.
        /// 
        /// Based on the type of sub object selected, this creates the
        /// appropriate type of topology selection.
        /// </summary>
        /// <param name="executive">Executive.</param>
        /// <param name="subObjectSelected">Sub object selected.</param>
        public static AbstractBrepSelection CreateSelection(BrepExecutive executive, IIdentifiable subObjectSelected)
        {
            var vertex = subObjectSelected as IwVertex;
            if (vertex != null)
            {
                VertexSelection returnValue = new VertexSelection(executive);
                returnValue.Add(vertex.UniqueId);
                return returnValue;
            }
            var edge = subObjectSelected as IwEdge;
            if (edge != null)
            {
                EdgeSelection returnValue = new EdgeSelection(executive);
                returnValue.Add(edge.UniqueId);
                return returnValue;
            }
            var face = subObjectSelected as IwFace;
            if (face != null)
            {
                FaceSelection returnValue = new FaceSelection(executive);
                returnValue.Add(face.UniqueId);
                return returnValue;
            }
            return null;
        }

        public static AbstractBrepSelection CreateSelection(BrepExecutive executive, TopologyType selectionType)
        {
            switch (selectionType)
            {
                case TopologyType.Edge:
                    return new EdgeSelection(executive);
                case TopologyType.Face:
                    return new FaceSelection(executive);
                case TopologyType.Vertex:
                    return new VertexSelection(executive);
                // Unlisted types fall back to a face selection.
                default:
                    return new FaceSelection(executive);
            }

        }
        #endregion
        #region Constructors
        protected AbstractBrepSelection(AbstractExecutive pExecutive) : base(pExecutive)
        { }

        protected AbstractBrepSelection(AbstractExecutive pExecutive, params int[] indices)
            : base(pExecutive, indices)
        { }

        /// <summary>
        /// Make a copy of this topology selection
        /// </summary>
        /// <returns></returns>
        public override AbstractTopologySelection Copy()
        {

            AbstractBrepSelection returnValue = AbsExecutive.CreateSelection(SelectionType) as AbstractBrepSelection;
            returnValue.SoftSelectionEnabled = this.SoftSelectionEnabled;
            returnValue.SoftSelectionRings = this.SoftSelectionRings;
            // The id set is copied, so later edits to either selection do not affect the other;
            // the ordered first and second slots are not copied.
            returnValue.Selection = new HashSet<int>(this.Selection);

            return returnValue;
        }
        #endregion
        #region Methods (Selection)
        public abstract IwTArray<IwEdge> GetEdgesSurroundingSelection();
        public abstract IwTArray<IwVertex> GetVerticesOfSelection();
        public abstract IwTArray<IwEdge> GetEdgesOfSelection(); 
        #endregion
    }

    [Serializable]
    [PersistedContract("psiw.subcommands.abstractmeshselection", 1)]
    public abstract class AbstractMeshSelection : AbstractTopologySelection
    {
        #region Constructors
        protected AbstractMeshSelection(MeshExecutive pExecutive) : base(pExecutive)
        { }
        #endregion
        #region Properties (Transient Cast of Base)
        ///<summary>
        ///Gets the Executive for this TopologySelection instance.
        ///</summary>
        public MeshExecutive MeshExecutive
        {
            get { return AbsExecutive as MeshExecutive; }
            private set { AbsExecutive = value; }
        }

        public IwMesh Mesh
        { get { return MeshExecutive.Mesh; } }
        #endregion
        #region Methods (Copy)
        public override AbstractTopologySelection Copy()
        {
            AbstractMeshSelection returnValue = CreateSelection(this.MeshExecutive, this.SelectionType);
            returnValue.Selection = new HashSet<int>(this.Selection);
            returnValue.SoftSelectionEnabled = SoftSelectionEnabled;
            returnValue.SoftSelectionRings = SoftSelectionRings;
            return returnValue;
        }
        #endregion
        #region Static Methods
        public static AbstractMeshSelection CreateSelection(MeshExecutive executive, IIdentifiable subObjectSelected)
        {
            var meshVertex = subObjectSelected as IwMeshVertex;
            var returnValue = default(AbstractMeshSelection);
            if (meshVertex != null)
            {
                returnValue = new MeshVertexSelection(executive);
            }
            if(subObjectSelected is IwMeshFace)
            {
                returnValue = new MeshFaceSelection(executive);
            }
            if(subObjectSelected is MeshFaceGroup)
            {
                returnValue = new MeshFaceGroupSelection(executive);
            }
            // When no case matches, execution goes on to dereference a null result once the assert
            // returns.
            if(returnValue == null)
            {
                IwAssert.Fails();
            }
            // Adds directly to the set, so the first object slot stays at -1 here.
            returnValue.Selection.Add(subObjectSelected.UniqueId);
            return returnValue;
        }

        /// <summary>
        /// Creates the a member of MeshSelection corresponding to 'selectionType'
        /// </summary>
        /// <param name="executive">The associated MeshExecutive for this selection</param>
        /// <param name="selectionType">The type of selection</param>
        /// <returns></returns>
        /// <seealso cref="TopologyType"/>
        public static AbstractMeshSelection CreateSelection(MeshExecutive executive, TopologyType selectionType)
        {
            switch (selectionType)
            {
                case TopologyType.Vertex:
                    return new MeshVertexSelection(executive);
                case TopologyType.MeshFaceGroup:
                    return new MeshFaceGroupSelection(executive);
                // Any type other than vertex or face group gives a face selection.
                default:
                    return new MeshFaceSelection(executive);
            }

        }
        #endregion
        #region Methods (Transformed -- i.e. w/o topology)
        /// <summary>
        /// Gets the weighted mesh vertices.
        /// </summary>
        /// <returns></returns>
        public IwTArray<WeightedMeshVertex> GetWeightedMeshVertices()
        {
            IwTArray<WeightedMeshVertex> returnValue = new IwTArray<WeightedMeshVertex>();
            foreach (IwMeshVertex vertex in GetMeshVertices())
            {
                // Mesh selections do not soft-weight, so every vertex gets full weight 1.0.
                returnValue.Add(new WeightedMeshVertex(vertex, 1.0));
            }
            return returnValue;
        }
        #endregion
        #region Methods (Selection Info)
        protected abstract IwTArray<IwMeshVertex> GetMeshVertices();
        public abstract IwTArray<int> GetVertexIDs();

        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            // Defaults to a full 3D result; the cases below lower it to 0, 1 or 2 when the points
            // allow.
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            // An empty selection returns the origin with dimension 3.
            if (Selection.Count == 0)
            {
                return IwVector3d.Zero;
            }

            IwVector3d returnValue = IwVector3d.Zero;
            IwTArray<int> selectedVertexIds = GetVertexIDs();
            for (int r = 0; r < selectedVertexIds.Size; r++)
            {
                // Unique ids start at 1 while the vertex point array is zero-based, so each id is
                // shifted down by one before indexing; id 5 reads element 4.
                selectedVertexIds[r] = selectedVertexIds[r] - 1;
            }
            int numberVertices = 0;

            IwVector3d[] vertexArray = Mesh.VertexPoints.DataArray;
            IwTArray<IwVector3d> transformedVertices = new IwTArray<IwVector3d>();
            foreach (int index in selectedVertexIds)
            {
                IwVector3d vertPoint = nodeTransform.TransformPoint(vertexArray[index]);
                transformedVertices.Add(vertPoint);
                returnValue += vertPoint;
                ++numberVertices;
            }

            IwVector3d[] faceArray = transformedVertices.DataArray;

            // A single vertex is a point, so dimension 0 and a zero axis.
            if (selectedVertexIds.Size == 1)
            {
                //fall back to getting the average point
                dimension = 0;
                dimensionVector = new IwVector3d(0, 0, 0);
                return returnValue / numberVertices;
            }

            // Two vertices define a line; the axis is the unit direction from the first to the
            // second.
            if (selectedVertexIds.Size == 2)
            {
                //vertex is selecting a single edge
                dimension = 1;
                dimensionVector = faceArray[1] - faceArray[0];
                // The tolerance is squared because it is compared against a squared length; a
                // zero-length edge is left as is rather than unitized.
                if (dimensionVector.LengthSquared() > 1E-12 * 1E-12)
                {
                    dimensionVector.Unitize();
                }
                return returnValue / numberVertices;
            }


            //compute the face normal
            IwVector3d faceNormal = new IwVector3d(0, 0, 0);
            // Sums the cross products of consecutive edge pairs around the loop, including the
            // wrap-around pairs, so the normal does not depend on which corner is first.
            for (int i = 2; i < selectedVertexIds.Size; ++i)
            {
                IwVector3d v01 = faceArray[i - 1] - faceArray[i - 2];
                IwVector3d v12 = faceArray[i] - faceArray[i - 1];
                IwVector3d cross = v01 * v12;
                faceNormal += cross;
                if (i == selectedVertexIds.Size - 1)
                {
                    v01 = faceArray[i] - faceArray[i - 1];
                    v12 = faceArray[0] - faceArray[i];
                    cross = v01 * v12;
                    faceNormal += cross;
                }
            }
            // Adds the last corner pair, from the closing edge back to the first edge, completing
            // the wrap-around.
            IwVector3d cross1 = faceArray[0] - faceArray[selectedVertexIds.Size - 1];
            IwVector3d temp1 = faceArray[1] - faceArray[0];
            IwVector3d cross2 = cross1 * temp1;
            faceNormal += cross2;
            // A near-zero sum means the points are collinear or cancel out, so no plane is fitted
            // and the dimension stays at 3.
            if (faceNormal.LengthSquared() > 1E-12 * 1E-12)
            {
                faceNormal.Unitize(); // because we have three (or more) vertices we can fit a plane...

                // Only treat the selection as planar if every point lies within tolerance of the plane.
                IwVector3d firstVector = faceArray[0];
                // The tolerance scales with the size of the first point's coordinates, so large
                // models get a proportionally looser test; at 1000 it is about 0.001.
                double residueTolerance = 1E-06 * (1 + firstVector.MaxDimension);

                double distance = 0.0;
                for (int r = 1; r < selectedVertexIds.Size; ++r)
                {
                    IwGeometryUtilities.PlanePointDistance(firstVector, faceNormal, faceArray[r], out distance);
                    if (distance > residueTolerance)
                    {
                        // An off-plane point leaves dimension at 3 and the axis at (1,1,1) but
                        // still returns the average.
                        return returnValue / numberVertices;
                    }
                }
                dimension = 2;
                dimensionVector = faceNormal;
            }
            return returnValue / numberVertices;
        }
        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            // An empty selection returns an empty box without setting the cache.
            if (Selection.Count == 0)
            {
                return IwExtent3d.Empty;
            }
            // The cached box is returned without checking whether the selection changed; Selection
            // changes do not reset BoundingBoxIsComputed.
            if (BoundingBoxIsComputed)
            {
                return SelectionBoundingBox;
            }
            IwExtent3d returnValue = IwExtent3d.Empty;
            foreach (IwMeshVertex vertex in GetMeshVertices())
            {
                returnValue.AddPoint3d(vertex.Point);
            }
            BoundingBoxIsComputed = true;
            SelectionBoundingBox = returnValue;
            return returnValue;
        }
        #endregion
    }
}
