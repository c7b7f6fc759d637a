/*
 * Removes groups of faces from a poly brep and can close each resulting hole with a new face. The
 * whole brep is written to the undo stream before any change, and UndoDisabled is set, so Undo
 * restores it by reading that stream back. Each group is cut free along its surrounding edges by
 * SplitMeshAtEdges and then deleted. When MakeNewFace is true, the edges created by the split are
 * sorted and joined into a face.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwRemoveFacesPMO : IwPolyModelingOperation
    {
        [NonSerialized]
        protected IwTGroups<IwPolyFace> m_facesToRemove;
        public bool MakeNewFace { get; set; }

        public IwRemoveFacesPMO(IwTGroups<IwPolyFace> facesToRemove, bool makeNewFace)
        {
            MakeNewFace = makeNewFace;
            m_facesToRemove = new IwTGroups<IwPolyFace>(facesToRemove);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            WritePolyBrepToUndoStream(polyBrep);
            UndoDisabled = true;
            
            // These arrays and maps are created once and reused for every group in the loop below.
            var edgesStarted = new IwTArray<IwPolyEdge>();
            var edgesCreated = new IwTArray<IwPolyEdge>();
            var copyToNewVertexMap = new Dictionary<IwPolyVertex, IwPolyVertex>();
            var newVertexToCopyMap = new Dictionary<IwPolyVertex, IwPolyVertex>();
            var facesSurroundingFacesArray = new IwTArray<IwPolyFace>();
            UndoDisabled = true;

            for (var i = 0; i < m_facesToRemove.Size; i++)
            {
                // Loads group i into facesSurroundingFacesArray; the next call gathers that
                // group's surrounding edges into edgesStarted.
                m_facesToRemove.GetObjectsInGroup(i, facesSurroundingFacesArray);
                IwPolyModelerFunctions.GetEdgesSurroundingFaces(facesSurroundingFacesArray, edgesStarted);
                SplitMeshAtEdges(edgesStarted, facesSurroundingFacesArray, true, false, edgesCreated, null, copyToNewVertexMap,
                    newVertexToCopyMap);

                // The shell is read from the first surrounding edge before DeleteFaces runs, so
                // each group must have at least one surrounding edge.
                var firstEdgeMove = edgesStarted[0].PolyFace.PolyShell;
                DeleteFaces(facesSurroundingFacesArray);

                if (!MakeNewFace) continue;

                var edgesToConnect = new IwTArray<IwPolyEdge>();
                var edgesToDelete = new IwTArray<IwPolyEdge>();

                foreach (var edge in edgesCreated)
                {
                    // An edge whose start and end vertex are the same closes on itself. It is
                    // deleted rather than joined into the new face.
                    if (edge.StartVertex == edge.EndVertex)
                    {
                        edgesToDelete.Add(edge);
                    }
                    else
                    {
                        edgesToConnect.Add(edge);
                    }
                }

                DeleteEdges(edgesToDelete);
                // The remaining edges are joined into a face on the shell taken before the
                // deletion.
                MakeFaceWithEdgesFirst(polyBrep, firstEdgeMove, edgesToConnect);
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
    }
}
