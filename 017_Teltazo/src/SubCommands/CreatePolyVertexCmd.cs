using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Inserts one vertex at a world-space point. It may land on an existing vertex, edge or face,
    /// found by ID, where zero means none was picked.
    /// </summary>
    [Serializable()]
    [PersistedContract("psiw.subcommands.createpolyvertexcmd", 1)]
    /// <summary>
    /// Supports the create vertex command.
    ///
    /// Creates a new vertex at a point in world space, optionally on an
    /// existing vertex, edge or face of the control mesh.
    /// </summary>
    public class CreatePolyVertexCmd : AbstractPointCollectionCmd
    {
        [field: PersistedField(1)]
        public IwVector3d Point { get; set; }       // in world space

        [field: PersistedField(2)]
        public int Vertex { get; set; }

        [field: PersistedField(3)]
        public int Edge { get; set; }

        [field: PersistedField(4)]
        public int Face { get; set; }

        [field: PersistedField(5)]
        public IwPolyVertex NewVertex { get; set; }     // new start vertex or Null

        [NonSerialized]
        public IwPolyVertex m_newVertex;

        [PersistedField(6)]
        private IwCreatePolyVertexPMO m_createPolyVertexPMO;

        /// <summary>
        /// Initializes a instance of the <see cref="CreatePolyVertexCmd"/> class.
        /// </summary>
        public CreatePolyVertexCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        public override string GetTypeName()
        {
            return "Create Vertices";
        }


        /// <summary>
        /// Returns the URI to the icon for this command
        /// </summary>
        /// <returns></returns>
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/create_vertex_32.png");
        }

        public override AbstractSubObjectCommand Copy()
        {
            CreatePolyVertexCmd newCmd = new CreatePolyVertexCmd(SubDExec);
            newCmd.Point = Point;
            newCmd.Vertex = Vertex;
            newCmd.Edge = Edge;
            newCmd.Face = Face;
            CopyTo(newCmd);
            return newCmd;
        }

        /// <summary>
        /// Executes the command
        /// </summary>
        /// <returns>The result</returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // enable cleanup
            SubDExec.GeometryModifiedDuringEdit = true;

            IwPolyBrep workingMesh = SubDExec.ControlMesh;

            // extract this piece as it useful pass into the InsertVert
            IwPolyVertex vert = null;
            // Only positive IDs are looked up, so zero or negative leaves the argument null.
            if (Vertex > 0)
                vert = workingMesh.IDMappersGetPolyVertex( Vertex);
            IwPolyEdge edge = null;
            if (Edge>0)
                edge = workingMesh.IDMappersGetPolyEdge( Edge);
            IwPolyFace face = null;
            if (Face > 0)

                face = workingMesh.IDMappersGetPolyFace(Face);

            m_createPolyVertexPMO = new IwCreatePolyVertexPMO(
            Point,
            vert,
            edge,
            face);

            m_createPolyVertexPMO.ExecuteCommand(workingMesh);

            // The new vertex is projected onto the reference geometry only when no existing vertex
            // was picked, so a picked vertex is not moved. The projection starts from the
            // requested point, not from where the operation placed the vertex.
            if (SubDExec.ReferenceGeometry != null && Vertex == 0)
            {
                IwVector3d pnt = default;
                double pDist = 0;
                int uIndex = 0;

                if (SubDExec.ReferenceGeometry.ClosestPoint(Point, 1.7976931348623158e+307, out pDist, out pnt, out uIndex))
                {
                    m_createPolyVertexPMO.newVertex.Point = pnt;
                }
            }
            NewVertex = m_createPolyVertexPMO.newVertex;

            // needed to repaint regardless of CADPoint display option
            return new GeomCommandExecutionResult(GeomOperationTypes.Topology);
        }


        /// <summary>
        /// Undoes the create vertex command
        /// </summary>
        /// <param name="change">Type of change</param>
        /// <returns>Undo result</returns>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // This assumes Execute ran first; calling it twice without a new Execute reaches a
            // null operation.
            m_createPolyVertexPMO.Undo(SubDExec.ControlMesh);
            m_createPolyVertexPMO = null;
            return GeomOperationTypes.Topology;
        }


    }
}
