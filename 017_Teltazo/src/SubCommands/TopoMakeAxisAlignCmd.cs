/*
 * Moves the selected control-mesh vertices onto lines that run along one fixed direction,
 * axisToUse, and records the move so it can be undone. ExecuteInternal builds one movement vector
 * per vertex, from either an edge selection or a vertex selection. It hands the whole dictionary
 * to an IwMoveVerticesPMO, executes that on the control mesh, then passes the same dictionary to
 * SubDExec.SnapVerticesToReferenceOrSymmetryPlane. UndoInternal reverses that move object, so
 * ExecuteInternal must have run first. Derived classes choose the direction by assigning axisToUse
 * in their constructors.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.topomakeaxisaligncmd", 1)]
    public class TopoMakeAxisAlignCmd : SubDCommand
    {
        /// <summary>
        /// Holds the move created by the latest ExecuteInternal; UndoInternal and Dispose both act
        /// on it.
        /// </summary>
        [PersistedField(1)]
        IwMoveVerticesPMO m_moveVerticesCMD;

        /// <summary>
        /// Direction of the target lines; it starts as the zero vector, and derived constructors
        /// set it before execution.
        /// </summary>
        [PersistedField(2)]
        protected IwVector3d axisToUse = new IwVector3d(0, 0, 0);

        public TopoMakeAxisAlignCmd(SubDExecutive executive) : base(executive) { }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_moveVerticesCMD != null)
                        m_moveVerticesCMD.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);
            SubDExec.Invalidate(ValidationTypes.Geometry);

            PolyEdgeSelection EdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
            Dictionary<IwPolyVertex, IwVector3d> vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();

            if (EdgeSelection != null)
            {
                //get the selected edges
                HashSet<IwPolyEdge> selectedIwPolyEdges = new HashSet<IwPolyEdge>();
                // Each edge gets its own line, through that edge's midpoint along axisToUse. Both
                // endpoints go to LineClosestPoint with the same midpoint and axis, and each
                // vertex moves by the difference between the returned point and its current
                // position.
                foreach (IwPolyEdge edge in EdgeSelection.GetSelectedEdges(true))
                {
                    IwVector3d midEdgePoint = new IwVector3d();
                    edge.EvaluatePoint(0.5, out midEdgePoint);
                    IwVector3d startLineClosestPoint = IwGeometryUtilities.LineClosestPoint(midEdgePoint, axisToUse, edge.StartPoint);
                    IwVector3d endLineClosestPoint = IwGeometryUtilities.LineClosestPoint(midEdgePoint, axisToUse, edge.EndPoint);

                    // A vertex shared by two selected edges keeps the movement from whichever edge
                    // reaches it first. For example, with edges A-B then B-C, B is moved relative
                    // to the line through the midpoint of A-B.
                    if (!vertexMovements.ContainsKey(edge.StartVertex))
                    {
                        vertexMovements.Add(edge.StartVertex, startLineClosestPoint - edge.StartPoint);
                    }
                    if (!vertexMovements.ContainsKey(edge.EndVertex))
                    {
                        vertexMovements.Add(edge.EndVertex, endLineClosestPoint - edge.EndPoint);
                    }
                }
            }

            PolyVertexSelection vertexSelection = SubDExec.CurrentSelection as PolyVertexSelection;
            //calculate the vertex movements
            if (vertexSelection != null)
            {
                int type;
                IwVector3d edges;
                IwAxis2Placement axis2Placement = new IwAxis2Placement(false);
                IwVector3d centerPoint = vertexSelection.GetSelectionCenter(axis2Placement, out type, out edges);

                // When FirstObjectSelected is positive, the line passes through that vertex's
                // current point instead of the selection center. The type and edges outputs are
                // not used.
                if (vertexSelection.FirstObjectSelected > 0)
                {
                    centerPoint = SubDExec.ControlMesh.IDMappersGetPolyVertex(vertexSelection.FirstObjectSelected).Point;
                }
                foreach (IwPolyVertex vertex in vertexSelection.GetSelectedVertices())
                {
                    IwVector3d vertexClosestPoint = IwGeometryUtilities.LineClosestPoint(centerPoint, axisToUse, vertex.Point);
                    // Vertices already given a movement by the edge block are not overwritten
                    // here.
                    if (!vertexMovements.ContainsKey(vertex))
                    {
                        vertexMovements.Add(vertex, vertexClosestPoint - vertex.Point);
                    }
                }
            }

            // If neither selection type matches, the dictionary is empty, but a move object is
            // still created and executed, so UndoInternal has something to act on.
            m_moveVerticesCMD = new IwMoveVerticesPMO(vertexMovements, false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovements);

            return new GeomCommandExecutionResult(
                GeomOperationTypes.Topology
                | GeomOperationTypes.Geometry
                | GeomOperationTypes.Topology
                | GeomOperationTypes.All
                | GeomOperationTypes.ControlAndSubD);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Relies on ExecuteInternal having assigned m_moveVerticesCMD; there is no null check
            // here.
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return "Axis Align";
        }
    }
}
