/*
 * Tests call the app's MCP tool classes (ModelTools, SubDTools, SketchTools, AnimationTools,
 * PresentationTools) through a BridgeClient aimed at this test process's own id, so each request
 * crosses the bridge and is served by the main window's dispatcher. Tool calls return tasks;
 * Answer runs the UI dispatcher until a task completes, and Response turns its first text block
 * into a BridgeResponse. Changes go through Change, which sends the session, document, part and
 * state token held in the shared context field, starting from get_document's, and then replaces
 * them with the context the change returns. Editing runs work in a new document with McpEnabled
 * switched on and later restored, and Finished polls a job until it is neither queued nor running.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using ModelContextProtocol.Protocol;
using PowerSurfacing.Automation;
using PowerSurfacing.Mcp;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.App;

/// <summary>
/// The bridge the app starts for the MCP helper (016): ApplicationLifecycle.Initialize on the main
/// window (MainWindowSession), and 016's own tools sending through 010's client to this process.
/// </summary>
[Collection("Main window")]
public sealed class BridgeTests(MainWindowSession app)
{
    [Fact]
    public void HelperReadsTheOpenDocumentAndAddsABoxOnceAiConnectionIsOn()
    {
        // Runs in the window's current document rather than a new one; the tuple carries the
        // get_document answer, that document's GUID, the refused and the accepted create answers,
        // and how many breps were added.
        var (document, open, refused, created, breps) = app.Run(async () =>
        {
            // The client is given this process's id, so the tools reach the bridge this same test
            // process serves.
            var tools = new ModelTools(new BridgeClient(System.Environment.ProcessId));
            // Counting before and after, rather than absolutely, lets the check hold whatever the
            // document already contained.
            int before = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGABrepObject>().Count();
            // Saved and put back in finally, so later tests in the shared "Main window" collection
            // see the setting unchanged.
            bool saved = Global.PlatformSettings.McpEnabled;
            try
            {
                // Forced off before get_document, so the document is reported with editing
                // disabled and the first create is refused.
                Global.PlatformSettings.McpEnabled = false;
                // Awaited directly inside the async work rather than pumped through Answer.
                BridgeResponse read = Response(await tools.GetDocument(CancellationToken.None));
                Assert.True(read.Success, read.Message);
                JsonElement context = read.Data;
                // Each call builds the same create_box request from the get_document context with
                // a fresh request id, so the accepted second call uses the same state token as the
                // refused first one.
                Task<CallToolResult> Box() => tools.CreatePrimitive("brep.create_box",
                    JsonSerializer.SerializeToElement(new { XLength = 10, YWidth = 20, ZHeight = 30 }),
                    context.GetProperty("sessionId").GetString(), context.GetProperty("documentId").GetString(),
                    context.GetProperty("partId").GetString(), context.GetProperty("stateToken").GetString(),
                    System.Guid.NewGuid().ToString("D"), CancellationToken.None);
                // Sent while McpEnabled is false; expected to fail with error code read_only.
                BridgeResponse off = Response(await Box());
                // The AI Connection checkbox sets the setting through its binding.
                Global.PlatformSettings.McpEnabled = true;
                // Same request and context as the refused one, now with editing enabled.
                BridgeResponse made = Response(await Box());
                int after = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGABrepObject>().Count();
                // The open document's GUID is returned so the documentId reported by get_document
                // can be compared with it.
                return (read, Global.OpenContext.UniqueGUID, off, made, after - before);
            }
            finally
            {
                Global.PlatformSettings.McpEnabled = saved;
            }
        });

        // get_document describes the window's open document: read-only while AI Connection is off.
        Assert.Equal(System.Environment.ProcessId, document.Data.GetProperty("processId").GetInt32());
        // editingEnabled mirrors McpEnabled, which was false when get_document answered.
        Assert.False(document.Data.GetProperty("editingEnabled").GetBoolean());
        Assert.True(document.Data.GetProperty("modelEditIdle").GetBoolean());
        Assert.Equal(open, document.Data.GetProperty("documentId").GetGuid());
        Assert.False(string.IsNullOrEmpty(document.Data.GetProperty("partId").GetString()));
        Assert.Equal("read_only", refused.ErrorCode);
        // With it on, the same context creates the box in the open document.
        Assert.True(created.Success, created.Message);
        // The answer echoes the command id and the parameters it was given, so YWidth comes back
        // as the 20 sent.
        Assert.Equal("brep.create_box", created.Data.GetProperty("commandId").GetString());
        Assert.Equal(20, created.Data.GetProperty("parameters").GetProperty("YWidth").GetDouble());
        // Exactly one brep was added, and only by the second create.
        Assert.Equal(1, breps);
    }

    /// <summary>
    /// create_subd with the box, plane and cylinder primitives makes each a Sub-D with its control
    /// cage (an interactive primitive command builds only its preview and no faces).
    /// </summary>
    [Fact]
    public void CreateSubDMakesBoxPlaneAndCylinderCages()
    {
        // Each shape is a separate Change, so the context advances between the three creates;
        // faceCount is read from each result.
        int[] faces = Editing(() => new[] { "box", "plane", "cylinder" }
            .Select(shape => Change((session, document, part, state, id) => new SubDTools(Client).Create(shape, session, document, part, state, id)).GetProperty("faceCount").GetInt32()).ToArray());

        Assert.Equal(new[] { 6, 1, 384 }, faces);
    }

    /// <summary>
    /// execute_sketch_command takes the points of a line and of a corner rectangle (describe lists
    /// them as inputs) and draws both between those points in a new sketch.
    /// </summary>
    [Fact]
    public void SketchCommandsDrawALineAndACornerRectangleBetweenTheGivenPoints()
    {
        var (inputs, points) = Editing(() =>
        {
            // One SketchTools instance serves every call; Execute wraps ExecuteCommand in Change
            // so each command carries the latest context.
            var tools = new SketchTools(Client);
            JsonElement Execute(string command, object parameters) => Change((session, document, part, state, id)
                => tools.ExecuteCommand(command, JsonSerializer.SerializeToElement(parameters), session, document, part, state, id, CancellationToken.None));
            // list_sketches is a read, so it leaves the stored context as it is; its first plane
            // hosts the new sketch.
            string plane = Read(tools.ListSketches(CancellationToken.None)).GetProperty("planes")[0].GetProperty("id").GetString();
            // The create command returns the new sketch's uniqueGUID, which the following commands
            // use as their sketchId.
            string sketch = Execute("create", new { planeId = plane }).GetProperty("uniqueGUID").GetString();
            // A line from the origin to (10, 0, 0), so its vertices are 0,0,0 and 10,0,0.
            Execute("line", new { sketchId = sketch, StartInfo = new[] { 0, 0, 0 }, EndInfo = new[] { 10, 0, 0 } });
            // A corner rectangle from (0, 20, 0) to (30, 40, 0), whose four corners are 0,20 30,20
            // 0,40 and 30,40.
            Execute("corner_rectangle", new { sketchId = sketch, StartPoint = new[] { 0, 20, 0 }, EndPoint = new[] { 30, 40, 0 } });
            // Vertex coordinates are rounded to 6 places and then have 0.0 added, which turns a
            // negative zero into 0 so no "-0" reaches the joined strings.
            return (Read(tools.DescribeCommand("corner_rectangle", CancellationToken.None)).GetProperty("parameters").EnumerateArray().Select(p => p.GetProperty("name").GetString()).ToArray(),
                Read(tools.GetSketch(sketch)).GetProperty("entities").EnumerateArray().Where(e => e.GetProperty("type").GetString() == "Vertex")
                    .Select(e => string.Join(",", e.GetProperty("value").GetProperty("point").EnumerateArray().Select(v => System.Math.Round(v.GetDouble(), 6) + 0.0))).ToArray());
        });

        Assert.Contains("StartPoint", inputs);
        Assert.Contains("EndPoint", inputs);
        // Distinct merges points listed more than once and Order sorts the strings, so the check
        // ignores how many times and in what order the sketch lists its vertices.
        Assert.Equal(new[] { "0,0,0", "0,20,0", "0,40,0", "10,0,0", "30,20,0", "30,40,0" }, points.Distinct().Order().ToArray());
    }

    /// <summary>
    /// The animation tools answer from the document: a new animation, a key moving a box 10
    /// along X at 2 s, the animation listed and read back with its track, and three frames of it
    /// rendered through the Blender stand-in with the render settings set for it.
    /// </summary>
    [Fact]
    public void AnimationToolsKeyABoxInANewAnimationAndRenderItsFrames()
    {
        // A per-run folder under the temp path keeps this render's output apart; it is deleted in
        // finally.
        string output = Path.Combine(Path.GetTempPath(), "teltazo-animation-" + System.Guid.NewGuid().ToString("N"));
        Teltazo.Tests.Rendering.RenderHostFixture.PointAtStandIns();
        try
        {
            var (box, listed, read, job) = Editing(() =>
            {
                var tools = new AnimationTools(Client);
                JsonElement Execute(string command, object parameters) => Change((session, document, part, state, id)
                    => tools.ExecuteCommand(command, JsonSerializer.SerializeToElement(parameters), session, document, part, state, id, CancellationToken.None));
                // The box is made through create_box as a change, so the stored context advances
                // with it.
                Change((session, document, part, state, id) => new ModelTools(Client).CreatePrimitive("brep.create_box",
                    JsonSerializer.SerializeToElement(new { XLength = 10, YWidth = 20, ZHeight = 30 }), session, document, part, state, id, CancellationToken.None));
                // Construction planes are filtered out so Single finds the one box.
                string boxId = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGABrepObject>().Single(o => o is not VPGAConstructionPlane).UniqueGUID.ToString();
                string animation = Execute("new_animation", new { name = "Slide" }).GetProperty("animationId").GetString();
                // No trackId is given, so the key goes to a track for the listed box; it moves the
                // box 10 along X at 2 s.
                Execute("set_object_key", new { animationId = animation, objectIds = new[] { boxId }, time = 2, translation = new[] { 10, 0, 0 } });
                // Frames 1 to 3 at 64 x 64, without an MP4, written under the per-run folder.
                Change((session, document, part, state, id) => tools.SetAnimationRenderSettings(animation, JsonSerializer.SerializeToElement(new
                {
                    RenderEngineId = "CYCLES", Width = 64, Height = 64, BackgroundMode = "SolidColor", CreateMp4 = false, CameraSource = "Viewport",
                    RangeMode = "Frames", FirstFrame = 1, LastFrame = 3, OutputParentDirectory = output
                }), session, document, part, state, id, CancellationToken.None));
                // StartAnimationRender answers with a job; Finished polls it until it has ended.
                JsonElement rendered = Finished(Change((session, document, part, state, id)
                    => tools.StartAnimationRender(animation, JsonSerializer.SerializeToElement(new { }), session, document, part, state, id, CancellationToken.None)));
                // list_animations and get_animation are reads and leave the stored context as it
                // is.
                return (boxId, Read(tools.ListAnimations(CancellationToken.None)), Read(tools.GetAnimation(animation)), rendered);
            });

            JsonElement slide = listed.GetProperty("animations").EnumerateArray().Single(a => a.GetProperty("name").GetString() == "Slide");
            // The animation just made is reported as the active one.
            Assert.Equal(slide.GetProperty("animationId").GetString(), listed.GetProperty("activeAnimationId").GetString());
            JsonElement track = read.GetProperty("tracks")[0];
            Assert.Equal(box, track.GetProperty("objectIds")[0].GetString());
            // The key is picked by its exact time of 2 s.
            JsonElement key = track.GetProperty("channels")[0].GetProperty("keys").EnumerateArray().Single(k => k.GetProperty("time").GetDouble() == 2);
            Assert.Equal(10, key.GetProperty("pose").GetProperty("translation").GetProperty("x").GetDouble());
            Assert.True(job.GetProperty("state").GetString() == "completed", job.GetProperty("message").GetString());
            // One PNG for each of the frames 1, 2 and 3.
            Assert.Equal(3, Directory.GetFiles(job.GetProperty("result").GetProperty("outputDirectory").GetString(), "*.png").Length);
        }
        finally
        {
            // Deleted recursively, with everything rendered under it.
            if (Directory.Exists(output)) Directory.Delete(output, true);
        }
    }

    /// <summary>
    /// set_object_key at -1 s for a box is refused and leaves the animation without a track.
    /// </summary>
    [Fact]
    public void RefusedObjectKeyLeavesTheAnimationsTracksAsTheyWere()
    {
        var (refused, tracks) = Editing(() =>
        {
            var tools = new AnimationTools(Client);
            Change((session, document, part, state, id) => new ModelTools(Client).CreatePrimitive("brep.create_box",
                JsonSerializer.SerializeToElement(new { XLength = 10, YWidth = 20, ZHeight = 30 }), session, document, part, state, id, CancellationToken.None));
            string boxId = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGABrepObject>().Single(o => o is not VPGAConstructionPlane).UniqueGUID.ToString();
            string animation = Change((session, document, part, state, id) => tools.ExecuteCommand("new_animation", JsonSerializer.SerializeToElement(new { name = "Slide" }),
                session, document, part, state, id, CancellationToken.None)).GetProperty("animationId").GetString();
            // Sent through Answer rather than Change because Change asserts success; it reuses the
            // context field the earlier changes left behind.
            BridgeResponse key = Answer(tools.ExecuteCommand("set_object_key", JsonSerializer.SerializeToElement(new { animationId = animation, objectIds = new[] { boxId }, time = -1, translation = new[] { 10, 0, 0 } }),
                context.GetProperty("sessionId").GetString(), context.GetProperty("documentId").GetString(), context.GetProperty("partId").GetString(),
                context.GetProperty("stateToken").GetString(), System.Guid.NewGuid().ToString("D"), CancellationToken.None));
            // Reading the tracks back shows whether the refused key left anything behind.
            return (key, Read(tools.GetAnimation(animation)).GetProperty("tracks").GetArrayLength());
        });

        Assert.False(refused.Success);
        Assert.Equal(0, tracks);
    }

    /// <summary>
    /// start_animation_render hands the renderer each frame's scene with the keyed motion: a
    /// 10 x 20 x 30 box keyed 25 along X at 2 s and 50 at 4 s, rendered a frame a second from 0 to
    /// 4 s, stands at 0, 25 and 50 in the scene files (Scene.glb beside each Job.json, told apart
    /// by their 67 x 65 size) of the frames at 0, 2 and 4 s.
    /// </summary>
    [Fact]
    public void AnimationRenderHandsTheRendererEachFramesKeyedMotion()
    {
        string output = Path.Combine(Path.GetTempPath(), "teltazo-animation-" + System.Guid.NewGuid().ToString("N"));
        Teltazo.Tests.Rendering.RenderHostFixture.PointAtStandIns();
        // Only Job.json files written after this moment are taken from the shared render folder.
        System.DateTime started = System.DateTime.UtcNow;
        try
        {
            JsonElement job = Editing(() =>
            {
                var tools = new AnimationTools(Client);
                JsonElement Execute(string command, object parameters) => Change((session, document, part, state, id)
                    => tools.ExecuteCommand(command, JsonSerializer.SerializeToElement(parameters), session, document, part, state, id, CancellationToken.None));
                Change((session, document, part, state, id) => new ModelTools(Client).CreatePrimitive("brep.create_box",
                    JsonSerializer.SerializeToElement(new { XLength = 10, YWidth = 20, ZHeight = 30 }), session, document, part, state, id, CancellationToken.None));
                string boxId = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGABrepObject>().Single(o => o is not VPGAConstructionPlane).UniqueGUID.ToString();
                string animation = Execute("new_animation", new { name = "Slide" }).GetProperty("animationId").GetString();
                // The first key makes the track, putting the box 25 along X at 2 s.
                Execute("set_object_key", new { animationId = animation, objectIds = new[] { boxId }, time = 2, translation = new[] { 25, 0, 0 } });
                // The new track's id is read back so the second key lands on the same track rather
                // than a new one.
                string track = Read(tools.GetAnimation(animation)).GetProperty("tracks")[0].GetProperty("trackId").GetString();
                Execute("set_object_key", new { animationId = animation, trackId = track, time = 4, translation = new[] { 50, 0, 0 } });
                // The 67 x 65 size marks this test's jobs; 1 frame a second from 0 to 4 s gives
                // five frames, at 0, 1, 2, 3 and 4 s.
                Change((session, document, part, state, id) => tools.SetAnimationRenderSettings(animation, JsonSerializer.SerializeToElement(new
                {
                    RenderEngineId = "CYCLES", Width = 67, Height = 65, BackgroundMode = "SolidColor", CreateMp4 = false, CameraSource = "Viewport",
                    FramesPerSecond = 1, RangeMode = "Time", StartTime = 0, EndTime = 4, OutputParentDirectory = output
                }), session, document, part, state, id, CancellationToken.None));
                return Finished(Change((session, document, part, state, id)
                    => tools.StartAnimationRender(animation, JsonSerializer.SerializeToElement(new { }), session, document, part, state, id, CancellationToken.None)));
            });

            Assert.True(job.GetProperty("state").GetString() == "completed", job.GetProperty("message").GetString());
            // Job folders are filtered by write time and the 67 width, then ordered by write time
            // so the centres follow the frame order.
            double[] centres = Directory.GetDirectories(Path.Combine(Path.GetTempPath(), "PowerSurfacingRender"), "Blender_*")
                .Select(folder => Path.Combine(folder, "Job.json"))
                .Where(file => File.Exists(file) && File.GetLastWriteTimeUtc(file) >= started && File.ReadAllText(file).Contains("\"Width\": 67"))
                .OrderBy(File.GetLastWriteTimeUtc).Select(file => CentreAlongX(Path.Combine(Path.GetDirectoryName(file), "Scene.glb"))).ToArray();
            Assert.Equal(5, centres.Length);
            // Frames 0, 2 and 4 are the 0, 2 and 4 s frames; rounding to 3 places and adding 0.0
            // removes float noise and negative zero.
            Assert.Equal(new[] { 0.0, 25, 50 }, new[] { centres[0], centres[2], centres[4] }.Select(x => System.Math.Round(x, 3) + 0.0));
        }
        finally
        {
            if (Directory.Exists(output)) Directory.Delete(output, true);
        }
    }

    /// <summary>
    /// get_render_image of a finished start_render returns the PNG the render wrote.
    /// </summary>
    [Fact]
    public void RenderImageOfAFinishedRenderIsItsPng()
    {
        Teltazo.Tests.Rendering.RenderHostFixture.PointAtStandIns();
        var (job, image) = Editing(() =>
        {
            var tools = new PresentationTools(Client);
            Change((session, document, part, state, id) => new ModelTools(Client).CreatePrimitive("brep.create_box",
                JsonSerializer.SerializeToElement(new { XLength = 10, YWidth = 20, ZHeight = 30 }), session, document, part, state, id, CancellationToken.None));
            // A single 64 x 64 still render, waited on by Finished.
            JsonElement rendered = Finished(Change((session, document, part, state, id) => tools.StartRender(JsonSerializer.SerializeToElement(new
            {
                RenderEngineId = "CYCLES", Width = 64, Height = 64, BackgroundMode = "SolidColor"
            }), session, document, part, state, id, CancellationToken.None)));
            // Pumped here like Answer but kept as a CallToolResult, because its content is an
            // image block rather than the text Response parses.
            Task<CallToolResult> call = tools.GetRenderImage(rendered.GetProperty("id").GetString(), CancellationToken.None);
            while (!call.IsCompleted)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(5);
            }
            return (rendered, call.Result);
        });

        Assert.True(job.GetProperty("state").GetString() == "completed", job.GetProperty("message").GetString());
        // The answer holds exactly one content block, and that block is an image.
        var png = Assert.IsType<ImageContentBlock>(Assert.Single(image.Content));
        Assert.Equal("image/png", png.MimeType);
        // The image bytes must equal the file at the job's imageFilePath.
        Assert.Equal(File.ReadAllBytes(job.GetProperty("result").GetProperty("imageFilePath").GetString()), png.DecodedData.ToArray());
    }

    /// <summary>
    /// import_model of an OBJ file answers its file as completed and leaves the isometric view;
    /// the HDRI ground then keeps the floor offset it is given as it is enabled.
    /// </summary>
    [Fact]
    public void ImportModelReportsItsFileAsCompleted()
    {
        // The OBJ text gives four vertices and four triangles that close a tetrahedron with edges
        // of 10 along each axis.
        string file = Path.Combine(Path.GetTempPath(), "teltazo-import-" + System.Guid.NewGuid().ToString("N") + ".obj");
        File.WriteAllText(file, "v 0 0 0\nv 10 0 0\nv 0 10 0\nv 0 0 10\nf 1 3 2\nf 1 2 4\nf 1 4 3\nf 2 3 4\n");
        try
        {
            var (job, view, ground) = Editing(() =>
            {
                var tools = new PresentationTools(Client);
                // Imported as a mesh with Z up; Finished waits for the import job to end.
                JsonElement status = Finished(Change((session, document, part, state, id) => new ModelTools(Client).ImportModel(new[] { file },
                    JsonSerializer.SerializeToElement(new { importAs = "Mesh", upAxis = "Z" }), session, document, part, state, id, CancellationToken.None)));
                // The import changes the document after the change's answer, so get_document
                // refreshes the context before the next change.
                context = Answer(new ModelTools(Client).GetDocument(CancellationToken.None)).Data;
                return (status, Read(tools.GetViewport(CancellationToken.None)), Change((session, document, part, state, id) => tools.SetHdriSettings(JsonSerializer.SerializeToElement(new { }),
                    JsonSerializer.SerializeToElement(new { Enabled = true, FloorOffsetPercent = 5 }), false, session, document, part, state, id, CancellationToken.None)));
            });

            Assert.Equal("completed", job.GetProperty("state").GetString());
            Assert.Equal(new[] { file }, job.GetProperty("result").GetProperty("completedFiles").EnumerateArray().Select(f => f.GetString()).ToArray());
            // Eye and target differ on every axis, so the view lies along no single axis.
            Assert.All(Enumerable.Range(0, 3), i => Assert.NotEqual(view.GetProperty("eye")[i].GetDouble(), view.GetProperty("target")[i].GetDouble(), 6));
            Assert.Equal(5, ground.GetProperty("ground").GetProperty("FloorOffsetPercent").GetDouble());
        }
        finally
        {
            // The OBJ file is removed whether or not the test passed.
            File.Delete(file);
        }
    }

    /// <summary>The middle of a glTF scene's positions along X, in the 10 wide box's widths of 10.</summary>
    static double CentreAlongX(string scene)
    {
        // A binary glTF has a 12-byte header and then a chunk whose length sits at offset 12; its
        // JSON data starts at offset 20.
        byte[] bytes = File.ReadAllBytes(scene);
        JsonElement gltf = JsonDocument.Parse(bytes.AsMemory(20, System.BitConverter.ToInt32(bytes, 12))).RootElement;
        // Each primitive's POSITION accessor holds the min and max of its positions.
        JsonElement[] positions = gltf.GetProperty("meshes").EnumerateArray().SelectMany(m => m.GetProperty("primitives").EnumerateArray())
            .Select(p => gltf.GetProperty("accessors")[p.GetProperty("attributes").GetProperty("POSITION").GetInt32()]).ToArray();
        double min = positions.Min(a => a.GetProperty("min")[0].GetDouble()), max = positions.Max(a => a.GetProperty("max")[0].GetDouble());
        // Dividing by the width and scaling by 10 gives the centre in box widths of 10: X from 20
        // to 30 gives (50 / 2) / 10 * 10 = 25, whatever the scene's units.
        return (min + max) / 2 / (max - min) * 10;
    }

    /// <summary>
    /// Undefined until the first Change; xUnit makes a new class instance for each test, so each
    /// test starts with it unset.
    /// </summary>
    JsonElement context;

    /// <summary>
    /// A new client on each use, always aimed at this process.
    /// </summary>
    static BridgeClient Client => new(System.Environment.ProcessId);

    /// <summary>
    /// A change sent through a tool with the context of the last answer (get_document's at first)
    /// and a new request id; its result, and its context kept for the next change.
    /// </summary>
    JsonElement Change(System.Func<string, string, string, string, string, Task<CallToolResult>> call)
    {
        // The first change takes its context from get_document.
        if (context.ValueKind == JsonValueKind.Undefined) context = Answer(new ModelTools(Client).GetDocument(CancellationToken.None)).Data;
        // Every call gets a new request id, while the session, document, part and state token come
        // from the last answer.
        BridgeResponse done = Answer(call(context.GetProperty("sessionId").GetString(), context.GetProperty("documentId").GetString(),
            context.GetProperty("partId").GetString(), context.GetProperty("stateToken").GetString(), System.Guid.NewGuid().ToString("D")));
        // Fails the test on any refusal, so calls expected to be refused go through Answer
        // instead.
        Assert.True(done.Success, done.Message);
        // contextAfter is taken when present, otherwise context; an answer with neither throws
        // here.
        context = done.Data.TryGetProperty("contextAfter", out JsonElement after) ? after : done.Data.GetProperty("context");
        // Some tools answer with a result property and others with their data alone.
        return done.Data.TryGetProperty("result", out JsonElement result) ? result : done.Data;
    }

    /// <summary>
    /// For reads: the result is returned and the stored context is left as it is.
    /// </summary>
    static JsonElement Read(Task<CallToolResult> call) => Answer(call).Data.GetProperty("result");

    /// <summary>A bridge job's status once it has ended.</summary>
    static JsonElement Finished(JsonElement job)
    {
        JsonElement status;
        // There is no sleep between polls; each Read runs the dispatcher while it waits for the
        // status.
        do status = Read(new PresentationTools(Client).GetJobStatus(job.GetProperty("id").GetString(), CancellationToken.None));
        while (status.GetProperty("state").GetString() is "queued" or "running");
        return status;
    }

    /// <summary>
    /// Runs the work in a new document, settled as the window's queued work leaves it, with AI
    /// Connection on, as its checkbox sets it.
    /// </summary>
    T Editing<T>(System.Func<T> work) => app.RunInNewDocument(() =>
    {
        // Work queued while the new document opened is run first, so the tools see it settled.
        Dispatcher.UIThread.RunJobs();
        bool saved = Global.PlatformSettings.McpEnabled;
        Global.PlatformSettings.McpEnabled = true;
        try
        {
            return work();
        }
        finally
        {
            Global.PlatformSettings.McpEnabled = saved;
        }
    });

    /// <summary>A tool's answer, waited for while the window's dispatcher serves the bridge.</summary>
    static BridgeResponse Answer(Task<CallToolResult> call)
    {
        // The bridge is served on the UI dispatcher, so its jobs are run here in 5 ms rounds until
        // the call completes.
        while (!call.IsCompleted)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        return Response(call.Result);
    }

    /// <summary>
    /// The first content block is read as text and parsed with the bridge's own JSON options.
    /// </summary>
    static BridgeResponse Response(CallToolResult result)
        => JsonSerializer.Deserialize<BridgeResponse>(((TextContentBlock)result.Content[0]).Text, BridgeWire.Json);
}
