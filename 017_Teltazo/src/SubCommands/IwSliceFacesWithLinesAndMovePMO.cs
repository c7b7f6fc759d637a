using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
   /// <summary>
   /// This polymodeling operation will allow the user to cut faces using line sections and then
   /// move the vertices of the polybrep.
   /// </summary>
   [Serializable]
   [PersistedContract("psiw.subcommands.iwslicefaceswithlinesandmovepmo", 1)]
   public class IwSliceFacesWithLinesAndMovePMO : IwMoveVerticesPMO
   {
      /// <summary>
      /// Not serialized; the persisted counts and points are replayed against this list as it
      /// stands.
      /// </summary>
      [NonSerialized]
      protected IwTArray<IwPolyFace> m_facesToCut;

      /// <summary>
      /// The number of segments per face selected for this operation.
      /// </summary>
      [PersistedField(1)]
      protected IwTArray<int> m_numberSegmentsOnFace;

      /// <summary>
      /// An array of line start points that will be used for this operation.
      /// </summary>
      [PersistedField(2)]
      public IwTArray<IwVector3d> m_lineStartPoints;

      /// <summary>
      /// An array of line end points that will be used for this operation.
      /// </summary>
      [PersistedField(3)]
      public IwTArray<IwVector3d> m_lineEndPoints;

      /// <summary>
      /// Property to get whether or not Moving the line slice will also affect curvature and attributes.
      /// </summary>
      [field: PersistedField(4)]
      public bool CosmeticEdge { get; set; }

      [NonSerialized]
      private IwTArray<IwPolyFace> m_newFaces;
      [NonSerialized]
      private IwTArray<IwPolyEdge> m_newEdges;

      /// <summary>
      /// A get/set property of the new faces that come from this operation.
      /// </summary>
      public IwTArray<IwPolyFace> NewFaces { get { return m_newFaces; } set { m_newFaces = value; } }
      /// <summary>
      /// A get/set property of the new edges that come from this operation.
      /// </summary>
      public IwTArray<IwPolyEdge> NewEdges { get { return m_newEdges; } set { m_newEdges = value; } }


      /// <summary>
      /// The default constructor.
      /// </summary>
      public IwSliceFacesWithLinesAndMovePMO()
      { }

      /// <summary>
      /// Constructor for <see cref="IwSliceFacesWithLinesAndMovePMO" />
      /// </summary>
      /// <param name="facesToCut"><see cref="IwTArray" /> of <see cref="IwPolyFace" />s to be cut.</param>
      /// <param name="numberSegmentsOnFace"><see cref="IwTArray" /> of <see cref="int" />s that indicate the number of line segments on each face cut.</param>
      /// <param name="lineStartPoints"><see cref="IwTArray" /> of the start points of the line segments that follow the <paramref name="facesToCut"/> in order.</param>
      /// <param name="lineEndPoints"><see cref="IwTArray" /> of the end points of the line segments that follow the <paramref name="facesToCut"/> in order.</param>
      /// <param name="vertexMovements">Dictionary of the vertex movements.</param>
      /// <param name="useCurvature">Flag to choose if moving the vertex will move the curvature as well in a smooth shaded object.</param>
      public IwSliceFacesWithLinesAndMovePMO(IwTArray<IwPolyFace> facesToCut, IwTArray<int> numberSegmentsOnFace, IwTArray<IwVector3d> lineStartPoints, IwTArray<IwVector3d> lineEndPoints, Dictionary<IwPolyEdge, IwVector3d> vertexMovements, bool useCurvature = false)
         : base(vertexMovements)
      {
         CosmeticEdge = useCurvature;
         // Rule: one count per face, as many start points as end points, and counts summing to the
         // number of segments; e.g. counts {2,1} need 3 start and 3 end points.
         if (numberSegmentsOnFace.Size != facesToCut.Size)
            IwAssert.Throw(IwThrowExceptions.InvalidData);

         int totalSegments = 0;
         foreach (int seg in numberSegmentsOnFace)
            totalSegments += seg;

         if (lineStartPoints.Size != lineEndPoints.Size)
            IwAssert.Throw(IwThrowExceptions.InvalidData);

         if (totalSegments != lineStartPoints.Size)
            IwAssert.Throw(IwThrowExceptions.InvalidData);

         m_facesToCut = new IwTArray<IwPolyFace>(facesToCut);
         m_numberSegmentsOnFace = new IwTArray<int>(numberSegmentsOnFace);
         m_lineStartPoints = new IwTArray<IwVector3d>(lineStartPoints);
         m_lineEndPoints = new IwTArray<IwVector3d>(lineEndPoints);
      }

      /// <summary>
      /// ExecuteCommandInternal slices the faces with the line segments and moves the vertices.
      /// </summary>
      /// <param name="polyBrep">polybrep to work with.</param>
      /// <returns>IW_ME_ERROR_CODE</returns>
      protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
      {
         // This step needs to be done before so we can have the faces to cut before anything else happens.
         // and also so we can support undo during a background operation.
         WritePolyBrepToUndoStream(polyBrep);
         // Disabled after the snapshot so nested edits record no undo of their own.
         UndoDisabled = true;

         IwTArray<IwVector3d> lineStarts = new IwTArray<IwVector3d>();
         IwTArray<IwVector3d> lineEnds = new IwTArray<IwVector3d>();
         // Runs through the flat point arrays across all faces, so faces must stay in the order
         // the points were given.
         int index = 0;

         IwTArray<IwPolyFace> createdFaces = new IwTArray<IwPolyFace>();
         IwTArray<IwPolyEdge> createdEdges = new IwTArray<IwPolyEdge>();

         // Make sure edges get cleared out otherwise a memory leak will happen.
         if (NewEdges != null)
                NewEdges.Dispose();
         NewEdges = new IwTArray<IwPolyEdge>();

         // Keep track of all the vertices that are created when slicing. When this operation finishes
         // we will need to move these vertices just like the vertices given by the user.
         Dictionary<IwPolyEdge, IwVector3d> cosmeticVertexMovements = new Dictionary<IwPolyEdge, IwVector3d>();

         for (int faceIdx = 0; faceIdx < m_numberSegmentsOnFace.Size; faceIdx++)
         {
            int numberOfSegments = m_numberSegmentsOnFace[faceIdx];
            lineStarts.ReSet();
            lineEnds.ReSet();
            IwPolyFace faceToCut = m_facesToCut[faceIdx];

            for (int i = 0; i < numberOfSegments; i++)
            {
               lineStarts.Add(m_lineStartPoints[index]);
               lineEnds.Add(m_lineEndPoints[index++]);
            }

            // MergeLineSegmentsIntoFace clears createdEdges first, so each append adds only this
            // face's edges.
            MergeLineSegmentsIntoFace(faceToCut, lineStarts, lineEnds, createdEdges, true, CosmeticEdge, cosmeticVertexMovements);
            NewEdges.Append(createdEdges);
         }

         // Vertices made by slicing move first, then the caller's vertices.
         if (CosmeticEdge)
         {
            MoveVertices(cosmeticVertexMovements);
         }

         if (m_vertexMovements != null)
            MoveVertices(m_vertexMovements);

         return IwModelerErrorCodes.Success;
      }

      /// <summary>
      /// Nothing needs to be updated for the slice faces operation.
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
      /// <param name="polyBrep"> <see cref="IwPolyBrep" /> to be updated.</param>
      /// <returns>Error code reflecting if any errors occurred during this operation.</returns>
      public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
      {
         return UpdatePolyBrepFromUndoStream(polyBrep);
      }
   }
}
