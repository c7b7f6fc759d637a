/*
 * Marks feature lines on a quad-dominant polygon mesh by tracing strings of edges from irregular
 * vertices and freezing every traced edge and its radial partner.
 * EdgeDetectionByValenceTracePrecise first freezes material and visibility borders, then seeds
 * one-edge traces at vertices of valence above 4, at vertices of valence 2 or 3, and around
 * subdivision creases. TraceOneLevel grows all live traces one edge per round until none grows,
 * using CanGetCCWTrace and GetCCWConnector to pick each next edge. The shared usedEdges and
 * usedVertexes sets make traces stop rather than cross or overlap, so earlier traces claim edges
 * first. Faces with more than four sides met on the way are split through Extend5SidedFace before
 * each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Applications;


namespace Teltazo.SolidsSharp.ApplicationsNew
{
    internal partial class IwQuadWrapOptimizer : IwAObject
    {

        /// <summary>
        /// Runs in fixed phases: border freezing, lamina classification, seeding, growth of the
        /// high-valence group, growth of the low-valence group, freezing, then a second seeding and
        /// growth pass that starts from the frozen edges. Each phase reads state left by the
        /// previous one through the IsFrozen flags and the used sets, so reordering the phases
        /// changes which edges end up frozen.
        /// </summary>
        internal void EdgeDetectionByValenceTracePrecise()
        {

            // Store the crease edges.
            IwTArray<IwPolyEdge> pCreaseEdgeArray = new IwTArray<IwPolyEdge>();

            // Reused as the freshly allocated one-edge list for each new seed; its first element
            // is the trace's starting edge and every later element is appended by TraceOneLevel.
            IwTArray<IwPolyEdge> traceEdgeGroup;

            // Seeds from high-valence vertices and subdivision-crease vertices; this group is
            // grown before TracesStartingWithValence3, so its traces claim shared edges first.
            IwTArray<IwTArray<IwPolyEdge>> TracesStartingWithValence4 = new IwTArray<IwTArray<IwPolyEdge>>();
            IwTArray<IwTArray<IwPolyEdge>> TracesStartingWithValence3 = new IwTArray<IwTArray<IwPolyEdge>>();

            // List of all used edges. 
            HashSet<IwPolyEdge> usedEdges = new HashSet<IwPolyEdge>();
            // Holds vertices a trace has started at, passed through or ended at; CanGetCCWTrace
            // refuses any connector starting at one of them, which keeps two traces from meeting
            // at a vertex.
            HashSet<IwPolyVertex> usedVertexes = new HashSet<IwPolyVertex>();
            HashSet<IwPolyVertex> tempUsedVertexes = new HashSet<IwPolyVertex>();
            HashSet<IwPolyEdge> rotatedEdges = new HashSet<IwPolyEdge>();


            // Despite its name the array receives the polygon's edges here, and the loop below
            // uses it to visit all of them.
            OrigPoly.GetPolyEdges(pCreaseEdgeArray);

            HashSet<IwPolyEdge> tVertexEdges = new HashSet<IwPolyEdge>();
            // A T-vertex is recorded here as the start vertex of each edge FindTVertices returns;
            // seeds are not started at these vertices.
            OrigPoly.FindTVertices(tVertexEdges);

            // Don't do edges connected to tVertices.
            HashSet<IwPolyVertex> tVertexes = new HashSet<IwPolyVertex>();
            foreach (IwPolyEdge tEdge in tVertexEdges)
            {
                tVertexes.Add(tEdge.StartVertex);
            }

            // Freeze edges between faces of different material or visibility.
            int edgeCount = pCreaseEdgeArray.Size;
            for (int i = 0; i < edgeCount; ++i)
            {
                IwPolyEdge pEdge = pCreaseEdgeArray[i];
                // Every edge is unfrozen first, so freezing done by an earlier run does not carry
                // over; only the tests below and the tracing re-freeze edges.
                pEdge.IsFrozen = false;

                IwPolyEdge Radial = pEdge.Radial;

                if ((Radial != null) && (Radial.PolyFace != null))
                {
                    bool FreezeEdge = false;

                    IwPolyEdge pEdge2 = pEdge;

                    // A UserIndex1 of -1 on either side marks the edge for freezing, but the
                    // freeze is applied only when both sides also have faces, because it is set
                    // inside the face check below.
                    if ((pEdge2.UserIndex1 == -1) || (Radial.UserIndex1 == -1))
                        FreezeEdge = true;

                    if ((pEdge2.PolyFace != null) && (Radial.PolyFace != null))
                    {

                        if (pEdge2.PolyFace.MaterialID != Radial.PolyFace.MaterialID)
                            FreezeEdge = true;

                        if (pEdge2.PolyFace.IsVisible != Radial.PolyFace.IsVisible)
                            FreezeEdge = true;

                        if (FreezeEdge)
                        {
                            // Both half-edges go into usedEdges, so the seeding loop skips this
                            // border and no trace can step onto it.
                            lock (this)
                            {
                                if (!usedEdges.Contains(pEdge))
                                    usedEdges.Add(pEdge);
                                if (!usedEdges.Contains(Radial))
                                    usedEdges.Add(Radial);
                            }

                            pEdge2.IsFrozen = true;

                            if (pEdge2.Radial != null)
                            {
                                pEdge2.Radial.IsFrozen = true;
                            }
                        }
                    }
                }
            }

            // The edge array is fetched again so the seeding loop sees the mesh as it stands after
            // the freeze pass.
            OrigPoly.GetPolyEdges(pCreaseEdgeArray);

            IwTArray<IwPolyVertex> polyVertCol = OrigPoly.GetPolyVertices();

            // Collects lamina vertices that should seed traces as if they had high valence; the
            // other lamina vertices are kept in laminaVertexes so seeding can skip them.
            HashSet<IwPolyVertex> laminaVertValence5 = new HashSet<IwPolyVertex>();
            HashSet<IwPolyVertex> laminaVertexes = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyEdge> StartingPolyEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyVertex pVertex in polyVertCol)
            {
                if (pVertex.IsLaminaVertex())
                {
                    laminaVertexes.Add(pVertex);

                    pVertex.GetStartingPolyEdges(StartingPolyEdges);

                    double Angle = 0.0;

                    // A lamina vertex with other than two starting edges is irregular on its
                    // boundary and always qualifies; one with exactly two qualifies only when it
                    // is a subdivision crease whose angle exceeds CreaseSubdivisionInterval.
                    if (StartingPolyEdges.Size != 2)
                        laminaVertValence5.Add(pVertex);

                    else
                    {
                        if (pVertex.IsSubDCrease(out Angle))
                        {
                            if (Angle > IwSSExec.CreaseSubdivisionInterval)
                                laminaVertValence5.Add(pVertex);
                        }
                    }
                }
            }

            // Start at the edges.
            foreach (IwPolyEdge pEdge in pCreaseEdgeArray)
            {
                // An edge is seeded only when neither it nor its radial partner has been claimed,
                // so each edge pair starts at most one trace in this loop.
                if (!usedEdges.Contains(pEdge))
                {
                    if ((pEdge.Radial == null) || (!usedEdges.Contains(pEdge.Radial)))
                    {
                        int pVertexValence = pEdge.StartVertex.ComputeValence();
                        // Forcing the valence to 6 routes qualifying lamina vertices into the
                        // high-valence branch regardless of their real edge count; other lamina
                        // edges and vertices are skipped entirely.
                        if (laminaVertValence5.Contains(pEdge.StartVertex))
                        {
                            pVertexValence = 6;
                        }

                        else if ((pEdge.IsLamina()) || (laminaVertexes.Contains(pEdge.StartVertex)))
                        { continue; }


                        // Create a new edge tracing.
                        if (pVertexValence > 4)
                        {

                            // Set when some edge leaving the start vertex ends at a valence-3
                            // vertex that is not in the T-vertex set; any such neighbour
                            // suppresses every seed from this vertex.
                            bool HasTVertices = false;

                            // Do the start vertices have tVertices on the opposite sides?
                            pEdge.StartVertex.GetStartingPolyEdges(StartingPolyEdges);

                            foreach (IwPolyEdge startPolyEdge in StartingPolyEdges)
                            {
                                if (startPolyEdge.EndVertex.ComputeValence() == 3)
                                {
                                    if (!(tVertexes.Contains(startPolyEdge.EndVertex)))
                                    {
                                        HasTVertices = true;

                                    }
                                }
                            }

                            // With a valence-5 start vertex and no such neighbour, each of its
                            // unclaimed starting edges becomes its own trace, so one vertex can
                            // seed up to five traces.
                            if (!HasTVertices)
                            {

                                traceEdgeGroup = new IwTArray<IwPolyEdge>();
                                traceEdgeGroup.Add(pEdge);
                                TracesStartingWithValence4.Add(traceEdgeGroup);

                                // Used for Collision checking
                                if (!usedEdges.Contains(pEdge)) usedEdges.Add(pEdge);
                                if (!usedVertexes.Contains(pEdge.StartVertex))
                                    usedVertexes.Add(pEdge.StartVertex);

                            }




                        }

                        else if ((pVertexValence == 3) || (pVertexValence == 2))
                        {

                            // Looking for vertices that have a valence of 3 that are not tVertices to start a loop on a valence 3 
                            if (!(tVertexes.Contains(pEdge.StartVertex)))
                            {

                                // Valence-2 and valence-3 vertices outside the T-vertex set seed
                                // the second group, which grows only after the high-valence group
                                // has finished.
                                traceEdgeGroup = new IwTArray<IwPolyEdge>();
                                traceEdgeGroup.Add(pEdge);
                                TracesStartingWithValence3.Add(traceEdgeGroup);

                                // Used for Collision checking
                                if (!usedEdges.Contains(pEdge))
                                    usedEdges.Add(pEdge);
                                if (!usedVertexes.Contains(pEdge.StartVertex))
                                    usedVertexes.Add(pEdge.StartVertex);

                            }
                        }
                    }
                }
            }


            // Find Valence 5 for subd creases.


            IwTArray<IwPolyVertex> pPolyVertexArray = OrigPoly.GetPolyVertices();

            // These seeds claim only the edge itself, not its radial or start vertex, unlike the
            // seeds above.
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex pPolyVertex in pPolyVertexArray)
            {
                // At a subdivision corner, every non-lamina edge that starts there and is still
                // unclaimed begins a trace.
                if (pPolyVertex.IsSubDCorner)
                {
                    pPolyVertex.GetPolyEdges(laminaEdges);
                    foreach (IwPolyEdge pPolyEdge in laminaEdges)
                    {
                        if ((!pPolyEdge.IsLamina()) && (pPolyEdge.StartVertex == pPolyVertex) && (!usedEdges.Contains(pPolyEdge)))
                        {

                            traceEdgeGroup = new IwTArray<IwPolyEdge>();
                            traceEdgeGroup.Add(pPolyEdge);
                            usedEdges.Add(pPolyEdge);
                            TracesStartingWithValence4.Add(traceEdgeGroup);
                        }
                    }
                }

                else if (pPolyVertex.IsLaminaVertex())
                {
                    pPolyVertex.GetPolyEdges(laminaEdges);
                    // A lamina vertex seeds traces only when its lamina edges mix crease and
                    // non-crease edges, which is where a crease runs out along the boundary.
                    bool FoundCrease = false;
                    bool FoundNormal = false;
                    foreach (IwPolyEdge pPolyEdge in laminaEdges)
                    {
                        if (pPolyEdge.IsLamina())
                        {
                            double angle;

                            if (pPolyEdge.IsSubDCrease(out angle))
                            {
                                FoundCrease = true;
                            }

                            else
                            {
                                FoundNormal = true;
                            }
                        }
                    }
                    // With, for example, one crease lamina edge and one plain lamina edge at the
                    // vertex, each unclaimed interior edge starting there begins a trace.
                    if ((FoundCrease) && (FoundNormal))
                    {
                        foreach (IwPolyEdge pPolyEdge in laminaEdges)
                        {
                            if ((!pPolyEdge.IsLamina()) && (pPolyEdge.StartVertex == pPolyVertex) && (!usedEdges.Contains(pPolyEdge)))
                            {

                                traceEdgeGroup = new IwTArray<IwPolyEdge>();
                                traceEdgeGroup.Add(pPolyEdge);
                                usedEdges.Add(pPolyEdge);
                                TracesStartingWithValence4.Add(traceEdgeGroup);
                            }
                        }
                    }
                }
                else
                {

                    // Interior vertices are counted by how many starting edges are subdivision
                    // creases; exactly one means a crease ends at this vertex.
                    pPolyVertex.GetStartingPolyEdges(laminaEdges);
                    int laminaEdgesWithSubd1 = 0;

                    foreach (IwPolyEdge pPolyEdge in laminaEdges)
                    {
                        double angle;

                        if (pPolyEdge.IsSubDCrease(out angle))
                        {
                            ++laminaEdgesWithSubd1;
                        }
                    }
                    // If there is one subd crease edge on the vertex then it's a valence five somewhere. Add it to the list 
                    if (laminaEdgesWithSubd1 == 1)
                    {
                        // Every unclaimed starting edge of that vertex begins a trace, including
                        // the crease edge itself.
                        foreach (IwPolyEdge pPolyEdge in laminaEdges)
                        {
                            if (!usedEdges.Contains(pPolyEdge))
                            {
                                traceEdgeGroup = new IwTArray<IwPolyEdge>();
                                traceEdgeGroup.Add(pPolyEdge);
                                usedEdges.Add(pPolyEdge);
                                TracesStartingWithValence4.Add(traceEdgeGroup);

                            }
                        }
                    }
                }
            }

            // The loop runs while this flag is false; each round sets it true and clears it again
            // only if TraceOneLevel extended some trace, so it exits after the first round with no
            // growth.
            bool traceIsStillLive = false;

            IwTArray<bool> traceArrayLiveState = new IwTArray<bool>();
            // One live flag per trace, aligned by index; this must match the group's size when
            // TraceOneLevel is called, since it indexes both arrays together.
            for (int i = 0; i < TracesStartingWithValence4.Size; ++i) traceArrayLiveState.Add(true);

            while (!traceIsStillLive)
            {
                traceIsStillLive = true;

                bool addedSomething = false;
                // Each call advances every live trace by at most one edge, so traces grow in
                // lockstep and collisions are resolved in trace index order.
                TraceOneLevel(TracesStartingWithValence4, traceArrayLiveState, usedEdges, usedVertexes, out addedSomething);

                // The mesh and all current traces are redrawn after every round, which shows the
                // traces growing step by step.
                Gfx.Erase();

                OrigPoly.DrawAndShow();
                Gfx.Cyan();
                foreach (IwTArray<IwPolyEdge> edgeEach in TracesStartingWithValence4)
                {
                    foreach (IwPolyEdge pEdge in edgeEach)
                    {
                        pEdge.Draw();


                    }
                }
                Gfx.Show(false);


                // For example, if three traces are live and only one can extend, addedSomething is
                // true and another round runs; a round in which all three close ends the loop.
                if (addedSomething) traceIsStillLive = false;
            }




            // The low-valence group starts after the high-valence group has stopped, so its
            // collision checks see every edge and vertex the first group claimed.
            traceIsStillLive = false;

            traceArrayLiveState = new IwTArray<bool>();
            // A new flag array is built because the low-valence group can hold a different number
            // of traces.
            for (int i = 0; i < TracesStartingWithValence3.Size; ++i) traceArrayLiveState.Add(true);

            while (!traceIsStillLive)
            {
                traceIsStillLive = true;

                bool addedSomething = false;
                TraceOneLevel(TracesStartingWithValence3, traceArrayLiveState, usedEdges, usedVertexes, out addedSomething);

                Gfx.Erase();

                OrigPoly.DrawAndShow();
                Gfx.LightGray();
                // High-valence traces are drawn light gray and low-valence ones black,
                // distinguishing the two groups on screen.
                foreach (IwTArray<IwPolyEdge> edgeEach in TracesStartingWithValence4)
                {
                    foreach (IwPolyEdge pEdge in edgeEach)
                    {
                        pEdge.Draw();


                    }
                }

                Gfx.Black();
                foreach (IwTArray<IwPolyEdge> edgeEach in TracesStartingWithValence3)
                {
                    foreach (IwPolyEdge pEdge in edgeEach)
                    {
                        pEdge.Draw();


                    }
                }
                Gfx.Show(false);


                if (addedSomething) traceIsStillLive = false;
            }



            // Freezing the traced edges and their radials is what the second pass below and
            // CanGetCCWTrace read, through IsFrozen, to treat these lines as barriers.
            foreach (IwTArray<IwPolyEdge> edgeList in TracesStartingWithValence4)
            {
                foreach (IwPolyEdge pEdge in edgeList)
                {
                    pEdge.IsFrozen = true;
                    if (pEdge.Radial != null)
                        pEdge.Radial.IsFrozen = true;
                }
                // The trace lists are released and the groups emptied so the second pass can reuse
                // the same containers for new seeds.
                edgeList.Dispose();

            }
            TracesStartingWithValence4.ReSet();

            foreach (IwTArray<IwPolyEdge> edgeList in TracesStartingWithValence3)
            {
                foreach (IwPolyEdge pEdge in edgeList)
                {
                    pEdge.IsFrozen = true;
                    if (pEdge.Radial != null)
                        pEdge.Radial.IsFrozen = true;
                }
                edgeList.Dispose();

            }
            TracesStartingWithValence3.ReSet();



            // Find any edges not traced yet

            OrigPoly.GetPolyEdges(pCreaseEdgeArray);

            // This pass seeds traces at valence-4 vertices next to the frozen lines, where the
            // first passes could not start because only irregular vertices seed.
            foreach (IwPolyEdge pEdge in pCreaseEdgeArray)
            {
                IwPolyVertex pVertex = pEdge.StartVertex;
                if (pVertex.ComputeValence() == 4)
                {
                    pVertex.GetStartingPolyEdges(StartingPolyEdges);

                    // frozenRadials counts frozen manifold starting edges; hasFrozenEdge records
                    // whether any of them has a frozen clockwise neighbour.
                    bool hasFrozenEdge = false;
                    int frozenRadials = 0;

                    foreach (IwPolyEdge sEdge in StartingPolyEdges)
                    {
                        if (sEdge.IsFrozen)
                        {
                            //Fun special cases for narrow quad patches. 
                            //Well... make that all the T-Spline local refinement special cases. 
                            if (sEdge.IsManifold())
                            {
                                ++frozenRadials;
                                if (sEdge.CWPolyEdge.IsFrozen)
                                    hasFrozenEdge = true;
                            }
                        }
                    }

                    // For example, a valence-4 vertex with two frozen manifold starting edges, one
                    // of whose clockwise neighbours is also frozen, qualifies; each of its edges
                    // reached by the outer loop then seeds its own trace.
                    if ((hasFrozenEdge) && (frozenRadials == 2) && (!tempUsedVertexes.Contains(pVertex)))
                    {
                        traceEdgeGroup = new IwTArray<IwPolyEdge>();
                        traceEdgeGroup.Add(pEdge);
                        TracesStartingWithValence4.Add(traceEdgeGroup);

                        // Used for Collision checking
                        if (!usedEdges.Contains(pEdge))
                            usedEdges.Add(pEdge);
                        if (!usedVertexes.Contains(pEdge.StartVertex))
                            usedVertexes.Add(pEdge.StartVertex);
                    }

                }
            }

            foreach (IwPolyEdge p in rotatedEdges)
            {
                traceEdgeGroup = new IwTArray<IwPolyEdge>();
                traceEdgeGroup.Add(p);
                TracesStartingWithValence4.Add(traceEdgeGroup);

                // Used for Collision checking
                if (!usedEdges.Contains(p))
                    usedEdges.Add(p);
            }

            // The live-state array is cleared and refilled because the valence-4 group was rebuilt
            // from new seeds and its size changed.
            traceIsStillLive = false;

            traceArrayLiveState.ReSet();
            for (int i = 0; i < TracesStartingWithValence4.Size; ++i) traceArrayLiveState.Add(true);

            while (!traceIsStillLive)
            {
                traceIsStillLive = true;

                bool addedSomething = false;
                TraceOneLevel(TracesStartingWithValence4, traceArrayLiveState, usedEdges, usedVertexes, out addedSomething);

                Gfx.Erase();

                // Draw(0) replaces OrigPoly.DrawAndShow here, and the valence-4 traces are drawn
                // cyan over it.
                Draw(0);
                Gfx.Cyan();
                Gfx.Cyan();
                foreach (IwTArray<IwPolyEdge> edgeEach in TracesStartingWithValence4)
                {
                    foreach (IwPolyEdge pEdge in edgeEach)
                    {
                        pEdge.Draw();


                    }
                }

                Gfx.Yellow();
                foreach (IwTArray<IwPolyEdge> edgeEach in TracesStartingWithValence3)
                {
                    foreach (IwPolyEdge pEdge in edgeEach)
                    {
                        pEdge.Draw();


                    }
                }
                Gfx.Show(false);

                if (addedSomething) traceIsStillLive = false;
            }

            // The second pass's traces are frozen the same way as the first, so all traced lines
            // end up with both half-edges frozen.
            foreach (IwTArray<IwPolyEdge> edgeList in TracesStartingWithValence4)
            {
                foreach (IwPolyEdge pEdge in edgeList)
                {
                    pEdge.IsFrozen = true;
                    if (pEdge.Radial != null)
                        pEdge.Radial.IsFrozen = true;
                }
                edgeList.Dispose();

            }
            TracesStartingWithValence4.ReSet();
        }

        /// <summary>
        /// Advances each live trace by one edge from its last element. A trace that cannot extend
        /// is closed for good: its end vertex is claimed so no later trace passes through it, and
        /// its live flag is cleared so later rounds skip it. addedSome reports whether any trace
        /// grew in this call.
        /// </summary>
        internal void TraceOneLevel(IwTArray<IwTArray<IwPolyEdge>> traces, IwTArray<bool> traceIsLive, HashSet<IwPolyEdge> usedEdges, HashSet<IwPolyVertex> usedVertices, out bool addedSome)
        {
            addedSome = false;
            // Traces are visited in index order, so when two live traces reach the same connector
            // in one round, the lower index claims it and the other closes.
            for (int i = 0; i < traces.Size; ++i)
            {
                if (traceIsLive[i])
                {
                    IwTArray<IwPolyEdge> trace = traces[i];
                    IwPolyEdge AddThisOne = null;

                    // CanGetCCWTrace claims the connector in usedEdges and usedVertices itself, so
                    // appending it here completes the step.
                    if (CanGetCCWTrace(trace.LastElement, usedEdges, usedVertices, out AddThisOne))
                    {
                        trace.Add(AddThisOne);
                        addedSome = true;
                    }
                    else
                    {
                        // close the trace
                        if (!usedVertices.Contains(trace.LastElement.EndVertex))
                            usedVertices.Add(trace.LastElement.EndVertex);
                        traceIsLive[i] = false;
                    }
                }
            }
        }



        /// <summary>
        /// Chooses the edge a trace continues onto after reaching edge's end vertex. At valence 4
        /// the result is the edge two steps around that vertex, reached through CCWPolyEdge, Radial
        /// and CCWPolyEdge again, which is the edge across from the incoming one. Elsewhere it
        /// compares two candidates by angle and returns one of them. It returns null wherever a
        /// needed radial is missing.
        /// </summary>
        internal static IwPolyEdge GetCCWConnector(IwPolyEdge edge)
        {
            // If valence is 4, get CW, otherwise get the larger angle
            if (edge.EndVertex.ComputeValence() != 4)
            {
                // Non-valence 4.
                //--------------
                IwPolyEdge End_CW = edge.CCWPolyEdge;
                // At an open boundary there is no radial, so no connector is returned.
                IwPolyEdge End_CCW = edge.CCWPolyEdge.Radial;
                if (End_CCW == null)
                    return null;

                // The comparison uses each edge's CCWVector; both candidate angles are measured
                // against the incoming edge's CCWVector.
                IwVector3d baseVector = edge.CCWVector;
                IwVector3d CW_VecForCompare = End_CW.CCWVector;
                IwVector3d CCW_VecForCompare = End_CCW.CCWVector;

                // The code returns End_CW when its angle is strictly smaller than End_CCW's angle,
                // and End_CCW otherwise; for example, angles of 30 and 60 degrees give End_CW,
                // while equal angles give End_CCW.
                double CCW_Dot = baseVector.AngleBetweenInDegrees(CW_VecForCompare);
                double CW_Dot = baseVector.AngleBetweenInDegrees(CCW_VecForCompare);

                // Choose the bigger angle for CCW when a vertex is non-valence 4. 
                if (CCW_Dot < CW_Dot)
                { return End_CW; }
                else
                { return End_CCW; }

            }

            else
            {
                // Valence 4.
                //--------------
                IwPolyEdge temp = edge.CCWPolyEdge.Radial;
                if (temp == null)
                    return null;
                // At valence 4 this edge continues the incoming line straight through the vertex,
                // which is what keeps traces along the rows of a quad grid.
                return temp.CCWPolyEdge;
            }

        }

        /// <summary>
        /// Tries to split a face that has a T-vertex edge so that it becomes more regular. Returns
        /// true only when ExtendFiveSidedToNextQuad reports success, and false when the face has no
        /// T-vertex edge or the neighbour fails CanExtendFiveSidedToNextQuad.
        /// </summary>
        internal static bool Extend5SidedFace(IwPolyFace face, IwPolyBrep brep, IwMesh mesh, IwTArray<IwPolyEdge> extendedTVertices, double minSplitEdgeLength)
        {
            // The T-vertex edge anchors the split: the edge two steps counterclockwise from it is
            // the side that gets divided.
            IwPolyEdge tEdge = face.FindTVertexEdgeOfFace();
            if (tEdge != null)
            {
                if (CanExtendFiveSidedToNextQuad(tEdge, minSplitEdgeLength))
                {

                    bool success;
                    IwPolyEdge tVertexOfNew5Sided;
                    ExtendFiveSidedToNextQuad(brep, mesh, tEdge, out success, out tVertexOfNew5Sided);
                    // When a list is given, the edge returned by ExtendFiveSidedToNextQuad is
                    // recorded so later code can continue from the new T-vertex.
                    if (extendedTVertices != null)
                        extendedTVertices.Add(tVertexOfNew5Sided);
                    if (success)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether the side of the face opposite tEdge can be split at its midpoint. A
        /// lamina far edge always qualifies because it has no neighbour to spoil. Otherwise the
        /// neighbouring half-edge must exist, be at least minEdgeSizeToSplit long, and have
        /// valence-4 vertices at both ends.
        /// </summary>
        internal static bool CanExtendFiveSidedToNextQuad(IwPolyEdge tEdge, double minEdgeSizeToSplit)
        {

            // The far edge is two counterclockwise steps from tEdge; in a five-sided face with a
            // T-vertex this is the side facing the T-vertex.
            IwPolyEdge farEdge = tEdge.CCWPolyEdge.CCWPolyEdge;
            // Is it a thickness edge?
            if (farEdge.IsLamina())
                return true;

            IwPolyEdge farSplitEdge = farEdge.Radial;

            if (farSplitEdge == null)
            {
                return false;
            }

            // For example, with a minimum of 0.02, a neighbouring edge of length 0.015 is
            // rejected, which keeps repeated splitting from producing very small edges.
            if (farSplitEdge.Length() < minEdgeSizeToSplit)
            {
                return false;
            }


            // Requiring valence 4 at both ends means the split adds a T-vertex only inside an
            // otherwise regular quad region.
            int startValence = farSplitEdge.StartVertex.ComputeValence();
            int endValence = farSplitEdge.EndVertex.ComputeValence();
            //need tVertex
            if (startValence != 4 || endValence != 4)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Regularizes tEdge's face. Faces with six or more sides are handed to
        /// FillIn6SidedAndUpFace and reported as successful. Otherwise the far edge is split at its
        /// midpoint, the new vertex is projected onto the mesh, and a new edge from tEdge to the
        /// split divides the face. success stays false if either the split or the new edge cannot
        /// be made.
        /// </summary>
        internal static void ExtendFiveSidedToNextQuad(IwPolyBrep brep, IwMesh mesh, IwPolyEdge tEdge, out bool success, out IwPolyEdge tVertexOfNew5Sided)
        {

            // Six or more sides are filled in by the cleanup routine; no split edge is produced,
            // so tVertexOfNew5Sided is null.
            if (tEdge.PolyFace.GetNumberOfPolyEdges() >= 6)
            {
                IwQuadWrapCleanup.FillIn6SidedAndUpFace(tEdge.PolyFace, brep, mesh);
                success = true;
                tVertexOfNew5Sided = null;
                return;
            }

            success = false;
            tVertexOfNew5Sided = null;

            // This is the same far edge CanExtendFiveSidedToNextQuad tested, so that check has to
            // pass first for the split to land on a valence-4 neighbour.
            IwPolyEdge farEdge = tEdge.CCWPolyEdge.CCWPolyEdge;

            IwVector3d splitPoint = farEdge.Evaluate(0.5);
            IwPolyEdge split_e1;
            IwPolyVertex newPolyVert = null;
            // Splitting at parameter 0.5 puts the new vertex at the edge's midpoint and shares it
            // with the neighbouring face through the radial.
            brep.MakeVertexSplitPolyEdge(farEdge, splitPoint, out split_e1, out newPolyVert);

            if (newPolyVert == null)
            {
                return;
            }

            // The averaged normal guides the closest-point search, so the projected point lands on
            // the mesh surface facing the same way rather than on a nearby surface facing another
            // way.
            var newNormalDir = newPolyVert.ComputeAverageNormal(true);

            bool posWasTweaked;
            IwVector3d closestPointWithNormal;
            IwVector3d normalAtClose;

            // The midpoint of a straight edge can lie off a curved surface; snapping it to the
            // closest mesh point within brep.Tolerance keeps the new vertex on the scanned shape.
            mesh.ClosestPointWithNormal(newPolyVert.Point, brep.Tolerance, newNormalDir, out posWasTweaked, out closestPointWithNormal, out normalAtClose);

            newPolyVert.Point = closestPointWithNormal;

            IwPolyLoop newLoop;
            IwPolyFace newFace;
            // Connecting tEdge to split_e1 divides the face in two; split_e1 is overwritten with
            // the new edge and is null when no edge was made.
            tEdge.PolyFace.MakeManifoldEdge(tEdge, split_e1, false, out split_e1, out newLoop, out newFace, false);

            if (split_e1 == null)
            {
                return;
            }

            // The far edge's radial belongs to the neighbouring face, which now carries the new
            // vertex as a T-vertex and so is the next face to extend.
            tVertexOfNew5Sided = farEdge.Radial;
            success = true;
        }


        /// <summary>
        /// Decides whether a trace ending at currentEdge can extend, and claims the next edge if
        /// so. Faces around the end vertex with more than four sides are split first, so the
        /// connector is chosen on the updated mesh. The trace stops at a valence-3 vertex, at a
        /// missing connector, at a material change, or on any collision with claimed edges, claimed
        /// vertices or frozen edges.
        /// </summary>
        internal bool CanGetCCWTrace(IwPolyEdge currentEdge, HashSet<IwPolyEdge> usedEdges, HashSet<IwPolyVertex> usedVertices, out IwPolyEdge ccwTrace)
        {
            ccwTrace = null;
            IwPolyVertex EndVertex = currentEdge.EndVertex;

            // Splits around this vertex may not produce edges shorter than one hundredth of the
            // current edge; a 2.0-long edge allows splits down to 0.02.
            double miniEdgeSize = currentEdge.Length() / 100.0;

            IwTArray<IwPolyFace> FacesConnectedToEndVertex = new IwTArray<IwPolyFace>();
            // The face list is gathered once, so faces created by the splits below are not
            // revisited in this call.
            EndVertex.GetPolyFaces(FacesConnectedToEndVertex);

            foreach (IwPolyFace myFace in FacesConnectedToEndVertex)
            {
                // Each oversized face gets up to three attempts: directly, then after its adjacent
                // faces are split, then directly again.
                if (myFace.GetNumberOfPolyEdges() > 4)
                {
                    // Try to split it up...
                    Extend5SidedFace(myFace, myFace.PolyBrep, this.Mesh, null, miniEdgeSize);

                    // If it failed, try to split it's friends then try again..
                    if (myFace.GetNumberOfPolyEdges() > 4)
                    {
                        // Splitting a neighbour can create the valence-4 conditions
                        // CanExtendFiveSidedToNextQuad needs, which is why the face is retried
                        // afterwards.
                        IwTArray<IwPolyFace> Friends = new IwTArray<IwPolyFace>();
                        myFace.GetAdjacentPolyFaces(false, 180.0, Friends, null);

                        foreach (IwPolyFace Buddy in Friends)
                        {
                            Extend5SidedFace(Buddy, Buddy.PolyBrep, this.Mesh, null, miniEdgeSize);
                        }

                        // Try again...
                        Extend5SidedFace(myFace, myFace.PolyBrep, this.Mesh, null, miniEdgeSize);
                    }

                }
            }


            // The connector is computed after the splits, because splitting can change the end
            // vertex's valence and which edge comes next.
            IwPolyEdge currentConnector = GetCCWConnector(currentEdge);

            // Checked for Finished
            if (currentEdge.EndVertex.ComputeValence() == 3) { return false; }

            // A null connector means the trace reached an open boundary.
            if (currentConnector == null) { return false; }

            // A trace never crosses into faces of another material, matching the material borders
            // frozen at the start.
            if (currentConnector.PolyFace.MaterialID != currentEdge.PolyFace.MaterialID) { return false; }


            // collision checking.
            bool Collision = false;
            // Collisions include an already claimed connector, a claimed start vertex, and a
            // frozen edge beside the trace, in either half of the next edge around the face.
            if (usedEdges.Contains(currentConnector))
                Collision = true;
            else if (usedVertices.Contains(currentConnector.StartVertex))
                Collision = true;
            else if ((currentEdge.CCWPolyEdge.IsFrozen) || (currentEdge.CCWPolyEdge.Radial.IsFrozen))
                Collision = true;

            // Must add an edge or end trace...
            if (Collision) { return false; }

            // The connector is claimed with its radial and start vertex before returning, so later
            // traces in the same round see it as used.
            ccwTrace = currentConnector;


            if (!usedEdges.Contains(ccwTrace))
                usedEdges.Add(ccwTrace);
            if (ccwTrace.Radial != null)

                if (!usedEdges.Contains(ccwTrace.Radial))
                    usedEdges.Add(ccwTrace.Radial);

            if (!usedVertices.Contains(ccwTrace.StartVertex))
                usedVertices.Add(ccwTrace.StartVertex);

            return true;
        }



        /// <summary>
        /// Runs three mesh-preparation steps and then the valence trace, so the trace starts from
        /// the mesh those steps leave; the final drawing shows the result.
        /// </summary>
        internal void TraceEdgeStringsFromValenceVertices()
        {
            // The three preparation calls run before EdgeDetectionByValenceTracePrecise and in
            // this order; the trace reads the mesh only as it stands after them.
            ChangeTrianglesIntoValence3();
            FlattenTVertexEdges();
            SplitTrianglesAnd5Sided();
            EdgeDetectionByValenceTracePrecise();
            Gfx.Erase();
            OrigPoly.Draw(13);
        }

    }

}
