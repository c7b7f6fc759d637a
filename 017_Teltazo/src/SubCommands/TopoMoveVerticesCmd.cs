/*
 * Applies a caller-supplied set of per-vertex displacements to the control mesh as an undoable
 * command. Movements are kept keyed by vertex unique ID. GetVertexMovements converts any
 * vertex-keyed dictionary into that ID form, then rebuilds a vertex-keyed dictionary by looking
 * each ID up in the current control mesh. ExecuteInternal feeds that rebuilt dictionary to an
 * IwMoveVerticesPMO and to the reference-or-symmetry-plane snap, and UndoInternal reverses the
 * stored move.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.topomoveverticescmd", 1)]
    public class TopoMoveVerticesCmd : SubDCommand
    {
        [PersistedField(1)]
        IwMoveVerticesPMO m_moveVerticesCMD;

        /// <summary>
        /// When non-null, this is converted into m_vertexMovementsID and cleared on the next
        /// GetVertexMovements call.
        /// </summary>
        [PersistedField(2)]
        Dictionary<IwPolyVertex, IwVector3d> m_vertexMovements;

        [PersistedField(3)]
        Dictionary<int, IwVector3d> m_vertexMovementsID;

        private Dictionary<IwPolyVertex, IwVector3d> GetVertexMovements()
        {
            // Conversion happens once per non-null value because the field is nulled afterwards.
            // Duplicate UniqueId values would make Add throw.
            if (m_vertexMovements != null)
            {
                m_vertexMovementsID = new Dictionary<int, IwVector3d>();
                foreach (KeyValuePair<IwPolyVertex, IwVector3d> kVP in m_vertexMovements)
                {
                    m_vertexMovementsID.Add(kVP.Key.UniqueId, kVP.Value);
                }
                m_vertexMovements = null;
            }

            if (m_vertexMovementsID != null)
            {
                // A fresh dictionary is built on each call, so IDs are resolved against the mesh
                // as it is at that moment.
                Dictionary<IwPolyVertex, IwVector3d> vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();
                foreach (KeyValuePair<int, IwVector3d> kVP in m_vertexMovementsID)
                {
                    vertexMovements.Add(SubDExec.ControlMesh.IDMappersGetPolyVertex(kVP.Key), kVP.Value);
                }
                return vertexMovements;
            }
            // Reached only when both fields are null, as they are after Dispose.
            return null;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_moveVerticesCMD != null)
                        m_moveVerticesCMD.Dispose();
                    
                    m_vertexMovements = null;
                    m_vertexMovementsID = null;
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// This form passes an empty dictionary, so executing it moves nothing.
        /// </summary>
        public TopoMoveVerticesCmd(SubDExecutive executive) : this(executive, new Dictionary<int, IwVector3d>()) { }
        public TopoMoveVerticesCmd(SubDExecutive executive, Dictionary<int, IwVector3d> vertexMovements) : base(executive)
        {
            m_vertexMovementsID = vertexMovements;
            // The return value is discarded here; the call only brings the fields into their
            // ID-keyed form.
            GetVertexMovements();
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);
            SubDExec.Invalidate(ValidationTypes.Geometry);

            Dictionary<IwPolyVertex, IwVector3d> vertexMovements = GetVertexMovements();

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
            // Relies on ExecuteInternal having assigned m_moveVerticesCMD.
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return "Move Vertices";
        }
    }
}
