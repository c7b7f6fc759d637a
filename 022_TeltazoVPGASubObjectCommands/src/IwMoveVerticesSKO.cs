/*
 * Moves a set of sketch vertices by given offsets and keeps the move only if the sketch's
 * constraints still converge afterward. Execute and Update both move the vertices through the base
 * class, which logs each vertex's prior position so that UndoVertexMovement can put it back.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwMoveVerticesSKO : IwSketchingOperation
    {
        [NonSerialized]
        //used for creation of the command, to avoid re-calculations.
        public Dictionary<IwSketchVertex, IwVector3d> m_vertexMovements;

        public IwMoveVerticesSKO(Dictionary<IwSketchVertex, IwVector3d> vertexMovements)
            : base()
		{
            // The dictionary is copied, so later changes to the caller's dictionary do not alter
            // the command.
            if (vertexMovements != null)
                m_vertexMovements = new Dictionary<IwSketchVertex, IwVector3d>(vertexMovements);
            else m_vertexMovements = null;
        }

        //============================================================
        // Functions to override from base
        //============================================================
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            MoveVertices(m_vertexMovements);
            UpdateAndUndoIfFails(sketch);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwSketch sketch)
        {
            // Update first restores the logged positions, so offsets always apply to the original
            // points. A vertex at (0,0,0) with offset (1,0,0) ends at (1,0,0) after any number of
            // updates, not at (2,0,0).
            UndoVertexMovement(sketch);
            MoveVertices(m_vertexMovements);
            UpdateAndUndoIfFails(sketch);
            return IwModelerErrorCodes.Success;
        }

        private void UpdateAndUndoIfFails(IwSketch sketch)
        {
            sketch.UpdateCurves(false);
            // If the constraints do not converge, the vertices go back to their logged positions.
            // Success is returned in both cases.
            if (!sketch.ConstraintsConverge)
            {
                UndoVertexMovement(sketch);
            }
        }
    }
}
