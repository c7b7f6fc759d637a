using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
   /// <summary>
   /// This is used to extend the lamina to form a manifold object.
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.subcommands.iwextendlaminaedgespmo", 1)]
   public class IwExtendLaminaEdgesPMO : IwPolyModelingOperation
   {
      [NonSerialized]
      protected IwTArray<IwPolyEdge> m_laminaEdges;

      /// <summary>
      /// Not serialized, so the movements exist only for an instance built through the constructor.
      /// </summary>
      [NonSerialized]
      public Dictionary<IwPolyVertex, IwVector3d> m_vertexMovements;


      [NonSerialized]
      private IwTArray<IwPolyEdge> m_newBottomEdges;
      /// <summary>
      /// Holds the bottom edges of the new faces that form the edges to the manifold
      /// </summary>
      public IwTArray<IwPolyEdge> NewBottomEdges { get { return m_newBottomEdges; } set { m_newBottomEdges = value; } }

      /// <summary>
      /// The default constructor.
      /// </summary>
      public IwExtendLaminaEdgesPMO()
      { }

      /// <summary>
      /// Constructor for <see cref="IwExtendLaminaEdgesPMO" />.
      /// </summary>
      /// <param name="laminaEdges"> <see cref="IwTArray" /> of <see cref="IwPolyEdge" />s that are lamina and will become the top face of the extended manifold.</param>
      /// <param name="vertexMovements">Dictionary of the vertex movements.</param>
      public IwExtendLaminaEdgesPMO(IwTArray<IwPolyEdge> laminaEdges, Dictionary<IwPolyVertex, IwVector3d> vertexMovements)
      {
         m_laminaEdges = new IwTArray<IwPolyEdge>(laminaEdges);
         // Copies the dictionary so the caller can reuse theirs.
         m_vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>(vertexMovements);
      }

      /// <summary>
      /// ExecuteCommandInternal extends the lamina edges.
      /// </summary>
      /// <param name="polyBrep">polybrep to work with.</param>
      /// <returns>IW_ME_ERROR_CODE</returns>
      protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
      {
         // extendedFaces is filled but not kept after this method.
         IwTArray<IwPolyFace> extendedFaces = new IwTArray<IwPolyFace>();

         // Kept from an earlier run, so repeated runs append bottom edges to the same list.
         if (NewBottomEdges == null)
            NewBottomEdges = new IwTArray<IwPolyEdge>();

         // No undo snapshot is written, and this class does not override Undo.
         ExtendAdjacentLaminaEdges(polyBrep, m_laminaEdges, m_vertexMovements, extendedFaces, NewBottomEdges);

         return IwModelerErrorCodes.Success;
      }

      /// <summary>
      /// Nothing needs to be updated for the extend lamina edges operation.
      /// </summary>
      /// <param name="polyBrep">Polybrep to be updated</param>
      /// <returns>IW_ME_ERROR_CODE</returns>
      public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
      {
         return IwModelerErrorCodes.Success;
      }
   }
}
