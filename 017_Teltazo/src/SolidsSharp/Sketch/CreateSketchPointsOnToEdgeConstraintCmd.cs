using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
   /// <summary>
   /// Represents a command to create a constaint that for each IwSketchVertex one per IwSketchVertex in the selected IwSketchVertices,
   /// one or more IwSketchVertex types can be constrainted kConstraintOnEdge relative to the selected IwSketchEdge
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.solidsharp.sketch.createsketchpointsontoedgeconstraintcmd", 1)]
   public class CreateSketchPointsOnToEdgeConstraintCmd : AbstractPointCollectionCreateConstraintCmd
   {
      /// <summary>
      /// Gets the ToolTip of the SketchCreateOnToEdgeConstraintCmd
      /// </summary>
      /// <returns>ToolTip of the SketchCreateOnToEdgeConstraintCmd</returns>
      public static string GetToolTip()
      {
         return "Constrain one or more vertices onto the selected edge";
      }

      /// <summary>
      /// Gets the command name of the SketchCreateOnToEdgeConstraintCmd
      /// </summary>
      /// <returns>command name of the SketchCreateOnToEdgeConstraintCmd</returns>
      public static string GetCommandName()
      {
         return "OnTo Line";
      }

      /// <summary>
      /// Returns path to the png resource that is to be used for the button on the 
      /// command prompt
      /// </summary>
      /// <returns> path to the png resource</returns>
      public static string GetURI24Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/onto_edge_constraint_32.png";
      }

      /// <summary>
      /// DOEC still using 32px image, and not the correct 24px one
      /// </summary>
      /// <returns></returns>
      public static string GetURI32Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/onto_edge_constraint_32.png";
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchPointsOnToEdgeConstraintCmd" /> class.
      /// </summary>
      public CreateSketchPointsOnToEdgeConstraintCmd()
         : base(null)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchPointsOnToEdgeConstraintCmd" /> class.
      /// </summary>
      /// <param name="executive">The executive.</param>
      public CreateSketchPointsOnToEdgeConstraintCmd(SketchExecutive executive)
         : base(executive)
      {
      }

      /// <summary>
      /// Performs teh GetTypeName operation.
      /// </summary>
      /// <returns>System.String.</returns>
      public override string GetTypeName()
      {
         return CreateSketchPointsOnToEdgeConstraintCmd.GetCommandName();
      }

      /// <summary>
      /// Performs the GetURI operation.
      /// </summary>
      /// <returns>System.Uri.</returns>
      public override System.Uri GetURI()
      {
         return new System.Uri(CreateSketchPointsOnToEdgeConstraintCmd.GetURI24Resource());
      }

      /// <summary>
      /// Executes this instance.
      /// </summary>
      /// <returns>GeomCommandExecution.</returns>
      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         IwSketch sketch = SketchExec.Sketch;

         this.WriteSketchToUndoStream(sketch);

         IwTArray<Guid> newSelIds = new IwTArray<Guid>();

         // Every selected vertex is constrained to the first selected edge only.
         foreach (Guid vertexID in this.VertIDs)
         {
            IwSketchEdge edge = sketch.GetEdgeFromGuid(this.EdgeIDs.FirstElement);

            // Lines get an OnEdge constraint, while circles and arcs get OnArc. Any other edge
            // type adds nothing for that vertex.
            if (edge is IwSketchLineEdge)
            {
               // A value of -1.0 with false leaves the position along the edge unfixed. The
               // midpoint commands instead pass 0.5 with true.
               IwSketchConstraint constraint =
                  new IwSketchConstraint(IwConstraintType.PointOn,
                                         sketch,
                                         sketch.GetVertexFromGuid(vertexID),
                                         edge,
                                         -1.0, 
                                         false);

               if (constraint != null)
               {
                  newSelIds.Add(constraint.UniqueGUID);
               }
            }

            if (edge is IwSketchCircleEdge || edge is IwSketchArcEdge)
            {
               IwSketchConstraint constraint =
                  new IwSketchConstraint(IwConstraintType.PointOn,
                                         sketch,
                                         sketch.GetVertexFromGuid(vertexID),
                                         edge,
                                         -1.0, 
                                         false);

               if (constraint != null)
               {
                  newSelIds.Add(constraint.UniqueGUID);
               }
            }
         }

         return FinishExecuteInternal(newSelIds, TopologyType.Vertex);
      }

      /// <summary>
      /// Indicates whether this instance can be updatein place.
      /// </summary>
      /// <returns><c>true</c> if this instance can be updated in place, <c>false</c> otherwise</returns>
      protected override bool CanUpdateInPlace()
      {
         // This reports that in-place update is supported, yet UpdateInPlace always asserts and
         // returns kOperationFailed.
         return true;
      }

      /// <summary>
      /// Updates the in place.
      /// </summary>
      /// <returns>GeomOperationTypes.</returns>
      protected override GeomOperationTypes UpdateInPlace()
      {
         IwAssert.Fails();
         
         return GeomOperationTypes.Error;
      }
   }
}
