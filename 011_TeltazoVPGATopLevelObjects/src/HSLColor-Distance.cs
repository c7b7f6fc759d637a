/*
 * Colors subdivision-surface vertices by their signed distance to the current editing object's
 * reference geometry. FindConstraintSSVertices first marks the vertices whose control-mesh parent
 * (a vertex, edge or face) is constrained to the reference. When only some vertices are marked,
 * only those set the distance range. Distances and closest points are computed in parallel over
 * index ranges. The shared static distance range is filled in only when it is unset or inverted,
 * and each distance is then colored by ConvertValueToColorByRangeAndSign.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Drawing;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Point = Teltazo.SolidsSharp.Core.IwVector3d;
using Teltazo.SubCommands;
using static Teltazo.VPGATopLevelObjects.Global;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGATopLevelObjects
{
    public partial class HSLColor
    {
        #region SubdU.cpp Distance/Deviation Functions 

        /// <summary>
        /// Gathers the constrained poly vertices, edges and faces into one identity set, then adds
        /// each surface vertex whose ControlMeshParent is in that set. Edges and faces are examined
        /// only after at least one poly vertex is found constrained. Items are only added to
        /// rConstraintSSVertHash, so anything already in it stays.
        /// </summary>
        private static void FindConstraintSSVertices(IwPolyBrep parentControlMesh, IwTArray<IwSSVertex> ssVerts, HashSet<IwSSVertex> rConstraintSSVertHash)//changing the hashset
        {
            // find all the geometry that is constrained to the reference
            HashSet<IIdentifiable> constrainedGeometryHash = new HashSet<IIdentifiable>();
            IwTArray<IwPolyVertex> polyVerts = new IwTArray<IwPolyVertex>();
            parentControlMesh.GetPolyVertices(polyVerts);
            int n = polyVerts.Size;
            for (int i = 0; i < n; i++)
            {
                IwPolyVertex pVert = polyVerts[i];
                if (pVert.IsConstrainedToReference)
                {
                    constrainedGeometryHash.Add(pVert);
                }
            }
            // With no constrained poly vertex the method returns at once and leaves the caller's
            // set as it was.
            if (constrainedGeometryHash.Count == 0)
                return;

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            parentControlMesh.GetPolyEdges(polyEdges);
            n = polyEdges.Size;
            for (int i = 0; i < n; i++)
            {
                IwPolyEdge pedge = polyEdges[i];
                if (pedge.IsConstrainedToReference())
                {
                    constrainedGeometryHash.Add(pedge);
                }
            }

            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            parentControlMesh.GetPolyFaces(polyFaces);
            n = polyFaces.Size;
            for (int i = 0; i < n; i++)
            {
                IwPolyFace pFace = polyFaces[i];
                if (pFace.IsConstrainedToReference())
                {
                    constrainedGeometryHash.Add(pFace);
                }
            }

            n = ssVerts.Size;
            for (int i = 0; i < n; i++)
            {
                IwSSVertex pssvert = ssVerts[i];
                // Matching is by the parent object itself, so a surface vertex is marked whether
                // its parent is a constrained vertex, edge or face.
                IIdentifiable parentCMeshGeom = pssvert.ControlMeshParent;
                if (constrainedGeometryHash.Contains(parentCMeshGeom))
                {
                    rConstraintSSVertHash.Add(pssvert);
                }
            }
        }

        public static void CalculateDistanceColorsBetweenSSVertexAndReferenceGeometry(IwPolyBrep parentControlMesh, IwTArray<IwSSVertex>  ssVertArray, IwTArray<IwVector3d> colors, IwTArray<IwVector3d> pointsOnReference)
        {
            int fIdx = 0;
            int numberOfVertices = ssVertArray.Size;
            var sDistances = new IwTArray<double>();//only one loop instead of two
            sDistances.SetSize(numberOfVertices);

            // pointsOnReference is resized to match ssVertArray and receives each vertex's closest
            // reference point at the same index.
            pointsOnReference.SetSize(numberOfVertices);
            if (colors == null)
            {
                colors = new IwTArray<IwVector3d>();
                colors.SetSize(numberOfVertices);
            }
            else
            {
                colors.SetSize(numberOfVertices);
            }
            double boxLength = subd.LocalBoundingBox.DiagonalVector.Length();
            double dMaxSizePercentage = 0.3; //User defined value for chopping of min and max values...
            // defaultMax is the fallback upper bound for a flat range; a box diagonal of 100 gives
            // 30.
            double defaultMax = boxLength * dMaxSizePercentage;// User defined bounding box length and minimum/maximum range

            IwReferenceGeometryContainer RGContainer = subd.SubDExec.ReferenceGeometry;
            double minimum = 1.7976931348623158e+307;
            double maximum = -1.7976931348623158e+307;

            HashSet<IwSSVertex> constraintVertHash = new HashSet<IwSSVertex>();
            FindConstraintSSVertices(parentControlMesh, ssVertArray, constraintVertHash);
            bool bOnlyComputeConstraint = false;
            // True only when some but not all vertices are constrained; with none or all
            // constrained, every vertex feeds the range.
            if (ssVertArray.Size != constraintVertHash.Count && constraintVertHash.Count != 0)
            {
                //Only essential vertices will be computed.
                bOnlyComputeConstraint = true;
            }

            int maxDegreeOfParallelism = Environment.ProcessorCount;
            RGContainer.PrepareCacheTree();
            double closestDist = 0;
            IwVector3d closestPoint = default;
            RGContainer.ClosestPoint(ssVertArray[0].m_point, boxLength, out closestDist, out closestPoint, out fIdx);

            // Chunk size is the vertex count divided by the processor count, at least 1, so 1000
            // vertices on 8 cores gives ranges of 125.
            var partitioner = Partitioner.Create(0, numberOfVertices, Math.Max(1, numberOfVertices / maxDegreeOfParallelism));
            Parallel.ForEach(partitioner, (range) =>
            {
                // Each range owns its edge list and reuses it for every vertex in the range, so no
                // list is shared between threads.
                var ssEdgesAtVert = new IwTArray<IwSSEdge>();
                int start = range.Item1;
                int end = range.Item2;
                double distanceVal = 0;
                IwVector3d closestPointVect = default;
                for (int i = start; i < end; ++i)
                {

                    var sampleVertex = ssVertArray[i].m_point;
                    ssVertArray[i].GetEdgesStartingHere(ssEdgesAtVert);
                    // cVect sums the face normals around the vertex as an approximate vertex
                    // normal; only its direction matters for the sign test below.
                    var cVect = new IwVector3d(0, 0, 0);
                    foreach (var edge in ssEdgesAtVert)
                    {
                        var vertex = edge.Face.CalculateNormal();
                        cVect += vertex;
                    }

                    RGContainer.ClosestPoint(sampleVertex, boxLength, out distanceVal, out closestPointVect, out fIdx);
                    // Distance is the length from the closest point to the vertex. It turns
                    // negative when that vector opposes the summed normal, so a closest point 2
                    // units along the normal gives -2.
                    var vect = sampleVertex - closestPointVect;
                    distanceVal = vect.Length();
                    if (vect.Dot(cVect) < 0.0)
                        distanceVal = -distanceVal;
                    sDistances[i] = distanceVal;
                    pointsOnReference[i] = closestPointVect;

                    // The distance and closest point are already stored for every vertex; only the
                    // min/max range is restricted to constrained vertices.
                    if (bOnlyComputeConstraint && !constraintVertHash.Contains(ssVertArray[i]))
                        continue;

                    // The lock serializes updates of the shared minimum and maximum across ranges.
                    lock (sDistances)
                    {
                        if (distanceVal < minimum)
                            minimum = distanceVal;
                        if (distanceVal > maximum)
                            maximum = distanceVal;
                    }

                }
            });

            // A flat range, for example every vertex at distance 0.5, gets defaultMax as its upper
            // bound so the color scale has a width.
            if (Math.Abs(maximum - minimum) <= 1e-12)
            {
                maximum = defaultMax;
            }

            if (globalDistanceMin == 1.7976931348623158e+307 || globalDistanceMax == -1.7976931348623158e+307 || globalDistanceMax <= globalDistanceMin)
            {

                // When maximum still does not exceed minimum, minimum is added to it, so minimum
                // 40 and defaultMax 30 give 70.
                if (maximum <= minimum)
                {
                    maximum += minimum;
                }
                globalDistanceMin = minimum;
                globalDistanceMax = maximum;
                GlobalCore.UICallback.UpdateCurvatureOrDistanceWindow();
            }

            // Colors use the shared global range so they match the range window rather than this
            // call's own extremes.
            for (int i = 0; i < numberOfVertices; i++)
            {
                IwVector3d colorVal = ConvertValueToColorByRangeAndSign(sDistances[i], globalDistanceMin, globalDistanceMax, false);
                colors[i] = colorVal;
            }
        }
        #endregion
}
}
