using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Draws one rubber-band stroke. The stroke may become several edges where it crosses existing
    /// geometry, and the whole result is undone in one step through the persisted operation.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.createpolyedgecmd", 1)]
    /// <summary>
    /// Supports the create edge command.
    ///
    /// Create a new edge with (optional) new vertices and the possibility
    /// of splitting a face.
    /// </summary>
    public class CreatePolyEdgeCmd : AbstractPointCollectionCmd
    {
        [field: PersistedField(1)]
        public IwVector3d StartPoint { get; set; }      // in world space

        [field: PersistedField(2)]
        public IwVector3d EndPoint { get; set; }        // in world space

        [field: PersistedField(3)]
        public int StartVertex { get; set; }

        [field: PersistedField(4)]
        public int EndVertex { get; set; }

        [field: PersistedField(5)]
        public int StartEdge { get; set; }

        [field: PersistedField(6)]
        public int EndEdge { get; set; }

        [field: PersistedField(7)]
        public int StartFace { get; set; }

        [field: PersistedField(8)]
        public int EndFace { get; set; }

        [field: PersistedField(9)]
        public IwPolyVertex NewStartVertex { get; set; }        // new start vertex or Null

        [field: PersistedField(10)]
        public IwPolyVertex NewEndVertex { get; set; }          // new end vertex or NULL

        [field: PersistedField(11)]
        public IwVector3d ReferenceSurfaceNormal { get; set; }

        [PersistedField(12)]
        private bool m_MeshDrawing = true;
        public bool MeshDrawing
        {
            get { return m_MeshDrawing; }
            set { m_MeshDrawing = value; }
        }

        [NonSerialized]
        public IwPolyVertex m_newEndVertex;

        [PersistedField(13)]
        private IwCreatePolyEdgePMO m_createWireEdgePMO;


        /// <summary>
        /// Initializes a instance of the <see cref="CreatePolyEdgeCmd"/> class.
        /// </summary>
        public CreatePolyEdgeCmd(SubDExecutive executive)
            : base(executive)
        {
            VertexSnapping = true;
            EdgeSnapping = true;
            FaceSnapping = true;
			SketchInViewPlane = false;
            SketchInConstructionPlane = true;
        }

        public override string GetTypeName()
        {
			return "Draw Sub-D";
        }

        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_DrawEdgesOn_32.png");
        }

        public override AbstractSubObjectCommand Copy()
        {
            CreatePolyEdgeCmd newCmd = new CreatePolyEdgeCmd(SubDExec);
            newCmd.StartPoint = StartPoint;
            newCmd.EndPoint = EndPoint;
            newCmd.StartVertex = StartVertex;
            newCmd.EndVertex = EndVertex;
            newCmd.StartEdge = StartEdge;
            newCmd.EndEdge = EndEdge;
            newCmd.StartFace = StartFace;
            newCmd.EndFace = EndFace;
            newCmd.ReferenceSurfaceNormal = this.ReferenceSurfaceNormal;
            newCmd.MeshDrawing = MeshDrawing;
            CopyTo(newCmd);
            return newCmd;
        }

        /// <summary>
        /// Executes the create one or more edges operation.
        /// </summary>
        /// <returns>The result</returns>
        /// <remarks>
        /// Since a rubberband is used to draw the edges, under certain conditions it may be necessary to
        /// create several edges in one shot.  The conditions determine the number of vertices that exist
        /// between the first and last vertex of the rubberband. This is referred to as Breaking the edges
        /// where they intersect.  Since this operation would be undone in one step with the edges and
        /// vertices being totally removed from the control mesh, its easier to execute them all in one
        /// command.
        /// </remarks>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {

            // enable clean up
            SubDExec.GeometryModifiedDuringEdit = true;

            IwPolyBrep workingMesh = SubDExec.ControlMesh;

            // get the ends of the new edges
            IwPolyVertex sv = workingMesh.IDMappersGetPolyVertex(StartVertex);
            // Each lookup uses the stored ID in the current mesh, so a redo resolves the entities
            // afresh. An ID that does not resolve passes null to the operation.
            IwPolyVertex ev = workingMesh.IDMappersGetPolyVertex(EndVertex);
            IwPolyEdge se = workingMesh.IDMappersGetPolyEdge(StartEdge);
            IwPolyEdge ee = workingMesh.IDMappersGetPolyEdge(EndEdge);
            IwPolyFace sf = workingMesh.IDMappersGetPolyFace(StartFace);
            IwPolyFace ef = workingMesh.IDMappersGetPolyFace(EndFace);

            m_createWireEdgePMO = new IwCreatePolyEdgePMO(
                StartPoint,
                EndPoint,
                sv,
                ev,
                se,
                ee,
                sf,
                ef,
                MakeFaces,
                ImplicitQuadCreation,
                PropigateImplicitQuadCreation,
                ImplicitQuadCreationAngleTolDeg,
                MeshDrawing,
                ReferenceSurfaceNormal);

            m_createWireEdgePMO.ExecuteCommand(workingMesh);

            // Snapping runs only when reference or constraint geometry exists, and only when one
            // of the constraint modes is enabled.
            if (SubDExec.ReferenceGeometry != null || SubDExec.ConstraintBrep != null)
            {
                IwHashArray<IwPolyVertex> snappedVertex = new IwHashArray<IwPolyVertex>(new IwTArray<IwPolyVertex>(), 20);
                if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry || SubDExec.ConstraintBrep != null)
                {
                    // snap the new vertices to the reference geometry or blueprint
                    IwVector3d symVec = new IwVector3d(0, 0, 0);
                    Dictionary<IwPolyEdge, IwVector3d> newEdges = new Dictionary<IwPolyEdge, IwVector3d>();
                    IwTArray<IwPolyEdge> edgelist = new IwTArray<IwPolyEdge>();
                    m_createWireEdgePMO.GetNewEdgesCreatedByOperation(SubDExec.ControlMesh, edgelist);

                    foreach (IwPolyEdge edge in edgelist)
                    {
                        IwPolyVertex vs = edge.StartVertex;
                        IwPolyVertex ve = edge.EndVertex;

                        // A vertex shared by several new edges is added once. Dictionary.Add would
                        // throw if the same edge-list key were added twice.
                        if (!snappedVertex.Contains(vs))
                        {
                            // The symmetry vector is always zero here, so each vertex is snapped
                            // with no symmetry offset of its own.
                            newEdges.Add(vs.EdgeList, symVec);
                            snappedVertex.AddUnique(vs);
                        }
                        if (!snappedVertex.Contains(ve))
                        {
                            newEdges.Add(ve.EdgeList, symVec);
                            snappedVertex.AddUnique(ve);
                        }
                    }

                    SubDExec.SnapVerticesToReferenceOrSymmetryPlane(newEdges);
                }
            }

            // update the command
            IwPolyVertex sv2 = m_createWireEdgePMO.startVertex;
            // The end vertex is kept in a non-serialized field, so it is not persisted with the
            // command.
            m_newEndVertex = m_createWireEdgePMO.endVertex;

            // needed to repaint regardless of CADPoint display option
            return new GeomCommandExecutionResult(GeomOperationTypes.Topology);

        }


        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_createWireEdgePMO != null)
            {
                m_createWireEdgePMO.Undo(SubDExec.ControlMesh);
                // The operation is cleared only when it existed. Undoing twice does nothing the
                // second time.
                m_createWireEdgePMO = null;
            }
            return GeomOperationTypes.Topology;
        }

        public override string GetName()
        {
            return "Insert Edges";
        }

       
    }
}
