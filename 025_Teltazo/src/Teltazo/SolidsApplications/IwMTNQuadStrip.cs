/*
 * Collects a strip of quad faces running through a mesh edge and chains such strips side by side
 * into a grid. The constructor walks from the starting edge in two directions, each time crossing
 * a quad to its opposite edge and then to the next face through Radial. Each walk stops at a
 * non-quad, a face in nonQuadVertexFaces or in a composite, a sharp edge, or a return to the
 * start. CreateStripGrid repeatedly calls CreateAdjacentStrip through connector edges on each
 * side, then HomogenizeStripGrid trims every strip to a common length. GetAllQuads and Draw read
 * the faces back in strip order.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Zircon;
using System;
using System.Collections.Generic;
using Gfx = Teltazo.SolidsSharp.Core.Gfx;

namespace Teltazo.SolidsApplications
{
    public class IwMTNQuadStrip
    {
        public IwMeshToNurbs MeshToNurbs;

        public bool closedStrip;
        public IwPolyEdge startEdge; // = the CCW edge when looking from outside a closed brep, from the left-side face of the quad strip.
                                                    // Means that all the quads sharing that edges are _above_ that edge.
        public IwTArray<IwPolyFace> quadsAboveStartEdge = new IwTArray<IwPolyFace>();
        public IwTArray<IwPolyFace> quadsBelowStartEdge = new IwTArray<IwPolyFace>();

        /// <summary>
        /// startEdge stays null, which StripLength and CreateAdjacentStrip treat as an empty strip,
        /// when the starting edge is sharper than 0.1 degrees or fewer than two quads are found.
        /// </summary>
        public IwMTNQuadStrip(IwMeshToNurbs meshToNurbs, IwPolyEdge startingEdge, HashSet<IwPolyFace> nonQuadVertexFaces)
        {
            MeshToNurbs = meshToNurbs;
            startEdge = null;

            if (startingEdge.Attr().radialAngleDeg > 0.1)
                return;

            IwPolyEdge edge;

            // find all quads below the startingEdge.
            edge = startingEdge.Radial;
            while (edge != null)
            {
                var face = edge.PolyFace;

                if (face.GetNumberOfPolyEdges() != 4)
                    break;
                if (nonQuadVertexFaces.Contains(face))
                    break;
                if (meshToNurbs.IsFaceInComposite(face))
                    break;

                quadsBelowStartEdge.Add(face);

                // Two CCW steps from an edge of a quad give the opposite edge, whose radial
                // neighbour belongs to the next quad along the strip.
                var edgeBefore = edge.CCWPolyEdge.CCWPolyEdge;

                // An edge with radialAngleDeg above 0.1 is treated as a crease, so the strip never
                // crosses it.
                if (edgeBefore.Attr().radialAngleDeg > 0.1)
                    break;

                edge = edgeBefore.Radial;

                // Reaching the first radial edge again means the quads wrap around into a ring.
                if (edge == startingEdge.Radial)
                {
                    closedStrip = true;
                    break;
                }
            }

            // find all quads above the startingEdge
            edge = closedStrip ? null : startingEdge;
            while (edge != null)
            {
                var face = edge.PolyFace;

                if (face.GetNumberOfPolyEdges() != 4)
                    break;
                if (nonQuadVertexFaces.Contains(face))
                    break;
                if (meshToNurbs.IsFaceInComposite(face))
                    break;

                quadsAboveStartEdge.Add(face);

                var edgeAfter = edge.CCWPolyEdge.CCWPolyEdge;

                if (edgeAfter.Attr().radialAngleDeg > 0.1)
                    break;

                edge = edgeAfter.Radial;

                if (edge == startingEdge)
                {
                    closedStrip = true;
                    break;
                }
            }

            // A single quad is not kept as a strip: for example 1 above and 0 below leaves
            // startEdge null.
            if (quadsAboveStartEdge.Size + quadsBelowStartEdge.Size > 1)
            {
                startEdge = startingEdge;
            }
        }


        /// <summary>
        /// Returns true when the composite face comes from more or fewer than one original face, or
        /// when its single original face is in nonQuadVertexFaces.
        /// </summary>
        static bool HasNonQuadVertexOriginalFace(IwMTNCompositeFace compositeFace, HashSet<IwPolyFace> nonQuadVertexFaces)
        {
            IwTArray<IwPolyFace> originalFaces = IwPolyFace.Bin.RecycleArray();
            compositeFace.GetOriginalFaces(originalFaces);
            if (originalFaces.Size != 1)
                return true;
            IwPolyFace originalFace = originalFaces[0];
            if (nonQuadVertexFaces.Contains(originalFace))
                return true;
            return false;
        }

        /// <summary>
        /// Builds the parallel strip through the connector on the chosen side of startEdge and
        /// rejects it when no connector exists or the new strip is much shorter.
        /// </summary>
        public IwMTNQuadStrip CreateAdjacentStrip(HashSet<IwPolyFace> nonQuadVertexFaces, bool nextCCWDirection)
        {
            if (startEdge == null)
                return null;

            IwPolyEdge nextConnector = null;

            if (nextCCWDirection)
            {
                nextConnector = IwMeshToNurbs.GetCCWConnector(startEdge);
            }
            else
            {
                nextConnector = IwMeshToNurbs.GetCWConnector(startEdge);
            }

            if (nextConnector == null)
                return null;

            IwMTNQuadStrip newStrip = new IwMTNQuadStrip(MeshToNurbs, nextConnector, nonQuadVertexFaces);
            double sizeLimitFactor = 0.1;

            // The ratios below divide by this strip's counts, so a strip empty on either side
            // yields no neighbour.
            if (quadsAboveStartEdge.Size == 0 || quadsBelowStartEdge.Size == 0)
                return null;

            // Each side of the new strip must keep at least a tenth of this strip's count: with 20
            // quads above here, a neighbour with 1 above gives r1 = 0.05 and is rejected, while 2
            // above gives exactly 0.1 and passes.
            double r1 = (double)newStrip.quadsAboveStartEdge.Size / (double)quadsAboveStartEdge.Size;
            double r2 = (double)newStrip.quadsBelowStartEdge.Size / (double)quadsBelowStartEdge.Size;

            if (r1 < sizeLimitFactor)
                return null;
            if (r2 < sizeLimitFactor)
                return null;




            return newStrip;
        }

        /// <summary>
        /// Fills startEdges with the edge each quad is entered by: the below quads first, nearest
        /// to farthest, by repeating the constructor's below step, then the above quads starting
        /// with startEdge itself.
        /// </summary>
        public void GetAllStripQuadStartEdges(IwTArray<IwPolyEdge> startEdges)
        {
            startEdges.ReSet();

            IwPolyEdge edge = startEdge;

            for (int i = 0; i < quadsBelowStartEdge.Size; i++)
            {
                edge = edge.Radial.CCWPolyEdge.CCWPolyEdge;
                startEdges.Add(edge);
            }

            edge = startEdge;
            for (int i = 0; i < quadsAboveStartEdge.Size; i++)
            {
                startEdges.Add(edge);
                edge = edge.CCWPolyEdge.CCWPolyEdge.Radial;
            }
        }


        /// <summary>
        /// Clears gridFaces, then appends each strip's above faces before its below faces, strip by
        /// strip in array order.
        /// </summary>
        public static void GetAllGridFaces(IwTArray<IwMTNQuadStrip> strips, IwTArray<IwPolyFace> gridFaces)
        {
            gridFaces.ReSet();

            foreach (IwMTNQuadStrip strip in strips)
            {
                foreach (IwPolyFace f in strip.quadsAboveStartEdge)
                    gridFaces.Add(f);

                foreach (IwPolyFace f in strip.quadsBelowStartEdge)
                    gridFaces.Add(f);
            }
        }

        /// <summary>
        /// This doesn't work well, but better than no facility to create an IwMTNQuadStrip grid at all.
        /// </summary>
        public static void CreateStripGrid(IwMeshToNurbs meshToNurbs, HashSet<IwPolyFace> nonQuadVertexFaces, IwPolyEdge startEdge, IwTArray<IwMTNQuadStrip> gridOfStrips)
        {
            // If the first strip is empty, nothing is added; later calls then get null from
            // CreateAdjacentStrip, so the grid stays empty.
            gridOfStrips.ReSet();

            IwMTNQuadStrip newStrip = new IwMTNQuadStrip(meshToNurbs, startEdge, nonQuadVertexFaces);

            IwMTNQuadStrip stripHead = newStrip;

            bool gridIsClosed = false;
            // First extends through CCW connectors while each strip has quads; meeting a strip
            // whose startEdge is the original one means the strips wrap all the way around.
            while (stripHead.StripLength() > 0)
            {
                gridOfStrips.Add(stripHead);

                IwMTNQuadStrip nextCWStrip = stripHead.CreateAdjacentStrip(nonQuadVertexFaces, true);

                if (nextCWStrip == null)
                    break;

                 if(nextCWStrip.startEdge == startEdge)
                 {
                    gridIsClosed = true;
                    break;
                }

                stripHead = nextCWStrip;
            }

            // Reversing puts the CCW-side strips in front of the starting strip, so once the
            // CW-side strips are appended the array runs from one side of the grid to the other.
            gridOfStrips.ReverseArray();


            // A closed grid already holds every strip, so the CW side is walked only for an open
            // one.
            if(gridIsClosed == false)
            {
                stripHead = newStrip;

                IwMTNQuadStrip nextCWStrip = stripHead.CreateAdjacentStrip(nonQuadVertexFaces, false);

                if (nextCWStrip != null)
                {
                    while (nextCWStrip.StripLength() > 0)
                    {
                        gridOfStrips.Add(nextCWStrip);

                        IwMTNQuadStrip tmp = nextCWStrip.CreateAdjacentStrip(nonQuadVertexFaces, false);

                        if (tmp == null)
                            break;

                        nextCWStrip = tmp;
                    }
                }
            }

            IwMTNQuadStrip.HomogenizeStripGrid(gridOfStrips);
        }

        /// <summary>
        /// Cuts every strip to the smallest above count and the smallest below count in the grid,
        /// so all strips have the same shape: with above counts 5, 3 and 4, every strip keeps 3
        /// above. The large start values stay unused only for an empty grid, where nothing is
        /// resized.
        /// </summary>
        public static void HomogenizeStripGrid(IwTArray<IwMTNQuadStrip> gridOfStrips)
        {
            int maxQuadsAbove = 99999999;
            int maxQuadsBelow = 99999999;

            foreach (IwMTNQuadStrip strip in gridOfStrips)
            {
                maxQuadsAbove = Math.Min(maxQuadsAbove, strip.quadsAboveStartEdge.Size);
                maxQuadsBelow = Math.Min(maxQuadsBelow, strip.quadsBelowStartEdge.Size);
            }

            foreach (IwMTNQuadStrip strip in gridOfStrips)
            {
                strip.quadsAboveStartEdge.SetSize(maxQuadsAbove);
                strip.quadsBelowStartEdge.SetSize(maxQuadsBelow);
            }
        }


        /// <summary>
        /// Zero for a strip rejected by the constructor, even though its lists may still hold one
        /// face.
        /// </summary>
        public int StripLength()
        {
            if (startEdge == null)
                return 0;

            return quadsAboveStartEdge.Size + quadsBelowStartEdge.Size;
        }

        public void GetAllQuads(IwTArray<IwPolyFace> quads)
        {
            // Below quads are stored nearest first, so reversing them before appending the above
            // quads gives one run from the far below end to the far above end.
            quads.ReSet();

            foreach (IwPolyFace face in quadsBelowStartEdge)
                quads.Add(face);
            quads.ReverseArray();

            foreach (IwPolyFace face in quadsAboveStartEdge)
                quads.Add(face);
        }

        public void Draw()
        {
            IwTArray<IwPolyFace> quads = new IwTArray<IwPolyFace>();
            GetAllQuads(quads);

            foreach (IwPolyFace quad in quads)
            {
                Gfx.ChangeCurrentColor();
                quad.Draw(1);
            }
        }

        public static void DrawStripGrid(IwTArray<IwMTNQuadStrip> gridOfStrips)
        {
            foreach (IwMTNQuadStrip strip in gridOfStrips)
            {
                strip.Draw();
            }
        }
    }

}
