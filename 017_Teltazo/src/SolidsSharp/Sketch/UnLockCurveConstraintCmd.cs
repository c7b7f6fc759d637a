/*
 * Removes LockDown constraints from each gathered edge. The sketch is written to the undo stream
 * first, and BeginExecuteInternal runs before EdgeIDs is read. No constraint is created, so an
 * empty id list is passed to FinishExecuteInternal with object topology.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.unlockcurveconstraintcmd", 1)]
    public class UnLockCurveConstraintCmd : AbstractNonInteractiveSketchingCmd
    {
        #region Implementation

        public static string GetToolTip()
        {
            return "Remove the lock from the selected curve and allow it to move freely.";
        }

        public static string GetCommandName()
        {
            return "UnLock Curve";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/Unlock_line_constraint_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/Unlock_line_constraint_32.png";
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

        public UnLockCurveConstraintCmd()
            : base(null)
        {

        }

        public UnLockCurveConstraintCmd(SketchExecutive executive)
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

        
                for (int i = 0; i < EdgeIDs.Size; i++)
                {
                    var newEdgeGuid = EdgeIDs[i];
                    var edge = sk.GetEdgeFromGuid(newEdgeGuid);
                    // Matching constraints are gathered into a separate array and removed in a
                    // second loop, so edge.Constraints is not changed while it is being
                    // enumerated.
                    var edgeConstraints = new IwTArray<IwSketchConstraint>();
                    foreach (var existingC in edge.Constraints)
                    {
                        if (existingC.ConstraintType == IwConstraintType.LockDown ||
                            existingC.ConstraintType == IwConstraintType.LockDown)
                        {
                            edgeConstraints.Add(existingC);
                        }
                    }

                    foreach (var existingC in edgeConstraints)
                    {
                        // Each constraint is unlinked from this edge before it is disposed. An
                        // edge with no LockDown constraint leaves the sketch unchanged.
                        existingC.UnlinkObjects(edge);
                        existingC.Dispose();
                    }

                }
            // newConstraintIds is never filled here because this command only removes constraints.
            return FinishExecuteInternal(newConstraintIds, TopologyType.Object);
        }
        #endregion


    }
}
