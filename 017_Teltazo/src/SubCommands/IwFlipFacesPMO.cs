using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.iwflipfacespmo", 1)]
    [Serializable]
    public class IwFlipFacesPMO : IwPolyModelingOperation
    {
        #region Protected Properties
        // Not used by SWs
        [NonSerialized]
        protected IwAxis2Placement m_symmetryPlane = default;

        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToFlip = null;

        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToDelete = null;

        #endregion

        #region Public Constructors

        public IwFlipFacesPMO() : base()
        {
        }
        /// <summary>
        /// Flip the specified set of faces to the opposite side of a symmetry plane.
        /// Reverse the direction of the edges so the faces mirror the positioning
        /// of their opposite faces on the symmetry plane.
        /// </summary>
        /// <param name="facesToSubdivide"></param>
        /// <param name="symmetryPlane"></param>
        public IwFlipFacesPMO(IwTArray<IwPolyFace> facesToSubdivide, IwAxis2Placement symmetryPlane)
        {
            m_symmetryPlane = symmetryPlane;
            m_facesToFlip = new IwTArray<IwPolyFace>(facesToSubdivide);
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// m_symmetryPlane is never read here, so the flip is done by splitting and reversing only.
        /// </summary>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_facesToFlip != null)
            {
                WritePolyBrepToUndoStream(polyBrep);
                UndoDisabled = true;
                IwTArray<IwPolyEdge> edgesToDeleteArray = new IwTArray<IwPolyEdge>();
                Dictionary<IwPolyVertex, IwPolyVertex> mappingDictionary = new Dictionary<IwPolyVertex, IwPolyVertex>();
                Dictionary<IwPolyVertex, IwPolyVertex> forward_reflect_map = new Dictionary<IwPolyVertex, IwPolyVertex>();

                IwTGroups<IwPolyFace> groups = new IwTGroups<IwPolyFace>();
                // The faces are grouped by shared edges, so each connected patch is split from the
                // rest of the mesh on its own.
                IwPolyModelerFunctions.GetAdjacentFaceGroups(m_facesToFlip, IwPolyFaceGroupingType.EdgeGrouping, groups);

                IwTArray<IwPolyEdge> edgesInGroup = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyFace> facesInGroup = new IwTArray<IwPolyFace>();
                // Iterate thru each group, and can finding all surrounding edges, and the faces surrounded by these edges.
                for (int sIndex = 0; sIndex < groups.Size; sIndex++)
                {
                    groups.GetObjectsInGroup(sIndex, facesInGroup);
                    // edgesInGroup and facesInGroup are reused for each group, and the calls are
                    // assumed to refill them.
                    IwPolyModelerFunctions.GetEdgesSurroundingFaces(facesInGroup, edgesInGroup);
                    SplitMeshAtEdges(edgesInGroup, facesInGroup, false, false, edgesToDeleteArray, null, mappingDictionary, forward_reflect_map);
                }
                // Now reverse the faces.
                foreach (IwPolyFace polyFace in m_facesToFlip)
                {
                    // The reversal runs after all splits, so orientation changes only after the
                    // flipped faces no longer share edges with unflipped ones.
                    polyFace.ReverseOrientation();
                }
                // Repaint solid edges if any have been lost (this can happen
                // on the inital mesh if there are self-intercting faces and 
                // bad mesh topolofy prior to the riparianTransfer)
                polyBrep.CleanupWires();
                polyBrep.CreateWireEdgesOnLaminas();
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            return UpdatePolyBrepFromUndoStream(polyBrep);
        }
#endregion
    }
}
