/*
 * Builds strips of four-sided mesh faces by walking from a start edge across each quad to its
 * opposite edge, and stacks neighbouring strips into a grid. The constructor walks two ways:
 * "below" from the start edge's radial and "above" from the start edge itself. Each walk stops at
 * a face without four edges, a face in nonQuadVertexFaces, or a face already in a composite, and
 * marks the strip closed if it returns to where it began. CreateStripGrid builds the start strip,
 * then steps to neighbouring strips through connectors in the CCW direction and then the CW
 * direction. HomogenizeStripGrid then gives every strip the same above and below counts.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// A strip of quad polyface quadrangles starting from a given PolyEdge.
/// </summary>
internal class IwMTNQuadStrip
{
    /// <summary>
    /// Kept so CreateAdjacentStrip can build neighbours against the same mesh-to-NURBS context.
    /// </summary>
    internal IwMeshToNurbs MeshToNurbs;
    /// <summary>
    /// The first entry is startingEdge.PolyFace, and each later entry is one quad further out; the
    /// below list starts from the face across startingEdge.Radial.
    /// </summary>
    internal IwTArray<IwPolyFace> quadsAboveStartEdge = [];
    internal IwTArray<IwPolyFace> quadsBelowStartEdge= [];

    /// <summary>
    /// closedStrip means that the strip returns the startEdge
    /// </summary>
    internal bool closedStrip;

    /// <summary>
    /// If this strip is too small then the startEdge is null.
    /// </summary>
    internal IwPolyEdge? startEdge;

    /// <summary>
    /// Add the startEdge face to the strip and then add as many adjacent quads
    /// as will neatly fill into the strip.
    /// </summary>
    internal IwMTNQuadStrip(
        IwMeshToNurbs meshToNurbs, 
        IwPolyEdge startingEdge, 
        HashSet<IwPolyFace> nonQuadVertexFaces)
    {
        MeshToNurbs = meshToNurbs;
        // Stays null unless more than one face is collected, so a one-face strip has StripLength 0
        // and yields no neighbour.
        startEdge = null;

        //first add all below
        IwPolyEdge? bel = startingEdge.Radial;
        while (bel != null)
        {
            IwPolyFace polyFace = bel.PolyFace;

            if (polyFace.GetNumberOfPolyEdges() != 4)
                break;

            if (nonQuadVertexFaces.Contains(polyFace))
                break;

            if (meshToNurbs.IsFaceInComposite(polyFace))
                break;

            quadsBelowStartEdge.Add(polyFace);

            // Two CCW steps reach the quad's opposite edge, and its radial enters the next face; a
            // null radial ends the walk at a mesh boundary.
            bel = bel.CCWPolyEdge.CCWPolyEdge.Radial;
            // startingEdge.Radial is the first edge this walk visited, so reaching it again means
            // the strip forms a ring.
            if (bel == startingEdge.Radial)
            {
                closedStrip = true;
                break;
            }
        }

        //check above the start edge
        IwPolyEdge? above = closedStrip ? null : startingEdge;  //accept the start edge, we've already checked it.
        // If the below walk closed the ring, it already holds every face, so this walk is skipped
        // and the above list stays empty.
        while (above != null)
        {
            IwPolyFace polyFace = above.PolyFace;

            if (polyFace.GetNumberOfPolyEdges() != 4)
                break;

            if (nonQuadVertexFaces.Contains(polyFace))
                break;

            if (meshToNurbs.IsFaceInComposite(polyFace))
                break;

            quadsAboveStartEdge.Add(polyFace);

            above = above.CCWPolyEdge.CCWPolyEdge.Radial;
            if (above == startingEdge)
            {
                closedStrip = true;
                break;
            }
        }

        //if we added more than one face, we have a strip going, (from the start edge).
        if (quadsAboveStartEdge.Size + quadsBelowStartEdge.Size > 1)
            startEdge = startingEdge;
    }



    internal IwMTNQuadStrip? CreateAdjacentStrip(
        HashSet<IwPolyFace> nonQuadVertexFaces,
        bool nextCCWDirection)
    {
        // A strip with no start edge was too short, so it has no neighbour.
        if (startEdge == null)
            return null;


        IwPolyEdge? adjacentStartEdge = null;

        if (nextCCWDirection)
            adjacentStartEdge = IwMeshToNurbs.GetCCWConnector(startEdge);
        else
            adjacentStartEdge = IwMeshToNurbs.GetCWConnector(startEdge);

        if (adjacentStartEdge == null)
            return null;

        IwMTNQuadStrip adjStrip = new(
            MeshToNurbs, 
            adjacentStartEdge, 
            nonQuadVertexFaces);


        //check for too small of size extension and return null
        double MIN_STRIP_EXTENSION_RATIO = .1; 

        // Guards the divisions below; a strip closed by the below walk has an empty above list, so
        // it never yields a neighbour.
        if (quadsAboveStartEdge.Size == 0 || quadsBelowStartEdge.Size == 0)
            return null;

        // Rejects a neighbour that shrinks too much on either side, e.g. this strip has 20 above
        // and the neighbour has 1: 1/20 = 0.05 < 0.1 gives null, while 2/20 = 0.1 is kept.
        double adjToMaxRatioAbove = adjStrip.quadsAboveStartEdge.Size / (double)quadsAboveStartEdge.Size;
        double adjToMaxRatioBelow = adjStrip.quadsBelowStartEdge.Size / (double)quadsBelowStartEdge.Size;

        if (adjToMaxRatioAbove < MIN_STRIP_EXTENSION_RATIO)
            return null;

        if (adjToMaxRatioBelow < MIN_STRIP_EXTENSION_RATIO)
            return null;

        return adjStrip;
    }

    /// <summary>
    /// Rebuilds edges from startEdge, which must be non-null. Each below entry is a below quad's
    /// edge opposite its entry edge, and each above entry is the edge an above quad was entered by,
    /// starting with startEdge.
    /// </summary>
    internal void GetAllStripQuadStartEdges(IwTArray<IwPolyEdge?> startEdges)
    {
        startEdges.ReSet();

        IwPolyEdge? belowStartEdge = startEdge;
        for (int i=0; i < quadsBelowStartEdge.Size; i++)
        {
            belowStartEdge = belowStartEdge!.Radial!.CCWPolyEdge!.CCWPolyEdge;
            startEdges.Add(belowStartEdge);
        }


        IwPolyEdge? aboveStartEdge = startEdge;
        for (int i = 0; i < quadsAboveStartEdge.Size; i++)
        {
            startEdges.Add(aboveStartEdge);
            aboveStartEdge = aboveStartEdge!.CCWPolyEdge!.CCWPolyEdge!.Radial;
        }

    }


    internal static void GetAllGridFaces(IwTArray<IwMTNQuadStrip> strips, IwTArray<IwPolyFace> gridFaces)
    {
        // Faces are appended per strip, above then below, with no duplicate check.
        gridFaces.ReSet();

        foreach (IwMTNQuadStrip strip in strips)
        {
            foreach (IwPolyFace face in strip.quadsAboveStartEdge)
                gridFaces.Add(face);

            foreach (IwPolyFace face in strip.quadsBelowStartEdge)
                gridFaces.Add(face);
        }
    }


    internal static void CreateStripGrid(
        IwMeshToNurbs meshToNurbs,
        HashSet<IwPolyFace> nonQuadVertexFaces,
        IwPolyEdge startEdge,
        IwTArray<IwMTNQuadStrip> gridOfStrips)
    {
        gridOfStrips.ReSet();
        IwMTNQuadStrip startStrip = new(meshToNurbs, startEdge, nonQuadVertexFaces);

        IwMTNQuadStrip? currStrip = startStrip;

        // Local flag meaning the strips wrapped around back to the starting strip, distinct from
        // each strip's own closedStrip.
        bool closedStrip = false;
        //First step in the CCW direction.
        while (currStrip.StripLength() > 0)
        {
            gridOfStrips.Add(currStrip);

            IwMTNQuadStrip? nextStrip = currStrip.CreateAdjacentStrip(nonQuadVertexFaces, nextCCWDirection: true);

            if (nextStrip == null)
                break;

            // The strip sequence has closed into a ring, so the CW pass would only revisit the
            // same strips.
            if (nextStrip.startEdge == startEdge)
            {
                closedStrip = true;
                break;
            }


            currStrip = nextStrip;
        }

        // Reversing puts the farthest CCW strip first, so after the CW strips are appended the
        // list runs from one end of the grid to the other, with startStrip between the two parts.
        gridOfStrips.ReverseArray();


        //Step in the CW direction.
        if (!closedStrip)
        {
            // Begins at startStrip's CW neighbour, because startStrip is already in the list.
            currStrip = startStrip.CreateAdjacentStrip(nonQuadVertexFaces, nextCCWDirection: false);
            if (currStrip != null)
            {
                while (currStrip.StripLength() > 0)
                {
                    gridOfStrips.Add(currStrip);

                    IwMTNQuadStrip? nextStrip = currStrip.CreateAdjacentStrip(nonQuadVertexFaces, nextCCWDirection: false);

                    if (nextStrip == null)
                        break;

                    currStrip = nextStrip;
                }


            }
        }

        HomogenizeStripGrid(gridOfStrips);
    }




    //Make all strips in the grid the same min size so that the
    //mesh will be homogeneous.
    internal static void HomogenizeStripGrid(IwTArray<IwMTNQuadStrip> gridOfStrips)
    {
        // These sentinels are never written back if the grid is empty, since there is no strip to
        // resize.
        int minAbove = 99999999, minBelow = 99999999;

        foreach (IwMTNQuadStrip strip in gridOfStrips)
        {
            minAbove = Math.Min(minAbove, strip.quadsAboveStartEdge.Size);
            minBelow = Math.Min(minBelow, strip.quadsBelowStartEdge.Size);
        }

        foreach (IwMTNQuadStrip strip in gridOfStrips)
        {
            // Each minimum is no larger than any strip's count, so this only shortens or keeps
            // each list.
            strip.quadsAboveStartEdge.SetSize(minAbove);
            strip.quadsBelowStartEdge.SetSize(minBelow);
        }
    }




    internal int StripLength()
    {
        // A null start edge reports 0 even if one face was collected, which ends the loops in
        // CreateStripGrid.
        if (startEdge == null)
            return 0;

        return quadsAboveStartEdge.Size + quadsBelowStartEdge.Size;
    }




    internal void GetAllQuads(IwTArray<IwPolyFace> quads)
    {
        quads.ReSet();

        foreach (IwPolyFace face in quadsBelowStartEdge)
            quads.Add(face);

        // Puts the farthest below face first so the run is continuous, e.g. below [b1,b2] and
        // above [a1,a2] give [b2,b1,a1,a2].
        quads.ReverseArray();

        foreach (IwPolyFace face in quadsAboveStartEdge)
            quads.Add(face);
    }

    internal void Draw()
    {
        IwTArray<IwPolyFace> polyFaces = new();
        GetAllQuads(polyFaces);

        foreach (IwPolyFace pface in polyFaces)
        {
            // The colour changes before every face, so neighbouring quads in the strip are drawn
            // in different colours.
            Gfx.ChangeCurrentColor();
            pface.Draw(1);
        }
    }

    internal static void DrawStripGrid(IwTArray<IwMTNQuadStrip> gridOfStrips)
    {
        foreach (IwMTNQuadStrip strip in gridOfStrips)
        {
            strip.Draw();
        }
    }

    /// <summary>
    /// Returns true when the composite face does not map to exactly one original face, or when that
    /// single face is in nonQuadVertexFaces.
    /// </summary>
    private static bool FaceHasNonQuadVertex(IwMTNCompositeFace pCFace, HashSet<IwPolyFace> nonQuadVertexFaces)
    {
        IwTArray<IwPolyFace> origPolyFaces = new();
        pCFace.GetOriginalFaces(origPolyFaces);

        if (origPolyFaces.Size != 1)
            return true;

        IwPolyFace origFace = origPolyFaces[0];

        if (nonQuadVertexFaces.Contains(origFace))
            return true;

        return false;
    }
}
