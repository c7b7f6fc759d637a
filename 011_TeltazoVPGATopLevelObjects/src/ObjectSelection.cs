/*
 * Keeps a persistable whole-object selection as a list of path strings instead of numeric ids, and
 * resolves each path against the open context whenever the selection is read. Adding, removing and
 * clearing edit that list and reset the bounding-box flag, so the next bounding-box request
 * recomputes from brep and SubD extents. The id-based base members assert instead, and selection
 * grow and shrink return empty arrays.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core.Persistence;


namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.objectselection", 1)]
    public class ObjectSelection : AbstractTopologySelection
    {
        /// <summary>
        /// Each entry is an AssemblyObjectPath turned into a string, and it is parsed back in
        /// SelectedObjectPaths.
        /// </summary>
        [PersistedField(1)]
        IwTArray<string> selectedObjectPaths = new IwTArray<string>();

        [field: PersistedField(2)]
        public TopologyType ActiveSelectionType { get; set; } = TopologyType.Object;

        /// <summary>
        /// Every read parses all stored strings into a new array, so callers that loop should read
        /// it once.
        /// </summary>
        public IReadOnlyList<AssemblyObjectPath> SelectedObjectPaths
        {
            get { return selectedObjectPaths.Select(AssemblyObjectPath.Parse).ToArray(); }
        }

        public override void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);
            // Replaces a null list after loading with an empty one, so later code can iterate and
            // add without checks.
            if (selectedObjectPaths == null)
            {
                selectedObjectPaths = new IwTArray<string>();
            }
        }

        public ObjectSelection(AbstractExecutive parent) : base(parent)
        {
            ActiveSelectionType = TopologyType.Object;
        }
        public ObjectSelection(AbstractExecutive pExecutive, TopologyType selectionType) : base(pExecutive)
        {
            ActiveSelectionType = selectionType;
        }

        public override TopologyType SelectionType
        {
            get
            {
                return ActiveSelectionType;
            }
        }
        protected override IIdentifiable GetObjectFromID(int id)
        {
            // VPGAObjectSelection does not work off of Id which will change from load to load.
            IwAssert.Fails();
            return null;
        }
        /// <summary>
        /// This is an overload, not an override: it looks a node up by GUID in the graphic
        /// container.
        /// </summary>
        protected GraphNode GetObjectFromID(Guid id)
        {
            return Global.OpenContext.GraphicObjContainer.GetNodeFromId(id);
        }

        public static ObjectSelection CreateSelection(ObjectExecutive executive, TopologyType selectionType)
        {
            return new ObjectSelection(executive, selectionType);
        }

        public override int GetMaxUniqueId()
        {
            // VPGAObjectSelection does not work off of Id's. They will change from load to load
            IwAssert.Fails();
            return 0;
        }

        /// <summary>
        /// The center is the midpoint of the local bounding box (parameters 0.5 on each axis)
        /// mapped through the node placement. The dimension is always reported as 3.
        /// </summary>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1.0, 1.0, 1.0);

            return nodeTransform.TransformPoint(GetSelectionLocalBoundingBox().Evaluate(0.5, 0.5, 0.5));
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            // The cached box is reused until AddObject, RemoveObject or Clear resets the flag.
            if (BoundingBoxIsComputed)
            {
                return SelectionBoundingBox;
            }

            IwExtent3d extent = new IwExtent3d();
            extent.Init();

            // Only brep and SubD nodes add to the extent. A SubD contributes its control mesh
            // bounds, and other node types are ignored.
            foreach (GraphNode node in GetSelectedNodes())
            {
                if (node is VPGABrepObject)
                {
                    VPGABrepObject bgo = node as VPGABrepObject;
                    IwExtent3d bgoExtent = new IwExtent3d();
                    bgoExtent.Init();

                    bgo.Brep.CalculateBoundingBox(ref bgoExtent);
                    extent.Union(bgoExtent, ref extent);
                }
                else if (node is VPGASubDObject)
                {
                    VPGASubDObject subDObject = node as VPGASubDObject;
                    IwExtent3d subDObjectExtent = new IwExtent3d();
                    subDObjectExtent.Init();

                    subDObject.SubDExec.ControlMesh.CalculateBoundingBox(ref subDObjectExtent);
                    extent.Union(subDObjectExtent, ref extent);
                }
            }

            BoundingBoxIsComputed = true;
            SelectionBoundingBox = extent;
            return extent;
        }

        /// <summary>
        /// Returns a default placement and ignores nodePlacement.
        /// </summary>
        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodePlacement, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1.0, 1.0, 1.0);
            return new IwAxis2Placement();
        }

        public bool IsObjectSelected(GraphNode node)
        {
            return node != null &&
                SelectedObjectPaths.Any(path => path.Resolve(Global.OpenContext) == node);
        }

        public void RemoveObject(GraphNode node)
        {
            // Walking backwards keeps RemoveAt from shifting entries that have not been checked
            // yet. Paths that no longer resolve are pruned as well.
            for (int i = selectedObjectPaths.Size - 1; i >= 0; i--)
            {
                GraphNode selected = AssemblyObjectPath.Parse(selectedObjectPaths[i]).Resolve(Global.OpenContext);
                if (selected == null || selected == node)
                {
                    selectedObjectPaths.RemoveAt(i);
                }
            }
            BoundingBoxIsComputed = false;
        }

        public void AddObject(GraphNode node)
        {
            // Removing first means a node is never stored twice, and adding it again moves it to
            // the end.
            RemoveObject(node);
            selectedObjectPaths.Add(AssemblyObjectPath.FromNode(node).ToString());
            BoundingBoxIsComputed = false;
        }

        public void ToggleNodeSelection(GraphNode node)
        {
            if (IsObjectSelected(node))
            {
                RemoveObject(node);
            }
            else
            {
                AddObject(node);
            }
        }

        public IwTArray<GraphNode> GetSelectedNodes()
        {
            IwTArray<GraphNode> nodes = new IwTArray<GraphNode>();

            // Paths that fail to resolve are skipped here but stay stored.
            foreach (AssemblyObjectPath path in SelectedObjectPaths)
            {
                GraphNode node = path.Resolve(Global.OpenContext);
                if (node != null)
                {
                    nodes.Add(node);
                }
            }
            return nodes;
        }

        public override void Clear()
        {
            // Nodes are resolved before the paths are cleared, since they cannot be found
            // afterwards.
            IwTArray<GraphNode> objs = GetSelectedNodes();
            selectedObjectPaths.Clear();
            BoundingBoxIsComputed = false;

            // With no UI callback, the list is cleared but nothing is deselected visually.
            if (SolidsSharp.Core.GlobalCore.UICallback == null)
            {
                return;
            }

            if (objs.Size > 0)
            {
                foreach (var selectedNode in objs)
                {
                    if (selectedNode != null)
                    {
                        // Geometric objects switch their selection display off. Any other node has
                        // graphic attributes invalidated for itself and its descendants.
                        if (selectedNode as AbsGeometricObject is AbsGeometricObject geom)
                        {
                            geom.SelectionOff();
                        }
                        else
                        {
                            Global.OpenContext.ObjectExec.InvalidateGraphicAttributesIncludingDescendants(selectedNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Whole objects have no neighbouring rings, so growing adds nothing.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            return new IwTArray<IIdentifiable>();
        }

        /// <summary>
        /// Whole objects have no boundary ring, so shrinking removes nothing.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            return new IwTArray<IIdentifiable>();
        }
    }
}
