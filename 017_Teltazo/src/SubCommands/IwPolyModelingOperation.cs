/*
 * Keeps enough data to reverse an edit made to a PolyBrep, and serves as the base for operations
 * that make such edits. A subclass's work runs through ExecuteCommand, which calls
 * ExecuteCommandInternal and, if an IwException escapes, calls Undo and reports UnknownError. Two
 * kinds of undo data sit side by side. One is whole-brep snapshots in memory streams: a single
 * snapshot taken by WritePolyBrepToUndoStream and restored once by UpdatePolyBrepFromUndoStream,
 * plus a list that DeleteFacesUndoStreamsAddBrep appends to. The other is per-change lists of
 * element ids, created lazily by the ...UndoGet accessors, which also let callers ask which edges
 * and faces an operation produced. Dispose releases every list and stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
///   These classes allow PolyBreps to be modified while creating subd geometry.
/// </summary>
/// All modifications to a PolyBrep must be undoable. This class makes this possible.
/// It is used as the base class for all PolyBrep modifying subds. It stores the
/// geometric information needed to undo the modifications made to a PolyBrep.
/// <br/>
/// The member <B>PolyBrepInStream</B> is a copy of the PolyBrep that was used as
/// the input to a particular subd. It can be used to restore the PolyBrep to its
/// previous state when an operation fails.
[PersistedContract("psiw.subcommands.iwpolymodelingoperation", 1)]
[Serializable]

public abstract partial class IwPolyModelingOperation : IwUndoableOperation
{
    /// <summary>
    /// Runtime-only pairs of vertices. Neither these nor the next four tuple arrays carry a
    /// PersistedField number, and none is assigned here, so they stay null unless other code fills
    /// them.
    /// </summary>
    [NonSerialized] public IwTArray<Tuple<IwPolyVertex, IwPolyVertex>> CopiedVertices;

    [NonSerialized] public IwTArray<Tuple<IwPolyVertex, IwPolyVertex>> SplitVertices;

    [NonSerialized] public IwTArray<Tuple<IwPolyEdge, IwPolyEdge>> CopiedEdges;

    [NonSerialized] public IwTArray<Tuple<IwPolyEdge, IwPolyEdge>> SplitEdges;

    [NonSerialized] public IwTArray<Tuple<IwPolyFace, IwPolyFace>> CopiedFaces;

    /// <summary>
    /// Single whole-brep snapshot used to roll the brep back. It is replaced on each
    /// WritePolyBrepToUndoStream call and is disposed and cleared after one restore.
    /// </summary>
    [PersistedField(1)] private MemoryStream PolyBrepInStream;

    /// <summary>
    /// List of brep snapshots that grows by one stream per DeleteFacesUndoStreamsAddBrep call until
    /// Dispose releases it.
    /// </summary>
    [PersistedField(23)] private IwTArray<MemoryStream> DeleteFacesUndoStreams;

    /// <summary>
    /// The edit itself, supplied by each subclass. ExecuteCommand wraps this call with the
    /// exception-to-undo handling.
    /// </summary>
    protected abstract IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep);

    public abstract IwModelerErrorCodes Update(IwPolyBrep polyBrep);

    /// <summary>
    /// Each of the persisted id lists below starts null and is created on first request by its
    /// matching ...UndoGet method. A null list therefore means that kind of change was never
    /// recorded, which GetNewEdgesCreatedByOperation and GetNewFacesCreatedByOperation test for.
    /// These fields are numbered 2 through 22, with 1 and 23 on the streams above, so no two share
    /// a number.
    /// </summary>
    [field: PersistedField(2)] private IwTArray<KeyValuePair<int, int>> MakeLaminaEdgesUndo { get; set; }

    [field: PersistedField(3)] private IwTArray<KeyValuePair<int, int>> SplitVerticesUndo { get; set; }

    /// <summary>
    /// Pairs of a vertex id and a point. UndoVertexMovement writes each point back onto the vertex
    /// found for its id.
    /// </summary>
    [field: PersistedField(4)]
    private IwTArray<KeyValuePair<int, IwVector3d>> MoveVerticesUndo { get; set; }

    [field: PersistedField(5)] private IwTArray<int> MakeFacesUndo { get; set; }

    [field: PersistedField(6)] private IwTArray<int> MakeFacesUndoFirst { get; set; }

    [field: PersistedField(7)] private IwTArray<int> MakeVerticesUndo { get; set; }

    [field: PersistedField(8)] private IwTArray<int> MakeVertexSplitPolyEdgeUndo { get; set; }

    [field: PersistedField(9)] private IwTArray<int> MakeSingleVertexLoopInFaceUndo { get; set; }

    /// <summary>
    /// Ids here are resolved as edges by both GetNewEdgesCreatedByOperation and
    /// GetNewFacesCreatedByOperation; the latter takes the face on each edge's radial side.
    /// </summary>
    [field: PersistedField(10)] private IwTArray<int> MakeEdgeSplitFaceUndo { get; set; }

    [field: PersistedField(11)] private IwTArray<int> MakeFaceFromWiresUndo { get; set; }

    /// <summary>
    /// Ids resolved as edges by GetNewEdgesCreatedByOperation, after those from the edge-split
    /// list.
    /// </summary>
    [field: PersistedField(12)] private IwTArray<int> MakeWireEdgeUndo { get; set; }

    [field: PersistedField(13)]
    private IwTArray<KeyValuePair<int, int>> RemoveWiresFromLaminasUndo { get; set; }

    /// <summary>
    /// The only list declared nullable, though it is handled like the others: null until
    /// NewWireEdgeHalfsUndoGet creates it.
    /// </summary>
    [field: PersistedField(14)] private IwTArray<int>? NewWireEdgeHalfsUndo { get; set; }

    [field: PersistedField(15)]
    private IwTArray<KeyValuePair<int, IwAttribute>> RemoveFaceAttributesUndo { get; set; }

    [field: PersistedField(16)]
    private IwTArray<KeyValuePair<int, int>> AddFaceAttributesUndo { get; set; }

    [field: PersistedField(17)]
    private IwTArray<KeyValuePair<int, int>> SetFaceMaterialUndo { get; set; }

    [field: PersistedField(18)]
    private IwTArray<KeyValuePair<int, IwAttribute>> RemoveEdgeAttributesUndo { get; set; }

    [field: PersistedField(19)]
    private IwTArray<KeyValuePair<int, IwAttribute>> RemoveVertexAttributesUndo { get; set; }

    [field: PersistedField(20)]
    private IwTArray<KeyValuePair<int, int>> AddEdgeAttributesUndo { get; set; }

    [field: PersistedField(21)]
    private IwTArray<KeyValuePair<int, int>> AddVertexAttributesUndo { get; set; }

    [field: PersistedField(22)]
    private IwTArray<KeyValuePair<int, IwVector3d>> RemoveVertexUndo { get; set; }

    protected internal IwTArray<KeyValuePair<int, int>> MakeLaminaEdgesUndoGet()
    {
        // Lazy creation: the first call allocates an empty list and every later call returns that
        // same instance, so entries appended through the result stay recorded on this operation.
        // The other ...UndoGet methods follow the same pattern.
        if (MakeLaminaEdgesUndo == null) MakeLaminaEdgesUndo = new IwTArray<KeyValuePair<int, int>>();
        return MakeLaminaEdgesUndo;
    }

    protected internal IwTArray<KeyValuePair<int, int>> SplitVerticesUndoGet()
    {
        if (SplitVerticesUndo == null) SplitVerticesUndo = new IwTArray<KeyValuePair<int, int>>();
        return SplitVerticesUndo;
    }

    protected internal IwTArray<KeyValuePair<int, IwVector3d>> MoveVerticesUndoGet()
    {
        if (MoveVerticesUndo == null)
            MoveVerticesUndo = new IwTArray<KeyValuePair<int, IwVector3d>>();
        return MoveVerticesUndo;
    }

    protected internal IwTArray<int> MakeFacesUndoGet()
    {
        if (MakeFacesUndo == null) MakeFacesUndo = new IwTArray<int>();
        return MakeFacesUndo;
    }

    protected internal IwTArray<int> MakeFacesUndoFirstGet()
    {
        if (MakeFacesUndoFirst == null) MakeFacesUndoFirst = new IwTArray<int>();
        return MakeFacesUndoFirst;
    }

    protected internal IwTArray<int> MakeVerticesUndoGet()
    {
        if (MakeVerticesUndo == null) MakeVerticesUndo = new IwTArray<int>();
        return MakeVerticesUndo;
    }

    protected internal IwTArray<int> MakeVertexSplitPolyEdgeUndoGet()
    {
        if (MakeVertexSplitPolyEdgeUndo == null) MakeVertexSplitPolyEdgeUndo = new IwTArray<int>();
        return MakeVertexSplitPolyEdgeUndo;
    }

    protected internal IwTArray<int> MakeSingleVertexLoopInFaceUndoGet()
    {
        if (MakeSingleVertexLoopInFaceUndo == null) MakeSingleVertexLoopInFaceUndo = new IwTArray<int>();
        return MakeSingleVertexLoopInFaceUndo;
    }

    protected internal IwTArray<int> MakeEdgeSplitFaceUndoGet()
    {
        if (MakeEdgeSplitFaceUndo == null) MakeEdgeSplitFaceUndo = new IwTArray<int>();
        return MakeEdgeSplitFaceUndo;
    }

    protected internal void DeleteFacesUndoStreamsAddBrep(IwPolyBrep polyBrep)
    {
        // Each call serializes the whole current brep into a fresh stream and appends it, so n
        // calls leave n snapshots in call order.
        polyBrep.WritePolyBrepToMemoryStream(out var ms, 50);
        if (DeleteFacesUndoStreams == null)
            DeleteFacesUndoStreams = new IwTArray<MemoryStream>();
        DeleteFacesUndoStreams.Add(ms);
    }

    protected internal IwTArray<int> MakeFaceFromWiresUndoGet()
    {
        if (MakeFaceFromWiresUndo == null) MakeFaceFromWiresUndo = new IwTArray<int>();
        return MakeFaceFromWiresUndo;
    }

    protected internal IwTArray<int> MakeWireEdgeUndoGet()
    {
        if (MakeWireEdgeUndo == null) MakeWireEdgeUndo = new IwTArray<int>();
        return MakeWireEdgeUndo;
    }

    protected internal IwTArray<KeyValuePair<int, int>> RemoveWiresFromLaminasUndoGet()
    {
        if (RemoveWiresFromLaminasUndo == null)
            RemoveWiresFromLaminasUndo = new IwTArray<KeyValuePair<int, int>>();
        return RemoveWiresFromLaminasUndo;
    }

    protected internal IwTArray<int> NewWireEdgeHalfsUndoGet()
    {
        if (NewWireEdgeHalfsUndo == null) NewWireEdgeHalfsUndo = new IwTArray<int>();
        return NewWireEdgeHalfsUndo;
    }

    protected internal IwTArray<KeyValuePair<int, IwAttribute>> RemoveFaceAttributesUndoGet()
    {
        if (RemoveFaceAttributesUndo == null)
            RemoveFaceAttributesUndo = new IwTArray<KeyValuePair<int, IwAttribute>>();
        return RemoveFaceAttributesUndo;
    }

    protected internal IwTArray<KeyValuePair<int, int>> AddFaceAttributesUndoGet()
    {
        if (AddFaceAttributesUndo == null) AddFaceAttributesUndo = new IwTArray<KeyValuePair<int, int>>();
        return AddFaceAttributesUndo;
    }

    protected internal IwTArray<KeyValuePair<int, int>> SetFaceMaterialUndoGet()
    {
        if (SetFaceMaterialUndo == null) SetFaceMaterialUndo = new IwTArray<KeyValuePair<int, int>>();
        return SetFaceMaterialUndo;
    }

    protected internal IwTArray<KeyValuePair<int, IwAttribute>> RemoveEdgeAttributesUndoGet()
    {
        if (RemoveEdgeAttributesUndo == null)
            RemoveEdgeAttributesUndo = new IwTArray<KeyValuePair<int, IwAttribute>>();
        return RemoveEdgeAttributesUndo;
    }

    protected internal IwTArray<KeyValuePair<int, IwAttribute>> RemoveVertexAttributesUndoGet()
    {
        if (RemoveVertexAttributesUndo == null)
            RemoveVertexAttributesUndo = new IwTArray<KeyValuePair<int, IwAttribute>>();
        return RemoveVertexAttributesUndo;
    }

    protected internal IwTArray<KeyValuePair<int, int>> AddEdgeAttributesUndoGet()
    {
        if (AddEdgeAttributesUndo == null) AddEdgeAttributesUndo = new IwTArray<KeyValuePair<int, int>>();
        return AddEdgeAttributesUndo;
    }

    protected internal IwTArray<KeyValuePair<int, int>> AddVertexAttributesUndoGet()
    {
        if (AddVertexAttributesUndo == null) AddVertexAttributesUndo = new IwTArray<KeyValuePair<int, int>>();
        return AddVertexAttributesUndo;
    }

    protected internal IwTArray<KeyValuePair<int, IwVector3d>> RemoveVertexUndoGet()
    {
        if (RemoveVertexUndo == null)
            RemoveVertexUndo = new IwTArray<KeyValuePair<int, IwVector3d>>();
        return RemoveVertexUndo;
    }


    /// <summary>
    /// Every undo list and stream starts null. Nothing is allocated until a getter,
    /// DeleteFacesUndoStreamsAddBrep or WritePolyBrepToUndoStream needs it, so an operation that
    /// records no changes of a kind carries no list for it.
    /// </summary>
    protected IwPolyModelingOperation()
    {
        PolyBrepInStream = null;
        MakeLaminaEdgesUndo = null;
        SplitVerticesUndo = null;
        MoveVerticesUndo = null;
        MakeFacesUndo = null;
        MakeFacesUndoFirst = null;
        MakeVerticesUndo = null;
        MakeVertexSplitPolyEdgeUndo = null;
        MakeSingleVertexLoopInFaceUndo = null;
        MakeEdgeSplitFaceUndo = null;
        MakeFaceFromWiresUndo = null;
        MakeWireEdgeUndo = null;
        RemoveWiresFromLaminasUndo = null;
        NewWireEdgeHalfsUndo = null;
        RemoveFaceAttributesUndo = null;
        AddFaceAttributesUndo = null;
        SetFaceMaterialUndo = null;
        RemoveEdgeAttributesUndo = null;
        RemoveVertexAttributesUndo = null;
        AddEdgeAttributesUndo = null;
        AddVertexAttributesUndo = null;
        RemoveVertexUndo = null;
        DeleteFacesUndoStreams = null;
    }

    /// <summary>
    /// Only the managed branch releases anything: the snapshot stream, each lazily created id list,
    /// and the snapshot list, whose streams are disposed before the list itself. The
    /// null-conditional calls skip lists that were never created, and only PolyBrepInStream is set
    /// back to null here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (PolyBrepInStream != null)
            {
                PolyBrepInStream.Dispose();
                PolyBrepInStream = null;
            }

            AddEdgeAttributesUndo?.Dispose();
            AddVertexAttributesUndo?.Dispose();
            AddFaceAttributesUndo?.Dispose();
            MakeEdgeSplitFaceUndo?.Dispose();
            MakeFaceFromWiresUndo?.Dispose();
            MakeFacesUndo?.Dispose();
            MakeFacesUndoFirst?.Dispose();
            MakeLaminaEdgesUndo?.Dispose();
            MakeSingleVertexLoopInFaceUndo?.Dispose();
            MakeVertexSplitPolyEdgeUndo?.Dispose();
            MakeVerticesUndo?.Dispose();
            MakeWireEdgeUndo?.Dispose();
            MoveVerticesUndo?.Dispose();
            NewWireEdgeHalfsUndo?.Dispose();
            RemoveEdgeAttributesUndo?.Dispose();
            RemoveVertexAttributesUndo?.Dispose();
            RemoveFaceAttributesUndo?.Dispose();
            SetFaceMaterialUndo?.Dispose();
            RemoveVertexUndo?.Dispose();
            RemoveWiresFromLaminasUndo?.Dispose();
            SplitVerticesUndo?.Dispose();
            if (DeleteFacesUndoStreams != null)
            {
                DeleteFacesUndoStreams.DisposeContents();
                DeleteFacesUndoStreams.Dispose();
            }
        }
    }

    /// <summary>
    /// Only IwException is caught: it triggers Undo on the same brep and becomes UnknownError. Any
    /// other exception type propagates unchanged, and a normal return passes the subclass's error
    /// code through as is.
    /// </summary>
    public IwModelerErrorCodes ExecuteCommand(IwPolyBrep polyBrep)
    {
        try
        {
            return ExecuteCommandInternal(polyBrep);
        }
        catch (IwException)
        {
            Undo(polyBrep);
            return IwModelerErrorCodes.UnknownError;
        }
    }


    /// <summary>
    /// Exchanges, rather than copies, the vertex-move lists of the two operations, so afterwards
    /// each holds the list the other had; either may be null. Calling it twice restores the
    /// original assignment.
    /// </summary>
    public void SwapMoveUndo(IwPolyModelingOperation previous)
    {
        var temp = previous.MoveVerticesUndo;
        previous.MoveVerticesUndo = MoveVerticesUndo;
        MoveVerticesUndo = temp;
    }

//   Calculates average and minimum edge size in the polybrep.

    public static void ComputeMinAndAverageEdgeSize(IwPolyBrep polyBrep, out double averageEdgeSize,
        out double minEdgeSize)
    {
        var polyEdges = new IwTArray<IwPolyEdge>();
        polyBrep.GetPolyEdges(polyEdges);
        // A very large starting value, so the running minimum is set by the edges themselves.
        minEdgeSize = 1.7976931348623158e+307;
        var totalLength = 0.0;
        foreach (var edge in polyEdges)
        {
            var edgeLength = edge.Length();
            if (edgeLength < minEdgeSize) minEdgeSize = edgeLength;
            totalLength += edgeLength;
        }

        // Example: edges of length 1, 2 and 3 give minEdgeSize 1 and averageEdgeSize 6 / 3 = 2.
        // With no edges the loop never runs, so the minimum keeps its starting value and the
        // average is 0.0 divided by zero, which in double arithmetic is NaN.
        averageEdgeSize = totalLength / polyEdges.Size;
    }

    public IwModelerErrorCodes GetNewEdgesCreatedByOperation(IwPolyBrep polyBrep, IwTArray<IwPolyEdge> newEdges)
    {
        // The output array is cleared first, so it holds only this call's results. Edges from the
        // edge-split list come before wire edges, and an id that no longer maps to an edge is
        // dropped rather than failing the call.
        newEdges.ReSet();
        if (MakeEdgeSplitFaceUndo != null)
            foreach (var id in MakeEdgeSplitFaceUndo)
            {
                var polyEdge = polyBrep.IDMappersGetPolyEdge(id);
                if (polyEdge != null)
                    newEdges.Add(polyEdge);
            }

        if (MakeWireEdgeUndo != null)
            foreach (var id in MakeWireEdgeUndo)
            {
                var polyEdge = polyBrep.IDMappersGetPolyEdge(id);
                if (polyEdge != null)
                    newEdges.Add(polyEdge);
            }

        // Success is returned in every case, including when neither list was ever created and the
        // output is left empty.
        return IwModelerErrorCodes.Success;
    }

    public IwModelerErrorCodes GetNewFacesCreatedByOperation(IwPolyBrep polyBrep, IwTArray<IwPolyFace> newFaces)
    {
        // Ids in MakeFacesUndo are mapped straight to faces and added as returned, ahead of any
        // faces found through edge-split edges.
        newFaces.ReSet();
        if (MakeFacesUndo != null)
            foreach (var id in MakeFacesUndo)
                newFaces.Add(polyBrep.IDMappersGetPolyFace(id));

        if (MakeEdgeSplitFaceUndo != null)
            foreach (var id in MakeEdgeSplitFaceUndo)
            {
                var polyEdge = polyBrep.IDMappersGetPolyEdge(id);
                // This assumes every edge still found for an id in MakeEdgeSplitFaceUndo has a
                // radial. As in GetNewEdgesCreatedByOperation, a missing edge is skipped
                // here.
                if (polyEdge == null)
                    continue;
                // Each surviving edge contributes the face of its radial. If two ids lead to the
                // same face, that face is added twice, since nothing here removes duplicates.
                var polyFace = polyEdge.Radial.PolyFace;
                newFaces.Add(polyFace);
            }

        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Sets the corner flag only on vertices whose UniqueId is in cornerIds. Vertices not listed
    /// keep whatever flag they had, and ids with no matching vertex are ignored.
    /// </summary>
    public static void SetVertexCornerFlags(IwPolyBrep destination, HashSet<int> cornerIds)
    {
        var polyVertexArray = new IwTArray<IwPolyVertex>();
        destination.GetPolyVertices(polyVertexArray);
        foreach (var poly in polyVertexArray)
            if (cornerIds.Contains(poly.UniqueId))
                poly.IsSubDCorner = true;
    }

    public virtual IwModelerErrorCodes UndoVertexMovement(IwPolyBrep polyBrep)
    {
        if (MoveVerticesUndo != null)
        {
            // Entries are replayed newest first so that a vertex moved several times ends at its
            // oldest recorded point: entries (7, A) then (7, B) set vertex 7 to B and then to A.
            // Vertices whose id no longer resolves are skipped.
            for (var j = MoveVerticesUndo.Size - 1; j >= 0; j--)
            {
                var pair = MoveVerticesUndo[j];
                var vertex = polyBrep.IDMappersGetPolyVertex(pair.Key);
                if (vertex != null)
                    vertex.Point = pair.Value;
            }

            // The list is emptied, not discarded, so a second call changes nothing and still
            // returns Success.
            MoveVerticesUndo.ReSet();
        }

        return IwModelerErrorCodes.Success;
    }

// Write the polybrep to the member variable polyBrepInStream.
// In case there is an error during a subd execution the polybrep
// can be put back in its initial state (the state the polybrep was in
// before being executed by a subd).

    public IwModelerErrorCodes WritePolyBrepToUndoStream(IwPolyBrep polyBrep)
    {
        // With undo disabled, no snapshot is taken and any earlier one is kept as it was.
        if (UndoDisabled) return IwModelerErrorCodes.Success;

        // An older snapshot is released before a new one is taken, so only the latest state is
        // kept.
        if (PolyBrepInStream != null)
        {
            PolyBrepInStream.Dispose();
            PolyBrepInStream = null;
        }

        PolyBrepInStream = new MemoryStream();
        try
        {
            polyBrep.WritePolyBrepToMemoryStream(out var ms, 50);
            PolyBrepInStream = ms;
            PolyBrepInStream.Flush();
            // Rewinding lets the stream be read from the start; UpdatePolyBrepFromUndoStream also
            // resets Position itself before reading.
            PolyBrepInStream.Position = 0;
        }
        catch
        {
            // A failed snapshot leaves PolyBrepInStream null and still reports Success. The
            // failure then surfaces only through this assert and through a later
            // UpdatePolyBrepFromUndoStream returning UnknownError.
            IwAssert.Message("Unable to make undo backup for Brep");
            PolyBrepInStream.Dispose();
            PolyBrepInStream = null;
        }

        return IwModelerErrorCodes.Success;
    }

    public IwModelerErrorCodes UpdatePolyBrepFromUndoStream(IwPolyBrep polyBrep)
    {
        // When there is no snapshot, whether from UndoDisabled, a failed write or an earlier
        // restore, the brep is left untouched and UnknownError is returned.
        if (PolyBrepInStream == null)
        {
            IwAssert.Fails();
            return IwModelerErrorCodes.UnknownError;
        }

        if (PolyBrepInStream.CanRead)
        {
            PolyBrepInStream.Position = 0;
            // The snapshot is read into a temporary brep and its contents are then moved into the
            // caller's brep, so the caller keeps the same object while its contents are replaced
            // with the saved state.
            var holdPolyBrep = new IwPolyBrep(1e-6);
            holdPolyBrep.ReadPolyBrepFromMemoryStream(PolyBrepInStream);
            holdPolyBrep.MoveContentsTo(polyBrep);
            holdPolyBrep.Dispose();
        }
        else
        {
            IwAssert.Fails();
        }

        // The snapshot is used up whether or not it could be read, so each write allows at most
        // one restore; a second restore hits the null branch above.
        PolyBrepInStream.Dispose();
        PolyBrepInStream = null;
        return IwModelerErrorCodes.Success;
    }
}
