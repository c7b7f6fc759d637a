/*
 * Finds fillet-like strips on a quad mesh and stores them as ordered blend sections, each made of
 * a start edge plus runs of connector edges on its CCW and CW sides. The edge constructor builds
 * sections outward in both directions from a start edge using FindAdjoiningBlendEdges. It shares
 * one brep mark generation across the whole trace, so no edge is claimed twice.
 * SyncronizeBlendSections then evens out the side runs, drops bad or misaligned sections and sets
 * HaveQualityBlend. The corner constructor starts at a vertex and walks three quad strips outward
 * until a trace from the tightest-curvature edge reports a blend; it then checks each blend
 * against its mid vertex and collects the bounding edge rings into BlendCornerEdges.
 * CollectTriangleFilletFaces is a separate static flood fill over triangle faces.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Linq;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Holds the result of one trace: either a run of blend sections found from a start edge, or,
    /// for a corner, one section per direction plus the edge rings around the corner. All work
    /// happens in the constructors, and the flags tell callers whether the result can be used.
    /// </summary>
    internal class IwMTNBlendTracer
    {
        /// <summary>
        /// Sections in trace order. After the edge constructor, consecutive entries are one quad
        /// apart and index 0 is the furthest backward. After the corner constructor, slot i holds
        /// the blend found in direction i. Left null when the edge constructor returns before
        /// building its first section.
        /// </summary>
        internal IwTArray<IwMTNBlendSection> blendSections;
        /// <summary>
        /// Supplies composite-face lookups and the MaxEdgeAngleDeg and MinBlendSectionCount
        /// thresholds used throughout.
        /// </summary>
        internal IwMeshToNurbs MeshToNurbs { get; set; }
        /// <summary>
        /// Becomes true only in SyncronizeBlendSections, when at least MinBlendSectionCount
        /// sections survive and the shortest CW and CCW runs are not both empty.
        /// </summary>
        internal bool HaveQualityBlend { get; set; }
        /// <summary>
        /// Set by the corner constructor once three blends are found, and cleared again if a blend
        /// does not contain its own mid vertex.
        /// </summary>
        internal bool HaveQualityCorner { get; set; }
        /// <summary>
        /// Corner vertex given to the corner constructor; stays null for tracers built from an
        /// edge.
        /// </summary>
        internal IwPolyVertex m_blendCorner;
        internal IwPolyVertex BlendCorner { get => m_blendCorner; }
        /// <summary>
        /// Concatenation of the three final edge rings around the corner, assigned only when the
        /// corner constructor reaches its end.
        /// </summary>
        internal IwTArray<IwPolyEdge> m_blendCornerEdges;
        internal IwTArray<IwPolyEdge> BlendCornerEdges { get => m_blendCornerEdges; }

        /// <summary>
        /// Picks the edge in testEdges with the smallest original radius of curvature and runs a
        /// full edge trace from it. On a quality blend it returns that trace's first section. The
        /// nested tracer calls NewMark on the brep, so marks the caller relied on are reset.
        /// Example: radii 8, 3, 5 select index 1.
        /// </summary>
        bool my_edge_array_has_blend(IwTArray<IwPolyEdge> testEdges, out IwMTNBlendSection blendSection)
        {
            blendSection = null;
            // Starts above any expected radius so the first finite edge becomes the minimum.
            double minRoc = 1.7976931348623158e+307;
            int min_index = -1;
            for (int i = 0; i < testEdges.Size; i++)
            {
                double roc = testEdges[i].GetOrigEdgeRadiusOfCurvature();
                if (roc < minRoc)
                {
                    minRoc = roc;
                    min_index = i;
                }
            }
            IwMTNBlendTracer blendTracer = new IwMTNBlendTracer(testEdges[min_index], MeshToNurbs);
            if (blendTracer.HaveQualityBlend == true)
            {
                // Only the section at index 0 of the nested trace is returned.
                blendSection = blendTracer.blendSections[0];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the three direction rings outward one quad per step, up to maxSteps - 1 steps, and
        /// tests each direction that still lacks a blend after every step. blends,
        /// shoulstepOffInDir and stepOffDist are shared with the corner constructor and updated in
        /// place. error is set when a ring runs off the mesh, when it meets a start vertex whose
        /// valence is not 4, or when three blends are not found within the steps.
        /// </summary>
        void my_find_blends_around_corner (int maxSteps, IwTArray<IwPolyEdge>[] edgesInDir, bool[] shoulstepOffInDir, IwTArray<IwMTNBlendSection> blends, int[] stepOffDist, out bool error)
        {
            error = false;
            // Three blends already found on the seed rings, so no stepping is needed.
            if (blends.Size == 3)
                return;
            // Starts at 1 because the constructor already tested the seed rings; with maxSteps 4
            // this tests step distances 2, 3 and 4.
            for (int j = 1; j < maxSteps; j++)
            {
                for (int i = 0; i < 3; i++)
                {
                    IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
                    foreach (IwPolyEdge poly in edgesInDir[i])
                    {
                        if (poly.Radial == null)
                        {
                            error = true;
                            return;
                        }
                        // Radial followed by two CCW steps moves each edge to the opposite side of
                        // the neighbouring quad, pushing the ring one quad further out.
                        newEdges.Add(poly.Radial.CCWPolyEdge.CCWPolyEdge);
                    }
                    foreach (IwPolyEdge poly in newEdges)
                    {
                        // Every new ring must sit on regular valence-4 vertices; any other valence
                        // stops the corner search with an error.
                        if (poly.StartVertex.Attr().valence != 4)
                        {
                            error = true;
                            return;
                        }
                    }
                    // The previous ring is disposed once its successor is built.
                    edgesInDir[i].Dispose();
                    edgesInDir[i] = newEdges;
                }
                // Widens each ring by one edge at each end where a neighbouring face exists, so
                // each step adds up to two edges. A missing radial leaves that end unchanged.
                for (int i = 0; i < 3; i++)
                {
                    if (edgesInDir[i].LastElement.CWPolyEdge.Radial != null)
                        edgesInDir[i].Add(edgesInDir[i].LastElement.CWPolyEdge.Radial.CWPolyEdge);
                    if (edgesInDir[i][0].CCWPolyEdge.Radial != null)
                        edgesInDir[i].InsertAt(0, edgesInDir[i][0].CCWPolyEdge.Radial.CCWPolyEdge);
                }
                for (int i = 0; i < 3; i++)
                {
                    // Directions that already hold a blend are not retested, though their rings
                    // keep advancing with the others.
                    if (shoulstepOffInDir[i] == true && my_edge_array_has_blend(edgesInDir[i], out IwMTNBlendSection blendSection))
                    {
                        blends[i] = blendSection;
                        // Slot i is written into the capacity reserved by SetDataSize(3) and Size
                        // is raised separately. Size therefore counts the blends found rather than
                        // marking the last filled slot.
                        blends.SetSize(blends.Size + 1);
                        shoulstepOffInDir[i] = false;
                        // Records the distance at which the blend appeared: a blend found at j = 2
                        // gives a distance of 3.
                        stepOffDist[i] = j + 1;
                        if (blends.Size == 3) return;
                    }
                }
            }
            // Running out of steps with fewer than three blends counts as failure.
            if (blends.Size != 3)
                error = true;
        }

        /// <summary>
        /// Rebuilds the final rings from the original two-edge seed rings. Ring i is first pushed
        /// out stepOffDist[i] - 1 quads, then extended at its ends by the distances of its two
        /// neighbouring directions. Radials along these paths are dereferenced without null tests,
        /// so the region walked must have faces on both sides of every crossed edge.
        /// </summary>
        void my_step_from_corner (IwTArray<IwPolyEdge>[] edgesInDir, int[] stepOffDist, bool flip)
        {
            // Each ring advances only while j < stepOffDist[i] - 1. Example: distances {2, 3, 1}
            // move ring 0 once, ring 1 twice and ring 2 not at all.
            for (int j = 0; j < stepOffDist.Max(); j++)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (j < stepOffDist[i] - 1)
                    {
                        IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
                        foreach (IwPolyEdge poly in edgesInDir[i])
                        {
                            newEdges.Add(poly.Radial.CCWPolyEdge.CCWPolyEdge);
                        }
                        edgesInDir[i].Dispose();
                        edgesInDir[i] = newEdges;
                    }
                }
            }
            for (int i = 0; i < 3; i++)
            {
                // Neighbouring directions around the corner; for i = 0 these are 2 and 1. flip
                // swaps them to match the orientation chosen in the constructor.
                int cwDir = i > 0 ? i - 1 : 2;
                int ccwDir = i < 2 ? i + 1 : 0;
                if (flip == true)
                {
                    int temp = cwDir;
                    cwDir = ccwDir;
                    ccwDir = temp;
                }
                // Adds stepOffDist[cwDir] - 1 edges at the CW end and stepOffDist[ccwDir] - 1
                // edges at the CCW front. Example: distances {2, 3, 1}, i = 0, no flip: cwDir 2
                // adds none and ccwDir 1 adds two at the front, giving four edges.
                for (int j = 1; j < stepOffDist[cwDir]; j++)
                {
                    edgesInDir[i].Add(edgesInDir[i].LastElement.CWPolyEdge.Radial.CWPolyEdge);
                }
                for (int j = 1; j < stepOffDist[ccwDir]; j++)
                {
                    edgesInDir[i].InsertAt(0, edgesInDir[i][0].CCWPolyEdge.Radial.CCWPolyEdge);
                }
            }
        }

        /// <summary>
        /// Corner constructor. Tests a seed ring in each of three directions for a blend and steps
        /// outward until all three are found. It then checks that each blend includes its own mid
        /// vertex before widening the step-off distances and building the corner's edge rings. Any
        /// failure returns early with HaveQualityCorner false and BlendCornerEdges unset, leaving
        /// in blendSections whatever blends were found.
        /// </summary>
        internal IwMTNBlendTracer(IwPolyVertex corner, IwMeshToNurbs meshToNurbs)
        {
            bool drawIt = true;
            MeshToNurbs = meshToNurbs;
            m_blendCorner = corner;
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            // Only the first three starting edges are used, one per direction.
            corner.GetStartingPolyEdges(startingEdges);
            IwTArray<IwPolyEdge>[] edgesInDir = { new IwTArray<IwPolyEdge>(), new IwTArray<IwPolyEdge>(), new IwTArray<IwPolyEdge>() };
            bool flip = false;
            // Detects which way round the starting edges are ordered. The two branches pair each
            // edge's CCW edge with a different neighbour's second CCW edge, and flip is kept so
            // later code swaps CW and CCW neighbours to match.
            if (startingEdges[1].CWPolyEdge == startingEdges[0].Radial)
            {
                flip = true;
                edgesInDir[0].Add(startingEdges[0].CCWPolyEdge);
                edgesInDir[0].Add(startingEdges[1].CCWPolyEdge.CCWPolyEdge);

                edgesInDir[1].Add(startingEdges[1].CCWPolyEdge);
                edgesInDir[1].Add(startingEdges[2].CCWPolyEdge.CCWPolyEdge);

                edgesInDir[2].Add(startingEdges[2].CCWPolyEdge);
                edgesInDir[2].Add(startingEdges[0].CCWPolyEdge.CCWPolyEdge);

            }
            else
            {
                flip = false;
                edgesInDir[0].Add(startingEdges[0].CCWPolyEdge);
                edgesInDir[0].Add(startingEdges[2].CCWPolyEdge.CCWPolyEdge);

                edgesInDir[1].Add(startingEdges[1].CCWPolyEdge);
                edgesInDir[1].Add(startingEdges[0].CCWPolyEdge.CCWPolyEdge);

                edgesInDir[2].Add(startingEdges[2].CCWPolyEdge);
                edgesInDir[2].Add(startingEdges[1].CCWPolyEdge.CCWPolyEdge);

            }
            // Copies of the seed rings; edgesInDir is advanced and disposed during the search, and
            // the final rings are rebuilt from these.
            IwTArray<IwPolyEdge>[] edgesAtStart = new IwTArray<IwPolyEdge>[3];
            for (int i = 0; i < 3; i++)
            {
                edgesAtStart[i] = new IwTArray<IwPolyEdge>(edgesInDir[i]);
            }
            blendSections = new IwTArray<IwMTNBlendSection>();
            // shouldStepOff stays true for directions without a blend yet, and a stepOffDistance
            // of -1 means none was found.
            bool[] shouldStepOff = { true, true, true };
            int[] stepOffDistance = { -1, -1, -1 };
            // Reserves three slots while Size stays 0, so blends can be stored by direction index.
            blendSections.SetDataSize(3);
            for (int i = 0; i < 3; i++)
            {
                if (my_edge_array_has_blend(edgesInDir[i], out IwMTNBlendSection blendSection))
                {
                    blendSections[i] = blendSection;
                    blendSections.SetSize(blendSections.Size + 1);
                    shouldStepOff[i] = false;
                    // A blend on the seed ring itself has distance 1.
                    stepOffDistance[i] = 1;
                }
            }
            bool erroredOut = false;
            int maxSteps = 4;
            my_find_blends_around_corner(maxSteps, edgesInDir, shouldStepOff, blendSections, stepOffDistance, out erroredOut);
            if (erroredOut)
                return;
            // Reached only when all three blends exist.
            HaveQualityCorner = true;

            IwPolyVertex[] blendMids = new IwPolyVertex[3];
            for (int i = 0; i < 3; i++)
            {
                // Walks stepOffDistance[i] - 1 quads outward along direction i; the end vertex is
                // that blend's mid vertex. Example: a distance of 1 takes the end vertex of the
                // starting edge itself.
                IwPolyEdge poly = startingEdges[i];
                for (int j = 1; j < stepOffDistance[i]; j++)
                {
                    poly = poly.CCWPolyEdge.Radial.CCWPolyEdge;
                }
                blendMids[i] = poly.EndVertex;
            }
            // Displays the mesh, the sections and the three mid vertices in red, yellow and blue.
            if (drawIt)
            {
                MeshToNurbs.Draw(0);
                foreach (IwMTNBlendSection section in blendSections)
                {
                    section.Draw();
                }
                Gfx.Red(); blendMids[0].Draw();
                Gfx.Yellow(); blendMids[1].Draw();
                Gfx.Blue(); blendMids[2].Draw();
                Gfx.Show(false);
            }
            int[] stepsToBMidVertexCCW = new int[3];
            int[] stepsToBMidVertexCW = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // IncludesVertex also reports how many steps the vertex lies from the section
                // along its CCW and CW runs. A blend that does not contain its mid vertex fails
                // the corner.
                if (!blendSections[i].IncludesVertex(blendMids[i], out stepsToBMidVertexCCW[i], out stepsToBMidVertexCW[i]))
                {
                    HaveQualityCorner = false;
                    return;
                }
            }
            // Each distance grows to cover how far the neighbouring blends reach toward it.
            // Without flip, direction 0 reads the CCW count of blend 2 and the CW count of blend
            // 1; flip exchanges which side is read. Example: distances {2, 2, 2} with
            // stepsToBMidVertexCCW[2] = 3 and stepsToBMidVertexCW[1] = 1 make stepOffDistance[0]
            // equal 3.
            if (flip == false)
            {
                stepOffDistance[0] = Math.Max(stepOffDistance[0], Math.Max(stepsToBMidVertexCCW[2], stepsToBMidVertexCW[1]));
                stepOffDistance[1] = Math.Max(stepOffDistance[1], Math.Max(stepsToBMidVertexCCW[0], stepsToBMidVertexCW[2]));
                stepOffDistance[2] = Math.Max(stepOffDistance[2], Math.Max(stepsToBMidVertexCCW[1], stepsToBMidVertexCW[0]));
            }
            else
            {
                stepOffDistance[0] = Math.Max(stepOffDistance[0], Math.Max(stepsToBMidVertexCW[2], stepsToBMidVertexCCW[1]));
                stepOffDistance[1] = Math.Max(stepOffDistance[1], Math.Max(stepsToBMidVertexCW[0], stepsToBMidVertexCCW[2]));
                stepOffDistance[2] = Math.Max(stepOffDistance[2], Math.Max(stepsToBMidVertexCW[1], stepsToBMidVertexCCW[0]));
            }
            // Uses the saved seed rings, not edgesInDir, which was advanced during the search.
            my_step_from_corner(edgesAtStart, stepOffDistance, flip);
            if (drawIt)
            {
                MeshToNurbs.Draw(0);
                Gfx.Red(); blendMids[0].Draw();
                Gfx.Yellow(); blendMids[1].Draw();
                Gfx.Blue(); blendMids[2].Draw();
                Gfx.Red();
                for (int i = 0; i < 3; i++)
                {
                    foreach (IwPolyEdge polyEdge in edgesAtStart[i])
                        polyEdge.Draw();
                }
                Gfx.Show(false);
            }
            // Rings are stored in direction order 0, 1, 2.
            this.m_blendCornerEdges = new IwTArray<IwPolyEdge>();
            this.m_blendCornerEdges.Append(edgesAtStart[0]);
            this.m_blendCornerEdges.Append(edgesAtStart[1]);
            this.m_blendCornerEdges.Append(edgesAtStart[2]);
        }

        /// <summary>
        /// Grows a group of triangle faces from the face of startEdge across smooth, manifold,
        /// non-lamina edges. The first pass only accepts faces whose min and max radii of curvature
        /// lie within the given ratios of the start face's radii. The second pass drops that test.
        /// A first pass that gathers 10 or more faces is kept; otherwise the second pass runs, and
        /// fewer than 10 faces there leave the group empty.
        /// </summary>
        internal static void CollectTriangleFilletFaces (IwPolyEdge startEdge, IwMeshToNurbs meshToNurbs, double minCurvatureRatio, double maxCurvatureRatio, IwTArray<IwPolyFace> filletFaceGroup)
        {
            // Pass 0 applies the curvature test and pass 1 does not; the second pass runs only
            // when the first gathers too few faces.
            for (int i = 0; i < 2; i++)
            {
                filletFaceGroup.ReSet();
                IwTArray<IwPolyFace> polyFacesToSearch = new IwTArray<IwPolyFace>();
                IwPolyFace startFace = startEdge.PolyFace;
                startFace.GetMinMaxRadiusOfCurvature(out double absMinRoc, out double absMaxRoc);
                // Accepts values within a factor of the ratio on either side of the start face's
                // radius. Example: absMinRoc 5 with ratio 2 gives 2.5 to 10.
                IwExtent1d minRadousOfCurvatureRange = new IwExtent1d(absMinRoc / minCurvatureRatio, absMinRoc * minCurvatureRatio);
                IwExtent1d maxRadousOfCurvatureRange = new IwExtent1d(absMaxRoc / maxCurvatureRatio, absMaxRoc * maxCurvatureRatio);
                IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                // A fresh mark generation for each pass, so faces marked in the first pass can be
                // reached again in the second.
                startFace.PolyBrep.NewMark();
                polyFacesToSearch.Add(startFace);
                filletFaceGroup.Add(startFace);
                startFace.Mark();
                // Depth-first flood fill, using polyFacesToSearch as a stack.
                while (polyFacesToSearch.Size > 0)
                {
                    IwPolyFace face = polyFacesToSearch.LastElement;
                    polyFacesToSearch.RemoveLast();
                    // Faces with more than three outer edges are not expanded. Only the start face
                    // can be such a face, because other faces are added only when they have
                    // exactly three.
                    if (face.GetOuterLoopEdgesCount() > 3)
                        continue;
                    face.GetPolyEdges(polyEdges);
                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        if (polyEdge.IsLamina())
                            continue;
                        if (polyEdge.IsManifold() == false)
                            continue;
                        if (polyEdge.Attr().IsSmooth == false)
                            continue;
                        IwPolyEdge opposite = polyEdge.Radial;
                        if (opposite == null)
                            continue;
                        IwPolyFace newFace = opposite.PolyFace;
                        if (newFace == null)
                            continue;
                        if (newFace.IsMarked() == true)
                            continue;
                        // Marking happens before the triangle and curvature tests, so a rejected
                        // face is not examined again from another edge in the same pass.
                        newFace.Mark();
                        if (newFace.GetOuterLoopEdgesCount() == 3)
                        {
                            if (i == 0)
                            {
                                newFace.GetMinMaxRadiusOfCurvature(out double minRoc, out double maxRoc);
                                if (minRadousOfCurvatureRange.ContainsValue(minRoc) == false ||
                                    maxRadousOfCurvatureRange.ContainsValue(maxRoc) == false)
                                    continue;
                            }
                            polyFacesToSearch.Add(newFace);
                            filletFaceGroup.Add(newFace);
                        }
                    }
                }
                // With fewer than ten faces the group is cleared. After the first pass this moves
                // on to the second; after the second the loop ends with the group empty.
                if (filletFaceGroup.Size < 10)
                {
                    filletFaceGroup.ReSet();
                    continue;
                }
                return;
            }
        }

        /// <summary>
        /// Edge constructor. Builds a section at startEdge, traces further sections backward from
        /// the first section and then forward from the last, and finishes with
        /// SyncronizeBlendSections, which decides HaveQualityBlend. The early return for a start
        /// face whose composite face is not a singular quad leaves blendSections null.
        /// </summary>
        internal IwMTNBlendTracer(IwPolyEdge startEdge, IwMeshToNurbs meshToNurbs)
        {
            if (meshToNurbs.GetCompositeFaceOfFace(startEdge.PolyFace).IsSingularQuad() == false)
                return;
            bool drawIt = false;
            MeshToNurbs = meshToNurbs;
            IwTArray<IwPolyEdge> ccwEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> cwEdges = new IwTArray<IwPolyEdge>();
            // One mark generation covers the whole trace. FindAdjoiningBlendEdges marks every
            // start and connector edge it visits, so tracing stops on reaching edges already
            // claimed, such as when a closed loop returns to its start.
            startEdge.PolyBrep.NewMark();
            if (FindAdjoiningBlendEdges(startEdge, ccwEdges, cwEdges, null) == false)
            {
                HaveQualityBlend = false;
                return;
            }
            this.blendSections = new IwTArray<IwMTNBlendSection>();
            blendSections.Add(new IwMTNBlendSection(startEdge, ccwEdges, cwEdges));
            bool stopped = false;
            bool stoppedNoError = false;
            // stopped is never set, so each loop ends only through a break.
            while (stopped == false)
            {
                IwMTNBlendSection lastTracedSection = this.blendSections[0];
                // Backward step: across to the opposite edge of the first section's quad, then
                // into the neighbouring face; each new section is inserted at index 0.
                IwPolyEdge nextStartEdge = lastTracedSection.StartEdge.CCWPolyEdge.CCWPolyEdge.Radial;
                // Stops at a boundary, at an edge already traced, or when the next face is not
                // part of a singular quad.
                if (nextStartEdge == null || nextStartEdge.IsMarked() || MeshToNurbs.GetCompositeFaceOfFace(nextStartEdge.PolyFace).IsSingularQuad() == false)
                    break;
                ccwEdges = new IwTArray<IwPolyEdge>();
                cwEdges = new IwTArray<IwPolyEdge>();
                if (FindAdjoiningBlendEdges(nextStartEdge, ccwEdges, cwEdges, lastTracedSection) == false)
                {
                    // Records that the backward trace ended on a section FindAdjoiningBlendEdges
                    // refused; this is used below to drop the outermost backward section.
                    stoppedNoError = true;
                    break;
                }
                IwMTNBlendSection newSection = new IwMTNBlendSection(nextStartEdge, ccwEdges, cwEdges);
                this.blendSections.InsertAt(0, newSection);
                if (drawIt)
                {
                    Core.Gfx.Erase(); meshToNurbs.Draw(0);
                    Draw();
                    Gfx.Draw(false);
                    Draw();
                }
            }
            stopped = false;
            while (stopped == false)
            {
                IwMTNBlendSection lastTracedSection = this.blendSections.LastElement;
                if (lastTracedSection.StartEdge.Radial == null)
                    break;
                // Forward step: through the last section's start edge into the neighbouring face,
                // then to that face's opposite edge; new sections are appended.
                IwPolyEdge nextEdge = lastTracedSection.StartEdge.Radial.CCWPolyEdge.CCWPolyEdge;
                if (nextEdge.IsMarked() || MeshToNurbs.GetCompositeFaceOfFace(nextEdge.PolyFace).IsSingularQuad() == false)
                    break;
                ccwEdges = new IwTArray<IwPolyEdge>();
                cwEdges = new IwTArray<IwPolyEdge>();
                if (FindAdjoiningBlendEdges(nextEdge, ccwEdges, cwEdges, lastTracedSection) == false)
                    break;
                IwMTNBlendSection newSection = new IwMTNBlendSection(nextEdge, ccwEdges, cwEdges);
                blendSections.Add(newSection);
                if (drawIt)
                {
                    Core.Gfx.Erase(); meshToNurbs.Draw(0);
                    Draw();
                    Gfx.Draw(false);
                    Draw();
                }
            }
            // When the backward trace ended on a refused section, the outermost section at that
            // end is removed, unless it is the only one.
            if (stoppedNoError && blendSections.Size > 1)
                blendSections.RemoveAt(0);
            // Sets HaveQualityBlend and may trim both the section list and each section's edge
            // runs.
            SyncronizeBlendSections();
        }

        /// <summary>
        /// Mean of each section's TraversalAngleDeg, or 0 with no sections. Example: 30 and 50 give
        /// 40.
        /// </summary>
        internal double GetAverageSectionTraversalAngleDeg()
        {
            double angle = 0d;
            if (blendSections.Size == 0)
                return 0;
            foreach (IwMTNBlendSection section in blendSections)
            {
                angle = angle + section.TraversalAngleDeg();
            }
            return angle / blendSections.Size;

        }
        /// <summary>
        /// Checks that section2 is one forward step from section1 at each shared index. Stepping
        /// edge i of a run through its radial and two CCW edges must land on edge i of the same run
        /// in section2. Entries beyond the shorter run are not compared, and a missing radial fails
        /// the check.
        /// </summary>
        internal bool ValidAdjacentBlendSection(IwMTNBlendSection section1, IwMTNBlendSection section2)
        {
            int minCCWSize = Math.Min(section1.CcwEdges.Size, section2.CcwEdges.Size);
            for (int i = 0; i < minCCWSize; i++)
            {
                IwPolyEdge ccwEdge1 = section1.CcwEdges[i];
                IwPolyEdge ccwEdge2 = section2.CcwEdges[i];
                if (ccwEdge1.Radial == null || ccwEdge1.Radial.CCWPolyEdge.CCWPolyEdge != ccwEdge2)
                    return false;
            }
            int minCWSize = Math.Min(section1.CwEdges.Size, section2.CwEdges.Size);
            for (int i = 0; i < minCWSize; i++)
            {
                IwPolyEdge cwEdge1 = section1.CwEdges[i];
                IwPolyEdge cwEdge2 = section2.CwEdges[i];
                if (cwEdge1.Radial == null || cwEdge1.Radial.CCWPolyEdge.CCWPolyEdge != cwEdge2)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Trims or extends one section's CCW and CW runs toward the given counts. Extension
        /// follows connectors from the run's last edge, or from StartEdge when the run is empty. A
        /// null connector, one failing IsValidConnector, or a face outside a singular quad sets
        /// BadSection. An irregular vertex only stops growth, so a run can stay shorter than asked
        /// without the section being marked bad.
        /// </summary>
        internal void SyncronizeBlendSection (IwMTNBlendSection blendSection, int CCWCount, int CWCount)
        {
            if (blendSection.CcwEdges.Size > CCWCount)
                blendSection.CcwEdges.SetSize(CCWCount);
            while (blendSection.CcwEdges.Size < CCWCount)
            {
                IwPolyEdge ccwToPoly = blendSection.StartEdge;
                if (blendSection.CcwEdges.Size > 0)
                    ccwToPoly = blendSection.CcwEdges.LastElement;
                IwPolyEdge ccwPolyEdge = IwMeshToNurbs.GetCCWConnector(ccwToPoly);
                if (ccwPolyEdge == null)
                {
                    blendSection.BadSection = true;
                    break;
                }
                // For CCW growth the previous edge is passed as the CW neighbour, as in
                // FindAdjoiningBlendEdges.
                if (IsValidConnector(ccwToPoly, ccwPolyEdge, null) == false)
                {
                    blendSection.BadSection = true;
                    break;
                }
                if (MeshToNurbs.GetCompositeFaceOfFace(ccwPolyEdge.PolyFace).IsSingularQuad() == false)
                {
                    blendSection.BadSection = true;
                    break;
                }
                // The new connector is kept only when the start vertex of its CW edge is regular.
                if (ccwPolyEdge.CWPolyEdge.GetStartVertexValence() != 4)
                    break;
                blendSection.CcwEdges.Add(ccwPolyEdge);
            }
            if (blendSection.CwEdges.Size > CWCount)
                blendSection.CwEdges.SetSize(CWCount);
            while (blendSection.CwEdges.Size < CWCount)
            {
                IwPolyEdge cwToPoly = blendSection.StartEdge;
                if (blendSection.CwEdges.Size > 0)
                    cwToPoly = blendSection.CwEdges.LastElement;
                IwPolyEdge cwPolyEdge = IwMeshToNurbs.GetCWConnector(cwToPoly);
                if (cwPolyEdge == null)
                {
                    blendSection.BadSection = true;
                    break;
                }
                // For CW growth the previous edge is passed as the CCW neighbour.
                if (IsValidConnector(null, cwPolyEdge, cwToPoly) == false)
                {
                    blendSection.BadSection = true;
                    break;
                }
                if (MeshToNurbs.GetCompositeFaceOfFace(cwPolyEdge.PolyFace).IsSingularQuad() == false)
                {
                    blendSection.BadSection = true;
                    break;
                }
                // For CW growth the vertex checked is the start of the connector's second CCW
                // edge.
                if (cwPolyEdge.CCWPolyEdge.CCWPolyEdge.GetStartVertexValence() != 4)
                    break;
                blendSection.CwEdges.Add(cwPolyEdge);
            }
        }

        /// <summary>
        /// Brings all sections to common side-run lengths and keeps the largest usable stretch. It
        /// sets target lengths from the average run sizes and grows or trims every section to them,
        /// retrying with smaller targets when some fail. It then cuts bad sections, cuts at the
        /// first pair that is not adjacent, checks the first section's faces, and finally cuts all
        /// runs to their minimum. Needs at least one section, since the averages divide by the
        /// count.
        /// </summary>
        internal void SyncronizeBlendSections()
        {
            HaveQualityBlend = false;
            double averageCW = 0;
            double averageCCW = 0;
            int minCW = 99999999;
            int maxCW = 0;
            int minCCW = 99999999;
            int maxCCW = 0;
            foreach (IwMTNBlendSection section in this.blendSections)
            {
                int ccwSize = section.CcwEdges.Size;
                int cwSize = section.CwEdges.Size;
                averageCCW = averageCCW + ccwSize;
                averageCW = averageCW + cwSize;
                minCW = Math.Min(minCW, cwSize);
                maxCW = Math.Max(maxCW, cwSize);
                minCCW = Math.Min(minCCW, ccwSize);
                maxCCW = Math.Max(maxCCW, ccwSize);
            }
            averageCCW = averageCCW / this.blendSections.Size;
            averageCW = averageCW / this.blendSections.Size;
            // The average plus 0.1 is truncated, so 1.95 becomes 2 but 1.8 stays 1.
            int avgMinCCW = (int)Math.Truncate(averageCCW + .1);
            int avgMinCW = (int)Math.Truncate(averageCW + .1);
            // When sizes differ by exactly one, the larger is used. Example: sizes 2, 2, 3 average
            // 2.33, which truncates to 2, but the spread of one makes the target 3.
            if (maxCCW - minCCW == 1)
                avgMinCCW = maxCCW;
            if (maxCW - minCW == 1)
                avgMinCW = maxCW;
            // No connectors on either side means no blend.
            if (avgMinCCW == 0 && avgMinCW == 0)
            {
                HaveQualityBlend = false;
                return;
            }
            // A blend with connectors on one side only is accepted only when its sections turn, on
            // average, by at least MaxEdgeAngleDeg.
            if (avgMinCCW == 0 || avgMinCW == 0)
            {
                if (GetAverageSectionTraversalAngleDeg() < MeshToNurbs.MaxEdgeAngleDeg)
                {
                    HaveQualityBlend = false;
                    return;
                }
            }
            // Smallest run lengths reached by sections marked bad; these become lower targets for
            // a second attempt.
            int minBadSectionCCW = 99999999;
            int minBadSectionCW = 99999999;
            bool anyBadSections = false;
            foreach (IwMTNBlendSection section in blendSections)
            {
                SyncronizeBlendSection(section, avgMinCCW, avgMinCW);
                if (section.BadSection == true)
                {
                    anyBadSections = true;
                    minBadSectionCCW = Math.Min(minBadSectionCCW, section.CcwEdges.Size);
                    minBadSectionCW = Math.Min(minBadSectionCW, section.CwEdges.Size);
                }
            }
            // Every section is cleared and resynchronised to those smaller counts, which mostly
            // trims runs; sections that still fail stay bad.
            if (anyBadSections == true && minBadSectionCCW >= 1 && minBadSectionCW >= 1) // try to sneak in just a little more nodes
            {
                anyBadSections = false;
                foreach (IwMTNBlendSection section in blendSections)
                {
                    section.BadSection = false;
                    SyncronizeBlendSection(section, minBadSectionCCW, minBadSectionCW);
                    if (section.BadSection == true)
                    {
                        anyBadSections = true;
                    }
                }
            }
            // With more than five sections, bad ones are stripped from both ends. The leading good
            // run is then kept if it has at least MinBlendSectionCount sections; otherwise the
            // trailing good run is kept if it is long enough. Example: eight sections, bad at 0
            // and 4, minimum 3: stripping the front leaves a bad section at index 3, so the first
            // three are kept.
            if (anyBadSections && blendSections.Size > 5)
            {
                while (blendSections.Size > 0 && blendSections.FirstElement.BadSection)
                    blendSections.RemoveAt(0);
                while (blendSections.Size > 0 && blendSections.LastElement.BadSection)
                    blendSections.RemoveLast();
                int count = 0;
                foreach (IwMTNBlendSection section in blendSections)
                {
                    if (section.BadSection)
                        break;
                    count++;
                }
                if (count >= MeshToNurbs.MinBlendSectionCount)
                    blendSections.SetSize(count);
                else
                {
                    count = 0;
                    for (int i = blendSections.Size; i > 0; i--)
                    {
                        if (blendSections[i - 1].BadSection)
                            break;
                        count++;
                    }
                    if (count >= MeshToNurbs.MinBlendSectionCount)
                        blendSections.RemoveAt(0, blendSections.Size - count);
                }
            }
            bool haveBadSections = false;
            for (int i = 0; i < blendSections.Size; i++)
            {
                if (blendSections[i].BadSection)
                    haveBadSections = true;
            }
            // Any bad section still present makes the blend fail. Before returning, the list is
            // cut to the first good run of at least MinBlendSectionCount sections that ends at a
            // bad one. Example with a minimum of 3: good, good, bad, good, good, good, bad keeps
            // sections 3 to 5.
            if (haveBadSections)
            {
                int startBlendingAt = 99999999;
                int count = 0;
                for (int i = 0; i < blendSections.Size; i++)
                {
                    if (blendSections[i].BadSection)
                    {
                        // A bad section ends the current good run; a run that is too short is
                        // abandoned and the search continues.
                        if (startBlendingAt != 99999999 && count >= MeshToNurbs.MinBlendSectionCount)
                        {
                            blendSections.SetSize(i);
                            blendSections.RemoveAt(0, startBlendingAt);
                            break;
                        }
                        else
                            startBlendingAt = 99999999;
                    }
                    else
                    {
                        if (startBlendingAt == 99999999)
                        {
                            startBlendingAt = i;
                            count = 1;
                        }
                        else
                        {
                            count++;
                        }
                    }
                }
                HaveQualityBlend = false;
                return;
            }
            // Cuts at the first pair that fails ValidAdjacentBlendSection. If at least
            // MinBlendSectionCount sections precede the break they are kept; otherwise they are
            // removed and the scan restarts. Example with a minimum of 3: a break at i = 1 drops
            // one section and rescans, and a later break at i = 4 keeps four.
            for (int i = 1; i < blendSections.Size; i++)
            {
                if (ValidAdjacentBlendSection(blendSections[i - 1], blendSections[i]) == false)
                {
                    if (i >= MeshToNurbs.MinBlendSectionCount)
                    {
                        blendSections.SetSize(i);
                        break;
                    }
                    else
                    {
                        blendSections.RemoveAt(0, i);
                        // Set to 0 so the loop increment resumes at the pair (0, 1).
                        i = 0;
                    }
                }
            }
            // The first section is dropped once if any of its CCW-ordered edges lies on a
            // boundary, or if that edge's face or the face across it is outside a singular quad.
            if (blendSections.Size > 0)
            {
                IwMTNBlendSection firstBlendSection = blendSections.FirstElement;
                IwTArray<IwPolyEdge> polylist = new IwTArray<IwPolyEdge>();
                firstBlendSection.GetCCWOrderedEdges(polylist);
                foreach (IwPolyEdge polyEdge in polylist)
                {
                    if (MeshToNurbs.GetCompositeFaceOfFace(polyEdge.PolyFace).IsSingularQuad() == false)
                    {
                        blendSections.RemoveFirst();
                        break;
                    }
                    IwPolyEdge oposite = polyEdge.Radial;
                    if (oposite == null)
                    {
                        blendSections.RemoveFirst();
                        break;
                    }
                    IwPolyFace oposFace = oposite.PolyFace;
                    if (MeshToNurbs.GetCompositeFaceOfFace(oposFace).IsSingularQuad() == false)
                    {
                        blendSections.RemoveFirst();
                        break;
                    }
                }
            }
            // Below MinBlendSectionCount, HaveQualityBlend stays false from the start of the
            // method.
            if (blendSections.Size >= MeshToNurbs.MinBlendSectionCount)
            {
                HaveQualityBlend = true;
                int minCW2 = 99999999;
                int minCCW2 = 99999999;
                foreach (IwMTNBlendSection section in blendSections)
                {
                    minCW2 = Math.Min(minCW2, section.CwEdges.Size);
                    minCCW2 = Math.Min(minCCW2, section.CcwEdges.Size);
                }
                // When the shortest CW run and the shortest CCW run are both empty, equalising
                // would leave no connectors at all.
                if (minCW2 == 0 && minCCW2 == 0)
                {
                    HaveQualityBlend = false;
                    return;
                }
                // Both runs of every section are cut to the shortest run of their side, so all
                // sections share one shape. Example: CW sizes 3, 2, 3 all become 2.
                foreach (IwMTNBlendSection section in blendSections)
                {
                    section.CwEdges.SetSize(minCW2);
                    section.CcwEdges.SetSize(minCCW2);
                }
            }
        }

        /// <summary>
        /// Decides whether connector may extend a run, given its previous edge on the CW side
        /// (cwToConnector) or the CCW side (ccwToConnector). The angle to the previous edge,
        /// projected into the plane normal to a vertex normal, must not exceed MaxEdgeAngleDeg.
        /// Ends at irregular vertices (spokes) add unprojected angle tests.
        /// </summary>
        internal bool IsValidConnector(IwPolyEdge cwToConnector, IwPolyEdge connector, IwPolyEdge ccwToConnector)
        {
            IwPolyEdge edge = connector;
            // A spoke end is a vertex whose valence is not 4, except valence 3 on a lamina
            // connector, which counts as regular. Example: valence 5 sets the flag, while valence
            // 3 on a boundary connector does not.
            bool cwSpoke = false;
            bool ccwSpoke = false;
            int val = edge.StartVertex.Attr().valence;
            if (val != 4)
            {
                if (val != 3 || connector.IsLamina() == false)
                {
                    cwSpoke = true;
                }
            }
            val = edge.EndVertex.Attr().valence;
            if (val != 4)
            {
                if (val != 3 || connector.IsLamina() == false)
                    ccwSpoke = true;
            }
            if (cwToConnector != null)
            {
                IwVector3d nrm = connector.Attr().startVertexNormal;
                // A near-zero normal (squared length at most 1e-24) cannot define a plane, so this
                // test is skipped.
                if (nrm.LengthSquared() > 1e-24)
                {
                    IwVector3d edgeVec = connector.CCWVector;
                    IwVector3d otherEdgeVec = cwToConnector.CCWVector;
                    nrm.Unitize();
                    edgeVec = edgeVec.ProjectToPlane(nrm);
                    otherEdgeVec = otherEdgeVec.ProjectToPlane(nrm);
                    if (edgeVec.AngleBetweenInDegrees(otherEdgeVec) > MeshToNurbs.MaxEdgeAngleDeg)
                        return false;
                }
            }
            if (ccwToConnector != null)
            {
                // Here the normal comes from ccwToConnector's start vertex rather than from the
                // connector's.
                IwVector3d nrm = ccwToConnector.Attr().startVertexNormal;
                if (nrm.LengthSquared() > 1e-24)
                {
                    IwVector3d edgeVec = connector.CCWVector;
                    IwVector3d otherEdgeVec = ccwToConnector.CCWVector;
                    nrm.Unitize();
                    edgeVec = edgeVec.ProjectToPlane(nrm);
                    otherEdgeVec = otherEdgeVec.ProjectToPlane(nrm);
                    if (edgeVec.AngleBetweenInDegrees(otherEdgeVec) > MeshToNurbs.MaxEdgeAngleDeg)
                        return false;
                }
            }
            // dot1 and dot2 hold angles in degrees. dot1 compares the connector's CW edge with the
            // matching edge across its radial, and dot2 compares the connector with cwToConnector.
            // A missing radial or neighbour leaves its angle at 0, which passes.
            if (cwSpoke)
            {
                IwVector3d next = connector.CWPolyEdge.CCWVector;
                double dot1 = 0;
                if (connector.Radial != null)
                {
                    IwVector3d radial = connector.Radial.CCWPolyEdge.CCWVector;
                    dot1 = next.AngleBetweenInDegrees(radial);
                }
                double dot2 = 0;
                if (cwToConnector != null)
                {
                    IwVector3d tan = connector.CCWVector;
                    IwVector3d prev = cwToConnector.CCWVector;
                    dot2 = tan.AngleBetweenInDegrees(prev);
                }
                if (dot1 > MeshToNurbs.MaxEdgeAngleDeg || dot2 > MeshToNurbs.MaxEdgeAngleDeg)
                    return false;
            }
            // Mirror of the CW spoke test, using the connector's CCW edge and the radial's CW
            // edge.
            if (ccwSpoke == true)
            {
                IwVector3d next = connector.CCWPolyEdge.CCWVector;
                double dot1 = 0;
                if (connector.Radial != null)
                {
                    IwVector3d radial = connector.Radial.CWPolyEdge.CCWVector;
                    dot1 = next.AngleBetweenInDegrees(radial);
                }
                double dot2 = 0;
                if (ccwToConnector != null)
                {
                    IwVector3d tan = connector.CCWVector;
                    IwVector3d prev = ccwToConnector.CCWVector;
                    dot2 = tan.AngleBetweenInDegrees(prev);
                }
                if (dot1 > MeshToNurbs.MaxEdgeAngleDeg || dot2 > MeshToNurbs.MaxEdgeAngleDeg)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Collects the connector runs on both sides of a start edge. Each side follows
        /// GetCCWConnector or GetCWConnector from edge to edge, marking every candidate. A side
        /// stops at a marked edge, a failed IsValidConnector, a face that is not a fillet-typed
        /// non-cylinder singular quad, a sharp turn against the radial face, more than twenty
        /// edges, or an inflection. Both runs are then cut at irregular vertices. Returns false
        /// when the start edge was already marked or both runs end up empty.
        /// </summary>
        internal bool FindAdjoiningBlendEdges(IwPolyEdge minCurvatureEdge, IwTArray<IwPolyEdge> ccwEdges, IwTArray<IwPolyEdge> cwEdges, IwMTNBlendSection previousSection)
        {
            if (minCurvatureEdge.IsMarked())
                return false; // already traced this PolyWire
            // Marking happens before the checks, so a start edge that fails still counts as traced
            // for the rest of this mark generation.
            minCurvatureEdge.Mark();
            ccwEdges.ReSet();
            cwEdges.ReSet();
            if (MeshToNurbs.GetCompositeFaceOfFace(minCurvatureEdge.PolyFace).IsSingularQuad() == false)
                return false;
            IwPolyEdge ccwPotential = IwMeshToNurbs.GetCCWConnector(minCurvatureEdge);
            while (ccwPotential != null)
            {
                if (ccwPotential.IsMarked())
                    break;
                // Candidates are marked before validation, so a rejected one also blocks later
                // traces in the same generation.
                ccwPotential.Mark();
                IwPolyEdge prevEdge = null;
                if (ccwEdges.Size > 0)
                    prevEdge = ccwEdges.LastElement;
                if (IsValidConnector(prevEdge, ccwPotential, null) == false)
                    break;
                if (MeshToNurbs.GetCompositeFaceOfFace(ccwPotential.PolyFace).IsSingularQuad() == false)
                    break;
                IwMTNQuadFilletType filletType = MeshToNurbs.GetCompositeFaceOfFace(ccwPotential.PolyFace).FilletType;
                if (filletType == IwMTNQuadFilletType.NotAFillet || filletType == IwMTNQuadFilletType.Cylinder)
                    break;
                IwPolyEdge ccwToPoly = ccwPotential.CCWPolyEdge;
                IwPolyEdge radial = ccwPotential.Radial;
                // When the face across the candidate is also a singular quad, the angle between
                // that face's CW edge and the candidate's CCW edge is measured about the normal at
                // the CCW edge's start vertex. It may exceed MaxEdgeAngleDeg by up to 15 degrees.
                if (radial != null && MeshToNurbs.GetCompositeFaceOfFace(radial.PolyFace).IsSingularQuad())
                {
                    IwPolyEdge dexter = radial.CWPolyEdge;
                    IwVector3d nrm = ccwToPoly.Attr().startVertexNormal;
                    if (nrm.LengthSquared() > 1e-24)
                    {
                        nrm.Unitize();
                        double ang = dexter.ProjectedAngleBetweenInDegrees(ccwToPoly, nrm);
                        if (ang > MeshToNurbs.MaxEdgeAngleDeg + 15)
                            break;
                    }
                }
                ccwEdges.Add(ccwPotential);
                // The check follows the Add, so a run holds at most 21 edges.
                if (ccwEdges.Size > 20)
                    break;
                ccwPotential = IwMeshToNurbs.GetCCWConnector(ccwPotential);
                if (ccwPotential != null)
                {
                    // The inflection test needs the last two run edges plus the next candidate, so
                    // it starts once two edges are collected.
                    if (ccwEdges.Size > 1 && IwMeshToNurbs.DoEdgesInflect(ccwEdges.NextToLastElement, ccwEdges.LastElement, ccwPotential))
                        break;
                }
            }
            IwPolyEdge cwPotential = IwMeshToNurbs.GetCWConnector(minCurvatureEdge);
            while (cwPotential != null)
            {
                if (cwPotential.IsMarked())
                    break;
                cwPotential.Mark();
                IwPolyEdge prevEdge = null;
                if (cwEdges.Size > 0)
                    prevEdge = cwEdges.LastElement;
                if (IsValidConnector(null, cwPotential, prevEdge) == false)
                    break;
                if (MeshToNurbs.GetCompositeFaceOfFace(cwPotential.PolyFace).IsSingularQuad() == false)
                    break;
                IwMTNQuadFilletType filletType = MeshToNurbs.GetCompositeFaceOfFace(cwPotential.PolyFace).FilletType;
                if (filletType == IwMTNQuadFilletType.NotAFillet || filletType == IwMTNQuadFilletType.Cylinder)
                    break;
                IwPolyEdge cwToPoly = cwPotential.CWPolyEdge;
                IwPolyEdge radial = cwPotential.Radial;
                if (radial != null && MeshToNurbs.GetCompositeFaceOfFace(radial.PolyFace).IsSingularQuad())
                {
                    IwPolyEdge dexter = radial.CCWPolyEdge;
                    // The CW side takes its normal from the radial's CCW edge rather than from the
                    // candidate's neighbour.
                    IwVector3d nrm = dexter.Attr().startVertexNormal;
                    if (nrm.LengthSquared() > 1e-24)
                    {
                        nrm.Unitize();
                        double ang = dexter.ProjectedAngleBetweenInDegrees(cwToPoly, nrm);
                        if (ang > MeshToNurbs.MaxEdgeAngleDeg + 15)
                            break;
                    }
                }
                cwEdges.Add(cwPotential);
                if (cwEdges.Size > 20)
                    break;
                cwPotential = IwMeshToNurbs.GetCWConnector(cwPotential);
                if (cwPotential != null)
                {
                    // Edges are passed to DoEdgesInflect in the reverse order of the CCW side.
                    if (cwEdges.Size > 1 && IwMeshToNurbs.DoEdgesInflect(cwPotential, cwEdges.LastElement, cwEdges.NextToLastElement))
                        break;
                }
            }
            if (cwEdges.Size == 0 && ccwEdges.Size == 0)
                return false;
            // The start edge's start vertex and the start vertex of its CCW edge must both be
            // regular; otherwise the section is refused.
            if (minCurvatureEdge.GetStartVertexValence() != 4 ||
                minCurvatureEdge.CCWPolyEdge.GetStartVertexValence() != 4)
                return false;
            // An irregular vertex next to the start edge discards a whole side: the start of its
            // second CCW edge for the CCW run, and the start of its CW edge for the CW run.
            if (minCurvatureEdge.CCWPolyEdge.CCWPolyEdge.GetStartVertexValence() != 4)
                ccwEdges.ReSet();
            if (minCurvatureEdge.CWPolyEdge.GetStartVertexValence() != 4)
                cwEdges.ReSet();
            // Keeps edges up to and including the first one whose checked vertex is irregular.
            // Example: checked valences 4, 4, 5, 4 keep three edges.
            int count = 0;
            foreach (IwPolyEdge polyEdge in ccwEdges)
            {
                count++;
                if (polyEdge.CCWPolyEdge.CCWPolyEdge.GetStartVertexValence() != 4)
                    break;
            }
            ccwEdges.SetSize(count);
            count = 0;
            foreach (IwPolyEdge polyEdge in cwEdges)
            {
                count++;
                if (polyEdge.CWPolyEdge.GetStartVertexValence() != 4)
                    break;
            }
            cwEdges.SetSize(count);
            // The cuts above can empty both runs, which refuses the section.
            if (cwEdges.Size == 0 && ccwEdges.Size == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Draws the original mesh in black and then every traced section, if any.
        /// </summary>
        internal void Draw()
        {
            Gfx.Black();
            MeshToNurbs.OrigMesh.Draw();
            if (blendSections != null)
            {
                foreach (IwMTNBlendSection section in blendSections)
                {
                    section.Draw();
                }
            }
        }
    }
}
