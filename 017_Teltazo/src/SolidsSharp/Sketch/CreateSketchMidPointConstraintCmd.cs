using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
   /// <summary>
   /// Command representing request to constrain a selected sketch vertex
   /// to the middle of a selected sketch edge
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.solidsharp.sketch.createsketchmidpointconstraintcmd", 1)]
   public class CreateSketchMidPointConstraintCmd : AbstractPointCollectionCreateConstraintCmd
   {
      /// <summary>
      /// Gets the ToolTip of the SketchMidPointConstraintCmd
      /// </summary>
      /// <returns>ToolTip of the SketchMidPointConstraintCmd</returns>
      public static string GetToolTip()
      {
         return "Set a Point as the MidPoint of a Line";
      }

      /// <summary>
      /// Gets the command name of the SketchMidPointConstraintCmd
      /// </summary>
      /// <returns>command name of the SketchMidPointConstraintCmd</returns>
      public static string GetCommandName()
      {
         return "Mid Point";
      }

      /// <summary>
      /// Returns path to the png resource that is to be used for the button on the 
      /// command prompt
      /// </summary>
      /// <returns> path to the png resource</returns>
      public static string GetURI24Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/midpoint_constraint_32.png";
      }

      /// <summary>
      /// DOEC still using 32px image, and not the correct 24px one
      /// </summary>
      /// <returns></returns>
      public static string GetURI32Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/midpoint_constraint_32.png";
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchMidPointConstraintCmd" /> class.
      /// </summary>
      public CreateSketchMidPointConstraintCmd() : base(null)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchMidPointConstraintCmd" /> class.
      /// </summary>
      /// <param name="executive">The executive.</param>
      public CreateSketchMidPointConstraintCmd(SketchExecutive executive) : base(executive)
      {
      }

      /// <summary>
      /// Performs the GetTypeName operation.
      /// </summary>
      /// <returns>System.String.</returns>
      public override string GetTypeName()
      {
         return CreateSketchMidPointConstraintCmd.GetCommandName();
      }

      /// <summary>
      /// Performs the GetURI operation.
      /// </summary>
      /// <returns>System.Uri.</returns>
      public override System.Uri GetURI()
      {
         return new System.Uri(CreateSketchMidPointConstraintCmd.GetURI24Resource());
      }

      /// <summary>
      /// Executes this instance.
      /// </summary>
      /// <returns>GeomCommandExecution.</returns>
      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         IwSketch sketch = SketchExec.Sketch;
         // The snapshot is taken before the constraint is added.
         this.WriteSketchToUndoStream(sketch);

         // Only the first selected vertex and the first selected edge are used. Any other
         // selection is ignored.
         IwSketchConstraint constraint = new IwSketchConstraint(IwConstraintType.PointOn,
                                               sketch,
                                               sketch.GetVertexFromGuid(VertIDs[0]),
                                               sketch.GetEdgeFromGuid(EdgeIDs[0]),
                                               0.5,
                                               true);

         // Value and ValueIsConstant are set to the same 0.5 and true already passed to the
         // constructor.
         constraint.Value = 0.5;
         constraint.ValueIsConstant = true;

         return FinishExecuteInternal(constraint.UniqueId, TopologyType.Vertex);
      }
   }
}
