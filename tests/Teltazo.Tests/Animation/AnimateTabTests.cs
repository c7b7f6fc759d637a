using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Teltazo.CommandModes;
using Teltazo.Cyborg3D;
using Teltazo.Cyborg3D.Animation;
using Teltazo.SolidsSharp.Core;
using Teltazo.Tests.App;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Xunit;

namespace Teltazo.Tests.Animation;

/// <summary>
/// The Animate tab in the main window (MainWindowSession): its ribbon buttons pressed as a click
/// runs them, on a box made by the box command.
/// </summary>
[Collection("Main window")]
public sealed class AnimateTabTests(MainWindowSession app)
{
    static IEnumerable<BarButton> Buttons(ItemsControl items)
        => items.Items.OfType<BarButton>().Concat(items.Items.OfType<ItemsControl>().SelectMany(Buttons));

    /// <summary>Runs the ribbon button's command as its click does, and the jobs it queues.</summary>
    void Press(string name)
    {
        Ribbon ribbon = app.Window.FindControl<Ribbon>("ribbon");
        BarButton button = ribbon.Items.OfType<RibbonTabItem>().SelectMany(tab => tab.Items.OfType<ItemsControl>().SelectMany(Buttons)).First(b => b.Name == name);
        Assert.True(button.Command.CanExecute(button.CommandParameter), name);
        button.Command.Execute(button.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    AnimationEditor Editor => ((AnimationWorkspace)typeof(WpfUIRibbonWindowArtToPart)
        .GetField("animationWorkspace", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.Window)).Editor;

    static string ModeName => Global.CommandModeController.CurrentCommandMode.GetType().Name;

    /// <summary>A 10 x 20 x 30 box, then Start Animation and Set Initial Camera (a camera key at 0 s).</summary>
    VPGARealBrepObject StartAnimationOnABox()
    {
        VPGARealBrepObject boxObject = MakeBox();
        Press("CreateAnimationButton");
        Press("AnimationSetInitialCamera");
        return boxObject;
    }

    /// <summary>A 10 x 20 x 30 box made by the box command.</summary>
    static VPGARealBrepObject MakeBox()
    {
        Global.OpenContext.CleanupBeforeNewCommand();
        var box = new CreateBrepBoxCmd(Global.OpenContext.GetPartForGeometryCreation())
        {
            XLength = new Distance(10), YWidth = new Distance(20), ZHeight = new Distance(30)
        };
        var boxObject = new VPGARealBrepObject(box);
        boxObject.SetWorldTransformMatrix(AssemblyTransforms.Identity);
        boxObject.SetBrepPreservingMaterials(box.GetPrimitiveBrep());
        return boxObject;
    }

    /// <summary>
    /// With the first camera key selected, its key-edit mode is open; moving the playhead to 3 s
    /// and 6 s (as the timeline's scrub does on release) closes it, and Rotate Object on the box
    /// starts and, accepted, makes its track at the playhead.
    /// </summary>
    [Fact]
    public void PlayheadMovesAndRotateObjectRunsAfterTheFirstKey()
    {
        var (keyMode, modes, rotateMode, after, keys) = app.RunInNewDocument(() =>
        {
            VPGARealBrepObject box = StartAnimationOnABox();
            string keyMode = ModeName;
            var modes = new List<string>();
            foreach (double time in new[] { 3.0, 6.0 })
            {
                Editor.BeginScrub();
                Editor.Seek(time);
                Editor.CommitScrub();
                Dispatcher.UIThread.RunJobs();
                modes.Add($"{Editor.Time} {ModeName}");
            }
            Global.OpenContext.ObjectExec.Select(box, SelectAction.ClearSelectionListFirst);
            Press("AnimationRotateObject");
            string rotateMode = ModeName;
            Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
            Dispatcher.UIThread.RunJobs();
            return (keyMode, modes, rotateMode, ModeName, Editor.Sequence.ObjectTracks.Single().Keyframes.Select(k => k.Time).ToArray());
        });

        Assert.Equal("AnimationKeyframeEditMode", keyMode);
        Assert.Equal(new[] { "3 AnimationEditingCommandMode", "6 AnimationEditingCommandMode" }, modes);
        Assert.Equal("AddToTrackCommandMode", rotateMode);
        Assert.Equal("AnimationEditingCommandMode", after);
        Assert.Equal(6, keys[0]);
    }

    /// <summary>The object track's name, objects, and its keys' times and poses.</summary>
    static (string, System.Guid[], (double, IwObjectTransformPose)[]) Contents(IwAnimationTrack track)
        => (track.Name, track.ObjectIds.ToArray(), track.Keyframes.Select(k => (k.Time, ((IwObjectTransformKeyframe)k).Pose)).ToArray());

    /// <summary>
    /// The box's Rotate Object track (3 keys), its middle key picked on the timeline and deleted
    /// (Delete, answered Yes), then Undo and Redo from the tab.
    /// </summary>
    [Fact]
    public void UndoOfADeletedKeyRestoresItsTrackAndRedoDeletesItAgain()
    {
        var (before, deleted, undone, redone) = app.RunInNewDocument(() =>
        {
            VPGARealBrepObject box = StartAnimationOnABox();
            Global.OpenContext.ObjectExec.Select(box, SelectAction.ClearSelectionListFirst);
            Press("AnimationRotateObject");
            Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
            var before = Contents(Editor.Sequence.ObjectTracks.Single());
            Editor.SelectAnimationNode(Editor.Sequence.ObjectTracks.Single().Keyframes[1]);
            Dispatcher.UIThread.RunJobs();
            // The confirmation box is answered Yes.
            using (Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (box, _) => Dispatcher.UIThread.Post(() =>
                ((Window)box).GetVisualDescendants().OfType<Button>().First(b => "Yes".Equals(b.Content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent)))))
                Press("DeleteAnimationButton");
            int deleted = Editor.Sequence.ObjectTracks.Single().Keyframes.Count;
            Press("UndoAnimationButton");
            var undone = Contents(Editor.Sequence.ObjectTracks.Single());
            Press("RedoAnimationButton");
            return (before, deleted, undone, Editor.Sequence.ObjectTracks.Select(t => t.Keyframes.Count).ToArray());
        });

        Assert.Equal(3, before.Item3.Length);
        Assert.Single(before.Item2);
        Assert.Equal(2, deleted);
        Assert.Equal(before.Item1, undone.Item1);
        Assert.Equal(before.Item2, undone.Item2);
        Assert.Equal(before.Item3, undone.Item3);
        Assert.Equal(new[] { 2 }, redone);
    }

    /// <summary>
    /// Walk Around from the tab with its defaults, accepted, adds its camera keys; a second Walk
    /// Around cancelled leaves that camera track as it was, and the timeline plays on after it.
    /// </summary>
    [Fact]
    public void WalkAroundAcceptAddsCameraKeysAndCancelKeepsTheCameraTrack()
    {
        var (initial, accepted, cancelled, kind) = app.RunInNewDocument(() =>
        {
            StartAnimationOnABox();
            (double, IwCameraPose)[] Keys() => Editor.Sequence.CameraKeys.Select(k => (k.Time, k.View)).ToArray();
            var initial = Keys();
            Press("AnimationWalkAround");
            Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
            var accepted = Keys();
            Press("AnimationWalkAround");
            Global.CommandModeController.CurrentCommandMode.CancelAndPopCommandMode();
            Editor.Seek(1, true);
            Dispatcher.UIThread.RunJobs();
            return (initial, accepted, Keys(), Editor.Sequence.CameraTrack.Kind);
        });

        Assert.Single(initial);
        Assert.Equal(6, accepted.Length);
        Assert.Equal(accepted, cancelled);
        Assert.Equal(IwAnimationTrackKind.Camera, kind);
    }

    /// <summary>
    /// Two boxes, the first selected, in the animation editing mode: Invert Selection leaves only
    /// the second selected.
    /// </summary>
    [Fact]
    public void InvertSelectionInTheAnimationModeSelectsOnlyTheUnselectedBox()
    {
        var (first, second, selected) = app.RunInNewDocument(() =>
        {
            VPGARealBrepObject first = MakeBox(), second = MakeBox();
            Press("CreateAnimationButton");
            Global.OpenContext.ObjectExec.Select(first, SelectAction.ClearSelectionListFirst);
            var invert = Teltazo.AvaloniaUI.UIObjectLevelCommands.GeomObjSelectInvertCommand;
            Assert.True(invert.CanExecute(null));
            invert.Execute(null);
            Dispatcher.UIThread.RunJobs();
            return (first.UniqueGUID, second.UniqueGUID, Global.OpenContext.ObjectExec.GetSelectedNodes().Select(n => n.UniqueGUID).ToArray());
        });

        Assert.NotEqual(first, second);
        Assert.Equal(new[] { second }, selected);
    }

    /// <summary>
    /// The box's Rotate Object track opened for editing (as a double-click on it in the timeline
    /// asks): each Center and Orientation choice is labelled with the box source it sets.
    /// </summary>
    [Fact]
    public void EditedTrackLabelsEachBoxSourceChoiceByItsSource()
    {
        var labels = app.RunInNewDocument(() =>
        {
            VPGARealBrepObject box = StartAnimationOnABox();
            Global.OpenContext.ObjectExec.Select(box, SelectAction.ClearSelectionListFirst);
            Press("AnimationRotateObject");
            Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
            Editor.RequestTrackEdit(Editor.Sequence.ObjectTracks.Single());
            Dispatcher.UIThread.RunJobs();
            var mode = (ObjectAnimationCommandMode)Global.CommandModeController.CurrentCommandMode;
            var panel = (StackPanel)((Teltazo.AvaloniaUI.WpfGroup)mode.Parameters.AttachedUIComponent).Content;
            var labels = new[] { "CenterSource", "OrientationSource" }.SelectMany(row => ((StackPanel)panel.Children.First(c => c.Name == row)).Children.OfType<ComboBox>().Single().Items.OfType<ComboBoxItem>())
                .Select(item => $"{item.Tag}: {item.Content}").ToArray();
            mode.CancelAndPopCommandMode();
            return labels;
        });

        Assert.Equal(new[] { "Combined: Combined bounding box", "FirstSelected: First selected object",
            "Combined: Combined bounding box", "FirstSelected: First selected object" }, labels);
    }

    /// <summary>
    /// A key of the box's Rotate Object track picked on the timeline: the tab's Add Selected Objects,
    /// offered for the picked key's track, adds the second box to that track.
    /// </summary>
    [Fact]
    public void AddSelectedObjectsOnThePickedKeysTrackAddsTheSelectedBox()
    {
        var (members, first, second) = app.RunInNewDocument(() =>
        {
            VPGARealBrepObject box = StartAnimationOnABox();
            Global.OpenContext.ObjectExec.Select(box, SelectAction.ClearSelectionListFirst);
            Press("AnimationRotateObject");
            Global.CommandModeController.CurrentCommandMode.AcceptAndPopCommandMode();
            VPGARealBrepObject other = MakeBox();
            IwAnimationTrack track = Editor.Sequence.ObjectTracks.Single();
            Editor.SelectAnimationNode(track.Keyframes.Last());
            Global.OpenContext.ObjectExec.Select(other, SelectAction.ClearSelectionListFirst);
            Press("AnimationAddSelectedObjects");
            return (track.ObjectIds.ToArray(), box.UniqueGUID, other.UniqueGUID);
        });

        Assert.Equal(new[] { first, second }, members);
    }
}
