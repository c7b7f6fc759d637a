using System;
using System.Linq;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using iwpolygon = Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
   /// <summary>
   /// Holds the data for the RemoveVerticesPMO class.
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.subcommands.iwremoveverticespmo", 1)]
   public class IwRemoveVerticesPMO : IwPolyModelingOperation
   {
      [NonSerialized]
      protected IwTArray<IwPolyVertex> m_verticesToRemove;

      /// <summary>
      /// The default constructor.
      /// </summary>
      public IwRemoveVerticesPMO()
      { }

      /// <summary>
      /// Constructor for the <see cref="IwRemoveVerticesPMO" />
      /// </summary>
      /// <param name="verticesToRemove"> <see cref="IwTArray" /> of <see cref="IwPolyVertex" /> to be removed by this operation.</param>
      public IwRemoveVerticesPMO(IwTArray<IwPolyVertex> verticesToRemove)
      {
         m_verticesToRemove = new IwTArray<IwPolyVertex>(verticesToRemove);
      }

      /// <summary>
      /// ExecuteCommandInternal removes the vertices from the polybrep.
      /// </summary>
      /// <param name="polyBrep">polybrep to work with.</param>
      /// <returns>IW_ME_ERROR_CODE</returns>
      protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
      {
         WritePolyBrepToUndoStream(polyBrep);

         // If undo is not disabled nested command can cause unexpected behaviors during redo.
         UndoDisabled = true;

         IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
         // Each vertex is classified by how many edges start at it; startingEdges is refilled per
         // vertex.
         foreach (IwPolyVertex vertex in m_verticesToRemove)
         {
            vertex.GetStartingPolyEdges(startingEdges);

            // A vertex between two manifold edges is dropped by merging the two edges into one.
            if (startingEdges.Size == 2 && startingEdges[0].IsManifold() && startingEdges[1].IsManifold())
            {
               // Faces are read before the merge because the edges are not used after it.
               IwPolyFace face1 = startingEdges[0].PolyFace;
               IwPolyFace face2 = startingEdges[1].PolyFace;
               RemoveVertexUnsplitPolyEdge(polyBrep, vertex);

               // If one of the polyfaces becomes degenerate then remove it.
               if (face1.IsDegenerate(true) || face2.IsDegenerate(true))
               {
                  polyBrep.RemoveDegenerateFaces(0.0);
               }
            }
            else if (startingEdges.Size == 2 && (startingEdges[0].IsLamina() || startingEdges[1].IsLamina()))
            {
               RemoveVertexUnsplitPolyEdge(polyBrep, vertex);
            }
            else if (startingEdges.Size == 1)
            {
               IwPolyEdge edge = startingEdges[0];

               // Delete the wire
               if (edge.IsWire())
               {
                  polyBrep.DeleteWireEdge(startingEdges[0]);
                  polyBrep.DeleteStandalonePolyVertex(vertex);
               }
               // Remove the duplicate edge
               else if(edge.IsManifold())
               {
                  // A single manifold edge from this vertex is removed as an edge between coplanar
                  // faces; a lamina edge here is left as is.
                  polyBrep.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
               }
            }
            else if (startingEdges.Size == 0)
            {
               polyBrep.DeleteStandalonePolyVertex(vertex);
            }
            else
            {
               // Three or more starting edges are not handled and only assert.
               IwAssert.Fails();
            }
         }

         return IwModelerErrorCodes.Success;
      }

      /// <summary>
      /// Nothing needs to be updated for the remove vertices operation.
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
