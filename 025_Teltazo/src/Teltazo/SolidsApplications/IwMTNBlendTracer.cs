/*
 * Finds blend (fillet) strips on a quad mesh and describes each as a list of IwMTNBlendSection,
 * where every section is a start edge plus chains of CCW and CW connector edges. The edge-seeded
 * constructor checks a seed edge, walks section by section backward and then forward across
 * neighbouring quads, and hands the list to SyncronizeBlendSections, which evens out the chain
 * lengths, trims bad or misaligned sections and sets HaveQualityBlend. The corner constructor
 * starts at a vertex where three blends meet and grows three edge traversals outward one quad row
 * at a time. Each traversal is tested by running a nested edge-seeded tracer until all three yield
 * a blend. It then reconciles how far each traversal must reach and stores the resulting edge
 * rings around the corner. Edge and face marks on the brep are the shared state that stops walks
 * from revisiting edges, and CollectTriangleFilletFaces is a separate static flood fill over
 * triangle faces.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using AdvancedSorting;

namespace Teltazo.SolidsApplications
{
	/*****************************************
	 * class IwMTNBlendTracer
	 * 
	 * Used to build an array of IwMTNBlendSection objects from an initial seed edge.
	 * Can also be used to traverse a closed corner that terminates 3 smooth blends.
	 * 
	 ****************************************/

	public class IwMTNBlendTracer
    {
        /// <summary>
        /// Mesh-to-NURBS context that supplies composite faces, connector lookup, angle limits and
        /// the minimum section count used throughout.
        /// </summary>
        IwMeshToNurbs _meshToNurbs;
        public IwMeshToNurbs MeshToNurbs
        {
            get { return _meshToNurbs; }
            set { _meshToNurbs = value; }
        }

        /// <summary>
        /// Set only by SyncronizeBlendSections; a tracer whose edge constructor returns early keeps
        /// the default false, which ValidateAndReturnBlendSection reads as "no blend here".
        /// </summary>
        bool _haveQualityBlend;
        public bool HaveQualityBlend
        {
            get { return _haveQualityBlend; }
            set { _haveQualityBlend = value; }
        }

        /// <summary>
        /// True only once the corner constructor has found all three blends and each contains its
        /// traversal's last vertex.
        /// </summary>
        bool _haveQualityCorner = false;
        public bool HaveQualityCorner
        {
            get { return _haveQualityCorner; }
            set { _haveQualityCorner = value; }
        }

        /// <summary>
        /// Ordered list of sections along the blend; stays null when the edge constructor returns
        /// before building it, which is why Draw tests for null.
        /// </summary>
        public IwTArray<IwMTNBlendSection> blendSections;

        /// <summary>
        /// Vertex the corner constructor was started from.
        /// </summary>
        public IwPolyVertex m_blendCorner;
        public IwPolyVertex BlendCorner { get { return m_blendCorner; } }

        /// <summary>
        /// Concatenation of the three adjusted corner traversals, in traversal order 0, 1, 2;
        /// assigned only when the corner constructor runs to its end.
        /// </summary>
        public IwTArray<IwPolyEdge> m_blendCornerEdges;
        public IwTArray<IwPolyEdge> BlendCornerEdges { get { return m_blendCornerEdges; } }

        /*****************************************
         * IwMTNBlendTracer::IwMTNBlendTracer
         * 
         * Constructor which initializes blend array structures 
         * from a corner defined by initial blend edges.
         * 
         ****************************************/
        public IwMTNBlendTracer(IwPolyVertex corner, IwMeshToNurbs meshToNurbs)
        {

            // Local switch that turns on the debug drawing passes below.
            bool drawing = true;

            MeshToNurbs = meshToNurbs;
            m_blendCorner = corner;
            IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
            // The code below reads indices 0 to 2 of this list, so the corner is expected to have
            // at least three starting edges.
            corner.GetStartingPolyEdges(startingPolyEdges);

            IwTArray<IwPolyEdge>[] traversals = {
                new IwTArray<IwPolyEdge>(),
                new IwTArray<IwPolyEdge>(),
                new IwTArray<IwPolyEdge>()
            };

            bool standardCorner = false;
            // Decides the winding of the corner: if edge 1's CW neighbour is the radial of edge 0,
            // edge 0 lies to the left of edge 1, and each traversal pairs its own edge's CCW
            // neighbour with the edge two CCW steps from the next starting edge; otherwise it is
            // paired with the previous one.
            if (startingPolyEdges[1].CWPolyEdge == startingPolyEdges[0].Radial)
            {
                /* This logic works when startingPolyEdges[0] is on the left side of startingPolyEdges[1] */

                standardCorner = true;
                // Each traversal starts with two edges, one taken from each of two adjacent
                // starting edges, so the pair spans the quads between two of the three blends.
                traversals[0].Add(startingPolyEdges[0].CCWPolyEdge);
                traversals[0].Add(startingPolyEdges[1].CCWPolyEdge.CCWPolyEdge);
                traversals[1].Add(startingPolyEdges[1].CCWPolyEdge);
                traversals[1].Add(startingPolyEdges[2].CCWPolyEdge.CCWPolyEdge);
                traversals[2].Add(startingPolyEdges[2].CCWPolyEdge);
                traversals[2].Add(startingPolyEdges[0].CCWPolyEdge.CCWPolyEdge);
            }
            else
            {
                /* This logic works when startingPolyEdges[0] is on the right side of startingPolyEdges[1] */

                standardCorner = false;
                traversals[0].Add(startingPolyEdges[0].CCWPolyEdge);
                traversals[0].Add(startingPolyEdges[2].CCWPolyEdge.CCWPolyEdge);
                traversals[1].Add(startingPolyEdges[1].CCWPolyEdge);
                traversals[1].Add(startingPolyEdges[0].CCWPolyEdge.CCWPolyEdge);
                traversals[2].Add(startingPolyEdges[2].CCWPolyEdge);
                traversals[2].Add(startingPolyEdges[1].CCWPolyEdge.CCWPolyEdge);
            }

            // Separate arrays built from the initial two-edge traversals, because
            // ExploreBlendSections replaces and disposes the working traversals;
            // AdjustTraversalsForCounts later starts again from these.
            IwTArray<IwPolyEdge>[] backupTraversals = new IwTArray<IwPolyEdge>[3];
            for (int ptX = 0; ptX < 3; ptX++)
            {
                backupTraversals[ptX] = new IwTArray<IwPolyEdge>(traversals[ptX]);

            }


            blendSections = new IwTArray<IwMTNBlendSection>();

            // inProcess[i] stays true until traversal i has produced a blend section; a count of
            // -1 marks a traversal that has not found one yet.
            bool[] inProcess = {true, true, true};
            int[] traversalCounts = {-1, -1, -1};

            // Reserves room for three sections so the section found for traversal i can be written
            // at index i; Size is raised by one per success, so Size reaching 3 means all three
            // traversals have produced one.
            blendSections.SetDataSize(blendSections.Size + 3);
            for (int i = 0; i < 3; i++)
            {
                IwMTNBlendSection blendSection;
                // First try uses the unadvanced two-edge traversal; a success here gives that
                // traversal a count of 1.
                bool b_result = ValidateAndReturnBlendSection(traversals[i], out blendSection);

                if (b_result)
                {
                    blendSections[i] = blendSection;
                    blendSections.SetSize(blendSections.Size + 1);
                    inProcess[i] = false;
                    traversalCounts[i] = 1;
                }
            }

            bool error = false;
            // Allows up to three advances of each traversal (sectionCount 1 to 3), so recorded
            // counts range from 1 to 4.
            int maxSectionCount = 4;

            // On return without error, all three traversals have sections and counts of at least
            // 1; an error leaves HaveQualityCorner false.
            ExploreBlendSections(maxSectionCount, traversals, inProcess, blendSections, traversalCounts, out error);
            if (error)
            {
                return;
            }


            HaveQualityCorner = true;

            // Explore edges further down the traversals.

            IwPolyVertex[] lastSectionVertices = new IwPolyVertex[3];
            // For each blend, walk from its starting edge one face step per count beyond the first
            // to find the far vertex of the last row that was explored: a count of 1 gives the
            // starting edge's own end vertex, a count of 3 takes two steps.
            for (int i = 0; i < 3; i++)
            {
                IwPolyEdge edge = startingPolyEdges[i];
                for(int n=1; n<traversalCounts[i]; n++)
                {
                    // CCW neighbour, across to the adjacent face, then CCW again moves one quad
                    // row outward from the corner.
                    edge = edge.CCWPolyEdge.Radial.CCWPolyEdge;
                }
                lastSectionVertices[i] = edge.EndVertex;
            }

            // Debug view: the mesh, every section, and the three far vertices in red, yellow and
            // blue for traversals 0, 1 and 2.
            if (drawing == true)
            {

                MeshToNurbs.Draw(0);
                foreach (IwMTNBlendSection bs in blendSections)
                    bs.Draw();

                Gfx.Red();
                lastSectionVertices[0].Draw();
                Gfx.Yellow();
                lastSectionVertices[1].Draw();
                Gfx.Blue();
                lastSectionVertices[2].Draw();

                Gfx.Show(false);
            }

            // Each section must contain the far vertex of its own traversal; the two counts
            // IncludesVertex reports for it feed the worst-case step below, and a miss abandons
            // the corner.
            int[] initialCountTo = new int[3];
            int[] initialCountFm = new int[3];
            for (int i = 0; i < 3; i++)
            {
                if(!blendSections[i].IncludesVertex(lastSectionVertices[i], out initialCountTo[i], out initialCountFm[i]))
                {
                    HaveQualityCorner = false;
                    return;
                }
            }

            /* Take the worst case */

            if (!standardCorner)
            {
                // Each traversal takes the largest of its own count and the counts reported by the
                // two neighbouring sections; for example counts {2,3,2} with initialCountTo[2]=3
                // and initialCountFm[1]=1 raise traversal 0 to 3.
                traversalCounts[0] = Math.Max(traversalCounts[0], Math.Max(initialCountTo[2], initialCountFm[1]));
                traversalCounts[1] = Math.Max(traversalCounts[1], Math.Max(initialCountTo[0], initialCountFm[2]));
                traversalCounts[2] = Math.Max(traversalCounts[2], Math.Max(initialCountTo[1], initialCountFm[0]));
            }
            else
            {
                // For the standard winding the roles of the To and From counts of the two
                // neighbours are swapped to match the mirrored traversal pairing.
                traversalCounts[0] = Math.Max(traversalCounts[0], Math.Max(initialCountFm[2], initialCountTo[1]));
                traversalCounts[1] = Math.Max(traversalCounts[1], Math.Max(initialCountFm[0], initialCountTo[2]));
                traversalCounts[2] = Math.Max(traversalCounts[2], Math.Max(initialCountFm[1], initialCountTo[0]));

            }

            // Iterate over ensuing polyedges as suggested by traversal counts.

            AdjustTraversalsForCounts(backupTraversals, traversalCounts, standardCorner);
            // Debug view of the adjusted traversals drawn in red over the mesh and the far
            // vertices.
            if(drawing == true) {

                MeshToNurbs.Draw(0);

                Gfx.Red();
                lastSectionVertices[0].Draw();
                Gfx.Yellow();
                lastSectionVertices[1].Draw();
                Gfx.Blue();
                lastSectionVertices[2].Draw();

                Gfx.Red();

                for (int i = 0;  i < 3;  i++)
                    foreach (IwPolyEdge edge in backupTraversals[i])
                        edge.Draw();

                Gfx.Show(false);

            }

            //  At this point, the initial edges form an initial triangle.
            //  We want to test the further topology to see if we have
            //  true blend edges we want to blend.
            //  

            m_blendCornerEdges = new IwTArray<IwPolyEdge>();
            // Append's return value is not used; only the combined edge list is kept.
            int rtn = m_blendCornerEdges.Append(backupTraversals[0]);
            rtn = m_blendCornerEdges.Append(backupTraversals[1]);
            rtn = m_blendCornerEdges.Append(backupTraversals[2]);

        }

        /// <summary>
        /// Works in place on the caller's array: elements of traversals are replaced, so the
        /// caller's backupTraversals ends up holding the adjusted edge rings.
        /// </summary>
        void AdjustTraversalsForCounts(IwTArray<IwPolyEdge>[] traversals, int[] traversalCounts, bool standardCorner)
        {
            // The outer loop runs to the largest count, and traversal ptX is advanced only while
            // count < traversalCounts[ptX] - 1, so it moves out traversalCounts[ptX] - 1 rows;
            // counts {2,4,3} advance traversals 0, 1 and 2 by 1, 3 and 2 rows.
            for (int count = 0; count < traversalCounts.Max(); count++)
            {
                for (int ptX = 0; ptX < 3; ptX++)
                {
                    if (count < traversalCounts[ptX] - 1)
                    {
                        IwTArray<IwPolyEdge> newTraversal = new IwTArray<IwPolyEdge>();
                        foreach (IwPolyEdge edge in traversals[ptX])
                        {
                            // Across the radial and two CCW steps reaches the opposite edge of the
                            // next quad, moving every edge one row outward.
                            newTraversal.Add(edge.Radial.CCWPolyEdge.CCWPolyEdge);
                        }
                        // The old array is disposed once its replacement is built; any edge still
                        // needed has been copied into newTraversal.
                        traversals[ptX].Dispose();
                        traversals[ptX] = newTraversal;
                    }
                }
            }
            for (int ptX = 0; ptX < 3; ptX++)
            {
                // Neighbour indices wrap around the three traversals: for ptX 0, lastX is 2 and
                // nextX is 1.
                int lastX = (ptX > 0 ? ptX - 1 : 2);
                int nextX = (ptX < 2 ? ptX + 1 : 0);
                // With the standard winding the neighbours are mirrored, so the roles of lastX and
                // nextX swap.
                if (standardCorner == true)
                {
                    int temp = lastX;
                    lastX = nextX;
                    nextX = temp;
                }
                // Extends the end of the traversal by one edge per extra row of the neighbour on
                // that side (count - 1 edges), stepping CW across each radial.
                for(int i = 1; i<traversalCounts[lastX]; i++)
                {
                    traversals[ptX].Add(traversals[ptX].LastElement.CWPolyEdge.Radial.CWPolyEdge);
                }
                for (int i = 1; i < traversalCounts[nextX]; i++)
                {
                    // Likewise extends the front by count - 1 edges of the other neighbour,
                    // stepping CCW and inserting at index 0 so the order along the ring is kept.
                    traversals[ptX].InsertAt(0, traversals[ptX][0].CCWPolyEdge.Radial.CCWPolyEdge);
                }
            }
        }

        /*****************************************
         * IwMTNBlendTracer::IwMTNBlendTracer
         * 
         * This constructor initializes the tracing from a starting 
         * edge that is known to be on a blend edge path, probably because
         * it has low radius of curvature.
         * This constructor will also, try to explore backward and forward
         * along the blend to handle the situation where the start edge
         * was toward the blend center.
         * 
         ****************************************/
        public IwMTNBlendTracer(IwPolyEdge startEdge, IwMeshToNurbs meshToNurbs)
        {
            // A seed outside a singular-quad composite face is rejected at once, leaving
            // blendSections null and HaveQualityBlend false.
            if(!meshToNurbs.GetCompositeFaceOfFace(startEdge.PolyFace).IsSingularQuad())
            {
                return;
            }
           
            bool drawing = false;

            MeshToNurbs = meshToNurbs;

            // Get adjacent blendedges in both directions.

            IwTArray<IwPolyEdge> ccwEdges = new IwTArray<IwPolyEdge>(),
                              cwEdges = new IwTArray<IwPolyEdge>();

            // A new mark is taken on the brep before FindAdjoiningBlendEdges starts marking edges;
            // those marks are what end the walks below when they reach an edge already used.
            int currentMark = startEdge.PolyBrep.NewMark();

            // The seed must itself produce CCW or CW connectors; otherwise there is no blend to
            // trace.
            if(!FindAdjoiningBlendEdges(startEdge, ccwEdges, cwEdges, null))
            {
                HaveQualityBlend = false;
                return;
            }

            blendSections = new IwTArray<IwMTNBlendSection>();
            blendSections.Add(new IwMTNBlendSection(startEdge, ccwEdges, cwEdges));

            //  Back along the blend.

            bool foundEnd = false;
            bool foundStart = false;
            // Backward walk: each pass builds a section on the far side of the current first
            // section and inserts it at the front; it stops on a boundary, a marked edge, a
            // non-singular-quad face, or a failed connector search.
            while (!foundEnd)
            {
                IwMTNBlendSection ms = blendSections[0];
                // Two CCW steps give the edge opposite the start edge in its quad; its radial is
                // the start edge of the neighbouring quad in the backward direction.
                IwPolyEdge edge = ms.StartEdge.CCWPolyEdge.CCWPolyEdge.Radial;
                if (edge == null)
                    break;

                if (edge.IsMarked())
                {
                    break;
                }

                if (!meshToNurbs.GetCompositeFaceOfFace(edge.PolyFace).IsSingularQuad())
                {
                    break;
                }
               

                ccwEdges = new IwTArray<IwPolyEdge>();
                cwEdges = new IwTArray<IwPolyEdge>();
                // This rejection is the only stop that records foundStart, which is used after
                // both walks to drop an edge section.
                if (!FindAdjoiningBlendEdges(edge, ccwEdges, cwEdges, ms))
                {
                    foundStart = true;
                    break;
                }

                IwMTNBlendSection newMs = new IwMTNBlendSection(edge, ccwEdges, cwEdges);
                blendSections.InsertAt(0, newMs);

                if (drawing == true)
                {
                    Gfx.Erase();
                    meshToNurbs.Draw(0);
                    this.Draw();
                    Gfx.Draw(false);
                    this.Draw();
                }
            }


            // Then forward along the blend.

            foundEnd = false;
            // Forward walk: mirrors the backward walk, going through the start edge's radial to
            // the opposite edge of the next quad and appending sections at the end.
            while (!foundEnd)
            {
                IwMTNBlendSection ms = blendSections.LastElement;
                // A start edge with no radial is on a boundary, so the blend cannot continue in
                // this direction.
                if (ms.StartEdge.Radial == null)
                    break;

                IwPolyEdge edge = ms.StartEdge.Radial.CCWPolyEdge.CCWPolyEdge;

                if (edge.IsMarked())
                {
                    break;
                }

                if (!meshToNurbs.GetCompositeFaceOfFace(edge.PolyFace).IsSingularQuad())
                {
                    break;
                }

                ccwEdges = new IwTArray<IwPolyEdge>();
                cwEdges = new IwTArray<IwPolyEdge>();
                if (!FindAdjoiningBlendEdges(edge, ccwEdges, cwEdges, ms))
                {
                    break;
                }

                IwMTNBlendSection newMs = new IwMTNBlendSection(edge, ccwEdges, cwEdges);
                blendSections.Add(newMs);

                if (drawing == true)
                {
                    Gfx.Erase();
                    meshToNurbs.Draw(0);
                    this.Draw();
                    Gfx.Draw(false);
                    this.Draw();
                }
            }

            // When the backward walk ended on a rejected connector search, the current first
            // section is dropped, but only if another section would remain.
            if (foundStart)
            {
                if (blendSections.Size > 1)
                {
                    blendSections.RemoveAt(0);
                }
            }

            // Evens out and trims the sections and decides HaveQualityBlend; the list holds at
            // least one section here because the seed's section was added before the walks.
            SyncronizeBlendSections();
            bool foo = HaveQualityBlend;
        }

        /// <summary>
        /// Picks the traversal edge with the smallest original radius of curvature as the seed,
        /// runs a nested edge-seeded tracer from it, and returns that tracer's first section when
        /// it reports a quality blend.
        /// </summary>
        bool ValidateAndReturnBlendSection(IwTArray<IwPolyEdge> traversal, out IwMTNBlendSection blendSection)
        {
            blendSection = null;

            // Starts above any expected radius so the first edge read becomes the initial minimum;
            // ties keep the earliest edge.
            double minRadiusOfCurvature = 1.7976931348623158e+307;
            int indexOfLeastRadiusOfCurvature = -1;
            for (int i = 0; i < traversal.Size; i++)
            {
                double roc = traversal[i].GetOrigEdgeRadiusOfCurvature();
                if (roc < minRadiusOfCurvature)
                {
                    minRadiusOfCurvature = roc;
                    indexOfLeastRadiusOfCurvature = i;
                }
            }

            // The nested tracer uses the same MeshToNurbs and runs the whole edge-seeded search,
            // including its own marking and synchronisation.
            IwMTNBlendTracer tracer = new IwMTNBlendTracer(traversal[indexOfLeastRadiusOfCurvature], MeshToNurbs);
            if (tracer.HaveQualityBlend)
            {
                blendSection = tracer.blendSections[0];
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Grows all three traversals outward together, one row per pass, and tests the ones still
        /// without a blend after each pass; error is set when the mesh stops being regular or when
        /// three sections are not found within maxSectionCount - 1 passes.
        /// </summary>
        void ExploreBlendSections(int maxSectionCount, IwTArray<IwPolyEdge>[] traversals, 
            bool[] inProcess, IwTArray<IwMTNBlendSection> blendSections, int[] traversalCounts, out bool error)
        {
            error = false;
            // All three blends were found on the unadvanced traversals, so no exploring is needed.
            if (blendSections.Size == 3)
            {
                return;
            }
            // Pass sectionCount advances every traversal, including those already resolved, so a
            // boundary or irregular vertex near any of them ends the search.
            for(int sectionCount = 1; sectionCount < maxSectionCount; sectionCount++)
            {
                IwTArray<IwPolyEdge> newTraversal;
                int i;
                for (i = 0; i < 3; i++)
                {
                    newTraversal = new IwTArray<IwPolyEdge>();
                    // A boundary edge (no radial) cannot be crossed, so the corner cannot be
                    // explored.
                    foreach (IwPolyEdge edge in traversals[i])
                    {
                        if (edge.Radial == null)
                        {
                            error = true;
                            return;
                        }
                        // Across the radial and two CCW steps picks the opposite edge of the next
                        // quad outward.
                        newTraversal.Add(edge.Radial.CCWPolyEdge.CCWPolyEdge);
                    }
                    foreach (IwPolyEdge edge in newTraversal)
                    {
                        // Every new edge must start on a valence-4 vertex; any other valence
                        // breaks the regular quad rows the traversal relies on.
                        if (edge.StartVertex.Attr().valence != 4)
                        {
                            error = true;
                            return;
                        }
                    }
                    traversals[i].Dispose();
                    traversals[i] = newTraversal;
                }
                // Widens each traversal by one edge at each end where a neighbouring quad exists,
                // so the length goes 2, 4, 6, 8 over the passes when no boundary is hit.
                for(i=0; i<3; i++)
                {
                    // The end is extended through the last edge's CW neighbour and its radial; the
                    // front is extended symmetrically through CCW neighbours.
                    if(traversals[i].LastElement.CWPolyEdge.Radial != null)
                    {
                        traversals[i].Add(traversals[i].LastElement.CWPolyEdge.Radial.CWPolyEdge);
                    }
                    if (traversals[i][0].CCWPolyEdge.Radial != null)
                    {
                        traversals[i].InsertAt(0, traversals[i][0].CCWPolyEdge.Radial.CCWPolyEdge);
                    }
                }
                // Only traversals still marked in process are tested; a success stores the section
                // at that traversal's index and removes it from further testing.
                for(i=0; i<3; i++)
                {
                    if(inProcess[i])
                    {
                        IwMTNBlendSection blendSection;
                        bool b_result = ValidateAndReturnBlendSection(traversals[i], out blendSection);

                        if (b_result)
                        {
                            blendSections[i] = blendSection;
                            blendSections.SetSize(blendSections.Size + 1);
                            inProcess[i] = false;
                            // Traversals tested after pass sectionCount have moved sectionCount
                            // rows out, so their count is one more than that.
                            traversalCounts[i] = sectionCount + 1;

                            // if all 3, we are done here.
                            if (blendSections.Size == 3)
                            {
                                return;
                            }
                        }
                    }
                }
            }
            // Reaching here means the passes ran out before all three blends were found.
            if(blendSections.Size != 3)
            {
                error = true;
            }

        }

        /// <summary>
        /// Flood-fills the triangle faces reachable from the start edge's face across smooth,
        /// manifold, two-sided edges into filletFaceGroup; the first try also requires each face's
        /// min and max curvature radii to lie in a ratio band around the start face's values, the
        /// second drops that test.
        /// </summary>
        public static void CollectTriangleFilletFaces(
            IwPolyEdge startEdge, 
            IwMeshToNurbs meshToNurbs, 
            double minCurvatureRatio, double maxCurvatureRatio,
            IwTArray<IwPolyFace> filletFaceGroup
            )
        {
            // A try that gathers fewer than 10 faces is discarded; if both tries fail,
            // filletFaceGroup is left empty.
            for (int tryCount = 0; tryCount < 2; tryCount++)
            {

                filletFaceGroup.ReSet();

                IwTArray<IwPolyFace> marchingFaces = new IwTArray<IwPolyFace>();
                IwPolyFace startFace = startEdge.PolyFace;

                double minRadius, maxRadius;
                startFace.GetMinMaxRadiusOfCurvature(out minRadius, out maxRadius);

                // The band is centred on the start face by ratio: minRadius 2 with
                // minCurvatureRatio 1.5 gives the extent 2/1.5 to 2*1.5, about 1.33 to 3.
                IwExtent1d minRadiusExtent = new IwExtent1d(minRadius/minCurvatureRatio, minRadius*minCurvatureRatio);
                IwExtent1d maxRadiusExtent = new IwExtent1d(maxRadius/maxCurvatureRatio, maxRadius*maxCurvatureRatio);

                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                // A new mark is taken on each try before the start face is marked, and face marks
                // alone control which faces are visited during that try.
                int marchingFaceMark = startFace.PolyBrep.NewMark();

                marchingFaces.Add(startFace);
                filletFaceGroup.Add(startFace);


                // The start face is marked and grouped without any test, so it is always the first
                // member of the group.
                startFace.Mark();
                while (marchingFaces.Size > 0)
                {
                    IwPolyFace currentFace = marchingFaces.LastElement;
                    marchingFaces.RemoveLast();

                    // Only faces with at most three outer-loop edges are expanded; a start face
                    // with more edges yields a group of just itself.
                    if (currentFace.GetOuterLoopEdgesCount() <= 3)
                    {
                        currentFace.GetPolyEdges(edges);

                        foreach (IwPolyEdge edge in edges)
                        {

                            // Lamina, non-manifold and non-smooth edges are skipped, so the fill
                            // never crosses a boundary or a sharp edge.
                            if (edge.IsLamina())
                                continue;

                            if (!edge.IsManifold())
                                continue;

                            if (edge.Attr().IsSmooth == false)
                                continue;


                            IwPolyEdge edgeRadial = edge.Radial;
                            if (edgeRadial == null)
                                continue;

                            IwPolyFace nextFace = edgeRadial.PolyFace;
                            if (nextFace == null)
                                continue;

                            if (nextFace.IsMarked())
                                continue;

                            // The face is marked before the triangle and curvature tests, so a
                            // rejected face is not examined again in the same try.
                            nextFace.Mark();

                            if (nextFace.GetOuterLoopEdgesCount() != 3)
                                continue;

                            // Curvature filtering applies on the first try only; the second try
                            // accepts any smooth-connected triangle.
                            if (tryCount == 0)
                            {
                                double nextMinRadius, nextMaxRadius;
                                nextFace.GetMinMaxRadiusOfCurvature(out nextMinRadius, out nextMaxRadius);

                                if (!minRadiusExtent.ContainsValue(nextMinRadius) ||
                                    !maxRadiusExtent.ContainsValue(nextMaxRadius))
                                    continue;
                            }

                            // Accepted faces are pushed on a stack, so the fill proceeds
                            // depth-first.
                            marchingFaces.Add(nextFace);
                            filletFaceGroup.Add(nextFace);
                        }
                    }
                }
                // Below 10 faces the group is cleared and, on the first try, the search restarts
                // without the curvature test.
                if (filletFaceGroup.Size < 10)
                {
                    filletFaceGroup.ReSet();
                    continue;
                }
                return;
            }
        }

        /// <summary>
        /// Mean of the sections' traversal angles in degrees; an empty list gives 0 rather than a
        /// division by zero.
        /// </summary>
        public double GetAverageSectionTraversalAngleDeg()
        {
            double tot = 0;
            if (blendSections.Size == 0)
                return tot;
            foreach (IwMTNBlendSection bs in blendSections)
            {
                tot = tot + bs.TraversalAngleDeg(); 
            }
            return tot / blendSections.Size;
        }

        /// <summary>
        /// Two sections are treated as neighbours when each connector of section1 leads, across its
        /// radial and two CCW steps, to the connector with the same index in section2, on both the
        /// CCW and CW sides.
        /// </summary>
        public bool ValidAdjacentBlendSection(IwMTNBlendSection section1, IwMTNBlendSection section2)
        {
            // Only indices present in both lists are compared, so a longer list's extra edges are
            // not checked.
            int numPolyEdges = Math.Min(section1.CcwEdges.Size, section2.CcwEdges.Size);
            for (int i = 0; i < numPolyEdges; i++)
            {
                IwPolyEdge edge1 = section1.CcwEdges[i], edge2 = section2.CcwEdges[i];
                if (edge1.Radial != null)
                {
                    // A connector with no radial has no neighbour across it and fails the check.
                    if (edge1.Radial.CCWPolyEdge.CCWPolyEdge == edge2)
                        continue;
                }
                return false;
            }

            numPolyEdges = Math.Min(section1.CwEdges.Size, section2.CwEdges.Size);
            for (int i = 0; i < numPolyEdges; i++)
            {
                IwPolyEdge edge1 = section1.CwEdges[i], edge2 = section2.CwEdges[i];
                if (edge1.Radial != null)
                {
                    if (edge1.Radial.CCWPolyEdge.CCWPolyEdge == edge2)
                        continue;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Brings the section's CCW list to CCWCount edges and its CW list to CWCount edges,
        /// cutting long lists and extending short ones connector by connector.
        /// </summary>
        public void SyncronizeBlendSection(IwMTNBlendSection blendSection, int CCWCount, int CWCount)
        {
            // Too long is fixed by truncation, which cannot fail.
            if (blendSection.CcwEdges.Size > CCWCount)
            {
                blendSection.CcwEdges.SetSize(CCWCount);
            }
            else
            {
                // Extension continues from the last connector, or from the start edge when the
                // list is empty.
                while (blendSection.CcwEdges.Size < CCWCount)
                {
                    IwPolyEdge edge = blendSection.StartEdge;
                    if (blendSection.CcwEdges.Size > 0)
                    {
                        edge = blendSection.CcwEdges.LastElement;
                    }
                    // A missing connector, one that turns too sharply, or one outside a
                    // singular-quad face marks the section bad and stops extending.
                    IwPolyEdge connector = IwMeshToNurbs.GetCCWConnector(edge);
                    if (connector == null)
                    {
                        blendSection.BadSection = true;
                        break;
                    }
                    if (!IsValidConnector(edge, connector, null))
                    {
                        blendSection.BadSection = true;
                        break;
                    }
                    if(!MeshToNurbs.GetCompositeFaceOfFace(connector.PolyFace).IsSingularQuad())
                    {
                        blendSection.BadSection = true;
                        break;
                    }
                    // A non-valence-4 vertex only stops extension, so the list stays short without
                    // marking the section bad.
                    if (connector.CWPolyEdge.GetStartVertexValence() != 4)
                    {
                        break;
                    }

                    blendSection.CcwEdges.Add(connector);
                }
            }

            // The CW side mirrors the CCW side, with the previous edge passed as the CCW neighbour
            // and the vertex two CCW steps along checked for valence.
            if (blendSection.CwEdges.Size > CWCount)
            {
                blendSection.CwEdges.SetSize(CWCount);
            }
            else
            {
                while (blendSection.CwEdges.Size < CWCount)
                {
                    IwPolyEdge edge = blendSection.StartEdge;
                    if (blendSection.CwEdges.Size > 0)
                    {
                        edge = blendSection.CwEdges.LastElement;
                    }
                    IwPolyEdge connector = IwMeshToNurbs.GetCWConnector(edge);
                    if (connector == null)
                    {
                        blendSection.BadSection = true;
                        break;
                    }
                    if (!IsValidConnector(null, connector, edge))
                    {
                        blendSection.BadSection = true;
                        break;
                    }
                    if(!MeshToNurbs.GetCompositeFaceOfFace(connector.PolyFace).IsSingularQuad())
                    {
                        blendSection.BadSection = true;
                        break;
                    }
                    if (connector.CCWPolyEdge.CCWPolyEdge.GetStartVertexValence() != 4)
                    {
                        break;
                    }

                    blendSection.CwEdges.Add(connector);
                }
            }
        }

        /// <summary>
        /// Chooses common target lengths for every section's connector chains, applies them,
        /// removes bad or misaligned sections, and sets HaveQualityBlend to true only if enough
        /// good, aligned sections remain.
        /// </summary>
        public void SyncronizeBlendSections()
        {
            // Cleared first so that every early return reports no quality blend.
            HaveQualityBlend = false;
            /*  Add Connectors All Fillet Blend Sections
             * 
             * Helper method to syncronize the cwEdges and ccwEdges counts in
             * blendSection.
             */


            double avgCWCount = 0;
            double avgCCWCount = 0;
            int minCWCount = 99999999;
            int maxCWCount = 0;
            int minCCWCount = 99999999;
            int maxCCWCount = 0;

            foreach( IwMTNBlendSection section in blendSections)
            {
                // The figures named CW are gathered from CcwEdges and those named CCW from
                // CwEdges; the target from the CcwEdges sizes is later passed as the CCW count, so
                // each list is matched with its own statistics.
                int cwCount = section.CcwEdges.Size;
                int ccwCount = section.CwEdges.Size;

                avgCWCount += cwCount;
                avgCCWCount += ccwCount;

                minCWCount = (cwCount < minCWCount) ? cwCount : minCWCount;
                maxCWCount = (cwCount > maxCWCount) ? cwCount : maxCWCount;
                minCCWCount = (ccwCount < minCCWCount) ? ccwCount : minCCWCount;
                maxCCWCount = (ccwCount > maxCCWCount) ? ccwCount : maxCCWCount;
            }

            avgCWCount /= blendSections.Size;
            avgCCWCount /= blendSections.Size;

            // Adding 0.1 before truncating rounds only averages within 0.1 of the next integer
            // upward: sizes 1, 2 and 4 average 2.33 and give 2.
            int cwTargetCount = (int)Math.Truncate(avgCWCount + 0.1);
            int ccwTargetCount = (int)Math.Truncate(avgCCWCount + 0.1);

            // When sizes differ by exactly one, the larger size is the target: sizes 2, 2 and 3
            // give 3 although the average gives 2.
            if(maxCWCount - minCWCount == 1)
                cwTargetCount = maxCWCount;
            if (maxCCWCount - minCCWCount == 1)
                ccwTargetCount = maxCCWCount;

            // Neither side has any connectors, so there is no width to the blend.
            if (cwTargetCount == 0 && ccwTargetCount == 0)
            {
                HaveQualityBlend = false;
                return;
            }

            // A blend with connectors on one side only is accepted only when its sections turn, on
            // average, by at least MaxEdgeAngleDeg.
            if (cwTargetCount == 0 || ccwTargetCount == 0)
            {
                if (GetAverageSectionTraversalAngleDeg() < MeshToNurbs.MaxEdgeAngleDeg)
                {
                    HaveQualityBlend = false;
                    return;
                }
            }

            // Smallest chain lengths among sections that could not be synced; they become fallback
            // targets.
            int minReverseOffsetCnt = 99999999;
            int minCwOffsetCnt = 99999999;

            bool allBlendSectionsSynced = true;

            foreach (IwMTNBlendSection section in blendSections)
            {
                // Extension may fail partway, leaving a bad section with whatever lengths it
                // reached.
                SyncronizeBlendSection(section, cwTargetCount, ccwTargetCount);

                if (section.BadSection == true)
                {
                    allBlendSectionsSynced = false;

                    if(section.CcwEdges.Size < minReverseOffsetCnt)
                    {
                        minReverseOffsetCnt = section.CcwEdges.Size;
                    }
                    if (section.CwEdges.Size < minCwOffsetCnt)
                    {
                        minCwOffsetCnt = section.CwEdges.Size;
                    }
                }
            }

            // Retry with the shortest lengths the bad sections reached, provided both are at least
            // 1; BadSection is cleared first because SyncronizeBlendSection only ever sets it.
            if (allBlendSectionsSynced == false  && minReverseOffsetCnt >= 1 && minCwOffsetCnt >= 1)
            {

                allBlendSectionsSynced = true;

                foreach (IwMTNBlendSection section in blendSections)
                {
                    section.BadSection = false;
                    SyncronizeBlendSection(section, minReverseOffsetCnt, minCwOffsetCnt);

                    if (section.BadSection)
                    {
                        allBlendSectionsSynced = false;
                    }
                }

            }

            // Trimming by runs is tried only on lists with more than five sections.
            if (!allBlendSectionsSynced)
            {
                if (blendSections.Size > 5)
                {
                    // Bad sections at either end are removed first, then the list is cut to one
                    // contiguous good run.
                    while (blendSections.Size > 0 && blendSections.FirstElement.BadSection)
                    {
                        blendSections.RemoveAt(0);
                    }
                    while (blendSections.Size > 0 && blendSections.LastElement.BadSection)
                    {
                        blendSections.RemoveLast();
                    }
                    // Length of the leading run of good sections; it is kept if it meets
                    // MinBlendSectionCount.
                    int count = 0;
                    foreach (IwMTNBlendSection section in blendSections)
                    {
                        if (section.BadSection)
                            break;
                        count++;
                    }
                    if (count >= MeshToNurbs.MinBlendSectionCount)
                    {
                        blendSections.SetSize(count);
                    }
                    else
                    {
                        // Otherwise the trailing good run is measured and kept when long enough,
                        // by removing everything in front of it.
                        count = 0;
                        for (int n = blendSections.Size; n > 0; n--)
                        {
                            if (blendSections[n - 1].BadSection)
                                break;
                            count++;
                        }
                        if (count >= MeshToNurbs.MinBlendSectionCount)
                        {
                            int removeCount = blendSections.Size - count;
                            blendSections.RemoveAt(0, removeCount);
                        }
                    }
                }
            }

            // Any bad section left means the blend is not accepted on this run.
            bool foundBadSection = false;
            int d = 0;
            while ( d < blendSections.Size)
            {
                if (blendSections[d].BadSection)
                {
                    foundBadSection = true;
                }
                d++;
            }
            if(foundBadSection )
            {
                // Despite its name, this holds the start index of the current good run, with
                // 99999999 meaning no run is open; the loop keeps the first run that is long
                // enough and is followed by a bad section.
                int bestFirstBadSection = 99999999;
                int numSectionsAfterBadSection = 0;
                for (int n = 0; n < blendSections.Size; n++)
                {
                    if(blendSections[n].BadSection)
                    {
                        // Example with MinBlendSectionCount 3 and [G,G,B,G,G,G,B]: the first run
                        // has length 2 and is dropped; at index 6 the run 3..5 has length 3, so
                        // the list becomes those three sections.
                        if (bestFirstBadSection != 99999999)
                        {
                            if (numSectionsAfterBadSection >= MeshToNurbs.MinBlendSectionCount)
                            {
                                blendSections.SetSize(n);
                                blendSections.RemoveAt(0, bestFirstBadSection);
                                break;
                            }
                        }
                        // A bad section closes any open run whether or not it was kept.
                        bestFirstBadSection = 99999999;
                    }
                    else if( bestFirstBadSection == 99999999)
                    {
                        bestFirstBadSection = n;
                        numSectionsAfterBadSection = 1;
                    }
                    else
                    {
                        numSectionsAfterBadSection++;
                    }

                }
                // Even after trimming to a good run, a list that held a bad section is reported as
                // not a quality blend.
                HaveQualityBlend = false;
                return;
            }

            // Checks each neighbouring pair; at the first misaligned pair the part before it is
            // kept if long enough, otherwise it is dropped and scanning restarts from the new
            // front.
            for (int n = 1; n < blendSections.Size; n++)
            {
                if (!ValidAdjacentBlendSection(blendSections[n - 1], blendSections[n]))
                {
                    // With MinBlendSectionCount 3, a mismatch at n = 4 keeps sections 0 to 3; a
                    // mismatch at n = 2 removes sections 0 and 1.
                    if (n >= MeshToNurbs.MinBlendSectionCount)
                    {
                        blendSections.SetSize(n);
                        break;
                    }
                    blendSections.RemoveAt(0, n);
                    // Set to 0 so the loop's increment resumes at index 1 of the shortened list.
                    n = 0;
                }
            }

            // Safety check to avoid going outside blend
            if (blendSections.Size > 0)
            {
                // Only the first section is checked: if any of its ordered edges, or the face
                // across one, leaves a singular-quad composite face or sits on a boundary, that
                // section alone is removed.
                IwMTNBlendSection firstBlendSection = blendSections.FirstElement;
                IwTArray<IwPolyEdge> orderedEdges = new IwTArray<IwPolyEdge>();
                firstBlendSection.GetCCWOrderedEdges(orderedEdges);
                foreach (IwPolyEdge edge in orderedEdges)
                {
                    if (!MeshToNurbs.GetCompositeFaceOfFace(edge.PolyFace).IsSingularQuad() == true)
                    {
                        blendSections.RemoveFirst();
                        break;
                    }
                    IwPolyEdge radial = edge.Radial;

                    if (radial == null)
                    {
                        blendSections.RemoveFirst();
                        break;
                    }

                    IwPolyFace f = radial.PolyFace;
                    if (!MeshToNurbs.GetCompositeFaceOfFace(f).IsSingularQuad() == true)
                    {
                        blendSections.RemoveFirst();
                        break;

                    }

                }
            }

            // Enough sections remain: accept, then cut every chain to the shortest length found so
            // all sections have the same width.
            if (blendSections.Size >= MeshToNurbs.MinBlendSectionCount)
            {
                HaveQualityBlend = true;
                int minCwEdgesSize = 99999999;
                int minCcwEdgesSize = 99999999;
                foreach (IwMTNBlendSection section in blendSections)
                {
                    minCwEdgesSize = Math.Min(minCwEdgesSize, section.CwEdges.Size);
                    minCcwEdgesSize = Math.Min(minCcwEdgesSize, section.CcwEdges.Size);
                }

                // If every side has some section with no connectors, the common width would be
                // zero, so the blend is rejected.
                if (minCwEdgesSize == 0 && minCcwEdgesSize == 0)
                {
                    HaveQualityBlend = false;
                    return;
                }

                // Setting every chain to the minimum can only shorten lists, since no list is
                // shorter than the minimum.
                foreach (IwMTNBlendSection section in blendSections)
                {
                    section.CwEdges.SetSize(minCwEdgesSize);
                    section.CcwEdges.SetSize(minCcwEdgesSize);
                }
            }
        }

        /*****************************************
         * IwMTNBlendTracer::IsValidConnector
         * 
         * Verifies that a connector edge continues the blend smoothly.
         * 
         * assumptions:
         * 
         * a) if CW or CCW connectors exist, they start
         *    on the same vertex as the connector
         * b) all non-null parameters are the same polybrpe.
         * c) all additions of null parameters are possible.
         * 
         ****************************************/
        public bool IsValidConnector(IwPolyEdge cwToConnector, IwPolyEdge connector, IwPolyEdge ccwToConnector)
        {

            /* First check to see if the connector has valences appropriate
             * for its reverse directions. Typically they should be 4, but
             * we accept some other possibilities in certain circumstances.
             */

            bool requireReverseSmooth = false;
            // Each flag asks for an extra smoothness test on one end of the connector; a valence-4
            // vertex needs none, and valence 3 on a lamina connector is also let through.
            bool requireForwardSmooth = false;

            IwPolyEdge prevEdge = connector;

            /* Don't test on close to flat, laminar surfaces */

            int prevValence = prevEdge.StartVertex.Attr().valence;
            // Valence other than 4 at the start vertex requires the reverse test, except for
            // valence 3 when the connector is lamina.
            if(prevValence != 4)
            {
                if(prevValence != 3 || connector.IsLamina() == false)
                    requireReverseSmooth = true;
            }

            prevValence = prevEdge.EndVertex.Attr().valence;
            if(prevValence != 4)
            {
                if(prevValence != 3 || connector.IsLamina() == false)
                    requireForwardSmooth = true;
            }

            // The turn from the CW neighbour to the connector is measured in the tangent plane at
            // the connector's start vertex normal; a near-zero normal (squared length at most
            // 1e-24) skips the test instead of unitizing a zero vector.
            if(cwToConnector != null)
            {
                IwVector3d n3 = connector.Attr().startVertexNormal;
                if(n3.LengthSquared() > 1e-24)
                {
                    IwVector3d v0 = connector.CCWVector;
                    IwVector3d v1 = cwToConnector.CCWVector;
                    n3.Unitize();
                    v0 = v0.ProjectToPlane(n3);
                    v1 = v1.ProjectToPlane(n3);
                    // Larger than MaxEdgeAngleDeg means the chain bends too sharply to stay on one
                    // smooth blend.
                    if(v0.AngleBetweenInDegrees(v1) > MeshToNurbs.MaxEdgeAngleDeg)
                    {
                        return false;
                    }
                }
            }

            if(ccwToConnector != null)
            {
                // The CCW side uses the neighbour's own start vertex normal as the projection
                // plane.
                IwVector3d n3 = ccwToConnector.Attr().startVertexNormal;
                if(n3.LengthSquared() > 1e-24)
                {
                    IwVector3d v0 = connector.CCWVector;
                    IwVector3d v1 = ccwToConnector.CCWVector;
                    n3.Unitize();
                    v0 = v0.ProjectToPlane(n3);
                    v1 = v1.ProjectToPlane(n3);
                    if(v0.AngleBetweenInDegrees(v1) > MeshToNurbs.MaxEdgeAngleDeg)
                    {
                        return false;
                    }

                }
            }

            // Reverse test, with unprojected angles: the edge before the connector against the
            // matching edge across the radial, and the connector against its CW neighbour; a
            // missing radial or neighbour contributes an angle of 0.
            if (requireReverseSmooth)
            {
                IwVector3d v0 = connector.CWPolyEdge.CCWVector;
                double d0 = 0;
                double d1;
                if(connector.Radial != null)
                {
                    IwVector3d v1 = connector.Radial.CCWPolyEdge.CCWVector;
                    d0 = v0.AngleBetweenInDegrees(v1);
                }
                d1 = 0;
                if(cwToConnector != null)
                {
                    IwVector3d v1 = connector.CCWVector;
                    IwVector3d v2 = cwToConnector.CCWVector;
                    d1 = v1.AngleBetweenInDegrees(v2);
                }
                if(d0 > MeshToNurbs.MaxEdgeAngleDeg || d1 > MeshToNurbs.MaxEdgeAngleDeg)
                {
                    return false;
                }
            }

            // Forward test mirrors the reverse test at the end vertex, using the edge after the
            // connector and the CCW neighbour.
            if (requireForwardSmooth)
            {
                IwVector3d v0 = connector.CCWPolyEdge.CCWVector;
                double d0 = 0;
                double d1;
                if(connector.Radial != null)
                {
                    IwVector3d v1 = connector.Radial.CWPolyEdge.CCWVector;
                    d0 = v0.AngleBetweenInDegrees(v1);
                }
                d1 = 0;
                if(ccwToConnector != null)
                {
                    IwVector3d v1 = connector.CCWVector;
                    IwVector3d v2 = ccwToConnector.CCWVector;
                    d1 = v1.AngleBetweenInDegrees(v2);
                }
                if(d0 > MeshToNurbs.MaxEdgeAngleDeg || d1 > MeshToNurbs.MaxEdgeAngleDeg)
                {
                    return false;
                }
            }



            return true;
        }

        /// <summary>
        /// Collects the connector chains on both sides of an edge into ccwEdges and cwEdges,
        /// marking each edge it takes; returns false when the edge is already marked, lies outside
        /// a singular-quad face, has no usable connector on either side, or the vertices around it
        /// are not all valence 4.
        /// </summary>
        public bool FindAdjoiningBlendEdges(IwPolyEdge minCurvatureEdge, IwTArray<IwPolyEdge> ccwEdges, IwTArray<IwPolyEdge> cwEdges, IwMTNBlendSection previousSection)
        {
            // A marked edge was already used by this trace, which is how revisits are stopped; the
            // edge is marked before any test, so a rejected edge is not tried again.
            if (minCurvatureEdge.IsMarked())
                return false;
            minCurvatureEdge.Mark();

            // Both lists are cleared so callers may pass in used arrays.
            ccwEdges.ReSet();
            cwEdges.ReSet();

            if (!MeshToNurbs.GetCompositeFaceOfFace(minCurvatureEdge.PolyFace).IsSingularQuad() == true)
            {
                return false;
            }

            // CCW walk: each connector must be unmarked, pass IsValidConnector with the previous
            // connector, and lie in a singular-quad face whose fillet type is set and not
            // NotAFillet.
            IwPolyEdge ccwEdge = IwMeshToNurbs.GetCCWConnector(minCurvatureEdge);
            while (ccwEdge != null)
            {
                // Connectors are marked as they are reached, even when a later test rejects them.
                if (ccwEdge.IsMarked())
                    break;

                ccwEdge.Mark();

                IwPolyEdge prevEdge = null;
                if (ccwEdges.Size > 0)
                {
                    prevEdge = ccwEdges.LastElement;
                }

                if (!IsValidConnector(prevEdge, ccwEdge, null))
                {
                    break;
                }

                if (!MeshToNurbs.GetCompositeFaceOfFace(ccwEdge.PolyFace).IsSingularQuad() == true)
                {
                    break;
                }
                // The default enum value is treated like NotAFillet, so faces with no fillet type
                // assigned also end the chain.
                IwMTNQuadFilletType ccwFilletType = MeshToNurbs.GetCompositeFaceOfFace(ccwEdge.PolyFace).FilletType;
                if (ccwFilletType == IwMTNQuadFilletType.NotAFillet || ccwFilletType == default(IwMTNQuadFilletType))
                {
                    break;
                }

                // Compares the next edge in the connector's face with the adjoining edge in the
                // face across its radial, projected at e1's start vertex normal; a bend above
                // MaxEdgeAngleDeg + 15 degrees ends the chain.
                IwPolyEdge e1 = ccwEdge.CCWPolyEdge;
                IwPolyEdge e2 = ccwEdge.Radial;
                if (e2 != null)
                {
                    if (MeshToNurbs.GetCompositeFaceOfFace(e2.PolyFace).IsSingularQuad() == true)
                    {
                        IwPolyEdge e3 = e2.CWPolyEdge;
                        IwVector3d nStart = e1.Attr().startVertexNormal;
                        if (nStart.LengthSquared() > 1e-24)
                        {
                            nStart.Unitize();
                            if (e3.ProjectedAngleBetweenInDegrees(e1, nStart) > MeshToNurbs.MaxEdgeAngleDeg + 15)
                                break;
                        }
                    }
                }

                ccwEdges.Add(ccwEdge);
                
                // Checked after adding, so a chain holds at most 21 edges.
                if(ccwEdges.Size > 20)
                {
                    break;
                }

                // The next connector is found before the inflection test so the last two kept
                // edges and the candidate can be compared together.
                ccwEdge = IwMeshToNurbs.GetCCWConnector(ccwEdge);

                if (ccwEdge != null)
                {
                    if (ccwEdges.Size > 1)
                    {
                        // The walk stops where the chain of three edges changes its bending
                        // direction, so the chain stays on one side of the blend's curvature.
                        if (IwMeshToNurbs.DoEdgesInflect(
                            ccwEdges.NextToLastElement, 
                            ccwEdges.LastElement, 
                            ccwEdge))
                            break;
                    }
                }

            }

            // CW walk mirrors the CCW walk, passing the previous connector as the CCW neighbour
            // and testing inflection in reverse order.
            IwPolyEdge cwEdge = IwMeshToNurbs.GetCWConnector(minCurvatureEdge);
            
            while (cwEdge != null)
            {
                if (cwEdge.IsMarked())
                    break;

                cwEdge.Mark();

                IwPolyEdge nextEdge = null;
                if (cwEdges.Size > 0)
                {
                    nextEdge = cwEdges.LastElement;
                }

                if (!IsValidConnector(null, cwEdge, nextEdge))
                {
                    break;
                }

                if (!MeshToNurbs.GetCompositeFaceOfFace(cwEdge.PolyFace).IsSingularQuad())
                {
                    break;
                }

                IwMTNQuadFilletType cwFilletType = MeshToNurbs.GetCompositeFaceOfFace(cwEdge.PolyFace).FilletType;
                if (cwFilletType == IwMTNQuadFilletType.NotAFillet || cwFilletType == default(IwMTNQuadFilletType))
                {
                    break;
                }

                // For the CW side the projection normal is taken from e3, the edge across the
                // radial, rather than from e1.
                IwPolyEdge e1 = cwEdge.CWPolyEdge;
                IwPolyEdge e2 = cwEdge.Radial;
                if (e2 != null)
                {
                    if (MeshToNurbs.GetCompositeFaceOfFace(e2.PolyFace).IsSingularQuad())
                    {
                        IwPolyEdge e3 = e2.CCWPolyEdge;
                        IwVector3d nStart = e3.Attr().startVertexNormal;
                        if (nStart.LengthSquared() > 1e-24)
                        {
                            nStart.Unitize();
                            if (e3.ProjectedAngleBetweenInDegrees(e1, nStart) > MeshToNurbs.MaxEdgeAngleDeg + 15)
                                break;
                        }
                    }
                }

                cwEdges.Add(cwEdge);

                if (cwEdges.Size > 20)
                {
                    break;
                }

                cwEdge = IwMeshToNurbs.GetCWConnector(cwEdge);

                if (cwEdge != null)
                {
                    if (cwEdges.Size > 1)
                    {
                        if (IwMeshToNurbs.DoEdgesInflect(
                            cwEdge, 
                            cwEdges.LastElement, 
                            cwEdges.NextToLastElement))
                            break;
                    }
                }
            }

            // No connectors on either side means the edge does not sit in a blend.
            if (cwEdges.Size == 0)
            {
                if (ccwEdges.Size == 0)
                {
                    return false;
                }
            }

            // The edge's own two end vertices must be valence 4; otherwise the quad strip is
            // irregular right at the seed.
            if(minCurvatureEdge.GetStartVertexValence() != 4 ||
               minCurvatureEdge.CCWPolyEdge.GetStartVertexValence() != 4)
            {
                return false;
            }

            // The vertices on the far side of the quad decide whether each chain can be kept at
            // all: an irregular vertex there clears that side's chain.
            if(minCurvatureEdge.CCWPolyEdge.CCWPolyEdge.GetStartVertexValence() != 4)
            {
                ccwEdges.ReSet();
            }

            if(minCurvatureEdge.CWPolyEdge.GetStartVertexValence() != 4)
            {
                cwEdges.ReSet();
            }

            // Each chain is cut after the first edge whose far vertex is not valence 4, keeping
            // that edge: valences 4, 4, 5, 4 beyond three connectors keep the first three.
            int count = 0;
            foreach (IwPolyEdge ptr in ccwEdges)
            {
                count++;
                if(ptr.CCWPolyEdge.CCWPolyEdge.GetStartVertexValence() != 4)
                {
                    break;
                }
            }

            ccwEdges.SetSize(count);

            count = 0;
            foreach (IwPolyEdge ptr in cwEdges)
            {
                count++;
                if(ptr.CWPolyEdge.GetStartVertexValence() != 4)
                {
                    break;
                }
            }
            cwEdges.SetSize(count);

            // Checked again because the valence trimming may have emptied both chains.
            if(cwEdges.Size == 0)
            {
                if(ccwEdges.Size == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Draws the original mesh in black and then every section, if the section list exists.
        /// </summary>
        public void Draw()
        {
            Gfx.Black();
            MeshToNurbs.OrigMesh.Draw();
            if (blendSections != null)
            {
                foreach (IwMTNBlendSection mb in blendSections)
                    mb.Draw();
            }
        }

    }

}
