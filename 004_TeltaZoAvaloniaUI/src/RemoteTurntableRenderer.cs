/*
 * Renders a turntable animation on a remote render queue: the scene is captured once and uploaded
 * as shared files, and each frame and temporal sample becomes its own queued job. The entry points
 * validate the settings and build an instance, whose RunAsync plugs into
 * HeadlessTurntableRenderer.RenderAsync through callbacks. The first render request uploads the
 * scene and queues the whole batch, and every request then waits on a RemoteBatchReceiver for the
 * next sample. After a failure, jobs already submitted are cancelled, and the scratch folder is
 * removed at the end either way.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;
internal sealed partial class RemoteTurntableRenderer
{
    private readonly RenderQueue queue;
    private readonly IRemoteSceneSnapshot snapshot;
    private readonly BlenderRenderSettings settings;
    private readonly TurntableRenderSettings animation;
    private readonly RemoteRenderPreferences preferences;
    private readonly CyclesJob prototype;
    /// <summary>
    /// Shared by every job of this run, and also written into the manifest and the published batch
    /// record.
    /// </summary>
    private readonly string batchId=Guid.NewGuid().ToString("N");
    /// <summary>
    /// Unique per run so separate renders never share scratch files.
    /// </summary>
    private readonly string scratch=Path.Combine(Path.GetTempPath(),"PowerSurfacingStudio","RemoteTurntable",Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Jobs actually handed to the queue, in order; cancellation after a failure covers only these.
    /// </summary>
    private readonly List<CyclesJob> submitted=new();
    /// <summary>
    /// jobs stays null until the first render request queues the batch, which is how RunAsync
    /// recognises that first request; nextSample is the index of the next sample to receive;
    /// outputDirectory comes from the output-ready callback.
    /// </summary>
    private IReadOnlyList<CyclesJob>? jobs; private string? outputDirectory; private int nextSample;

    private RemoteTurntableRenderer(IRemoteSceneSnapshot snapshot,BlenderRenderSettings settings,TurntableRenderSettings animation,RemoteRenderPreferences preferences)
    { this.snapshot=snapshot;this.settings=settings;this.animation=animation;this.preferences=preferences;queue=new RenderQueue(preferences.QueueDirectory);
        prototype=RemoteRenderClient.Describe(settings,preferences,"Turntable "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture));
        // Separated layers keep the result layers; any other mode captures a plain PNG instead.
        prototype.RetainResultLayers=animation.OutputMode==TurntableOutputMode.SeparatedLayers;
        if (!prototype.RetainResultLayers) prototype.CapturePreset="PngImage";prototype.SceneId=Guid.NewGuid().ToString("N");RenderQueue.Validate(prototype); }

    /// <summary>
    /// A job counts as part of a turntable only when it has a batch id and the Turntable recipe
    /// entry that CreateJobs writes.
    /// </summary>
    internal static bool IsTurntableJob(CyclesJob job)=>job.BatchId!=null&&job.Recipe["Turntable"] is JsonObject;
    /// <summary>
    /// Resolves scene settings and captures the snapshot before handing off, checking cancellation
    /// in between.
    /// </summary>
    internal static Task<string> RenderAsync(BlenderRenderSettings settings,TurntableRenderSettings animation,RemoteRenderPreferences preferences,Action<TurntableRenderProgress> progress,Action<string> outputReady,Action<string,int> frameCompleted,Action<string> previewUpdated,CancellationToken token){Validate(settings,animation);settings=RenderSceneSettings.Resolve(settings,_=>{});token.ThrowIfCancellationRequested();return RenderSnapshotAsync(RemoteRenderClient.CaptureSnapshot(settings),settings,animation,preferences,progress,outputReady,frameCompleted,previewUpdated,token);}
    /// <summary>
    /// The instance works on resolved and validated copies of the caller's settings.
    /// </summary>
    internal static Task<string> RenderSnapshotAsync(IRemoteSceneSnapshot snapshot,BlenderRenderSettings settings,TurntableRenderSettings animation,RemoteRenderPreferences preferences,Action<TurntableRenderProgress> progress,Action<string> outputReady,Action<string,int> frameCompleted,Action<string> previewUpdated,CancellationToken token){Validate(settings,animation);return new RemoteTurntableRenderer(snapshot,settings.ResolvedCopy(),animation.ValidatedCopy(),preferences).RunAsync(progress,outputReady,frameCompleted,previewUpdated,token);}
    /// <summary>
    /// animation.ValidatedCopy is called here only for its checks and its result is discarded;
    /// separated layers are refused whenever more than one temporal sample per frame is requested.
    /// </summary>
    private static void Validate(BlenderRenderSettings settings,TurntableRenderSettings animation){if(!RemoteRenderClient.SupportsEngine(settings.RenderEngineId))throw new InvalidOperationException("Remote turntable rendering requires Cycles Render Engine or LuxCore Render Engine.");HeadlessTurntableRenderer.ValidateTurntableOptions(settings);animation.ValidatedCopy();if(animation.EffectiveTemporalSamples>1&&animation.OutputMode==TurntableOutputMode.SeparatedLayers)throw new InvalidOperationException("Temporal motion blur requires Final PNG Only. Disable motion blur to preserve separated layers.");}

    /// <summary>
    /// Round-tripping the prototype through JSON gives each job its own copy. Jobs come out
    /// frame-major: 3 frames with 2 temporal samples give 6 jobs ordered frame 1 sample 1, frame 1
    /// sample 2, frame 2 sample 1 and so on, and SubmittedUtc adds 0 to 5 ticks to keep that order.
    /// </summary>
    internal static IReadOnlyList<CyclesJob> CreateJobs(CyclesJob prototype,TurntableRenderSettings animation,string batchId)
    {var result=new List<CyclesJob>();var json=JsonSerializer.Serialize(prototype);for(int frame=0;frame<animation.FrameCount;frame++)for(int temporal=0;temporal<animation.EffectiveTemporalSamples;temporal++){var job=JsonSerializer.Deserialize<CyclesJob>(json)!;job.Id=Guid.NewGuid().ToString("N");job.BatchId=batchId;job.Frame=frame+1;job.SubmittedUtc=prototype.SubmittedUtc.AddTicks(result.Count);job.Name=$"{prototype.Name} - frame {frame+1}/{animation.FrameCount}"+(animation.EffectiveTemporalSamples>1?$", sample {temporal+1}/{animation.EffectiveTemporalSamples}":"");
        // Frame and Sample are 1-based; SubmitBatchAsync reads AngleDegrees back to write that
        // sample's frame files.
        job.Recipe["Turntable"]=new JsonObject{["Frame"]=frame+1,["Sample"]=temporal+1,["SamplesPerFrame"]=animation.EffectiveTemporalSamples,["AngleDegrees"]=animation.AngleForTemporalSample(frame,temporal),["Axis"]=animation.Axis};result.Add(job);}return result;}

    private async Task<string> RunAsync(Action<TurntableRenderProgress> progress,Action<string> outputReady,Action<string,int> frameCompleted,Action<string> previewUpdated,CancellationToken token)
    {RemoteBatchReceiver? receiver=null;
        // The render callback submits the batch and builds the receiver on its first call. Once
        // the receiver exists, local progress is routed through it rather than straight to the
        // caller, and previews are passed on only in preview-then-original delivery. The
        // output-ready callback stores the directory that SubmitBatchAsync writes its manifest
        // into.
        try{return await HeadlessTurntableRenderer.RenderAsync(settings,animation,"Remote "+RenderEngineChoices.ResultLabel(settings.RenderEngineId),
                async(_,report,cancel)=>{if(jobs==null){await SubmitBatchAsync(report,cancel);var directory=Path.Combine(scratch,"results");void BatchProgress(RemoteBatchProgress batch)=>progress?.Invoke(new TurntableRenderProgress(batch.CompletedFrames,animation.FrameCount,batch.OverallPercent,"Remote "+RenderEngineChoices.ResultLabel(settings.RenderEngineId),batch.Detail){RemoteBatch=batch});receiver=new RemoteBatchReceiver(queue,jobs!,directory,BatchProgress,cancel,preferences.Delivery==RenderDeliveryMode.PreviewThenOriginal?previewUpdated:null);}
                    // Each call takes the next sample index, 0 then 1 then 2, matching the job
                    // order from CreateJobs.
                    return await receiver!.ReceiveAsync(nextSample++,cancel);},
                update=>{if(receiver==null){progress?.Invoke(update);return;}receiver.Report(update.Detail,true);},
                directory=>{outputDirectory=directory;outputReady?.Invoke(directory);},
                (image,count)=>{frameCompleted?.Invoke(image,count);receiver?.Report($"Saved local frame {count}/{animation.FrameCount}.",count<animation.FrameCount);},token);}
        catch(Exception cause)
        {var cancelFailures=await Task.Run(CancelUnfinishedJobs);
            // If any submitted job could not be confirmed cancelled, the original error is wrapped
            // in an IOException that lists the failures; otherwise it is rethrown unchanged.
            if(cancelFailures.Count>0)throw new IOException("Unable to confirm cancellation of all remote turntable jobs. Check the remote queue. "+string.Join("; ",cancelFailures)+" Original error: "+cause.Message,cause);
            throw;}
        finally{if(receiver!=null)await receiver.DisposeAsync();await Task.Run(DeleteScratch);}}

    /// <summary>
    /// Runs on the thread pool: the scene is written and published once under SceneId, then the
    /// jobs are created and a manifest is saved beside the local output, which needs
    /// outputDirectory already set.
    /// </summary>
    private Task SubmitBatchAsync(Action<int,string> report,CancellationToken token)=>Task.Run(async()=>{queue.Initialize();report(0,"Uploading the shared turntable geometry and textures...");var sceneDirectory=Path.Combine(scratch,"scene");snapshot.WriteRemoteScene(sceneDirectory,token);RemoteRenderClient.PackageBackground(prototype,sceneDirectory);prototype.SceneFiles=await queue.PublishSceneAsync(prototype.SceneId,sceneDirectory,token);jobs=CreateJobs(prototype,animation,batchId);RenderQueue.WriteJson(Path.Combine(outputDirectory!,"RemoteTurntable.json"),new{Version=1,BatchId=batchId,QueueRoot=queue.Root,SceneId=prototype.SceneId,FramesPerSecond=animation.FramesPerSecond,FrameCount=animation.FrameCount,TemporalSamples=animation.EffectiveTemporalSamples,Jobs=jobs.Select(job=>new{Id=job.Id,Frame=job.Frame,Turntable=job.Recipe["Turntable"]})});
        // The frame folder is rewritten with each job's angle just before that job is submitted,
        // and the job joins submitted only after SubmitAsync returns.
        var frameDirectory=Path.Combine(scratch,"frame");foreach(var job in jobs){token.ThrowIfCancellationRequested();var turntable=(JsonObject)job.Recipe["Turntable"]!;snapshot.WriteRemoteFrame(frameDirectory,turntable["AngleDegrees"]!.GetValue<double>(),animation.Axis);await queue.SubmitAsync(job,frameDirectory,token);submitted.Add(job);report(0,$"Queuing turntable sample {submitted.Count}/{jobs.Count}...");}
        // The batch record listing every job id is published only after all jobs are queued, and
        // monitoring starts after that.
        token.ThrowIfCancellationRequested();queue.PublishBatch(new RenderBatch(batchId,prototype.Name,jobs.Select(job=>job.Id).ToArray(),animation.FramesPerSecond));RemoteRenderClient.StartMonitoring();report(0,$"Queued {jobs.Count} samples. Waiting for remote workers...");},token);
    private List<string> CancelUnfinishedJobs()=>RemoteQueueCancellation.CancelUnfinished(queue,submitted);
    /// <summary>
    /// The trailing separator stops a sibling folder whose name merely begins with the root from
    /// matching; IO and access errors while deleting are ignored.
    /// </summary>
    private void DeleteScratch(){try{var root=Path.GetFullPath(Path.Combine(Path.GetTempPath(),"PowerSurfacingStudio","RemoteTurntable"))+Path.DirectorySeparatorChar;var path=Path.GetFullPath(scratch);if(path.StartsWith(root,StringComparison.OrdinalIgnoreCase)&&Directory.Exists(path))Directory.Delete(path,true);}catch(Exception cause)when(cause is IOException or UnauthorizedAccessException){}}
}
