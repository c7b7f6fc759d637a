/*
 * Moves every vertex of the current selection onto a given plane as one undoable command. Each
 * vertex's movement is the result of ProjectPointToPlane with the plane's origin and Z axis, minus
 * the vertex's point. The movements go to an IwMoveVerticesPMO that is executed on the control
 * mesh, then to SubDExec.SnapVerticesToReferenceOrSymmetryPlane.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.toposnapgeometrytoplanecmd", 1)]
    public class TopoSnapGeometryToPlaneCmd : SubDCommand
    {
        [PersistedField(1)]
        IwMoveVerticesPMO m_moveVerticesCMD;

        /// <summary>
        /// The Identity initializer is replaced by the constructor argument; only Origin and ZAxis
        /// are read from it.
        /// </summary>
        [PersistedField(2)]
        IwAxis2Placement m_planeToSnap = IwAxis2Placement.Identity;

        public TopoSnapGeometryToPlaneCmd(SubDExecutive executive, IwAxis2Placement planeToSnap) : base(executive)
        {
            m_planeToSnap = planeToSnap;
        }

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

            // Calls GetPolyVertices on whatever selection type is current, not only a vertex
            // selection.
            IwTArray<IwPolyVertex> selectedIwPolyVertices = SubDExec.CurrentSelection.GetPolyVertices();

            Dictionary<IwPolyVertex, IwVector3d> vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();

            foreach (IwPolyVertex vertex in selectedIwPolyVertices)
            {
                IwVector3d movement = vertex.Point.ProjectPointToPlane(m_planeToSnap.Origin, m_planeToSnap.ZAxis) - vertex.Point;
                // Dictionary.Add throws if the same vertex appears twice in the list.
                vertexMovements.Add(vertex, movement);
            }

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
            // Relies on ExecuteInternal having stored the move; there is no null check here.
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return "SnapGeometryToPlane";
        }
    }
}
