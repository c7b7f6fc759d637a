/*
 * Replays a recorded script into a freshly opened starting model in a window, one command at a
 * time, updating a command list, progress text and views between steps. When the window opens,
 * RunAsync opens the starting model and runs the playback loop. It then saves the created model
 * and may pass it to a separate comparison process through CompareAsync. One cancellation source
 * is shared by the stop button, the closing handler and both async methods, and it is checked
 * between commands, not inside one. The busy flag keeps the window open until RunAsync's finally
 * block has written the outcome and enabled the inspect and reports buttons.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.Cyborg3D;

namespace Teltazo.PelsaVia;

internal sealed class CreateFromScriptExecutionWindow: ApplicationWindow
{
    private readonly CreateFromScriptJob job;
    private readonly ListBox commands=new ListBox{Name="CreateFromScriptCommands"};
    private readonly RegressionResultHeading resultHeading=new();
    private readonly TextBox status=new(){Name="CreateFromScriptProgress",IsReadOnly=true,AcceptsReturn=true,TextWrapping=Avalonia.Media.TextWrapping.WrapWithOverflow,VerticalContentAlignment=Avalonia.Layout.VerticalAlignment.Top};
    private readonly Button cancel=new(){Content="Stop after current command"};
    private readonly Button close=new(){Content="Inspect Model",IsEnabled=false};
    private readonly Button reports=new(){Content="Open Reports",IsEnabled=false};
    private readonly Button copy=new(){Name="CopyCreateFromScriptResult",Content="Copy Result"};
    private readonly CancellationTokenSource cancellation=new();
    /// <summary>
    /// Starts true, so closing is refused even before RunAsync begins; only RunAsync's finally
    /// block clears it.
    /// </summary>
    private bool busy=true;
    internal CreateFromScriptExecutionWindow(CreateFromScriptJob job)
    {this.job=job;Title="Create From Script — New Instance";Width=820;Height=560;MinWidth=680;MinHeight=400;WindowStartupLocation=Avalonia.Controls.WindowStartupLocation.CenterOwner;
        commands.ItemsSource=DiagnosticSessionInput.Resolve(job.ScriptPath).ReadCommands();
        status.Text="Opening a fresh copy of the script's starting model...";
        ScrollViewer.SetVerticalScrollBarVisibility(status,Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        // Only requests cancellation; the loop sees it at its next check, so the command in
        // progress finishes first.
        cancel.Click+=(_,_)=>{cancellation.Cancel();cancel.IsEnabled=false;status.Text="Stopping after the current operation. Detailed comparison will not be marked as passed.";};
        close.Click+=(_,_)=>Close();
        copy.Click+=async(_,_)=>
        {
            try
            {
                // A missing top level or clipboard becomes an exception, so the catch below
                // reports it in the status box.
                var clipboard=TopLevel.GetTopLevel(this)?.Clipboard??throw new InvalidOperationException("Clipboard unavailable.");
                await clipboard.SetTextAsync(status.Text??"");
            }
            catch(Exception ex)
            {
                status.Text+="\r\nCould not copy result: "+ex.Message;
            }
        };
        reports.Click+=(_,_)=>
        {
            try{Process.Start(new ProcessStartInfo(job.DirectoryPath){UseShellExecute=true});}
            catch(Exception ex){status.Text+="\r\nCould not open reports: "+ex.Message;}
        };
        // While busy, a close is vetoed and turned into a cancellation request; the user has to
        // close again after RunAsync finishes.
        Closing+=(_,e)=>{if(!busy)return;cancellation.Cancel();e.Cancel=true;};
        Closed+=(_,_)=>cancellation.Dispose();
        Opened+=async (_,_)=>await RunAsync();
        // Rows are heading, command list, status box (given twice the list's share of the
        // remaining height), then the button row.
        var layout=new Grid{Margin=new Avalonia.Thickness(16),RowDefinitions=new RowDefinitions("Auto,*,2*,Auto"),RowSpacing=12};
        layout.Children.Add(resultHeading);
        Grid.SetRow(commands,1);
        layout.Children.Add(commands);
        Grid.SetRow(status,2);
        layout.Children.Add(status);
        var actions=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=8};
        actions.Children.Add(cancel);actions.Children.Add(copy);actions.Children.Add(reports);
        actions.Children.Add(close);
        Grid.SetRow(actions,3);
        layout.Children.Add(actions);
        Content=layout;
    }

    private async Task RunAsync()
    {
        var clock=System.Diagnostics.Stopwatch.StartNew();
        // Starts as a failure, so an exception before playback exists still leaves a failing
        // status for the finally block to record.
        var result=new DiagnosticReplayResult{Status="ReplayFailed"};
        try
        {
            CreateFromScriptJob.WriteJson(Path.Combine(job.DirectoryPath,"started.json"),new{ProcessId=Environment.ProcessId});
            // Let the window display before the replay blocks rendering.
            await Task.Delay(30);
            cancellation.Token.ThrowIfCancellationRequested();
            using (var opening=SessionRecording.OpeningPlaybackModel())
            {
            var context=Global.OpenContext;
            UISubdApplicationCommands.OpenForScriptPlayback(Path.Combine(job.DirectoryPath,"starting-model","Replay-start.PwrSrf"));
            // Success is detected by the open context object changing; if it is still the same
            // instance, the open failed before any command ran.
            if(ReferenceEquals(context,Global.OpenContext))
                throw new InvalidOperationException("The starting model was not opened; no commands were run.");
            SessionRecording.Enable();Global.SaveFileName="";
            var playback=new DiagnosticFreshModelPlayback(job.ScriptPath,Global.OpenContext,DiagnosticPrimitiveCommands.ReplayInCurrentModel);
            result=playback.Result;
            while(true)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // Step returns false once no command remains; the token is checked before each
                // step, so a stop takes effect between commands.
                if(!playback.Step())break;
                // CompletedCommand counts from one, so after the first command it is 1 and selects
                // item 0; Math.Max keeps the index at 0 when it is 0.
                commands.SelectedIndex=Math.Max(0,playback.CompletedCommand-1);
                commands.ScrollIntoView(commands.SelectedItem);
                status.Text=$"Replayed command {playback.CompletedCommand} of {playback.Commands.Count}.";
                Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RefreshObjectViewer();
                Global.RepaintAllViews();
                // Yield so a long replay remains visible and stoppable.
                await Task.Delay(16);
            }
            var actual=Path.Combine(job.DirectoryPath,"Created.PwrSrf");
            new DocumentFileService().Save(actual,Global.OpenContext,new DocumentSaveOptions{ProductName="Power Surfacing Create From Script"});
            Global.OpenContext.IsContextModified=true;
            if(job.Compare)
            {
                status.Text="Script completed. Comparing vertices, topology, curves, surfaces and animations in an isolated comparison worker...";
                cancel.Content="Cancel comparison";
                // The comparison produces a new result object, so the replay count is saved here
                // and copied onto it.
                var operationsReplayed=result.OperationsReplayed;
                result=await CompareAsync(actual);
                result.OperationsReplayed=operationsReplayed;
            }
            status.Text=$"{SessionDiagnosticsWindow.OutcomeLabel(result.Status)}\r\n{result.Detail}\r\nCreated model and reports: {job.DirectoryPath}";
            }
        }
        catch(OperationCanceledException)
        {
            // Cancellation from both the loop and the comparison ends up here, overwriting status
            // and detail but keeping counts already set.
            result.Status="Cancelled";result.Detail="Cancelled; this is not a verified comparison. Partial model changes may remain in this new instance.";status.Text=result.Detail;
        }
        catch(Exception ex)
        {
            result.Status="ReplayFailed";result.Detail=ex.ToString();
            status.Text="Stopped: "+result.Detail+$"\r\nThe original instance is unchanged. Inspect this model and the report: {job.DirectoryPath}";
        }
        finally
        {
            // Runs on every path, so the heading, elapsed time and outcome file are produced after
            // cancellation and failure too.
            resultHeading.ShowOutcome(result.Status);
            result.ElapsedSeconds=clock.Elapsed.TotalSeconds;
            // The process id in the name matches the one in started.json and keeps outcomes from
            // different instances in one folder apart.
            try{CreateFromScriptJob.WriteJson(Path.Combine(job.DirectoryPath,$"outcome-{Environment.ProcessId}.json"),result);}
            catch(Exception ex){status.Text+="\r\nCould not write outcome: "+ex.Message;}
            busy=false;cancel.IsEnabled=false;close.IsEnabled=reports.IsEnabled=true;
            // Recording is switched on again even when the replay failed before reaching its own
            // Enable call.
            SessionRecording.Enable();
            Global.RepaintAllViews();
        }
    }
    private async Task<DiagnosticReplayResult> CompareAsync(string actual)
    {
        var output=Path.Combine(job.DirectoryPath,"comparison");
        var info=CreateFromScriptJob.StartInfo("--compare-script-models",job.ReferencePath,actual,output);
        // Both streams are read concurrently below, so the worker cannot stall on one full pipe
        // while this side waits on the other.
        info.CreateNoWindow=true;info.RedirectStandardOutput=info.RedirectStandardError=true;
        using var worker=Process.Start(info)??throw new InvalidOperationException("Comparison worker did not start.");
        var stdout=worker.StandardOutput.ReadToEndAsync();var stderr=worker.StandardError.ReadToEndAsync();
        // On cancellation the worker and its child processes are killed and awaited before
        // rethrowing, so nothing keeps writing into the output folder.
        try{await worker.WaitForExitAsync(cancellation.Token);}catch(OperationCanceledException){if(!worker.HasExited)worker.Kill(true);await worker.WaitForExitAsync();throw;}
        finally{await WriteLog("comparison-stdout.log",await stdout);await WriteLog("comparison-stderr.log",await stderr);}
        // Checked again in case the worker exited on its own just as cancellation was requested.
        cancellation.Token.ThrowIfCancellationRequested();
        var resultPath=Path.Combine(output,"result.json");
        if(!File.Exists(resultPath))throw new InvalidOperationException("Comparison worker exited without a result (exit "+worker.ExitCode+").");
        var result=JsonSerializer.Deserialize<DiagnosticReplayResult>(await File.ReadAllTextAsync(resultPath));
        // The exit code must equal the code the worker maps the reported status to; a mismatch or
        // unreadable report is raised as an error, never returned.
        if(result==null||worker.ExitCode!=DiagnosticReplayWorker.ExitCodeFor(result.Status))throw new InvalidOperationException("Comparison exit code does not match its report. This is not a passing result.");
        return result;
    }
    /// <summary>
    /// Endings are normalized to \n, including a lone \r, then turned into \r\n; for example
    /// "a\rb\r\nc" becomes "a\r\nb\r\nc", written as UTF-8 without a byte order mark.
    /// </summary>
    private Task WriteLog(string name,string text)=>File.WriteAllTextAsync(Path.Combine(job.DirectoryPath,name),text.Replace("\r\n","\n").Replace('\r','\n').Replace("\n","\r\n"),new System.Text.UTF8Encoding(false));
}
