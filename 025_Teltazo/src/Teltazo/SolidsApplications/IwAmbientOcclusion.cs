/*
 * Estimates per-vertex ambient occlusion by firing weighted rays from each vertex at one triangle
 * mesh that the object holds for its lifetime. The constructors build that mesh from an IwPolyBrep
 * or an IwSSBrep, optionally merged with a gridded ground rectangle at z = 0, or borrow a mesh
 * from the caller. ComputePolyBrepOcclusion and ComputeMeshOcclusion process vertices in parallel.
 * For each vertex, ComputeAmbientVectors lays out a fixed fan of directions around the normal and
 * ComputeAmbientWeights weights them by cosine. The weighted share of rays that hit the mesh,
 * raised to a power and floored, becomes the vertex value. ComputeSubDOcclusion runs the poly-brep
 * version on a converted IwSSBrep and then smooths the results through edge aux data.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// Owns m_mesh unless the mesh was passed in, and holds the ground rectangle until
    /// ComputePolyBrepOcclusion hands it to the caller.
    /// </summary>
    public class IwAmbientOcclusion : IwAObject
    {
        /// <summary>
        /// Builds the ray-tracing mesh from a copy of singlePoly, optionally joined with a ground
        /// rectangle; the mesh is owned by this object and freed by Dispose.
        /// </summary>
        public IwAmbientOcclusion(IwPolyBrep singlePoly, bool makeGroundPlane, int numDivisions)
        {
            IwExtent3d extent;

            extent = singlePoly.CalculateBoundingBox();
            // ExpandRelative(0.15) widens the box before it sets the size and corner of the ground
            // rectangle.
            extent.ExpandRelative(0.15);

            m_groundPlane = new IwPolyBrep(singlePoly.Tolerance);
            IwPolyModelerPrimitives polyPrims = new IwPolyModelerPrimitives(m_groundPlane);

            IwVector3d lowerLeft = extent.Evaluate(0.0, 0.0, 0.0);
            // The rectangle is always placed at z = 0, whatever the model's height, from the
            // corner at parameter (0,0,0) of the widened box.
            lowerLeft.z = 0.0;

            IwVector3d diag = extent.DiagonalVector;
            double maxCornerDist = Math.Max(diag.x, diag.y);
            // Divisions follow the aspect ratio, and the longer side gets numDivisions: with
            // numDivisions 20, diag.x 10 and diag.y 5, maxCornerDist is 10, so numXDiv is 20 and
            // numYDiv is 10; the int cast truncates, so a ratio of 3/7 gives 8.
            int numXDiv = (int)(numDivisions * diag.x / maxCornerDist);
            int numYDiv = (int)(numDivisions * diag.y / maxCornerDist);

            IwAxis2Placement placement = new IwAxis2Placement(lowerLeft);
            polyPrims.CreateRectangle(diag.x, diag.y, numXDiv, numYDiv, placement);

            // When requested, the ground plane is merged into a copy of the model, so rays from the
            // model can hit the ground and rays from the ground can hit the model.
            IwPolyBrep unionGroundPlane = new IwPolyBrep(singlePoly, false, false);
            // Without a ground plane the rectangle built above is dropped, and
            // ComputePolyBrepOcclusion then reports groundPlane as null.
            if (makeGroundPlane)
                unionGroundPlane.CopyFacesFrom(m_groundPlane, null, false, false, null, null, false, false);
            else
                m_groundPlane = null;
            int trianglesRemovedByFixup;
            // Tidies the triangulation of the merged copy before it is turned into the mesh that
            // rays are fired at.
            unionGroundPlane.FixTriangulation(out trianglesRemovedByFixup);

            m_mesh = unionGroundPlane.CreateMeshStructureFromPolyBrep(true, false);

            // The mesh was made here, so Dispose frees it.
            m_meshIsBorrowed = false;
        }

        /// <summary>
        /// Works like the IwPolyBrep constructor, but first converts ssBrep to a planar IwPolyBrep
        /// and derives the tolerance from the model size.
        /// </summary>
        public IwAmbientOcclusion(IwSSBrep ssBrep, bool makeGroundPlane, int numDivisions)
        {
            IwExtent3d extent = new IwExtent3d();
            ssBrep.CalculateBoundingBox(ref extent);

            IwVector3d diag = extent.DiagonalVector;

            // The tolerance scales with the unwidened box: a diagonal of length 100 gives 1e-10.
            double tolerance = diag.Length() * 1e-12;
            extent.ExpandRelative(0.15);

            m_groundPlane = new IwPolyBrep(tolerance);
            IwPolyModelerPrimitives polyPrims = new IwPolyModelerPrimitives(m_groundPlane);

            IwVector3d lowerLeft = extent.Evaluate(0.0, 0.0, 0.0);
            lowerLeft.z = 0.0;

            // The diagonal is read again after widening, so the rectangle uses the enlarged size.
            diag = extent.DiagonalVector;
            double maxCornerDist = Math.Max(diag.x, diag.y);
            int numXDiv = (int)(numDivisions * diag.x / maxCornerDist);
            int numYDiv = (int)(numDivisions * diag.y / maxCornerDist);

            IwAxis2Placement placement = new IwAxis2Placement(lowerLeft);
            polyPrims.CreateRectangle(diag.x, diag.y, numXDiv, numYDiv, placement);

            Dictionary<IwSSVertex, IwPolyVertex> vertexMap = new Dictionary<IwSSVertex, IwPolyVertex>();
            Dictionary<IwSSEdge, IwPolyEdge> edgeMap = new Dictionary<IwSSEdge, IwPolyEdge>();
            Dictionary<IwSSFace, IwPolyFace> faceMap = new Dictionary<IwSSFace, IwPolyFace>();
            // The planar conversion yields poly faces that the ground rectangle can be copied into
            // and that can be meshed.
            IwPolyBrep unionGroundPlane = IwSSBrep.CreatePolyBrepFrom(ssBrep, IwSubdivisionSurfaceType.Planar, tolerance, true, true, vertexMap, edgeMap, faceMap);
            int trianglesRemovedByFixup;
            unionGroundPlane.FixTriangulation(out trianglesRemovedByFixup);
            if (makeGroundPlane)
                unionGroundPlane.CopyFacesFrom(m_groundPlane, null, false, false, null, null, false, false);
            else
                m_groundPlane = null;
            // The triangulation is fixed a second time after the ground faces are copied in, so
            // the merged result is tidied before meshing.
            unionGroundPlane.FixTriangulation(out trianglesRemovedByFixup);

            m_mesh = unionGroundPlane.CreateMeshStructureFromPolyBrep(true, false);

            m_meshIsBorrowed = false;
        }

        /// <summary>
        /// Uses the caller's mesh as it is. No ground plane is made, and the caller keeps ownership
        /// because Dispose skips a borrowed mesh.
        /// </summary>
        public IwAmbientOcclusion(IwMesh singleMesh)
        {
            m_mesh = singleMesh;
            this.m_meshIsBorrowed = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // Only an owned mesh is disposed, so a borrowed mesh stays valid for its owner.
                if (!m_meshIsBorrowed)
                {
                    m_mesh.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Clears ambientVectors and fills it with a fixed set of directions made by rotating
        /// normalVector. The ground-plane pattern gives 13 vectors: the normal, then a ring of 12
        /// tilted 20° about xAxis and spaced 30° about zAxis. The other pattern gives 17: the
        /// normal, a ring of 4 tilted 22.5° and spaced 90°, then a ring of 12 tilted 45° and spaced
        /// 30°. Rotations keep length, so every vector is as long as normalVector.
        /// </summary>
        public void ComputeAmbientVectors(IwVector3d normalVector, IwTArray<IwVector3d> ambientVectors, bool shadowsOnGroundPlane)
        {
            IwVector3d zAxis, xAxis, yAxis;
            if (shadowsOnGroundPlane)
            {
                IwVector3d zero = IwVector3d.Zero;

                ambientVectors.ReSet();
                ambientVectors.Add(normalVector);
                normalVector.MakeUnitOrthoVectors(null, out zAxis, out xAxis, out yAxis);

                IwAxis2Placement axisPlacement = new IwAxis2Placement(false);
                axisPlacement.RotateAboutAxisDegrees(20.0, xAxis);
                IwVector3d vectorToUse = axisPlacement.TransformVector(normalVector);
                ambientVectors.Add(vectorToUse);

                axisPlacement = new IwAxis2Placement(false);
                axisPlacement.RotateAboutAxisDegrees(30.0, zAxis);
                // Each step rotates the previous vector, so eleven 30° steps after the first
                // tilted vector give twelve directions that cover 360°.
                for (int k = 0; k < 11; k++)
                {
                    IwVector3d vv = ambientVectors.LastElement;

                    IwVector3d newVector = axisPlacement.TransformVector(vv);
                    ambientVectors.Add(newVector);
                }
            }
            else
            {
                IwVector3d zero = IwVector3d.Zero;

                ambientVectors.ReSet();
                ambientVectors.Add(normalVector);
                IwVector3d zaxis, xaxis, yaxis;
                normalVector.MakeUnitOrthoVectors(null, out zaxis, out xaxis, out yaxis);


                IwAxis2Placement rotAboutZPlacement = new IwAxis2Placement(false);
                // This placement rotates 22.5° about yaxis, and it is applied again below to tilt
                // a further 22.5°.
                rotAboutZPlacement.RotateAboutAxisDegrees(22.5, yaxis);
                IwVector3d vectorToUse = rotAboutZPlacement.TransformVector(normalVector);
                ambientVectors.Add(vectorToUse);

                IwAxis2Placement axisPlacement = new IwAxis2Placement(false);
                axisPlacement.RotateAboutAxisDegrees(90.0, zaxis);
                for (int k = 0; k < 3; k++)
                {
                    IwVector3d vv = ambientVectors.LastElement;

                    IwVector3d newVector = axisPlacement.TransformVector(vv);
                    ambientVectors.Add(newVector);
                }

                // Tilts vectorToUse rather than the last ring vector, so the 12-vector ring starts
                // at the same azimuth but 45° from the normal.
                IwVector3d copyVector = rotAboutZPlacement.TransformVector(vectorToUse);
                ambientVectors.Add(copyVector);

                axisPlacement = new IwAxis2Placement(false);
                axisPlacement.RotateAboutAxisDegrees(30.0, zaxis);
                for (int k = 0; k < 11; k++)
                {
                    IwVector3d vv = ambientVectors.LastElement;

                    IwVector3d newVector = axisPlacement.TransformVector(vv);
                    ambientVectors.Add(newVector);
                }
            }
        }

        /// <summary>
        /// Weights each direction by the cosine of its angle to normalVector and clears and sizes
        /// ambientWeights to match ambientVectors index for index. The normal itself gets 1, a 20°
        /// sample about 0.940, a 22.5° sample about 0.924 and a 45° sample about 0.707.
        /// </summary>
        public void ComputeAmbientWeights(IwVector3d normalVector, IwTArray<IwVector3d> ambientVectors,
            IwTArray<double> ambientWeights)
        {
            ambientWeights.ReSet();
            ambientWeights.SetSize(ambientVectors.Size);
            for (int k = 0; k < ambientVectors.Size; k++)
            {
                IwVector3d predicted = ambientVectors[k];

                // Directions on the far side of the surface get weight 0, and both callers skip
                // samples whose weight is 0 or less.
                if (predicted.Dot(normalVector) < 0)
                {
                    ambientWeights[k] = 0.0;
                    continue;
                }

                double angleDeg = predicted.AngleBetweenInDegreesUnitizedVectors(normalVector);
                if (angleDeg <= 80)
                {
                    ambientWeights[k] = Math.Cos(IwMath.DegreesToRadians(angleDeg));
                }
            }
        }

        /// <summary>
        /// Converts ssBrep to a planar IwPolyBrep at m_mesh's tolerance, gets raw per-vertex
        /// occlusion from ComputePolyBrepOcclusion, then smooths it through IwPolyVertAuxData on
        /// each vertex's starting edges. The results end up both in occlusion, trimmed to the
        /// converted brep's vertices, and in each edge's m_UVA.z. The ground plane's share goes to
        /// groundPlaneOcclusion, which is filled only on the first call on the object.
        /// </summary>
        public void ComputeSubDOcclusion(IwSSBrep ssBrep, out IwTArray<double> occlusion, out IwPolyBrep groundPlane, out IwTArray<double> groundPlaneOcclusion)
        {
            occlusion = new IwTArray<double>();

            Dictionary<IwSSVertex, IwPolyVertex> vertexMap = new Dictionary<IwSSVertex, IwPolyVertex>();
            Dictionary<IwSSEdge, IwPolyEdge> edgeMap = new Dictionary<IwSSEdge, IwPolyEdge>();
            Dictionary<IwSSFace, IwPolyFace> faceMap = new Dictionary<IwSSFace, IwPolyFace>();
            IwPolyBrep convertedBrep = IwSSBrep.CreatePolyBrepFrom(ssBrep,
                IwSubdivisionSurfaceType.Planar, m_mesh.Tolerance, true, true, vertexMap, edgeMap, faceMap);

            // This call takes the stored ground plane, and occlusion comes back sized to
            // convertedBrep's vertices.
            ComputePolyBrepOcclusion(convertedBrep, occlusion, out groundPlane, out groundPlaneOcclusion);

            IwTArray<IwPolyVertex> vertices = convertedBrep.GetPolyVertices();
            int numControlVertices = vertices.Size;
            IwTArray<IwPolyEdge> startEdges = new IwTArray<IwPolyEdge>();

            // Ground vertices and their values are appended, so index k matches in both arrays
            // through all three passes.
            if (groundPlane != null)
            {
                IwTArray<IwPolyVertex> groundPlaneVertices = groundPlane.GetPolyVertices();
                vertices.Append(groundPlaneVertices);
                occlusion.Append(groundPlaneOcclusion);
            }

            // Pass one stores 1 − occlusion and the vertex's average normal on every edge that
            // starts at the vertex, creating aux data where it is missing; an occlusion of 0.2
            // stores 0.8.
            for (int k = 0; k < vertices.Size; k++)
            {
                IwPolyVertex v = vertices[k];
                v.GetStartingPolyEdges(startEdges);

                IwVector3d avgNormal = v.ComputeAverageNormal(false);

                foreach (IwPolyEdge startEdge in startEdges)
                {
                    var auxData = startEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    if (auxData == null)
                    {
                        startEdge.SetAuxData(new IwPolyVertAuxData());
                        auxData = startEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    }
                    auxData.m_UVA.z = 1.0 - occlusion[k];
                    auxData.m_normal = avgNormal;
                }
            }

            // Pass two mixes the values on each starting edge and on the next two
            // counter-clockwise edges, weighted 1, 1 and 0.5. It reads aux data that pass one must
            // already have attached to all of those edges.
            for (int k = 0; k < vertices.Size; k++)
            {
                vertices[k].GetStartingPolyEdges(startEdges);

                double value = 0.0;
                foreach (IwPolyEdge startEdge in startEdges)
                {
                    var auxData = startEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    var auxDataCCW = startEdge.CCWPolyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    var auxDataCCWCCW = startEdge.CCWPolyEdge.CCWPolyEdge.AuxillaryEdgeData as IwPolyVertAuxData;

                    value = value + auxData.m_UVA.z + auxDataCCW.m_UVA.z + 0.5 * auxDataCCWCCW.m_UVA.z;
                }

                // The divisor is the sum of the weights, so equal inputs pass through unchanged:
                // three edges that all hold 0.6 give (3 × 1.5) / 7.5 = 0.6. After this line
                // occlusion holds the smoothed 1 − occlusion values.
                double sum = value / (2.5 * startEdges.Size);

                occlusion[k] = sum;
            }

            // Pass three writes the smoothed values back only after pass two has finished, so pass
            // two reads nothing but pass-one values.
            for (int k = 0; k < vertices.Size; k++)
            {
                vertices[k].GetStartingPolyEdges(startEdges);

                foreach (IwPolyEdge startEdge in startEdges)
                {
                    var auxData = startEdge.AuxillaryEdgeData as IwPolyVertAuxData;
                    auxData.m_UVA.z = occlusion[k];
                }
            }

            // put the groundplane occlusion into its right place
            if (groundPlaneOcclusion != null)
            {
                for (int k = 0; k < groundPlaneOcclusion.Size; k++)
                {
                    // Ground values start right after the converted brep's vertices, at index
                    // numControlVertices.
                    groundPlaneOcclusion[k] = occlusion[k + numControlVertices];
                }
            }

            // Drops the appended ground entries so occlusion matches the converted brep's vertex
            // list.
            occlusion.SetSize(numControlVertices);
        }

        /// <summary>
        /// Computes raw occlusion for each vertex of poly, and of the stored ground plane if there
        /// is one, by firing rays at m_mesh rather than at poly. The ground plane is handed to the
        /// caller and the field is cleared, so only the first call on an object returns it; later
        /// calls return null for both ground outputs.
        /// </summary>
        public void ComputePolyBrepOcclusion(IwPolyBrep poly, IwTArray<double> occlusion, out IwPolyBrep groundPlane, out IwTArray<double> groundPlaneOcclusion)
        {
            groundPlane = m_groundPlane;
            m_groundPlane = null;
            groundPlaneOcclusion = null;

            IwExtent3d extent = m_mesh.GetOrCalculateBoundingBox(true, true);
            double size = extent.DiagonalVector.Length();
            // Rays start 1e-5 of the model diagonal off the vertex along its normal, so a ray does
            // not at once hit the surface it starts on: a diagonal of 200 gives 0.002.
            double stepOffDist = size * 1.0e-06 * 10;
            IwBVHTree bvhTree = m_mesh.BVHTree;

            IwTArray<IwPolyVertex> vertices = poly.GetPolyVertices();

            int numPolyVertices = vertices.Size;
            int numGroundPlaneVertices = 0;
            if (groundPlane != null)
            {
                IwTArray<IwPolyVertex> groundPlaneVertices = groundPlane.GetPolyVertices();
                numGroundPlaneVertices = groundPlaneVertices.Size;
                // Ground vertices come after poly's, so every index from numPolyVertices on is a
                // ground point.
                vertices.Append(groundPlaneVertices);
            }

            int numVertices = vertices.Size;
            occlusion.ReSet();
            occlusion.SetSize(numVertices);

            int processorCount = Environment.ProcessorCount;

            // Splits the indices into chunks of numVertices / processorCount, at least 1: 1000
            // vertices on 8 processors give ranges of 125. Each index is written by one range
            // only. Each range has its own sample arrays because the two Compute helpers clear and
            // refill the arrays they are given.
            Parallel.ForEach(
               Partitioner.Create(0, numVertices, Math.Max(1, numVertices / processorCount)), range =>
               {
                   IwTArray<IwVector3d> ambientVectors = new IwTArray<IwVector3d>();
                   IwTArray<double> ambientWeights = new IwTArray<double>();

                   for (int i = range.Item1; i < range.Item2; i++)
                   {
                       IwPolyVertex v = vertices[i];

                       IwVector3d normal = v.ComputeAverageNormal(false);
                       if (normal.LengthSquared() < 1e-24)
                       {
                           normal = v.ComputeAverageNormal(true);
                       }
                       // If ComputeAverageNormal(true) is also near zero (squared length under
                       // 1e-24), the vertex gets 1.0 and no rays are fired.
                       if (normal.LengthSquared() < 1e-24)
                       {
                           occlusion[i] = 1.0;
                           continue;
                       }

                       IwVector3d steppedPoint = v.Point + normal * stepOffDist;

                       bool shadowsOnGroundPlane = false;
                       // Ground vertices use the 13-direction pattern and model vertices use the
                       // 17-direction one.
                       if (i >= numPolyVertices)
                       {
                           shadowsOnGroundPlane = true;
                       }

                       ComputeAmbientVectors(normal, ambientVectors, shadowsOnGroundPlane);
                       ComputeAmbientWeights(normal, ambientVectors, ambientWeights);

                       double totalWeight = 0.0;
                       double totalShadow = 0.0;
                       // totalWeight cannot end at zero, because the first sample is the normal
                       // itself with weight 1.
                       for (int j = 0; j < ambientVectors.Size; j++)
                       {
                           double weight = ambientWeights[j];
                           if (weight <= 0.0) { continue; }

                           totalWeight += weight;

                           IwVector3d rayDir = ambientVectors[j];
                           bool hitSomeFace;
                           IwVector3d barycentricCoord;
                           int edgeNumber;
                           int faceNumber;
                           // Each ray is cast at m_mesh with a length of one model diagonal and a
                           // tolerance of 1e-12 of that diagonal; only whether some face was hit
                           // is used.
                           this.m_mesh.RayFireOnMesh(steppedPoint, rayDir, size, size * 1e-12,
                               out hitSomeFace, out barycentricCoord, out faceNumber, out edgeNumber);
                           if (hitSomeFace)
                           {
                               totalShadow += weight;
                           }
                       }

                       // The value is the weighted fraction of blocked rays, squared, then floored
                       // at 0.2 for model vertices and at 0.1 for ground vertices. Hits carrying 4
                       // of 10 weight give 0.4, then 0.16, which rises to 0.2 on the model and
                       // stays 0.16 on the ground.
                       occlusion[i] = totalShadow / totalWeight;

                       occlusion[i] = occlusion[i] * occlusion[i];
                       if (i < numPolyVertices)
                       {
                           if (occlusion[i] < 0.2)
                           {
                               occlusion[i] = 0.2;
                           }
                       }
                       else
                       {
                           if (occlusion[i] < 0.1)
                           {
                               occlusion[i] = 0.1;
                           }
                       }
                   }
               }
           );

            // Moves the ground values into a new array and cuts occlusion back to poly's vertices.
            if (groundPlane != null)
            {
                groundPlaneOcclusion = new IwTArray<double>();
                for (int k = 0; k < numGroundPlaneVertices; k++)
                {
                    groundPlaneOcclusion.Add(occlusion[k + numPolyVertices]);
                }
                occlusion.SetSize(numPolyVertices);
            }
        }

        /// <summary>
        /// Uses the same ray sampling for the vertices of mesh, always with the 17-direction
        /// pattern, and casts rays at m_mesh rather than at mesh. Each vertex takes its normal from
        /// the first face that lists it. Every index from 0 to NumberOfVertices − 1 must appear in
        /// some face, or the dictionary lookup in the loop throws.
        /// </summary>
        public void ComputeMeshOcclusion(IwMesh mesh, IwTArray<double> occlusion)
        {
            IwExtent3d extent = m_mesh.GetOrCalculateBoundingBox(true, true);
            double size = extent.DiagonalVector.Length();
            double stepOffDist = size * 1.0e-06 * 10;
            IwBVHTree bvhTree = m_mesh.BVHTree;

            int numVertices = mesh.NumberOfVertices;

            Dictionary<int, IwVector3d> vertexToNormals = new Dictionary<int, IwVector3d>();
            int numFaces = mesh.NumberOfFaces;
            IwTArray<int> vertexIndices = new IwTArray<int>();
            IwTArray<IwVector3d> vertexPairs = new IwTArray<IwVector3d>();
            IwTArray<int> normalIndices = new IwTArray<int>();
            IwTArray<IwVector3d> normalPairs = new IwTArray<IwVector3d>();
            for (int k = 0; k < numFaces; k++)
            {
                mesh.GetFacePointsAndIndices(k, vertexPairs, vertexIndices);
                mesh.GetFaceNormalsAndIndices(k, normalPairs, normalIndices);
                // normalPairs is read with the vertex index m, so each face's normals must line up
                // with its vertex list.
                for (int m = 0; m < vertexIndices.Size; m++)
                {
                    if (!vertexToNormals.ContainsKey(vertexIndices[m]))
                    {
                        vertexToNormals.Add(vertexIndices[m], normalPairs[m]);
                    }
                }
            }

            occlusion.ReSet();
            occlusion.SetSize(numVertices);

            int processorCount = Environment.ProcessorCount;

            Parallel.ForEach(
                Partitioner.Create(0, numVertices, Math.Max(1, numVertices / processorCount)), range =>
                {
                    IwTArray<IwVector3d> ambientVectors = new IwTArray<IwVector3d>();
                    IwTArray<double> ambientWeights = new IwTArray<double>();

                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        IwVector3d normal = vertexToNormals[i];
                        IwVector3d point = mesh.VertexPoints[i];

                        if (normal.LengthSquared() < 1e-24)
                        {
                            occlusion[i] = 1.0;
                            continue;
                        }

                        IwVector3d steppedPoint = point + normal * stepOffDist;

                        ComputeAmbientVectors(normal, ambientVectors, false);
                        ComputeAmbientWeights(normal, ambientVectors, ambientWeights);

                        double totalWeight = 0.0;
                        double totalShadow = 0.0;
                        for (int j = 0; j < ambientVectors.Size; j++)
                        {
                            double weight = ambientWeights[j];
                            if (weight <= 0.0) { continue; }

                            totalWeight += weight;

                            IwVector3d rayDir = ambientVectors[j];
                            bool hitSomeFace;
                            IwVector3d barycentricCoord;
                            int edgeNumber;
                            int faceNumber;
                            this.m_mesh.RayFireOnMesh(steppedPoint, rayDir, size, size * 1e-12,
                                out hitSomeFace, out barycentricCoord, out faceNumber, out edgeNumber);
                            if (hitSomeFace)
                            {
                                totalShadow += weight;
                            }
                        }

                        occlusion[i] = totalShadow / totalWeight;

                        // Here the fraction is raised to the fourth power, not squared, then
                        // floored at 0.2: 0.5 gives 0.0625, which rises to 0.2, and 0.8 gives
                        // 0.4096.
                        occlusion[i] = occlusion[i] * occlusion[i] * occlusion[i] * occlusion[i];
                        if (occlusion[i] < 0.2)
                        {
                            occlusion[i] = 0.2;
                        }
                    }
                }
            );
        }


        /// <summary>
        /// Null when no ground plane was asked for, when the mesh was borrowed, or after
        /// ComputePolyBrepOcclusion has handed it out.
        /// </summary>
        private IwPolyBrep m_groundPlane;
        /// <summary>
        /// Every ray is fired at this mesh, and its bounding box sets ray length and step-off
        /// distance.
        /// </summary>
        private IwMesh m_mesh;
        /// <summary>
        /// True when m_mesh came from the caller, so Dispose leaves it alone.
        /// </summary>
        private bool m_meshIsBorrowed;
    }
}
