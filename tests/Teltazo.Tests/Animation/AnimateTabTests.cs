using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Controls;
using Avalonia.Threading;
using Teltazo.CommandModes;
using Teltazo.Cyborg3D;
using Teltazo.Cyborg3D.Animation;
using Teltazo.SolidsSharp.Core;
using Teltazo.Tests.App;
using Teltazo.VPGATopLevelObjects;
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
        Global.OpenContext.CleanupBeforeNewCommand();
        var box = new CreateBrepBoxCmd(Global.OpenContext.GetPartForGeometryCreation())
        {
            XLength = new Distance(10), YWidth = new Distance(20), ZHeight = new Distance(30)
        };
        var boxObject = new VPGARealBrepObject(box);
        boxObject.SetWorldTransformMatrix(AssemblyTransforms.Identity);
        boxObject.SetBrepPreservingMaterials(box.GetPrimitiveBrep());
        Press("CreateAnimationButton");
        Press("AnimationSetInitialCamera");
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
            ((AbstractTopLevelCommandMode)Global.CommandModeController.CurrentCommandMode).AcceptAndPopCommandMode();
            Dispatcher.UIThread.RunJobs();
            return (keyMode, modes, rotateMode, ModeName, Editor.Sequence.ObjectTracks.Single().Keyframes.Select(k => k.Time).ToArray());
        });

        Assert.Equal("AnimationKeyframeEditMode", keyMode);
        Assert.Equal(new[] { "3 AnimationEditingCommandMode", "6 AnimationEditingCommandMode" }, modes);
        Assert.Equal("AddToTrackCommandMode", rotateMode);
        Assert.Equal("AnimationEditingCommandMode", after);
        Assert.Equal(6, keys[0]);
    }
}
