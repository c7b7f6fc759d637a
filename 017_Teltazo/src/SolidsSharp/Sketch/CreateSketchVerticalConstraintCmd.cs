/*
 * Applies Vertical constraints, either pairing selected vertices with the first one or
 * constraining each edge on its own. The undo stream receives a copy of the sketch before any
 * change. BeginExecuteInternal runs before VertIDs and EdgeIDs are read. Created ids are handed to
 * FinishExecuteInternal as object topology.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createsketchverticalconstraintcmd", 1)]
    public class CreateSketchVerticalConstraintCmd : AbstractNonInteractiveSketchingCmd
    {
        #region Implementation

        public static string GetToolTip()
        {
            return "Make Vertical";
        }

        public static string GetCommandName()
        {
            return "Vertical";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/vertical_constraint_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/vertical_constraint_32.png";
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

        public CreateSketchVerticalConstraintCmd() : base(null)
        {

        }

        public CreateSketchVerticalConstraintCmd(SketchExecutive executive) : base(executive)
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
            
            // Vertex pairs need at least two vertices. VertIDs[0] is paired with each later
            // vertex, so V0, V1, V2 make (V0,V1) and (V0,V2).
            if (VertIDs.Size > 1)
            {
                for (int i = 1; i < VertIDs.Size; i++)
                {                    
                    IwSketchConstraint newVerticalConstraint = new IwSketchConstraint(IwConstraintType.VerticalConstraint, sk,
                        sk.GetVertexFromGuid(VertIDs[0]), sk.GetVertexFromGuid(VertIDs[i]));
                    newConstraintIds.Add(newVerticalConstraint.UniqueId);
                }
            }
            else
            {
                // Used when there are zero or one vertex ids, so a lone vertex is dropped and only
                // edges count. Each edge becomes its own constraint: two edges give two ids, and
                // none gives an empty list.
                for (int i = 0; i < EdgeIDs.Size; i++)
                {                    
                    IwSketchConstraint newVerticalConstraint = new IwSketchConstraint(IwConstraintType.VerticalConstraint, sk, sk.GetEdgeFromGuid(EdgeIDs[i]));
                    newConstraintIds.Add(newVerticalConstraint.UniqueId);
                }
            }


            return FinishExecuteInternal(newConstraintIds, TopologyType.Object);
        }
        #endregion


    }
}
