/*
 * Computes per-vertex ambient visibility values by firing a fan of rays from just above each
 * vertex against one stored mesh and summing the cosine weights of the rays that hit nothing. The
 * constructors build that mesh from a poly brep or a subdivision brep, optionally merged with a
 * floor rectangle, or borrow a mesh the caller owns. ComputePolyBrepOcclusion does the ray work in
 * parallel and hands over the floor and its values on the first call only. ComputeSubDOcclusion
 * runs it on a smoothed subdivision surface and then blends each vertex with its neighbours
 * through edge auxiliary data. ComputeMeshOcclusion does the same ray work for the vertices of a
 * plain mesh.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    public class IwAmbientOcclusion : IwAObject
    {
        /// <summary>
        /// Floor built by the first two constructors; it is set to null once
        /// ComputePolyBrepOcclusion has handed it over, so later calls return no floor.
        /// </summary>
        IwPolyBrep m_groundPlane;
        /// <summary>
        /// Mesh that every ray test runs against, whichever input is being shaded.
        /// </summary>
        IwMesh     m_mesh;
        /// <summary>
        /// True only when the mesh came from the caller, in which case Dispose leaves it alone.
        /// </summary>
        bool       m_meshIsBorrowed;

        /// <summary>
        /// The floor is a rectangle 15 percent larger than the model's footprint, placed at z = 0,
        /// and its divisions scale with the longer side. For example, a 10 by 5 footprint with 20
        /// divisions gives 20 by 10 cells. When makeGroundPlane is set, it is merged into an owned
        /// copy of the model used for ray tests.
        /// </summary>
        public IwAmbientOcclusion(IwPolyBrep singlePoly, bool makeGroundPlane, int numDivisions)
        {
            IwExtent3d bbox = singlePoly.CalculateBoundingBox();
            bbox.ExpandRelative(0.15);

            m_groundPlane = new IwPolyBrep(singlePoly.Tolerance);
            IwPolyModelerPrimitives primitives = new IwPolyModelerPrimitives(m_groundPlane);

            IwVector3d lowPoint = bbox.Evaluate(0.0, 0.0, 0.0);
            // The corner at parameter 0 on each axis is dropped onto z = 0, so the floor lies at z
            // = 0 whatever the model's height.
            lowPoint.z = 0.0;
            IwVector3d diag = bbox.DiagonalVector;
            double     maxXY = Math.Max(diag.x, diag.y);

            // The cast truncates, so a 3.3 by 10 footprint with 20 divisions gives 6 by 20 cells,
            // not 7 by 20.
            int numXDivisions = (int)(numDivisions * diag.x / maxXY);
            int numYDivisions = (int)(numDivisions * diag.y / maxXY);

            IwAxis2Placement axis = new IwAxis2Placement(lowPoint);
            primitives.CreateRectangle(diag.x, diag.y, numXDivisions, numYDivisions, axis);

            IwPolyBrep meshPoly = new IwPolyBrep(singlePoly, false, false);
            if (makeGroundPlane)
                meshPoly.CopyFacesFrom(m_groundPlane, null, false, false, null, null, false, false);
            else
                m_groundPlane = null;
            // The count of changes that it reports is discarded.
            meshPoly.FixTriangulation(out int _);

            // The mesh built here is owned, so Dispose releases it.
            m_mesh             = meshPoly.CreateMeshStructureFromPolyBrep(true, false);
            m_meshIsBorrowed   = false;
        }

        public IwAmbientOcclusion(IwSSBrep ssBrep, bool makeGroundPlane, int numDivisions)
        {
            ssBrep.CalculateBoundingBox(out IwExtent3d bbox);

            IwVector3d diag   = bbox.DiagonalVector;
            // The tolerance comes from the diagonal before the 15 percent growth; a diagonal of
            // length 100 gives 1e-10.
            double     smTol  = diag.Length() * 1.0e-12;

            bbox.ExpandRelative(0.15);
            m_groundPlane = new IwPolyBrep(smTol);
            IwPolyModelerPrimitives primitives = new IwPolyModelerPrimitives(m_groundPlane);

            IwVector3d lowPoint = bbox.Evaluate(0.0, 0.0, 0.0);
            lowPoint.z = 0.0;
            diag       = bbox.DiagonalVector;
            double maxXY = Math.Max(diag.x, diag.y);

            int numXDivisions = (int)(numDivisions * diag.x / maxXY);
            int numYDivisions = (int)(numDivisions * diag.y / maxXY);

            IwAxis2Placement axis = new IwAxis2Placement(lowPoint);
            primitives.CreateRectangle(diag.x, diag.y, numXDivisions, numYDivisions, axis);

            Dictionary<IwSSVertex, IwPolyVertex> ssToPolyVertexMap = new();
            Dictionary<IwSSEdge, IwPolyEdge>     ssToPolyEdgeMap   = new();
            Dictionary<IwSSFace, IwPolyFace>     ssToPolyFaceMap   = new();

            // The subdivision surface is turned into a polygon brep at the same tolerance; the
            // three maps receive its vertex, edge and face correspondences.
            IwPolyBrep meshPoly = IwSSBrep.CreatePolyBrepFrom(
                ssBrep,
                IwSubdivisionSurfaceType.PixarCatmulClark,
                smTol, true, true,
                ssToPolyVertexMap,
                ssToPolyEdgeMap,
                ssToPolyFaceMap);

            meshPoly.FixTriangulation(out int _);
            if (makeGroundPlane)
                meshPoly.CopyFacesFrom(m_groundPlane, null, false, false, null, null, false, false);
            else
                m_groundPlane = null;

            // Triangulation is fixed again after the floor faces join the brep.
            meshPoly.FixTriangulation(out int _);
            m_mesh           = meshPoly.CreateMeshStructureFromPolyBrep(true, false);
            m_meshIsBorrowed = false;
        }

        /// <summary>
        /// The caller keeps ownership of the mesh and must keep it alive while this object is used;
        /// no floor exists, so the floor outputs stay null.
        /// </summary>
        public IwAmbientOcclusion(IwMesh singleMesh)
        {
            m_mesh = singleMesh;
            m_meshIsBorrowed = true;
        }

        protected override void Dispose(bool disposing)
        {
            // The guard keeps a second Dispose call from disposing the owned mesh twice.
            if (!IsDisposed)
            {
                if (!m_meshIsBorrowed)
                    m_mesh.Dispose();
                base.Dispose(disposing);
            }
        }

#region  getAmbientOcclusion calls with various input objects (except single point)

        /// <summary>
        /// Refills ambientVectors with the directions to test, with the normal first; 13 directions
        /// for floor vertices and 17 for the others.
        /// </summary>
        internal void ComputeAmbientVectors(
            IwVector3d             normalVector,
            IwTArray<IwVector3d>   ambientVectors,
            bool                   shadowsOnGroundPlane)
        {
            if (shadowsOnGroundPlane)
            {
                IwVector3d zero    = IwVector3d.Zero;
                ambientVectors.ReSet();
                ambientVectors.Add(normalVector);

                normalVector.MakeUnitOrthoVectors(null, out IwVector3d vec1, out IwVector3d vec2, out IwVector3d vec3);
                IwAxis2Placement axis = new IwAxis2Placement(false);
                // The second direction is the normal tilted 20 degrees about vec2.
                axis.RotateAboutAxisDegrees(20.0, vec2);
                IwVector3d nextVector = axis.TransformVector(normalVector);
                ambientVectors.Add(nextVector);

                IwAxis2Placement axis2 = new IwAxis2Placement(false);
                axis2.RotateAboutAxisDegrees(30.0, vec1);
                // Eleven 30-degree steps about vec1, each applied to the last vector added, give
                // 12 directions spaced through a full turn.
                for (int i = 0; i < 11; i++)
                {
                    IwVector3d savedVector = ambientVectors.LastElement;
                    IwVector3d transformed = axis2.TransformVector(savedVector);
                    ambientVectors.Add(transformed);
                }
            }
            else
            {
                IwVector3d zero    = IwVector3d.Zero;
                ambientVectors.ReSet();
                ambientVectors.Add(normalVector);

                normalVector.MakeUnitOrthoVectors(null, out IwVector3d vec1, out IwVector3d vec2, out IwVector3d vec3);
                IwAxis2Placement axis = new IwAxis2Placement(false);
                // The first ring starts from the normal tilted 22.5 degrees about vec2.
                axis.RotateAboutAxisDegrees(22.5, vec2);
                IwVector3d nextVector = axis.TransformVector(normalVector);
                ambientVectors.Add(nextVector);

                IwAxis2Placement axis2 = new IwAxis2Placement(false);
                axis2.RotateAboutAxisDegrees(90.0, vec1);
                // Three 90-degree steps about vec1 give a ring of four directions.
                for (int i = 0; i < 3; i++)
                {
                    IwVector3d savedVector = ambientVectors.LastElement;
                    IwVector3d transformed = axis2.TransformVector(savedVector);
                    ambientVectors.Add(transformed);
                }
                nextVector = axis.TransformVector(nextVector);
                ambientVectors.Add(nextVector);

                IwAxis2Placement axis3 = new IwAxis2Placement(false);
                axis3.RotateAboutAxisDegrees(30.0, vec1);
                // Eleven 30-degree steps give a second ring of 12 directions, bringing the total
                // to 17.
                for (int i = 0; i < 11; i++)
                {
                    IwVector3d savedVector = ambientVectors.LastElement;
                    IwVector3d transformed = axis3.TransformVector(savedVector);
                    ambientVectors.Add(transformed);
                }
            }
        }

        /// <summary>
        /// Gives each direction the cosine of its angle to the normal as its weight, or zero past
        /// 80 degrees; the normal itself weighs 1, a 45-degree ray weighs about 0.707, and an
        /// 85-degree ray weighs 0.
        /// </summary>
        internal void ComputeAmbientWeights     (
            IwVector3d             normalVector,
            IwTArray<IwVector3d>   ambientVectors,
            IwTArray<double>       ambientWeights)
        {
            int numAmbientVectors = ambientVectors.Size;
            ambientWeights.ReSet();
            ambientWeights.SetSize(numAmbientVectors);
            for (int i = 0; i < numAmbientVectors; i++)
            {
                IwVector3d vec = ambientVectors[i];
                double     dot = vec.Dot(normalVector);
                // A negative dot product means the direction is more than 90 degrees from the
                // normal.
                if (dot < 0.0)
                {
                    ambientWeights[i] = 0.0;  // pointing in very opposite direction
                    continue;
                }

                double angle = vec.AngleBetweenInDegreesUnitizedVectors(normalVector);
                if (angle > 80.0)
                    ambientWeights[i] = 0.0;
                else
                    ambientWeights[i] = Math.Cos(IwMath.DegreesToRadians(angle));
            }
        }

        /// <summary>
        /// Computes ray-based values on the smoothed surface, then replaces each vertex value with
        /// a weighted average over the triangles around it, floor vertices included.
        /// </summary>
        public void ComputeSubDOcclusion(
            IwSSBrep            ssBrep,
            out IwTArray<double> occlusion,
            out IwPolyBrep          groundPlane,
            out IwTArray<double> groundPlaneOcclusion)
        {
            occlusion = new IwTArray<double>();

            Dictionary<IwSSVertex, IwPolyVertex> vertMap = new();
            Dictionary<IwSSEdge, IwPolyEdge>   edgeMap = new();
            Dictionary<IwSSFace, IwPolyFace>   faceMap = new();

            // The surface is smoothed at the stored mesh's tolerance; the maps it fills are not
            // read afterward.
            IwPolyBrep smoothMesh = IwSSBrep.CreatePolyBrepFrom(
                ssBrep,
                IwSubdivisionSurfaceType.PixarCatmulClark,
                m_mesh.Tolerance,
                true, true,
                vertMap, edgeMap, faceMap);

            // This call consumes the stored floor, so only the first call on an object gets floor
            // results.
            ComputePolyBrepOcclusion(smoothMesh, occlusion, out groundPlane, out groundPlaneOcclusion);

            // do it again, to get even finer effect
            IwTArray<IwPolyVertex> smoothPolyVerts = smoothMesh.GetPolyVertices();
            int                    numPolyVertices = smoothPolyVerts.Size;
            IwTArray<IwPolyEdge>   savedEdges      = new IwTArray<IwPolyEdge>();

            // Floor vertices and their values are appended after the model's, so index i matches
            // in both arrays for the passes below.
            if (groundPlane != null)
            {
                IwTArray<IwPolyVertex> meshPolyVertices = groundPlane.GetPolyVertices();
                smoothPolyVerts.Append(meshPolyVertices);
                occlusion.Append(groundPlaneOcclusion);
            }

            // First pass: stores 1 minus each vertex's value and its normal on every edge that
            // starts at that vertex, creating the auxiliary data where none exists.
            for (int i = 0; i < smoothPolyVerts.Size; i++)
            {
                IwPolyVertex polyVert = smoothPolyVerts[i];
                polyVert.GetStartingPolyEdges(savedEdges);
                double value = occlusion[i];
                IwVector3d normal = polyVert.ComputeAverageNormal(false);
                foreach (IwPolyEdge edge in savedEdges)
                {
                    if (edge.AuxillaryEdgeData is not IwPolyVertAuxData polyVertAux)
                    {
                        edge.SetAuxData(new IwPolyVertAuxData());
                        polyVertAux = edge.AuxillaryEdgeData as IwPolyVertAuxData;
                    }
                    polyVertAux!.m_UVA.z = 1.0 - value;
                    polyVertAux.m_vNormal = normal;
                }
            }

            // Second pass: averages over each edge's own vertex, the next vertex counterclockwise
            // and, at half weight, the third vertex of the face; this reads the 1-minus form from
            // the first pass, so the averages come out in that form.
            for (int i = 0; i < smoothPolyVerts.Size; i++)
            {
                smoothPolyVerts[i].GetStartingPolyEdges(savedEdges);
                double value = 0.0;
                foreach (IwPolyEdge edge in savedEdges)   // average it over three vertices
                {
                    IwPolyVertAuxData polyVertAux1 = edge.AuxillaryEdgeData as IwPolyVertAuxData;
                    IwPolyVertAuxData polyVertAux2 = edge.CCWPolyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    IwPolyVertAuxData polyVertAux3 = edge.CCWPolyEdge.CCWPolyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    // This walk assumes triangles, and each of the three edges must have received
                    // auxiliary data in the first pass.
                    value += polyVertAux1!.m_UVA.z + polyVertAux2!.m_UVA.z + 0.5 * polyVertAux3!.m_UVA.z;
                }

                // Each edge contributes a weight of 1 + 1 + 0.5 = 2.5; with four edges and every
                // stored value 0.3, the sum is 3.0 and dividing by 10 gives 0.3.
                value /= 2.5 * savedEdges.Size;
                occlusion[i] = value;
            }

            // Third pass: writes the averaged values back onto the edges only after every average
            // is done, so no average reads a value that was already blended.
            for (int i = 0; i < smoothPolyVerts.Size; i++)
            {
                smoothPolyVerts[i].GetStartingPolyEdges(savedEdges);
                foreach (IwPolyEdge edge in savedEdges)
                {
                    IwPolyVertAuxData polyVertAux = edge.AuxillaryEdgeData as IwPolyVertAuxData;
                    polyVertAux!.m_UVA.z = occlusion[i];
                }
            }

            // gather the ground plane values up again
            if (groundPlaneOcclusion != null)
            {
                // Floor values sit after the model's numPolyVertices entries and are copied back
                // in order.
                for (int i = 0; i < groundPlaneOcclusion.Size; i++)
                    groundPlaneOcclusion[i] = occlusion[i + numPolyVertices];
            }

            // The model's values are trimmed so that only model vertices remain.
            occlusion.SetSize(numPolyVertices);
        }

        public void ComputePolyBrepOcclusion(
            IwPolyBrep        poly,
            IwTArray<double>  occlusion,
            out IwPolyBrep         groundPlane,
            out IwTArray<double> groundPlaneOcclusion)
        {
            // The floor is handed to the caller and the field is cleared, which makes floor output
            // a one-time result.
            groundPlane = m_groundPlane;
            m_groundPlane = null;
            groundPlaneOcclusion = null;

            IwExtent3d bbox = m_mesh.GetOrCalculateBoundingBox(true, true);
            double size = bbox.DiagonalVector.Length();
            // Rays start 1e-5 of the mesh diagonal above each vertex, 0.002 for a diagonal of 200,
            // so they do not strike the faces at their own start point.
            double stepOffDist = size * 1.0e-6 * 10;

            IwBVHTree topNode = m_mesh.BVHTree;

            IwTArray<IwPolyVertex> vertices = poly.GetPolyVertices();
            int numPolyVertices = vertices.Size;

            int groundPolyVertexStart = 0;
            if (groundPlane != null)
            {
                IwTArray<IwPolyVertex> groundVerts = groundPlane.GetPolyVertices();
                // This variable holds the count of floor vertices, which sit after the model's
                // vertices in the list.
                groundPolyVertexStart = groundVerts.Size;
                vertices.Append(groundVerts);
            }
            int numVerts = vertices.Size;

            occlusion.ReSet();
            // The array is sized before the parallel loop because each worker writes only its own
            // indices.
            occlusion.SetSize(numVerts);

            // Ranges hold about numVerts divided by the core count, at least 1; 1000 vertices on 8
            // cores give ranges of 125, and each range builds its own scratch arrays.
            int numThreads = Environment.ProcessorCount;
            Parallel.ForEach(
                Partitioner.Create(0, numVerts, Math.Max(1, numVerts / numThreads)),
                range =>
                {
                    IwTArray<IwVector3d> tmpWeightVectors = new IwTArray<IwVector3d>();
                    IwTArray<double> tmpWeights = new IwTArray<double>();
                    for (int i = range.Item1, end = range.Item2; i < end; i++)
                    {
                        IwPolyVertex   polyVert       = vertices[i];
                        IwVector3d          normal         = polyVert.ComputeAverageNormal(false);
                        // If the first normal is degenerate, the other averaging mode is tried.
                        if (normal.LengthSquared() < 1.0e-24)
                            normal = polyVert.ComputeAverageNormal(true);
                        if (normal.LengthSquared() < 1.0e-24)
                        {
                            // A vertex with no usable normal is given full visibility, 1.0.
                            occlusion[i] = 1.0;
                            continue;
                        }
                        IwVector3d          shiftedPoint   = polyVert.Point + normal * stepOffDist;
                        bool                onGroundPlane  = false;
                        // Floor vertices take the 13-direction fan, and model vertices take the
                        // 17-direction fan.
                        if (i >= numPolyVertices)
                            onGroundPlane = true;

                        ComputeAmbientVectors(normal, tmpWeightVectors, onGroundPlane);
                        ComputeAmbientWeights (normal, tmpWeightVectors, tmpWeights);

                        double ratio = 0.0, totWeight = 0.0;

                        for (int j = 0; j < tmpWeightVectors.Size; j++)
                        {
                            double value = tmpWeights[j];
                            if (value <= 0.0)
                                continue;

                            totWeight += value;
                            IwVector3d weight = tmpWeightVectors[j];
                            // Each ray is as long as the mesh diagonal, so it can cross the whole
                            // model, with a tolerance of 1e-12 of that length.
                            m_mesh.RayFireOnMesh(shiftedPoint, weight, size, size * 1.0e-12,
                                out bool fired, out _, out _, out _);
                            if (!fired) // it doesn't hit anything
                            {
                                ratio += value;
                            }
                        }

                        // The first direction is the normal, with weight 1, so totWeight is at
                        // least 1 and the division is defined.
                        occlusion[i] = ratio / totWeight;
                        // Squaring darkens partly blocked vertices: an unblocked share of 0.5
                        // becomes 0.25.
                        occlusion[i] = occlusion[i] * occlusion[i];

                        // The floor on values keeps model vertices at 0.2 or above, while floor
                        // vertices may drop to 0.1; a value of 0.16 is raised to 0.2 on the model
                        // but kept on the floor.
                        if (i < numPolyVertices)
                        {
                            if (occlusion[i] < 0.2)
                                occlusion[i] = 0.2;
                        }
                        else
                        {
                            if (occlusion[i] < 0.1)
                                occlusion[i] = 0.1;
                        }
                    }
                });

            if (groundPlane != null)
            {
                groundPlaneOcclusion = new IwTArray<double>();
                for (int i = 0; i < groundPolyVertexStart; i++)
                    groundPlaneOcclusion.Add(occlusion[i + numPolyVertices]);
                // The floor values have been moved out, and the caller's array keeps only the
                // model's entries.
                occlusion.SetSize(numPolyVertices);
            }
        }

        /// <summary>
        /// Writes one value per mesh vertex into occlusion, firing rays against the stored mesh
        /// rather than the input mesh, and always uses the 17-direction fan without floor handling.
        /// </summary>
        public void ComputeMeshOcclusion(
            IwMesh           mesh,
            IwTArray<double> occlusion)
        {
            IwExtent3d bbox = m_mesh.GetOrCalculateBoundingBox(true, true);
            double size = bbox.DiagonalVector.Length();
            double stepOffDist = size * 1.0e-6 * 10;

            IwBVHTree topNode = m_mesh.BVHTree;

            int numVertices     = mesh.NumberOfVertices;
            var vertexToNormals = new Dictionary<int, IwVector3d>();

            int numFaces = mesh.NumberOfFaces;

            // need to make a map of points to normals, since this is how we are set up here.
            IwTArray<int>   indices      = new IwTArray<int>();
            IwTArray<IwVector3d> points       = new IwTArray<IwVector3d>();
            IwTArray<int>   normIndices  = new IwTArray<int>();
            IwTArray<IwVector3d> normVecs    = new IwTArray<IwVector3d>();
            // Each vertex takes the normal from the first face corner that names it; the j-th
            // point index is paired with the j-th normal of the same face.
            for (int i = 0; i < numFaces; i++)
            {
                mesh.GetFacePointsAndIndices(i, points, indices);
                mesh.GetFaceNormalsAndIndices(i, normVecs, normIndices);

                for ( int j = 0; j < indices.Size; j++)
                {
                    if (!vertexToNormals.ContainsKey(indices[j]))
                        vertexToNormals.Add(indices[j], normVecs[j]);
                }
            }

            occlusion.ReSet();
            occlusion.SetSize(numVertices);

            int numThreads = Environment.ProcessorCount;
            Parallel.ForEach(
                Partitioner.Create(0, numVertices, Math.Max(1, numVertices / numThreads)),
                range =>
                {
                    IwTArray<IwVector3d> tmpWeightVectors = new IwTArray<IwVector3d>();
                    IwTArray<double> tmpWeights = new IwTArray<double>();
                    for (int i = range.Item1, end = range.Item2; i < end; i++)
                    {
                        // Every vertex index below numVertices must be named by some face, or this
                        // lookup throws.
                        IwVector3d normal = vertexToNormals[i];
                        IwVector3d point  = mesh.VertexPoints[i];

                        if (normal.LengthSquared() < 1.0e-24)
                        {
                            occlusion[i] = 1.0;
                            continue;
                        }
                        IwVector3d          shiftedPoint   = point + normal * stepOffDist;

                        ComputeAmbientVectors(normal, tmpWeightVectors, false);
                        ComputeAmbientWeights (normal, tmpWeightVectors, tmpWeights);

                        double ratio = 0.0, totWeight = 0.0;

                        for (int j = 0; j < tmpWeightVectors.Size; j++)
                        {
                            double value = tmpWeights[j];
                            if (value <= 0.0)
                                continue;

                            totWeight += value;
                            IwVector3d weight = tmpWeightVectors[j];
                            m_mesh.RayFireOnMesh(shiftedPoint, weight, size, size * 1.0e-12,
                                out bool fired, out _, out _, out _);
                            if (!fired) // it doesn't hit anything
                            {
                                ratio += value;
                            }
                        }

                        occlusion[i] = ratio / totWeight;  // unoccluded values come closer to 1.0
                        // The fourth power darkens more strongly than the poly brep version: 0.8
                        // becomes about 0.41, and 0.5 becomes 0.0625, which is then raised to 0.2.
                        occlusion[i] = occlusion[i] * occlusion[i] * occlusion[i] * occlusion[i];

                        if (occlusion[i] < 0.2)
                            occlusion[i] = 0.2;
                    }
                });
        }
#endregion getAmbientOcclusion calls with various input objects
    }
}
