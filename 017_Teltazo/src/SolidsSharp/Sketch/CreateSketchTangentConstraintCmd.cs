using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
   /// <summary>
   /// Command representing request to create a IwSketchConstraint 
   /// of type kConstraintTangent between selected sketch geometry
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.solidsharp.sketch.createsketchtangentconstraintcmd", 1)]
   public class CreateSketchTangentConstraintCmd : AbstractNonInteractiveSketchingCmd
   {
      /// <summary>
      /// Gets the ToolTip of the SketchTangentConstraintCmd
      /// </summary>
      /// <returns>ToolTip of the SketchTangentConstraintCmd</returns>
      public static string GetToolTip()
      {
         return "Make Tangent";
      }

      /// <summary>
      /// Gets the command name of the SketchTangentConstraintCmd
      /// </summary>
      /// <returns>command name of the SketchTangentConstraintCmd</returns>
      public static string GetCommandName()
      {
         return "Tangent";
      }

      /// <summary>
      /// Returns path to the png resource that is to be used for the button on the 
      /// command prompt
      /// </summary>
      /// <returns> path to the png resource</returns>
      public static string GetURI24Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/tangent_constraint_32.png";
      }

      /// <summary>
      /// DOEC still using 32px image, and not the correct 24px one
      /// </summary>
      /// <returns></returns>
      public static string GetURI32Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/tangent_constraint_32.png";
      }

      /// <summary>
      /// Performs a GetURI operation.
      /// </summary>
      /// <returns>System.Uri.</returns>
      public override System.Uri GetURI()
      {
         return new System.Uri(CreateSketchTangentConstraintCmd.GetURI24Resource());
      }

      /// <summary>
      /// Performs teh GetTypeName operation.
      /// </summary>
      /// <returns>System.String.</returns>
      public override string GetTypeName()
      {
         return CreateSketchTangentConstraintCmd.GetCommandName();
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchTangentConstraintCmd" /> class.
      /// </summary>
      public CreateSketchTangentConstraintCmd() : base(null)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchTangentConstraintCmd" /> class.
      /// </summary>
      /// <param name="executive">The executive.</param>
      public CreateSketchTangentConstraintCmd(SketchExecutive executive) : base(executive)
      {
      }

      /// <summary>
      /// Executes this instance.
      /// </summary>
      /// <returns>GeomCommandExecution.</returns>
      protected override Teltazo.SolidsSharp.Core.GeomCommandExecutionResult ExecuteInternal()
      {
         IwSketch sketch = SketchExec.Sketch;

         this.WriteSketchToUndoStream(sketch);
         this.BeginExecuteInternal();

         IwTArray<int> newSelIds = new IwTArray<int>();

         // Two selected edges take priority. The tangent is made between them, and any selected
         // vertices are then ignored.
         if (this.EdgeIDs.Size == 2)
         {
            IwSketchConstraint constraint = 
               new IwSketchConstraint(IwConstraintType.Tangent,
                                      sketch,
                                      sketch.GetEdgeFromGuid(this.EdgeIDs[0]),
                                      sketch.GetEdgeFromGuid(this.EdgeIDs[1]));

            newSelIds.Add(constraint.UniqueId);
         }

         else if (this.VertIDs.Size > 0)
         {
            foreach (Guid vertexId in this.VertIDs)
            {
               IwSketchVertex vertex = sketch.GetVertexFromGuid(vertexId);

               if (vertex != null)
               {
                  bool addConstraint = false;

                  // can tangent to line
                  if (vertex.Edges.Size == 1 && vertex.Edges[0].IsLine)
                  {
                     foreach (IwSketchConstraint constraint in vertex.Constraints)
                     {
                        if (constraint.ConstraintType == IwConstraintType.PointOn &&
                            constraint.Edges[0].IsCircleOrArc == true)
                        {
                           addConstraint = true;
                        }           
                     }

                     if (addConstraint == false)
                     {
                        continue;
                     }
                  }
                  // can tangent to a circle/arc
                  else if (vertex.Edges.Size == 1 && vertex.Edges[0].IsArc)
                  {
                     foreach (IwSketchConstraint constraint in vertex.Constraints)
                     {
                        if (constraint.ConstraintType == IwConstraintType.PointOn &&
                            constraint.Edges[0].IsCircleOrArc == true)
                        {
                           addConstraint = true;
                        }

                        if (constraint.ConstraintType == IwConstraintType.PointOn &&
                            constraint.Edges[0].IsLine == true)
                        {
                           addConstraint = true;
                        }
                     }

                     if (addConstraint == false)
                     {
                        continue;
                     }
                  }
                  // can tangent to anything
                  else if (vertex.Edges.Size == 2 && 
                           (vertex.Edges[0].IsLineOrCircleOrArc &&
                           vertex.Edges[1].IsLineOrCircleOrArc))
                  {

                  }
                  else
                  {
                     continue;
                  }

                  // The tangent constraint is built from the vertex alone.
                  IwSketchConstraint tangentConstraint = 
                     new IwSketchConstraint(IwConstraintType.Tangent,
                                            sketch,
                                            sketch.GetVertexFromGuid(vertexId));

                  newSelIds.Add(tangentConstraint.UniqueId);
               }
            }
         }

         else
         {
            // With neither two edges nor any vertices, the command asserts and still returns an
            // empty selection.
            IwAssert.Fails();
         }

         return FinishExecuteInternal(newSelIds, TopologyType.Vertex);
      }
   }
}
