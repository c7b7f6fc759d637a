/*
 * Locks each gathered edge by giving it its own LockDown constraint. As in the other sketch
 * constraint commands here, the sketch is saved to the undo stream first. BeginExecuteInternal
 * then runs, and the loop reads EdgeIDs afterwards. All new constraint ids are collected and
 * passed to FinishExecuteInternal with object topology.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createsketchlockdowncurveconstraintcmd", 1)]
    public class CreateSketchLockDownCurveConstraintCmd : AbstractNonInteractiveSketchingCmd
    {
        #region Implementation

        public static string GetToolTip()
        {
            return "Fix (lock) the line to a given orientation in space while allowing vertices to move along the line.";
        }

        public static string GetCommandName()
        {
            return "Lock Curve";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/fixed_line_constraint_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/fixed_line_constraint_32.png";
        }

        #endregion

        #region Overriden Members

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        #endregion

        #region Constructors

        public CreateSketchLockDownCurveConstraintCmd()
            : base(null)
        {

        }

        public CreateSketchLockDownCurveConstraintCmd(SketchExecutive executive)
            : base(executive)
        {

        }
        #endregion

        #region Overriden Methods

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sk = SketchExec.Sketch;

            //First save and write to the Undo stream	
            WriteSketchToUndoStream(sk);

            BeginExecuteInternal();
            var newConstraintIds = new IwTArray<int>();

            for (int i = 0; i < EdgeIDs.Size; i++) //edges are in reverse order
            {
                var newEdgeGuid = EdgeIDs[i];

                var edge = sk.GetEdgeFromGuid(newEdgeGuid);
                // Each edge is constrained on its own, so the order of EdgeIDs does not change the
                // outcome. Four edges give four LockDown constraints, and an empty EdgeIDs gives
                // an empty id list.
                IwSketchConstraint newLDCL = new IwSketchConstraint(IwConstraintType.LockDown, sk, edge);
                newConstraintIds.Add(newLDCL.UniqueId);
            }
            return FinishExecuteInternal(newConstraintIds, TopologyType.Object);
        }
        #endregion


    }
}
