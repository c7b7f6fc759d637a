/*
 * Rebuilds a region of faces as quads. The interior edges are removed, and the merged faces are
 * copied to a scratch brep and paved there with quads sized from their mean edge length against a
 * reference surface. The paved faces then replace the originals and are sewn to the rest of the
 * mesh. Undo relies on a full snapshot written before any change, not on per-step records, and
 * Update is not supported.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SubCommands
{
    #pragma warning disable 1591

    [Serializable, PersistedContract( "psiw.subcommands.iwrequadizepmo", 1 )]
    public class IwRequadizePMO : IwPolyModelingOperation
    {
    [NonSerialized]
    protected IwTArray<IwPolyFace> m_interiorFaces = null;

    [NonSerialized]
    public IwTArray<IwPolyFace> m_resultingFaces = null;

    [NonSerialized]
    protected IwSurface m_surface = null;

    [NonSerialized]
    public bool SkipMoveVerticesBack = false;

    public IwRequadizePMO()
    {
    }

    public IwRequadizePMO
    (
        IwTArray<IwPolyFace> interiorFaces,
        IwSurface referenceGeometry
    )
    {
        // Both inputs are required; a null one throws at construction rather than later at
        // execution.
        if (interiorFaces == null)
            throw new ArgumentNullException("loop");
        if (referenceGeometry == null)
            throw new ArgumentNullException(nameof(referenceGeometry));
        m_interiorFaces = interiorFaces;
        m_surface = referenceGeometry;
    }

    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        if (m_interiorFaces != null)
        {
            // The whole brep is snapshotted and per-step undo recording is turned off, so Undo
            // only has to restore this snapshot.
            WritePolyBrepToUndoStream(polyBrep);
            UndoDisabled = true;

            // Merges the chosen faces by deleting the edges between them; the returned faces are
            // the ones paved and later replaced.
            IwTArray<IwPolyFace> oldFaces = polyBrep.RemoveInteriorEdges(m_interiorFaces);

            Dictionary<object, object> forwardPointers = new Dictionary<object, object>();
            Dictionary<object, object> reversePointers = new Dictionary<object, object>();
            IwPolyBrep selectedBrep = new IwPolyBrep(polyBrep.Tolerance);
            selectedBrep.CopyFacesFrom(polyBrep, oldFaces, false, true, forwardPointers, reversePointers);

            Dictionary<int, IwPolyEdge> wires = new Dictionary<int, IwPolyEdge>();

            foreach (var pair in forwardPointers)
            {
                if (pair.Key is IwPolyEdge keyEdge)
                {
                    IwPolyEdge valEdge = pair.Value as IwPolyEdge;
                    keyEdge.UniqueId = valEdge.UniqueId;
                    if (!valEdge.IsLamina())
                    {
                        wires.Add(valEdge.UniqueId, valEdge.Radial);
                    }
                }
            }

            IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
            // calculate the average edge lenth
            double avgEdgeLen = 0;
            int num = 0;
            foreach (IwPolyFace face in oldFaces)
            {
                IwPolyFace newFace = reversePointers[face] as IwPolyFace;
                newFaces.Add(newFace);
                foreach (var edge in newFace.GetPolyEdges())
                {
                    avgEdgeLen += edge.Length();
                    ++num;
                }
            }
            // Target quad size is 1.3 times the mean edge length of the copied faces, e.g. edges
            // 1, 1, 2, 2 give a mean of 1.5 and a target of 1.95; with no edges num is zero and
            // the double division yields NaN.
            double edgeLength = 1.3 * avgEdgeLen / num;
            IwQuadTessellator quadTess = new IwQuadTessellator(edgeLength, 180);
            // Sized from the region's boundary edges, as IwPolyBrep.RequadizeFaces paves; no
            // QuadSize is set here for a constant size.
            quadTess.Pave3DFacesWithQuads(newFaces, QuadSizes.BoundaryBased, m_surface);

            // Unless skipped, each original vertex that still exists takes the position of its
            // scratch copy after paving.
            if ( !SkipMoveVerticesBack )
            {
                foreach (var pair in forwardPointers)
                {
                    if (pair.Key is IwPolyVertex v0)
                    {
                        if (!v0.IsDisposed)
                        {
                            if (pair.Value is IwPolyVertex v1)
                            {
                                if (!v1.IsDisposed)
                                    v0.Point = v1.Point;
                            }
                        }
                    }
                }
            }
            selectedBrep.IDMappersClear();
            IwTArray<IwPolyFace> newreversedFaces = selectedBrep.GetPolyFaces();
            // The originals are deleted before the paved faces are copied in; reversePointers then
            // maps each scratch face to its new face, and faces without a mapping are left out of
            // m_resultingFaces.
            polyBrep.DeletePolyFaces(oldFaces, false);
            polyBrep.CopyFacesFrom(selectedBrep, newreversedFaces, false, true, forwardPointers, reversePointers, true);
            if (m_resultingFaces == null)
                m_resultingFaces = new IwTArray<IwPolyFace>();
            m_resultingFaces.ReSet();
            foreach (var face in newreversedFaces)
            {
                IwPolyFace newFace = reversePointers[face] as IwPolyFace;
                if (newFace != null)
                    m_resultingFaces.Add(newFace);
            }

            // Normals are refreshed on every face, then sewing at the brep tolerance joins the new
            // faces to their neighbours, and the new topology receives IDs.
            foreach (IwPolyFace face in polyBrep.GetPolyFaces())
                face.GetNormal(true);

            int numSewn, numPasses;
            polyBrep.Sew(polyBrep.Tolerance, true, false, false, out numSewn, out numPasses);
            polyBrep.IDMappersAssignIDsToNewTopology();
        }
        return IwModelerErrorCodes.Success;
    }


    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
        return UpdatePolyBrepFromUndoStream(polyBrep);
    }


    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        // Replaying is not supported; this always reports UnknownError.
        return IwModelerErrorCodes.UnknownError;
    }

    #pragma warning restore 1591

    }
}
