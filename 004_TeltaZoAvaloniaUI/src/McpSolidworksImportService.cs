/*
 * Imports bodies from a SolidWorks part or assembly into the active part of the open document, as
 * a job driven by JSON arguments. Prepare checks the arguments and captures the current context,
 * active part and a snapshot of earlier imports. It then returns a delegate that runs the job
 * later. Run reads the source on a separate STA thread while UI input, command handling and
 * repainting are switched off. It then checks that the destination has not changed before applying
 * bodies, and its finally block puts the captured UI state back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia.Controls;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.ObjectLevel;
namespace Teltazo.AvaloniaUI;

internal static class McpSolidworksImportService
{
    /// <summary>
    /// The available flag only reports whether the OS is Windows; it does not show whether
    /// SolidWorks is installed.
    /// </summary>
    internal static object Describe()=> new{tool="import_solidworks",available=OperatingSystem.IsWindows(),extensions=new[]{".sldprt",".sldasm"},source="Omit filePath to attach to the active document in a running SolidWorks instance. A file path uses the application's read-only open; allowFileOpen=true explicitly permits launching/showing SolidWorks and leaves it open.",options="Optional boolean, default false.",updateExisting="Required boolean: explicitly allow replacement of previously linked imported bodies. false fails if this source was imported previously.",unavailableActions="Optional object mapping previously imported source body GUIDs to DoNothing, Hide or Delete. Missing decisions fail with the body list before changing the model; submit again with explicit decisions.",limitations="Windows and an installed, licensed SolidWorks are required. Source geometry/configuration comes from SolidWorks, including unsaved changes in already-open documents."};
    internal static Func<McpJob,Task> Prepare(JsonElement args)
    {
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("SolidWorks import requires Windows.");
        // updateExisting has no fallback, so Bool throws when it is absent. includeHidden and
        // allowFileOpen default to false, but if they are present they must still be JSON
        // booleans.
        bool update=Bool(args,"updateExisting");bool includeHidden=Bool(args,"includeHidden",false),allowOpen=Bool(args,"allowFileOpen",false);string?path=null;
        // A JSON null filePath counts as omitted and attaches to the active document. A relative
        // path is rejected before it is normalised. The extension test ignores case, so ".SLDPRT"
        // passes. allowFileOpen is only checked once the file is known to exist.
        if(args.TryGetProperty("filePath",out var pathValue)&&pathValue.ValueKind!=JsonValueKind.Null){if(pathValue.ValueKind!=JsonValueKind.String||!Path.IsPathFullyQualified(pathValue.GetString()))throw new ArgumentException("filePath must be an absolute .sldprt or .sldasm path, or omit it for the active SolidWorks document.");path=Path.GetFullPath(pathValue.GetString()!);if(!new[]{".sldprt",".sldasm"}.Contains(Path.GetExtension(path),StringComparer.OrdinalIgnoreCase)||!File.Exists(path))throw new ArgumentException("Choose an existing SolidWorks .sldprt or .sldasm file.");if(!allowOpen)throw new ArgumentException("File import may launch/show SolidWorks. Explicitly set allowFileOpen=true to permit it.");}
        var decisions=new Dictionary<Guid,SolidworksUnavailableAction>();
        // Each key must parse as a GUID and each value must exactly match an enum name. TryAdd
        // rejects two keys that parse to the same GUID, for example the same hex digits written in
        // different letter case.
        if(args.TryGetProperty("unavailableActions",out var actions)&&actions.ValueKind!=JsonValueKind.Null){if(actions.ValueKind!=JsonValueKind.Object)throw new ArgumentException("unavailableActions must be an object.");foreach(var item in actions.EnumerateObject()){if(!(Guid.TryParse(item.Name,out var id)&&item.Value.ValueKind==JsonValueKind.String&&Enum.GetNames<SolidworksUnavailableAction>().Contains(item.Value.GetString())&&decisions.TryAdd(id,Enum.Parse<SolidworksUnavailableAction>(item.Value.GetString()!))))throw new ArgumentException("unavailableActions requires unique body GUIDs and DoNothing, Hide or Delete.");}}
        // These references are kept so that Run can detect a document or part switch before and
        // after the read.
        var context=Global.OpenContext??throw new InvalidOperationException("No document.");var part=context.ActivePart??throw new InvalidOperationException("No active part.");
        // Earlier imports are snapshotted now, at prepare time, not when the job runs.
        var options=new SolidworksImportOptions{IncludeHidden=includeHidden,PreviousBodies=context.SolidworksImports.Snapshot()};
        // Nothing is read from SolidWorks until the returned delegate is invoked with a job.
        return job=>Run(job,context,part,path,options,update,decisions);
    }
    private static async Task Run(McpJob job,PlatformContext context,PartHistoryContainer part,string? path,SolidworksImportOptions options,bool update,Dictionary<Guid,SolidworksUnavailableAction> decisions)
    {
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("SolidWorks import requires Windows.");
        // The original states are captured before the try so that the finally block can restore
        // them; a missing window counts as enabled.
        var window=GlobalCore.UICallback.GetMainWindow() as Window;bool originalControl=window?.IsEnabled??true,originalCommands=Global.CommandModeController.UIActionsTurnedOff,originalDisplays=GlobalCore.RepaintAllViewsDisabled;bool changed=false;
        using var display=Global.SuspendRepainting();
        try{
            // The job may start after the user has switched documents, so the captured references
            // are checked again here.
            if(!ReferenceEquals(context,Global.OpenContext)||context.IsDisposed||!ReferenceEquals(part,context.ActivePart))throw new InvalidOperationException("The destination document changed.");
            Global.CommandModeController.UIActionsTurnedOff=true;GlobalCore.RepaintAllViewsDisabled=true;if(window!=null)window.IsEnabled=false;
            // RunContinuationsAsynchronously keeps the code after the await from running on the
            // worker thread inside TrySetResult.
            var completion=new TaskCompletionSource<SolidworksImportResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Percent is capped at 99 so that only Finish reports completion. For example, 3 of 4
            // gives 75, and a total of 0 gives 0. The 100L keeps the multiplication from
            // overflowing int.
            var progress=new Progress<SolidworksImportProgress>(p=>job.Progress(p.Total<=0?0:Math.Clamp((int)(100L*p.Completed/p.Total),0,99),p.Item));
            // Every exception, cancellation included, goes into the task so that the await below
            // rethrows it.
            var worker=new System.Threading.Thread(()=>{try{if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("SolidWorks import requires Windows.");job.Cancellation.Token.ThrowIfCancellationRequested();completion.TrySetResult(path==null?SolidworksImporter.ReadActiveDocument(options,progress,job.Cancellation.Token):SolidworksImporter.ReadFile(path,options,progress,job.Cancellation.Token));}catch(Exception ex){completion.TrySetException(ex);}}){IsBackground=true,Name="MCP SolidWorks import"};
            worker.SetApartmentState(System.Threading.ApartmentState.STA);worker.Start();
            // A cancel that arrives while reading throws here, so the finished result is
            // discarded.
            using var result=await completion.Task;job.Cancellation.Token.ThrowIfCancellationRequested();
            // The read can take long, so the destination is checked again before anything is
            // applied.
            if(!ReferenceEquals(context,Global.OpenContext)||context.IsDisposed||!ReferenceEquals(part,context.ActivePart))throw new InvalidOperationException("The destination document changed; no imported bodies were applied.");
            if(!update&&context.SolidworksImports.FindDocument(result.SourcePath)!=null)throw new InvalidOperationException("This source was imported previously. Ask the user before setting updateExisting=true.");
            var missing=SolidworksImportUpdater.Unavailable(context,result);
            // This returns before changed is set, so the model is untouched and updated stays
            // false.
            if(missing.Any(item=>!decisions.ContainsKey(item.ObjectId))){job.Finish("failed","Choose unavailableActions for the listed bodies, then submit a new import. No bodies were changed.",new{unavailableObjects=missing,result.Warnings,updated=false});return;}

            // A decision for a body that is not missing is rejected, and the catch reports it as
            // failed without changes.
            if(decisions.Keys.Except(missing.Select(item=>item.ObjectId)).Any())throw new ArgumentException("unavailableActions contains a body that is not missing from this import.");
            // changed is set before Apply so that an exception thrown inside Apply reports
            // updated=true.
            changed=true;var counts=SolidworksImportUpdater.Apply(context,part,result,decisions);Global.ActiveViewport?.Zoom(false);
            job.Finish("completed","SolidWorks import complete",new{result.SourcePath,document=context.UniqueGUID,counts,result.Warnings});
        }catch(OperationCanceledException){job.Finish("cancelled","SolidWorks import cancelled after native work stopped.",new{updated=changed});}
        catch(Exception error){job.Finish("failed",error.GetBaseException().Message,new{updated=changed});}
        finally{Global.CommandModeController.UIActionsTurnedOff=originalCommands;GlobalCore.RepaintAllViewsDisabled=originalDisplays;if(window!=null)window.IsEnabled=originalControl;GlobalCore.UICallback.RefreshObjectViewer();Global.RepaintAllViews();}
    }
    /// <summary>
    /// If the key is present, or absent with no fallback, the value must be a JSON boolean; an
    /// absent key reads as Undefined and throws.
    /// </summary>
    private static bool Bool(JsonElement e,string key,bool? fallback=null)=>!e.TryGetProperty(key,out var v)&&fallback.HasValue?fallback.Value:(v.ValueKind==JsonValueKind.True||v.ValueKind==JsonValueKind.False?v.GetBoolean():throw new ArgumentException(key+" must be a boolean."));
}
