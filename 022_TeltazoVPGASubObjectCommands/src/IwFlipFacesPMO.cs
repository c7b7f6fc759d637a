/*
 * Reverses the orientation of a chosen set of poly faces after cutting them loose from the rest of
 * the mesh. Execution first writes a snapshot of the brep to the undo stream. It then groups the
 * chosen faces into edge-connected groups, splits the mesh along the edges around each group,
 * reverses every chosen face, and rebuilds wires on lamina edges. Undo restores the whole brep
 * from the snapshot, and Update does nothing.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwFlipFacesPMO : IwPolyModelingOperation
    {
        [NonSerialized]
        protected IwAxis2Placement m_symmetryPlane = null;

        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToFlip = null;

        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToDelete = null;

        public IwFlipFacesPMO(IwTArray<IwPolyFace> facesToSubdivide, IwAxis2Placement symmetryPlane)
        {
            m_symmetryPlane = symmetryPlane;
            m_facesToFlip = new IwTArray<IwPolyFace>(facesToSubdivide);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_facesToFlip != null)
            {
                // The snapshot is written before any edit because Undo rebuilds the brep only from
                // this stream.
                WritePolyBrepToUndoStream(polyBrep);
                UndoDisabled = true;

                // Collects the edges reported by the split calls. This local array, not the field
                // of the same name, is what SplitMeshAtEdges receives.
                IwTArray<IwPolyEdge> m_edgesToDelete = new IwTArray<IwPolyEdge>();

                // The same two dictionaries are passed to every SplitMeshAtEdges call, so vertex
                // mappings build up across all groups instead of starting fresh for each one.
                Dictionary<IwPolyVertex, IwPolyVertex> vFrontMapper = new Dictionary<IwPolyVertex, IwPolyVertex>();
                Dictionary<IwPolyVertex, IwPolyVertex> vBackMapper = new Dictionary<IwPolyVertex, IwPolyVertex>();

                IwTGroups<IwPolyFace> adjacentGroups = new IwTGroups<IwPolyFace>();
                // Faces that share edges land in one group. For example, two separate selected
                // patches give two groups, and each group is split along its own boundary.
                IwPolyModelerFunctions.GetAdjacentFaceGroups(m_facesToFlip, IwPolyFaceGroupingType.EdgeGrouping, adjacentGroups);

                IwTArray<IwPolyEdge> edgesAtList = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyFace> facesAtGroup = new IwTArray<IwPolyFace>();
                for (int i = 0; i < adjacentGroups.Size; i++)
                {
                    adjacentGroups.GetObjectsInGroup(i, facesAtGroup);
                    IwPolyModelerFunctions.GetEdgesSurroundingFaces(facesAtGroup, edgesAtList);

                    SplitMeshAtEdges(edgesAtList, facesAtGroup, false, false, m_edgesToDelete, null, vFrontMapper, vBackMapper);
                }

                // All splits finish before any face is reversed, so each group's boundary is cut
                // while the faces still have their original orientation.
                foreach (IwPolyFace face in m_facesToFlip)
                {
                    face.ReverseOrientation();
                }

                // Wires are cleaned and then recreated on lamina edges once the faces have been
                // reversed.
                polyBrep.CleanupWires();
                polyBrep.CreateWireEdgesOnLaminas();
            }
            // Success is returned even when m_facesToFlip is null, in which case nothing is
            // changed and no snapshot is written.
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

    }
}
