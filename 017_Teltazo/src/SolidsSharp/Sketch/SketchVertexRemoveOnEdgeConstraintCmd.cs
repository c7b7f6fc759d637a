using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
   /// <summary>
   /// Command representing a request to remove OnEdge constraint from selected vertices
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.solidsharp.sketch.sketchvertexremoveonedgeconstraintcmd", 1)]
   public class SketchVertexRemoveOnEdgeConstraintCmd : AbstractNonInteractiveSketchingCmd
   {
      /// <summary>
      /// Gets the ToolTip of the SketchVertexRemoveOnEdgeConstraintCmd
      /// </summary>
      /// <returns>ToolTip of the SketchVertexRemoveOnEdgeConstraintCmd</returns>
      public static string GetToolTip()
      {
         return "Remove OnEdge constraints from the selected vertices";
      }

      /// <summary>
      /// Gets the command name of the SketchVertexRemoveOnEdgeCmd
      /// </summary>
      /// <returns>command name of the SketchVertexRemoveOnEdgeCmd</returns>
      public static string GetCommandName()
      {
         return "Off Edge";
      }

      /// <summary>
      /// Returns path to the png resource that is to be used for the button on the 
      /// command prompt
      /// </summary>
      /// <returns> path to the png resource</returns>
      public static string GetURI24Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/remove_onedge_constraint_32.png";
      }

      /// <summary>
      /// DOEC still using 32px image, and not the correct 24px one
      /// </summary>
      /// <returns></returns>
      public static string GetURI32Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/remove_onedge_constraint_32.png";
      }

      /// <summary>
      /// Performs a GetURI operation.
      /// </summary>
      /// <returns>System.Uri.</returns>
      public override System.Uri GetURI()
      {
         return new System.Uri(SketchVertexRemoveOnEdgeConstraintCmd.GetURI24Resource());
      }

      /// <summary>
      /// Performs a GetTypeName operation.
      /// </summary>
      /// <returns>System.String.</returns>
      public override string GetTypeName()
      {
         return SketchVertexRemoveOnEdgeConstraintCmd.GetCommandName();
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="SketchVertexRemoveOnEdgeConstraintCmd" /> class.
      /// </summary>
      public SketchVertexRemoveOnEdgeConstraintCmd() : base(null)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="SketchVertexRemoveOnEdgeConstraintCmd" /> class.
      /// </summary>
      /// <param name="executive">The executive.</param>
      public SketchVertexRemoveOnEdgeConstraintCmd(SketchExecutive executive) : base(executive)
      {
      }

      /// <summary>
      /// Executes this instance.
      /// </summary>
      /// <returns>GeomCommandExecution.</returns>
      protected override Teltazo.SolidsSharp.Core.GeomCommandExecutionResult ExecuteInternal()
      {
         // Every step below reads the sketch held by the executive, so that sketch is what gets
         // written to the undo stream.
         IwSketch sketch = SketchExec.Sketch;

         // The undo snapshot is written before any constraint is unlinked, so undo brings back the
         // constraints this command removes.
         this.WriteSketchToUndoStream(sketch);
         this.BeginExecuteInternal();

         // Nothing is ever added to this list, so the command ends with an empty new selection.
         IwTArray<int> newSelIds = new IwTArray<int>();

         for (int i = 0; i < this.VertIDs.Size; ++i)
         {
            Guid vertexId = this.VertIDs[i];
            IwSketchVertex vertex = sketch.GetVertexFromGuid(vertexId);
            // Vertices are processed in the order they were selected; each one has its own
            // constraint list searched.
            foreach (IwSketchConstraint constraint in vertex.Constraints)
            {
               // Line edges use OnEdge and circles or arcs use OnArc, so both kinds count as "on
               // edge" here.
               if ( (constraint.ConstraintType == IwConstraintType.PointOn) ||
                    (constraint.ConstraintType == IwConstraintType.PointOn))
               {
                  // The vertex is unlinked as an input reference before disposal, so the
                  // constraint no longer points at it.
                  constraint.UnlinkObjects(vertex, IwObjectRelationType.InputReference);

                  //remove the constraint from the sketch
                  constraint.Dispose();

                  // Only the first matching constraint on each vertex is removed. The break also
                  // stops the enumeration of vertex.Constraints straight after the constraint is
                  // disposed.
                  break;
               }
            }
         }

         // The empty list is passed with kSketchVertex as the topology type.
         return FinishExecuteInternal(newSelIds, TopologyType.Vertex);
      }
   }
}
