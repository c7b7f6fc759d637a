using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
   /// <summary>
   /// Command representing request to make selected edges construction edges
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.solidsharp.sketch.sketchmakeconstructionedgescmd", 1)]
   public class SketchMakeConstructionEdgesCmd : AbstractNonInteractiveSketchingCmd
   {
      /// <summary>
      /// Initializes a new instance of the <see cref="SketchMakeConstructionEdgesCmd" /> class.
      /// </summary>
      public SketchMakeConstructionEdgesCmd()
         : base(null)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="SketchMakeConstructionEdgesCmd" /> class.
      /// </summary>
      /// <param name="executive">The executive.</param>
      public SketchMakeConstructionEdgesCmd(SketchExecutive executive)
         : base(executive)
      {
      }

      /// <summary>
      /// Gets the ToolTip of the SketchMakeConstructionEdgesCmd
      /// </summary>
      /// <returns>ToolTip of the SketchMakeConstructionEdgesCmd</returns>
      public static string GetToolTip()
      {
         return "Make selected edges construction edges";
      }

      /// <summary>
      /// Gets the command name of the SketchMakeConstructionEdgesCmd
      /// </summary>
      /// <returns>command name of the SketchMakeConstructionEdgesCmd</returns>
      public static string GetCommandName()
      {
         return "Construction";
      }

      /// <summary>
      /// Returns path to the png resource that is to be used for the button on the 
      /// command prompt
      /// </summary>
      /// <returns> path to the png resource</returns>
      public static string GetURI24Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/make_construction_32.png";
      }

      /// <summary>
      /// DOEC still using 32px image, and not the correct 24px one
      /// </summary>
      /// <returns></returns>
      public static string GetURI32Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/make_construction_32.png";
      }

      /// <summary>
      /// Performs teh GetTypeName operation.
      /// </summary>
      /// <returns>System.String.</returns>
      public override string GetTypeName()
      {
         return SketchMakeConstructionEdgesCmd.GetCommandName();
      }

      /// <summary>
      /// Performs the GetURI operation.
      /// </summary>
      /// <returns>System.Uri.</returns>
      public override System.Uri GetURI()
      {
         return new System.Uri(SketchMakeConstructionEdgesCmd.GetURI24Resource());
      }

      /// <summary>
      /// Executes this instance.
      /// </summary>
      /// <returns>GeomCommandExecution.</returns>
      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         // The edges come from the live selection and not from EdgeIDs.
         IwTArray<IwSketchEdge> edges = SketchExec.GetSelectedSketchEdges();

         IwSketch sketch = SketchExec.Sketch;

         // The snapshot is taken before classifications change, so undo restores them.
         this.WriteSketchToUndoStream(sketch);

         for (int i = 0; i < edges.Size; ++i)
         {
            // Every selected edge is set to construction, whatever its current classification.
            edges[i].Classification = IwSketchEdgeClassification.ConstructionCurve;
         }

         // A null ID list is passed, so no ID-based selection is created.
         return FinishExecuteInternal(null, TopologyType.Edge);
      }
   }
}
