/*
 * Relaxes the selected part of the SubD control mesh by running SubD vertex smoothing over the
 * selection's vertices, optionally against a mesh held as reference geometry. The smoothing
 * returns an edge-keyed offset map. That map is snapped, wrapped in an IwMoveVerticesPMO and
 * applied to the control mesh. UndoInternal reverses the same object, so undo relies on a prior
 * execution. Strength and perimeter options are dialog parameters, while MoveIncrement is a
 * persisted field.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Provide reversible smoothing of vertices in a selection. [SubD command: requires selection]
    /// </summary>
    [PersistedContract("psiw.subcommands.toporelaxcmd", 1)]
    [Serializable]
    public class TopoRelaxCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Labelled Strength in the dialog but passed to SmoothSubDVertices as the pass count. It
        /// is at least 1, defaults to 300 and steps by 5.
        /// </summary>
        [Param(Default = 300, Title = "Strength", Min = 1, Inc = 5)]
        [DialogDefaultable]
        public int SmoothingPasses
        {
            get { return GetValue<int>("SmoothingPasses"); }
            set { SetValue("SmoothingPasses", value); }
        }

        /// <summary>
        /// Passed as the last argument of SmoothSubDVertices; off by default.
        /// </summary>
        [Param(Default = false, Title = "Relax Perimeter")]
        [DialogDefaultable]
        public bool RelaxByVertexEdgePerimeter
        {
            get { return GetValue<bool>("RelaxByVertexEdgePerimeter"); }
            set { SetValue("RelaxByVertexEdgePerimeter", value); }
        }

        /// <summary>
        /// Persisted in slot 1 with a default of 0.02. It is handed to the smoothing alongside the
        /// pass count and is not a dialog parameter.
        /// </summary>
        [PersistedField(1)]
        public double MoveIncrement = 0.02;

        [PersistedField(2)]
        private IwMoveVerticesPMO m_moveVertices;

        public static string GetCommandName()
        {
            return "Relax Selected";
        }

        public static string GetToolTip()
        {
            return "Relaxes selected topology by smoothing. [SubD command: requires selected elements]";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_RelaxSelected_24.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_RelaxSelected_24.png");
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return GetURI32Resource();
        }

        public TopoRelaxCmd(SubDExecutive executive) : base(executive)
        { }

        /// <summary>
        /// Clean up
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    m_moveVertices?.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            var currentSelection = SubDExec.CurrentSelection;
            // With no selection nothing is computed and an error result is returned, so
            // m_moveVertices stays unassigned.
            if (currentSelection == null)
                return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.None);

            // get a hash set of t vertices
            var tverts = new HashSet<IwPolyEdge>();
            SubDExec.ControlMesh.FindTVertices(tverts);

            // collect the unique vertices
            var vertices = currentSelection.GetPolyVertices();

            // smoothing options
            IwMesh refMesh = null;
            // Only a mesh reference container supplies a mesh. Any other reference geometry, or
            // none at all, leaves refMesh null for the smoothing call.
            if (SubDExec.ReferenceGeometry is IwMeshClassReferenceGeometryContainer rgeo)
            {
                refMesh = rgeo.Mesh;
            }

            // Returns the edge-keyed offsets that the move object below applies to the control
            // mesh.
            var directionPointMap = SubDExec.ControlMesh.SmoothSubDVertices(refMesh, vertices, SmoothingPasses,
                MoveIncrement, RelaxByVertexEdgePerimeter);

            m_moveVertices = new IwMoveVerticesPMO(directionPointMap);
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(directionPointMap);
            m_moveVertices.ExecuteCommand(SubDExec.ControlMesh);

            // invalidation
            SubDExec.Invalidate(ValidationTypes.Geometry);
            SubDExec.Invalidate(ValidationTypes.Geometry);

            var result = new GeomCommandExecutionResult(GeomOperationTypes.None |
                                                        GeomOperationTypes.Topology |
                                                        GeomOperationTypes.Topology |
                                                        GeomOperationTypes.Topology |
                                                        GeomOperationTypes.ControlAndSubD |
                                                        GeomOperationTypes.GraphicalChangeOnly);
            return result;
        }

        /// <summary>
        /// Reverses the moves held by m_moveVertices, which only a successful ExecuteInternal
        /// assigns.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_moveVertices.Undo(SubDExec.ControlMesh);
            var result = GeomOperationTypes.None |
                         GeomOperationTypes.Topology |
                         GeomOperationTypes.GraphicalChangeOnly;

            return result;
        }

        public override string GetName()
        {
            return "Relax";
        }
    }
}
