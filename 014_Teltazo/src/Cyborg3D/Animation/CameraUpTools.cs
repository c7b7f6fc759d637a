/*
 * Provides two Avalonia panels for camera orientation. CameraUpVectorEditor is a reusable XYZ
 * input whose single button hands the entered vector to a callback. CameraUpTools combines it, as
 * a custom up lock, with a combo box of preset world-axis locks. CameraUpTools writes the chosen
 * lock to the editor and reads it back on each editor change, and its updating flag keeps that
 * read-back from writing the lock again.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Linq;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class CameraUpVectorEditor : UserControl
{
    private readonly NumericUpDown[] coordinates;
    /// <summary>
    /// Last vector written into the fields, compared in SetVector to skip repeats.
    /// </summary>
    private IwCameraVector? displayed;

    internal CameraUpVectorEditor(string prefix, Action<IwCameraVector> apply,
        string label = "Apply up vector",
        string tip = "World-space direction; its length does not matter. Camera eye and look-at stay fixed.",
        decimal limit = 1_000_000m)
    {
        coordinates = new NumericUpDown[3];
        var panel = new StackPanel { Spacing = 3 };
        for (int i = 0; i < 3; i++)
        {
            // Each control is named the prefix plus X, Y or Z, so the lock editor's fields are
            // CameraUpLockX, CameraUpLockY and CameraUpLockZ.
            coordinates[i] = new NumericUpDown{Name=prefix+"XYZ"[i],Minimum=-limit,Maximum=limit,
                Increment=0.1m,FormatString="0.######",HorizontalAlignment=HorizontalAlignment.Stretch,MinWidth=0};
            Grid.SetColumn(coordinates[i], 1);
            panel.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("25,*"),
                Children =
                {
                    new TextBlock { Text="XYZ"[i].ToString(), FontSize=11, VerticalAlignment=VerticalAlignment.Center },
                    coordinates[i]
                }
            });
        }
        // The label chooses the command the button carries: "Move eye" and "Move target" map to
        // their own commands, and any other label maps to ApplyUpVector.
        var apply1 = AnimationToolsPanel.Button(
            label == "Move eye" ? UIAnimationCommands.MoveEye :
            label == "Move target" ? UIAnimationCommands.MoveTarget :
            UIAnimationCommands.ApplyUpVector,
            () =>
        {
            // An empty field makes the button do nothing rather than apply a partial vector.
            if (coordinates.Any(v => !v.Value.HasValue)) return;
            apply(new IwCameraVector((double)coordinates[0].Value!.Value, (double)coordinates[1].Value!.Value,
                (double)coordinates[2].Value!.Value));
        });
        apply1.Name = prefix + "Apply";
        panel.Children.Add(apply1);
        Content = panel;
    }

    internal void SetVector(IwCameraVector value)
    {
        // An unchanged vector leaves the fields alone, so a refresh does not wipe values the user
        // typed but has not applied yet.
        if (displayed == value) return; displayed = value;
        coordinates[0].Value = (decimal)value.X;
        coordinates[1].Value = (decimal)value.Y;
        coordinates[2].Value = (decimal)value.Z;
    }
}

internal sealed class CameraUpTools : UserControl, IDisposable
{
    /// <summary>
    /// Index 0 means no lock, indexes 1 to 6 map to Directions[index − 1], and index 7 shows the
    /// custom vector editor.
    /// </summary>
    private static readonly string[] Modes = ["Animated (saved views)", "Lock +Y", "Lock −Y",
        "Lock +Z", "Lock −Z", "Lock +X", "Lock −X", "Custom lock"];
    private static readonly IwCameraVector[] Directions =
    [
        new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1), new(1, 0, 0), new(-1, 0, 0)
    ];
    private readonly AnimationEditor editor;
    private bool updating;
    private readonly ComboBox mode; private readonly CameraUpVectorEditor custom;

    internal CameraUpTools(AnimationEditor editor)
    {
        this.editor = editor;
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = "Camera up · entire animation", FontWeight = FontWeight.SemiBold, FontSize = 12 });
        mode = new ComboBox { Name = "CameraUpMode", ItemsSource = Modes, HorizontalAlignment = HorizontalAlignment.Stretch };
        ToolTip.SetTip(mode, "Animated uses each saved camera's roll. A world-axis lock keeps that direction upright. Near a parallel viewing direction, roll falls back smoothly to the authored orientation.");
        panel.Children.Add(mode);
        custom = new CameraUpVectorEditor("CameraUpLock", direction => editor.SetCameraUpLock(direction));
        panel.Children.Add(custom);
        mode.SelectionChanged += (_, _) =>
        {
            if (updating) return;
            // Choosing index 7 sets no lock by itself; the lock changes only when the custom
            // editor's button is pressed.
            if (mode.SelectedIndex == 0) editor.SetCameraUpLock(null);
            else if (mode.SelectedIndex is >= 1 and <= 6) editor.SetCameraUpLock(Directions[mode.SelectedIndex - 1]);
            custom.IsVisible = mode.SelectedIndex == 7;
        };
        Content = panel;
        editor.Changed += Refresh;
        Refresh();
    }

    private void Refresh()
    {
        // Suppresses the SelectionChanged handler so that setting SelectedIndex below does not
        // call SetCameraUpLock.
        updating = true;
        try
        {
            var direction = editor.Sequence.CameraUpLock?.Direction;
            // A preset matches when the squared distance is under 1e-16, that is, within 1e-8.
            // Example: a lock of (0,0,−1) matches Directions[3], giving index 4 "Lock −Z", while
            // (1,1,0) matches none and gives 7.
            int preset = direction is null ? -1 : Array.FindIndex(Directions, d => (d - direction.Value).LengthSquared() < 1e-16);
            mode.SelectedIndex = direction is null ? 0 : preset >= 0 ? preset + 1 : 7;
            // With no lock set, the custom fields start at +Y.
            custom.SetVector(direction ?? new IwCameraVector(0, 1, 0));
            custom.IsVisible = mode.SelectedIndex == 7;
        }
        finally { updating = false; }
    }

    /// <summary>
    /// Removes Refresh from the editor's Changed event so the editor stops calling into this
    /// control.
    /// </summary>
    public void Dispose() => editor.Changed -= Refresh;
}
