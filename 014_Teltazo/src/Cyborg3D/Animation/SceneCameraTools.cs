/*
 * Builds a side panel for the scene cameras kept in a SceneCameraLibrary: a combo box to choose
 * one, buttons to show, edit, copy to the current animation and delete it, and undo/redo. Each
 * button first enables camera following on the animation editor, then runs its action. Refresh
 * rebuilds the list and button states whenever the library or editor reports a change, under an
 * updating flag so the combo box's own selection event does not write back into the library.
 * Dispose unsubscribes from both.
 */
using Teltazo.AvaloniaUI;
using Teltazo.PelsaVia.Animation;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

namespace Teltazo.Cyborg3D.Animation
{
    internal sealed partial class SceneCameraTools : UserControl, IDisposable
    {
        private readonly SceneCameraLibrary library;
        private readonly StackPanel saved = new() { Spacing = 4 };
        private readonly Button show, edit, use, delete, undo, redo;
        private readonly ComboBox cameras = new()
        { Name = "SceneCameraSelector", HorizontalAlignment = HorizontalAlignment.Stretch };
        private readonly Action<IwCameraPose> preview;
        private readonly AnimationEditor editor;
        /// <summary>
        /// Set during Refresh so programmatic changes to the combo box are not treated as user
        /// selections.
        /// </summary>
        private bool updating;
        /// <summary>
        /// The list last given to ItemsSource, kept for comparing with the next refresh.
        /// </summary>
        private Choice[] listed = [];

        internal SceneCameraTools(SceneCameraLibrary library, AnimationEditor editor,
            Action<IwCameraPose> preview, Action editCamera)
        {
            this.library = library; this.preview = preview; this.editor = editor;
            var root = new StackPanel { Spacing = 5 };
            saved.Children.Add(cameras);
            // Maps the chosen entry back to a camera by GUID; with no entry or no matching GUID,
            // null is passed to library.Select.
            cameras.SelectionChanged += (_, _) => { if (!updating) library.Select(library.Container.Cameras.FirstOrDefault(
                c => c.UniqueGUID == (cameras.SelectedItem as Choice)?.Id)); };
            show = Button(UIAnimationCommands.ShowCamera, "ShowSceneCamera", Show);
            edit = Button(UIAnimationCommands.EditCamera, "EditSceneCamera", editCamera);
            use = Button(UIAnimationCommands.CopyCamera, "CopySceneCameraToAnimation", CopyToAnimation);
            delete = Button(UIAnimationCommands.DeleteCamera, "DeleteSceneCamera", library.Delete);
            saved.Children.Add(show); saved.Children.Add(edit);
            saved.Children.Add(use); saved.Children.Add(delete);
            var history = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 4 };
            undo = Button(UIAnimationCommands.UndoCamera, "UndoSceneCamera", library.Undo);
            redo = Button(UIAnimationCommands.RedoCamera, "RedoSceneCamera", library.Redo);
            history.Children.Add(undo); Grid.SetColumn(redo, 1); history.Children.Add(redo);
            saved.Children.Add(history);
            root.Children.Add(saved);
            root.Children.Add(new TextBlock
            { Text = "Cameras save with the scene, independently of animations.",
              FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            Content = root;
            library.Changed += Refresh; editor.Changed += Refresh; Refresh();
        }

        /// <summary>
        /// Wraps every action so camera following is enabled before it runs.
        /// </summary>
        private Button Button(UiCommand command, string name, Action action)
        {
            var button = AnimationToolsPanel.Button(command, () =>
            {
                this.editor.EnableCameraFollowingForOperation();
                action();
            });
            button.Name = name;
            return button;
        }

        /// <summary>
        /// Selects and previews in one step.
        /// </summary>
        internal void Select(SceneCamera camera)
        {
            library.Select(camera);
            Show();
        }

        internal void CopyToAnimation()
        {
            // Only works when the editor's node sits in an AnimationContainer, the same condition
            // that enables the copy button; a null result from CopyTo leaves the status unchanged.
            if (editor.Node.Parent is not AnimationContainer) return;
            var composition = library.CopyTo(editor);
            if (composition != null)
                editor.SetStatus("Copied " + composition.Name +
                    " to this animation's saved views. Add it to the camera sequence when ready.");
        }

        /// <summary>
        /// Pauses playback and turns off camera-path inspection before previewing, then reports the
        /// camera's name; does nothing with no selection.
        /// </summary>
        private void Show()
        {
            var camera = library.Selected;
            if (camera == null) return;
            editor.EnableCameraFollowingForOperation();
            editor.RequestPause();
            editor.InspectCameraPath(false);
            preview(camera.View);
            editor.SetStatus("Viewing scene camera " + camera.Name + ".");
        }

        internal void Refresh()
        {
            updating = true;
            try
            {
                var next = library.Container.Cameras.Select(
                    c => new Choice(c.UniqueGUID, c.Name)).ToArray();
                // Choice is a record, so the comparison is by Id and Name; a rename changes Name
                // and rebuilds the items, while an unchanged list keeps its items.
                if (!next.SequenceEqual(listed))
                {
                    listed = next;
                    cameras.ItemsSource = listed;
                }
                // Reselects by GUID; with no selected camera nothing is selected.
                cameras.SelectedItem = listed.FirstOrDefault(
                    c => c.Id == library.Selected?.UniqueGUID);
                // The selector is hidden when the scene has no cameras.
                cameras.IsVisible = listed.Length > 0;
                show.IsEnabled = edit.IsEnabled = delete.IsEnabled =
                    library.Selected != null;
                use.IsEnabled = library.Selected != null &&
                    editor.Node.Parent is AnimationContainer;
                undo.IsEnabled = library.CanUndo;
                redo.IsEnabled = library.CanRedo;
            }
            finally { updating = false; }
        }

        public void Dispose()
        {
            library.Changed -= Refresh;
            editor.Changed -= Refresh;
        }

        /// <summary>
        /// ToString supplies the text shown for each combo box entry.
        /// </summary>
        private sealed record Choice(Guid Id, string Name)
        {
            public override string ToString() => Name;
        }
    }
}
