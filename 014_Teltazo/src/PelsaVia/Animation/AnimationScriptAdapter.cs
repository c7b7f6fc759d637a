/*
 * Converts a document's animation sequences and scene cameras to JSON and back for diagnostic
 * scripting, and registers itself as the journal's adapter when the module loads. Evaluate samples
 * each sequence at fixed fractions of its length and at its keyframe times, recording object
 * placements, opacity and camera pose at each time. Capture records sequences and cameras, giving
 * each camera's descendant nodes an identifier built from their type and their position within
 * that type. Apply takes a state in Capture's shape and validates all of it into detached drafts
 * before it touches the document. It then disposes entries that are not in the state, rewrites
 * only entries whose JSON differs from a fresh Capture, and disposes the drafts in a finally
 * block.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.Cyborg3D.Animation;

namespace Teltazo.PelsaVia.Animation;

sealed class AnimationScriptAdapter : IDiagnosticAnimationAdapter
{
    /// <summary>
    /// Module initializers run before other code in this assembly is used, so the journal has its
    /// adapter before any script can reach it.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => DiagnosticAnimationJournal.Adapter = new AnimationScriptAdapter();

    public JsonObject Evaluate(PlatformContext context)
    {
        JsonObject result = new();
        // Gathers sequences from every AnimationContainer child, whereas Capture uses
        // SingleOrDefault and so expects at most one.
        foreach (IwAnimationSequence sequence in context.GetChildren().OfType<AnimationContainer>().SelectMany(c => c.Animations))
        {
            sequence.Validate();
            JsonArray samples = new();
            // Sample times are five fixed fractions of Length plus at most 256 keyframe times,
            // taking the smallest first, then merged, deduplicated and sorted. For example, Length
            // 8 with keyframes at 1 and 2 gives 0, 1, 2, 4, 6, 8.
            foreach (double time in new[] { 0.0, sequence.Length / 4.0, sequence.Length / 2.0, sequence.Length * .75, sequence.Length }
                .Concat(sequence.Tracks.SelectMany(t => t.AllKeyframes).Select(k => k.Time).Distinct().Order().Take(256)).Distinct().Order())
            {
                IReadOnlyDictionary<Guid, IwAxis2Placement> placements = ObjectTransformAnimation.EvaluatePreviewDeltas(sequence, context, time);
                // Entries are sorted by GUID so that the same scene always serializes in the same
                // order.
                samples.Add(new JsonObject { ["Time"] = time,
                    ["Objects"] = JsonSerializer.SerializeToNode(placements.OrderBy(p => p.Key).ToDictionary(p => p.Key, p => AssemblyTransforms.Pack(p.Value.GetIwMatrixWithScale()))),
                    ["Opacity"] = JsonSerializer.SerializeToNode(IwObjectOpacityAnimation.Evaluate(sequence, time).OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.Value)),
                    ["Camera"] = JsonSerializer.SerializeToNode(IwCameraAnimation.Evaluate(sequence.CameraKeys, time)) });
            }
            // The "N" format is 32 hex digits with no hyphens, which matches the keys that Apply
            // parses.
            result.Add(sequence.UniqueGUID.ToString("N"), samples);
        }
        return result;
    }

    public JsonObject Capture(PlatformContext context)
    {
        JsonObject sequences = new();
        foreach (IwAnimationSequence sequence in context.GetChildren().OfType<AnimationContainer>().SingleOrDefault()?.Animations ?? [])
            sequences.Add(sequence.UniqueGUID.ToString("N"), new JsonObject { ["Name"] = sequence.Name, ["Visible"] = sequence.IsNodeVisible,
                ["Data"] = JsonNode.Parse(AnimationEditor.SerializeForScript(sequence)) });
        JsonObject cameras = new();
        foreach (SceneCamera camera in context.GetChildren().OfType<CameraContainer>().SingleOrDefault()?.Cameras ?? [])
        {
            JsonObject map = new();
            // Identifiers look like "TypeFullName#0", "TypeFullName#1", numbered in enumeration
            // order within each type. Apply rebuilds keys the same way to put GUIDs back, so it
            // depends on child enumeration order staying the same.
            foreach (var group in camera.GetChildrenRecursive<GraphNode>().GroupBy(n => n.GetType().FullName!))
            {
                int i = 0;
                foreach (GraphNode node in group)
                    map.Add($"{group.Key}#{i++}", node.UniqueGUID.ToString("N"));
            }
            cameras.Add(camera.UniqueGUID.ToString("N"), new JsonObject { ["Name"] = camera.Name, ["Visible"] = camera.IsNodeVisible,
                ["View"] = JsonSerializer.SerializeToNode(camera.View), ["Locks"] = JsonSerializer.SerializeToNode(camera.LockSettings),
                ["Identifiers"] = map });
        }
        // Apply rejects any state that does not have exactly these two keys.
        return new JsonObject { ["Sequences"] = sequences, ["Cameras"] = cameras };
    }

    public void Apply(PlatformContext context, JsonObject state)
    {
        // The count limits put a bound on how much work a single state can cause before per-entry
        // validation starts.
        if (state.Count != 2 || state["Sequences"] is not JsonObject sequences || state["Cameras"] is not JsonObject cameras
            || sequences.Count > 1000 || cameras.Count > 1000) throw new InvalidDataException("Invalid animation script state.");
        var drafts = new Dictionary<Guid, IwAnimationSequence>();
        var cameraDrafts = new List<(Guid id, string name, bool visible, IwCameraPose view, CameraLockSettings locks, JsonObject map)>();
        // Holds every GUID in the state: sequence keys, the GUIDs of sequence children, camera
        // keys and camera identifier values. Each one may appear only once.
        var allIds = new HashSet<Guid>();
        // A name must not be blank and may have at most 500 characters.
        string Name(JsonObject record) { string? s = record["Name"]?.GetValue<string>(); if (string.IsNullOrWhiteSpace(s) || s.Length > 500) throw new InvalidDataException("Invalid animation name."); return s; }
        // Accepts only non-empty "N"-format GUIDs not already in allIds, and adds the GUID to
        // allIds as a side effect.
        Guid Id(string text) { if (!Guid.TryParseExact(text, "N", out Guid id) || id == Guid.Empty || !allIds.Add(id)) throw new InvalidDataException("Invalid or duplicate animation identity."); return id; }
        try
        {
            foreach (var pair in sequences)
            {
                Guid id = Id(pair.Key); JsonObject record = pair.Value as JsonObject ?? throw new InvalidDataException("Missing animation sequence.");
                string js = record["Data"]?.ToJsonString() ?? throw new InvalidDataException("Missing animation data.");
                // The draft is added to drafts right after parsing, so the finally block disposes
                // it even if a check on a later line throws.
                IwAnimationSequence sequence = AnimationEditor.Parse(js); drafts.Add(id, sequence); sequence.UniqueGUID = id; sequence.Name = Name(record); sequence.IsNodeVisible = record["Visible"]!.GetValue<bool>();
                // A sequence parsed from another document's data is rejected.
                if (sequence.DocumentId != context.UniqueGUID) throw new InvalidDataException("Animation belongs to a different document.");
                foreach (var child in sequence.GetChildrenRecursive<GraphNode>()) if (!allIds.Add(child.UniqueGUID)) throw new InvalidDataException("Duplicate animation child identity.");
            }
            foreach (var pair in cameras)
            {
                Guid id = Id(pair.Key); JsonObject record = pair.Value as JsonObject ?? throw new InvalidDataException("Missing scene camera.");
                IwCameraPose view = record["View"]?.Deserialize<IwCameraPose>() ?? throw new InvalidDataException("Missing camera view.");
                CameraLockSettings locks = record["Locks"]?.Deserialize<CameraLockSettings>() ?? throw new InvalidDataException("Missing camera constraints.");
                view.Validate(); locks.Validate();
                JsonObject map = record["Identifiers"] as JsonObject ?? throw new InvalidDataException("Missing camera identities.");
                // The values are checked only for format and uniqueness here; they are assigned to
                // live nodes later.
                foreach (var idPair in map) Id(idPair.Value!.GetValue<string>());
                cameraDrafts.Add((id, Name(record), record["Visible"]!.GetValue<bool>(), view, locks, map));
            }
            // Names must be unique ignoring case, checked separately among sequences and among
            // cameras.
            if (drafts.Values.Select(s => s.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != drafts.Count
                || cameraDrafts.Select(c => c.name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != cameraDrafts.Count)
                throw new InvalidDataException("Duplicate animation or scene camera name.");
            AnimationContainer container = context.AnimationContainer; CameraContainer cameraContainer = context.CameraContainer;
            // Nodes already under either container may keep their GUIDs. Any other node in the
            // document that uses a GUID from the state is a collision.
            HashSet<GraphNode> owned = new(container.GetChildrenRecursive<GraphNode>().Concat(cameraContainer.GetChildrenRecursive<GraphNode>()), ReferenceEqualityComparer.Instance);
            if (context.GetChildrenRecursive<GraphNode>().Any(n => !owned.Contains(n) && allIds.Contains(n.UniqueGUID))) throw new InvalidDataException("Animation identity collides with another model object.");
            // Taken before any change so that unchanged entries can be detected by comparing JSON.
            JsonObject current = Capture(context);
            // ToArray takes a snapshot because Dispose changes the collection being enumerated.
            foreach (var extra in container.Animations.Where(s => !drafts.ContainsKey(s.UniqueGUID)).ToArray()) extra.Dispose();
            // A new sequence has no current entry, so the lookup gives null, DeepEquals is false,
            // and the sequence is created below.
            foreach (var pair in drafts) if (!JsonNode.DeepEquals(current["Sequences"]?[pair.Key.ToString("N")], sequences[pair.Key.ToString("N")]))
            {
                var sequence = container.Animations.SingleOrDefault(s => s.UniqueGUID == pair.Key) ?? new IwAnimationSequence(container) { UniqueGUID = pair.Key };
                // The live sequence takes its content from the draft, so the draft itself never
                // enters the document.
                sequence.Name = pair.Value.Name; sequence.IsNodeVisible = pair.Value.IsNodeVisible; new AnimationEditor(sequence).RestoreForScript(pair.Value); sequence.MarkModified();
            }
            foreach (SceneCamera camera in cameraContainer.Cameras.Where(c => !cameraDrafts.Any(d => d.id == c.UniqueGUID)).ToArray()) camera.Dispose();
            foreach (var draft in cameraDrafts) if (!JsonNode.DeepEquals(current["Cameras"]?[draft.id.ToString("N")], cameras[draft.id.ToString("N")]))
            {
                SceneCamera camera = cameraContainer.Cameras.SingleOrDefault(c => c.UniqueGUID == draft.id) ?? new SceneCamera(cameraContainer) { UniqueGUID = draft.id };
                // The camera's view is stored on its single keyframe child, which is created if
                // the camera has none.
                camera.Name = draft.name; camera.IsNodeVisible = draft.visible; (camera.GetChildren().OfType<IwCameraKeyframe>().SingleOrDefault() ?? new(camera)).View = draft.view;
                // Whether a command child or constraints child exists in the map decides whether
                // that child is kept or disposed. Locks are applied only when constraints are
                // listed.
                if (draft.map.Any(p => p.Key.StartsWith(typeof(CameraContainerCmd).FullName + "#", StringComparison.Ordinal))) camera.CameraObject?.Invalidate(ValidationTypes.All);
                else foreach (CameraContainerCmd old in camera.GetChildren().OfType<CameraContainerCmd>().ToArray()) old.Dispose();
                if (draft.map.Any(p => p.Key.StartsWith(typeof(SceneCameraConstraints).FullName + "#", StringComparison.Ordinal))) camera.LockSettings = draft.locks;
                else foreach (SceneCameraConstraints old in camera.GetChildren().OfType<SceneCameraConstraints>().ToArray()) old.Dispose();
                var nodes = new Dictionary<string, GraphNode>(); foreach (var group in camera.GetChildrenRecursive<GraphNode>().GroupBy(n => n.GetType().FullName!)) { int i = 0; foreach (GraphNode n in group) nodes.Add($"{group.Key}#{i++}", n); }
                // The camera's type#index keys must match the map exactly. For example, a map with
                // Type#0 and Type#1 fails against a camera that has only one node of that type.
                if (!nodes.Keys.ToHashSet().SetEquals(draft.map.Select(p => p.Key))) throw new InvalidDataException("Scene camera structure differs.");
                // Gives each live node the GUID that the map records for its key.
                foreach (var n in nodes) n.Value.UniqueGUID = Guid.ParseExact(draft.map[n.Key]!.GetValue<string>(), "N");
            }
            // GUIDs changed above, so the lookup maps are rebuilt. If no sequence is active, the
            // first one is selected, or null when there are none.
            context.RefreshAllGuidMaps(); if (container.ActiveSequence == null) container.SelectAnimation(container.Animations.FirstOrDefault());
            context.IsContextModified = true;
        }
        finally { foreach (var s in drafts.Values) if (!s.IsDisposed) s.Dispose(); }
    }
}
