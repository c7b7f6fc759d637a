/*
 * Serves the animation operations of the MCP bridge for the open document. Execute answers the
 * list, describe and inspect calls and hands execute_animation_command to Run, which either
 * creates an animation through the container or keys an object pose through an AnimationEditor.
 * Render reads and writes render settings and starts render jobs. It splits incoming parameters
 * between the per-animation options, kept in renderOptions for this instance's lifetime, and the
 * general render settings owned by McpPresentationService. Register installs one instance as the
 * application's animation host when the module loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>
/// The MCP animation tools over the animation editor's own operations: the document's animation
/// container makes animations, an AnimationEditor on the sequence keys objects, and
/// UIAnimationRenderCommands renders frames. No dialog or mouse mode is opened.
/// </summary>
public sealed class McpAnimationService : IMcpAnimationHost
{
    /// <summary>
    /// Runs when the assembly loads, so the bridge finds its animation host when it starts.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => ApplicationLifecycle.AnimationHost = new McpAnimationService();

    /// <summary>
    /// The ids and texts given out by list_animation_commands and describe_animation_command; Run
    /// accepts only these two ids, so a new entry here also needs a branch there.
    /// </summary>
    private static readonly (string Id, string Parameters)[] Commands =
    {
        ("new_animation", "{name?:string}. Adds an empty animation to the document and makes it the active one."),
        ("set_object_key", "{animationId:GUID, trackId?:GUID, objectIds?:[GUIDs], time:seconds, translation?:[x,y,z], rotation?:[x,y,z,w]}. Keys an object track's pose at time; a key within one frame of it is updated. Without trackId a new track is made for objectIds from list_objects. The pose moves the objects from their placement: translation in document units, rotation a unit quaternion."),
    };

    /// <summary>
    /// The render defaults of each animation in this bridge session, as set_animation_render_settings
    /// leaves them; an animation without an entry uses AnimationRenderOptions.Defaults.
    /// </summary>
    private readonly Dictionary<Guid, AnimationRenderOptions> renderOptions = new();

    /// <summary>
    /// Every operation that reaches Container fails with this message when no document is open,
    /// rather than with a null reference.
    /// </summary>
    private static AnimationContainer Container => (Global.OpenContext ?? throw new InvalidOperationException("No document is open.")).AnimationContainer;

    private static IwAnimationSequence Find(JsonElement args)
    {
        Guid id = McpSketchInputs.Id(args.GetProperty("animationId"));
        // SingleOrDefault also throws when two animations share the id, so a lookup never picks
        // one of them arbitrarily.
        return Container.Animations.SingleOrDefault(a => a.UniqueGUID == id) ?? throw new ArgumentException("animationId is not an animation of the current document.");
    }

    /// <summary>
    /// The summary shape returned by list_animations, get_animation and both commands, so a caller
    /// sees the updated track and key counts after an edit.
    /// </summary>
    private static object Info(IwAnimationSequence sequence) => new
    {
        animationId = sequence.UniqueGUID, name = sequence.Name, length = sequence.Length, framesPerSecond = sequence.FramesPerSecond,
        objectTrackCount = sequence.ObjectTracks.Count, cameraKeyCount = sequence.CameraKeys.Count
    };

    // Read without making the container, which would change the hierarchy the state token hashes.
    public object State() => Global.OpenContext?.GetChildren().OfType<AnimationContainer>().SingleOrDefault()?.Animations.Select(a => new { id = a.UniqueGUID, a.Name, data = AnimationEditor.SerializeForScript(a) }).ToArray();

    /// <summary>
    /// In list_animations the animations member evaluates Container first, so a missing document
    /// throws before OpenContext is dereferenced for the cameras.
    /// </summary>
    public object Execute(string operation, JsonElement args) => operation switch
    {
        "list_animation_commands" => Commands.Select(c => new { commandId = c.Id }).ToArray(),
        "describe_animation_command" => Commands.Where(c => c.Id == McpSketchInputs.Text(args, "commandId")).Select(c => new { commandId = c.Id, parameters = c.Parameters }).SingleOrDefault()
            ?? throw new ArgumentException("Unknown animation command. Call list_animation_commands for available ids."),
        "list_animations" => new
        {
            animations = Container.Animations.Select(Info).ToArray(),
            activeAnimationId = Container.ActiveSequence?.UniqueGUID,
            cameras = Global.OpenContext.GetChildren().OfType<CameraContainer>().SingleOrDefault()?.Cameras.Select(c => new { cameraId = c.UniqueGUID, name = c.Name }).ToArray()
        },
        "get_animation" => Inspect(Find(args), args),
        "execute_animation_command" => Run(McpSketchInputs.Text(args, "commandId"), args.GetProperty("parameters")),
        _ => throw new ArgumentException("Unknown animation operation.")
    };

    private static object Inspect(IwAnimationSequence sequence, JsonElement args)
    {
        // Offset defaults to 0 and limit to 20; GetInt32 throws on a non-integer value.
        int offset = args.TryGetProperty("offset", out JsonElement o) ? o.GetInt32() : 0, limit = args.TryGetProperty("limit", out JsonElement l) ? l.GetInt32() : 20;
        if (offset < 0 || limit is < 1 or > 100) throw new ArgumentException("offset must be nonnegative and limit 1..100.");
        // One track past the page tells whether another page follows.
        IwAnimationTrack[] page = sequence.Tracks.Skip(offset).Take(limit + 1).ToArray();
        // Example: with 45 tracks, offset 0 and limit 20, the page takes 21 and returns 20 with
        // nextOffset 20. With offset 40 the page holds 5 tracks and nextOffset is null. Keys that
        // are not object transform keyframes report a null pose.
        return new
        {
            animation = Info(sequence),
            tracks = page.Take(limit).Select(t => new
            {
                trackId = t.Id, name = t.Name, kind = t.Kind.ToString(), enabled = t.Enabled, objectIds = t.ObjectIds, start = t.Start, end = t.End,
                channels = t.Channels.Select(c => new
                {
                    channelId = c.Id, kind = c.Kind.ToString(), enabled = c.Enabled,
                    keys = c.Keyframes.Select(k => new { keyId = k.Id, time = k.Time, easeIn = k.EaseIn, easeOut = k.EaseOut, path = k.PathToNext, pose = (k as IwObjectTransformKeyframe)?.Pose }).ToArray(),
                    segments = c.Segments.Select(s => new { segmentId = s.Id, startKeyId = s.StartKeyframeId, endKeyId = s.EndKeyframeId }).ToArray()
                }).ToArray()
            }).ToArray(),
            nextOffset = page.Length > limit ? offset + limit : (int?)null,
            cameraViews = sequence.CameraCompositions.Select(c => new { viewId = c.UniqueGUID, name = c.Name, keyCount = c.Keys.Count }).ToArray()
        };
    }

    private static object Run(string commandId, JsonElement parameters)
    {
        if (commandId == "new_animation")
        {
            McpSketchInputs.Fields(parameters, "name");
            return Info(Container.CreateAnimation(parameters.TryGetProperty("name", out _) ? McpSketchInputs.Text(parameters, "name") : null));
        }
        // Any command id other than the two in Commands is rejected here.
        if (commandId != "set_object_key") throw new ArgumentException("Unknown animation command. Call list_animation_commands for available ids.");
        McpSketchInputs.Fields(parameters, "animationId", "trackId", "objectIds", "time", "translation", "rotation");
        IwAnimationSequence sequence = Find(parameters);
        // The time and pose are read and checked before a track is made for them.
        double time = McpSketchInputs.Number(parameters.GetProperty("time"));
        // A bad time is rejected before editor.Add runs, so a failed call never leaves a new track
        // behind without its key.
        if (time < 0 || time > AnimationEditor.MaximumTime) throw new ArgumentException("time must be 0 to 86400 seconds.");
        // Without a translation, the pose keeps the objects at their placement.
        IwVector3d move = parameters.TryGetProperty("translation", out JsonElement t) ? McpSketchInputs.Vector(t) : IwVector3d.Zero;
        // A missing rotation becomes the identity quaternion (0,0,0,1). A present one must be a
        // four-element array, each element read through Number; anything else throws.
        double[] turn = !parameters.TryGetProperty("rotation", out JsonElement r) ? new double[] { 0, 0, 0, 1 }
            : r.ValueKind == JsonValueKind.Array && r.GetArrayLength() == 4 ? r.EnumerateArray().Select(McpSketchInputs.Number).ToArray() : throw new ArgumentException("rotation must be [x,y,z,w].");
        var pose = new IwObjectTransformPose { Translation = new IwCameraVector(move.x, move.y, move.z), Rotation = new IwCameraRotation(turn[0], turn[1], turn[2], turn[3]) };
        // The pose is validated before an editor or track exists, so a rejected pose leaves the
        // sequence untouched.
        pose.Validate();
        var editor = new AnimationEditor(sequence);
        IwAnimationTrack track;
        // When trackId is given it wins and objectIds is not read at all.
        if (parameters.TryGetProperty("trackId", out JsonElement trackId))
        {
            Guid id = McpSketchInputs.Id(trackId);
            // Only object tracks match; a track of another kind with this id is rejected.
            track = sequence.ObjectTracks.SingleOrDefault(item => item.Id == id) ?? throw new ArgumentException("trackId is not an object track of this animation.");
        }
        else
        {
            // GetProperty throws when neither trackId nor objectIds is supplied.
            Guid[] ids = parameters.GetProperty("objectIds").EnumerateArray().Select(McpSketchInputs.Id).ToArray();
            // One id that does not resolve to a geometric object in the open document rejects the
            // whole list, so no partial track is made.
            if (ids.Length == 0 || ids.Any(id => Global.OpenContext.GetChildByGuid(id) is not AbsGeometricObject))
                throw new ArgumentException("objectIds must name objects from list_objects.");
            track = editor.Add(ids);
        }
        // The response reports the time of the keyframe the editor returns, not the requested
        // time.
        IwObjectTransformKeyframe key = editor.SetObjectKeyframe(track, pose, time);
        return new { animationId = sequence.UniqueGUID, trackId = track.Id, keyId = key.Id, time = key.Time, animation = Info(sequence) };
    }

    /// <summary>
    /// Options set earlier in this session win; otherwise the defaults are computed from the
    /// sequence each time.
    /// </summary>
    private AnimationRenderOptions Options(IwAnimationSequence sequence) =>
        renderOptions.TryGetValue(sequence.UniqueGUID, out AnimationRenderOptions options) ? options : AnimationRenderOptions.Defaults(sequence);

    /// <summary>
    /// Preview operations return null on Windows and throw elsewhere. Every other operation needs a
    /// valid animationId.
    /// </summary>
    public object Render(McpPresentationService presentation, string operation, JsonElement args, Func<bool> stillCurrent)
    {
        // The viewport preview runs only on Windows, as the app's own Animation Preview does; this
        // host has none there.
        if (operation.Contains("preview", StringComparison.Ordinal))
            return OperatingSystem.IsWindows() ? null : throw new PlatformNotSupportedException("Animation Preview currently requires Windows.");
        IwAnimationSequence sequence = Find(args);
        if (operation == "get_animation_render_settings")
            return new
            {
                values = McpParameter.Read(Options(sequence), AnimationRenderOptions.Parameters), schema = AnimationRenderOptions.Parameters,
                renderValues = McpParameter.Read(McpPresentationService.LoadRenderDefaults(), McpPresentationService.RenderFields), renderSchema = McpPresentationService.RenderFields
            };
        // The animation's own parameters and the render parameters are validated together before
        // anything is kept.
        JsonElement parameters = args.GetProperty("parameters");
        // A parameter whose name appears in AnimationRenderOptions.Parameters goes to the
        // animation half; every other name goes to the render half, and each half becomes its own
        // JSON object.
        JsonElement Part(bool animation) => JsonSerializer.SerializeToElement(parameters.EnumerateObject()
            .Where(p => AnimationRenderOptions.Parameters.Any(f => f.Name == p.Name) == animation).ToDictionary(p => p.Name, p => p.Value));
        JsonElement render = Part(false);
        BlenderRenderSettings settings = McpPresentationService.Settings(render);
        // The stored or default options are patched with the animation half, then validated
        // against the sequence together with the render settings, before anything is kept.
        AnimationRenderOptions options = Options(sequence).Patch(Part(true));
        options.Validate(sequence, settings);
        // Starting a render uses the patched options and settings for that job only; neither is
        // stored, and the render settings are not applied.
        if (operation == "start_animation_render")
            return presentation.StartAnimationJob("animation_render", stillCurrent, (progress, token) => UIAnimationRenderCommands.RenderAsync(sequence, options, settings, progress, token));
        // Render settings are forwarded only when the call named at least one of them, so an
        // animation-only change leaves them as they are.
        if (render.EnumerateObject().Any())
            presentation.Execute("set_render_settings", JsonSerializer.SerializeToElement(new { parameters = render }), stillCurrent);
        // Options are kept only after validation and after the render settings were applied.
        renderOptions[sequence.UniqueGUID] = options;
        // Reuses the same args, whose animationId selects the sequence, to return the settings as
        // they now stand.
        return Render(presentation, "get_animation_render_settings", args, stillCurrent);
    }
}
