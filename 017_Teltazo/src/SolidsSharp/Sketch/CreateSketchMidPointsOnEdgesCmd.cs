using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
   /// <summary>
   /// Command representing request to create midpoint vertices on the
   /// selected sketch edges and constrain them to those edges
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.solidsharp.sketch.createsketchmidpointsonedgescmd", 1)]
   public class CreateSketchMidPointsOnEdgesCmd : AbstractPointCollectionCreateConstraintCmd
   {
      /// <summary>
      /// Gets the ToolTip of the SketchMidPointsOnEdgesCmd
      /// </summary>
      /// <returns>ToolTip of the SketchMidPointsOnEdgesCmd</returns>
      public static string GetToolTip()
      {
         return "Create midpoints on selected edges";
      }

      /// <summary>
      /// Gets the command name of the SketchMidPointsOnEdgesCmd
      /// </summary>
      /// <returns>command name of the SketchMidPointsOnEdgesCmd</returns>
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
         return "avares://PowerSurfacingStudio/Resources/Sketch/edge_midpoints_32.png";
      }

      /// <summary>
      /// DOEC still using 32px image, and not the correct 24px one
      /// </summary>
      /// <returns></returns>
      public static string GetURI32Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/edge_midpoints_32.png";
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchMidPointsOnEdgesCmd" /> class.
      /// </summary>
      public CreateSketchMidPointsOnEdgesCmd() : base(null)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchMidPointsOnEdgesCmd" /> class.
      /// </summary>
      /// <param name="executive">The executive.</param>
      public CreateSketchMidPointsOnEdgesCmd(SketchExecutive executive) : base(executive)
      {
      }

      /// <summary>
      /// Performs the GetTypeName operation.
      /// </summary>
      /// <returns>System.String.</returns>
      public override string GetTypeName()
      {
         return CreateSketchMidPointsOnEdgesCmd.GetCommandName();
      }

      /// <summary>
      /// Performs the GetURI operation.
      /// </summary>
      /// <returns>System.Uri.</returns>
      public override System.Uri GetURI()
      {
         return new System.Uri(CreateSketchMidPointsOnEdgesCmd.GetURI24Resource());
      }

      /// <summary>
      /// Executes this instance.
      /// </summary>
      /// <returns>GeomCommandExecution.</returns>
      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         IwSketch sketch = SketchExec.Sketch;
         // The snapshot is taken before any vertex or constraint is created.
         this.WriteSketchToUndoStream(sketch);

         // The edges come from the live selection and not from EdgeIDs.
         IwTArray<IwSketchEdge> edges = SketchExec.GetSelectedSketchEdges();

         IwTArray<int> newSelIDs = new IwTArray<int>();
         foreach (IwSketchEdge edge in edges)
         {
            // The midpoint is taken from the chord between the endpoints. For (0,0) to (4,2) it is
            // (2,1). For an arc this point is not on the curve, and the solver moves it onto the
            // arc.
            IwVector3d midPoint = (edge.StartPoint + edge.EndPoint) / 2;
            IwSketchVertexCreationInfo vertexInfo = new IwSketchVertexCreationInfo(midPoint,
                                                        edge.UniqueGUID,
                                                        TopologyType.Unknown);
            // An existing vertex at this position may be reused rather than duplicated.
            IwSketchVertex vertex = GetOrCreateSketchVertex(sketch, vertexInfo);

            newSelIDs.Add(vertex.UniqueId);

            // A fixed parameter of 0.5 holds the vertex at the middle of the edge.
            new IwSketchConstraint(IwConstraintType.PointOn,
                                   sketch,
                                   vertex,
                                   edge,
                                   0.5,
                                   true);
         }

         GeomCommandExecutionResult rval =
            new GeomCommandExecutionResult(GeomOperationTypes.None);

         // The sketch is solved here and not in FinishExecuteInternal. A solve failure returns
         // invalid, with no new selection.
         SolverResultFlag solveResults = GlobalLibrary.GlobalCallback.SketchLoadConstraintsAndSolve(SketchExec.Sketch);

         if (solveResults != SolverResultFlag.Ok)
         {
            rval = new GeomCommandExecutionResult(GeomOperationTypes.Error);

            return rval;
         }

         if (newSelIDs != null && newSelIDs.Size > 0)
         {
            AbstractSketchSelection newSel =
               AbstractSketchSelection.CreateSelection(SketchExec, TopologyType.Vertex);

            foreach (int id in newSelIDs)
            {
               newSel.Add(id, null);
            }
            rval.NewSelection = newSel;
         }

         return rval;
      }
   }
}
