/*
 * Collects Vulkan overlay rendering diagnostics and writes them to standard error when the
 * POWERSURFACING_OVERLAY_DIAGNOSTICS variable is "1", with a per-process line cap. Output goes
 * through three paths: one-off events deduplicated by key, status lines throttled per category by
 * a SampleGate, and per-pass summaries from a Pass object that BeginPass stores in a thread-static
 * slot so the static forwarding methods reach it. All logging that touches shared state takes the
 * same Gate lock. SSAO and pipeline failures are reported regardless of the switch, to standard
 * error, Trace and an application log file.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
namespace Teltazo.OpenGL;

public static class VulkanOverlayDiagnostics
{
    /// <summary>
    /// Read once at type initialisation; only the exact value "1" turns diagnostics on, so later
    /// changes to the variable have no effect.
    /// </summary>
    public static bool Enabled { get; } = Environment.GetEnvironmentVariable("POWERSURFACING_OVERLAY_DIAGNOSTICS") == "1";
    /// <summary>
    /// Full tracing also requires Enabled, so setting only this variable does nothing.
    /// </summary>
    internal static bool TraceAllDraws { get; } = Enabled && Environment.GetEnvironmentVariable("POWERSURFACING_OVERLAY_TRACE_ALL_DRAWS") == "1";
    /// <summary>
    /// Shared by Write, Event, Status and Pass.Dispose; Event and Status already hold it when they
    /// call Write, which relocks it, and Monitor locks are reentrant.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by Status category and by pass kind in the same dictionary, so a category equal to a
    /// pass kind shares one throttle.
    /// </summary>
    private static readonly Dictionary<string, SampleGate> Samples = new();
    /// <summary>
    /// Decides whether a repeating message is written: the first five calls always, then at least
    /// five seconds apart, or half a second apart when the signature differs from the last written
    /// one.
    /// </summary>
    internal sealed class SampleGate
    {
        private int count;
        private string? previous;
        private long last;
        internal bool ShouldWrite(string signature, long milliseconds)
        {
            // Counts every call, including suppressed ones, so only the first five calls in total
            // bypass the timing test.
            count++;
            // Example: with the last write at 10000 ms, a call at 10800 ms with the same signature
            // is dropped, while one with a new signature is written; at 15000 ms either is
            // written.
            bool write = count <= 5 || milliseconds - last >= 5000 || (signature != previous && milliseconds - last >= 500);
            if (!write)
                return false;

            // Updated only when writing, so later comparisons are against the last written
            // signature and time, not the last seen.
            previous = signature;
            last = milliseconds;
            return true;
        }
    }
    /// <summary>
    /// Never reset; counts every line written through Write across all categories for the life of
    /// the process.
    /// </summary>
    private static int linesWritten;
    /// <summary>
    /// Evaluated once; see ResolveMaxLines for the defaults and upper bound.
    /// </summary>
    internal static int MaxLines { get; } = ResolveMaxLines(Environment.GetEnvironmentVariable("POWERSURFACING_OVERLAY_MAX_LINES"), TraceAllDraws);
    /// <summary>
    /// Not gated by Enabled. Line breaks in the exception text become " | " so the report stays a
    /// single log line, and each sink has its own try so a failing one does not stop the others.
    /// </summary>
    internal static void SsaoInitializationFailed(Exception error)
    {
        string message = $"[VulkanSSAO] {DateTimeOffset.Now:O} SSAO_INIT_FAILED error={error}".Replace("\r", "").Replace("\n", " | ");
        try { Console.Error.WriteLine(message); } catch { }
        try { System.Diagnostics.Trace.TraceError(message); } catch { }
        try
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaZo", "PowerSurfacingAvalonia", "Logs");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "application.log"), message + "\r\n");
        }
        catch { }
    }
    /// <summary>
    /// Also ungated; a successful result is ignored, so callers can pass every result through.
    /// </summary>
    internal static void PipelineCreationFailed(string name, Result result, RenderPass renderPass)
    {
        if (result == Result.Success)
            return;
        string message = $"[VulkanPipeline] {DateTimeOffset.Now:O} CreateGraphicsPipelines failed: name={name} result={result} renderPass=0x{renderPass.Handle:X}";
        try { Console.Error.WriteLine(message); } catch { }
        try { System.Diagnostics.Trace.TraceError(message); } catch { }
        try
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaZo", "PowerSurfacingAvalonia", "Logs");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "application.log"), message + "\r\n");
        }
        catch { }
    }
    /// <summary>
    /// Example: "50" gives 50, "5000000" is capped to 1000000, and null, "abc" or "0" fall back to
    /// 250000 under full tracing or 20000 otherwise.
    /// </summary>
    internal static int ResolveMaxLines(string? setting, bool fullTrace) => int.TryParse(setting, out int configured) && configured > 0 ? Math.Min(configured, 1000000) : fullTrace ? 250000 : 20000;
    /// <summary>
    /// Every diagnostic line passes through here; seq is the 1-based line number, and once MaxLines
    /// lines are written the limit notice is printed a single time and later calls write nothing.
    /// </summary>
    private static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                if (linesWritten >= MaxLines)
                    return;
                Console.Error.WriteLine($"[VulkanOverlay] {DateTime.UtcNow:O} seq={linesWritten + 1} {message.Replace("\r", "").Replace("\n", " | ")}");
                if (++linesWritten == MaxLines)
                    Console.Error.WriteLine("[VulkanOverlay] Log limit reached; increase POWERSURFACING_OVERLAY_MAX_LINES or use sampled tracing for a longer session.");
            }
        }
        catch (IOException) { } catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// Keys already logged by Event; a key is written at most once per process.
    /// </summary>
    private static readonly HashSet<string> Events = new();
    internal static void Event(string key, string message)
    {
        if (!Enabled)
            return;
        lock (Gate)
        {
            // Keys starting with "pipeline:" and all other keys are capped separately.
            bool pipeline = key.StartsWith("pipeline:", StringComparison.Ordinal);
            // Counts existing keys in the same group on every call; once pipeline keys reach 512
            // (1024 under full tracing) or other keys reach 40, new keys are dropped, and a
            // repeated key fails Add and is dropped too.
            if (Events.Count(e => e.StartsWith("pipeline:", StringComparison.Ordinal) == pipeline) >= (pipeline ? TraceAllDraws ? 1024 : 512 : 40) || !Events.Add(key))
                return;
            Write(message);
        }
    }
    /// <summary>
    /// The key holds the full exception text, so each distinct error is logged once and repeats of
    /// the same error are not.
    /// </summary>
    public static void RepaintFailed(Exception error)
    {
        if (Enabled)
            Event("repaint:" + error, "CPU_REPAINT_FAILED " + error);
    }
    internal static void Status(string category, string signature, string detail)
    {
        if (!Enabled)
            return;
        lock (Gate)
        {
            // Creates the category's gate lazily on first use.
            if (!Samples.TryGetValue(category, out SampleGate? gate))
                Samples[category] = gate = new();
            if (gate.ShouldWrite(signature, Environment.TickCount64))
                Write(category + " " + detail);
        }
    }
    /// <summary>
    /// Under full tracing every submission is written; otherwise it is throttled per kind, with the
    /// result text as signature so a change of result is written within half a second.
    /// </summary>
    internal static void Submission(string kind, CommandBuffer command, uint image, Result result)
    {
        if (TraceAllDraws)
            Write($"{kind} command=0x{command.Handle:X} image={image} result={result}");
        else if (Enabled)
            Status(kind, result.ToString(), $"command=0x{command.Handle:X} image={image} result={result}");
    }
    /// <summary>
    /// Shared counter; Interlocked keeps pass ids unique when passes start on several threads.
    /// </summary>
    private static long nextPass;
    /// <summary>
    /// Tallies one recorded pass: counts queued, skipped and issued draws, writes details at once
    /// under full tracing, and otherwise buffers them and prints the whole pass on Dispose only if
    /// that kind's sampler allows.
    /// </summary>
    internal sealed class Pass : IDisposable
    {
        private readonly long id = Interlocked.Increment(ref nextPass);
        private readonly string kind;
        private readonly IntPtr command;
        private readonly Extent2D extent;
        /// <summary>
        /// Sorted so the summary printed on Dispose lists keys in a stable order.
        /// </summary>
        private readonly SortedDictionary<string, int> counts = new();
        private readonly HashSet<string> detailed = new();
        internal readonly List<string> Details = new();
        internal bool Completed;
        internal string Stage = "entered";
        private bool disposed;
        internal Pass(string kind, IntPtr command, Extent2D extent)
        {
            this.kind = kind;
            this.command = command;
            this.extent = extent;
            if (TraceAllDraws)
                Detail($"PASS_BEGIN extent={extent.Width}x{extent.Height}");
        }
        internal void Detail(string text)
        {
            if (TraceAllDraws)
                Write($"{kind} pass={id} command=0x{command:X} {text}");
            else
                Details.Add(text);
        }
        /// <summary>
        /// At most 128 distinct keys are kept; existing keys keep accumulating after the cap is
        /// reached.
        /// </summary>
        private void Count(string key, int value = 1) { if (counts.Count < 128 || counts.ContainsKey(key)) counts[key] = counts.GetValueOrDefault(key) + value; }
        internal void Queue(string pipeline, int layer, int meshes) { if (meshes > 0) Count($"L{layer}/{pipeline}/queued", meshes); }
        internal void Skip(string pipeline, int layer, string reason) { Count($"L{layer}/{pipeline}/skip:{reason}", 1); if (TraceAllDraws) Detail($"SKIP pipeline={pipeline} layer={layer} reason={reason}"); }
        internal void Issued(string pipeline, int layer, bool expanded, ShaderIBMesh mesh, ShaderIBSubset subset, uint count, uint instances, uint first, float size, ulong boundHandle)
        {
            Count($"L{layer}/{pipeline}/{(expanded ? "expandedDraws" : "indexedDraws")}", 1);
            // Draw counts are always tallied, but without full tracing only the first draw for
            // each layer/pipeline pair is detailed, for at most 16 pairs.
            if (!TraceAllDraws && (detailed.Count >= 16 || !detailed.Add($"{layer}/{pipeline}")))
                return;

            // For edge meshes the subset start index is halved before indexing ShaderFlags; for
            // example StartIndex 10 reads flag 5.
            uint selectionFlags = 0; int mask = mesh.MeshType == MeshPrimitiveType.MeshEdge ? subset.StartIndex / 2 : subset.StartIndex;
            // An out-of-range index leaves the reported flag at 0 instead of throwing.
            if (mask >= 0 && mask < mesh.ShaderFlags.Size) selectionFlags = mesh.ShaderFlags[mask];
            Detail(FormattableString.Invariant($"DRAW pipeline={pipeline} layer={layer} boundHandle=0x{boundHandle:X} expanded={expanded} mesh=0x{RuntimeHelpers.GetHashCode(mesh):X} vertices={count} instances={instances} firstInstance={first} subset={subset.StartIndex}:{subset.EndIndex} noZ={mesh.NoZBuffer} gizmo={mesh.DrawAsGizmo} selectable={mesh.IsSelectable} sizePx={size} zPush={mesh.ZPushForward} firstFlag=0x{selectionFlags:X} flagsSet=0x{mesh.VulkanShaderFlagsSSBO?.DescriptorSet.Handle ?? 0UL:X} flagsBuffer=0x{mesh.VulkanShaderFlagsSSBO?.FlagsBuffer.Handle ?? 0UL:X} recordsSet=0x{mesh.VulkanPrimitiveRecordsSSBO?.DescriptorSet.Handle ?? 0UL:X} recordBuffer=0x{mesh.VulkanPrimitiveRecordsSSBO?.Buffer.Handle ?? 0UL:X} recordBytes={mesh.VulkanPrimitiveRecordsSSBO?.SizeBytes ?? 0} {ClipSample(mesh, subset, pipeline == "Gizmo")}"));
        }
        /// <summary>
        /// Projects the subset's first vertex to clip space: object-to-world first unless the
        /// caller says it is already in world space (the Gizmo pipeline), then view, then
        /// projection. Y is printed negated, and NDC z is NaN when w is zero.
        /// </summary>
        private static string ClipSample(ShaderIBMesh mesh, ShaderIBSubset subset, bool worldSpace)
        {
            if (subset.StartIndex < 0 || subset.StartIndex >= mesh.Indices.Size || mesh.VBMesh == null)
                return "sample=unavailable";
            int vertex = mesh.Indices[subset.StartIndex];
            if (vertex < 0 || vertex >= mesh.VBMesh.Vertices.Size)
                return "sample=invalid-index";
            var p = mesh.VBMesh.Vertices[vertex];
            double[] v = new[] { p.x, p.y, p.z, 1d };
            if (!worldSpace)
                v = Transform(mesh.ObjectToWorldTransform, v);
            v = Transform(GLSLShader.ViewMatrixFloat, v);
            v = Transform(GLSLShader.ProjectionMatrixFloat, v);
            return FormattableString.Invariant($"sampleClip={v[0]:G5},{-v[1]:G5},{v[2]:G5},{v[3]:G5} sampleNdcZ={(v[3] == 0 ? double.NaN : v[2] / v[3]):G5}");
        }
        /// <summary>
        /// Reads m as column-major (element [row, col] at col*4+row); a matrix shorter than 16
        /// values yields the zero vector.
        /// </summary>
        private static double[] Transform(float[] m, double[] v)
        {
            var r = new double[4];
            if (m.Length < 16)
                return r;
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    r[row] += m[col * 4 + row] * v[col];
            return r;
        }
        public void Dispose()
        {
            // A second Dispose does nothing, so summaries are never printed twice.
            if (disposed) return;
            disposed = true;
            // Clears the thread's current pass only if it is still this one, so a newer pass begun
            // on the thread is left in place.
            if (ReferenceEquals(current, this)) current = null;
            string summary = string.Join(" ", counts.Select(p => $"{p.Key}={p.Value}"));
            string status = $"{extent.Width}x{extent.Height} complete={Completed} stage={Stage} {summary}";
            if (TraceAllDraws)
            {
                Detail("PASS_END " + status);
                return;
            }
            lock (Gate)
            {
                if (!Samples.TryGetValue(kind, out SampleGate? gate))
                    Samples[kind] = gate = new();
                // The whole status string, counts included, is the signature, so a pass whose
                // tallies change is reported sooner than an identical one.
                if (!gate.ShouldWrite(status, Environment.TickCount64))
                    return;
                Write($"PASS kind={kind} command=0x{command:X} {status}");
                foreach (string text in Details)
                    Write(kind + " " + text);
            }
        }
    }
    /// <summary>
    /// Per thread, so Queue, Skip, Stage and the other static forwarders affect only the pass begun
    /// on the calling thread and are no-ops when none is active.
    /// </summary>
    [ThreadStatic]
    private static Pass? current;
    /// <summary>
    /// Returns null when disabled. The startup line is written only on the first pass because its
    /// key is deduplicated, and a previous pass is replaced without being disposed.
    /// </summary>
    internal static Pass? BeginPass(string kind, CommandBuffer command, Extent2D extent)
    {
        if (!Enabled)
            return null;
        Event("startup", $"ENABLED version=4 process={Environment.ProcessId} mode=ordered-depth-independent-overlays displayAndPicking=true overlayDepthClears=false traceAllDraws={TraceAllDraws} maxLines={MaxLines}; draws=CPU-recorded-not-GPU-visibility");
        return current = new Pass(kind, command.Handle, extent);
    }
    internal static void Queue(string pipeline, int layer, int meshes) => current?.Queue(pipeline, layer, meshes);
    internal static void Skip(string pipeline, int layer, string reason) => current?.Skip(pipeline, layer, reason);
    internal static void Stage(string text) { if (current != null) { current.Stage = text; if (TraceAllDraws) current.Detail("STAGE " + text); } }
    internal static void DepthClearSkipped() => current?.Detail("DEPTH_CLEAR_SKIPPED stage=" + current.Stage + " reason=depth-independent-overlay-pipeline");
    internal static void DepthClear(Extent2D extent) => current?.Detail($"DEPTH_CLEAR stage={current.Stage} value=0 rect=0,0,{extent.Width},{extent.Height}");
    internal static void Issued(string pipeline, int layer, bool expanded, ShaderIBMesh mesh, ShaderIBSubset subset, uint count, uint instances, uint first, float size, ulong boundHandle = 0) =>
        current?.Issued(pipeline, layer, expanded, mesh, subset, count, instances, first, size, boundHandle);
    /// <summary>
    /// Only under full tracing; draws issued while no pass is active on this thread are still
    /// written, with an "outside-mesh-pass" prefix.
    /// </summary>
    internal static void IssuedDirect(string pipeline, CommandBuffer command, ulong boundHandle, bool indexed, uint count, uint instances = 1, uint first = 0)
    {
        if (!TraceAllDraws)
            return;
        string text = $"DRAW pipeline={pipeline} command=0x{command.Handle:X} boundHandle=0x{boundHandle:X} indexed={indexed} count={count} instances={instances} first={first}";
        if (current != null)
            current.Detail(text);
        else
            Write("outside-mesh-pass " + text);
    }

    /// <summary>
    /// Reads blend and depth state through the create-info pointers, printing "none" for null ones;
    /// the whole description is the event key, so identical pipeline setups are logged once.
    /// </summary>
    internal static unsafe void PipelineCreating(string name, in GraphicsPipelineCreateInfo info)
    {
        if (!Enabled)
            return;
        PipelineColorBlendStateCreateInfo* blend = info.PColorBlendState;
        string blends = (nint)blend == 0 ? "none" : string.Join(",", Enumerable.Range(0, checked((int)blend->AttachmentCount))
            .Select(i => $"{i}:blend={(bool)blend->PAttachments[i].BlendEnable}:mask={blend->PAttachments[i].ColorWriteMask}"));
        PipelineDepthStencilStateCreateInfo* depth = info.PDepthStencilState;
        string depthText = (nint)depth == 0 ? "none" : $"test={(bool)depth->DepthTestEnable},write={(bool)depth->DepthWriteEnable},compare={depth->DepthCompareOp}";
        string text = $"PIPELINE_CREATE name={name} renderPass=0x{info.RenderPass.Handle:X} depth={depthText} attachments=[{blends}]";
        Event("pipeline:create:" + text, text);
    }
    internal static void ShaderModuleCreating(string name, byte[] code)
    {
        // Needs the five-word header and whole 32-bit words; other inputs are skipped silently.
        if (!Enabled || code.Length < 20 || code.Length % 4 != 0) return;
        ReadOnlySpan<uint> words = MemoryMarshal.Cast<byte, uint>(code);
        var capabilities = new List<uint>();
        // Walks instructions after the header; each word holds its word count in the upper 16 bits
        // and opcode in the lower 16, and a zero or overrunning count stops the walk.
        for (int at = 5; at < words.Length;)
        {
            int wordCount = (int)(words[at] >> 16);
            if (wordCount == 0 || at + wordCount > words.Length) break;
            if ((words[at] & 0xffff) == 17 && wordCount == 2) capabilities.Add(words[at + 1]);
            at += wordCount;
        }
        // The hash is part of the key, so a changed module under the same name is logged again.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(code));
        Event("pipeline:shader:" + name + ":" + hash, $"SHADER_CREATE pipeline={name} sha256={hash} capabilities=[{string.Join(",", capabilities)}] geometryCapability={capabilities.Contains(2)}");
    }
    /// <summary>
    /// Keyed by name and handle, so each created pipeline object is logged once.
    /// </summary>
    internal static void PipelineCreated(string name, Result result, ulong handle, RenderPass renderPass, PipelineDepthStencilStateCreateInfo depth, Viewport viewport)
    {
        if (!Enabled)
            return;
        Event($"pipeline:{name}:{handle}", FormattableString.Invariant($"PIPELINE name={name} result={result} handle=0x{handle:X} renderPass=0x{renderPass.Handle:X} depthTest={(bool)depth.DepthTestEnable} depthWrite={(bool)depth.DepthWriteEnable} compare={depth.DepthCompareOp} viewport={viewport.Width}x{viewport.Height} depthRange={viewport.MinDepth},{viewport.MaxDepth}"));
    }
}
