/*
 * Ribbon tab that shows and edits viewing settings of the active viewport's camera through the
 * shared Global state: the camera up lock, eye-height and distance locks, world up axis, view
 * angle, wireframe display and a saved camera file. The constructor wires the combo boxes and
 * check boxes, and Loaded starts a 100 ms DispatcherTimer whose ticks pull current camera state
 * back into the controls. Two guard flags mark refreshes made by code, so the change handlers skip
 * them instead of writing the same values back to the camera or settings.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.IO;
using System.Linq;

namespace Teltazo.PelsaVia
{
    /// <summary>
    /// Interaction logic for WPFTabViewing.axaml
    /// </summary>
    public partial class WPFTabViewing : RibbonTabItem
    {
        /// <summary>
        /// True while RefreshCameraControls sets widget values, so ChangeCameraControls ignores the
        /// selection and check events this raises.
        /// </summary>
        private bool refreshingCameraControls;
        /// <summary>
        /// Tracks whether the up-lock list currently holds the extra "Custom" entry, so ItemsSource
        /// is only replaced when that changes.
        /// </summary>
        private bool showingCustomCameraUp;
        /// <summary>
        /// Last half-angle written to PerspectiveAngleBox; null until the first refresh writes one.
        /// </summary>
        private double? perspectiveAngle;
        private bool refreshingWorldUpVector;
        private DispatcherTimer cameraStatusTimer;
        /// <summary>
        /// Index 0 clears the up lock; index i from 1 to 6 selects CameraUpDirections[i - 1], so
        /// both arrays must keep the same order.
        /// </summary>
        private static readonly string[] CameraUpChoices =
        [
            "Free",
            "+X",
            "+Y",
            "+Z",
            "−X",
            "−Y",
            "−Z",
        ];
        private static readonly IwCameraVector[] CameraUpDirections =
        [
            new(1, 0, 0),
            new(0, 1, 0),
            new(0, 0, 1),
            new(-1, 0, 0),
            new(0, -1, 0),
            new(0, 0, -1),
        ];
        /// <summary>
        /// Positions are cast to and from WorldUpAxis, so this order must match that enum's values.
        /// </summary>
        private static readonly string[] WorldUpVectorChoices =
        [
            "X",
            "Y",
            "Z",
            "Negative X",
            "Negative Y",
            "Negative Z",
        ];

        /// <summary>
        /// Makes Avalonia apply the RibbonTabItem theme to this derived type.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(RibbonTabItem);

        private void InitializeCameraControls()
        {
            CameraUpComboBox.ItemsSource = CameraUpChoices;
            CameraUpComboBox.SelectionChanged += (_, _) =>
            {
                int index = CameraUpComboBox.SelectedIndex;
                // Accepts indexes 0 to 6, so the appended "Custom" entry (index 7) changes
                // nothing; for example "+Z" (index 3) locks up to CameraUpDirections[2] = (0, 0,
                // 1).
                if (index >= 0 && index <= CameraUpDirections.Length)
                {
                    ChangeCameraControls(controls =>
                        controls.SetUpLock(index == 0 ? null : CameraUpDirections[index - 1]));
                }
            };
            LockEyeHeightCheckBox.IsCheckedChanged += (_, _) => ChangeCameraControls(c =>
                c.SetHeightLock(LockEyeHeightCheckBox.IsChecked ?? false));
            LockCameraDistanceCheckBox.IsCheckedChanged += (_, _) => ChangeCameraControls(c =>
                c.SetDistanceLock(LockCameraDistanceCheckBox.IsChecked ?? false));
            RefreshCameraControls();
        }

        /// <summary>
        /// Applies a change to the active camera's navigation controls, repaints every view, then
        /// re-reads the controls so the widgets show the stored result.
        /// </summary>
        private void ChangeCameraControls(Action<ICameraNavigationControls> change)
        {
            if (refreshingCameraControls ||
                Global.ActiveViewport?.Camera is not Camera camera)
            {
                return;
            }

            change(camera.NavigationControls);
            Global.RepaintAllViews();
            RefreshCameraControls();
        }

        internal void RefreshCameraControls()
        {
            refreshingCameraControls = true;
            try
            {
                var controls = Global.ActiveViewport?.Camera?.NavigationControls;
                CameraControlsButton.IsEnabled = controls != null;
                IwCameraVector? up = controls?.UpLock;
                // Matches the lock against the six axes with a squared-distance tolerance of 1e-12
                // (distance under 1e-6); the result is 0 to 5, or -1 when nothing matches or there
                // is no lock.
                int selectedIndex = up.HasValue
                    ? Array.FindIndex(CameraUpDirections, direction =>
                        (direction - up.Value).LengthSquared() < 1e-12)
                    : -1;
                // A lock that is set but not axis-aligned is shown as "Custom".
                bool customUp = controls?.UpLock.HasValue == true && selectedIndex < 0;
                if (customUp != showingCustomCameraUp)
                {
                    showingCustomCameraUp = customUp;
                    CameraUpComboBox.ItemsSource = customUp
                        ? CameraUpChoices.Append("Custom").ToArray()
                        : CameraUpChoices;
                }
                // Offsets by one for "Free": no lock gives -1 + 1 = 0, +Y (found at 1) gives 2,
                // and a custom lock selects the appended entry at index 7.
                CameraUpComboBox.SelectedIndex = customUp ? CameraUpChoices.Length : selectedIndex + 1;
                LockEyeHeightCheckBox.IsChecked = controls?.LockHeight ?? false;
                LockCameraDistanceCheckBox.IsChecked = controls?.LockDistance ?? false;
            }
            finally
            {
                // Resetting in finally keeps the handlers working even if a widget update throws.
                refreshingCameraControls = false;
            }
        }

        private void InitializeWorldUpVector()
        {
            WorldUpVectorComboBox.ItemsSource = WorldUpVectorChoices;
            WorldUpVectorComboBox.SelectionChanged += (_, _) =>
            {
                if (refreshingWorldUpVector)
                {
                    return;
                }

                // A null or unknown selection gives -1 and is ignored.
                int index = Array.IndexOf(WorldUpVectorChoices, WorldUpVectorComboBox.SelectedItem as string);
                if (index < 0)
                {
                    return;
                }

                // An open context takes precedence over platform settings; when both are null the
                // choice is not stored.
                if (Global.OpenContext != null)
                {
                    Global.OpenContext.UpDirection = (WorldUpAxis)index;
                }
                else if (Global.PlatformSettings != null)
                {
                    Global.PlatformSettings.UpDirection = (WorldUpAxis)index;
                }

            };
            RefreshWorldUpVector();
        }

        private void RefreshWorldUpVector()
        {
            // The normalized axis is used directly as the array index, so it must be one of the
            // six enum values.
            string selectedChoice = WorldUpVectorChoices[
                (int)WorldUpAxisUtility.Normalize(Global.EffectiveUpDirection)];
            // Skipping an unchanged value avoids a needless SelectionChanged on every timer tick.
            if (Equals(WorldUpVectorComboBox.SelectedItem, selectedChoice))
            {
                return;
            }

            refreshingWorldUpVector = true;
            try
            {
                WorldUpVectorComboBox.SelectedItem = selectedChoice;
            }
            finally
            {
                refreshingWorldUpVector = false;
            }
        }

        /// <summary>
        /// Exposes half of the camera's full view angle, with a default of 30 when there is no
        /// viewport; the setter clamps to 1–60, so entering 75 stores a ViewAngle of 120.
        /// </summary>
        public double ViewingAngle
        {
            get
            {
                return Global.ActiveViewport?.Camera.ViewAngle / 2.0 ?? 30;
            }
            set
            {
                if (value > 60) value = 60;
                if (value < 1) value = 1;
                if (Global.ActiveViewport != null)
                {
                    Global.ActiveViewport.Camera.ViewAngle = value * 2;
                }
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Last text written to ProjectionStatusTextBox; it starts empty, so the first refresh
        /// always writes.
        /// </summary>
        string projectionStatus = "";
        public WPFTabViewing()
        {
            // Bindings in the markup resolve against this instance, such as ViewingAngle.
            DataContext = this;
            InitializeComponent();
            // These run after InitializeComponent because they use the named controls it creates.
            InitializeWorldUpVector();
            InitializeCameraControls();
            Loaded += WPFTabViewing_Loaded;
            Unloaded += WPFTabViewing_Unloaded;
        }

        private void WPFTabViewing_Loaded(object sender, RoutedEventArgs e)
        {
            // The timer is created once and reused when the tab loads again.
            cameraStatusTimer ??= new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            // Removing the handler before adding it keeps repeated Loaded events from attaching it
            // twice.
            cameraStatusTimer.Tick -= CompositionTarget_Rendering;
            cameraStatusTimer.Tick += CompositionTarget_Rendering;
            cameraStatusTimer.Start();
            RefreshCameraProjectionStatus();
        }

        /// <summary>
        /// The timer stops while the tab is not shown and restarts on the next Loaded.
        /// </summary>
        private void WPFTabViewing_Unloaded(object sender, RoutedEventArgs e) => cameraStatusTimer?.Stop();

        void CompositionTarget_Rendering(object sender, EventArgs e) => RefreshCameraProjectionStatus();

        /// <summary>
        /// Called on each tick to pull camera state into the controls, writing text and the angle
        /// box only when their values differ.
        /// </summary>
        void RefreshCameraProjectionStatus()
        {
            RefreshWorldUpVector();
            RefreshCameraControls();
            var camera = Global.ActiveViewport?.Camera;
            string current = camera == null
                ? "Unavailable"
                : camera.IsPerspectiveProjection ? "Perspective" : "Parallel";
            double angle = camera?.ViewAngle / 2.0 ?? 30;
            if (current != projectionStatus)
            {
                projectionStatus = current;
                ProjectionStatusTextBox.Text = projectionStatus;
            }
            // Skips the angle box while it has keyboard focus so typing is not overwritten;
            // perspectiveAngle stays unchanged, so the update is retried on later ticks.
            if (!perspectiveAngle.HasValue || Math.Abs(angle - perspectiveAngle.Value) > 0.001)
            {
                if (!PerspectiveAngleBox.IsKeyboardFocusWithin)
                {
                    perspectiveAngle = angle;
                    PerspectiveAngleBox.Value = angle;
                }
            }
        }

        private void SaveCamera_Click(object sender, RoutedEventArgs e)
        {
            // Save and load share this one fixed file in the local user app-data folder.
            string fileName = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "SaveCamera.xml");
            Global.ActiveViewport?.SaveCamera(fileName);
        }

        private void LoadCamera_Click(object sender, RoutedEventArgs e)
        {
            string fileName = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "SaveCamera.xml");
            // Renders explicitly so the loaded camera is shown at once.
            Global.ActiveViewport?.LoadCamera(fileName);
            Global.ActiveViewport?.Render();
        }


        private void ToggleWireframe_Button_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when there is no active viewport.
            if (Global.ActiveViewport == null) return;
            Global.ActiveViewport.DisplayWireframe = !Global.ActiveViewport.DisplayWireframe;
            Global.ActiveViewport.Render();
        }
        private void zebraToggle_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
