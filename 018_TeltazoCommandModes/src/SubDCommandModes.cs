/*
 * Two static checks collect the faces that mark where a subdivision object's limit surface folds
 * or crosses itself, returning them in a HashSet so each face appears once. Both pick a
 * subdivision level from the constraint tweaker, falling back to 1. Both then temporarily move the
 * vertices beside valence-3 corners of pentagons, build a subdivision brep, and restore the saved
 * points before analysing that brep. SubDFindRealSelfIntersections triangulates the brep and runs
 * a face intersection test. SubDFindSimpleSelfIntersections applies angle tests at face points and
 * vertex points and reports control-mesh faces.
 */
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    public partial class SubDCommandModes
    {
        /// <summary>
        /// Returns faces of the triangulated surface as reported by FindSelfIntersection, not
        /// control-mesh faces; an empty set means no intersection was found.
        /// </summary>
        public static HashSet<IIdentifiable> SubDFindRealSelfIntersections(VPGASubDObject subd)
        {
            HashSet<IIdentifiable> result = new HashSet<IIdentifiable>();
            int level = 0;
            if (subd.SubDExec.RefMeshConstraintTweaker != null)
            {
                level = subd.SubDExec.RefMeshConstraintTweaker.GetMaximumSubdivisionLevel();
            }
            // A level of 0, whether there is no tweaker or the tweaker itself reports 0, is raised
            // to 1 so the brep is always subdivided at least once.
            if (level == 0)
            {
                level = 1;
            }

            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> faces = subd.SubDExec.ControlMesh.GetPolyFaces();
            IwTArray<IwPolyVertex> vertices = subd.SubDExec.ControlMesh.GetPolyVertices();
            // Positions are stored in the same order as `vertices`, so the restore loop below can
            // pair them by index.
            IwTArray<IwVector3d> savedPoints = new IwTArray<IwVector3d>();
            foreach (IwPolyVertex vertex in vertices)
            {
                savedPoints.Add(vertex.Point);
            }

            // pull in the vertices next to valence 3 corners of pentagons before subdividing
            foreach (IwPolyFace face in faces)
            {
                if (face.GetNumberOfPolyEdges() == 5)
                {
                    face.GetPolyEdges(faceEdges);
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        // For each edge of a pentagon that starts at a valence-3 vertex, the code
                        // follows the radial edge to its CCW successor and moves that successor's
                        // start vertex to the point at parameter 0.25 along it.
                        if (edge.StartVertex.ComputeValence() == 3)
                        {
                            IwPolyEdge radial = edge.Radial;
                            if (radial != null)
                            {
                                IwPolyEdge nextEdge = radial.CCWPolyEdge;
                                nextEdge.StartVertex.Point = nextEdge.Evaluate(0.25);
                            }
                        }
                    }
                }
            }

            // The brep is built while the adjusted positions are in place; the original points are
            // written back right after, so the control mesh ends as it started, but the brep
            // reflects the adjustment.
            using (IwSSBrep subdBrep = subd.SubDExec.CreateSubdivisionBrep(level, true, true))
            {
                // restore the control mesh
                for (int index = 0; index < vertices.Size; index++)
                {
                    vertices[index].Point = savedPoints[index];
                }

                // The tolerance scales with object size: a bounding-box diagonal of 100 gives
                // 1e-10.
                IwPolyBrep triangles = IwSSBrep.CreateTriangularPolyBrepFrom(subdBrep,
                    subd.LocalBoundingBox.DiagonalVector.Length() * 1e-12);
                subdBrep.Dispose();

                IwTArray<IwPolyFace> intersectingFaces = new IwTArray<IwPolyFace>();
                triangles.FindSelfIntersection(intersectingFaces);
                foreach (IwPolyFace face in intersectingFaces)
                {
                    result.Add(face);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns control-mesh faces rather than triangles. It also differs from the Real variant
        /// in skipping non-manifold radial edges when pulling vertices in.
        /// </summary>
        public static HashSet<IIdentifiable> SubDFindSimpleSelfIntersections(VPGASubDObject subd)
        {
            HashSet<IIdentifiable> result = new HashSet<IIdentifiable>();
            int level = 0;
            if (subd.SubDExec.RefMeshConstraintTweaker != null)
            {
                level = subd.SubDExec.RefMeshConstraintTweaker.GetMaximumSubdivisionLevel();
            }
            if (level == 0)
            {
                level = 1;
            }

            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> faces = subd.SubDExec.ControlMesh.GetPolyFaces();
            IwTArray<IwPolyVertex> vertices = subd.SubDExec.ControlMesh.GetPolyVertices();
            IwTArray<IwVector3d> savedPoints = new IwTArray<IwVector3d>();
            foreach (IwPolyVertex vertex in vertices)
            {
                savedPoints.Add(vertex.Point);
            }

            // pull in the vertices next to valence 3 corners of pentagons before subdividing
            foreach (IwPolyFace face in faces)
            {
                if (face.GetNumberOfPolyEdges() == 5)
                {
                    face.GetPolyEdges(faceEdges);
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        if (edge.StartVertex.ComputeValence() == 3)
                        {
                            IwPolyEdge radial = edge.Radial;
                            if (radial != null && radial.IsManifold())
                            {
                                IwPolyEdge nextEdge = radial.CCWPolyEdge;
                                nextEdge.StartVertex.Point = nextEdge.Evaluate(0.25);
                            }
                        }
                    }
                }
            }

            using (IwSSBrep subdBrep = subd.SubDExec.CreateSubdivisionBrep(level, true, true))
            {
                // restore the control mesh
                for (int index = 0; index < vertices.Size; index++)
                {
                    vertices[index].Point = savedPoints[index];
                }

                IwTArray<IwPolyFace> vertexFaces = new IwTArray<IwPolyFace>();
                IwTArray<IwSSVertex> ssVertices = subdBrep.GetSSVertexArray();
                IwTArray<IwSSEdge> ssEdges = new IwTArray<IwSSEdge>();
                foreach (IwSSVertex ssVertex in ssVertices)
                {
                    // Each brep vertex is classified by the control-mesh element it came from,
                    // either a face (a face point) or a vertex (a vertex point); a vertex whose
                    // parent is neither is ignored.
                    IwPolyFace parentFace = ssVertex.ControlMeshParent as IwPolyFace;
                    if (parentFace != null)
                    {
                        // face point: check whether the surface folds back across the face
                        ssVertex.GetEdgesStartingHere(ssEdges);
                        // Only face points with exactly four outgoing edges are tested, and only
                        // the first two after truncation. For each of these, the walk mate, CCW,
                        // mate, CCW reaches the edge treated as opposite, and an angle under 90
                        // degrees between the two directions flags the parent face.
                        if (ssEdges.Size == 4)
                        {
                            ssEdges.SetSize(2);
                            foreach (IwSSEdge ssEdge in ssEdges)
                            {
                                IwSSEdge mate = ssEdge.Mate;
                                if (mate != null)
                                {
                                    IwSSEdge nextMate = mate.CCWE.Mate;
                                    if (nextMate != null)
                                    {
                                        IwSSEdge oppositeEdge = nextMate.CCWE;
                                        if (ssEdge.CCWVector.AngleBetweenInDegrees(oppositeEdge.CCWVector) < 90.0)
                                        {
                                            result.Add(parentFace);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        IwPolyVertex parentVertex = ssVertex.ControlMeshParent as IwPolyVertex;
                        if (parentVertex != null)
                        {
                            // vertex point: check for sharp spikes between neighbouring edges
                            ssVertex.GetEdgesStartingHere(ssEdges);
                            // Each outgoing edge direction is compared with the reversed direction
                            // of its clockwise neighbour; if they are less than 20 degrees apart,
                            // every face around the parent control vertex is added.
                            foreach (IwSSEdge ssEdge in ssEdges)
                            {
                                IwSSEdge previousEdge = ssEdge.CWE;
                                IwVector3d outgoing = ssEdge.CCWVector;
                                IwVector3d incoming = -previousEdge.CCWVector;
                                if (outgoing.AngleBetweenInDegrees(incoming) < 20.0)
                                {
                                    parentVertex.GetPolyFaces(vertexFaces);
                                    foreach (IwPolyFace face in vertexFaces)
                                    {
                                        result.Add(face);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}
