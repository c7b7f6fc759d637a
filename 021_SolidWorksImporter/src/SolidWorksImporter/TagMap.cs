/*
 * Keeps SolidWorks face and edge IDs stable across rebuilds of a body by matching positions in
 * space. Each face of the internal B-rep gets a center point paired with an integer ID in the tag
 * store. Each SolidWorks face then takes the ID of the stored center nearest its own center, and
 * edges are matched the same way by their midpoints. GenerateInitialMapping draws fresh IDs from
 * the store's counters, Remap carries old IDs over to a rebuilt body's tags, and RemapToSameBody
 * reapplies the stored face IDs. Faces with BackFaceTags, and Edges with BackEdgeTags, are
 * parallel arrays that must stay index-aligned.
 */
namespace SolidWorksImporter
{
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Scene.Utilities.XYZ;
    using Teltazo.SolidsSharp.Surface;
    using SolidWorks.Interop.sldworks;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading.Tasks;

    public class TagMap
    {
        /// <summary>
        /// Working record used in Remap to pair a leftover old edge tag with its closest new tag.
        /// The three distances belong to the current best candidate, Tag is that candidate, and the
        /// two counts drive the replacement rule.
        /// </summary>
        private class EdgeMatching
        {
            public int NumberMatches;
            public int LastNumberMatches;
            /// <summary>
            /// Starting values near the largest double mean any finite distance counts as closer on
            /// the first comparison.
            /// </summary>
            public double CenterDist = 1.7976931348623158e+307;
            public double StartDist = 1.7976931348623158e+307;
            public double EndDist = 1.7976931348623158e+307;
            public BackwardsEdgeTagging Tag;

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Center: ");
                sb.Append(this.CenterDist);
                sb.Append(" Start: ");
                sb.Append(this.StartDist);
                sb.Append(" End: ");
                sb.Append(this.EndDist);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Numbers every tagged, live face from NextAvailableFaceID, records its center, and
        /// creates edge tags with fresh edge IDs through FillEdgeInfo. Disposed faces are dropped
        /// from the store before the SolidWorks body's faces and edges are labeled.
        /// </summary>
        public static void GenerateInitialMapping(IwBrepTags brepTags, IwBrep brep, Body2 body)
        {
            Teltazo.SolidsSharp.Core.IwAssert.NotNull(body);

            Dictionary<IwVector3d, int> faceCenters = new Dictionary<IwVector3d, int>();
            IwTArray<IwFace> blankFaces = new IwTArray<IwFace>();

            int numBrepFaces = brepTags.Faces.Size;
            IwFace[] brepFaces = brepTags.Faces.DataArray;
            BackwardsFaceTagging[] tags = brepTags.BackFaceTags.DataArray;
            for (int i = 0; i < (int)numBrepFaces; i++)
            {
                if (tags[i] != null)
                {
                    if (!brepFaces[i].IsDisposed)
                    {
                        IwVector3d center = TagMap.FindCenterOfIWFace(brepFaces[i]);
                        tags[i].FaceCenter = center;

                        // The counter advances once per face: with the counter at 5 and three live
                        // faces, they get 5, 6 and 7, and the counter ends at 8.
                        int swNewID = brepTags.NextAvailableFaceID++;
                        tags[i].swID = swNewID;
                        // When two faces share a center, only the first face's ID can be matched
                        // at that point.
                        if (!faceCenters.ContainsKey(center))
                        {
                            faceCenters.Add(center, swNewID);
                        }

                        // With setSWID true, each edge seen for the first time gets a fresh ID,
                        // and an edge shared by two faces is tagged only once.
                        TagMap.FillEdgeInfo(brepTags, brepFaces[i], tags[i], true);
                    }
                    else
                    {
                        blankFaces.Add(brepFaces[i]);
                    }
                }
            }

            //remove faces that aren't there
            int index = 0;
            // Removes each disposed face and its tag at the same index so the two arrays stay
            // aligned. This runs after the main loop so the removals do not shift the indices that
            // loop reads.
            for (int i = 0; i < blankFaces.Size; i++)
            {
                brepTags.Faces.FindElement(blankFaces[i], ref index);
                brepTags.Faces.RemoveAt(index);
                brepTags.BackFaceTags.RemoveAt(index);
            }

            MapSWFaces(body, faceCenters);

            Dictionary<IwVector3d, int> edgeCenters = new Dictionary<IwVector3d, int>();
            // When several edges share a midpoint, the first tag's ID is kept.
            foreach (BackwardsEdgeTagging bet in brepTags.BackEdgeTags)
            {
                if (!edgeCenters.ContainsKey(bet.Center))
                {
                    edgeCenters.Add(bet.Center, bet.swID);
                }
            }

            MapSWEdges(body, edgeCenters);
        }

        // remap this other body to match our unchanging set of indices
        public static void Remap(Body2 otherBody, IwBrepTags initialTags, IwBrepTags newTags, IwBrep brep)
        {
            IwTArray<BackwardsFaceTagging> oldBackTags = initialTags.BackFaceTags;

            //For each surface that has the same center point and type, update the swID to keep it the same.
            foreach (BackwardsFaceTagging bft in newTags.BackFaceTags)
            {
                // Each matched old tag is removed from oldBackTags, so an old tag can give its ID
                // to at most one new tag.
                if (bft != null)
                {
                    int oldIndex = 0;
                    if (oldBackTags.FindElement(bft, ref oldIndex))
                    {
                        // An old ID of zero or below counts as unassigned, so a fresh ID is drawn
                        // instead of copying it.
                        if (oldBackTags[oldIndex].swID > 0)
                        {
                            bft.swID = oldBackTags[oldIndex].swID;
                        }
                        else
                        {
                            bft.swID = initialTags.NextAvailableFaceID++;
                        }

                        oldBackTags.RemoveAt(oldIndex);
                    }
                    else
                    {
                        bft.swID = initialTags.NextAvailableFaceID++;
                    }
                }
            }
            // Copies the advanced counter so newTags continues from the same next ID.
            newTags.NextAvailableFaceID = initialTags.NextAvailableFaceID;

            Dictionary<IwVector3d, int> faceCenters = new Dictionary<IwVector3d, int>();

            int numBrepFaces = newTags.Faces.Size;
            IwFace[] brepFaces = newTags.Faces.DataArray;
            BackwardsFaceTagging[] tags = newTags.BackFaceTags.DataArray;
            // Recomputes centers from the new faces using the swIDs carried over above.
            // FillEdgeInfo gets setSWID false because edge IDs are decided by the matching that
            // follows.
            for (int i = 0; i < (int)numBrepFaces; i++)
            {
                if (tags[i] != null && !brepFaces[i].IsDisposed)
                {
                    IwVector3d center = TagMap.FindCenterOfIWFace(brepFaces[i]);
                    tags[i].FaceCenter = center;

                    if (!faceCenters.ContainsKey(center))
                    {
                        faceCenters.Add(center, tags[i].swID);
                    }

                    TagMap.FillEdgeInfo(newTags, brepFaces[i], tags[i], false);
                }
            }

            TagMap.MapSWFaces(otherBody, faceCenters);

            //Handle duplicates for curvature edges
            IwTArray<BackwardsEdgeTagging> oldBackEdgeTags = initialTags.BackEdgeTags;
            IwTArray<BackwardsEdgeTagging> newBackEdgeTags = new IwTArray<BackwardsEdgeTagging>();
            Dictionary<IwVector3d, int> matchingCenters = new Dictionary<IwVector3d, int>();

            // First edge pass: a new tag equal to an unclaimed old tag takes that tag's ID, or a
            // fresh ID if the old one is unset, and the old tag is removed. New tags with no equal
            // old tag wait in newBackEdgeTags.
            foreach (BackwardsEdgeTagging bet in newTags.BackEdgeTags)
            {
                int oldIndex = 0;
                if (oldBackEdgeTags.FindElement(bet, ref oldIndex))
                {
                    if (oldBackEdgeTags[oldIndex].swID > 0)
                    {
                        bet.swID = oldBackEdgeTags[oldIndex].swID;
                    }
                    else
                    {
                        bet.swID = initialTags.NextAvailableEdgeID++;
                    }

                    oldBackEdgeTags.RemoveAt(oldIndex);

                    if (!matchingCenters.ContainsKey(bet.Center))
                    {
                        matchingCenters.Add(bet.Center, bet.swID);
                    }
                }
                else
                {
                    newBackEdgeTags.Add(bet);
                }
            }

            //check for closest start/end/center dist if does not exist
            Dictionary<BackwardsEdgeTagging, EdgeMatching> resolveDuplicates = new Dictionary<BackwardsEdgeTagging, EdgeMatching>();
            // Second pass: every old tag still unclaimed picks one new candidate by distance. The
            // first candidate is always taken, and with finite distances it scores three, so a
            // later candidate replaces it only when all three distances are strictly smaller. For
            // example, candidates at (2,5,5), (1,6,4) and (1,4,4) give: take the first, keep it,
            // then take the third. If there are no candidates, Tag stays null.
            for (int i = 0; i < oldBackEdgeTags.Size; i++)
            {
                BackwardsEdgeTagging oldBet = oldBackEdgeTags[i];
                resolveDuplicates.Add(oldBet, new EdgeMatching());
                for (int j = 0; j < newBackEdgeTags.Size; j++)
                {
                    BackwardsEdgeTagging newBet = newBackEdgeTags[j];
                    // The count restarts for each candidate, so it scores only that candidate
                    // against the current best.
                    resolveDuplicates[oldBet].NumberMatches = 0;

                    double[] dist = new double[3];

                    dist[0] = oldBet.Center.DistanceBetween(newBet.Center);
                    dist[1] = oldBet.StartPoint.DistanceBetween(newBet.StartPoint);
                    dist[2] = oldBet.EndPoint.DistanceBetween(newBet.EndPoint);

                    if (dist[0] < resolveDuplicates[oldBet].CenterDist)
                    {
                        resolveDuplicates[oldBet].NumberMatches++;
                    }
                    if (dist[1] < resolveDuplicates[oldBet].StartDist)
                    {
                        resolveDuplicates[oldBet].NumberMatches++;
                    }
                    if (dist[2] < resolveDuplicates[oldBet].EndDist)
                    {
                        resolveDuplicates[oldBet].NumberMatches++;
                    }

                    if (resolveDuplicates[oldBet].NumberMatches >= resolveDuplicates[oldBet].LastNumberMatches)
                    {
                        resolveDuplicates[oldBet].CenterDist = dist[0];
                        resolveDuplicates[oldBet].StartDist = dist[1];
                        resolveDuplicates[oldBet].EndDist = dist[2];
                        resolveDuplicates[oldBet].LastNumberMatches = resolveDuplicates[oldBet].NumberMatches;

                        resolveDuplicates[oldBet].Tag = newBet;
                    }
                }
            }

            // Copies each old tag's ID to its chosen new tag; if several old tags chose the same
            // new tag, the last one applied here decides that tag's ID. Old centers are recorded
            // as well, so SolidWorks edges near those points keep the old IDs.
            foreach (KeyValuePair<BackwardsEdgeTagging, EdgeMatching> kvp in resolveDuplicates)
            {
                if (kvp.Value.Tag != null)
                {
                    kvp.Value.Tag.swID = kvp.Key.swID;
                    if (!matchingCenters.ContainsKey(kvp.Value.Tag.Center))
                    {
                        matchingCenters.Add(kvp.Value.Tag.Center, kvp.Key.swID);
                    }
                }
                if (!matchingCenters.ContainsKey(kvp.Key.Center))
                {
                    matchingCenters.Add(kvp.Key.Center, kvp.Key.swID);
                }
            }

            //newMatchingBETs should be all that's left
            for (int i = 0; i < newBackEdgeTags.Size; i++)
            {
                // Only new edges whose midpoint is not yet mapped get fresh IDs. A new tag at a
                // center that is already mapped keeps its current swID, and the SolidWorks edge
                // there takes the mapped ID.
                if (!matchingCenters.ContainsKey(newBackEdgeTags[i].Center))
                {
                    newBackEdgeTags[i].swID = initialTags.NextAvailableEdgeID++;
                    matchingCenters.Add(newBackEdgeTags[i].Center, newBackEdgeTags[i].swID);
                }
            }
            // As with faces, the advanced edge counter is copied to newTags.
            newTags.NextAvailableEdgeID = initialTags.NextAvailableEdgeID;

            TagMap.MapSWEdges(otherBody, matchingCenters);
        }

        /// <summary>
        /// Reapplies the stored face IDs to body using the FaceCenter values saved by earlier
        /// mapping, without recomputing centers. Edge IDs are not changed.
        /// </summary>
        public static void RemapToSameBody(Body2 body, IwBrepTags currentTags)
        {
            Dictionary<IwVector3d, int> faceCenters = new Dictionary<IwVector3d, int>();
            foreach (BackwardsFaceTagging bft in currentTags.BackFaceTags)
            {
                if (bft != null && !faceCenters.ContainsKey(bft.FaceCenter))
                {
                    faceCenters.Add(bft.FaceCenter, bft.swID);
                }
            }

            TagMap.MapSWFaces(body, faceCenters);
        }

        /// <summary>
        /// Linear nearest-neighbour search by squared distance. Returns the index of the closest
        /// key, or -1 when centerKeys is empty or no key beats the starting bound. On a tie the
        /// earlier key is kept, since only a strictly smaller distance replaces it.
        /// </summary>
        private static int FindClosestMatchingKey(IwVector3d center, IwTArray<IwVector3d> centerKeys)
        {
            double dist = 1.7976931348623158e+307;
            if (centerKeys.Size > 0)
            {
                int index = -1;
                for (int i = 0; i < centerKeys.Size; i++)
                {
                    double diff = centerKeys[i].DistanceBetweenSquared(center);
                    if (diff < dist)
                    {
                        dist = diff;
                        index = i;

                        // A squared distance of 1e-24 means the two points are within 1e-12 of
                        // each other.
                        if (dist <= 1e-24)
                        {
                            break; //allow early exit for complicated models because we're good
                        }
                    }
                }
                return index;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Creates one BackwardsEdgeTagging for each edge not yet in brepTags.Edges, appending the
        /// edge and its tag together so their indices stay aligned. It then merges the face's
        /// ControlIDs into that edge's tag, so an edge shared by two faces ends with the union of
        /// both faces' IDs. With setSWID false, new tags keep their default swID.
        /// </summary>
        private static void FillEdgeInfo(IwBrepTags brepTags, IwFace face, BackwardsFaceTagging tag, bool setSWID)
        {
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            face.GetEdges(edges);

            int edgeIndex = 0;
            BackwardsEdgeTagging bet;
            IwVector3d center = new IwVector3d();

            foreach (IwEdge ie in edges)
            {
                if (!brepTags.Edges.FindElement(ie, ref edgeIndex))
                {
                    bet = new BackwardsEdgeTagging();
                    ie.EvaluatePoint(.5, ref center);
                    bet.Center = center;
                    bet.StartPoint = ie.StartVertex.Point;
                    bet.EndPoint = ie.EndVertex.Point;

                    if (setSWID)
                    {
                        bet.swID = brepTags.NextAvailableEdgeID++;
                    }

                    brepTags.Edges.Add(ie);
                    brepTags.BackEdgeTags.Add(bet);
                    // FindElement found nothing, so edgeIndex must point at the tag just appended
                    // for the union below.
                    edgeIndex = brepTags.BackEdgeTags.Size - 1;
                }
                brepTags.BackEdgeTags[edgeIndex].ControlIDs.UnionWith(tag.ControlIDs);
            }
        }

        #region Solidworks Matching Functions

        /// <summary>
        /// Gives each SolidWorks face the ID of the stored center nearest to its UV midpoint. The
        /// dictionary and key array are only read inside the parallel loop. If the body yields no
        /// face list, IwAssert.Fails is called.
        /// </summary>
        private static void MapSWFaces(Body2 body, Dictionary<IwVector3d, int> faceCenters)
        {
            if (body == null)
                return;
            object[] bodyFaces = (object[])body.GetFaces();
            if (bodyFaces != null)
            {
                IwTArray<IwVector3d> centerKeys = new IwTArray<IwVector3d>(faceCenters.Keys);

                int numFaces = bodyFaces.Length;
                int numProcs = System.Environment.ProcessorCount;

                // Splits faces into ranges of about numFaces / ProcessorCount: 10 faces on 4
                // processors give chunks of 2, so 5 ranges. Math.Max keeps the chunk size at 1 or
                // more when there are fewer faces than processors, because Partitioner.Create
                // rejects a range size of 0.
                Parallel.ForEach(Partitioner.Create(0, numFaces, Math.Max(1, numFaces / numProcs)), range =>
                {
                    for (int i = range.Item1, end = range.Item2; i < end; i++)
                    {
                        Face2 swFace = bodyFaces[i] as Face2;
                        if (swFace != null)
                        {
                            swFace.GetSurface();
                            int index = FindClosestMatchingKey(FindCenterOfSWFace(swFace), centerKeys);
                            if (index >= 0)
                            {
                                int key = faceCenters[centerKeys[index]];
                                swFace.SetFaceId(key);
                                int check = swFace.GetFaceId();
                            }
                        }
                    }
                });
            }
            else
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Uses the same nearest-center matching for edges, run one after another, with the point
        /// halfway along each edge's parameter range. IwAssert.Fails is called when no key is
        /// found. A null body or a null edge list is skipped.
        /// </summary>
        private static void MapSWEdges(Body2 body, Dictionary<IwVector3d, int> edgeCenters)
        {
            if (body != null)
            {
                object[] bodyEdges = (object[])body.GetEdges();
                if (bodyEdges != null)
                {
                    IwTArray<IwVector3d> centerKeys = new IwTArray<IwVector3d>(edgeCenters.Keys);
                    for (int i = 0; i < bodyEdges.Length; i++)
                    {
                        Edge swEdge = bodyEdges[i] as Edge;
                        CurveParamData edgeData = swEdge.GetCurveParams3(); //Necessary for plugin for SW2014, since a Trimmed Curve without the parameters on it will crash
                        BackwardsEdgeTagging bet = new BackwardsEdgeTagging();
                        // Halfway parameter: with UMin 2 and UMax 6, the edge is evaluated at
                        // (6-2)/2+2 = 4.
                        double[] mid = swEdge.Evaluate2(((edgeData.UMaxValue - edgeData.UMinValue) / 2) + edgeData.UMinValue, 0);
                        IwVector3d center = new IwVector3d(mid[0], mid[1], mid[2]);

                        int index = FindClosestMatchingKey(center, centerKeys);
                        if (index >= 0)
                        {
                            int key = edgeCenters[centerKeys[index]];

                            swEdge.SetId(key);
                        }
                        else
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }
        }

        private static IwVector3d FindCenterOfSWFace(Face2 face)
        {
            Surface surface = face.GetSurface() as Surface;

            // GetUVBounds is read as [uMin, uMax, vMin, vMax], and the surface is evaluated at the
            // midpoint of both ranges: u 0..2 and v 1..3 give (1, 2).
            double[] uvRange = face.GetUVBounds();
            double[] u = { uvRange[0], uvRange[1] };
            double[] v = { uvRange[2], uvRange[3] };
            double ave_u = ((u[1] - u[0]) / 2) + u[0];
            double ave_v = ((v[1] - v[0]) / 2) + v[0];

            double[] vResult = surface.Evaluate(ave_u, ave_v, 0, 0);
            IwVector3d vLocation = new IwVector3d(vResult[0], vResult[1], vResult[2]);
            return vLocation;
        }

        #endregion

        #region IW Matching Functions

        /// <summary>
        /// Matching key for an internal face: the surface point at (.5, .5) of its periodic UV
        /// domain. The SolidWorks side works from the face's UV bounds instead, so the two are
        /// paired by nearest match, not by exact equality.
        /// </summary>
        private static IwVector3d FindCenterOfIWFace(IwFace face)
        {
            IwSurface surface = face.Surface;

            IwUVPoint center = surface.PeriodicUVDomain.Evaluate(.5, .5);

            IwVector3d vCenter = new IwVector3d();
            surface.EvaluatePoint(center, ref vCenter);
            return vCenter;
        }
        #endregion

    }
}
