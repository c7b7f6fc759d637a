/*
 * A side panel for camera views: it saves the current view under a name, picks a saved view, adds
 * it to the sequence, edits its angle, up vector and keyframes, and edits the selected
 * transition's duration, easing, eye path and preview blend. The constructor builds the control
 * tree once and connects inputs to AnimationEditor calls. The editor's Changed event runs Refresh,
 * which copies editor state back into the controls. While Refresh runs, the updating flag stops
 * the change handlers from sending those assigned values back to the editor as edits. Dispose
 * removes the Changed subscription.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.AvaloniaUI;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Linq;
using Teltazo.PelsaVia.Animation;


namespace Teltazo.Cyborg3D.Animation
{
    internal sealed partial class CameraMorphTools : UserControl, IDisposable
    {
        private readonly AnimationEditor editor;
        /// <summary>
        /// True only while Refresh is assigning control values. Every change handler checks it, so
        /// values set from the code are not sent back to the editor as user edits.
        /// </summary>
        private bool updating;
        private readonly TextBox newName = new()
        {
            Name = "NewCompositionName",
            PlaceholderText = "Name: Front, Detail…"
        };
        private readonly TextBox rename = new() { Name = "CompositionName" };
        private readonly ComboBox views = new() { Name = "SavedCameraViews", HorizontalAlignment = HorizontalAlignment.Stretch };
        private readonly NumericUpDown addDuration;
        private readonly NumericUpDown duration;
        private readonly NumericUpDown departure;
        private readonly NumericUpDown arrival;
        private readonly NumericUpDown angle;
        private readonly AnimationEaseDurationRow departureRow;
        private readonly AnimationEaseDurationRow arrivalRow;
        private readonly StackPanel selected;
        private readonly Button save, show, update, add, insert, animate;
        private readonly StackPanel transition;
        private readonly TextBlock route = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock sourceStatus = new() { FontSize = 11 };
        private readonly TextBlock blendLabel = new() { FontSize = 11 };
        private readonly Slider blend = new()
        {
            Name = "CameraMorphBlend",
            Minimum = 0,
            Maximum = 100
        };
        private readonly ComboBox path = new()
        {
            Name = "CameraMorphPath",
            ItemsSource = new[] { "Linear", "3D spline" },
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        private readonly BlendCurve curve;
        private readonly CameraUpVectorEditor upVector;
        /// <summary>
        /// The choice list last given to the views combo box. Refresh compares a new list against
        /// it by value and replaces ItemsSource only when an id or name differs.
        /// </summary>
        private Choice[] choices = Array.Empty<Choice>();
        /// <summary>
        /// A record, so SequenceEqual compares Id and Name by value. ToString supplies the text the
        /// combo box shows.
        /// </summary>
        private record Choice(Guid Id, string Name)
        {
            public override string ToString() => Name;
        }

        /// <summary>
        /// The id and name last copied into the rename box. Refresh overwrites rename.Text only
        /// when one of them changes, so text being typed survives refreshes caused by unrelated
        /// edits.
        /// </summary>
        private Guid? displayedId;
        private string? displayedName;

        internal CameraMorphTools(AnimationEditor editor)
        {
            this.editor = editor;
            StackPanel root = new()
            {
                Spacing = 5
            };
            root.Children.Add(new TextBlock
            {
                Text = "Camera Morph",
                FontWeight = FontWeight.SemiBold
            });
            root.Children.Add(new TextBlock
            {
                Text = "Compose views → add to sequence → set timing",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11
            });
            root.Children.Add(newName);
            // The name box is cleared only when, after the capture request, the editor's selected
            // composition has the trimmed typed name. If no matching view is selected, the text
            // stays.
            save = Button(UIAnimationCommands.SaveView, "SaveCameraComposition", () =>
            {
                editor.RequestCompositionCapture(
                    CompositionCaptureKind.Save,
                    newName.Text);
                if (editor.SelectedComposition?.Name == newName.Text?.Trim())
                    newName.Text = "";
            });
            root.Children.Add(save);
            root.Children.Add(views);
            // Selection changes made by Refresh are ignored. A user pick is resolved by GUID in
            // the sequence's compositions. If none matches, FirstOrDefault passes null to
            // SelectComposition.
            views.SelectionChanged += (_, _) =>
            {
                if (updating)
                    return;
                if (views.SelectedItem is Choice choice)
                    editor.SelectComposition(
                        editor.Sequence.CameraCompositions.FirstOrDefault(
                            v => v.UniqueGUID == choice.Id));
            };
            selected = new StackPanel { Spacing = 5 };
            show = Button(
                UIAnimationCommands.ShowSavedView,
                "ShowCameraComposition",
                editor.ShowComposition);
            selected.Children.Add(show);
            update = Button(
                UIAnimationCommands.UpdateSavedView,
                "UpdateCameraComposition",
                () => editor.RequestCompositionCapture(
                    CompositionCaptureKind.Update, null));
            selected.Children.Add(update);
            // The bounds are 1 / FramesPerSecond and 86,400 seconds, which is 24 hours. The
            // starting value is 2.
            addDuration = Number(
                "AddViewDuration",
                1 / editor.Sequence.FramesPerSecond,
                86_400,
                2m);
            selected.Children.Add(Field("Duration (s)", addDuration));
            // Add and insert send the same duration and fall back to 2 seconds when the box is
            // empty. Only the boolean differs: false for add, true for the playhead command.
            add = Button(
                UIAnimationCommands.AddViewToSequence,
                "AddViewToCameraSequence",
                () => editor.AddCompositionToSequence(
                    (double)(addDuration.Value ?? 2),
                    false));
            selected.Children.Add(add);
            insert = Button(
                UIAnimationCommands.UseViewAtPlayhead,
                "InsertCameraComposition",
                () => editor.AddCompositionToSequence(
                    (double)(addDuration.Value ?? 2),
                    true));
            selected.Children.Add(insert);
            StackPanel details = new()
            {
                Spacing = 5
            };
            details.Children.Add(rename);
            details.Children.Add(Button(
                UIAnimationCommands.RenameSavedView,
                "RenameCameraComposition",
                () => editor.RenameComposition(rename.Text)));
            // Accepts 0.01 to 179 degrees and starts at 20. An empty box sends nothing to the
            // editor.
            angle = Number("CompositionViewAngle", .01, 179, 20);
            angle.ValueChanged += (_, _) =>
            {
                if (!updating && angle.Value is { } value)
                    editor.SetCompositionViewAngle((double)value);
            };
            details.Children.Add(Field("View angle (°)", angle));
            // Applying the vector goes straight to editor.SetCompositionUpVector. Refresh enables
            // this editor only when the sequence has no CameraUpLock.
            upVector = new CameraUpVectorEditor(
                "CompositionUp",
                editor.SetCompositionUpVector,
                "Apply up vector",
                "World-space direction; its length does not matter. Camera eye and look-at stay fixed.",
                1_000_000m);
            StackPanel upDetails = new()
            {
                Spacing = 3
            };
            upDetails.Children.Add(new TextBlock
            {
                Text = "World XYZ. Switch camera up to Animated to edit the saved view's roll.",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            });
            upDetails.Children.Add(upVector);
            details.Children.Add(new Expander
            {
                Header = "Saved view up vector",
                Content = upDetails,
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
            details.Children.Add(sourceStatus);
            animate = Button(
                UIAnimationCommands.KeyframeSavedView,
                "KeyframeCameraComposition",
                () => editor.RequestCompositionCapture(
                    CompositionCaptureKind.Keyframe, null));
            details.Children.Add(animate);
            details.Children.Add(Button(
                UIAnimationCommands.DeleteSavedView,
                "DeleteCameraComposition",
                editor.DeleteComposition));
            selected.Children.Add(new Expander
            {
                Header = "Saved view details",
                Content = details,
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
            root.Children.Add(selected);
            transition = new StackPanel { Spacing = 4 };
            transition.Children.Add(new TextBlock
            {
                Text = "Selected transition",
                FontWeight = FontWeight.SemiBold
            });
            transition.Children.Add(route);
            duration = Number(
                "CameraMorphDuration",
                1 / editor.Sequence.FramesPerSecond,
                86_400,
                2m);
            // Edits go to the transition through SetTransitionDuration. An empty box or a Refresh
            // assignment is skipped.
            duration.ValueChanged += (_, _) =>
            {
                if (!updating && duration.Value is { } value)
                    editor.SetTransitionDuration((double)value);
            };
            transition.Children.Add(Field("Duration (s)", duration));
            // Both ease boxes accept 0 to 100 and share EditEasing, which always sends the pair
            // together.
            departure = Number("CameraMorphEaseOut", 0, 100, 20);
            arrival = Number("CameraMorphEaseIn", 0, 100, 20);
            departure.ValueChanged += (_, _) => EditEasing();
            arrival.ValueChanged += (_, _) => EditEasing();
            departureRow = new AnimationEaseDurationRow("Ease-in", departure);
            arrivalRow = new AnimationEaseDurationRow("Ease-out", arrival);
            transition.Children.Add(departureRow);
            transition.Children.Add(arrivalRow);
            curve = new BlendCurve(editor) { Height = 55 };
            transition.Children.Add(curve);
            transition.Children.Add(Field("Eye path", path));
            // Returns early during Refresh, when no transition is selected, or when the item is
            // not a string. Otherwise playback pause is requested before PathToNext is set on the
            // outgoing key inside editor.Change.
            path.SelectionChanged += (_, _) =>
            {
                if (updating ||
                    editor.SelectedTransition is not var (outgoing, _) ||
                    path.SelectedItem is not string value)
                    return;
                editor.RequestPause();
                editor.Change(() => outgoing.PathToNext = value);
            };
            transition.Children.Add(blendLabel);
            transition.Children.Add(blend);
            // PropertyChanged fires for every property, so only ValueProperty changes are passed
            // on. The 0–100 value is sent to PreviewTransitionBlend.
            blend.PropertyChanged += (_, e) =>
            {
                if (!updating && e.Property == RangeBase.ValueProperty)
                    editor.PreviewTransitionBlend(blend.Value);
            };
            root.Children.Add(transition);
            Content = root;
            editor.Changed += Refresh;
            Refresh();
        }

        /// <summary>
        /// Wraps AnimationToolsPanel.Button and sets Name on the result.
        /// </summary>
        private static Button Button(
            UiCommand command,
            string name,
            Action action)
        {
            Button button = AnimationToolsPanel.Button(command, action, null);
            button.Name = name;
            return button;
        }

        /// <summary>
        /// The double bounds are converted to decimal. The step is 0.1, and the display shows at
        /// most two decimals, so 2.345 reads as "2.35".
        /// </summary>
        private static NumericUpDown Number(
            string name,
            double min,
            double max,
            decimal value) => new()
            {
                Name = name,
                Minimum = (decimal)min,
                Maximum = (decimal)max,
                Increment = .1m,
                Value = value,
                FormatString = "0.##",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinWidth = 0
            };

        /// <summary>
        /// A two-column row: an 85-pixel label on the left, with the control filling the remaining
        /// width.
        /// </summary>
        private static Control Field(string label, Control control)
        {
            Grid grid = new()
            {
                ColumnDefinitions = new ColumnDefinitions("85,*"),
                ColumnSpacing = 3
            };
            grid.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
            return grid;
        }

        /// <summary>
        /// Needs both values. If either box is empty, nothing is sent, so the pair is never split.
        /// </summary>
        private void EditEasing()
        {
            if (!updating && departure.Value is { } outgoing &&
                arrival.Value is { } incoming)
                editor.SetTransitionEasing((double)outgoing, (double)incoming);
        }

        /// <summary>
        /// Rebuilds every control from editor state. It runs at construction and on each editor
        /// Changed event.
        /// </summary>
        private void Refresh()
        {
            updating = true;
            try
            {
                // Choices are built in the order of the sequence's compositions.
                Choice[] next = editor.Sequence.CameraCompositions
                    .Select(c => new Choice(c.UniqueGUID, c.Name))
                    .ToArray();
                if (!choices.SequenceEqual(next))
                {
                    choices = next;
                    views.ItemsSource = choices;
                }
                IwCameraComposition? source = editor.SelectedComposition;
                // A null source or an unknown GUID gives a null SelectedItem, which clears the
                // combo box selection.
                views.SelectedItem = choices.FirstOrDefault(
                    c => c.Id == source?.UniqueGUID);
                views.IsVisible = choices.Length > 0;
                selected.IsVisible = source != null;
                // Save, update and keyframe are disabled while the editor is inspecting the camera
                // path.
                update.IsEnabled = animate.IsEnabled =
                    save.IsEnabled = !editor.InspectingCameraPath;
                if (displayedId != source?.UniqueGUID ||
                    displayedName != source?.Name)
                {
                    displayedId = source?.UniqueGUID;
                    displayedName = source?.Name;
                    rename.Text = source?.Name ?? "";
                }
                // The angle and up vector come from evaluating the composition at the current
                // editor time. With no source, the defaults are 20° and (0, 1, 0).
                angle.Value = (decimal?)(source?.Evaluate(editor.Time)?.ViewAngle ?? 20);
                upVector.SetVector(
                    source?.Evaluate(editor.Time)?.Up ?? new IwCameraVector(0, 1, 0));
                upVector.IsEnabled = editor.Sequence.CameraUpLock == null;
                // With a null source, the key-count comparison is false, so the text reads "Static
                // composition". It also reads that for a single key.
                sourceStatus.Text = source?.Keys.Count > 1
                    ? $"Animated source · {source.Keys.Count} keys"
                    : "Static composition";
                transition.IsVisible = editor.SelectedTransition != null;
                // Deconstructs the selected transition into its outgoing and incoming keys. The
                // duration is the time between them. For example, keys at 2 s and 5 s show 3.
                if (editor.SelectedTransition is var (outgoing, incoming))
                {
                    route.Text =
                        $"{outgoing.Composition?.Name ?? "Camera"} → {incoming.Composition?.Name ?? "Camera"}";
                    duration.Value = (decimal)(incoming.Time - outgoing.Time);
                    departure.Value = (decimal)outgoing.EaseOut;
                    arrival.Value = (decimal)incoming.EaseIn;
                    // Both ease rows are refreshed from the outgoing key's segment. The boolean
                    // chooses which end each row shows.
                    departureRow.Refresh([outgoing.OutgoingSegment], true);
                    arrivalRow.Refresh([outgoing.OutgoingSegment], false);
                    // Selects the stored path string. A value that is not in the list leaves the
                    // combo box with no selection.
                    path.SelectedItem = outgoing.PathToNext;
                    blend.Value = editor.TransitionBlend;
                    blendLabel.Text =
                        $"Blend {blend.Value:0.#}% · 0% start / 100% end";
                }
                // The curve reads the editor on each render, so it is redrawn on every refresh.
                curve.InvalidateVisual();
            }
            finally
            {
                // Runs even if Refresh throws. Without it, the panel would keep ignoring user
                // edits.
                updating = false;
            }
        }

        /// <summary>
        /// Removes the handler added in the constructor.
        /// </summary>
        public void Dispose() => editor.Changed -= Refresh;

        /// <summary>
        /// Draws the selected transition's progress curve. Normalized time runs left to right, and
        /// progress 0 to 1 runs bottom to top, inside a 4-pixel margin.
        /// </summary>
        private sealed class BlendCurve : Control
        {
            private AnimationEditor editor;
            public BlendCurve(AnimationEditor editor) => this.editor = editor;
            public override void Render(DrawingContext context)
            {
                base.Render(context);
                if (editor.SelectedTransition is not var (outgoing, incoming))
                    return;
                // Subtracts the 8 pixels of total margin and keeps at least 1 for very small
                // bounds.
                double w = Math.Max(1, Bounds.Width - 8);
                double h = Math.Max(1, Bounds.Height - 8);
                Pen pen = new(Brushes.Goldenrod, 2);
                // Starts at the bottom-left point, progress 0 at time 0.
                Point previous = new(4, h + 4);
                // Draws 40 line segments. At i = 20, x is 0.5. The segment's Progress is then
                // sampled halfway between the two key times, and the timing helper is used from
                // the two eases when there is no segment. A y of 1 lands on the top margin.
                for (int i = 1; i <= 40; i++)
                {
                    double x = i / 40.0;
                    double y = outgoing.OutgoingSegment?.Progress(
                        outgoing.Time + x * (incoming.Time - outgoing.Time)) ??
                        IwAnimationTiming.Progress(
                            x,
                            outgoing.EaseOut,
                            incoming.EaseIn);
                    Point point = new(4 + w * x, 4 + h * (1 - y));
                    context.DrawLine(pen, previous, point);
                    previous = point;
                }
            }
        }
    }
}
