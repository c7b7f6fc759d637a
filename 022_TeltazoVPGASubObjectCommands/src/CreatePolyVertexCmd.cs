/*
 * Adds a vertex to the SubD control mesh held by the executive and can snap that vertex onto
 * reference geometry. The inputs are Point and optional Vertex, Edge and Face IDs, which are
 * written to script and copied. ExecuteInternal resolves the IDs against the control mesh, hands
 * them to an IwCreatePolyVertexPMO and keeps that operation for UndoInternal. ExecuteInternal must
 * run before UndoInternal, because undo uses the stored operation and then clears it.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using IW = Teltazo.SolidsSharp;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Control;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class CreatePolyVertexCmd : AbstractSketchingCmd
    {


        #region Parameter

        [NonSerialized]
        public IwPolyVertex m_newVertex;
        /// <summary>
        /// Input position for the new vertex; snapping in ExecuteInternal can move the created
        /// vertex away from it.
        /// </summary>
        public IwVector3d Point { get; set; }
        /// <summary>
        /// IDs of existing mesh elements to build on. Only values above zero are looked up; any
        /// other value leaves that element null.
        /// </summary>
        public int Vertex { get; set; }
        public int Edge { get; set; }
        public int Face { get; set; }
        /// <summary>
        /// Result, set at the end of ExecuteInternal to the vertex the operation created.
        /// </summary>
        public IwPolyVertex NewVertex { get; set; }
        #endregion

        /// <summary>
        /// Operation from the last execute, kept so UndoInternal can reverse it.
        /// </summary>
        private IwCreatePolyVertexPMO m_createPolyVertexPMO;

        public CreatePolyVertexCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        public override AbstractSubObjectCommand Copy()
        {
            // The copy gets the four inputs, and CopyTo adds base state. It holds no operation
            // until it runs.
            var copy = new CreatePolyVertexCmd(this.SubDExec);
            copy.Point = Point;
            copy.Vertex = Vertex;
            copy.Edge = Edge;
            copy.Face = Face;
            CopyTo(copy);

            return copy;
        }

        public override void WriteScript(ScriptBuilder sb)
        {
            // Only the four inputs are written between start and end; NewVertex is produced by
            // running the command.
            WriteScriptStart(sb);

            sb.AppendFormat("newCommand.Point = {0};", sb.GetScriptString(Point));
            sb.AppendFormat("newCommand.Vertex = {0};", Vertex);
            sb.AppendFormat("newCommand.Edge = {0};", Edge);
            sb.AppendFormat("newCommand.Face = {0};", Face);
            WriteScriptEnd(sb);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwPolyBrep controlMesh = this.SubDExec.ControlMesh;
            IwPolyVertex theIwPolyVertex = null;
            // Example: Vertex=0, Edge=5, Face=0 looks up only edge 5 and passes a null vertex and
            // a null face to the operation.
            if (Vertex > 0)
            {
                theIwPolyVertex = controlMesh.IDMappersGetPolyVertex(Vertex);
            }

            IwPolyEdge theIwPolyEdge = null;
            if (Edge > 0)
            {
                theIwPolyEdge = controlMesh.IDMappersGetPolyEdge(Edge);
            }

            IwPolyFace theIwPolyFace = null;
            if (Face > 0)
            {
                theIwPolyFace = controlMesh.IDMappersGetPolyFace(Face);
            }

            m_createPolyVertexPMO = new IwCreatePolyVertexPMO(Point, theIwPolyVertex, theIwPolyEdge, theIwPolyFace);
            m_createPolyVertexPMO.ExecuteCommand(controlMesh);
            IwVector3d iwPoint = default(IwVector3d);
            double distance = 0.0;
            Int32 closestFaceId = 0;
            // Snapping runs only when reference geometry is present and Vertex is exactly zero.
            // With Vertex=3 the created vertex keeps the position the operation gave it.
            if (this.SubDExec.ReferenceGeometry != null && Vertex == 0)
            {
                // Searches the reference geometry for the point closest to Point within a very
                // large distance limit. On success the created vertex is moved there; otherwise it
                // stays where the operation placed it.
                if (this.SubDExec.ReferenceGeometry.ClosestPoint(Point, 1.7976931348623158e+307, ref distance, ref iwPoint, ref closestFaceId))
                {
                    m_createPolyVertexPMO.newVertex.Point = iwPoint;
                }
            }
            NewVertex = m_createPolyVertexPMO.newVertex;
            return new GeomCommandExecutionResult(GeomOperationTypes.All); ;
        }

        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverses the mesh change of the stored operation, then drops the reference, so
            // another undo needs a fresh execute.
            m_createPolyVertexPMO.Undo(this.SubDExec.ControlMesh);
            m_createPolyVertexPMO = null;
            return GeomOperationTypes.All;
        }
    }
}
