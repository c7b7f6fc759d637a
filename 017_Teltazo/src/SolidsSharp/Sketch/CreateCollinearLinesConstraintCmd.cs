/*
 * Builds Collinear constraints from the gathered edges, tying the first edge in EdgeIDs to each of
 * the others. The current sketch is written to the undo stream before anything changes.
 * BeginExecuteInternal runs next, and EdgeIDs is read only after it. The new constraint ids then
 * go to FinishExecuteInternal as object topology. The static tool tip, name and icon members are
 * what GetURI and GetTypeName return.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createcollinearlinesconstraintcmd", 1)]
    public class CreateCollinearLinesConstraintCmd : AbstractNonInteractiveSketchingCmd
    {
        #region Implementation

        public static string GetToolTip()
        {
            return "Make two lines collinear.";
        }

        public static string GetCommandName()
        {
            return "Collinear";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/collinear_lines_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/collinear_lines_32.png";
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

        public CreateCollinearLinesConstraintCmd()
            : base(null)
        {

        }

        public CreateCollinearLinesConstraintCmd(SketchExecutive executive)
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

            //Edges are picked in reverse order for constraints!
            for (int i = 1; i < EdgeIDs.Size; i++)
            {
                // The loop starts at 1 so EdgeIDs[0] is the anchor of every pair. With edges A, B,
                // C it makes (A,B) and (A,C), which is two constraints. With zero or one edge it
                // makes none, and an empty id list is finished.
                IwSketchConstraint newTangentConstraint = new IwSketchConstraint(IwConstraintType.Collinear, sk,
                    sk.GetEdgeFromGuid(EdgeIDs.FirstElement),
                    sk.GetEdgeFromGuid(EdgeIDs[i]));

                newConstraintIds.Add(newTangentConstraint.UniqueId);
            }

            return FinishExecuteInternal(newConstraintIds, TopologyType.Object);
        }
        #endregion


    }
}
