/*
 * Relaxes the selected control-mesh vertices by smoothing them, optionally against a reference
 * mesh, and moves them in one undoable move operation. ExecuteInternal gets target positions from
 * SmoothSubDVertices using SmoothingPasses, MoveIncrement and RelaxByVertexEdgePerimeter. It snaps
 * them to reference geometry or the symmetry plane and executes the move, which UndoInternal
 * reverts. SmoothingPasses and RelaxByVertexEdgePerimeter are stored as named parameter values
 * with dialog defaults, while MoveIncrement is a plain field.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using System;
using System.Collections.Generic;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Command object that implements topology relax.
    /// </summary>
    [Serializable()]
    public class TopoRelaxCmd : InteractiveCommand
    {
        /// <summary>
        /// Created on each execute. UndoInternal dereferences it, so undo must follow an execute.
        /// </summary>
        private IwMoveVerticesPMO m_moveVertices;

        /// <summary>
        /// Initializes a new instance of the <see cref="TopoRelaxCmd"/> class.
        /// </summary>
        /// <param name="executive">The <see cref="GeomObject"/> to which this
        /// command belongs.</param>
        public TopoRelaxCmd(SubDExecutive executive)
          : base(executive)
        {
        }

        /// <summary>
        /// Dispose of member objects.
        /// </summary>
        /// <param name="disposing">True if called by Dispose().</param>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (null != m_moveVertices)
                        m_moveVertices.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Copy operation required by the <see cref="GeomCommand"/> base class.
        /// </summary>
        /// <returns>A copy of the current command.</returns>
        public override AbstractSubObjectCommand Copy()
        {
            var result = new TopoRelaxCmd(this.SubDExec);
            // A copy carries over MoveIncrement and SmoothingPasses from this command.
            result.MoveIncrement = MoveIncrement;
            result.SmoothingPasses = SmoothingPasses;
            return result;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            AbstractPolySelection selection = SubDExec.CurrentSelection;
            // With no selection there is nothing to relax, so the command reports an error and
            // leaves the mesh unchanged.
            if (null == selection)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);
            }
            #region get null rings where edges meet faces in a T configuration
            HashSet<IwPolyEdge> T = new HashSet<IwPolyEdge>();
            SubDExec.ControlMesh.FindTVertices(T);
            #endregion
            IwTArray<IwPolyVertex> targetPoints = selection.GetPolyVertices();
            IwTArray<IwPolyEdge> targetEdges = new IwTArray<IwPolyEdge>();

            #region smooth selected sub D vertices
            // refMesh stays null unless the reference geometry is a mesh container, in which case
            // smoothing uses that container's mesh.
            IwMesh refMesh = null;
            var refGeo = SubDExec.ReferenceGeometry as IwMeshClassReferenceGeometryContainer;
            if (null != refGeo) refMesh = refGeo.Mesh;
            var pntsToMove = SubDExec.ControlMesh.SmoothSubDVertices(refMesh, targetPoints, this.SmoothingPasses,
                MoveIncrement, this.RelaxByVertexEdgePerimeter);
            #endregion
            m_moveVertices = new IwMoveVerticesPMO(pntsToMove, createOnlyForCompatibility: false);
            // Snapping works on pntsToMove after the move operation is built from it and before
            // that operation executes.
            this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(pntsToMove);
            m_moveVertices.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.Invalidate(ValidationTypes.FFA);
            SubDExec.Invalidate(ValidationTypes.MeshNonTopology);
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_moveVertices.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.RelaxSelected;
        }

        /// <summary>
        /// Number of smoothing passes handed to SmoothSubDVertices. The parameter defaults to 300,
        /// with a minimum of 1 and an increment of 5.
        /// </summary>
        [Param(Title = "SmoothingPasses", Default = 300, Min = 1, Inc = 5), DialogDefaultable]
        public int SmoothingPasses
        {
            get { return GetValue<int>("SmoothingPasses"); }
            // SetValue stores under the same key the getter reads, so the two strings must match
            // exactly.
            set { SetValue("SmoothingPasses", value, true); }
        }

        [Param(Title = "RelaxByVertexEdgePerimeter", Default = false)]
        [DialogDefaultable]
        public bool RelaxByVertexEdgePerimeter
        {
            get { return GetValue<bool>("RelaxByVertexEdgePerimeter"); }
            set { SetValue("RelaxByVertexEdgePerimeter", value, true); }
        }
        /// <summary>
        /// Step size handed to SmoothSubDVertices. It is a plain field rather than a value stored
        /// through GetValue/SetValue, so Copy sets it explicitly.
        /// </summary>
        public double MoveIncrement = 0.02;
    }
}
