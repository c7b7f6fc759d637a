using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.Applications
{
    public class IwMeshSurfaceDetection
    {
        /// <summary>
        /// percent of the bounding box size to use for maximum deviation.
        /// </summary>
        internal double MaxDeviationPercent { get; set; }
        public double MaxDeviationAbsolute { get; set; }
        internal int StepBackRings { get; set; } = 2;
        internal int FillHoleSize { get; set; } = 30;
        /// <summary>
        /// maximum angle with respect to the reference normal to consider a face as part of a cluster
        /// </summary>
        internal double MaxAngleDeg { get; set; } = 5.0;
        /// <summary>
        /// minimum angle of a cylinder to be considered a cylinder. Cylinders with angles smaller than this are not considered.
        /// </summary>
        internal double MinCylinderAngle { get; set; } = 135.0;
        /// <summary>
        /// Maximum radius of a cylinder is consider a cylinder and not a plane.
        /// </summary>
        internal double MaxCylinderRadiusPercent { get; set; } = 10.0;
        /// <summary>
        /// min number of faces in a group to be considered a group and not a cluster.
        /// </summary>
        internal int MinFaceGroupSize { get; set; } = 10000;
        internal IwMesh Mesh { get; private set; }
        /// <summary>
        /// angle in degrees used for orthogonal snapping of the fitted surfaces.
        /// </summary>
        internal double OrthogonalSnappingAngle { get; set; } = 5.0;
        /// <summary>
        /// Constructs a mesh object for study.
        /// </summary>
        public IwMeshSurfaceDetection(IwMesh mesh, double maxDeviationPercent, double maxAngle, int minClusterSize, double minCylinderAngle, int fillHoleSize)
        {
            MaxDeviationPercent = maxDeviationPercent;
            MinFaceGroupSize = minClusterSize;
            MaxAngleDeg = maxAngle;
            MinCylinderAngle = minCylinderAngle;
            Mesh = mesh;
            FillHoleSize = fillHoleSize;
        }

        /// <summary>
        /// The main routine at the moment. Given a mesh, finds clusters of faces according to the max angle.
        /// The clusters are scored for plane and cylinder fits, then it tries to fit cylinders and then planes to the clusters of faces.
        /// Holes in the groups are filled and the exterior loops and spikes of the groups are removed.
        /// The faces are given groups.
        /// </summary>
        public void FindFaceGroups(IwTArray<bool> processedFaces, IwTArray<MeshFaceGroup> newFaceGroups, IwTArray<int> facesToUse)
        {
            IwExtent3d bbox = Mesh.GetOrCalculateBoundingBox(false, false);
            IwVector3d diag = bbox.DiagonalVector;

            // size is the bounding-box diagonal divided by 1.4. For a 10 x 10 x 10 box the
            // diagonal is about 17.32, which gives a size of about 12.37. With MaxDeviationPercent
            // = 0.5 that allows a maxDistanceToSurface of about 0.062 and a maxCylRadius of about
            // 6.19.
            double size = diag.Length() / 1.4;
            double maxDistanceToSurface = size * MaxDeviationPercent / 100.0;
            double maxCylRadius = size / 2.0;
            this.MaxDeviationAbsolute = maxDistanceToSurface;

            // Edge topology is built here, before the ring and neighbourhood queries below need
            // it.
            Mesh.CreateEdgeTopology();

            // preserve last pass material and group seams
            HashSet<int> matSeams = new HashSet<int>();
            if (Mesh.FaceGroupContainer != null)
            {
                foreach (var fg in Mesh.FaceGroupContainer.GetFaceGroups())
                {
                    foreach (int node in fg.FacesInGroup)
                    {
                        matSeams.Add(node);
                    }
                }
            }

            IwTArray<IwTArray<int>> faceClusters = new IwTArray<IwTArray<int>>();

            int faceCount = Mesh.NumberOfFaces;
            var matIds = Mesh.FaceMaterialIDs;

            IwTArray<MeshFaceGroup> existingGroups = new IwTArray<MeshFaceGroup>();
            if (Mesh.FaceGroupContainer != null)
            {
                foreach (var fg in Mesh.FaceGroupContainer.GetFaceGroups())
                    existingGroups.Add(fg);
            }

            // Marking faces of existing groups as processed keeps the initial clustering from
            // seeding or growing over them.
            foreach (var fg in existingGroups)
            {
                foreach (var fIdx in fg.FacesInGroup)
                    processedFaces[fIdx] = true;
            }

            // 1) Initial optimization in a thread-safe clustering function
            int processorCount = Environment.ProcessorCount;
            var partitioner = Partitioner.Create(0, faceCount, Math.Max(1, faceCount / (4 * processorCount)));
            HiPerfTimer timer = new HiPerfTimer();
            timer.Start();
            // The same processedFaces array is read and written by all ranges with no lock. Which
            // thread claims a boundary face depends on timing, so the clusters can differ from run
            // to run.
            Parallel.ForEach(partitioner, range =>
            {
                IwTArray<int> seed = new IwTArray<int>();
                for (int fIdx = range.Item1; fIdx < range.Item2; ++fIdx)
                {
                    if (processedFaces[fIdx])
                        continue;

                    seed.ReSet();
                    seed.Add(fIdx);
                    IwTArray<int> cluster = Mesh.GetSurroundingRingsWithAngle(seed, processedFaces, 30, 10.0);
                    foreach (int f in cluster)
                        processedFaces[f] = true;

                    // Clusters of 50 faces or fewer are disposed at once. Their faces stay marked
                    // in processedFaces, so they are not used as seeds again.
                    if (cluster.Size > 50)
                    {
                        lock (faceClusters)
                        {
                            faceClusters.Add(cluster);
                        }
                    }
                    else
                    {
                        cluster.Dispose();
                    }
                }
            });
            timer.ShowAndReStart("Initial Grouping");

            // 2) score the clusters - positive scores are planes, negative scores are cylinders
            int clusterCount = faceClusters.Size;
            IwTArray<double> clusterScores = new IwTArray<double>();
            clusterScores.SetSize(clusterCount);
            processorCount = Environment.ProcessorCount;
            // Each index i is written only by the range that owns it, so the clusterScores array
            // needs no lock.
            partitioner = Partitioner.Create(0, Math.Max(1, clusterCount), Math.Max(1, clusterCount / processorCount));
            Parallel.ForEach(partitioner, range =>
            {
                for (int i = range.Item1; i < range.Item2 && i < clusterCount; ++i)
                {
                    clusterScores[i] = ComputeClusterSurfaceScore(Mesh, faceClusters[i], size, maxDistanceToSurface);
                }
            });
            SortClusterArray(faceClusters, clusterScores);

            // split off the cylinder clusters, best fit first
            IwTArray<IwTArray<int>> cylClusters = new IwTArray<IwTArray<int>>();
            IwTArray<double> cylScores = new IwTArray<double>();
            for (int i = 0; i < clusterScores.Size; ++i)
            {
                // Scores are sorted ascending, so every cylinder cluster (negative score) comes
                // first and the loop stops at the first plane or failure score. A zero score
                // counts as a plane.
                if (!(clusterScores[i] < 0.0))
                    break;
                cylClusters.Add(faceClusters[i]);
                cylScores.Add(-clusterScores[i]);
            }
            // The cylinder clusters are moved out of faceClusters, so the plane pass only sees
            // clusters with a score of zero or more, still paired index for index with
            // clusterScores.
            faceClusters.RemoveAt(0, cylClusters.Size);
            clusterScores.RemoveAt(0, cylScores.Size);
            // After the ascending sort the cylinder block runs from the worst fit (most negative)
            // to the best; reversing both arrays together keeps each cluster paired with its score
            // and puts the smallest deviation first.
            cylClusters.ReverseArray();
            cylScores.ReverseArray();

            // now fit surfaces
            IwTArray<bool> processedFaces2 = new IwTArray<bool>(faceCount, faceCount);
            for (int f = 0; f < faceCount; ++f)
                processedFaces2[f] = true;
            if (facesToUse != null && facesToUse.Size > 0)
            {
                foreach (var fIdx in facesToUse)
                {
                    if (!matSeams.Contains(fIdx))
                        processedFaces2[fIdx] = false;
                }
            }
            else
            {
                for (int f = 0; f < faceCount; ++f)
                {
                    if (!matSeams.Contains(f))
                        processedFaces2[f] = false;
                }
            }

            foreach (var fg in existingGroups)
            {
                foreach (var fIdx in fg.FacesInGroup)
                    processedFaces2[fIdx] = true;
            }

            // cylClusterIndex records which entry in cylinderFacesFinal owns a face. It is read
            // under the lock to find adjacent cylinders that this ring could replace.
            IwTArray<int> cylClusterIndex = new IwTArray<int>(faceCount, faceCount); // -1 = not a cylinder face
            for (int f = 0; f < faceCount; ++f)
                cylClusterIndex[f] = -1;

            IwTArray<IwTArray<int>> planarFacesFinal = new IwTArray<IwTArray<int>>();
            IwTArray<IwTArray<int>> cylinderFacesFinal = new IwTArray<IwTArray<int>>();
            IwTArray<ImplicitCylinder> cylinderSurfaces = new IwTArray<ImplicitCylinder>();
            IwTArray<ImplicitPlane> planarSurfaces = new IwTArray<ImplicitPlane>();

            // locates the cylinders first
            if (cylClusters.Size > 0)
            {
                int cylCount = cylClusters.Size;
                Parallel.ForEach(Partitioner.Create(0, cylCount, Math.Max(1, cylCount / processorCount)), range =>
                {
                    for (int i = range.Item1; i < range.Item2; ++i)
                    {
                        // Clusters whose score is the 1.7976931348623158e+307 failure marker fit
                        // neither shape and are skipped; negative values cannot appear here
                        // because the scores were negated when split off.
                        if (cylScores[i] >= 1.7976931348623158e+307 || cylScores[i] < 0.0)
                            continue;

                        IwTArray<int> faces = cylClusters[i];

                        // A cluster that already touches a claimed face is skipped before the
                        // costly ring growth. The check is repeated on the grown ring because
                        // other threads may claim faces in the meantime.
                        bool overlap = false;
                        foreach (int f in faces)
                        {
                            if (processedFaces2[f])
                            {
                                overlap = true;
                                break;
                            }
                        }
                        if (overlap)
                            continue;

                        ImplicitSurfaceDefinition surf;
                        // find the largest ring that can fit a cylinder
                        IwTArray<int> ring = Mesh.GetSurroundingAnalyticFaceRings(faces, processedFaces2, 99999999,
                            maxDistanceToSurface, MaxAngleDeg, MaxCylinderRadiusPercent, maxCylRadius, OrthogonalSnappingAngle, false, true, false, false, out surf);

                        var cyl = surf as ImplicitCylinder;
                        if (ring == null || cyl == null || ring.Size == 0)
                            continue;
                        // Partial cylinders whose AngleSpan is smaller than MinCylinderAngle are
                        // not kept as cylinders, so their faces stay free for the plane pass.
                        if (cyl.AngleSpan < MinCylinderAngle)
                            continue;

                        overlap = false;
                        foreach (int f in ring)
                        {
                            if (processedFaces2[f])
                            {
                                overlap = true;
                                break;
                            }
                        }
                        if (overlap)
                            continue;

                        // if this cluster is too small dont save it
                        if (ring.Size < MinFaceGroupSize)
                            continue;

                        Mesh.FillInteriorHoles(ring, FillHoleSize);
                        Mesh.RemoveExteriorLoops(ring, StepBackRings);
                        Mesh.RemoveExteriorSpikes(ring);

                        // Cleanup can shrink the ring, so the size is checked again. Inside the
                        // lock only a ring strictly larger than MinFaceGroupSize is kept, and a
                        // ring of exactly that size is disposed there.
                        if (ring.Size < MinFaceGroupSize)
                            continue;

                        lock (cylinderSurfaces)
                        {
                            if (ring.Size > MinFaceGroupSize)
                            {
                                // make a list of faces that are already taken
                                IwTArray<int> remainingRing = new IwTArray<int>();
                                IwTArray<int> adjClusters = new IwTArray<int>();

                                // remove faces that are already taken
                                foreach (int f in ring)
                                {
                                    if (!processedFaces2[f])
                                        remainingRing.Add(f);
                                    else if (cylClusterIndex[f] >= 0)
                                        adjClusters.AddUnique(cylClusterIndex[f]);
                                }

                                // Once any face is already taken, the ring never becomes a new
                                // group. It can only replace a single adjacent cylinder that is not
                                // larger, and otherwise it is dropped.
                                bool separateGroup = true;
                                // some faces already taken
                                if (remainingRing.Size < ring.Size)
                                {
                                    separateGroup = false;
                                    if (remainingRing.Size > MinFaceGroupSize && adjClusters.Size == 1)
                                    {
                                        // replace the adjacent cylinders that are smaller than this one
                                        foreach (int adj in adjClusters)
                                        {
                                            if (cylinderFacesFinal[adj].Size > ring.Size)
                                                continue; // the adjacent cluster is better than this one

                                            // The faces of the replaced group are released before
                                            // the ring faces are marked with this index.
                                            foreach (int fIdx in cylinderFacesFinal[adj])
                                            {
                                                processedFaces2[fIdx] = false;
                                                cylClusterIndex[fIdx] = -1;
                                            }
                                            cylinderFacesFinal[adj] = ring;
                                            cyl.CreateExplicitSurface();
                                            cylinderSurfaces[adj] = cyl;

                                            // mark faces as processed
                                            foreach (int fIdx in ring)
                                            {
                                                processedFaces2[fIdx] = true;
                                                cylClusterIndex[fIdx] = adj;
                                            }
                                        }
                                    }
                                    remainingRing.Dispose();
                                }

                                if (!separateGroup)
                                    continue;

                                // save different portion of this object
                                int index = cylinderSurfaces.Size;

                                // mark faces as processed
                                foreach (int fIdx in ring)
                                {
                                    processedFaces2[fIdx] = true;
                                    cylClusterIndex[fIdx] = index;
                                }

                                cylinderFacesFinal.Add(ring);
                                cyl.CreateExplicitSurface();
                                cylinderSurfaces.Add(cyl);
                            }
                            else
                            {
                                ring.Dispose();
                            }
                        }
                    }
                });
            }

            // now search for planes in the remaining clusters
            if (faceClusters.Size > 0)
            {
                int planeCount = faceClusters.Size;
                Parallel.ForEach(Partitioner.Create(0, planeCount, Math.Max(1, planeCount / processorCount)), range =>
                {
                    for (int i = range.Item1; i < range.Item2; ++i)
                    {
                        // Failure scores are skipped. The cylinder scores were removed earlier, so
                        // no negative score is left here.
                        if (clusterScores[i] >= 1.7976931348623158e+307 || clusterScores[i] < 0.0)
                            continue;

                        IwTArray<int> faces = faceClusters[i];

                        bool overlap = false;
                        foreach (int f in faces)
                        {
                            if (processedFaces2[f])
                            {
                                overlap = true;
                                break;
                            }
                        }
                        if (overlap)
                            continue;

                        ImplicitSurfaceDefinition surf = null;
                        // find largest ring that can fit plane
                        IwTArray<int> ring = Mesh.GetSurroundingAnalyticFaceRings(faces, processedFaces2, 99999999,
                            maxDistanceToSurface, MaxAngleDeg, MaxCylinderRadiusPercent, maxCylRadius, OrthogonalSnappingAngle, true, false, false, false, out surf);
                        if (ring.Size == 0)
                            continue;
                        overlap = false;
                        foreach (int f in ring)
                        {
                            if (processedFaces2[f])
                            {
                                overlap = true;
                                break;
                            }
                        }
                        if (overlap)
                            continue;

                        // if this cluster is too small dont save it
                        if (ring.Size <= MinFaceGroupSize)
                        {
                            ring.Dispose();
                            continue;
                        }

                        Mesh.FillInteriorHoles(ring, FillHoleSize);
                        Mesh.RemoveExteriorLoops(ring, StepBackRings);
                        Mesh.RemoveExteriorSpikes(ring);

                        //size after hole filling and cleanup
                        if (ring.Size < MinFaceGroupSize)
                            continue;

                        // The stored plane is refit to the cleaned ring rather than taken from the
                        // surf returned by the ring growth.
                        ImplicitPlane plane = Mesh.BestFitPlaneWithDomainForFaces(ring, OrthogonalSnappingAngle, null);
                        if (plane == null)
                            continue;

                        plane.CreateExplicitSurface();
                        lock (planarFacesFinal)
                        {
                            IwTArray<int> remainingRing = new IwTArray<int>();
                            // remove faces that are already taken
                            foreach (int f in ring)
                            {
                                if (!processedFaces2[f])
                                    remainingRing.Add(f);
                            }

                            bool addGroup = true;
                            // When some faces were claimed by another thread, the ring keeps only
                            // its unclaimed faces, and only if more than MinFaceGroupSize of them
                            // are left. A ring that had no claimed faces is added whole.
                            if (remainingRing.Size < ring.Size)
                            {
                                if (remainingRing.Size > MinFaceGroupSize)
                                {
                                    ring.ReSet();
                                    ring.Append(remainingRing);
                                    addGroup = true;
                                }
                                else
                                {
                                    addGroup = false; // too many faces taken already
                                }
                                remainingRing.Dispose();
                            }

                            if (addGroup)
                            {
                                foreach (int fIdx in ring)
                                {
                                    processedFaces2[fIdx] = true;
                                }

                                planarFacesFinal.Add(ring);
                                plane.CreateExplicitSurface();
                                planarSurfaces.Add(plane);
                            }
                        }
                    }
                });
            }

            // All cylinder groups are added before all plane groups, and each name gets its index
            // within its own list, so a cylinder and a plane can end up with the same number.
            for (int icyl = 0; icyl < cylinderFacesFinal.Size; ++icyl)
            {
                var faces = cylinderFacesFinal[icyl];
                var surf = cylinderSurfaces[icyl];
                var fg = new MeshFaceGroup(null, faces, surf);
                fg.Name += " " + icyl.ToString();
                newFaceGroups.Add(fg);
            }
            for (int iplane = 0; iplane < planarFacesFinal.Size; ++iplane)
            {
                var faces = planarFacesFinal[iplane];
                var surf = planarSurfaces[iplane];
                var fg = new MeshFaceGroup(null, faces, surf);
                fg.Name += " " + iplane.ToString();
                newFaceGroups.Add(fg);
            }

            // display the results
            Gfx.Show(false);
            Gfx.Erase();
            int drawIndex = 0;
            // drawIndex keeps each face list paired with its fitted surface. The two lists were
            // filled in step under the same lock.
            foreach (var faces in planarFacesFinal)
            {
                Gfx.ChangeCurrentColor();
                Mesh.DrawFaces(faces);
                planarSurfaces[drawIndex++].ExplicitSurface.Draw();
                Gfx.Show(false);
            }
            Gfx.Show(false);
            drawIndex = 0;
            foreach (var faces in cylinderFacesFinal)
            {
                Gfx.ChangeCurrentColor();
                Mesh.DrawFaces(faces);
                cylinderSurfaces[drawIndex++].ExplicitSurface.Draw();
            }
            Gfx.Show(false);
        }

        /// <summary>
        /// sorts the array of clusters and scores based on the score (ascending order)
        /// </summary>
        /// <param name="clusters"></param>
        /// <param name="scores"></param>
        private void SortClusterArray(IwTArray<IwTArray<int>> clusters, IwTArray<double> scores)
        {
            // This is a selection sort, in place and ascending, that keeps clusters and scores
            // paired index for index. It takes O(n²) time in the number of clusters.
            for (int j = 0; j < clusters.Size - 1; ++j)
            {
                double minScore = scores[j];
                int minIndex = j;
                for (int i = j; i < scores.Size; ++i)
                {
                    if (scores[i] < minScore)
                    {
                        minScore = scores[i];
                        minIndex = i;
                    }
                }
                if (minIndex > j)
                {
                    // swap faces
                    var temp = clusters[j];
                    clusters[j] = clusters[minIndex];
                    clusters[minIndex] = temp;
                    var temp2 = scores[j];
                    scores[j] = scores[minIndex];
                    scores[minIndex] = temp2;
                }
            }
        }

        /// <summary>
        /// Computes a score for a cluster of faces. The score is the maximum distance of the vertices in the cluster to the best fit plane/cylinder.
        /// If the cluster is a good fit for a plane, the score is positive.
        /// If the cluster is a good fit for a cylinder, the score is negative.
        /// If neither shape fits within the max deviation, a very large score is returned.
        /// </summary>
        internal double ComputeClusterSurfaceScore(IwMesh mesh, IwTArray<int> faces, double meshSize, double maxDistance)
        {
            IwTArray<int> vtxIndices = new IwTArray<int>();
            IwTArray<int> nIndices = new IwTArray<int>();
            HashSet<int> facePointIndices = new HashSet<int>();
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>(256);
            IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>(256);

            // Each vertex shared by several faces is added once. Its normal comes from the first
            // face that references it.
            foreach (int f in faces)
            {
                mesh.GetVertexIndicesOfFaceIndex(f, vtxIndices);
                mesh.GetNormalIndicesOfFaceIndex(f, nIndices);

                for (int iVtx = 0; iVtx < vtxIndices.Size; ++iVtx)
                {
                    int vIdx = vtxIndices[iVtx];

                    if (!facePointIndices.Contains(vIdx) )
                    {
                        facePointIndices.Add(vIdx);
                        IwVector3d pt = mesh.VertexPoints[vIdx];
                        pts.Add(pt);
                        normals.Add(mesh.NormalVectors[nIndices[iVtx]]);
                    }

                }
            }

            // facePointIndices holds the same vertices that were already added above, so every
            // point is passed to BestFitPlane twice.
            foreach (var v in facePointIndices)
            {
                pts.Add(mesh.VertexPoints[v]);
            }

            // try to fit plane
            var plane = IwGeometryUtilities.BestFitPlane(pts, null);

            bool badFit = false;
            if (plane!=null)
            {
                if (plane.MaximumDistanceToSurface > maxDistance)
                    badFit = true;
            }
            else
                badFit = true;

            // The cylinder radius cap here is MaxCylinderRadiusPercent of meshSize, for example
            // 10% of 12.37, which is about 1.24. A fitted radius above meshSize / 2 is rejected as
            // well.
            double maxCylRadius = meshSize * MaxCylinderRadiusPercent / 100.0;

            // try fit cylinder to faces
            var cyl = mesh.BestFitCylinderFromFaces(faces, maxCylRadius, maxDistance, 2.0, null);
            bool badCylinderFit = (cyl == null);
            if (!badCylinderFit)
            {
                if (cyl.Radius > (meshSize / 2.0))
                    badCylinderFit = true;
                if (cyl.MaximumDistanceToSurface > maxDistance)
                    badCylinderFit = true;
            }

            // The score is the maximum deviation of the better-fitting shape. It is positive for a
            // plane and negative for a cylinder, and 1.7976931348623158e+307 when neither fits
            // within maxDistance. When the plane and cylinder fit equally well, the cylinder wins.
            if (badFit && badCylinderFit)
            {
                return 1.7976931348623158e+307; // failure for both shapes
            }

            // both shapes fit - take the better one
            if (!badFit && !badCylinderFit)
            {
                if (plane.MaximumDistanceToSurface < cyl.MaximumDistanceToSurface)
                    return plane.MaximumDistanceToSurface;
                else
                    return -cyl.MaximumDistanceToSurface;
            }
            else if (badFit)
                return -cyl.MaximumDistanceToSurface;
            else
                return plane.MaximumDistanceToSurface;
        }
    }
}
