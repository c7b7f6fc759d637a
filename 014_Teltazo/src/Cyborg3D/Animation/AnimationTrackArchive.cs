/*
 * Saves an animation track, or any graph node, as bytes and later rebuilds it inside a sequence.
 * Capture writes the node and everything reachable from it through the database writer, with the
 * same schema registry that a document save uses. It also records the node's GUID and its position
 * among its parent's children. ReadNode turns the bytes back into a fresh node, and RestoreNode
 * puts that node into a sequence at the recorded position.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System.IO;
using System.Linq;

namespace Teltazo.Cyborg3D.Animation;

internal sealed record AnimationTrackArchive(Guid Id, int Index, byte[] Data)
{
    internal static AnimationTrackArchive Capture(IwAnimationTrack track) => CaptureNode(track);

    internal static AnimationTrackArchive CaptureNode(GraphNode track)
    {
        using MemoryStream stream = new();
        using IwDatabaseIO io = new(IwIOType.WriteToDatabase, stream)
        {
            AttributeIndexDictionary = new(),
            // The document's save sets the same registry; without it no persisted field is written.
            SchemaRegistry = DocumentSchema.CreateRegistry()
        };
        IwTArray<GraphNode> nodes = [];
        // Collects every node reachable from the track, so that the whole subgraph can be numbered
        // locally.
        track.TraverseGraphCollectNodes(new IwHashArray<GraphNode>(nodes));
        // Saves the current serialization indices and the global counter, so that the renumbering
        // below can be undone.
        int[] previousIndices = [.. nodes.Select(node => node.IndexForSerialization)];
        int previousSerializationIndex = IwAObject.LastSerializationIndex;
        try
        {
            // Numbers the nodes 0 to n-1 and resets the counter, so references inside the archive
            // depend only on this subgraph; the finally block restores the indices and the counter
            // even if the write throws.
            for (int index = 0; index < nodes.Count; index++)
                nodes[index].IndexForSerialization = index;
            IwAObject.LastSerializationIndex = -1;
            IwAObject.WriteObjectToDB(track, io);
        }
        finally
        {
            for (int index = 0; index < nodes.Count; index++)
                nodes[index].IndexForSerialization = previousIndices[index];
            IwAObject.LastSerializationIndex = previousSerializationIndex;
        }

        // Index is the track's position among its parent's children, or 0 when it has no parent.
        return new AnimationTrackArchive(track.UniqueGUID,
            track.Parent?.GetChildren().ToList().IndexOf(track) ?? 0,
            stream.ToArray());
    }

    internal IwAnimationTrack? Read() => (IwAnimationTrack?)ReadNode();

    private GraphNode? ReadNode()
    {
        using MemoryStream stream = new(Data, false);
        using IwDatabaseIO io = new(IwIOType.ReadFromDatabase, stream) { SchemaRegistry = DocumentSchema.CreateRegistry() };
        bool previousDbOperation = GlobalCore.InsideDBOperation;
        try
        {
            // The read runs with InsideDBOperation set, and the previous value is restored
            // afterwards, also when the read fails.
            GlobalCore.InsideDBOperation = true;
            GraphNode node = (GraphNode)IwAObject.ReadObjectFromDB(io);
            node.RefreshAllGuidMaps();
            return node;
        }
        finally { GlobalCore.InsideDBOperation = previousDbOperation; }
    }

    internal IwAnimationTrack? Restore(IwAnimationSequence sequence) => (IwAnimationTrack?)RestoreNode(sequence);

    internal GraphNode? RestoreNode(IwAnimationSequence sequence)
    {
        GraphNode? track = ReadNode();
        // The new track is appended, then taken off the end and inserted at the saved Index,
        // clamped to the list's size; for example, Index 5 with 3 other children puts it at
        // position 3, the end.
        sequence.AddChild(track);
        IwTArray<GraphNode> children = sequence.GetChildren();
        children.RemoveAt(children.Count - 1);
        children.InsertAt(Math.Clamp(Index, 0, children.Count), track);
        return track;
    }
}
