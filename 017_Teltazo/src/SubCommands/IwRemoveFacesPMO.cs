using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using iwpolygon = Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
   /// <summary>
   /// This class is used to be able to call the RemoveFacesPMO.
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.subcommands.iwremovefacespmo", 1)]
   public class IwRemoveFacesPMO : IwPolyModelingOperation
   {
      /// <summary>
      /// Each group is one hole, removed and optionally refilled on its own.
      /// </summary>
      [NonSerialized]
      protected IwTGroups<IwPolyFace> m_facesToRemove;

      /// <summary>
      /// Property to get if new faces will be formed by filling the hole with new faces.
      /// </summary>
      [field: PersistedField(1)]
      public bool MakeNewFace { get; set; }

      /// <summary>
      /// The default constructor.
      /// </summary>
      public IwRemoveFacesPMO()
      { }

      /// <summary>
      /// This is a constructor for the RemoveFacesPMO
      /// </summary>
      /// <param name="facesToRemove">
      /// list of faces that will be removed.
      /// </param>
      /// <param name="makeNewFace">
      /// If set to true will create new faces to fill the hole.
      /// </param>
      public IwRemoveFacesPMO(IwTGroups<IwPolyFace> facesToRemove, bool makeNewFace)
      {
         MakeNewFace = makeNewFace;
         // Copies the groups so the caller's collection can change afterwards.
         m_facesToRemove = new IwTGroups<IwPolyFace>(facesToRemove);
      }

      /// <summary>
      /// ExecuteCommandInternal removes the faces from the polybrep.
      /// </summary>
      /// <param name="polyBrep">polybrep to work with.</param>
      /// <returns>IW_ME_ERROR_CODE</returns>
      protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
      {
         WritePolyBrepToUndoStream(polyBrep);

         // If undo is not disabled nested command can cause unexpected behaviors during redo.
         UndoDisabled = true;

         IwTArray<IwPolyEdge> edgesSurroundingFaces = new IwTArray<IwPolyEdge>();

         // Keep track of all the edges
         IwTArray<IwPolyEdge> edgesOnTheEdgeOfTheHoles = new IwTArray<IwPolyEdge>();

         // These will be used to preserve lamina edges for wire frame.
         Dictionary<IwPolyVertex, IwPolyVertex> edgesVerticesToSplit = new Dictionary<IwPolyVertex, IwPolyVertex>();
         // Both maps are shared across all groups, so splits recorded for one hole stay visible to
         // the next.
         Dictionary<IwPolyVertex, IwPolyVertex> positionInEdgeVerticesToSplit = new Dictionary<IwPolyVertex, IwPolyVertex>();

         IwTArray<IwPolyFace> facesToDelete = new IwTArray<IwPolyFace>();

         // Put the undo before we start so we can support undo durring a background operation.
         UndoDisabled = true;

         for (int i = 0; i < m_facesToRemove.Size; i ++ )
         {
            // facesToDelete is reused for every group; this call is expected to replace its
            // contents.
            m_facesToRemove.GetObjectsInGroup(i, facesToDelete);

            IwPolyModelerFunctions.GetEdgesSurroundingFaces(facesToDelete, edgesSurroundingFaces);

            // The only reason this step is needed is to preserve the wire frame of the polybrep.
            // By splitting the existing edge along the surrounding faces we will still have an
            // edge with the same shape passing through as a boundary line.
            SplitMeshAtEdges(edgesSurroundingFaces, facesToDelete, true, false, edgesOnTheEdgeOfTheHoles, null, edgesVerticesToSplit, positionInEdgeVerticesToSplit);

            // Taken before deleting, while the boundary edge still has a face; an empty boundary
            // would fail here.
            IwPolyShell shell = edgesSurroundingFaces[0].PolyFace.PolyShell;

            DeleteFaces(facesToDelete);

            if (MakeNewFace)
            {
               IwTArray<IwPolyEdge> edgesForNewFaces = new IwTArray<IwPolyEdge>();
               IwTArray<IwPolyEdge> edgesToDelete = new IwTArray<IwPolyEdge>();
               foreach (IwPolyEdge edge in edgesOnTheEdgeOfTheHoles)
               {
                  // A boundary edge that starts and ends on the same vertex is deleted and not
                  // used to build the fill face.
                  if (edge.StartVertex == edge.EndVertex)
                  {
                     edgesToDelete.Add(edge);
                  }
                  else
                  {
                     edgesForNewFaces.Add(edge);
                  }
               }

               DeleteEdges(edgesToDelete);


               // edgesOnTheEdgeOfTheHoles is never cleared, so later groups also see edges from
               // earlier holes.
               MakeFaceWithEdgesFirst(polyBrep, shell, edgesForNewFaces);
            }

         }

         return IwModelerErrorCodes.Success;
      }

      /// <summary>
      /// Nothing needs to be updated for the remove faces operation.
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
