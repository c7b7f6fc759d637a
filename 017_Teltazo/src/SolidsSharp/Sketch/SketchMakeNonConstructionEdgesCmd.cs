using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
   /// <summary>
   /// Command representing request to make selected edges non-construction edges
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.solidsharp.sketch.sketchmakenonconstructionedgescmd", 1)]
   public class SketchMakeNonConstructionEdgesCmd : AbstractNonInteractiveSketchingCmd
   {
      /// <summary>
      /// Initializes a new instance of the <see cref="SketchMakeNonConstructionEdgesCmd" /> class.
      /// </summary>
      public SketchMakeNonConstructionEdgesCmd()
         : base(null)
      {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="SketchMakeNonConstructionEdgesCmd" /> class.
      /// </summary>
      /// <param name="executive">The executive.</param>
      public SketchMakeNonConstructionEdgesCmd(SketchExecutive executive)
         : base(executive)
      {
      }

      /// <summary>
      /// Gets the ToolTip of the SketchMakeNonConstructionEdgesCmd
      /// </summary>
      /// <returns>ToolTip of the SketchMakeNonConstructionEdgesCmd</returns>
      public static string GetToolTip()
      {
         return "Make construction edges into standard edges";
      }

      /// <summary>
      /// Gets the command name of the SketchMakeNonConstructionEdgesCmd
      /// </summary>
      /// <returns>command name of the SketchMakeNonConstructionEdgesCmd</returns>
      public static string GetCommandName()
      {
         return "Non Construction";
      }

      /// <summary>
      /// Returns path to the png resource that is to be used for the button on the 
      /// command prompt
      /// </summary>
      /// <returns> path to the png resource</returns>
      public static string GetURI24Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/make_non_construction_32.png";
      }

      /// <summary>
      /// DOEC still using 32px image, and not the correct 24px one
      /// </summary>
      /// <returns></returns>
      public static string GetURI32Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/make_non_construction_32.png";
      }

      /// <summary>
      /// Performs the GetTypeName operation.
      /// </summary>
      /// <returns>System.String.</returns>
      public override string GetTypeName()
      {
         return SketchMakeNonConstructionEdgesCmd.GetCommandName();
      }

      /// <summary>
      /// Performs the GetURI operation.
      /// </summary>
      /// <returns>System.Uri.</returns>
      public override System.Uri GetURI()
      {
         return new System.Uri(SketchMakeNonConstructionEdgesCmd.GetURI24Resource());
      }

      /// <summary>
      /// Executes this instance.
      /// </summary>
      /// <returns>GeomCommandExecution.</returns>
      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         // The edges come from the live selection and not from EdgeIDs, so this command acts on
         // whatever is selected when it runs.
         IwTArray<IwSketchEdge> edges = SketchExec.GetSelectedSketchEdges();

         IwSketch sketch = SketchExec.Sketch;

         // The snapshot is taken before any classification changes, so undo restores each edge's
         // earlier classification.
         this.WriteSketchToUndoStream(sketch);

         for (int i = 0; i < edges.Size; ++i)
         {
            // Every selected edge is set to standard, including edges that are already standard;
            // setting the same value again is harmless.
            edges[i].Classification = IwSketchEdgeClassification.StandardCurve;
         }

         // A null ID list is passed, so no new selection is built from IDs.
         return FinishExecuteInternal(null, TopologyType.Edge);
      }
   }
}
