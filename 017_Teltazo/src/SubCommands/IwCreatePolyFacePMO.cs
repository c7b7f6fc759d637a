/*
 * Builds polygon faces from a list of face build descriptors, each holding a left and a right edge
 * side. ExecuteCommandInternal processes the descriptors in order and chains them. When a
 * descriptor has no existing left edge, it takes the radial partner of the previous descriptor's
 * existing right edge. BuildFace gets or builds the left and right edges and closes any gap at
 * either end with a found or new wire edge. It then makes a face from the resulting three or four
 * edges and stores it on the descriptor. Draw shows the same descriptors as blue lines.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// Polygonal Modeling Operation for face creation via an array
/// of IwFaceBuildDescriptors.
/// </summary>
[Serializable]
[PersistedContract("psiw.subcommands.iwcreatepolyfacepmo", 1)]
public class IwCreatePolyFacePMO : IwPolyModelingOperation
{
    // ========================================================================
    // PROPERTIES
    // ========================================================================
    [field: PersistedField(1)]
    public IwTArray<IwFaceBuildDescriptor> FaceBuilders { get; set; }

    // ========================================================================
    // CONSTRUCTORS
    // ========================================================================
    /// <summary>
    /// Creates a polygonal face creation operation with no face
    /// builders specified.
    /// </summary>
    public IwCreatePolyFacePMO()
    {
    }
    /// <summary>
    /// Each given descriptor is wrapped in a new IwFaceBuildDescriptor built from it. A null array
    /// throws when enumerated.
    /// </summary>
    public IwCreatePolyFacePMO(IwTArray<IwFaceBuildDescriptor> faceBuilders)
    {
        FaceBuilders = new IwTArray<IwFaceBuildDescriptor>();
        foreach (var f in faceBuilders)
        {
            FaceBuilders.Add(new IwFaceBuildDescriptor(f));
        }
    }

    // ========================================================================
    // OPERATION-SPECIFIC METHODS
    // ========================================================================
    public IwModelerErrorCodes BuildFace(
        IwPolyBrep polyBrep, IwFaceBuildDescriptor faceBuilder)
    {
        // In case the face description did not pass
        // validation at AddFace time, make sure we are
        // NOW in a valid state.
        if (!faceBuilder.ValidFace)
        {
            // Revalidates a descriptor that was invalid when added and gives up with UnknownError
            // if it still fails.
            faceBuilder.FixOrientationsAndValidate(polyBrep);
            if (!faceBuilder.ValidFace)
            {
                return IwModelerErrorCodes.UnknownError;
            }
        }

        // Here are the shared edges (any of which can be null).
        IwPolyEdge e = null, f = null, i = null, v = null;
        // e is the left side and i the right. The face loop runs e, then f from e's end to i's
        // start, then i, then v from i's end back to e's start.
        e = faceBuilder.left.GetOrBuildEdge(polyBrep, this);
        i = faceBuilder.right.GetOrBuildEdge(polyBrep, this);
        // Bridge the gaps between e and i if necessary.
        if (e.EndVertex != i.StartVertex)
        {
            // An existing edge across the gap is reused, and a wire edge is made only when none is
            // found.
            e.EndVertex.FindPolyEdgeBetween(i.StartVertex, out f);
            if (f is null)
            {
                MakeWireEdgeBetweenTwoVertices(
                    polyBrep, e.EndVertex, i.StartVertex, out f);
            }
        }
        if (e.StartVertex != i.EndVertex)
        {
            i.EndVertex.FindPolyEdgeBetween(e.StartVertex, out v);
            if (v is null)
            {
                MakeWireEdgeBetweenTwoVertices(
                    polyBrep, i.EndVertex, e.StartVertex, out v);
            }
        }
        // Assemble the edges in order into an array.
        IwTArray<IwPolyEdge> fArray = new IwTArray<IwPolyEdge>();
        fArray.Add(e);
        if (f is not null)
        {
            fArray.Add(f);
        }
        fArray.Add(i);
        if (v is not null)
        {
            fArray.Add(v);
        }
        // When both gaps are already closed, only e and i remain. Two sides sharing both end
        // vertices give [e, i], which is rejected here.
        if (fArray.Size < 3)
        {
            return IwModelerErrorCodes.UnknownError;
        }
        // We have a good array of edges now.
        IwPolyFace newFace = null;
        MakePolyFaceFromWireEdges(polyBrep, fArray, out newFace);
        // The new face is recorded on the descriptor. The return value of BuildFace is not checked
        // by ExecuteCommandInternal.
        faceBuilder.NewFace = newFace;
        return IwModelerErrorCodes.Success;
    }

    // ========================================================================
    // EXECUTION
    // ========================================================================
    protected override IwModelerErrorCodes ExecuteCommandInternal(
        IwPolyBrep polyBrep)
    {
        // Radial partner of the previous descriptor's existing right edge, handed on as the next
        // descriptor's left edge.
        IwPolyEdge chainLink = null;

        foreach (var faceBuilder in FaceBuilders)
        {
            // ExistingEdge is compared with zero and used as an edge id. When it is zero and a
            // link exists, the link becomes the left edge and the descriptor is revalidated before
            // it is built.
            if (faceBuilder.left.ExistingEdge == 0 && chainLink is not null)
            {
                faceBuilder.left.SetExistingEdge(chainLink);
                faceBuilder.FixOrientationsAndValidate(polyBrep);
            }
            BuildFace(polyBrep, faceBuilder);
            // The link is read after BuildFace, so it reflects the mesh after this face was made.
            // A descriptor without an existing right edge breaks the chain.
            if (faceBuilder.right.ExistingEdge != 0)
            {
                chainLink = polyBrep.IDMappersGetPolyEdge(
                    faceBuilder.right.ExistingEdge).Radial;
            }
            else
            {
                chainLink = null;
            }
        }
        return IwModelerErrorCodes.Success;
    }

    // ========================================================================
    // UPDATE
    // ========================================================================
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Draws both sides of every descriptor in blue. The two closing lines are added only when the
    /// descriptor validates against controlPoly, and that validation runs on every draw.
    /// </summary>
    public void Draw(IwPolyBrep controlPoly)
    {
        foreach (var faceBuilder in FaceBuilders)
        {
            Gfx.Blue();
            Gfx.DrawLine(faceBuilder.left.StartPoint,
                faceBuilder.left.EndPoint);
            Gfx.DrawLine(faceBuilder.right.StartPoint,
                faceBuilder.right.EndPoint);
            faceBuilder.FixOrientationsAndValidate(  controlPoly);
            if (faceBuilder.ValidFace)
            {
                Gfx.DrawLine(faceBuilder.left.EndPoint,
                    faceBuilder.right.StartPoint);
                Gfx.DrawLine(faceBuilder.right.EndPoint,
                    faceBuilder.left.StartPoint);
            }
        }
    }
}
