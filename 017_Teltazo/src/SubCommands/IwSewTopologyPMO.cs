using System;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using iwpolygon = Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
   /// <summary>
   /// This class represents the polymodeling operation "sew topology"
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.subcommands.iwsewtopologypmo", 1)]
   public class IwSewTopologyPMO : IwPolyModelingOperation
   {
      /// <summary>
      /// The default constructor.
      /// </summary>
      public IwSewTopologyPMO()
      { }

      /// <summary>
      /// ExecuteCommandInternal sews the topology of the polybrep.
      /// </summary>
      /// <param name="polyBrep">polybrep to work with.</param>
      /// <returns>IW_ME_ERROR_CODE</returns>
      protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
      {
         // The whole polybrep is written to the undo stream before any change, so Undo can restore
         // it by replacing the model wholesale.
         WritePolyBrepToUndoStream(polyBrep);

         IwTArray<IwPolyEdge> wireEdges = new IwTArray<IwPolyEdge>();
         polyBrep.GetWirePolyEdges(wireEdges);

         // get the min and average edge size.
         double minEdgeSize, avgEdgeSize;
         IwPolyModelingOperation.ComputeMinAndAverageEdgeSize(polyBrep, out minEdgeSize, out avgEdgeSize);

         // Starts at one twentieth of the shortest edge, e.g. a minimum edge of 2.0 gives 0.1.
         double affectDistance = minEdgeSize / 20.0;

         // Logic to skip getting weird results on thin but large objects.
         if (minEdgeSize > avgEdgeSize / 5.0)
         {
            // Average edge of 3.0 gives 1.0. Taken only when the shortest edge exceeds a fifth
            // of the average, so thin objects keep the smaller distance.
            affectDistance = avgEdgeSize / 3.0;
         }

         int sewnEdges, removedWires;

         // default pmo shouldn't use curvature, use the same tolerance and don't affect attributes.
         polyBrep.Sew(affectDistance, true, false, true, out sewnEdges, out removedWires);

         // Re-applies the current tolerance with the flag set, so the sewn result is brought in
         // line with it.
         polyBrep.SetTolerance(polyBrep.Tolerance, true);

         return IwModelerErrorCodes.Success;
      }

      /// <summary>
      /// Nothing needs to be updated for the sew topology operation.
      /// </summary>
      /// <param name="polyBrep">Polybrep to be updated</param>
      /// <returns>IW_ME_ERROR_CODE</returns>
      public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
      {
         return IwModelerErrorCodes.Success;
      }

      /// <summary>
      /// Updates the stored polybrep for the undo stream.
      /// </summary>
      public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
      {
         return UpdatePolyBrepFromUndoStream(polyBrep);
      }
   }
}
