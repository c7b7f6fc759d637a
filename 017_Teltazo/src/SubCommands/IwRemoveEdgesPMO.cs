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
   /// This class represents the polymodeling operation "remove edges"
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.subcommands.iwremoveedgespmo", 1)]
   public class IwRemoveEdgesPMO : IwPolyModelingOperation
   {
      /// <summary>
      /// Not serialized, so after loading from history this list is null and only the constructor
      /// fills it.
      /// </summary>
      [NonSerialized]
      protected IwTArray<IwPolyEdge> m_edgesToRemove;

      /// <summary>
      /// Property to get if new faces will be formed by the removed edges.
      /// </summary>
      [field: PersistedField(1)]
      public bool MakeNewFace { get; set; }

      /// <summary>
      /// The default constructor.
      /// </summary>
      public IwRemoveEdgesPMO()
      { }

      /// <summary>
      /// Constructor for the RemoveEdgesPMO
      /// </summary>
      /// <param name="edgesToRemove">The edges that will be removed.</param>
      /// <param name="makeNewFace">Choose whether new faces will be formed after the removal of the edges.</param>
      public IwRemoveEdgesPMO(IwTArray<IwPolyEdge> edgesToRemove, bool makeNewFace)
      {
         MakeNewFace = makeNewFace;
         // Copies the caller's array so later changes to it do not alter this step.
         m_edgesToRemove = new IwTArray<IwPolyEdge>(edgesToRemove);
      }

      /// <summary>
      /// ExecuteCommandInternal removes the edges from the polybrep.
      /// </summary>
      /// <param name="polyBrep">polybrep to work with.</param>
      /// <returns>IW_ME_ERROR_CODE</returns>
      protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
      {
         WritePolyBrepToUndoStream(polyBrep);

         // Set after the snapshot so nested calls below add no undo entries of their own; Undo
         // relies on the snapshot alone.
         UndoDisabled = true;

         HashSet<IwPolyEdge> functionRemovedEdges = new HashSet<IwPolyEdge>();
         IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
         for (int i = 0; i < m_edgesToRemove.Size; i ++)
         {
            // Skips edges already collected from the newEdges output of an earlier removal, so one
            // edge is not removed twice.
            if (functionRemovedEdges.Contains(m_edgesToRemove[i])) continue;

            // An edge with a face goes through coplanar removal; a faceless edge is handled only
            // if it is a wire with a radial partner.
            if (m_edgesToRemove[i].PolyFace != null)
            {
               polyBrep.RemoveEdgeBetweenCoplanarFaces(m_edgesToRemove[i], true, newEdges);
            }
            else
            {
               // Functionality to support removal of wire (or lamina created from wire) edges
               if (m_edgesToRemove[i].IsWire() && m_edgesToRemove[i].Radial != null)
               {
                  polyBrep.RemoveWireEdgeFromLamina(m_edgesToRemove[i].Radial);
               }
            }

            // newEdges is never cleared, so the set grows with every edge any removal reported.
            foreach (IwPolyEdge edge in newEdges)
            {
               functionRemovedEdges.Add(edge);
            }
         }

         // This assumes any face that is degenerate (all vertices in the same location) after removing the
         // edges was created by removing them.
         polyBrep.RemoveDegenerateFaces(0.0);
         

         return IwModelerErrorCodes.Success;
      }

      /// <summary>
      /// Nothing needs to be updated for the remove edges operation.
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
