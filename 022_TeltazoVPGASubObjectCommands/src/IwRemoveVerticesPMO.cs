/*
 * Removes selected vertices from a poly brep, choosing how by the number and kind of edges that
 * start at each vertex. The brep is saved to the undo stream first and UndoDisabled is set, so
 * Undo rebuilds it from that stream. Two starting edges lead to unsplitting the edge at the
 * vertex. One edge leads to deleting a wire edge or merging coplanar faces, and no edges lead to
 * deleting a standalone vertex.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwRemoveVerticesPMO : IwPolyModelingOperation
    {
        [NonSerialized]
        protected IwTArray<IwPolyVertex> m_verticesToRemove;

        public IwRemoveVerticesPMO(IwTArray<IwPolyVertex> verticesToRemove)
        {
            m_verticesToRemove = new IwTArray<IwPolyVertex>(verticesToRemove);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            WritePolyBrepToUndoStream(polyBrep);
            UndoDisabled = true;
            
            var startingEdges = new IwTArray<IwPolyEdge>();

            foreach (var vertex in m_verticesToRemove)
            {
                // This fills startingEdges, and its size decides the branch below.
                vertex.GetStartingPolyEdges(startingEdges);

                if (startingEdges.Size == 2 &&
                     startingEdges[0].IsManifold() &&
                     startingEdges[1].IsManifold())
                {
                    // Both faces are read before the unsplit so they can still be checked for
                    // degeneracy afterwards.
                    var polyFace1 = startingEdges[0].PolyFace;
                    var polyFace2 = startingEdges[1].PolyFace;

                    RemoveVertexUnsplitPolyEdge(polyBrep, vertex);

                    if (polyFace1.IsDegenerate(true) || polyFace2.IsDegenerate(true))
                    {
                        // If removing the vertex unsplitting the poly edge makes a degenerate face, remove that face
                        polyBrep.RemoveDegenerateFaces(0.0);
                    }
                }
                else if ((startingEdges.Size == 2 && (startingEdges[0].IsLamina() || startingEdges[1].IsLamina())))
                {
                    // Reached when two edges start here, not both are manifold, and at least one
                    // is lamina; no degeneracy check follows.
                    RemoveVertexUnsplitPolyEdge(polyBrep, vertex);
                }
                else if (startingEdges.Size == 1)
                {
                    // A single edge that is neither wire nor manifold matches neither inner
                    // branch, and the vertex is left in place.
                    var startingEdge = startingEdges[0];
 
                    if (startingEdge.IsWire())
                    {
                        // The edge is removed first, then the vertex, by the same call used when
                        // no edges start at it.
                        polyBrep.DeleteWireEdge(startingEdges[0]);
                        polyBrep.DeleteStandalonePolyVertex(vertex);
                    }
                    else if(startingEdge.IsManifold())
                    {
                        // The true argument is passed through to RemoveEdgeBetweenCoplanarFaces
                        // unchanged.
                        polyBrep.RemoveEdgeBetweenCoplanarFaces(startingEdge, true);
                    }
                }
                else if (startingEdges.Size == 0)
                {
                    polyBrep.DeleteStandalonePolyVertex(vertex);
                }
                else
                {
                    // Reached for three or more starting edges, and for exactly two edges that are
                    // neither both manifold nor include a lamina edge.
                    IwAssert.Fails();
                }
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
