/*
 * Groups mesh faces into cluster proxies, refines those groups by splitting, and traces each
 * proxy's border into chains of edges. MyPolyCluster adds a distortion measure and split loops.
 * Each loop asks proxies to split in parallel, then edits the shared proxies list serially and
 * refreshes the face-to-proxy index before the next round. IwClusterBoundaryEdge takes one proxy
 * and a face-to-proxy map. It finds the proxy's border edges and corner vertices, walks the border
 * into chains that break at corners, and stores the chains on the proxy. IwProxyBoundaryEdge holds
 * one such chain and answers questions about its length, its lamina edges and its neighboring
 * proxies.
 */
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.GeometricApplications
{
    /// <summary>
    /// Clustering that scores a face against a proxy by normal and plane error, and re-splits
    /// proxies by point box filtering, by angle, or by inner and outer loops.
    /// </summary>
    class MyPolyCluster : IwPolygonClustering
    {
        internal MyPolyCluster(System.Threading.Tasks.ParallelOptions parallOpt, double distanceWeighting) :
            base(parallOpt, distanceWeighting)
        {

        }

        /// <summary>
        /// Debug drawing: the face is drawn in black, and each of its edges gets a black line plus
        /// a red segment that starts at the edge's start point and points along the edge's
        /// auxiliary normal.
        /// </summary>
        void DrawShadowFaceWithVertexNormal(IwPolyFace face)
        {
            Gfx.Black();
            face.Draw(2);

            double normalLength = 10.0;
            IwTArray<IwPolyEdge> pedges = new();
            face.GetPolyEdges(pedges);
            foreach (IwPolyEdge pe in pedges)
            {
                Gfx.Black();
                Gfx.DrawLine(pe.StartPoint, pe.EndPoint);

                IwVector3d auxNormal = pe.GetAuxNormal();
                IwVector3d sp = pe.StartPoint;
                // The normal is scaled by normalLength, so a normal (0,0,1) at (1,2,3) gives a
                // segment ending at (1,2,13).
                IwVector3d ep = sp + auxNormal * normalLength;
                Gfx.Red();
                Gfx.DrawLine(sp, ep);
            }
        }

        internal static bool IsCreaseVertex(IwPolyVertex pVert)
        {
            bool isCrease = false;
            IwTArray<IwPolyEdge> ppes = new();
            pVert.GetPolyEdges(ppes);
            foreach (IwPolyEdge pe in ppes)
            {


            }

            return isCrease;
        }


        /// <summary>
        /// The score is the larger of two terms. One is the largest squared length of (edge
        /// auxiliary normal minus proxy normal) over the face's edges. The other is the proxy's
        /// plane error for the face. For example, an aux normal (0,0,1) against a proxy normal
        /// (0,1,0) gives diff (0,-1,1) and a value of 2. With a plane error of 0.5, the method
        /// returns 2. The result never drops below 0, because maxDistortion starts at 0.
        /// </summary>
        internal override double ComputeDistortionOfFaceWithProxy(IwPolyFace face, IwClusterProxy proxy)
        {
            double maxDistortion = 0.0;
            IwTArray<IwPolyEdge> pedges = new();
            IwTArray<IwPolyEdge> peArray = new();
            face.GetPolyEdges(peArray);
            IwVector3d proxyNormal = proxy.normal;
            foreach (IwPolyEdge pe in peArray)
            {
                IwVector3d auxNormal = pe.GetAuxNormal();
                IwVector3d diff = auxNormal - proxyNormal;
                double distortion = diff.LengthSquared();
                if (distortion > maxDistortion)
                {
                    maxDistortion = distortion;
                }
            }
            // The plane term is only compared, not added, so a face is judged by whichever error
            // is worse.
            double planeDistortion = proxy.ComputeDistortionError(face);
            if (planeDistortion > maxDistortion)
            {
                maxDistortion = planeDistortion;
            }
            return maxDistortion;
        }

        //filter proxies that have low coverPercentage and split. we keep proxies that have good quality
        internal void ReClusterProxyByPointFilterBoundingBox(double pseudoBoxThickness, double coverPercentageTol, double angleTol,
            double distanceWeighting, int? debugNum = null)
        {
            // The face-to-proxy index is refreshed first, so each proxy's split works on its
            // current faces.
            UpdateFacesUnderProxyWithProxyIndex();
            IwTArray<IwClusterProxy> splitPxys = new IwTArray<IwClusterProxy>();
            IwTArray<IwClusterProxy> removePxys = new IwTArray<IwClusterProxy>();
            IwTArray<IwClusterProxy> currentPxys = new IwTArray<IwClusterProxy>();
            IwTArray<IwClusterProxy> newProxies = new IwTArray<IwClusterProxy>();
            // The first pass considers every proxy. Later passes consider only proxies created in
            // the previous pass.
            currentPxys.Append(proxies);
            bool NoGoodSplit = false;
            while (!NoGoodSplit)
            {
                bool HasSplit = false;
                int proxSize = currentPxys.Size;
                // Proxies are split concurrently. The shared lists and the HasSplit flag are only
                // touched inside the lock.
                Parallel.For(0, proxSize, ParallelOptions, (int i) =>
                {
                    IwClusterProxy prox = currentPxys[i];
                    IwTArray<IwClusterProxy> splitProxies = new();
                    prox.ReClusterProxyByPointBoxFilter(pseudoBoxThickness, coverPercentageTol, angleTol, distanceWeighting, splitProxies);
                    lock (this)
                    {
                        // A result with one proxy or none means no split, and the original proxy
                        // stays in place.
                        if (splitProxies.Size > 1)
                        {
                            removePxys.Add(prox);
                            splitPxys.Append(splitProxies);
                            HasSplit = true;
                        }
                    }
                });

                // The proxies list is edited only after the parallel loop has finished, never
                // while workers still read it.
                foreach (IwClusterProxy prox in removePxys)
                {
                    if (!proxies.RemoveElement(prox))
                    {
                        Console.WriteLine("not remove");
                    }
                }

                foreach (IwClusterProxy pxy in splitPxys)
                {
                    // AddUnique returns true only when the proxy was not already present. Only
                    // those proxies are queued for the next pass.
                    if (proxies.AddUnique(pxy))
                    {
                        newProxies.Add(pxy);
                    }
                }
                // The index is refreshed again so that faces point at the proxies that now own
                // them.
                UpdateFacesUnderProxyWithProxyIndex();

                // Passes repeat until a pass splits nothing. The scratch lists are cleared between
                // passes, and newProxies is copied into currentPxys before newProxies is reset.
                if (!HasSplit)
                {
                    break;
                }
                else
                {
                    currentPxys.ReSet();
                    splitPxys.ReSet();
                    removePxys.ReSet();
                    currentPxys.Append(newProxies);
                    newProxies.ReSet();
                }
            }
        }

        /// <summary>
        /// Splits proxies whose distortion angle exceeds a tolerance. A given angTolerance
        /// overrides the field angleTolerance, and the seed starts at 1 unless initialSeed is
        /// given. The loop stops when a round finds no big angle, when the seed passes 5, or after
        /// optIterationTimes rounds. For example, from seed 1, rounds with an unsplittable big
        /// angle move the seed to 3, then 5, then 7, and 7 ends the loop.
        /// </summary>
        internal void ReClusterProxiesByAngle(bool useDistortionInFaceGroup, double? angTolerance = null, int? optIterationTimes = null, int? debugNum = null, int? initialSeed = null)
        {
            double angTol = angleTolerance;
            if (angTolerance != null)
            {
                angTol = angTolerance.Value;
            }
            int iter = lIteration;
            IwTArray<IwClusterProxy> splitProxies = new();
            IwTArray<IwClusterProxy> removeProxies = new();

            UpdateFacesUnderProxyWithProxyIndex();

            bool NoBigAngle = false;
            int lInitSeed = 1;
            if (initialSeed != null)
            {
                lInitSeed = initialSeed.Value;
            }

            int limitIterTime = 0;
            IwTArray<IwClusterProxy> currentProxies = new();
            currentProxies.Append(proxies);
            while (!NoBigAngle)
            {
                bool findBigAngle = false;
                bool bigAngleWNoSplit = false;
                int proxSize = currentProxies.Size;
                Parallel.For(0, proxSize, ParallelOptions, (int i) =>
                {
                    IwClusterProxy prox = currentProxies[i];
                    double maxAngle = 0.0;
                    // Use distortion vector in the faces group
                    if (useDistortionInFaceGroup)
                    {
                        maxAngle = prox.FindAngleDistortionInFacesGroup(true);
                    }
                    else
                    {
                        maxAngle = prox.GetMaxDistortionAngle();
                    }

                    // Only proxies above the tolerance attempt a split. The others are left out of
                    // the next round.
                    if (maxAngle > angTol)
                    {
                        IwTArray<IwClusterProxy> newPxys = new();
                        bool lFourTimesDebug;
                        // lFourTimesDebug comes back from the split call. When it is true, the
                        // no-split branch below is skipped.
                        prox.ReClusterProxyByAngleTol(angTol, iter, lInitSeed, considerSubDFaces, DistanceWeighting, newPxys, out lFourTimesDebug);
                        lock (this)
                        {
                            // A real split queues the old proxy for removal and its pieces for
                            // addition.
                            if (newPxys.Size > 1)
                            {
                                removeProxies.Add(prox);
                                findBigAngle = true;
                                splitProxies.Append(newPxys);
                            }
                            else if (maxAngle > (angTol + 10.0) && !lFourTimesDebug)
                            {
                                // No split happened, but the angle is more than 10 past the
                                // tolerance. With angTol 20, a maxAngle of 35 takes this branch
                                // and a maxAngle of 25 does not. The proxy itself is queued, and
                                // the round is flagged so the seed advances.
                                findBigAngle = true;
                                bigAngleWNoSplit = true;
                                splitProxies.Add(prox);
                            }
                        }
                    }
                });

                // When nothing exceeded the tolerance, the loop exits before any list edit, so
                // proxies stays unchanged.
                if (!findBigAngle)
                {
                    break;
                }

                foreach (IwClusterProxy prox in removeProxies)
                {
                    if (!proxies.RemoveElement(prox))
                    {
                        Console.WriteLine("not remove");
                    }
                }

                IwTArray<IwClusterProxy> newProxies = new();
                foreach (IwClusterProxy prox in splitProxies)
                {
                    // Proxies already in the list are rejected here and are not carried into the
                    // next round.
                    if (!proxies.AddUnique(prox))
                    {
                        Console.WriteLine("Not add unique");
                    }
                    else
                    {
                        newProxies.Add(prox);
                    }
                }
                UpdateFacesUnderProxyWithProxyIndex();

                currentProxies.ReSet();
                currentProxies.Append(newProxies);
                splitProxies.ReSet();
                removeProxies.ReSet();
                // After a round with an unsplittable big angle, the next round retries with a seed
                // that is 2 higher.
                if (bigAngleWNoSplit)
                {
                    lInitSeed = lInitSeed + 2;
                    if (lInitSeed > 5)
                    {
                        break;
                    }
                }
                limitIterTime++;
                // The optional cap counts completed rounds. A cap of 1 allows exactly one round of
                // edits.
                if (optIterationTimes != null)
                {
                    if (limitIterTime >= optIterationTimes.Value)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds boundary chains for every proxy in order. It returns false at the first proxy
        /// that has no border edges. Proxies handled before that one keep the chains they were
        /// given.
        /// </summary>
        internal bool BuildCompositeEdges(Dictionary<IwPolyFace, IwClusterProxy> facesProxiesDic)
        {
            int nProx = 0;
            foreach (IwClusterProxy prox in proxies)
            {
                IwClusterBoundaryEdge boundaryEdge = new IwClusterBoundaryEdge(prox, facesProxiesDic);
                if (!boundaryEdge.BuildCompositeEdgesWithFullMesh())
                {
                    return false;
                }
                nProx++;
            }
            return true;
        }

        /// <summary>
        /// Loop flags are set first, and then each proxy processes its boundary chains. The
        /// visitedBDEdges set is shared across all proxies rather than created per proxy.
        /// </summary>
        internal void FindMinimalEdges(Dictionary<IwPolyFace, IwClusterProxy> facesProxiesDic)
        {
            IwPolygonClustering.SetInnerOuterLoopFlagForProxies(proxies, facesProxiesDic, false);
            int nProx = 0;
            HashSet<IwProxyBoundaryEdge> visitedBDEdges = new();
            foreach (IwClusterProxy prox in proxies)
            {
                prox.FindMinimalEdgesForProxyBDEdges(visitedBDEdges, facesProxiesDic);
                nProx++;
            }
        }

        /// <summary>
        /// Clears each proxy's loop flags, recomputes them, and then re-clusters every proxy not
        /// yet marked visited. At the end, proxies is replaced wholesale by the collected pieces.
        /// SplitInnerLoopProxy reports whether any proxy was listed as split.
        /// </summary>
        internal void ReClusterProxyWithInnerOuterLoop(Dictionary<IwPolyFace, IwClusterProxy> facesProxiesDic, out bool SplitInnerLoopProxy)
        {
            SplitInnerLoopProxy = false;
            double angTol = angleTolerance;
            int iter = lIteration;

            foreach (IwClusterProxy prox in proxies)
            {
                prox.isOuterLoop = false;
                prox.hasInnerLoop = false;
            }

            IwTArray<IwClusterProxy> newProxies = new();
            IwTArray<IwClusterProxy> splitProxies = new();
            IwTArray<IwClusterProxy> removeProxies = new();

            // The flags are recomputed after the reset above, so stale values from an earlier run
            // cannot leak in.
            IwPolygonClustering.SetInnerOuterLoopFlagForProxies(proxies, facesProxiesDic, false);

            HashSet<IwClusterProxy> visitedProxies = new();
            IwTArray<IwClusterProxy> splitedProxies = new();
            Dictionary<IwPolyFace, IwClusterProxy> splitedProxiesFaceDic = new();

            int nProx = 0;
            // The list is only read inside this loop. The replacement happens after the loop ends.
            foreach (IwClusterProxy proxy in proxies)
            {
                if (visitedProxies.Contains(proxy))
                {
                    continue;
                }
                proxy.ReClusterProxyWithInnerLoopIteration(angTol, iter, 3, considerSubDFaces, DistanceWeighting, facesProxiesDic,
                    splitedProxies, splitProxies);
                // Each face may appear in only one resulting proxy. A duplicate is reported but
                // not removed.
                HashSet<IwPolyFace> checkFaces = new();
                foreach (IwClusterProxy pxy in splitedProxies)
                {
                    foreach (IwPolyFace face in pxy.facesInProxy)
                    {
                        if (!checkFaces.Contains(face))
                        {
                            checkFaces.Add(face);
                        }
                        else
                        {
                            Console.WriteLine("wrong");
                        }
                    }
                }

                foreach (IwClusterProxy pxy in splitedProxies)
                {
                    foreach(IwPolyFace face in pxy.facesInProxy)
                    {
                        // This map collects faces across all iterations, so a face claimed by two
                        // different results is caught as well.
                        if (!splitedProxiesFaceDic.ContainsKey(face))
                        {
                            splitedProxiesFaceDic.Add(face, pxy);
                        }
                        else
                        {
                            Console.WriteLine("wrong");
                        }
                    }
                }

                newProxies.Append(splitedProxies);

                // A proxy listed here is skipped when the outer loop reaches it. A proxy listed
                // twice triggers an assertion.
                foreach (IwClusterProxy pxy in splitProxies)
                {
                    if (!visitedProxies.Contains(pxy))
                    {
                        visitedProxies.Add(pxy);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                    SplitInnerLoopProxy = true;
                }

                nProx++;
            }

            // Proxies not re-clustered and not listed as split are absent from newProxies. After
            // this point they are no longer in proxies.
            proxies.ReSet();
            proxies.Append(newProxies);
        }



    }

    /// <summary>
    /// Traces one proxy's border. FindCornerVertices fills borderEdges and cornerVertices.
    /// BuildCompositeEdgesWithFullMesh then builds the dictionaries that FindStartEdge,
    /// FindNextBorderEdge and TraverseEdges read, so those three must not run before it.
    /// </summary>
    internal class IwClusterBoundaryEdge
    {
        internal IwTArray<IwPolyEdge> borderEdges;
        internal IwTArray<IwPolyVertex> cornerVertices;
        IwClusterProxy proxy;
        private Dictionary<IwPolyFace, IwClusterProxy> facesProxiesDic;
        private Dictionary<IwPolyEdge, bool> borderEdgeDic; // if visit already
        /// <summary>
        /// Only the keys are consulted, to test whether a vertex is a corner. The false values are
        /// never read.
        /// </summary>
        private Dictionary<IwPolyVertex, bool> cornerVertexDic;

        internal IwClusterBoundaryEdge(IwClusterProxy inputProxy, Dictionary<IwPolyFace, IwClusterProxy> inputFacesProxiesDic)
        {
            facesProxiesDic = inputFacesProxiesDic;
            proxy = inputProxy;
        }

        /// <summary>
        /// A border edge's start vertex is a corner when the faces of its outgoing edges belong to
        /// at least 3 distinct proxies, or to exactly 2 proxies and one of those edges is lamina.
        /// For example, a vertex shared only by proxies A and B inside the mesh is not a corner,
        /// but the same vertex on an open boundary is.
        /// </summary>
        internal void FindCornerVertices()
        {
            cornerVertices = new IwTArray<IwPolyVertex>();

            // collect border edges of this proxy
            FindBorderEdges();

            Dictionary<IwClusterProxy, IwClusterProxy> aroundConnectedProxies = new Dictionary<IwClusterProxy, IwClusterProxy>();
            IwTArray<IwPolyEdge> pvpes = new();
            foreach (IwPolyEdge bdEdge in borderEdges)
            {
                IwPolyVertex pVert = bdEdge.StartVertex;
                pVert.GetStartingPolyEdges(pvpes);
                bool HasLaminaEdge = false;
                foreach (IwPolyEdge pvpe in pvpes)
                {
                    if (pvpe.IsLamina())
                    {
                        HasLaminaEdge = true;
                    }
                    IwPolyFace pf = pvpe.PolyFace;
                    // Faces missing from the map do not count toward the proxy total.
                    if (facesProxiesDic.ContainsKey(pf))
                    {
                        IwClusterProxy adjPxy = facesProxiesDic[pf];
                        if (!aroundConnectedProxies.ContainsKey(adjPxy))
                        {
                            aroundConnectedProxies.Add(adjPxy, adjPxy);
                        }
                    }
                }
                if (aroundConnectedProxies.Count >= 3
                    || (HasLaminaEdge && aroundConnectedProxies.Count == 2))
                {
                    cornerVertices.AddUnique(pVert);
                }
                // The set is cleared so that each vertex is counted on its own.
                aroundConnectedProxies.Clear();
            }
        }

        /// <summary>
        /// An edge is on the border when it is lamina or when the face across it is outside the
        /// given set. For two adjacent triangles in the set, their shared edge is inside and their
        /// other four edges are border. The faces go into a HashSet first so that each membership
        /// test is a hash lookup.
        /// </summary>
        internal static void FindBorderEdgesFromFaces(IwTArray<IwPolyFace> faces, IwTArray<IwPolyEdge> borderEs)
        {
            borderEs.ReSet();
            IwTArray<IwPolyEdge> polyEs = new();
            HashSet<IwPolyFace> faceDic = new HashSet<IwPolyFace>();
            foreach (IwPolyFace face in faces)
            {
                faceDic.Add(face);
            }
            foreach (IwPolyFace face in faces)
            {
                face.GetPolyEdges(polyEs);
                foreach (IwPolyEdge polyE in polyEs)
                {
                    // if lamina, polyE is a border Edge
                    if (polyE.IsLamina())
                    {
                        borderEs.Add(polyE);
                        _ = polyE.Radial;
                    }
                    else // if adjace face belongs to another proxy, polyE is border edge
                    {
                        IwPolyFace RFace = polyE.Radial.PolyFace;
                        if (!faceDic.Contains(RFace))
                        {
                            borderEs.Add(polyE);
                        }
                    }
                }
            }
        }

        internal void FindBorderEdges()
        {
            // A fresh list is made on every call, so repeated calls do not pile up edges.
            borderEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEs = new();
            IwTArray<IwPolyFace> faces = new();
            proxy.GetFacesInProxy(faces);

            IwTArray<IwPolyEdge> tmpBDEs = new();
            FindBorderEdgesFromFaces(faces, tmpBDEs);
            borderEdges.Append(tmpBDEs);
        }

        /// <summary>
        /// Picks an unvisited border edge to start a chain, preferring one whose start vertex is a
        /// corner. In that case isInnerLoop is false and the scan stops. Otherwise the last
        /// unvisited edge is returned with isInnerLoop true, which marks a loop without corners.
        /// The result is null when every edge is visited.
        /// </summary>
        internal IwPolyEdge FindStartEdge(out bool isInnerLoop)
        {
            IwPolyEdge startEdge = null;
            if (borderEdgeDic == null || borderEdges.Size == 0)
            {
                IwAssert.Fails();
            }

            isInnerLoop = true;
            foreach (IwPolyEdge edge in borderEdges)
            {
                if (borderEdgeDic.ContainsKey(edge))
                {
                    // if not visited, set this as start point
                    if (borderEdgeDic[edge] == false)
                    {
                        startEdge = edge;
                        if (cornerVertexDic.ContainsKey(edge.StartVertex))
                        {
                            isInnerLoop = false;
                            break;
                        }
                    }
                }
            }
            return startEdge;
        }

        /// <summary>
        /// Alternates between CCWPolyEdge and Radial until it lands on an edge in borderEdgeDic. If
        /// that edge is inputE itself, no other border edge was reached and null is returned.
        /// </summary>
        internal IwPolyEdge FindNextBorderEdge(IwPolyEdge inputE)
        {
            if (!borderEdgeDic.ContainsKey(inputE))
            {
                IwAssert.Fails();
            }

            IwPolyEdge nextBorderEdge = null;
            IwPolyEdge edge = inputE;
            bool findE = false;
            while (!findE)
            {
                edge = edge.CCWPolyEdge; // rotate 90 degree
                if (borderEdgeDic.ContainsKey(edge))
                {
                    break;
                }
                else
                {
                    edge = edge.Radial;
                }
            }

            if (edge != inputE)
            {
                nextBorderEdge = edge;
            }
            return nextBorderEdge;
        }

        /// <summary>
        /// Builds one chain from startEdge, marking each edge visited. It stops after an edge whose
        /// end vertex is a corner. For example, in a loop e1..e4 with a corner only at the end of
        /// e3, the chain is e1, e2, e3. comEdges is cleared first, so the caller's previous chain
        /// is lost.
        /// </summary>
        internal void TraverseEdges(IwPolyEdge startEdge, IwTArray<IwPolyEdge> comEdges)
        {
            comEdges.ReSet();

            IwPolyEdge currentEdge = startEdge;
            bool isTraversed = false;
            while (!isTraversed)
            {
                if (borderEdgeDic.ContainsKey(currentEdge))
                {
                    borderEdgeDic[currentEdge] = true;
                }
                comEdges.Add(currentEdge);
                IwPolyVertex pVert = currentEdge.EndVertex;
                if (cornerVertexDic.ContainsKey(pVert))
                {
                    break;
                }

                currentEdge = FindNextBorderEdge(currentEdge);
                // For a loop without corners, tracing stops on returning to the start edge. A null
                // next edge is also possible here and ends the chain.
                if (currentEdge == null || currentEdge == startEdge)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Finds corners, fails if the proxy has no border edges, and marks every border edge and
        /// corner as unvisited. It then builds chains until FindStartEdge returns null.
        /// TraverseEdges always marks the start edge visited, so each round uses up at least one
        /// edge and the loop ends.
        /// </summary>
        internal bool BuildCompositeEdgesWithFullMesh()
        {
            FindCornerVertices();

            if (borderEdges.Size == 0)
            {
                return false;
            }

            borderEdgeDic = new Dictionary<IwPolyEdge, bool>();
            cornerVertexDic = new Dictionary<IwPolyVertex, bool>();
            // One bool array is reused to supply the false values for both dictionaries. It is
            // resized in between.
            IwTArray<bool> visitedPolyVerts = new();
            visitedPolyVerts.SetSize(borderEdges.Size);
            for (int i = 0; i < borderEdges.Size; i++)
            {
                visitedPolyVerts[i] = false;
            }

            borderEdgeDic.AddPairs<IwPolyEdge, bool>(borderEdges, visitedPolyVerts);
            visitedPolyVerts.ReSet();
            visitedPolyVerts.SetSize(cornerVertices.Size);
            for (int i = 0; i < cornerVertices.Size; i++)
            {
                visitedPolyVerts[i] = false;
            }
            cornerVertexDic.AddPairs<IwPolyVertex, bool>(cornerVertices, visitedPolyVerts);

            IwTArray<IwProxyBoundaryEdge> bEdges = new();
            IwTArray<IwPolyEdge> comEdges = new();
            bool isTraversed = false;
            while (!isTraversed)
            {
                bool innerLoop;
                IwPolyEdge startEdge = FindStartEdge(out innerLoop);
                if (startEdge == null)
                {
                    break;
                }

                TraverseEdges(startEdge, comEdges);
                IwProxyBoundaryEdge bdEdge = new IwProxyBoundaryEdge(comEdges);
                bdEdge.IsInnerLoop = innerLoop;
                bEdges.Add(bdEdge);
            }
            // The proxy's previous chains are replaced, not extended.
            proxy.proxyBDEdges = bEdges;

            return true;
        }
    }


    /// <summary>
    /// One chain of border edges for a proxy, with a flag telling whether it is a loop without
    /// corners.
    /// </summary>
    class IwProxyBoundaryEdge
    {
        internal IwTArray<IwPolyEdge> edges { get; set; }

        internal bool IsInnerLoop { get; set; }
        internal IwProxyBoundaryEdge(IwTArray<IwPolyEdge> inputEdges)
        {
            // The edges are copied into a list owned by this object. TraverseEdges resets and
            // reuses the caller's array for every chain.
            edges = new IwTArray<IwPolyEdge>();
            edges.Append(inputEdges);
        }

        internal IwPolyEdge GetFirstBDEdge()
        {
            return edges[0];
        }

        internal IwPolyEdge GetLastBDEdge()
        {
            return edges.LastElement;
        }

        internal void GetBDEdges(IwTArray<IwPolyEdge> rBDEdges)
        {
            rBDEdges.ReSet();
            rBDEdges.Append(edges);
        }

        internal void SetEdges(IwTArray<IwPolyEdge> newEdges)
        {
            edges.ReSet();
            edges.Append(newEdges);
        }

        internal int GetEdgeSetNumber()
        {
            return edges.Size;
        }

        internal void Draw()
        {
            foreach (IwPolyEdge edge in edges)
            {
                edge.Draw();
            }
        }

        internal double GetAllEdgesLength()
        {
            double length = 0.0;
            foreach (IwPolyEdge edge in edges)
            {
                length += edge.Length();
            }
            return length;
        }

        internal double GetAverageEdgesLength()
        {
            // The total is divided by the count, so edges of lengths 2 and 4 give 3. An empty
            // chain gives 0.0/0, which is NaN.
            return GetAllEdgesLength() / edges.Size;
        }

        /// <summary>
        /// The composite edge receives the poly edges in chain order.
        /// </summary>
        internal IwMTNCompositeEdge CreateSingleMTNCompositeEdge(IwMeshToNurbs meshToNurbs)
        {
            IwMTNCompositeEdge compEdge = new IwMTNCompositeEdge(meshToNurbs);
            foreach (IwPolyEdge polyE in edges)
            {
                compEdge.AddPolyEdgeToEnd(polyE);
            }
            return compEdge;
        }

        internal bool HasLaminaEdge()
        {
            bool HasLamina = false;
            foreach (IwPolyEdge pe in edges)
            {
                if (pe.IsLamina())
                {
                    HasLamina = true;
                    break;
                }
            }
            return HasLamina;
        }

        /// <summary>
        /// Lists distinct proxies next to the chain, in order of first appearance. Without
        /// GetOnVertex, each edge adds the proxy of its own face. The face across a non-lamina edge
        /// is examined only when the edge's own face yields a proxy not yet seen. With GetOnVertex,
        /// the proxies of every face around each edge's start vertex are added instead.
        /// </summary>
        internal void GetAdjacentProxyOnBoundaryEdges(bool GetOnVertex, Dictionary<IwPolyFace, IwClusterProxy> facePxyDic, IwTArray<IwClusterProxy> adjPxys)
        {
            adjPxys.ReSet();
            HashSet<IwClusterProxy> pxySet = new HashSet<IwClusterProxy>();
            if (!GetOnVertex)
            {
                foreach (IwPolyEdge pe in edges)
                {
                    IwPolyFace face = pe.PolyFace;
                    if (facePxyDic.ContainsKey(face))
                    {
                        IwClusterProxy rPxy = facePxyDic[face];
                        if (!pxySet.Contains(rPxy))
                        {
                            pxySet.Add(rPxy);
                            adjPxys.Add(rPxy);

                            // if not lamina, then there is a face on the other side
                            if (!pe.IsLamina())
                            {
                                IwPolyFace radFace = pe.Radial.PolyFace;
                                if (radFace != null)
                                {
                                    if (facePxyDic.ContainsKey(radFace))
                                    {
                                        IwClusterProxy radPxy = facePxyDic[radFace];
                                        if (!pxySet.Contains(radPxy))
                                        {
                                            pxySet.Add(radPxy);
                                            adjPxys.Add(radPxy);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                IwTArray<IwPolyFace> faces = new();
                foreach (IwPolyEdge pe in edges)
                {
                    IwPolyVertex pVert = pe.StartVertex;
                    IwPolyVertex eVert = pe.EndVertex;
                    pVert.GetPolyFaces(faces);
                    foreach (IwPolyFace face in faces)
                    {
                        if (facePxyDic.ContainsKey(face))
                        {
                            IwClusterProxy rPxy = facePxyDic[face];
                            if (!pxySet.Contains(rPxy))
                            {
                                pxySet.Add(rPxy);
                                adjPxys.Add(rPxy);
                            }
                        }
                    }
                }
            }

        }
    }
}
