/*
 * Makes one Perpendicular constraint between the first and last entries of EdgeIDs. The sketch is
 * saved to the undo stream before BeginExecuteInternal runs and the edges are looked up. Unlike
 * the sibling commands, it returns a single constraint id rather than a list.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createsketchperpendicularconstraintcmd", 1)]
    public class CreateSketchPerpendicularConstraintCmd : AbstractNonInteractiveSketchingCmd
    {
        #region Implementation

        public static string GetToolTip()
        {
            return "Make Perpendicular";
        }

        public static string GetCommandName()
        {
            return "Perpendicular";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/make_perpendicular_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/make_perpendicular_32.png";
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

        public CreateSketchPerpendicularConstraintCmd()
            : base(null)
        {

        }

        public CreateSketchPerpendicularConstraintCmd(SketchExecutive executive)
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


            // Only the two ends of EdgeIDs are used. With edges A, B, C the constraint joins A and
            // C, and B takes no part. With exactly one entry, FirstElement and LastElement name
            // the same edge.
            IwSketchConstraint newSketchConstraint = new IwSketchConstraint(IwConstraintType.Perpendicular, sk,
                sk.GetEdgeFromGuid(EdgeIDs.FirstElement), sk.GetEdgeFromGuid(EdgeIDs.LastElement));


            // This FinishExecuteInternal call takes the one new constraint id directly instead of
            // an id array.
            return FinishExecuteInternal(newSketchConstraint.UniqueId, TopologyType.Object);
        }
        #endregion


    }
}
