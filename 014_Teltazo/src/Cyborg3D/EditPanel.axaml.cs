/*
 * A docked command panel that fixes its own width from a content width and a scale factor, shows
 * or hides its expanders by command mode, and colors itself from a light or dark theme. After each
 * layout pass it finds the horizontal splitter between its own container and a neighboring
 * workspace. It hides that splitter and shifts the workspace left by the splitter's width. The
 * original margin and visibility are saved so RestoreDockSpacing can undo the change when the
 * splitter changes or the panel is detached. Two flags set from outside decide whether the
 * animation expander replaces the standard expanders, and each expander's earlier visibility is
 * saved while it does.
 */
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using ActiproSoftware.UI.Avalonia.Controls.Docking.Primitives;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Teltazo.Cyborg3D.Animation;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.Cyborg3D;

/// <summary>
/// Command panel
/// </summary>
public partial class EditPanel : ToolWindow
{
    /// <summary>
    /// The splitter and workspace currently adjusted, or null when none; the next three fields hold
    /// what RestoreDockSpacing puts back.
    /// </summary>
    private SplitContainerSplitter? commandPanelDivider;
    private Control? adjacentWorkspace;
    private Thickness originalWorkspaceMargin;
    private bool originalDividerVisibility;
    private double recoveredDividerWidth;
    /// <summary>
    /// Added to the content width before scaling, so the scaled width leaves room for the scroll
    /// bar.
    /// </summary>
    private const double VerticalScrollBarWidth = 5;
    private const double DockedHeight = 800;
    private bool animationPanelRequested;
    private bool animationObjectEditing;
    private bool showingAnimationPanel;

    protected override Type StyleKeyOverride => typeof(ToolWindow);

    private void UpdateDockSpacing()
    {
        SplitContainerPanel? container = this.GetVisualAncestors().OfType<SplitContainerPanel>().FirstOrDefault();
        // Only while docked, and only a horizontal splitter with this window's container before it
        // and a Workspace, or a control containing one, after it.
        SplitContainerSplitter? divider = State == DockingWindowState.Docked && container != null
            ? container.Children.OfType<SplitContainerSplitter>()
                .FirstOrDefault(s => s.Orientation == Orientation.Horizontal &&
                                     s.ElementBefore == ParentContainer &&
                                     (s.ElementAfter is Workspace ||
                                      s.ElementAfter?.GetVisualDescendants().OfType<Workspace>().Any() == true))
            : null;
        // Rounded and at least 1: a SplitterSize of 4.4 gives 4, and a null DockSite gives 1.
        double width = Math.Round(Math.Max(1, DockSite?.SplitterSize ?? 0));

        // This runs on every LayoutUpdated, so it returns when the splitter, workspace and width
        // are unchanged. Setting the values again would start yet another layout pass.
        if (divider == commandPanelDivider && divider?.ElementAfter == adjacentWorkspace && (divider == null || width == recoveredDividerWidth)) return;
        // Undo any earlier shift first, so the margin saved below is the workspace's own and not
        // the shifted one.
        RestoreDockSpacing();
        if (divider?.ElementAfter is not Control workspace) return;

        commandPanelDivider = divider;
        adjacentWorkspace = workspace;
        recoveredDividerWidth = width;
        originalWorkspaceMargin = workspace.Margin;
        originalDividerVisibility = divider.IsVisible;
        // With an original left margin of 0 and a width of 4, the left margin becomes -4. The
        // workspace then covers the gap left by the hidden splitter.
        workspace.SetCurrentValue(MarginProperty, new Thickness(
            originalWorkspaceMargin.Left - width, originalWorkspaceMargin.Top,
            originalWorkspaceMargin.Right, originalWorkspaceMargin.Bottom));
        divider.SetCurrentValue(IsVisibleProperty, false);
    }

    private void RestoreDockSpacing()
    {
        // Clearing the references makes a second call do nothing.
        adjacentWorkspace?.SetCurrentValue(MarginProperty, originalWorkspaceMargin);
        commandPanelDivider?.SetCurrentValue(IsVisibleProperty, originalDividerVisibility);
        adjacentWorkspace = null;
        commandPanelDivider = null;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Put the workspace and splitter back before leaving the tree, so they do not stay shifted
        // and hidden.
        RestoreDockSpacing();
        base.OnDetachedFromVisualTree(e);
    }

    private double contentWidth = 215;
    private double scale = 1.0;
    /// <summary>
    /// Each standard expander's visibility from before the animation expander was shown, used to
    /// restore it afterwards.
    /// </summary>
    private readonly Dictionary<Control, bool> beforeAnimationVisibility = [];

    public EditPanel(DockSite dockSite, string? name = null, string? title = null) : base(dockSite)
    {
        InitializeComponent();
        // Docking can move the panel next to a different splitter at any layout pass, so spacing
        // is checked on every one.
        LayoutUpdated += (_, _) => UpdateDockSpacing();
        ApplyColorTheme(Global.PlatformSettings.ApplicationColorTheme);
        // The Scale setter skips a value equal to the current 1.0, so the width is computed
        // explicitly on the next line.
        this.Scale = Global.PlatformSettings.CommandPanelSize;
        UpdateContainerWidth();
        if (name != null)
        {
            Name = name;
        }
        if (title != null)
        {
            Title = title;
        }

    }

    public double ContentWidth
    {
        get => contentWidth;
        set
        {
            contentWidth = value;
            UpdateContainerWidth();
        }
    }

    public double Scale
    {
        get => scale;
        set
        {
            // Zero or negative scales are ignored, as is an unchanged value.
            if (value <= 0 || scale == value) return;

            scale = value;
            CommandPanelScaleHost.LayoutTransform = new ScaleTransform(scale, scale);
            UpdateContainerWidth();
        }
    }

    private void UpdateContainerWidth()
    {
        // With a content width of 215, scale 1 and 1-pixel borders, size is (215 + 5) * 1 + 1 + 1
        // = 222. Minimum and maximum widths are both pinned to this, while the height stays free.
        double size = (contentWidth + VerticalScrollBarWidth) * scale
            + BorderThickness.Left
            + BorderThickness.Right;

        if (ContainerMinSize.Width == size && ContainerMaxSize.Width == size) return;
        ContainerDockedSize = new Size(size, DockedHeight);
        ContainerMaxSize = new Size(size, double.PositiveInfinity);
        ContainerMinSize = new Size(size, 0);
        // Re-measuring is queued at Render priority so it happens after the new sizes are in
        // place, and it also covers the dock site.
        Dispatcher.UIThread.Post(() =>
        {
            InvalidateMeasure();
            InvalidateArrange();

            DockSite?.InvalidateMeasure();
            DockSite?.InvalidateArrange();
            DockSite?.UpdateLayout();
        }, DispatcherPriority.Render);
    }

    internal void SetAnimationModePanelVisible(bool visible)
    {
        animationPanelRequested = visible;
        ApplyAnimationModePanelVisibility();
    }

    internal void SetAnimationObjectEditing(bool editing)
    {
        animationObjectEditing = editing;
        ApplyAnimationModePanelVisibility();
    }

    internal void ApplyAnimationModePanelVisibility(bool standardPanelUpdated = false)
    {
        CommandModeController? controller = Global.CommandModeController;
        AbstractTopLevelCommandMode? mode = controller?.CurrentCommandMode;
        // The animation expander shows only when requested, a controller exists, and the mode is
        // none, selection, or keyframe editing that is not editing properties.
        bool showAnimationPanel = animationPanelRequested
            && controller != null
            && (mode == null
                || mode is VPGATopLevelSelectionCmdMode
                || mode is AnimationKeyframeEditMode { EditingProperties: false });
        // Object editing, object animation mode or keyframe property editing hide the viewing
        // expanders, whatever else is shown.
        bool hideStandardPanels = animationObjectEditing
            || mode is ObjectAnimationCommandMode
            || mode is AnimationKeyframeEditMode { EditingProperties: true };
        Control[] standardPanels =
        [
            CommandParamExpander,
            ViewingExpander,
            BrepViewingExpander,
            MeshViewingExpander,
            SketchViewingExpander,
            SketchControlExpander,
            SketchOptionsExpander,
            AdvancedMeshExpander
        ];

        // Visibility is saved when the animation expander first appears. It is saved again when a
        // standard panel is updated while it shows. In that second case CommandParamExpander keeps
        // its first saved value.
        if (showAnimationPanel && (!showingAnimationPanel || standardPanelUpdated))
        {
            if (!showingAnimationPanel)
            {
                beforeAnimationVisibility.Clear();
            }

            foreach (Control panel in standardPanels)
            {
                if (showingAnimationPanel && panel == CommandParamExpander)
                {
                    continue;
                }

                beforeAnimationVisibility[panel] = panel.IsVisible;
            }
        }

        AnimationExpander.IsVisible = showAnimationPanel;
        if (showAnimationPanel)
        {
            foreach (Control panel in standardPanels)
            {
                panel.IsVisible = false;
            }
        }
        else if (showingAnimationPanel)
        {
            // After a standard panel update, the saved states are not reapplied and the current
            // visibility stays. CommandParamExpander is made visible in both cases.
            if (!standardPanelUpdated)
            {
                foreach (KeyValuePair<Control, bool> panel in beforeAnimationVisibility)
                {
                    panel.Key.IsVisible = panel.Value;
                }
            }

            CommandParamExpander.IsVisible = true;
            beforeAnimationVisibility.Clear();
        }

        // This runs last, so it overrides any visibility restored above.
        if (hideStandardPanels)
        {
            ViewingExpander.IsVisible = false;
            BrepViewingExpander.IsVisible = false;
        }

        // Remembered so the next call can tell a first showing from a repeat.
        showingAnimationPanel = showAnimationPanel;
    }

    public void ApplyColorTheme(UIColorThemeType colorTheme)
    {
        // Dark takes the first color of each pair; any other theme value takes the second.
        Color background = colorTheme == UIColorThemeType.Dark
            ? Color.FromRgb(37, 37, 38)
            : Colors.WhiteSmoke;
        Color expanderBackground = colorTheme == UIColorThemeType.Dark
            ? Color.FromRgb(45, 45, 48)
            : Colors.WhiteSmoke;
        Color controlBackground = colorTheme == UIColorThemeType.Dark
            ? Color.FromRgb(37, 37, 38)
            : Colors.White;
        Color hover = colorTheme == UIColorThemeType.Dark
            ? Color.FromRgb(71, 109, 138)
            : Color.FromRgb(126, 174, 212);
        Color selection = colorTheme == UIColorThemeType.Dark
            ? Color.FromRgb(50, 115, 164)
            : Color.FromRgb(82, 149, 199);
        Color foreground = colorTheme == UIColorThemeType.Dark
            ? Color.FromRgb(241, 241, 241)
            : Colors.Black;
        Color border = colorTheme == UIColorThemeType.Dark
            ? Color.FromRgb(63, 63, 70)
            : Colors.DarkGray;

        SetResourceBrushColor("CommandPanelBackgroundBrush", background);
        SetResourceBrushColor("CommandPanelExpanderBackgroundBrush", expanderBackground);
        SetResourceBrushColor("CommandPanelControlBackgroundBrush", controlBackground);
        SetResourceBrushColor("CommandPanelControlHoverBrush", hover);
        SetResourceBrushColor("CommandPanelControlSelectionBrush", selection);
        SetResourceBrushColor("CommandPanelForegroundBrush", foreground);
        SetResourceBrushColor("CommandPanelBorderBrush", border);
        SetResourceBrushColor("ApplicationControlSurfaceBrush", controlBackground);
        SetResourceBrushColor("ApplicationControlHoverBrush", hover);
        SetResourceBrushColor("ApplicationControlSelectionBrush", selection);
        SetResourceBrushColor("ApplicationForegroundBrush", foreground);
        SetResourceBrushColor("ApplicationBorderBrush", border);
        TabTintColor = colorTheme == UIColorThemeType.Dark
            ? Color.FromRgb(63, 63, 70)
            : Colors.Black;
    }

    private void SetResourceBrushColor(string resourceKey, Color color)
    {
        // A new brush replaces the entry in this panel's own resources, so controls using the key
        // pick up the new color.
        Resources[resourceKey] = new SolidColorBrush(color);
    }
}
