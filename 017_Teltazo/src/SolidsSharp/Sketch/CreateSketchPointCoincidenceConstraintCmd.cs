using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{

   /// <summary>
   /// Command representing request to create a IwSketchConstraint of type
   /// kConstraintCoincident between vertices
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.solidsharp.sketch.createsketchpointcoincidenceconstraintcmd", 1)]
   public class CreateSketchPointCoincidenceConstraintCmd : AbstractNonInteractiveSketchingCmd
   {
        /// <summary>
        /// Gets the ToolTip of the SketchCoincidentConstraintCmd
        /// </summary>
        /// <returns>ToolTip of the SketchCoincidentConstraintCmd</returns>
        public static string GetToolTip()
      {
         return "Constrain one or more vertices to be coincident";
      }

      /// <summary>
      /// Gets the command name of the SketchCoincidentConstraintCmd
      /// </summary>
      /// <returns>command name of the SketchCoincidentConstraintCmd</returns>
      public static string GetCommandName()
      {
         return "To Point";
      }

      /// <summary>
      /// Returns path to the png resource that is to be used for the button on the 
      /// command prompt
      /// </summary>
      /// <returns> path to the png resource</returns>
      public static string GetURI24Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/point_coincident_constraint_32.png";
      }

      /// <summary>
      /// DOEC still using 32px image, and not the correct 24px one
      /// </summary>
      /// <returns></returns>
      public static string GetURI32Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/point_coincident_constraint_32.png";
      }

      /// <summary>
      /// Performs a GetURI operation.
      /// </summary>
      /// <returns>System.Uri.</returns>
      public override System.Uri GetURI()
      {
         return new System.Uri(CreateSketchPointCoincidenceConstraintCmd.GetURI24Resource());
      }

      /// <summary>
      /// Performs a GetTypeName operation.
      /// </summary>
      /// <returns>System.String.</returns>
      public override string GetTypeName()
      {
         return CreateSketchPointCoincidenceConstraintCmd.GetCommandName();
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchPointCoincidenceConstraintCmd" /> class.
      /// </summary>
      public CreateSketchPointCoincidenceConstraintCmd() : base(null)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchPointCoincidenceConstraintCmd" /> class.
      /// </summary>
      /// <param name="executive">The executive.</param>
      public CreateSketchPointCoincidenceConstraintCmd(SketchExecutive executive) : base(executive)
      {
      }

      /// <summary>
      /// Executes this instance.
      /// </summary>
      /// <returns>GeomCommandExecution.</returns>
      protected override Teltazo.SolidsSharp.Core.GeomCommandExecutionResult ExecuteInternal()
      {
         // The sketch comes from the executive; the selection comes from VertIDs.
         IwSketch sketch = SketchExec.Sketch;

         // The snapshot comes first, so undo removes every coincidence constraint created below.
         this.WriteSketchToUndoStream(sketch);
         this.BeginExecuteInternal();

         IwTArray<int> newSelIds = new IwTArray<int>();

         // The loop starts at 1 because VertIDs[0] is the anchor. Every other vertex is made
         // coincident with it, so N vertices give N-1 constraints. With one vertex, or none,
         // nothing is created.
         for (int i = 1; i < this.VertIDs.Size; ++i)
         {
            Guid vertexId = this.VertIDs[i];

            // The anchor is passed first and the other vertex second, for each pair.
            IwSketchConstraint constraint =
               new IwSketchConstraint(IwConstraintType.PointsCoincident,
                                      sketch,
                                      sketch.GetVertexFromGuid(VertIDs[0]),
                                      sketch.GetVertexFromGuid(vertexId));

            // The new constraints become the selection, not the vertices.
            newSelIds.Add(constraint.UniqueId);
         }

         return FinishExecuteInternal(newSelIds, TopologyType.Vertex);
      }
   }
}
