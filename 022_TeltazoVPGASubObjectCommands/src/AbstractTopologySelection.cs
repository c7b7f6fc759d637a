using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using GlobalFramework;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// A class that represents the common attributes of a selection set for poly objects or breps.
    /// </summary>
    [Serializable]
    public abstract class AbstractTopologySelection : Node
    {
        /// <summary>
        /// Common selection state: a set of selected unique ids, plus the first and second ids
        /// picked for operations that need an ordered pair.
        /// </summary>
        public AbstractExecutive AbsExecutive { get; set; }
        public TopologyType SelectionType { get; protected set; }
        public bool SoftSelectionEnabled { get; set; }
        public float SoftSelectionRings { get; set; }

        protected HashSet<int> m_selectedIDs = new HashSet<int>();
        public HashSet<int> Selection 
        { 
            get => m_selectedIDs;
            set => m_selectedIDs = value;
        }
        protected int CurrentSelectionCount => Selection.Count;
        
        protected IwTArray<int> m_secondarySelectedIDs;
        public IwTArray<int> SecondarySelection 
        { 
            get => m_secondarySelectedIDs;
            set => m_secondarySelectedIDs = value;
        }
        protected int SecondarySelectionCount => SecondarySelection.Size;
        public int FirstObjectSelected { get; set; }
        public IwAxis2Placement FirstObjectTransform { get; set; }
        public int SecondObjectSelected { get; set; }

        /// <summary>
        /// Construct a topology selection.
        /// </summary>
        /// <param name="pExecutive">The executive to construct this selection on.</param>
        /// <param name="selectionType">The selection type.</param>
        /// <param name="maxUniqueId">Optional maximum unique id to speed up querying for the max unique id in the object.</param>
        protected AbstractTopologySelection(AbstractExecutive pExecutive, TopologyType selectionType, int maxUniqueId = 0) : base(null)
        {
            // The handler marks the cached selection center stale whenever the executive reports a
            // change.
            pExecutive.SelectionChanged += SelectionChangedForSelectionCenter;
            this.AbsExecutive = pExecutive;
            this.SelectionType = selectionType;

            // The result is discarded here; the call is made only for its side effect, which
            // depends on the subclass.
            if (maxUniqueId == 0)
            {
                this.GetMaxUniqueId();
            }

            this.FirstObjectSelected = -1;
            this.SoftSelectionEnabled = pExecutive.SoftSelectionEnabled;
            this.SoftSelectionRings = pExecutive.SoftSelectionRings;
        }

        /// <summary>
        /// The first two indices become the first and second picks, in argument order.
        /// </summary>
        protected AbstractTopologySelection(AbstractExecutive pExecutive, TopologyType selectionType, params int[] indices)
            :this(pExecutive, selectionType, 0)
        {
            if (indices.Length > 0)
            {
                this.FirstObjectSelected = indices[0];
            }

            if (indices.Length > 1)
            {
                this.SecondObjectSelected = indices[1];
            }

            // Index 0 is not rejected here, unlike Add(int).
            foreach (int i in indices)
            {
                this.Selection.Add(i);
            }

            this.SoftSelectionEnabled = pExecutive.SoftSelectionEnabled;
            this.SoftSelectionRings = pExecutive.SoftSelectionRings;
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.Name = null;
                    this.m_selectedIDs = null;
                }

                // Must explicitly call IwObject.Dispose(disposing) before returning.
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Cache for GetSelectionCenterEfficient; it starts stale so the first call always
        /// computes.
        /// </summary>
        private bool GetSelectionCenterNeedsUpdate { get; set; } = true;
        private IwVector3d SelectionCenterSaved { get; set; }
        private int SelectionCenterDimensionSaved { get; set; }
        private IwVector3d SelectionCenterAxisSaved { get; set; }

        /// <summary>
        /// Dispatches on the runtime executive type. An unknown type fails the assert and returns
        /// null.
        /// </summary>
        public static AbstractTopologySelection CreateSelection(AbstractExecutive executive, TopologyType selectionType)
        {
            if (executive is SubDExecutive)
            {
                return AbstractPolySelection.CreateSelection(executive as SubDExecutive, selectionType, 0);
            }
            else if (executive is BrepExecutive)
            {
                return AbstractBrepSelection.CreateSelection(executive as BrepExecutive, selectionType);
            }
            else if (executive is SketchExecutive)
            {
                return AbstractSketchSelection.CreateSelection(executive as SketchExecutive, selectionType);
            }
            else if (executive is MeshExecutive)
            {
                return AbstractMeshSelection.CreateSelection(executive as MeshExecutive, selectionType);
            }

            IwAssert.Fails();
            return null;
        }

        public virtual bool IsSubObjectHidden(int id)
        {
            return false;
        }

        /// <summary>
        /// Called when the executive has finished changing the selection.
        /// </summary>
        private void SelectionChangedForSelectionCenter()
        {
            this.GetSelectionCenterNeedsUpdate = true;
        }
        
        /// <summary>
        /// An efficient version of GetSelectionCenter that does not recompute 
        /// anything unless the object changes.
        /// </summary>
        /// <param name="nodeTransform"></param>
        /// <param name="dimension"></param>
        /// <param name="dimensionAxis"></param>
        /// <returns></returns>
        public IwVector3d GetSelectionCenterEfficient(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionAxis)
        {
            if (this.GetSelectionCenterNeedsUpdate)
            {
                // The cache ignores nodeTransform; a later call with a different transform returns
                // the stale result until SelectionChanged fires.
                this.SelectionCenterSaved = GetSelectionCenter(nodeTransform, out dimension, out dimensionAxis);
                this.SelectionCenterDimensionSaved = dimension;
                this.SelectionCenterAxisSaved = dimensionAxis;
                this.GetSelectionCenterNeedsUpdate = false;

                return this.SelectionCenterSaved;
            }

            dimension = this.SelectionCenterDimensionSaved;
            dimensionAxis = this.SelectionCenterAxisSaved;
            return this.SelectionCenterSaved;
        }
        /// <summary>
        /// Create a new selection of the same type as this, shallow copy any members that can be.
        /// </summary>
        public AbstractTopologySelection Copy()
        {
            AbstractPolySelection polySelection = this as AbstractPolySelection;
            if (polySelection != null)
            {
                return polySelection.Copy();
            }

            AbstractBrepSelection brepSelection = this as AbstractBrepSelection;
            if (brepSelection != null)
            {
                return brepSelection.Copy();
            }

            AbstractSketchSelection sketchSelection = this as AbstractSketchSelection;
            if (sketchSelection != null)
            {
                return sketchSelection.Copy();
            }

            AbstractMeshSelection meshSelection = this as AbstractMeshSelection;
            if (meshSelection != null)
            {
                return meshSelection.Copy();
            }

            IwAssert.Fails();
            return null;
        }

        /// <summary>
        /// Return a bit array (dense) that represents this selection.
        /// </summary>
        public BitArray GetBitArray()
        {
            // The array has size max id + 1 so that ids index it directly; slot 0 is always false.
            BitArray bits = new BitArray(this.GetMaxUniqueId() + 1);

            foreach (int id in this.Selection)
            {
                bits[id] = true;
            }

            return bits;
        }

        /// <summary>
        /// Unlike the other overload, this has no sketch branch, so a sketch executive fails the
        /// assert.
        /// </summary>
        public static AbstractTopologySelection CreateSelection(AbstractExecutive executive, IIdentifiable subObjectSelected)
        {
            if (executive is SubDExecutive)
            {
                return AbstractPolySelection.CreateSelection(executive as SubDExecutive, subObjectSelected);
            }
            else if (executive is BrepExecutive)
            {
                return AbstractBrepSelection.CreateSelection(executive as BrepExecutive, subObjectSelected);
            }
            else if (executive is MeshExecutive)
            {
                return AbstractMeshSelection.CreateSelection(executive as MeshExecutive, subObjectSelected);
            }

            IwAssert.Fails();
            return null;
        }

        /// <summary>
        /// Ids run from 1 to GetMaxUniqueId. Only the first and second picks are reset; other
        /// selected ids stay selected.
        /// </summary>
        public void SelectAll()
        {
            // Unique ids are sequential for all object types.
            for (int i = 1; i <= this.GetMaxUniqueId(); i++)
            {
                this.Selection.Add(i);
            }
            this.FirstObjectSelected = -1;
            this.SecondObjectSelected = -1;
            UICallback.UpdateSubObjectSelectionWindowStatus();
        }

        protected void Add(IIdentifiable objectToAdd)
        {
            this.Add(objectToAdd.UniqueId);
        }

        public void AddIDArray(int[] selectedIds)
        {
            foreach (int id in selectedIds)
            {
                this.Add(id);
            }
        }

        public bool IsSelected(int uniqueId)
        {
            return this.Selection.Contains(uniqueId);
        }

        public virtual void Remove(int id)
        {
            this.Selection.Remove(id);

            if (id == this.FirstObjectSelected)
            {
                this.FirstObjectSelected = -1;
                this.SecondObjectSelected = -1;
            }
            else if (id == this.SecondObjectSelected)
            {
                this.SecondObjectSelected = -1;
            }
        }

        /// <summary>
        /// The first id added becomes the first pick and the second becomes the second pick. A
        /// duplicate id does not change the count, so the picks are unchanged.
        /// </summary>
        public virtual void Add(int uniqueId, IwAxis2Placement? placement = null)
        {
            // 0 is not a valid index, since the first index is 1
            if (uniqueId == 0)
            {
                throw new ArgumentOutOfRangeException("index", "Zero is not a valid unique Id");
            }

            this.m_selectedIDs.Add(uniqueId);

            // The placement is stored only when this id becomes the first pick.
            if (this.CurrentSelectionCount == 1)
            {
                this.FirstObjectSelected = uniqueId;
                if (placement != null)
                {
                    this.FirstObjectTransform = placement.Value;
                }
            }
            else if (this.CurrentSelectionCount == 2)
            {
                this.SecondObjectSelected = uniqueId;
            }
        }

        public virtual void Invert()
        {
            // GetMaxUniqueId is evaluated on every iteration. Id 0 is never toggled.
            for (int i = 1; i <= this.GetMaxUniqueId(); i++)
            {
                this.ToggleIndex(i);
            }

            this.FirstObjectSelected = -1;
            this.SecondObjectSelected = -1;
            UICallback.UpdateSubObjectSelectionWindowStatus();
        }

        public virtual void Clear()
        {
            this.Selection.Clear();
            this.FirstObjectSelected = -1;
            this.SecondObjectSelected = -1;
        }

        public int GetSelectionCount()
        {
            return this.m_selectedIDs.Count;
        }

        /// <summary>
        /// Returns the indices of the selected faces.
        /// </summary>
        public IwTArray<int> GetSelectedIds()
        {
            IwTArray<int> ids = new IwTArray<int>();

            foreach (var i in this.Selection)
            {
                ids.Add(i);
            }

            return ids;
        }

        /// <summary>
        /// Returns the indices of the selected faces.
        /// </summary>
        public HashSet<int> GetSelectedIdsHash()
        {
            return new HashSet<int>(Selection);
        }

        /// <summary>
        /// Returns the selected faces.
        /// </summary>
        public virtual IwTArray<IIdentifiable> GetSelectedObjects()
        {
            IwTArray<IIdentifiable> objs = new IwTArray<IIdentifiable>();

            foreach (var i in this.Selection)
            {
                var obj = GetObjectFromID(i);
                if (obj != null)
                {
                    objs.Add(obj);
                }
            }

            return objs;
        }

        /// <summary>
        /// Each element is cast to T without a check, so a mismatched T throws
        /// InvalidCastException.
        /// </summary>
        protected IwTArray<T> GetSelected<T>() where T : IIdentifiable
        {
            IwTArray<T> objs = new IwTArray<T>();
            IwTArray<IIdentifiable> selectedObjects = this.GetSelectedObjects();

            int selectedFacesCount = selectedObjects.Size;
            IIdentifiable[] selectedFacesArray = selectedObjects.DataArray;

            objs.SetSize(selectedFacesCount);
            T[] facesArray = objs.DataArray;

            for (int i = 0; i < selectedFacesCount; i++)
            {
                facesArray[i] = (T)selectedFacesArray[i];
            }

            return objs;
        }

        protected abstract IIdentifiable GetObjectFromID(int id);

        /// <summary>
        /// Returns the center of the bounding box of all selected faces. Sets out dimension to 
        /// 2 if a single face is selected, 1. if an edge is selected and 0 otherwise.
        /// </summary>
        /// <param name="nodeTransform">transform of the node.</param>
        /// <param name="dimensionAxis"></param>
        public abstract IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionAxis);

        /// <summary>
        /// Create a selection as the result of a growth operation.
        /// </summary>
        /// <param name="numberRings">the number of rings to grow by</param>
        /// <param name="maximumAngle">the threshold angle between normals at segments that still allows a growth operation</param>
        public abstract IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle);

        /// <summary>
        /// Returns a set of all current selected topologies, for shrinking selections.
        /// </summary>
        /// <returns></returns>
        public abstract IwTArray<IIdentifiable> GetTopologyForSelectionShrink();

        /// <summary>
        /// Returns the bounding box of all selected faces in local space.
        /// </summary>
        public abstract IwExtent3d GetSelectionLocalBoundingBox();

        /// <summary>
        /// Returns the transform of the last selected item. If nothing is selected does not return a value.
        /// </summary>
        /// <param name="nodeTransform">transform of the node.</param>
        /// <param name="dimension"></param>
        /// <param name="dimensionVector"></param>
        public abstract IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector);

        /// <summary>
        /// Convert the selection to weighted vertices for sketches.
        /// </summary>
        /// <returns>A list of weighted vertices.</returns>
        public virtual IwTArray<WeightedSketchVertex> GetWeightedSketchVertices()
        {
            IwAssert.Fails(); // Intent is for derived classes to override.
            return null;
        }

        /// <summary>
        /// Convert the selection to weighted vertices for polysketches.
        /// </summary>
        /// <returns>A list of weighted vertices.</returns>
        public virtual IwTArray<WeightedPolyVertex> GetWeightedPolyVertices()
        {
            IwAssert.Fails(); // Intent is for derived classes to override.
            return null;
        }

        /// <summary>
        /// Compute soft selection weights based on this selection.
        /// </summary>
        public virtual void ComputeVertexWeights(IVertexWeightingFunctor weightingFunctor)
        {
            IwAssert.Fails(); // Intent is for derived classes to override.
        }

        /// <summary>
        /// Compute soft selection weights based on this selection.
        /// </summary>
        public virtual void ComputeVertexWeights(IMeshVertexWeightingFunctor meshWeightFunctor)
        {
            IwAssert.Fails(); // Intent is for derived classes to override.
        }

        /// <summary>
        /// Clears existing soft vertex weights for this selection.
        /// </summary>
        public virtual void ClearVertexWeights()
        {

        }

        /// <summary>
        /// Gets a list of polyedges for this selection
        /// </summary>
        /// <returns>A list of polyedges</returns>
        public virtual IwTArray<IwPolyEdge> GetPolyEdges()
        {
            return null;
        }

        /// <summary>
        /// Gets the list of vertices for this selection.
        /// </summary>
        /// <returns>A list of polyvertices</returns>
        public virtual IwTArray<IwPolyVertex> GetPolyVertices()
        {
            return null;
        }

        /// <summary>
        /// Gets the number of vertices for this selection.
        /// </summary>
        /// <returns>The number of polyvertices</returns>
        public virtual int GetNumberOfVertices()
        {
            // The base GetPolyVertices returns null, so a subclass that does not override it
            // throws here.
            return this.GetPolyVertices().Size;
        }

        [OnDeserialized]
        private void LoadSelectionSet(StreamingContext sc)
        {
            // Migrates data saved in the older BitArray form: bit i set means id i is selected.
            // The bit array is then dropped.
            if (this.m_selectedIDs == null)
            {
                this.m_selectedIDs = new HashSet<int>();
                if (this.m_selection == null)
                    return;

                for (int i = 0; i < this.m_selection.Count; i++)
                {
                    if (this.m_selection[i])
                    {
                        this.m_selectedIDs.Add(i);
                    }
                }
                this.m_selection = null;
            }
        }
        /// <summary>
        /// Used only for loading the older serialized form; it is null after load.
        /// </summary>
        protected BitArray m_selection;

        /// <summary>
        /// Returns the maximum unique id in the object.
        /// </summary>
        public abstract int GetMaxUniqueId();

        /// <summary>
        /// Toggles the selection index of the object.
        /// </summary>
        public virtual void ToggleIndex(int index)
        {
            // Goes through the virtual Remove and Add, so subclass overrides run.
            if (this.IsSelected(index))
            {
                this.Remove(index);
            }
            else
            {
                this.Add(index);
            }
        }
    }
}
