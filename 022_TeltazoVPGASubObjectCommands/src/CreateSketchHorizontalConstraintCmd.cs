/*
 * Adds a horizontal constraint to the executive's sketch through an
 * IwCreateSketchHorizontalConstraintSKO, either on one edge or on a set of vertices. Each of the
 * two constructors fills one of these inputs. ExecuteInternal picks the form from VertIDs, and
 * UpdateInPlace re-applies the stored operation. UndoInternal reverses the operation and clears
 * it, so it needs a prior execute.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Linq;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;
using IW = Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.UI;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class CreateSketchHorizontalConstraintCmd : AbstractSketchingCmd
    {
        #region Command Parameter

        public int EdgeID
        {
            get
            {
                return m_edgeID;
            }
            set
            {
                m_edgeID = value;
            }
        }
        public IwTArray<int> VertIDs
        {
            get
            {
                return m_vertIDs;
            }
            set
            {
                m_vertIDs = value;
            }
        }

        #endregion

        private int m_edgeID;  
        private IwTArray<int> m_vertIDs; 
        private IwCreateSketchHorizontalConstraintSKO m_createSketchHorizontalConstraintSKO;


        /// <summary>
        /// Edge form. VertIDs starts as an empty array, so ExecuteInternal takes the edge branch.
        /// </summary>
        public CreateSketchHorizontalConstraintCmd(SketchExecutive executive, int edge) : base(executive)
        {

            this.SketchInViewPlane = false;
            this.SketchInConstructionPlane = true;

            m_edgeID = edge;
            m_vertIDs = new IwTArray<int>();
        }
        /// <summary>
        /// Vertex form. EdgeID is left at its default of zero.
        /// </summary>
        public CreateSketchHorizontalConstraintCmd(SketchExecutive executive, IwTArray<int> verts) : base(executive)
        {

            this.SketchInViewPlane = false;
            this.SketchInConstructionPlane = true;

            m_vertIDs = verts;
        }

        public override AbstractSubObjectCommand Copy()
        {
            // The copy is built in edge form and then given this command's VertIDs, so the input
            // that drove this command also drives the copy. CopyTo carries base state.
            var copy = new CreateSketchHorizontalConstraintCmd(this.SketchExec, this.EdgeID);
            copy.VertIDs = this.VertIDs;

            CopyTo(copy);
            return copy;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch theIwSketch = this.SketchExec.Sketch;
            // A vertex list of nonzero size selects the vertex form, and Size zero falls back to
            // EdgeID. Example: VertIDs {4, 9} has Size 2, so the vertex form is built and EdgeID
            // is ignored.
            if (VertIDs?.Size != 0)
            {
                m_createSketchHorizontalConstraintSKO = new IwCreateSketchHorizontalConstraintSKO(VertIDs);
            }
            else
            {
                m_createSketchHorizontalConstraintSKO = new IwCreateSketchHorizontalConstraintSKO(EdgeID);
            }
            m_createSketchHorizontalConstraintSKO.ExecuteCommand(theIwSketch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All); ;
        }

        protected override Boolean CanUpdateInPlace()
        {
            return true;
        }

        protected override GeomOperationTypes UpdateInPlace()
        {
            // Re-applies the stored operation only when one exists. Control, SubD and geometry
            // changes are reported either way.
            if (m_createSketchHorizontalConstraintSKO != null)
            {
                m_createSketchHorizontalConstraintSKO.Update(this.SketchExec.Sketch);
            }


            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverses the operation from ExecuteInternal, then clears it, so UpdateInPlace does
            // nothing until the next execute.
            m_createSketchHorizontalConstraintSKO.Undo(this.SketchExec.Sketch);
            m_createSketchHorizontalConstraintSKO = null;
            return GeomOperationTypes.All;
        }
    }
}
