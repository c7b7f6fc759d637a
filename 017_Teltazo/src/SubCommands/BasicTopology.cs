using System;
using System.Text;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// BrepExecutive is the the executive command that wraps an IwBrep. The direct topology, that is the arrays for faces, edges and vertices, 
    /// are maintained (but not exposed) by the executive all objects in the underlying parasolid or brep are instances of these.
    /// The direct topology features Vertices, Edges and Faces store geometrically relevant Topological adjacencies; a implicit topology of Coedges and Loops is currently not maintained but can be built.
    /// In the direct topology the IwCoedge is replaced by an adjacency list of edges associated with each vertex and the list of faces incident on an edge. The IwFin concept completely replaced by a face list for an edge;
    /// the IwLoop concept us replaced by edge loops on a face. These adjacencies are IwTArrays of the required object.
    /// The direct topology when maintained by this executive, has adjacency methods for each of the objects. The vertex, edge and face definitions and their corresponding operator sets are summarized below.
    /// In general the operator sets support change propagation with support for undo/redo - especially important for undo/redo is the GetRelationData method of the affected objects.
    /// All objects in the Brep SubCommand are both IwPersistent and IwModifiable. Their traversal is supported by the IModifier interface with the Physify Reader as the IModifier.
    /// Generic working methods to emulate IwBrepModifier methods for Evaluate and Modify are supported.
    /// </summary>
    [Serializable]
    [PersistedCustomData(1)]
    [PersistedContract("psiw.subcommands.brepexecutive", 1)]
    public class BrepExecutive : AbstractExecutive
    {
        /// <summary>
        /// Not serialized by the runtime serializer. The body is persisted only through WriteToDB
        /// and ReadFromDB.
        /// </summary>
        [NonSerialized]
        private IwBrep m_brep;

        /// <summary>
        /// Instantiate a selection on this executive.
        /// </summary>
        /// <param name="selectionType"></param>
        /// <returns></returns>
        public override AbstractTopologySelection CreateSelection(TopologyType selectionType)
        {
            return AbstractBrepSelection.CreateSelection(this, selectionType);
        }


        /// <summary>
        /// Returns a strongly typed selection as a base type.
        /// </summary>
        /// <param name="subObject">This is the sub-object to hit test.</param>
        /// <returns>The selection.</returns>
        public override AbstractTopologySelection CreateSelection(IIdentifiable subObject)
        {
            return AbstractBrepSelection.CreateSelection(this, subObject);
        }

        public override IwAObject GetTopLevelObject()
        {
            return Brep;
        }

        /// <summary>
        /// Gets the currently selected face(s). 
        /// </summary>
        /// <returns>The selected faces as IwFace, null if not a selected face.</returns>
        public IwTArray<IwFace> GetSelectedFaces()
        {
            if (CurrentSelection is FaceSelection)
            {
                return (CurrentSelection as FaceSelection).GetSelectedFaces();
            }

            return null;
        }

        /// <summary>
        /// Gets the currently selected edge(s). 
        /// </summary>
        /// <returns>The selected edges as IwEdge, null if not a selected edge.</returns>
        public IwTArray<IwEdge> GetSelectedEdges()
        {
            if (CurrentSelection is EdgeSelection)
            {
                return (CurrentSelection as EdgeSelection).GetSelectedEdges();
            }

            return null;
        }

        /// <summary>
        /// Gets the currently selected vertex(s). 
        /// </summary>
        /// <returns>The selected vertices as IwVertex, null if not a selected vertex.</returns>
        public IwTArray<IwVertex> GetSelectedVertices()
        {
            if (CurrentSelection is VertexSelection)
            {
                return (CurrentSelection as VertexSelection).GetSelectedVertices();
            }

            return null;
        }


        /// <summary>
        /// The IwBrep of this BrepExecutive. Recall that AbstractExecutive is an IModifiable so
        /// a call to AbstractExecutive.Regenerate() will cause this execution object's 
        /// Update() method to get called - the walker ensures that all upstream execution objects get regenerated
        /// before this one is.
        /// </summary>
        public IwBrep Brep
        {
            get
            {
                return m_brep;
            }
            set
            {
                // Note this could assert if m_brep is NULL,
                // it is currently disposed due to Paradoc issues where
                // ONT negates bodyptr and WSB does not. Would be cleaner
                // if this blindly disposed.
                if (m_brep != null)
                    m_brep.Dispose();

                m_brep = value;
                if (value != null)
                {
                    IwExtent3d bbox = new IwExtent3d();
                    // The box is computed once, when the body is assigned. A body edited in place
                    // afterwards does not update LocalBoundingBox until it is assigned again.
                    value.CalculateBoundingBox(ref bbox, true);
                    LocalBoundingBox = bbox;
                }

                // Invalidation runs even when value is null, so clearing the body is still
                // reported as a structural change. LocalBoundingBox is only recomputed for a
                // non-null body; clearing leaves the previous box in place.
                Invalidate(ValidationTypes.Geometry | ValidationTypes.None); // mark the Brep as changed
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="owner">The owner of this BrepExecutive. If non-null the Translator will call the DefaultSelectionAction() method during Update traversal.</param>
        /// <param name="brep">The brep to hold. Alive in this incarnation of the world until you dispose the executive (which will dispose the brep).</param>
        public BrepExecutive(GraphNode owner, IwBrep brep) : this(owner)
        {
            Brep = brep;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="owner">The owner of this BrepExecutive.</param>
        public BrepExecutive(GraphNode owner) : base(owner)
        {
            // Falls back to a fixed name when no UI callback is registered, for example when
            // running headless.
            Name = GlobalCore.UICallback?.GetUniqueName("Brep Exec ") ?? "Brep Exec";
            CommandStack = new CommandStack(this);
            CurrentSelection = null;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="source"></param>
        public BrepExecutive(GraphNode owner, BrepExecutive source) : this(owner)
        {
            // Copy in the target Brep (create a new one, copy the raw pSDK object - the IwBrep).
            Brep = new IwBrep(source.Brep);
        }

        /// <summary>
        /// Implements IwAObject... removes attributes, graph data and analysis display objects.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // The body is released only on an explicit dispose. The IsDisposed guard keeps a
                // second call from disposing it twice.
                if (disposing && m_brep != null)
                {
                    m_brep.Dispose();
                    m_brep = null;
                }

                base.Dispose(disposing);
            }
        }


        /// <summary>
        /// Get the single selected edge.
        /// </summary>
        /// <returns></returns>
        public IwEdge GetSingleSelectedEdge()
        {
            // More than one selected item yields null. A count of zero falls through to the
            // empty-list check and also yields null.
            if (GetSelectionCount() > 1) return null;
            if (!(CurrentSelection is EdgeSelection)) return null;

            IwTArray<IwEdge> selectedEdges = (CurrentSelection as EdgeSelection).GetSelectedEdges();
            if (selectedEdges != null && selectedEdges.Size > 0)
            {
                return selectedEdges.FirstElement;
            }

            return null;
        }

        /// <summary>
        /// Get the selected face.
        /// </summary>
        /// <returns></returns>
        public IwFace GetSingleSelectedFace()
        {

            // Same rule as the edge version: a result is returned only when exactly one face is
            // selected.
            if (GetSelectionCount() > 1) return null;
            if (!(CurrentSelection is FaceSelection)) return null;

            IwTArray<IwFace> selectedFaces = (CurrentSelection as FaceSelection).GetSelectedFaces();
            if (selectedFaces != null && selectedFaces.Size > 0)
            {
                return selectedFaces.FirstElement;
            }

            return null;
        }

        /// <summary>
        /// The status string for this executive
        /// </summary>
        /// <returns></returns>
        public override string GetStatusString()
        {
            return GetSelectionStatusString(CurrentSelection, null);
        }

        /// <summary>
        /// Create a status string to describe the selection.
        /// For optional coordinate space conversion, use this function.
        /// </summary>
        public static string GetSelectionStatusString(AbstractTopologySelection selection, Func<IwVector3d, IwVector3d> transformPoint = null)
        {
            IwVector3d DisplayPoint(IwVector3d point)
            {
                if (transformPoint != null) return transformPoint(point);
                return point;
            }

            // A null selection counts as zero and produces "No Sub-Objects Selected", never null.
            int size = selection?.GetSelectionCount() ?? 0;
            if (size > 0)
            {
                StringBuilder sb = new StringBuilder();
                if (selection is FaceSelection)
                {
                    if (size == 1 && selection is FaceSelection)
                    {
                        sb.AppendFormat("{0} Face Selected", size);
                        IwTArray<IwFace> sel = (selection as FaceSelection).GetSelectedFaces();
                        // This path returns null rather than a string when the count says one face
                        // is selected but the face list is empty. Callers must accept a null
                        // status.
                        if (sel.Size == 0)
                            return null;

                        IwFace face = sel.FirstElement;
                        if (face.Surface is IwBSPlane) sb.AppendFormat(" Planar ");
                        else if (face.Surface is IwBSCylinder) sb.AppendFormat(" Cylindrical R = " + (face.Surface as IwBSCylinder).RadiusOfCylinder);
                        else if (face.Surface is IwBSCone) sb.AppendFormat(" Conical R = " + (face.Surface as IwBSCone).BottomRadius + (face.Surface as IwBSCone).TopRadius);
                        else if (face.Surface is IwBSTorus) sb.AppendFormat(" Toroidal ");
                        else if (face.Surface is IwBSSurfOfExtrusion) sb.AppendFormat(" Extrude ");
                        else if (face.Surface is IwBSSurfOfRevolution) sb.AppendFormat(" Revolve ");

                        // Attribute 106 is looked up by number. The same number is used in the
                        // edge and vertex branches, so all three must change together.
                        IwTagAttribute tagAttr = face.FindAttribute(106) as IwTagAttribute;
                        if (tagAttr != null)
                        {
                            sb.AppendFormat(" ID={0} MatID={1} {2}", face.UniqueId, face.MaterialID, tagAttr.ToString());
                        }
                        else
                        {
                            sb.AppendFormat(" ID={0}  MatID={1} - NO TAG ATTR", face.UniqueId, face.MaterialID);
                        }
                    }
                    else
                    {
                        sb.AppendFormat("{0} Face(s) Selected", size);
                    }

                }
                else if (selection is EdgeSelection)
                {
                    // The branch is chosen from the size of the edge list, not from the selection
                    // count, so the two can differ.
                    IwTArray<IwEdge> edges = (selection as EdgeSelection).GetEdgesOfSelection();
                    if (edges.Size == 1)
                    {
                        IwVector3d startPoint = DisplayPoint(edges[0].StartVertex.Point);
                        IwVector3d endPoint = DisplayPoint(edges[0].GetOtherVertex(edges[0].StartVertex).Point);
                        sb.AppendFormat("1 Edge Selected St = " + startPoint + " End = " + endPoint);
                        IwTagAttribute tagAttr = edges[0].FindAttribute(106) as IwTagAttribute;
                        if (tagAttr != null)
                        {
                            sb.AppendFormat(" ID={0} {1}", edges[0].UniqueId, tagAttr.ToString());
                        }
                        else
                        {
                            sb.AppendFormat(" ID={0} - NO TAG ATTR", edges[0].UniqueId);
                        }
                    }
                    else
                    {
                        // Init must run before AddPoint3d so the extent starts empty. Without it
                        // the extent would be grown from an uninitialised state.
                        IwExtent3d extent = new IwExtent3d();
                        extent.Init();

                        foreach (IwEdge edge in edges)
                        {
                            // Points pass through DisplayPoint before they are added, so the
                            // reported extents are in the caller's coordinate space, not the
                            // body's.
                            extent.AddPoint3d(DisplayPoint(edge.StartVertex.Point));
                            extent.AddPoint3d(DisplayPoint(edge.EndVertex.Point));
                        }

                        sb.AppendFormat("{0} Edges Selected - Extents = " + extent, size);
                    }
                }
                else if (selection is VertexSelection)
                {
                    IwTArray<IwVertex> verts = (selection as VertexSelection).GetVerticesOfSelection();
                    if (verts.Size == 1)
                    {
                        IwVector3d point = DisplayPoint(verts[0].Point);
                        IwTagAttribute tagAttr = verts[0].FindAttribute(106) as IwTagAttribute;
                        if (tagAttr != null)
                            sb.AppendFormat("1 Vertex {4} - ({0}, {1}, {2}) {3}", point.x, point.y, point.z, tagAttr.ToString(), verts[0].UniqueId);
                        else
                            sb.AppendFormat("1 Vertex {3} - ({0}, {1}, {2})", point.x, point.y, point.z, verts[0].UniqueId);
                    }
                    else
                    {
                        IwExtent3d extent = new IwExtent3d();
                        extent.Init();

                        foreach (IwVertex vertex in verts)
                        {
                            extent.AddPoint3d(DisplayPoint(vertex.Point));
                        }

                        sb.AppendFormat("{0} Vertices Selected - Extents = " + extent, size);
                    }
                }

                return sb.ToString();
            }

            return "No Sub-Objects Selected";
        }



        /// <summary>
        /// Returns the topology type of the input, or current, type.
        /// </summary>
        /// <param name="idObj"></param>
        /// <returns></returns>
        public override TopologyType GetSubObjectTypeOfIIdentifiable(IIdentifiable idObj)
        {
            // Checks run in order face, edge, vertex. Anything else, including null, maps to
            // ExecutiveTopology.
            if (idObj is IwFace) return TopologyType.Face;
            if (idObj is IwEdge) return TopologyType.Edge;
            if (idObj is IwVertex) return TopologyType.Vertex;
            return TopologyType.Unknown;
        }

        /// <summary>
        /// The PersistExecutive reader's WriteToDB writes the common pieces of information including the
        /// full parent chain of graph nodes.
        /// </summary>
        /// <param name="db">The input/output object that knows how to write record sets to the scratch file.</param>
        public override void WriteToDB(IwDatabaseIO db)
        {
            // Write data common to all IwExecutive objects like the transform, size and so on.
            base.WriteToDB(db);

            db.SavePosition(); // log a marker position indicating the start of this data set

            if (m_brep != null)
            {
                // The flag is written ahead of the body so the reader knows whether a body record
                // follows. Without it, a missing body could not be told apart from the next
                // record.
                db.WriteBoolean(true);
                m_brep.WriteToDB(db);
            }
            else
            {
                db.WriteBoolean(false);
            }

            db.SavePosition(); // log a marker position indicating the end of this data set
        }

        /// <summary>
        /// IwModifiable implementation of generic read. In this case the Physify "Physify.cs" is responsible for
        /// instancing this executive from scratch. So it acts as the IModifier for the Brep read - the details
        /// of the Brep IO are encapsulated in the IwBrep class. Possibly the hierarchy could have been flattened but
        /// this scheme permits pure Brep reads.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="relationIndicesDictionary"></param>
        /// <param name="topObj">The object that has, possibly, already been created to contain this data.</param>            
        public override void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
        {
            // Read the fields common to all IwExecutive objects like size, graph connection, transforms and custom data.
            base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);
            // Each ValidatePosition pairs with a SavePosition in WriteToDB. The read order must
            // mirror the write order exactly: base data, marker, flag, body, marker.
            db.ValidatePosition();

            db.ReadBoolean(out bool hasBrep);
            if (hasBrep)
            {
                // The field is assigned directly rather than through Brep. No earlier body is
                // disposed, LocalBoundingBox is not recomputed and no invalidation is raised
                // during the read.
                m_brep = IwBrep.ReadFromDB(db);
            }
            else
            {
                m_brep = null;
            }

            db.ValidatePosition();
        }

    }

    #region Ref Executive

    /// <summary>
    /// Implement a soft reference to another executive.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.refexecutive", 1)]
    public class RefExecutive : AbstractExecutive
    {
        /// <summary>
        /// Gets the referenced executive.
        /// </summary>
        public AbstractExecutive ReferencedExecutive
        {
            get
            {
                // An executive that is not yet attached to a graph has no reference.
                if (Parent == null) return null;
                // Searches the children of the parent's inputs and returns the first
                // AbstractExecutive that is not itself a RefExecutive. References to references
                // are therefore skipped, and the first match in input order wins.
                foreach (GraphNode node in Parent.GetInputs())
                    foreach (GraphNode child in node.GetChildren())
                    {
                        if (child is AbstractExecutive exec && !(exec is RefExecutive))
                            return exec;
                    }

                return null;
            }
        }

        /// <summary>
        /// Returns the topology type of the object, or the current type if Virgin.
        /// </summary>
        /// <param name="idObj"></param>
        /// <returns></returns>
        public override TopologyType GetSubObjectTypeOfIIdentifiable(IIdentifiable idObj)
        {
            // Returns Virgin when no executive is referenced.
            return ReferencedExecutive?.GetSubObjectTypeOfIIdentifiable(idObj) ?? TopologyType.Unknown;
        }

        /// <summary>
        /// Get the top level object.
        /// </summary>
        /// <returns></returns>
        public override IwAObject GetTopLevelObject()
        {
            return ReferencedExecutive?.GetTopLevelObject();
        }

        /// <summary>
        /// Create a selection on this executive.
        /// </summary>
        /// <param name="selectionType"></param>
        /// <returns></returns>
        public override AbstractTopologySelection CreateSelection(TopologyType selectionType)
        {
            if (ReferencedExecutive is BrepExecutive)
            {
                // The selection is owned by this RefExecutive, not by the referenced one. Any type
                // other than vertex or edge, including Virgin, produces a face selection.
                return selectionType switch
                {
                    TopologyType.Vertex => new VertexSelection(this),
                    TopologyType.Edge => new EdgeSelection(this),
                    _ => new FaceSelection(this),
                };
            }

            // A reference to anything but a BrepExecutive supports no selection.
            return null;
        }


        /// <summary>
        /// Create a selection on this executive.
        /// </summary>
        /// <param name="subObject"></param>
        /// <returns></returns>
        public override AbstractTopologySelection CreateSelection(IIdentifiable subObject)
        {
            if (subObject == null) return null;
            var ret = CreateSelection(GetSubObjectTypeOfIIdentifiable(subObject));
            // The null-conditional covers the case where CreateSelection returns null because the
            // referenced executive is missing or is not a body.
            ret?.Add(subObject.UniqueId);
            return ret;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="owner">The owner of this RefBrepExecutive. If non-null the Translator will call the DefaultSelectionAction() method during Update traversal.</param>
        public RefExecutive(GraphNode owner) : base(owner)
        {
            CommandStack = new CommandStack(this);
            CurrentSelection = null;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="source"></param>
        public RefExecutive(GraphNode owner, BrepExecutive source) : this(owner)
        {
        }

        /// <summary>
        /// Implements IwAObject... removes attributes, graph data and analysis display objects.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
                base.Dispose(disposing);
        }

    }
    #endregion

    #region Image Plane EXECUTIVE
    /// <summary>
    /// Implement Image  Plane Executive.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.imageplaneexecutive", 1)]
    public class ImagePlaneExecutive : BrepExecutive
    {
        /// <param name="owner">The owner of this BrepExecutive. If non-null the Translator will call the DefaultSelectionAction() method during Update traversal.</param>
        /// <param name="brep">The brep to hold. Alive in this incarnation of the world until you dispose the executive (which will dispose the brep).</param>
        public ImagePlaneExecutive(GraphNode owner, IwBrep brep) : base(owner, brep)
        {
            if (this.Name == null)
                this.Name = GlobalCore.UICallback.GetUniqueName("Image Plane Exec");
        }
        public ImagePlaneExecutive(GraphNode owner) : base(owner) { }
        public ImagePlaneExecutive(GraphNode owner, ImagePlaneExecutive source) : base(owner, source)
        {
            if (this.Name == null)
                this.Name = GlobalCore.UICallback.GetUniqueName("Image Plane Exec");
        }
    }
    #endregion

    #region ConstructionPlane Executive

    /// <summary>
    /// A construction plane executive.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.constructionplaneexecutive", 1)]
    public class ConstructionPlaneExecutive : AbstractExecutive
    {
        /// <summary>
        /// Creates a new executive with the specified sibling.
        /// </summary>
        /// <param name="owner">The owner of this BrepExecutive. If non-null the Translator will call the DefaultSelectionAction() method during Update traversal.</param>
        public ConstructionPlaneExecutive(GraphNode owner) : base(owner)
        {
            if (this.Name == null)
                this.Name = GlobalCore.UICallback?.GetUniqueName("Construction Plane Exec") ?? "Construction Plane Exec";
        }

        /// <summary>
        /// Creates a new executive without an owner.
        /// </summary>
        public ConstructionPlaneExecutive() : base(null)
        {
            if (this.Name == null)
                this.Name = GlobalCore.UICallback?.GetUniqueName("Construction Plane Exec") ?? "Construction Plane Exec";
        }

        /// <summary>
        /// A construction plane has no body, so callers must handle a null top-level object and
        /// null selections.
        /// </summary>
        public override IwAObject GetTopLevelObject()
        {
            return null;
        }

        public override AbstractTopologySelection CreateSelection(TopologyType selectionType)
        {
            return null;
        }

        public override AbstractTopologySelection CreateSelection(IIdentifiable subObject)
        {
            return null;
        }
    }
    #endregion
}
