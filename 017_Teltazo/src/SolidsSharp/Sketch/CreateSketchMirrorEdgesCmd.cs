using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
   /// <summary>
   /// Command representing a request to mirror selected edges about a selected
   /// line or construction line
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.solidsharp.sketch.createsketchmirroredgescmd", 1)]
   public class CreateSketchMirrorEdgesCmd : AbstractPointCollectionCreateConstraintCmd
   {
      /// <summary>
      /// Gets the ToolTip of the SketchMirrorCurveCmd
      /// </summary>
      /// <returns>ToolTip of the SketchMirrorCurveCmd</returns>
      public static string GetToolTip()
      {
         return "Mirror selected edges about a line or construction line";
      }

      /// <summary>
      /// Gets the command name of the SketchMirrorCurveCmd
      /// </summary>
      /// <returns>command name of the SketchMirrorCurveCmd</returns>
      public static string GetCommandName()
      {
         return "Mirror";
      }

      /// <summary>
      /// Returns path to the png resource that is to be used for the button on the 
      /// command prompt
      /// </summary>
      /// <returns> path to the png resource</returns>
      public static string GetURI24Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/mirror_edges_32.png";
      }

      /// <summary>
      /// DOEC still using 32px image, and not the correct 24px one
      /// </summary>
      /// <returns></returns>
      public static string GetURI32Resource()
      {
         return "avares://PowerSurfacingStudio/Resources/Sketch/mirror_edges_32.png";
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchMirrorEdgesCmd" /> class.
      /// </summary>
      public CreateSketchMirrorEdgesCmd()
         : base(null)
      {
      }    

      /// <summary>
      /// Initializes a new instance of the <see cref="CreateSketchMirrorEdgesCmd" /> class.
      /// </summary>
      /// <param name="executive">The executive.</param>
      public CreateSketchMirrorEdgesCmd(SketchExecutive executive)
         : base(executive)
      {
      }

      /// <summary>
      /// Performs the GetTypeName operation.
      /// </summary>
      /// <returns>System.String.</returns>
      public override string GetTypeName()
      {
         return CreateSketchMirrorEdgesCmd.GetCommandName();
      }

      /// <summary>
      /// Performs the GetURI operation.
      /// </summary>
      /// <returns>System.Uri.</returns>
      public override System.Uri GetURI()
      {
         return new System.Uri(CreateSketchMirrorEdgesCmd.GetURI24Resource());
      }

      /// <summary>
      /// Executes this instance.
      /// </summary>
      /// <returns>GeomCommandExecution.</returns>
      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         IwTArray<IwSketchPrimitive> primitivesToMirror = null;

         // With no stored edge IDs, the command falls back to the primitives currently selected.
         if (this.EdgeIDs.Size == 0)
         {
            primitivesToMirror = SketchExec.GetSelectedSketchPrimitives();
         }

         // Exactly two vertices must define the mirror line. Because && binds tighter than ||,
         // this means: a vertex count other than 2, or no edges and no primitives.
         if ((this.VertIDs.Size != 2)         ||
              (this.EdgeIDs.Size == 0) &&
              primitivesToMirror == null)
         {
            IwAssert.Fails();
            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
         }
 
         IwSketch sketch = SketchExec.Sketch;
         // The undo snapshot is taken only after validation passes, so an invalid call leaves no
         // undo entry.
         this.WriteSketchToUndoStream(sketch);
         IwTArray<Guid> newSelIds = new IwTArray<Guid>();
         
         // The first and last vertex IDs are the two ends of the mirror line.
         IwSketchVertex mirrorLineVert0 = sketch.GetVertexFromGuid(this.VertIDs.FirstElement);
         IwSketchVertex mirrorLineVert1 = sketch.GetVertexFromGuid(this.VertIDs.LastElement);

         for (int i = 0 ; i < this.EdgeIDs.Size ; ++i)
         {
            Guid edgeId = this.EdgeIDs [i];

            IwSketchEdge edgeToMirror = sketch.GetEdgeFromGuid(edgeId);
            // The mirror edge keeps the classification of its source edge, so construction edges
            // mirror as construction edges.
            IwSketchEdge mirrorEdge = new IwSketchMirrorEdge(sketch, edgeToMirror.Classification);

            mirrorEdge.AddSketchVertex(mirrorLineVert0);
            mirrorEdge.AddSketchVertex(mirrorLineVert1);

            // The source edge is linked as the input reference that the mirror edge follows.
            mirrorEdge.LinkInputReference(edgeToMirror);

            newSelIds.Add(mirrorEdge.UniqueGUID);
         }

         if (this.EdgeIDs.Size == 0)
         {
            // The primitive-mirror object is created only when primitives are used; its ID is not
            // added to the selection.
            new IwMirrorPrimitivePrimitive(sketch, primitivesToMirror, mirrorLineVert0, mirrorLineVert1);
         }

         return FinishExecuteInternal(newSelIds, TopologyType.Edge);
      }
   }
}
