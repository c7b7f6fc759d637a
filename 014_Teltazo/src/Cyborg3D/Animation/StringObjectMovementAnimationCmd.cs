/*
 * Exposes a track's string-movement settings as editable parameters and keeps them in sync both
 * ways. A parameter change is written to the track through ConfigureStringMovement inside an
 * editor edit. Each editor Changed event reloads the parameters and the member list, and the
 * refreshing flag keeps these two paths from triggering each other. CreateOrderedSelection builds
 * a list of the track's objects with Up and Down buttons. These buttons reorder the track's object
 * ids and recompute its pivot from the new leader. The track is fetched through the delegate on
 * every use.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class StringObjectMovementAnimationCmd : ObjectAnimationCommand
{
  private readonly AnimationEditor editor;
  /// <summary>
  /// May return null, in which case the handlers below do nothing.
  /// </summary>
  private readonly Func<IwAnimationTrack?> resolveTrack;
  /// <summary>
  /// Set while RefreshSettings writes parameters, whose PropertyChanged events would otherwise
  /// rewrite the track with half-loaded values.
  /// </summary>
  private bool refreshing;
  private ListBox? members;
  /// <summary>
  /// Set only by CreateOrderedSelection, just before members is created; code that dereferences it
  /// runs only once members is non-null.
  /// </summary>
  private PlatformContext? context;

  internal StringObjectMovementAnimationCmd(AnimationEditor editor, Func<IwAnimationTrack?> resolveTrack)
    : base(editor, resolveTrack)
  {
    this.editor = editor;
    this.resolveTrack = resolveTrack;
    // Both subscriptions are removed in Dispose.
    PropertyChanged += SettingsChanged;
    editor.Changed += RefreshSettings;
    RefreshSettings();
  }

  public static new string GetCommandName() => "String Movement";
  public static new string GetToolTip() => "Select objects in order, leader first. Create its move with the gizmo, then space followers by time or distance. Keep original offsets or pull the objects along a string.";
  public static new string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AnimateObjects_24.png";
  public static new string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AnimateObjects_32.png";

  public override string GetTypeName() => EditingTrack ? base.GetTypeName() : GetCommandName();
  public override Uri GetURI() => EditingTrack ? base.GetURI() : new Uri(GetURI32Resource());

  [Param(Title = "Spacing", Default = IwStringSpacingMode.TimeDelay,
    ToolTip = "TimeDelay starts each successive follower later, in seconds. PathDistance uses a distance in model units.")]
  public IwStringSpacingMode Spacing { get => GetValue<IwStringSpacingMode>("Spacing"); set => SetValue("Spacing", value); }

  [Param(Title = "Following", Default = IwStringFollowMode.KeepOffsets,
    ToolTip = "KeepOffsets repeats the leader's translation from each object's original position. FollowString pulls each center toward the preceding object's path; objects start where they are and gradually fall into line. Orientations do not change.")]
  public IwStringFollowMode Following { get => GetValue<IwStringFollowMode>("Following"); set => SetValue("Following", value); }

  [TimeParam(Title = "Delay", Default = 0.2, Min = 0.0, Max = 86400.0, Inc = 0.1,
    ToolTip = "TimeDelay only: seconds between successive objects. The animation includes enough extra time for the last follower to finish.")]
  public Time Delay { get => GetValue<Time>("Delay"); set => SetValue("Delay", value); }

  [Param(Title = "String distance", Default = 5.0, Min = 0.0, Max = 1e12, Inc = 1.0,
    ToolTip = "PathDistance only, in model units. FollowString stays still while the preceding center is within this distance, then pulls toward it. KeepOffsets spaces progress along the leader path. Initial positions are never snapped into a new arrangement.")]
  public double StringDistance { get => GetValue<double>("StringDistance"); set => SetValue("StringDistance", value); }

  private void SettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
  {
    // Only the four string settings react; other properties such as Message are ignored.
    if (refreshing || args.PropertyName is not ("Spacing" or "Following" or "Delay" or "StringDistance") || resolveTrack() is not { } track) return;
    try
    {
      editor.BeginEdit();
      track.ConfigureStringMovement(track.TransformPivot, Spacing, Following, Delay, StringDistance);
      // Length only grows: a 10 s sequence with a track ending at 12.4 s becomes 12.4 s, while a
      // track ending at 8 s leaves it at 10 s.
      editor.Sequence.Length = Math.Max(editor.Sequence.Length, track.PlaybackEnd);
      editor.Notify();
    }
    catch (System.IO.InvalidDataException ex)
    {
      // Rejected settings are shown as status and reloaded from the track, reverting the grid.
      editor.SetStatus(ex.Message);
      RefreshSettings();
    }
  }

  private void RefreshSettings()
  {
    var settings = resolveTrack()?.ObjectTransformSettings;
    if (refreshing || settings is null) return;
    refreshing = true;
    try
    {
      Spacing = settings.StringSpacing;
      Following = settings.StringFollowing;
      Delay = settings.StringDelay;
      StringDistance = settings.StringDistance;
      if (members is not null)
      {
        // Replacing ItemsSource resets the selection, so the old index is kept and restored.
        var selected = members.SelectedIndex;
        members.ItemsSource = resolveTrack()!.ObjectIds
          .Select((id, index) => $"{index + 1}. {(index == 0 ? "Leader: " : "")}{context!.GetChildByGuid(id)?.Name ?? "Missing object"}")
          .ToArray();
        // For example, -1 becomes 0, index 4 with three items becomes 2, and an empty list gives
        // 0.
        members.SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, members.ItemCount - 1));
      }
    }
    finally { refreshing = false; }
  }

  internal Control CreateOrderedSelection(PlatformContext context)
  {
    this.context = context;
    var panel = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(6, 3) };
    panel.Children.Add(new TextBlock { Text = "Movement order" });
    members = new() { Name = "StringMovementObjects", MinHeight = 70, MaxHeight = 160 };
    ToolTip.SetTip(members, "Objects are listed in pick order. The first object leads the string. Select a row and use Up or Down to change the order.");
    panel.Children.Add(members);
    var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
    buttons.Children.Add(AnimationToolsPanel.Button("Up", () => MoveMember(-1), "Move the selected object earlier in the string."));
    buttons.Children.Add(AnimationToolsPanel.Button("Down", () => MoveMember(1), "Move the selected object later in the string."));
    panel.Children.Add(buttons);
    // Fills the list now that members exists.
    RefreshSettings();
    return panel;
  }

  private void MoveMember(int direction)
  {
    if (resolveTrack() is not { } track || members is null) return;
    var selected = members.SelectedIndex;
    var destination = selected + direction;
    var ids = track.ObjectIds;
    // Moves that leave the list are ignored, e.g. Up on the first row gives destination -1.
    if (selected < 0 || destination < 0 || destination >= ids.Count) return;
    editor.BeginEdit();
    (ids[selected], ids[destination]) = (ids[destination], ids[selected]);
    // The swapped list is assigned back through the setter so the track takes the new order.
    track.ObjectIds = ids;
    // The first object may have changed, so the pivot is recomputed from the current leader on
    // every move.
    if (context!.GetChildByGuid(ids[0]) is AbsGeometricObject leader)
    {
      var placement = leader.NodePlacement;
      var local = leader.LocalBoundingBox.IsValid() ? leader.LocalBoundingBox.Center() : IwVector3d.Zero;
      // The local bounding-box centre is scaled per axis and laid along the placement axes from
      // the origin; for example, an identity placement with scale 2 and centre (1,0,0) gives pivot
      // (2,0,0), and an invalid box gives the origin.
      track.TransformPivot = placement.Origin + placement.XAxis * (local.x * placement.Scale.x)
        + placement.YAxis * (local.y * placement.Scale.y) + placement.ZAxis * (local.z * placement.Scale.z);
    }
    editor.Notify();
    // Notify's refresh restores the old index, so the moved row is selected again and repeated
    // presses keep moving the same object.
    members.SelectedIndex = destination;
  }

  protected override void Dispose(bool disposing)
  {
    // Unsubscribes only on an explicit dispose and only the first time.
    if (disposing && !IsDisposed)
    {
      PropertyChanged -= SettingsChanged;
      editor.Changed -= RefreshSettings;
    }
    base.Dispose(disposing);
  }
}
