/*
 * Collects the parameters for a new scene animation and turns them into a draft sequence. The
 * constructor picks a free default name, preselects the container's active sequence as the copy
 * source and subscribes Changed, which keeps the source, copy flags and track list consistent and
 * refreshes the status text. CreateDraft validates the input and either copies chosen parts of the
 * source or builds an empty sequence. ExecuteInternal changes nothing, so adding the draft to the
 * scene is left to the caller.
 */
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>Command for creating animations in the scene animation container.</summary>
internal sealed class NewAnimationCommand : AbstractTopLevelCommand
{
    private readonly AnimationContainer container;
    /// <summary>
    /// Set while Changed writes linked properties, so its own writes are not handled as user edits.
    /// </summary>
    private bool synchronizingCopyChoices;

    public static string GetCommandName() => "New Animation";
    public static string GetToolTip()
        => "Create an independent animation in this document.";

    public static string GetURI24Resource()
        => "avares://PowerSurfacingStudio/Resources/Animation/NewAnimation_24.png";

    public static string GetURI32Resource()
        => "avares://PowerSurfacingStudio/Resources/Animation/NewAnimation_32.png";

    internal NewAnimationCommand(AnimationContainer container)
        : base(null)
    {
        this.container = container;
        // Takes the lowest unused number, compared ignoring case; with children named Animation 1
        // and animation 2, the default becomes Animation 3.
        int index = 1;
        while (container.GetChildren().Any(n => string.Equals(
            n.Name, "Animation " + index, StringComparison.OrdinalIgnoreCase)))
            ++index;
        AnimationName = "Animation " + index;
        // An empty string means no source, matching the None choice in AnimationChoices.
        SourceAnimation = container.ActiveSequence?.UniqueGUID.ToString() ?? "";
        // Subscribed after the initial values are set, so those writes do not run the handler;
        // RefreshSummary is then called once by hand.
        PropertyChanged += Changed;
        RefreshSummary();
    }

    public override string GetTypeName() => GetCommandName();
    public override Uri GetURI() => new(GetURI32Resource());
    protected override GeomCommandExecutionResult ExecuteInternal()
        => GeomCommandExecutionResult.NoChange;

    [Param(Title = "Name", Default = "", ToolTip = "Name of the new animation in this scene.")]
    public string AnimationName
    {
        get => GetValue<string>("AnimationName");
        set => SetValue("AnimationName", value ?? "");
    }

    [Param(Title = "Copy from", Default = "",
     ToolTip = "Choose an existing scene animation, then choose camera animation, object movements, or both. Leave both off to start empty.")]
    [ParameterChoices(nameof(AnimationChoices))]
    public string SourceAnimation
    {
        get => GetValue<string>("SourceAnimation");
        set => SetValue("SourceAnimation", value ?? "");
    }

    [Param(Title = "Copy camera animation", Default = false,
     ToolTip = "Copy the camera timeline, saved views, easing, paths and up-axis lock.")]
    public bool ImportView
    {
        get => GetValue<bool>("ImportView");
        set => SetValue("ImportView", value);
    }

    [Param(Title = "Copy object movements", Default = false,
     ToolTip = "Selects all object movements from the source. Use the list below to limit the copy to particular tracks. Turn off to clear the list.")]
    public bool ImportObjects
    {
        get => GetValue<bool>("ImportObjects");
        set => SetValue("ImportObjects", value);
    }

    [Param(Title = "Object tracks to copy", Default = "",
     ToolTip = "Optionally choose only certain movements, including their assigned objects and channels. Required parent tracks are included automatically.")]
    [ParameterChoices(nameof(MotionChoices), true)]
    public string SelectedMotions
    {
        get => GetValue<string>("SelectedMotions");
        set => SetValue("SelectedMotions", value ?? "");
    }

    [Param(Title = "Status", Default = "", ControlFlags = ParameterControlTypes.ReadOnly)]
    public string Message
    {
        get => GetValue<string>("Message");
        set => SetValue("Message", value ?? "");
    }

    public IReadOnlyList<ParameterChoice> AnimationChoices
        => new[] { new ParameterChoice("", "None (empty animation)") }
            .Concat(container.Animations.Select(a => new ParameterChoice(
                a.UniqueGUID.ToString(), a.Name))).ToArray();

    public IReadOnlyList<ParameterChoice> MotionChoices
        => Source?.ObjectTracks.Select(m => new ParameterChoice(
            m.Id.ToString(),
            $"{m.Name} ({m.Start:0.##}–{m.End:0.##} s, {m.ObjectIds.Count} objects)"))
            .ToArray() ?? Array.Empty<ParameterChoice>();

    internal IwAnimationSequence? Source
        => container.Animations.FirstOrDefault(a => a.UniqueGUID.ToString() == SourceAnimation);

    /// <summary>
    /// Semicolon-separated GUID strings; Guid.Parse throws FormatException on a malformed entry,
    /// and duplicates collapse in the set.
    /// </summary>
    internal HashSet<Guid> MotionIds => SelectedMotions.Split(';',
        StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToHashSet();

    private void Changed(object? sender, PropertyChangedEventArgs args)
    {
        // Message is skipped because RefreshSummary writes it at the end of every pass.
        if (synchronizingCopyChoices || args.PropertyName == nameof(Message)) return;
        // ImportObjects and SelectedMotions mirror each other: turning ImportObjects on fills the
        // list with every track ID of the source, turning it off empties it, and a non-blank list
        // sets ImportObjects while a blank one clears it.
        synchronizingCopyChoices = true;
        try
        {
            // A new source makes the old track IDs and copy flags meaningless, so all are reset
            // and the track choices are announced again.
            if (args.PropertyName == nameof(SourceAnimation))
            {
                SelectedMotions = "";
                ImportView = false;
                ImportObjects = false;
                NotifyPropertyChanged(nameof(MotionChoices));
            }
            else if (args.PropertyName == nameof(ImportObjects))
                SelectedMotions = ImportObjects && Source is { } a
                    ? string.Join(";", a.ObjectTracks.Select(t => t.Id)) : "";
            else if (args.PropertyName == nameof(SelectedMotions))
                ImportObjects = !string.IsNullOrWhiteSpace(SelectedMotions);
        }
        finally { synchronizingCopyChoices = false; }
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        // Parse and dependency errors become the status text instead of escaping from the
        // property-change handler.
        try
        {
            if (Source is null)
            {
                Message = ImportView || ImportObjects || SelectedMotions.Length != 0
                    ? "Choose an animation to copy from." : "Accept creates an empty animation.";
                return;
            }
            var selected = MotionIds;
            // The result holds the selected tracks plus the parent tracks they need; with 2
            // selected and 3 required, the text adds Includes 1 required parent motions.
            var required = AnimationEditor.ImportMotionIds(Source!, selected);
            string dependency = required.Count > selected.Count
                ? $" Includes {required.Count - selected.Count} required parent motions." : "";
            Message = $"Copy {required.Count} object motions and {(ImportView ? Source!.CameraKeys.Count : 0)} camera keyframes.{dependency} Original animations remain unchanged.";
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException)
        { Message = ex.Message; }
    }

    /// <summary>
    /// Checks in order: a trimmed name of 1 to 500 characters, a name unused among the container's
    /// children ignoring case, a chosen source that still exists, and no copy request without a
    /// source. Failures throw InvalidDataException, or FormatException from MotionIds, for the
    /// caller to show.
    /// </summary>
    internal IwAnimationSequence CreateDraft()
    {
        string name = AnimationName.Trim();
        if (name.Length == 0 || name.Length > 500)
            throw new InvalidDataException("Enter an animation name between 1 and 500 characters.");
        if (container.GetChildren().Any(n => string.Equals(
            n.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Another animation already has that name.");
        var source = Source;
        if (SourceAnimation.Length != 0 && source is null)
            throw new InvalidDataException("The source animation was removed. Choose another source.");
        var selected = MotionIds;
        if (source is null && (ImportView || ImportObjects || selected.Count != 0))
            throw new InvalidDataException("Choose an animation to copy from.");
        // A source is copied only when the camera or at least one track is requested;
        // ImportObjects with an empty list yields a new empty sequence.
        var animation = source is not null && (ImportView || selected.Count != 0)
            ? AnimationEditor.CopyForNewAnimation(source, ImportView, selected)
            : new IwAnimationSequence();
        animation.Name = name;
        animation.DocumentId = (container.Parent as PlatformContext)!.UniqueGUID;
        return animation;
    }

    protected override void Dispose(bool disposing)
    {
        // Detaches the handler the constructor attached, only on the first disposing call.
        if (disposing && !IsDisposed) PropertyChanged -= Changed;
        base.Dispose(disposing);
    }
}
