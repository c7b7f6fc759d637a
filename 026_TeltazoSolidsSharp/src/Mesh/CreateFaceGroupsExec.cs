/*
 * Splits a mesh into face groups using its per-vertex principal curvatures.
 * CreateFaceGroupsUsingCurvatures measures the part by its bounding-box diagonal and sets aside
 * vertices whose MinK radius is under the feature size. It then grows connected vertex regions
 * whose curvatures stay near a running mean. Each large enough region goes, in parallel, to
 * CreateFaceGroupsFromVertexGroup, which classifies vertices with ClassifyVertices, sorts incident
 * faces by class, and tries a plane, a cylinder or cone, a sphere, then planar subregions, keeping
 * leftover faces as a freeform group. Group creation locks the mesh's shared FaceGroupContainer
 * because regions run concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
    /// <summary>
    /// The tolerance properties are read by the parallel workers during
    /// CreateFaceGroupsUsingCurvatures, so for the length of a run they act as shared state
    /// alongside Mesh.
    /// </summary>
    public class CreateFaceGroupsExec
    {
        /// <summary>
        /// The mesh that supplies the curvature arrays, adjacency queries and FaceGroupContainer
        /// used throughout; the constructor builds its edge topology.
        /// </summary>
        public IwMesh Mesh { get; set; }
        /// <summary>
        /// Turned into a radius as FeatureSizeToIgnore * diagonal / 100; for example 1 on a part
        /// with a 500-unit diagonal gives 5, and vertices whose 1/|MinK| is below that are kept out
        /// of all regions.
        /// </summary>
        public double FeatureSizeToIgnore { get; set; } = 1;                // Vertices with less than 1 percent of the part size get ignored 
        /// <summary>
        /// Scaled as faces * value / 100 and truncated to int: 200000 faces at 0.1 give a minimum
        /// of 200 faces per group, and 200 / 3 = 66 vertices for a region to be kept.
        /// </summary>
        public double MinGroupSizePercent { get; set; } = 0.1;              // Percent of total faces
        /// <summary>
        /// Passed as the size argument to every FillInteriorHoles call made before a fit.
        /// </summary>
        public int FillHoleSize { get; set; } = 20;
        /// <summary>
        /// Passed as the ring count to every RemoveExteriorLoops call.
        /// </summary>
        public int StepBackRings { get; set; } = 2;
        /// <summary>
        /// Passed as the snap angle to the whole-region plane fit, the ring searches and the cone
        /// fit; the axis-based names use their own fixed 2 degree window, and subregion planes snap
        /// at 1.0.
        /// </summary>
        public double AxisSnappingAngle { get; set; } = 2.0;                // If an axis is off by 2 or fewer degrees snap it to the axis

        /// <summary>
        /// Overwrites the property defaults with the arguments and builds the mesh's edge topology,
        /// so the topology exists before any grouping call.
        /// </summary>
        public CreateFaceGroupsExec(IwMesh mesh, double featureSizeToIgnore, 
            double minGroupSizePercent, int fillHoleSize, int stepBackRings, double axisSnapAngle)
        {
            this.FeatureSizeToIgnore = featureSizeToIgnore;
            this.MinGroupSizePercent = minGroupSizePercent;
            this.FillHoleSize = fillHoleSize;
            this.StepBackRings = stepBackRings;
            this.AxisSnappingAngle = axisSnapAngle;
            Mesh = mesh;
            Mesh.CreateEdgeTopology();
        }


        /// <summary>
        /// Returns false as soon as one vertex of the face has a MinK curvature outside
        /// [minCurvatrue, maxCurvature], both bounds inclusive; MaxK is not consulted, and a face
        /// with no vertices returns true.
        /// </summary>
        public bool IsFaceWithinCurvatureRange(int faceIndex, double minCurvatrue, double maxCurvature)
        {
            IwTArray<int> vertexIndices = new IwTArray<int>();
            Mesh.GetVertexIndicesOfFaceIndex(faceIndex, vertexIndices);
            foreach (int vertex in vertexIndices)
            {
                if (Mesh.VertexCurvaturesMinK[vertex] < minCurvatrue)
                {
                    return false;
                }
                if (Mesh.VertexCurvaturesMinK[vertex] > maxCurvature)
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Returns one FaceGroupType per input vertex, in input order, so callers index the result
        /// by position in vertices and not by vertex index. Each curvature is inverted into a
        /// radius and compared with modelSize / planarRatio; a zero curvature gives an infinite
        /// radius and so counts as flat in that direction.
        /// </summary>
        public IwTArray<FaceGroupType> ClassifyVertices(IwTArray<int> vertices, double maxDeviation, double modelSize, double planarRatio)
        {
            IwTArray<double> minCurve = Mesh.VertexCurvaturesMinK;
            IwTArray<double> maxCurve = Mesh.VertexCurvaturesMaxK;
            IwTArray<FaceGroupType> types = new IwTArray<FaceGroupType>();
            int numPlanar = 0;
            int numRuled = 0;
            int numFreeform = 0;
            foreach (int ind in vertices)
            {
                // Example with modelSize 100 and planarRatio 5, a threshold of 20: MinK 0.001 and
                // MaxK 0.002 give radii 1000 and 500, both over 20, so Planar; MinK 0.5 with MaxK
                // 0.01 gives 2 and 100, so Ruled.
                double radStop = 1.0d/minCurve[ind];
                double radSweep = 1.0d / maxCurve[ind];
                if (Math.Abs(radSweep) > (modelSize / planarRatio))
                {
                    if (Math.Abs(radStop) > (modelSize / planarRatio))
                    {
                        ++numPlanar;
                        types.Add(FaceGroupType.Planar);
                    }
                    else
                    {
                        ++numRuled;
                        types.Add(FaceGroupType.Ruled);
                    }
                }
                else if (Math.Abs(radStop) < (Math.Abs(radSweep) / 10.0d))
                {
                    // Reached when the MaxK radius is at or below the threshold: the vertex is
                    // still Ruled if its MinK radius is under a tenth of the MaxK radius, e.g. 0.5
                    // against 10; otherwise, e.g. a MinK radius of 1000 against a MaxK radius of
                    // 5, it is Freeform.
                    ++numRuled;
                    types.Add(FaceGroupType.Ruled);
                }
                else
                {
                    ++numFreeform;
                    types.Add(FaceGroupType.Freeform);
                }
            }
            return types;
        }


        /// <summary>
        /// Rebuilds edge topology, derives the size tolerances from the bounding-box diagonal,
        /// grows curvature-coherent vertex regions, then fits surfaces to each region concurrently.
        /// The returned groups are ordered by region, and within a region in the order
        /// CreateFaceGroupsFromVertexGroup added them.
        /// </summary>
        public IwTArray<MeshFaceGroup> CreateFaceGroupsUsingCurvatures()
        {

            Mesh.CreateEdgeTopology();
            // The length of the bounding-box diagonal is the part size that the distance and
            // radius tolerances below scale with.
            IwExtent3d box = Mesh.GetOrCalculateBoundingBox(false, false);
            IwVector3d b = box.DiagonalVector;
            double partSize = b.Length();
            int minGroupSize = (int)(Mesh.NumberOfFaces * this.MinGroupSizePercent / 100.0);
            double maxAngle = 5.0;
            // With a 500-unit diagonal, maxDeviation is 2 and maxCylRadius about 83.3; the ring
            // searches later use maxAngle doubled and maxCylRadius tripled.
            double maxDeviation = partSize / 250.0;
            double maxDeviationCylRadiusPercent = 3.0;
            double maxCylRadius = partSize / 6.0;       

            IwTArray<MeshFaceGroup> faceGroups = new IwTArray<MeshFaceGroup>();


            int points = Mesh.VertexPoints.Size;


            IwTArray<double> vertexCurvatures = Mesh.VertexCurvaturesMinK;
            IwTArray<double> vertexCurvaturesMaxK = Mesh.VertexCurvaturesMaxK;

            double smallRadius = (this.FeatureSizeToIgnore * partSize / 100.0);
            double minCurvatureRadiusToIgnore = partSize / 10;

            IwTArray<int> overSmallRadius = new IwTArray<int>();

            // Store min and max curvatures... try to classify each vertex by standard deviations in each curve
            double minCurv = 0;
            // The means of MinK and MaxK over all vertices serve as the centres for the pooled
            // spread computed next.
            double maxCurv = 0;
            for (int i = 0; i < points; i++)
            {
                minCurv += vertexCurvatures[i];
                maxCurv += vertexCurvaturesMaxK[i];
            }
            minCurv /= points;
            maxCurv /= points;

            // Squared deviations of both curvature arrays from their own means are summed into one
            // total, with an assertion if the total turns NaN after the MinK term.
            double variance = 0;
            for (int i = 0; i < points; i++)
            {
                double curv = vertexCurvatures[i];
                variance += ((curv - minCurv) * (curv - minCurv));
                if (double.IsNaN(variance))
                {
                    IwAssert.Fails();
                }
                curv = vertexCurvaturesMaxK[i];
                variance += ((curv - maxCurv) * (curv - maxCurv));
            }
            // Each step is one third of the pooled standard deviation; e.g. a pooled deviation of
            // 0.03 gives 0.01, so a neighbour's curvatures must stay within 0.01 of the region's
            // reference values.
            double stepMin = (Math.Sqrt(variance / (points - 1)) / 3.0);
            double stepMax = (Math.Sqrt(variance / (points - 1)) / 3.0);
            // Collects vertices whose MinK radius 1/|MinK| is below smallRadius; curvatures under
            // 1e-6 are skipped because they mean a nearly flat direction with an enormous radius.
            for (int i = 0; i < points; i++)
            {
                double curv = Math.Abs(vertexCurvatures[i]);
                if (curv < 0.000001)
                {
                    continue;
                }
                if ((1 / curv) < smallRadius)
                {
                    overSmallRadius.Add(i);
                }
            }

            // Now... go through the Faces around those points and IF the faces for all the points are not in the tolerance 
            //         get rid of those points
            IwTArray<bool> includeFace = new IwTArray<bool>(Mesh.NumberOfFaces, Mesh.NumberOfFaces);

            IwTArray<int> tempVertexindices = new IwTArray<int>();
            IwTArray<int> pFaceIndices = new IwTArray<int>();
            foreach (int val in overSmallRadius)
            {
                Mesh.GetFaceIndicesOfVertexIndex(val, pFaceIndices);
                foreach (int invertGoodFace in pFaceIndices)
                {
                    Mesh.GetVertexIndicesOfFaceIndex(invertGoodFace, tempVertexindices);
                    bool goodFace = true;
                    foreach (int vertex in tempVertexindices)
                    {
                        double curv = Math.Abs(vertexCurvatures[vertex]);
                        if (curv < 0.000001)
                        {
                            goodFace = false;
                            break;
                        }
                        if ((1 / curv) > smallRadius)
                        {
                            goodFace = false;
                            break;
                        }
                    }
                    if (goodFace)
                    {
                        includeFace[invertGoodFace] = true;
                    }
                }
            }
            IwTArray<int> includeFacesArr = new IwTArray<int>();
            for (int i = 0; i < includeFace.Size; i++)
            {
                if (includeFace[i])
                {
                    includeFacesArr.Add(i);
                }
            }

            // The claimed-vertex set starts with the small-radius vertices, and seeding and growth
            // both add to it, so no vertex joins two regions and small-radius vertices join none.
            HashSet<int> overSmallRadiusHS = new HashSet<int>();
            foreach (int i in overSmallRadius)
            {
                overSmallRadiusHS.Add(i);
            }


            IwTArray<IwTArray<int>> vertexGroups = new IwTArray<IwTArray<int>>();
            IwTArray<int> tempAdjacent = new IwTArray<int>();
            // Each still unclaimed vertex seeds a new region, grown depth-first from the group
            // stack while visited records its members.
            foreach (int vstart in Enumerable.Range(0, points))
            {
                if (overSmallRadiusHS.Contains(vstart))
                {
                    continue;
                }
                IwTArray<int> visited = new IwTArray<int>();
                visited.Add(vstart);
                overSmallRadiusHS.Add(vstart);
                IwTArray<int> group = new IwTArray<int>();
                group.Add(vstart);
                // The reference curvatures start at the seed's values and are replaced by the
                // region's mean until the region reaches 50 vertices.
                double curVStart = vertexCurvatures[vstart];
                double curVStartMaxK = vertexCurvaturesMaxK[vstart];
                while (group.Size > 0)
                {
                    int curElem = group.PopLastElement();
                    double curCurvCur = vertexCurvatures[curElem];
                    // A popped vertex whose MinK has drifted more than stepMin from the current
                    // reference is not expanded, yet it stays in the region because it was
                    // accepted against an earlier reference.
                    if (Math.Abs(curCurvCur - curVStart) > (stepMin))
                    {
                        continue;
                    }
                    Mesh.GetAdjacentVertexIndices(curElem, tempAdjacent);
                    foreach (int adjacentElem in tempAdjacent)
                    {
                        // A neighbour joins only if it is unclaimed and both its MinK and MaxK lie
                        // within the steps of the reference values; it is claimed at once, so it
                        // is never pushed twice.
                        if (overSmallRadiusHS.Contains(adjacentElem))
                        {
                            continue;
                        }

                        double adjacentElemVertexRaidus = vertexCurvatures[adjacentElem];
                        if (Math.Abs(adjacentElemVertexRaidus - curVStart) > (stepMin))
                        {
                            continue;
                        }

                        double adjesmearMax = vertexCurvaturesMaxK[adjacentElem];
                        if (Math.Abs(adjesmearMax - curVStartMaxK) > (stepMax))
                        {
                            continue;
                        }

                        visited.Add(adjacentElem);
                        overSmallRadiusHS.Add(adjacentElem);
                        group.Add(adjacentElem);
                    }
                    // While the region has under 50 vertices the reference becomes the mean of its
                    // members, e.g. MinK values 0.10, 0.12 and 0.14 give 0.12; from 50 on the
                    // reference stays fixed and later members are compared against that frozen
                    // value.
                    if (visited.Size < 50)
                    {
                        double distSum = 0;
                        double KSum = 0;
                        foreach (int elem in visited)
                        {
                            distSum += vertexCurvatures[elem];
                            KSum += vertexCurvaturesMaxK[elem];
                        }
                        curVStart = distSum / visited.Size;
                        curVStartMaxK = KSum / visited.Size;
                    }

                }

                // Ensure Minimum area for a face group
                if (visited.Size > minGroupSize / 3)
                {
                    // Regions with more vertices than minGroupSize / 3 (integer division) are
                    // kept; smaller ones are disposed, but their vertices stay claimed and are not
                    // offered to later seeds.
                    vertexGroups.Add(visited);
                }
                else
                {
                    visited.Dispose();
                    continue;
                }

                IwHashArray<int> faceIndices = new IwHashArray<int>(new IwTArray<int>(), 20);
                {
                    IwTArray<int> tempvertindices = new IwTArray<int>();
                    IwTArray<int> tempFaceindices = new IwTArray<int>();
                    for (int j = 0; j < visited.Size; j++)
                    {
                        int vertNum = visited[j];
                        Mesh.GetFaceIndicesOfVertexIndex(vertNum, tempFaceindices);
                        foreach (int fv in tempFaceindices)
                        {
                            faceIndices.AddUnique(fv);
                        }
                    }

                }
            }

            // There is one slot per region, so each worker writes only its own index and the merge
            // below keeps region order whichever worker finishes first.
            IwTArray<MeshFaceGroup>[] groupsByInput = new IwTArray<MeshFaceGroup>[vertexGroups.Size];
            // Regions are fitted concurrently; each call fills its own local list, while the mesh
            // and its FaceGroupContainer are shared by all workers.
            Parallel.For(0, vertexGroups.Size, index =>
            {
                 var localGroups = new IwTArray<MeshFaceGroup>();
                 CreateFaceGroupsFromVertexGroup(vertexGroups[index], localGroups, partSize, maxDeviation, maxAngle,
                     maxDeviationCylRadiusPercent, maxCylRadius, minGroupSize, AxisSnappingAngle);
                groupsByInput[index] = localGroups;   // store per index
            });

            // Then merge
            foreach (var list in groupsByInput)
                faceGroups.Append(list);

            return faceGroups;
        }

        /// <summary>
        /// Turns one vertex region into face groups and adds them to faceGroups. The first
        /// whole-region fit that passes (plane, cylinder, cone, sphere) adds a single group and
        /// returns; otherwise planar subregions are split off, and the remainder becomes one
        /// freeform group if it exceeds minGroupSize.
        /// </summary>
        public void CreateFaceGroupsFromVertexGroup(IwTArray<int> vertexGroup, IwTArray<MeshFaceGroup> faceGroups,
            double partSize, double maxDeviation, double maxAngle, double maxCylRadiusPercentTolerance,
            double maxCylRadius,
            int minGroupSize, double axisSnapAngle)
        {
            IwTArray<MeshFaceGroup> freeformFaceGroups = new IwTArray<MeshFaceGroup>();

            // A ratio of 5 makes a radius count as flat once it exceeds a fifth of the part size,
            // e.g. 100 for a 500-unit diagonal.
            IwTArray<FaceGroupType> vertexClassifications = ClassifyVertices(vertexGroup, maxDeviation, partSize, 5);


            // Store vertex indices as key value pair with keys
            Dictionary<int, int> vertexIndexToClassMap = new Dictionary<int, int>();
            // Maps each vertex index to its position in vertexGroup and vertexClassifications; Add
            // throws on a repeated vertex, and regions from CreateFaceGroupsUsingCurvatures hold
            // each vertex once.
            for (int i = 0; i < vertexClassifications.Size; i++)
            {
                vertexIndexToClassMap.Add(vertexGroup[i], i);
            }

            int numPlanar = 0;
            int numRuled = 0;
            int numFreeform = 0;


            IwTArray<int> RuledFaces = new IwTArray<int>();
            IwTArray<int> PlanarFaces = new IwTArray<int>();
            IwTArray<int> FreeformFaces = new IwTArray<int>();
            HashSet<int> allAssociatedFaces = new HashSet<int>();
            IwTArray<int> associatedVertexIndicies = new IwTArray<int>();
            IwTArray<int> associatedFaceIndicies = new IwTArray<int>();
            // A face incident to several region vertices is listed once per such vertex, so the
            // three lists and their total count face-vertex incidences and can repeat faces.
            for (int vertexCounter = 0; vertexCounter < vertexGroup.Size; vertexCounter++)
            {
                int vertexIndex = vertexGroup[vertexCounter];
                FaceGroupType vertexFaceGroup = vertexClassifications[vertexCounter];
                if (vertexFaceGroup == FaceGroupType.Planar)
                {
                    ++numPlanar;
                }
                else if (vertexFaceGroup == FaceGroupType.Ruled)
                {
                    ++numRuled;
                }
                else if (vertexFaceGroup == FaceGroupType.Freeform)
                {
                    ++numFreeform;
                }
                Mesh.GetFaceIndicesOfVertexIndex(vertexIndex, associatedVertexIndicies);
                foreach (int faceIndex in associatedVertexIndicies)
                {
                    allAssociatedFaces.Add(faceIndex);
                    // This is reset for each face because the check below may have set Unknown for
                    // the previous face.
                    vertexFaceGroup = vertexClassifications[vertexCounter];
                    // For each face... figure out which faces are A) Verts are in vertexGroup B) verts are all the same classification
                    // assign each face group that classification
                    Mesh.GetVertexIndicesOfFaceIndex(faceIndex, associatedFaceIndicies);
                    // A face keeps the class of the vertex it was reached from only if all its
                    // vertices are in the region and share that class; any other face goes to
                    // FreeformFaces, since Unknown falls to the final else.
                    for (int faceVertCounter = 0; faceVertCounter < associatedFaceIndicies.Size; faceVertCounter++)
                    {
                        int faceVert = associatedFaceIndicies[faceVertCounter];
                        if (!vertexIndexToClassMap.ContainsKey(faceVert))
                        {
                            // Vertex is not part of original vertex group
                            vertexFaceGroup = FaceGroupType.Unknown;
                            break;
                        }
                        if (vertexClassifications[vertexIndexToClassMap[associatedFaceIndicies[faceVertCounter]]] !=
                            vertexFaceGroup)
                        {
                            // Vertex is part of group but is not of the same classification
                            vertexFaceGroup = FaceGroupType.Unknown;
                            break;
                        }
                    }
                    if (vertexFaceGroup == FaceGroupType.Planar)
                    {
                        PlanarFaces.Add(faceIndex);
                    }
                    else if (vertexFaceGroup == FaceGroupType.Ruled)
                    {
                        RuledFaces.Add(faceIndex);
                    }
                    else
                    {
                        FreeformFaces.Add(faceIndex);
                    }
                }
            }

            // The total number of incidences is the base for the one-fifth share tests that choose
            // which fit to try.
            int totalFacesFromVertices = (PlanarFaces.Size + RuledFaces.Size + FreeformFaces.Size);
            IwTArray<int> allVertexIncludedFaces = new IwTArray<int>();
            allVertexIncludedFaces.Append(PlanarFaces);
            allVertexIncludedFaces.Append(RuledFaces);
            allVertexIncludedFaces.Append(FreeformFaces);
            HashSet<int> addedToRuledGroup = new HashSet<int>();
            HashSet<int> addedToPlanarGroup = new HashSet<int>();

            // The plane fit is tried when planar incidences exceed a fifth of the total in integer
            // division, e.g. 201 of 1000; the whole incident face list is cleaned up and fitted,
            // not only the planar faces.
            if (PlanarFaces.Size > (totalFacesFromVertices / 5))
            {
                // Remove holes and exterior loops through VertexGroup
                Mesh.FillInteriorHoles(allVertexIncludedFaces, FillHoleSize);
                Mesh.RemoveExteriorLoops(allVertexIncludedFaces, StepBackRings);
                Mesh.RemoveExteriorSpikes(allVertexIncludedFaces);
                ImplicitPlane bfPlane = Mesh.BestFitPlaneWithDomainForFaces(allVertexIncludedFaces,
                    axisSnapAngle, null);
                // If the Max Distance is less that tolerance 
                if (bfPlane.MaximumDistanceToSurface < maxDeviation)
                {
                    // The fit is accepted when the snapped plane's maximum distance is below
                    // maxDeviation; the group then takes all incident faces and the method
                    // returns, skipping the other fits.
                    MeshFaceGroup newPlanarFaceGroup = null;
                    // Creation is serialised on the shared container because several regions may
                    // be creating groups at the same moment.
                    lock (Mesh.FaceGroupContainer)
                    {
                        newPlanarFaceGroup = new MeshFaceGroup(Mesh.FaceGroupContainer, allVertexIncludedFaces, null);
                    }
                    newPlanarFaceGroup.TypeOfFaceGroup = FaceGroupType.Planar;
                    bfPlane.CreateExplicitSurface();
                    newPlanarFaceGroup .ImplicitSurface = bfPlane;
                    newPlanarFaceGroup.Name = "Plane";
                    double planeAngleDegZ = bfPlane.Axis.AngleBetweenInDegrees(IwVector3d.UnitZ);
                    // An axis within 2 degrees of Z, or of its reverse by the 178 test, renames
                    // the plane; the X and Y checks run afterwards and would overwrite that name.
                    if (planeAngleDegZ < 2 || planeAngleDegZ > 178)
                    {
                        newPlanarFaceGroup.Name = "Z Plane";
                    }
                    double planeAngleDegX = bfPlane.Axis.AngleBetweenInDegrees(IwVector3d.UnitX);
                    if (planeAngleDegX < 2 || planeAngleDegX > 178)
                    {
                        newPlanarFaceGroup.Name = "X Plane";
                    }
                    double planeAngleDegY = bfPlane.Axis.AngleBetweenInDegrees(IwVector3d.UnitY);
                    if (planeAngleDegY < 2 || planeAngleDegY > 178)
                    {
                        newPlanarFaceGroup.Name = "Y Plane";
                    }
                    faceGroups.Add(newPlanarFaceGroup);
                    return;
                }
            }
            // This share test divides as double, e.g. 1004 / 5d = 200.8, where the integer planar
            // and freeform tests use 200.
            if (RuledFaces.Size > (totalFacesFromVertices / 5d))
            {
                // Remove holes and exterior loops through VertexGroup
                Mesh.FillInteriorHoles(allVertexIncludedFaces, FillHoleSize);
                Mesh.RemoveExteriorLoops(allVertexIncludedFaces, StepBackRings);
                Mesh.RemoveExteriorSpikes(allVertexIncludedFaces);
                IwTArray<int> newVertexGroup;
                ImplicitSurfaceDefinition bestFitSurface;
                // Get the Analytical Surfaces plane/cylinder/cone
                newVertexGroup = Mesh.GetSurroundingAnalyticFaceRingsInSubset(allVertexIncludedFaces, allAssociatedFaces,
                    10000, maxDeviation, maxAngle * 2, maxCylRadiusPercentTolerance, maxCylRadius * 3, AxisSnappingAngle,
                    false, true, false, false, out bestFitSurface);
                // The ring search returns the faces it grew and the surface it fitted; only a
                // cylinder result is used here, searched with the angle doubled and the radius
                // limit tripled.
                var checkForCylinder = bestFitSurface as ImplicitCylinder;
                // If it is an acceptable cylinder.... use that as the ruled surface... otherwise move on to cone
                if (newVertexGroup != null && checkForCylinder != null)
                {
                    // If the Max Distance is less that tolerance 
                    if (checkForCylinder.MaximumDistanceToSurface < maxDeviation)
                    {
                        // The cylinder group holds the faces returned by the ring search rather
                        // than allVertexIncludedFaces, and is named by its axis in the same way as
                        // planes.
                        MeshFaceGroup newCylinderFaceGroup = null;
                        lock (Mesh.FaceGroupContainer)
                        {
                            newCylinderFaceGroup = new MeshFaceGroup(Mesh.FaceGroupContainer, newVertexGroup, null);
                        }
                        newCylinderFaceGroup.TypeOfFaceGroup = FaceGroupType.Cylindrical;
                        newCylinderFaceGroup.ImplicitSurface = checkForCylinder;
                        // Don't need to update or create explicit surfaces.
                        newCylinderFaceGroup.Name = "Cylinder";
                        double cylAngleDegZ = checkForCylinder.Axis.AngleBetweenInDegrees(IwVector3d.UnitZ);
                        if (cylAngleDegZ < 2 || cylAngleDegZ > 178)
                        {
                            newCylinderFaceGroup.Name = "Z Cylinder";
                        }
                        double cylAngleDegX = checkForCylinder.Axis.AngleBetweenInDegrees(IwVector3d.UnitX);
                        if (cylAngleDegX < 2 || cylAngleDegX > 178)
                        {
                            newCylinderFaceGroup.Name = "X Cylinder";
                        }
                        double cylAngleDegY = checkForCylinder.Axis.AngleBetweenInDegrees(IwVector3d.UnitY);
                        if (cylAngleDegY < 2 || cylAngleDegY > 178)
                        {
                            newCylinderFaceGroup.Name = "Y Cylinder";
                        }
                        faceGroups.Add(newCylinderFaceGroup);
                        return;
                    }
                }
                // Reached when the ring search gave no cylinder or one outside maxDeviation; any
                // non-null cone returned is accepted with no further distance check here.
                var checkForCone = Mesh.BestFitConeFromFaces(allVertexIncludedFaces,
                    maxCylRadius, maxDeviation, AxisSnappingAngle, null);
                if (checkForCone != null)
                {
                    MeshFaceGroup newConeFaceGroup = null;
                    lock (Mesh.FaceGroupContainer)
                    {
                        newConeFaceGroup = new MeshFaceGroup(Mesh.FaceGroupContainer, allVertexIncludedFaces, null);
                    }
                    newConeFaceGroup.TypeOfFaceGroup = FaceGroupType.Conical;
                    newConeFaceGroup.ImplicitSurface = checkForCone;
                    newConeFaceGroup.Name = "Cone";
                    // Don't need to update or create explicit surfaces.
                    faceGroups.Add(newConeFaceGroup);
                    return;
                }
            }
            if (FreeformFaces.Size > (totalFacesFromVertices / 5))
            {
                // Remove holes and exterior loops through VertexGroup
                Mesh.FillInteriorHoles(allVertexIncludedFaces, FillHoleSize);
                Mesh.RemoveExteriorLoops(allVertexIncludedFaces, StepBackRings);
                Mesh.RemoveExteriorSpikes(allVertexIncludedFaces);
                // The sphere must pass three checks: its centre must lie inside the region's
                // vertex box grown by a quarter radius, its radius must be below maxCylRadius, and
                // its maximum distance must be below the smaller of maxDeviation and 3 percent of
                // the radius.
                ImplicitSphere bfSphere = Mesh.BestFitSphereFromFaces(allVertexIncludedFaces, maxCylRadius, null);
                if (bfSphere != null)
                {
                    IwExtent3d temp = new IwExtent3d();
                    temp.Init();
                    foreach (int vertexIndex in vertexGroup)
                    {
                        temp.AddPoint3d(Mesh.VertexPoints[vertexIndex]);
                    }
                    // Example: a radius of 40 grows the vertex box by 10, and a centre lying
                    // outside the grown box rejects the sphere.
                    temp.ExpandAbsolute(0.25 * bfSphere.Radius);
                    if (temp.ContainsPoint3d(bfSphere.Origin, 0.0))
                    {
                        // With maxDeviation 2 and radius 40 the tolerance is min(2, 40 * 3 / 100)
                        // = 1.2, so smaller spheres are held to a tighter fit.
                        double deviation = Math.Min(maxDeviation,
                            bfSphere.Radius * maxCylRadiusPercentTolerance / 100.0);
                        if (bfSphere != null && bfSphere.Radius < maxCylRadius &&
                            bfSphere.MaximumDistanceToSurface < deviation)
                        {
                            bfSphere.CreateExplicitSurface();
                            MeshFaceGroup newSphereFaceGroup = null;
                            lock (Mesh.FaceGroupContainer)
                            {
                                newSphereFaceGroup = new MeshFaceGroup(Mesh.FaceGroupContainer, allVertexIncludedFaces,
                                    null);
                            }
                            newSphereFaceGroup.TypeOfFaceGroup = FaceGroupType.Spherical;
                            newSphereFaceGroup.ImplicitSurface = bfSphere;
                            newSphereFaceGroup.Name = "Sphere";
                            faceGroups.Add(newSphereFaceGroup);
                            return;
                        }
                    }
                }
            }
            // Reached only when no whole-region fit was accepted: planar seeds are tried up to 100
            // times to split flat subregions off the incident faces, and the faces they take are
            // excluded from the final freeform group.
            if (PlanarFaces.Size > minGroupSize)
            {
                int iMax = 100;
                HashSet<int> addPlanarFacesHS = new HashSet<int>(PlanarFaces);
                HashSet<int> PlanarFacesHS = new HashSet<int>(PlanarFaces);
                HashSet<int> allVertexIncludedFacesHS = new HashSet<int>(allVertexIncludedFaces);
                for (int iIter = 0; iIter < iMax; iIter++)
                {
                    // Stops once fewer untried planar candidates remain than minGroupSize,
                    // including when none remain.
                    if (addPlanarFacesHS.Count == 0 || (addPlanarFacesHS.Count < minGroupSize))
                    {
                        break;
                    }
                    // HashSet order is unspecified, so the next planar seed is arbitrary; it is
                    // removed so it is not tried again.
                    int startInd = addPlanarFacesHS.First();
                    addPlanarFacesHS.Remove(startInd);
                    IwTArray<int> faceIndicesTry = new IwTArray<int>();
                    faceIndicesTry.Add(startInd);
                    // Requires four vertex rings around the seed face, all inside the region and
                    // of the seed's class, before a ring search is spent on it.
                    if (HasNRingsOfSameClassification(startInd, 4, vertexClassifications, vertexIndexToClassMap))
                    {
                        {
                            ImplicitSurfaceDefinition bestFitSurface;
                            IwTArray<int> newVertexGroup =
                                Mesh.GetSurroundingAnalyticFaceRingsInSubset(faceIndicesTry,
                                allAssociatedFaces,
                                10000, maxDeviation, maxAngle * 2, maxCylRadiusPercentTolerance, maxCylRadius * 3,
                                AxisSnappingAngle,
                                true, false, false, false, out bestFitSurface);
                            // Faces the search grew are dropped from the candidates whether or not
                            // a plane is later accepted, so they seed no later attempt.
                            if (newVertexGroup != null)
                            {
                                // Remove new vertexgroup items from addpranaris

                                foreach (int newElem in newVertexGroup)
                                {
                                    addPlanarFacesHS.Remove(newElem);
                                }

                                {
                                    // Growth under a tenth of allVertexIncludedFaces is discarded,
                                    // e.g. under 100 when the list holds 1000 entries.
                                    if (newVertexGroup.Size < (allVertexIncludedFaces.Size / 10))
                                    {
                                        continue;
                                    }
                                }
                                Mesh.FillInteriorHoles(newVertexGroup, FillHoleSize);
                                Mesh.RemoveExteriorLoops(newVertexGroup, StepBackRings);
                                Mesh.RemoveExteriorSpikes(newVertexGroup);
                                // After cleanup the subregion must still exceed minGroupSize and
                                // fit a plane, snapped at 1.0, within maxDeviation to become a
                                // group.
                                if (newVertexGroup.Size > minGroupSize)
                                {
                                    ImplicitPlane bfplane = Mesh.BestFitPlaneWithDomainForFaces(newVertexGroup, 1.0,
                                        null);
                                    if (bfplane.MaximumDistanceToSurface < maxDeviation)
                                    {
                                        // Accepted faces leave the set that later becomes the
                                        // freeform remainder.
                                        foreach (int sg in newVertexGroup)
                                        {
                                            allVertexIncludedFacesHS.Remove(sg);
                                        }
                                        MeshFaceGroup newPlanarFaceGroup = null;
                                        lock (Mesh.FaceGroupContainer)
                                        {
                                            newPlanarFaceGroup = new MeshFaceGroup(Mesh.FaceGroupContainer,
                                                newVertexGroup, null);
                                        }
                                        newPlanarFaceGroup.TypeOfFaceGroup = FaceGroupType.Planar;
                                        bfplane.CreateExplicitSurface();
                                        newPlanarFaceGroup.ImplicitSurface = bfplane;
                                        newPlanarFaceGroup.Name = "Plane";
                                        double planeAngleDegZ = bfplane.Axis.AngleBetweenInDegrees(IwVector3d.UnitZ);
                                        if (planeAngleDegZ < 2 || planeAngleDegZ > 178)
                                        {
                                            newPlanarFaceGroup.Name = "Z Plane";
                                        }
                                        double planeAngleDegX = bfplane.Axis.AngleBetweenInDegrees(IwVector3d.UnitX);
                                        if (planeAngleDegX < 2 || planeAngleDegX > 178)
                                        {
                                            newPlanarFaceGroup.Name = "X Plane";
                                        }
                                        double planeAngleDegY = bfplane.Axis.AngleBetweenInDegrees(IwVector3d.UnitY);
                                        if (planeAngleDegY < 2 || planeAngleDegY > 178)
                                        {
                                            newPlanarFaceGroup.Name = "Y Plane";
                                        }
                                        faceGroups.Add(newPlanarFaceGroup);
                                    }
                                    foreach (int sg in newVertexGroup)
                                    {
                                        PlanarFacesHS.Remove(sg);
                                    }

                                }
                            }
                        }
                    }
                }
                // The remainder is rebuilt from the set, which also drops repeated faces; its
                // order follows HashSet enumeration.
                allVertexIncludedFaces = new IwTArray<int>(allVertexIncludedFacesHS);
            }


            // Faces not accepted so far become one freeform group named Unknown if they exceed
            // minGroupSize; the cleanup runs after this check.
            if (allVertexIncludedFaces.Size > minGroupSize)
            {   
                // Remove holes and exterior loops through VertexGroup
                Mesh.FillInteriorHoles(allVertexIncludedFaces, FillHoleSize);
                Mesh.RemoveExteriorLoops(allVertexIncludedFaces, StepBackRings);
                Mesh.RemoveExteriorSpikes(allVertexIncludedFaces);
                MeshFaceGroup newFreeformCluster = null;
                lock (Mesh.FaceGroupContainer)
                {
                    newFreeformCluster = new MeshFaceGroup(Mesh.FaceGroupContainer, allVertexIncludedFaces, null);
                }
                newFreeformCluster.TypeOfFaceGroup = FaceGroupType.Freeform;
                newFreeformCluster.Name = "Unknown";
                freeformFaceGroups.Add(newFreeformCluster);
            }
            // The freeform group, if one was made, is added after any planar subregion groups.
            faceGroups.Append(freeformFaceGroups);
        }

        #region Helper Functions
        /// <summary>
        /// Returns true when the face's vertices, and every vertex within requiredRings edge steps
        /// of them, are in the region and share the class of the face's first vertex. It expands
        /// breadth-first one ring at a time and returns false at the first vertex that is missing
        /// from the map or of another class.
        /// </summary>
        public bool HasNRingsOfSameClassification(int faceIdx, int requiredRings, IwTArray<FaceGroupType> classifications,
            Dictionary<int, int> vertexIndexToClassMap)
        {
            HashSet<int> visited = new HashSet<int>();
            IwTArray<int> RingA = new IwTArray<int>();
            IwTArray<int> VertexIndeces = new IwTArray<int>();
            Mesh.GetVertexIndicesOfFaceIndex(faceIdx, VertexIndeces);
            // The first vertex sets the class all others must match; if it is missing from the map
            // the face fails at once.
            int v0 = VertexIndeces.FirstElement;
            if (!vertexIndexToClassMap.ContainsKey(v0))
            {
                return false;
            }
            FaceGroupType classA = classifications[vertexIndexToClassMap[v0]];
            foreach (int v in VertexIndeces)
            {
                if (!vertexIndexToClassMap.ContainsKey(v))
                {
                    return false;
                }
                FaceGroupType vv = classifications[vertexIndexToClassMap[v]];
                if (classA != vv)
                {
                    return false;
                }
                RingA.Add(v);
                visited.Add(v);
            }
            IwTArray<int> RingB = new IwTArray<int>();
            IwTArray<int> temp = new IwTArray<int>();
            // Each pass gathers the unvisited neighbours of the current ring as the next ring; if
            // a ring comes up empty, later passes find nothing and the result stays true.
            for (int i = 0; i < requiredRings; i++)
            {
                RingB.ReSet();
                foreach (int r in RingA)
                {
                    Mesh.GetAdjacentVertexIndices(r, temp);
                    foreach (int v in temp)
                    {
                        // Visited vertices are skipped so that inner rings and the face itself are
                        // checked only once.
                        if (!visited.Contains(v))
                        {
                            if (!vertexIndexToClassMap.ContainsKey(v))
                            {
                                return false;
                            }
                            if (classifications[vertexIndexToClassMap[v]] != classA)
                            {
                                return false;
                            }

                            RingB.Add(v);
                            visited.Add(v);
                        }
                    }
                }
                RingA.ReSet();
                RingA.Append(RingB);
                RingB.ReSet();
            }
            return true;
        }

        #endregion




        #region DebugListing

        /// <summary>
        /// Debug helper: draws each vertex point, shows the drawing, counts vertices per class and
        /// computes per-sign means and standard deviations of the MinK and MaxK radii.
        /// </summary>
        public void PrintVertexGroupValues(IwTArray<int> vertices, IwTArray<FaceGroupType> vertexClassifications)
        {

            int numPos = 0;
            double sumPosMin = 0;
            double stdPosMin = 0;
            int numNeg = 0;
            double sumNegMin = 0;
            double stdNegMin = 0;
            int numPosMax = 0;
            double sumPosMax = 0;
            double stdPosMax = 0;
            int numNegMax = 0;
            double sumNegMax = 0;
            double stdNegMax = 0;


            int numIncludedFlatVertices = 0;
            int numIncludedRuledVertices = 0;
            int numIncludedFreeformVertices = 0;


            // Radii are split by sign, so positive and negative radii each get their own mean and
            // spread.
            foreach (int v in vertices)
            {
                double pr = 1.0 / Mesh.VertexCurvaturesMinK[v];
                double sr = 1.0 / Mesh.VertexCurvaturesMaxK[v];
                FaceGroupType vfgt = vertexClassifications[v];
                if (vfgt == FaceGroupType.Planar)
                {
                    numIncludedFlatVertices++;
                }
                else if (vfgt == FaceGroupType.Freeform)
                {
                    numIncludedFreeformVertices++;
                }
                else
                {
                    numIncludedRuledVertices++;
                }
                Mesh.VertexPoints[v].Draw();
                if (pr > 0)
                {
                    numPos++;
                    sumPosMin += pr;
                }
                else
                {
                    numNeg++;
                    sumNegMin += pr;
                }
                if (sr > 0)
                {
                    numPosMax++;
                    sumPosMax += sr;
                }
                else
                {
                    numNegMax++;
                    sumNegMax += sr;
                }
            }
            // The drawing is shown once, after every point has been drawn and before the
            // statistics are computed.
            Gfx.Show(false);

            sumPosMin /= numPos;
            sumPosMax /= numPosMax;
            sumNegMin /= numNeg;
            sumNegMax /= numNegMax;

            foreach (int v in vertices)
            {
                double pr = 1.0 / Mesh.VertexCurvaturesMinK[v];
                double sr = 1.0 / Mesh.VertexCurvaturesMaxK[v];
                if (pr > 0)
                {
                    stdPosMin += ((pr - sumPosMin) * (pr - sumPosMin));
                }
                else
                {
                    stdNegMin += ((pr - sumNegMin) * (pr - sumNegMin));
                }
                if (sr > 0)
                {
                    stdPosMax += ((sr - sumPosMax) * (sr - sumPosMax));

                }
                else
                {
                    stdNegMax += ((sr - sumNegMax) * (sr - sumNegMax));
                }
            }
            // Each sum is divided by its own count, not count minus one, before the square root.
            double posStdMin = Math.Sqrt(stdPosMin / numPos);
            double negStdMin = Math.Sqrt(stdNegMin / numNeg);
            double posStdMax = Math.Sqrt(stdPosMax / numPosMax);
            double negStdMax = Math.Sqrt(stdNegMax / numNegMax);

        }


        #endregion

    }

    
}
