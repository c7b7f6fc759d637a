using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization; // Required for [XmlIgnore] thus complex settings are not serialized
using System.ComponentModel;
using System.Runtime.Serialization;
using Avalonia.Media;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.LicenseInterfaceCryptolens;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using static Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.VPGATopLevelObjects
{
  /// <summary>
  /// This class contains all of the platform settings
  /// </summary>
  [Serializable]
  public class PlatformSettings 
  {
    /// <summary>
    /// Enumerates the standalone products that are available with this software. This enumeration is a way to access flags that indicate which standalone products are supported. If a feature is in multiple standalone products then the flag can be used to test (through a bitwise and) if a feature is supported in a product.
    /// We use individual flags rather than a list of available services, as is done when deployed via a Saas model, which are tested against the individual standalone product.
    /// </summary>
    [Serializable]
    [PersistedEnum("psiw.vpgatoplevelobjects.platformsettings.standaloneproductbitflags")]
    [Flags]
    public enum StandaloneProductBitFlags
    {
      /// <summary> An indicator of an error state </summary>
      NoProducts = 0,

      /// <summary> The Power Surfacing Studio product. </summary>
      PowerSurfacingStudio = 1,

      /// <summary> The Power Surfacing REStudio product. </summary>
      PowerSurfacingREStudio = 2,

      /* Not an option for users, but a hidden flag for checking if debug integration is enabled*/
      /// <summary> The Debug Tools product. </summary>
      DebugTools = 4,

      /// <summary> The Power Surfacing Viz product. </summary>
      PowerSurfacingViz = 8,

      /// <summary> The pilot product that shows the reverse-engineering tabs; no edition grants it. </summary>
      Pilet = 16,

      /// <summary> The SubD-only product, which hides the brep loft; no edition grants it. </summary>
      SubDOnly = 32,
    }

    #region Printer Settings

    private bool m_diskRecording;

    [OptionalField]
    private ViewportEffectsSettings? m_viewportEffects;

    [NonSerialized]
    private ViewportEffectsSettings? m_observedViewportEffects;
    public PrinterPresetsType PrinterPresetsForBuildVolume;

    public PlatformSettings()
    {
      // A new settings object starts with user-defined printer presets for the build volume.
      PrinterPresetsForBuildVolume = PrinterPresetsType.UserDefined;
    }

    /// <summary>
    /// Raised after session recording options are changed through platform settings.
    /// </summary>
    public static event Action? RecordingOptionsChanged;

    public bool DiskRecording
    {
      get => m_diskRecording;
      // Passes the current memory flag along so changing disk recording keeps memory recording as
      // it was.
      set => SetScriptRecordingOptions(m_memoryStreamRecording, value);
    }
    #endregion

    #region SubD Settings
    private bool m_enableSubDCheckingAfterCommands = false;

    public bool EnableSubDCheckingAfterCommands
    {
      get => m_enableSubDCheckingAfterCommands;
      set => m_enableSubDCheckingAfterCommands = value;
    }
    #endregion

    #region Product Info Settings
    /// <summary>
    /// This holds the product name.
    /// </summary>
    public string ProductName => $"Product: {GlobalCore.UICallback!.GetApplicationName()}";
    #endregion

    #region PlatformSettings

    /// <summary>
    /// The date that the software was built.
    /// </summary>
    public string BuildDate => $"Version: {GlobalCore.UICallback!.GetApplicationBuildDate()}";

    private bool m_RightMouseRotatesView = true;
    public bool RightMouseRotatesView
    {
      // Both rotate flags being false would leave no mouse button to rotate the view; reading
      // either property then resets both to true. The repair happens on read, so it also covers
      // deserialized settings.
      get
      {
        // only let the user toggle this incrementally
        if (!m_RightMouseRotatesView && !m_MiddleMouseRotatesView)
        {
          m_RightMouseRotatesView = true;
          m_MiddleMouseRotatesView = true;
        }
        return m_RightMouseRotatesView;
      }
      set
      {
        m_RightMouseRotatesView = value;
      }
    }

    private bool m_MiddleMouseRotatesView = true;
    public bool MiddleMouseRotatesView
    {
      // Same repair as in RightMouseRotatesView; both getters must keep the same rule so the
      // result does not depend on which one is read first.
      get
      {
        // only let the user toggle this incrementally
        if (!m_RightMouseRotatesView && !m_MiddleMouseRotatesView)
        {
          m_RightMouseRotatesView = true;
          m_MiddleMouseRotatesView = true;
        }
        return m_MiddleMouseRotatesView;
      }
      set
      {
        m_MiddleMouseRotatesView = value;
      }
    }

    /// <summary>
    /// Auto-back-up is the feature that automatically saves off the current model at a regular rate while the user is working.
    /// </summary>

    public bool AutobackupIsOn
    {
      get => m_autobackupIsOn;
      set => m_autobackupIsOn = value;
    }
    private bool m_autobackupIsOn = false;

    /// <summary>
    /// This controls how frequently that the engine checks if it needs to automatically save out.
    /// </summary>
    public int AutobackupInterval
    {
      get => m_autobackupInterval;
      set
      {
        // At least 1, so the backup check never runs with a zero or negative interval.
        if (value < 1)
          value = 1;
        m_autobackupInterval = value;
      }
    }

    private int m_autobackupInterval = 60;

    /// <summary>
    /// This controls how many auto-save files will be stored.
    /// </summary>
    public int AutomackupMaxNumber
    {
      get => m_automackupMaxNumber;
      set
      {
        // At least one backup file is always kept.
        if (value < 1)
          value = 1;
        m_automackupMaxNumber = value;
      }
    }

    private int m_automackupMaxNumber = 20;

    private bool m_enableMultiFileDirectorySave;

    /// <summary>
    /// This controls whether or not the multi-file format is enabled for directory save and load operations for models.
    /// </summary>
    public bool EnableMultiFileDirectorySave
    {
      get => m_enableMultiFileDirectorySave;
      set => m_enableMultiFileDirectorySave = value;
    }

    private bool m_clearUndoStackOnOpen = false;
    /// <summary>
    /// This property returns the boolean for clearing the undo stack.
    /// </summary>
    public bool ClearUndoStackOnOpen
    {
      get => m_clearUndoStackOnOpen;
      set => m_clearUndoStackOnOpen = value;
    }

    private IwUnits m_defaultModelUnits = IwUnits.Inches;

    /// <summary>
    /// The default units when a new object is created
    /// </summary>
    public IwUnits DefaultModelUnits
    {
      get => m_defaultModelUnits;
      set => m_defaultModelUnits = value;
    }

    /// <summary>
    /// Scales the subobject darkening applied by ViewportRenderer when a command covers up parts of the model.
    /// </summary>
    public double OcclusionDarknessScale
    {
      get => m_occlusionDarknessScale;
      set
      {
        // Clamped to 0..1 and then snapped before being stored, so the value passed to the
        // interface is the same one stored here.
        double newValue = Math.Clamp(value, 0.0, 1.0);
        m_occlusionDarknessScale = IwMath.SnapAndTruncate(newValue);
        GlobalCore.UICallback!.SetOcclusionDarknessScale(m_occlusionDarknessScale);
        RepaintAllViews();
      }
    }

    /// <summary>
    /// Scales the occlusion mask size owned by ViewportRenderer.
    /// </summary>
    public double OcclusionSizeScale
    {
      get => m_occlusionSizeScale;
      set
      {
        // Clamped to 0..20, e.g. 35 becomes 20 and -1 becomes 0, then snapped like the darkness
        // scale.
        double newValue = Math.Clamp(value, 0.0, 20.0);
        m_occlusionSizeScale = IwMath.SnapAndTruncate(newValue);
        GlobalCore.UICallback!.SetOcclusionSizeScale(m_occlusionSizeScale);
        RepaintAllViews();
      }
    }

    private double m_occlusionDarknessScale = 0.5;
    private double m_occlusionSizeScale = 2.0;

    private bool m_defaultPerspectiveProjection = true;
    private double m_defaultPerspectiveAngle = 10.0;
    private WorldUpAxis m_upDirection = WorldUpAxis.Z;

    /// <summary>
    /// This controls whether views use a perspective projection. The active viewport's camera is updated right away.
    /// </summary>
    public bool DefaultPerspectiveProjection
    {
      get => m_defaultPerspectiveProjection;
      set
      {
        m_defaultPerspectiveProjection = value;
        // With no active viewport only the default is stored;
        // ApplyDefaultViewportProjectionSettings pushes it to a camera later.
        Camera? camera = Global.ActiveViewport?.Camera;
        if (camera != null)
        {
          camera.IsPerspectiveProjection = value;
          Global.RepaintAllViews();
        }
      }
    }

    /// <summary>
    /// The default perspective half angle in degrees, kept between 1 and 60. The active viewport's camera is updated right away.
    /// </summary>
    public double DefaultPerspectiveAngle
    {
      get => m_defaultPerspectiveAngle;
      set
      {
        // NaN or infinity falls back to the 10 degree default, because Math.Clamp would pass NaN
        // through unchanged.
        if (double.IsNaN(value) || double.IsInfinity(value))
          value = 10.0;
        m_defaultPerspectiveAngle = Math.Clamp(value, 1.0, 60.0);
        Camera? camera = Global.ActiveViewport?.Camera;
        if (camera != null)
        {
          // The setting is a half angle but the camera takes the full angle, so 10 degrees becomes
          // a 20 degree view angle.
          camera.ViewAngle = m_defaultPerspectiveAngle * 2.0;
          Global.RepaintAllViews();
        }
      }
    }

    /// <summary>
    /// The axis that points up in the world.
    /// </summary>
    public WorldUpAxis UpDirection
    {
      get => m_upDirection;
      // Normalized on every assignment, so the stored axis is always one accepted by
      // WorldUpAxisUtility.
      set => m_upDirection = WorldUpAxisUtility.Normalize(value);
    }

    /// <summary>
    /// Pushes the up axis to the user interface and the default projection to the active viewport's camera.
    /// </summary>
    public void ApplyDefaultViewportProjectionSettings()
    {
      // The up axis goes to the user interface even when there is no camera, so this runs before
      // the early return. It uses Global.EffectiveUpDirection, not UpDirection directly.
      GlobalCore.UICallback?.SetWorldUpAxis((int)Global.EffectiveUpDirection);
      Camera? camera = Global.ActiveViewport?.Camera;
      if (camera == null)
        return;

      camera.IsPerspectiveProjection = m_defaultPerspectiveProjection;
      // Doubles the stored half angle to get the full angle, the same conversion the
      // DefaultPerspectiveAngle setter uses.
      camera.ViewAngle = m_defaultPerspectiveAngle * 2.0;
      Global.RepaintAllViews();
    }

    /// <summary>
    /// Lazily creates the effects settings and re-subscribes whenever the stored instance differs
    /// from the one being observed, which also covers an instance restored by deserialization,
    /// where the observed field is not serialized and comes back null.
    /// </summary>
    public ViewportEffectsSettings ViewportEffects
    {
      get
      {
        // The field is marked optional, so older serialized settings without it give null here.
        m_viewportEffects ??= new ViewportEffectsSettings();
        if (!ReferenceEquals(m_observedViewportEffects, m_viewportEffects))
        {
          // Unhooks the old instance first so it cannot keep triggering repaints after it has been
          // replaced.
          if (m_observedViewportEffects != null)
            m_observedViewportEffects.PropertyChanged -= ViewportEffectsChanged;

          m_observedViewportEffects = m_viewportEffects;
          m_observedViewportEffects.PropertyChanged += ViewportEffectsChanged;
        }

        return m_viewportEffects;
      }
      // The setter only drops the old subscription; the next get attaches the handler to the new
      // instance. A null value is replaced with fresh defaults, so the getter never returns null.
      set
      {
        if (m_observedViewportEffects != null)
          m_observedViewportEffects.PropertyChanged -= ViewportEffectsChanged;

        m_observedViewportEffects = null;
        m_viewportEffects = value ?? new ViewportEffectsSettings();
      }
    }

    /// <summary>
    /// Repaints on any effect change except ray-traced AO toggling, which is left to whatever code
    /// owns that effect.
    /// </summary>
    private void ViewportEffectsChanged(object? sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(ViewportEffectsSettings.RayTracedAoEnabled))
        return;

      // Only the active platform settings should repaint the views.
      if (!ReferenceEquals(this, Global.PlatformSettings))
        return;

      Global.RepaintAllViews();
    }

    /// <summary>
    /// This value controls whether vertical or horizontal stripes are drawn for zebra maps.
    /// </summary>
    public bool ZebraVerticalStripes
    {
      get => m_zebraVerticalStripes;
      set => m_zebraVerticalStripes = value;
    }

    private bool m_zebraVerticalStripes = false;

    /// <summary>
    /// This value controls whether or not the name of the command being run is displayed in the viewport during an edit operation.
    /// </summary>
    public bool DisplayCommandModeName
    {
      get => m_displayCommandModeName;
      set
      {
        m_displayCommandModeName = value;
        Global.RepaintAllViews();
      }
    }

    private bool m_displayCommandModeHelp = false;

    /// <summary>
    /// This value controls whether or not the (generally larger) help/description text for the command being run is displayed in the viewport when a command is active.
    /// </summary>
    public bool DisplayCommandModeHelp
    {
      get => m_displayCommandModeHelp;
      set
      {
        m_displayCommandModeHelp = value;
        Global.RepaintAllViews();
      }
    }

    private bool m_displayViewingHelp = false;

    /// <summary>
    /// This controls whether the text listing the mouse controls is displayed when the geometry is being viewed.
    /// </summary>
    public bool DisplayViewingHelp
    {
      get => m_displayViewingHelp;
      set
      {
        m_displayViewingHelp = value;
        Global.RepaintAllViews();
      }
    }

    /// <summary>
    /// This value controls whether or not the position of the mouse wheel is zoomed out if it is pointing away from the user.
    /// </summary>
    public bool MouseWheelPushIsZoomOut
    {
      get => m_mouseWheelPushIsZoomOut;
      set => m_mouseWheelPushIsZoomOut = value;
    }

    /// <summary>
    /// This value controls whether the zoom is incremental (smooth) or not.
    /// </summary>
    public bool MouseWheelSmoothZoom
    {
      get => m_mouseWheelSmoothZoom;
      set => m_mouseWheelSmoothZoom = value;
    }

    /// <summary>
    /// This value controls the multiplier to the normal mouse wheel zoom speed.
    /// </summary>
    public double MouseWheelZoomSpeed
    {
      get
      {
        // A stored value of zero or less, such as one from older saved settings, is read as the
        // 10x default and written back.
        if (m_mouseWheelZoomSpeed <= 0)
          m_mouseWheelZoomSpeed = 10.0; // default in case it has not been set

        return m_mouseWheelZoomSpeed;
      }
      set
      {
        // Limited to 0.5..100, so a value set through this setter never reaches the zero default
        // path in the getter.
        if (value < 0.5)
          value = 0.5;
        if (value > 100.0)
          value = 100.0;
        m_mouseWheelZoomSpeed = value;
      }
    }

    /// <summary>
    /// This value controls the multiplier to the normal view rotation speed.
    /// </summary>
    public double ViewRotationSpeed
    {
      get
      {
        // Same fallback to 10 as the zoom speed, for a stored value that is zero or negative.
        if (m_viewRotationSpeed <= 0)
          m_viewRotationSpeed = 10.0; // default in case it has not been set

        return m_viewRotationSpeed;
      }
      set
      {
        if (value < 0.5)
          value = 0.5;
        if (value > 100.0)
          value = 100.0;
        m_viewRotationSpeed = value;
      }
    }

    /// <summary>
    /// This controls whether or not to hide all other objects in the workspace after editing is done on one of the objects.
    /// </summary>
    public bool HideObjectsDuringEdit
    { 
      get => m_hideObjectsDuringEdit;
      set => m_hideObjectsDuringEdit = value;
    }

    /// <summary>
    /// This controls whether or not to use transparency for wireframe objects in the workspace after editing is done on one of the objects.
    /// </summary>
    public bool TransparencyOnDuringEdit
    {
      get => m_transparencyOnDuringEdit;
      set => m_transparencyOnDuringEdit = value;
    }

    /// <summary>
    /// This controls the level of transparency for wireframe objects in the workspace after editing is done on one of the objects.
    /// </summary>
    public double TransparencyDuringEdit
    {
      get => m_transparencyDuringEdit;
      set
      {
        // Transparency is a percentage limited to 0..100; the default is 75.
        if (value < 0)
          value = 0;
        if (value > 100)
          value = 100;
        m_transparencyDuringEdit = value;
      }
    }


    /// <summary>
    /// Debug setting for whether the goldmotoon model should be updated immediately after each subobject parameter change.
    /// </summary>
    public bool InstantDebugUpdateOn
    {
      get => m_instantDebugUpdateOn;
      set => m_instantDebugUpdateOn = value;
    }

    /// <summary>
    /// Debug setting for whether to use parallel threads during the Goldmotoon model update.
    /// </summary>
    public bool ParallelProcessingOn
    {
      get => m_parallelProcessingOn;
      set => m_parallelProcessingOn = value;
    }

    #endregion

    #region UI Colors

    #region Antialaising Colors

    private int m_antialaisingLevel = 1; // 1 = 4x

    public int AntialaisingLevel
    {
      get => m_antialaisingLevel;
      set
      {
        m_antialaisingLevel = Math.Clamp(value, 0, 6);
        // Samples per pixel are the square of (level + 1), e.g. level 1 gives 4 samples and the
        // maximum level 6 gives 49.
        int numberOfAntialaisingSamples = (m_antialaisingLevel + 1) * (m_antialaisingLevel + 1);
        GlobalCore.UICallback!.SetAntialaisingSamples(numberOfAntialaisingSamples);
        RepaintAllViews();
      }
    }
    #endregion

    private bool m_mouseWheelPushIsZoomOut = true;


    #region Background Colors
    IwColor m_backgroundColorBottom = ConvertColors.IwColorFromWMColor(Colors.LightGray);
    IwColor m_backgroundColorTop = ConvertColors.IwColorFromWMColor(Colors.White);
    IwColor m_sectionColor = ConvertColors.IwColorFromWMColor(Colors.DarkCyan);
    string? m_backgroundColorOfDialogs = "WhiteSmoke";

    public IwColor BackgroundColorBottom
    {
      get { return m_backgroundColorBottom; }
      set { m_backgroundColorBottom = value; }
    }

    public IwColor BackgroundColorTop
    {
      get { return m_backgroundColorTop; }
      set { m_backgroundColorTop = value; }
    }

    public IwColor SectionColor
    {
      get => m_sectionColor;
      set => m_sectionColor = value;
    }
    public string BackgroundColorOfDialogs
    {
      get
      {
        // A null value, e.g. from older saved settings, reads as the standard theme colour.
        if (m_backgroundColorOfDialogs == null)
          return "WhiteSmoke";
        return m_backgroundColorOfDialogs;
      }
      set { m_backgroundColorOfDialogs = value; }
    }
    public UIColorThemeType ApplicationColorTheme
    {
      get { return m_applicationColorTheme; }
      set
      {
        m_applicationColorTheme = value;
        // Switching theme overwrites the dialog background and text colour, so earlier custom
        // values for these are lost. The Professional branch returns early so the Standard check
        // is skipped. Any other theme value only stores the value and makes no interface call.
        if (m_applicationColorTheme == UIColorThemeType.Dark)
        {
          // This dark theme follows the same grey layering as Visual Studio.
          BackgroundColorOfDialogs = "#FF252526";
          TextColor = ConvertColors.IwColorFromWMColor(Colors.Yellow);
          GlobalCore.UICallback!.SetColorTheme(UIColorThemeType.Dark);
          RepaintAllViews();
          return;
        }
        if (m_applicationColorTheme == UIColorThemeType.Light)
        {
          BackgroundColorOfDialogs = "WhiteSmoke";
          TextColor = ConvertColors.IwColorFromWMColor(Colors.DimGray);
          GlobalCore.UICallback!.SetColorTheme(UIColorThemeType.Light);
          RepaintAllViews();
        }
      }
    }
    private UIColorThemeType m_applicationColorTheme = UIColorThemeType.Light;

    #endregion

    #region Per-object colors

    IwColor m_meshDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Teal);
    IwColor m_meshDefaultBackfaceColor = ConvertColors.IwColorFromWMColor(Colors.IndianRed);

    public virtual IwColor MeshDefaultColor
    {
      get { return m_meshDefaultColor; }
      set { m_meshDefaultColor = value; }
    }

    public virtual IwColor MeshDefaultBackFaceColor
    {
      get { return m_meshDefaultBackfaceColor; }
      set { m_meshDefaultBackfaceColor = value; }
    }

    /// <summary>
    /// This controls the distance that a point at or greater than the value will become completely Red.
    /// </summary>
    public Distance OutsideRed
    {
      get { return m_outsideRed; }
      set { m_outsideRed = value; }
    } Distance m_outsideRed = new Distance(10);

    /// <summary>
    /// This controls the floor of the distance at which a point greater than the value will start to become less Red and more Green.
    /// </summary>
    public Distance OutsideGreenDeviation
    {
      get { return m_outsideGreenDeviation; }
      set { m_outsideGreenDeviation = value; }
    } Distance m_outsideGreenDeviation = new Distance(1);

    /// <summary>
    /// This controls the floor of the distance at which a point less than the value will start to become Green and less Blue.
    /// </summary>
    public Distance InsideGreenDeviation
    {
      get { return m_insideGreenDeviation; }
      set { m_insideGreenDeviation = value; }
    } Distance m_insideGreenDeviation = new Distance(-1);

    /// <summary>
    /// This controls the floor of the distance at which a point less than the value will become blue.
    /// </summary>
    public Distance InsideBlue
    {
      get { return m_insideBlue; }
      set { m_insideBlue = value; }
    } Distance m_insideBlue = new Distance(-10);

    #region SubD Colors

    public IwColor SubDDefaultColor
    {
      get => m_subDDefaultColor;
      set => m_subDDefaultColor = value;
    }  IwColor m_subDDefaultColor = new IwColor(0xFF, 0xF0, 0x96, 0x64);

    public IwColor SubDDefaultBackFaceColor
    {
      get => m_subDDefaultBackFaceColor;
      set => m_subDDefaultBackFaceColor = value;
    }  IwColor m_subDDefaultBackFaceColor = ConvertColors.IwColorFromWMColor(Colors.Firebrick);

    #endregion

    #region BREP Colors

    public IwColor BrepDefaultColor
    {
      get => m_brepDefaultColor;
      set => m_brepDefaultColor = value;
    } IwColor m_brepDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Ivory);

    public IwColor BrepDefaultBackFaceColor
    {
      get => m_brepDefaultBackFaceColor;
      set => m_brepDefaultBackFaceColor = value;
    }
    IwColor m_brepDefaultBackFaceColor = ConvertColors.IwColorFromWMColor(Colors.Ivory);
    IwColor m_brepCrossHatchColor = ConvertColors.IwColorFromWMColor(Colors.LightGreen);

    public IwColor BrepCrossHatchColor
    {
      get => m_brepCrossHatchColor;
      set => m_brepCrossHatchColor = value;
    }
    #endregion BREP Colors
    #region Sketch Settings

    #region Text Settings
    public int SketchTextScale
    {
      get => m_sketchTextScale;
      set
      {
        m_sketchTextScale = value;
        Global.RepaintAllViews();
      }
    }
    int m_sketchTextScale = 100;
    #endregion Text Settings
    public int SketchConstraintScale
    {
      get => m_sketchConstraintScale;
      set
      {
        m_sketchConstraintScale = value;
        Global.RepaintAllViews();
      }
    }
    int m_sketchConstraintScale = 100;

    /// <summary>
    /// Stored in quarter pixels, so the default 24 gives 6 pixels.
    /// </summary>
    public double SketchConstrainedVertexSizePixels => SketchConstrainedVertexSize / 4.0;

    public int SketchVertexSize
    {
      get => m_sketchVertexSize;
      set
      {
        m_sketchVertexSize = value;
        Global.RepaintAllViews();
      }
    }
    int m_sketchVertexSize = 24;

    public double SketchVertexSizePixels => SketchVertexSize / 4.0;

    public int SketchConstrainedVertexSize
    {
      get => m_sketchConstrainedVertexSize;
      set
      {
        m_sketchConstrainedVertexSize = value;
        Global.RepaintAllViews();
      }
    }
    int m_sketchConstrainedVertexSize = 24;

    public int SketchSectionCurveSensitivity
    {
      get => m_sketchSectionCurveSensitivity;
      set
      {
        if (value < 1)
          value = 1;
        m_sketchSectionCurveSensitivity = value;
      }
    }
    int m_sketchSectionCurveSensitivity = 100;

    #region Colors

    public IwColor SketchFrozenSectionEdgeDefaultColor
    {
      get => m_sketchFrozenSectionEdgeDefaultColor;
      set => m_sketchFrozenSectionEdgeDefaultColor = value;
    }
    IwColor m_sketchFrozenSectionEdgeDefaultColor = ConvertColors.IwColorFromWMColor(Colors.DarkGray);
    public IwColor SketchSectionEdgeDefaultColor
    {
      get => m_sketchSectionEdgeDefaultColor;
      set => m_sketchSectionEdgeDefaultColor = value;
    }
    IwColor m_sketchSectionEdgeDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Red);
    public IwColor SketchSectionVertexDefaultColor
    {
      get => m_sketchSectionVertexDefaultColor;
      set => m_sketchSectionVertexDefaultColor = value;
    }
    IwColor m_sketchSectionVertexDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Red);
    public IwColor SketchFrozenSectionVertexDefaultColor
    {
      get => m_sketchFrozenSectionVertexDefaultColor;
      set => m_sketchFrozenSectionVertexDefaultColor = value;
    }
    IwColor m_sketchFrozenSectionVertexDefaultColor = ConvertColors.IwColorFromWMColor(Colors.DarkGray);
    public IwColor SketchEdgeDefaultColor
    {
      get => m_sketchEdgeDefaultColor;
      set => m_sketchEdgeDefaultColor = value;
    }
    IwColor m_sketchEdgeDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Blue);
    public IwColor SketchVertexDefaultColor
    {
      get => m_sketchVertexDefaultColor;
      set => m_sketchVertexDefaultColor = value;
    }
    IwColor m_sketchVertexDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Blue);
    public IwColor SketchConstrainedEdgeDefaultColor
    {
      get => m_sketchConstrainedEdgeDefaultColor;
      set => m_sketchConstrainedEdgeDefaultColor = value;
    }
    IwColor m_sketchConstrainedEdgeDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Black);
    public IwColor SketchConstrainedVertexDefaultColor
    {
      get => m_sketchConstrainedVertexDefaultColor;
      set => m_sketchConstrainedVertexDefaultColor = value;
    }
    IwColor m_sketchConstrainedVertexDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Black);
    /// <remarks>
    /// Not necessarily helpers. Used foremost for sketch constraints - such as fixing its location/orientation on the cronstruction plane for the sketch.
    /// </remarks>
    public IwColor SketchConstraintDefaultColor
    {
      get => m_sketchConstraintDefaultColor;
      set => m_sketchConstraintDefaultColor = value;
    }
    IwColor m_sketchConstraintDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Black);
    public IwColor SketchDimensionDefaultColor
    {
      get => m_sketchDimensionDefaultColor;
      set => m_sketchDimensionDefaultColor = value;
    }
    IwColor m_sketchDimensionDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Black);
    public IwColor SketchReferenceDimensionDefaultColor
    {
      get => m_sketchReferencedimensionDefaultColor;
      set => m_sketchReferencedimensionDefaultColor = value;
    }
    IwColor m_sketchReferencedimensionDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Blue);
    public IwColor SketchFaceDefaultColor
    {
      get => m_sketchFaceDefaultColor;
      set => m_sketchFaceDefaultColor = value;
    }
    IwColor m_sketchFaceDefaultColor = ConvertColors.IwColorFromWMColor(Colors.Bisque);

    #endregion

    #endregion Sketch Settings

    #region Generic Colors

    public IwColor ObjectStandardColor
    {
      get => m_ObjectStandardColor;
      set => m_ObjectStandardColor = value;
    }
    IwColor m_ObjectStandardColor = ConvertColors.IwColorFromWMColor(Colors.Red);

    public IwColor ConstructionPlaneStandardColor
    {
      get => m_constructionPlaneStandardColor;
      set => m_constructionPlaneStandardColor = value;
    }
    IwColor m_constructionPlaneStandardColor = ConvertColors.IwColorFromWMColor(Colors.Orchid);

    public IwColor EdgeStandardColor
    {
      get => m_EdgeStandardColor;
      set => m_EdgeStandardColor = value;
    }
    IwColor m_EdgeStandardColor = ConvertColors.IwColorFromWMColor(Colors.Black);

    /// <summary>
    /// This controls the color that an object is highlighted when its view is active.
    /// </summary>
    public IwColor ObjectHighlightColor
    {
      get => m_ObjectHighlightColor;
      set => m_ObjectHighlightColor = value;
    }
    IwColor m_ObjectHighlightColor = ConvertColors.IwColorFromWMColor(Colors.LightSkyBlue);
    /// <summary>
    /// This controls the color that subobjects are highlighted when their view is active .
    /// </summary>
    public IwColor SubObjHighlightColor
    {
      get => m_SubObjHighlightColor;
      set => m_SubObjHighlightColor = value;
    }
    IwColor m_SubObjHighlightColor = ConvertColors.IwColorFromWMColor(Colors.LightSkyBlue);

    public IwColor HoverColor
    {
      get => m_HoverColor;
      set => m_HoverColor = value;
    }
    IwColor m_HoverColor = ConvertColors.IwColorFromWMColor(Colors.Yellow);

    public IwColor SketchHoverColor
    {
      get => m_SketchHoverColor;
      set => m_SketchHoverColor = value;
    }
    IwColor m_SketchHoverColor = ConvertColors.IwColorFromWMColor(Colors.Gold);

    public virtual IwColor HoverHighlightColor
    {
      get => m_HoverHighlightColor;
      set => m_HoverHighlightColor = value;
    }
    IwColor m_HoverHighlightColor = ConvertColors.IwColorFromWMColor(Colors.SteelBlue);

    public virtual IwColor ConstrainedVertexColor
    {
      get { return m_ConstrainedVertexColor; }
      set { m_ConstrainedVertexColor = value; }
    }
    IwColor m_ConstrainedVertexColor = ConvertColors.IwColorFromWMColor(Avalonia.Media.Color.FromRgb(224, 0, 232));

    public virtual IwColor SingularityVertexColor
    {
      get { return m_SingularityVertexColor; }
      set { m_SingularityVertexColor = value; }
    }
    IwColor m_SingularityVertexColor = ConvertColors.IwColorFromWMColor(Colors.Blue);

    public virtual IwColor HighValenceVertexColor
    {
      get { return m_HighValenceVertexColor; }
      set { m_HighValenceVertexColor = value; }
    }
    IwColor m_HighValenceVertexColor = ConvertColors.IwColorFromWMColor(Colors.Blue);

    public virtual IwColor VertexStandardColor
    {
      get { return m_vertexStandardColor; }
      set { m_vertexStandardColor = value; }
    }
    IwColor m_vertexStandardColor = ConvertColors.IwColorFromWMColor(Colors.DarkGray);

    public virtual IwColor LowValenceVertexColor
    {
      get { return m_LowValenceVertexColor; }
      set { m_LowValenceVertexColor = value; }
    }
    IwColor m_LowValenceVertexColor = ConvertColors.IwColorFromWMColor(Colors.Blue);

    public virtual IwColor LaminaEdgeColor
    {
      get { return m_LaminaEdgeColor; }
      set { m_LaminaEdgeColor = value; }
    }
    IwColor m_LaminaEdgeColor = ConvertColors.IwColorFromWMColor(Colors.LightGreen);

    public virtual IwColor CreaseEdgeColor
    {
      get { return m_CreaseEdgeColor; }
      set { m_CreaseEdgeColor = value; }
    }
    IwColor m_CreaseEdgeColor = ConvertColors.IwColorFromWMColor(Colors.BlueViolet);

    public virtual IwColor PartialCreaseEdgeColor
    {
      get { return m_PartialCreaseEdgeColor; }
      set { m_PartialCreaseEdgeColor = value; }
    }
    IwColor m_PartialCreaseEdgeColor = ConvertColors.IwColorFromWMColor(Colors.Orchid);

    public virtual IwColor BoundaryEdgeColor
    {
      get { return m_BoundaryEdgeColor; }
      set { m_BoundaryEdgeColor = value; }
    }
    public IwColor m_BoundaryEdgeColor = ConvertColors.IwColorFromWMColor(Colors.DarkSalmon);

    public virtual IwColor ConstrainedToFaceColor
    {
      get { return m_ConstrainedToFaceColor; }
      set { m_ConstrainedToFaceColor = value; }
    }
    public IwColor m_ConstrainedToFaceColor = ConvertColors.IwColorFromWMColor(Colors.Green);

    public virtual IwColor ConstrainedToEdgeColor
    {
      get { return m_ConstrainedToEdgeColor; }
      set { m_ConstrainedToEdgeColor = value; }
    }
    public IwColor m_ConstrainedToEdgeColor = ConvertColors.IwColorFromWMColor(Colors.LawnGreen);

    public virtual IwColor ConstrainedToVertexColor
    {
      get { return m_ConstrainedToVertexColor; }
      set { m_ConstrainedToVertexColor = value; }
    }
    public IwColor m_ConstrainedToVertexColor = ConvertColors.IwColorFromWMColor(Colors.MediumSpringGreen);

    public IwColor PlanarFaceColor
    {
      get { return m_PlanarFaceColor; }
      set { m_PlanarFaceColor = value; }
    }
    IwColor m_PlanarFaceColor = ConvertColors.IwColorFromWMColor(Colors.Plum);

    #endregion

    #endregion

    #endregion

    #region Constants and Thicknesses

    #region Thicknesses

    #region General Thicknesses

    public int EdgeThickness
    {
      get => m_EdgeThickness;
      set
      {
        m_EdgeThickness = value;
        Global.RepaintAllViews();
      }
    }  int m_EdgeThickness = 8;

    /// <summary>
    /// This is a convenience function for returning the value in pixels.
    /// </summary>
    public double EdgeThicknessPixels => EdgeThickness * 0.25;

    public int SketchEdgeThickness
    {
      get => m_SketchEdgeThickness;
      set
      {
        m_SketchEdgeThickness = value;
        Global.RepaintAllViews();
      }
    }  int m_SketchEdgeThickness = 8;

    /// <summary>
    /// This is a convenience function for returning the value in pixels.
    /// </summary>
    public double SketchEdgeThicknessPixels => SketchEdgeThickness * 0.25;

    public int BrepEdgeSize
    {
      get => m_brepEdgeSize;
      set
      {
        m_brepEdgeSize = NormalizeQuarterPixelSize(value);
        Global.RepaintAllViews();
      }
    }
    int m_brepEdgeSize = 4;

    public double BrepEdgeSizePixels => BrepEdgeSize * 0.25;

    public int BrepVertexSize
    {
      get => m_brepVertexSize;
      set
      {
        m_brepVertexSize = NormalizeQuarterPixelSize(value);
        Global.RepaintAllViews();
      }
    }
    int m_brepVertexSize = 12;

    public double BrepVertexSizePixels => BrepVertexSize * 0.25;

    /// <summary>
    /// Snaps a size given in quarter pixels to whole pixels, with a minimum of one pixel.
    /// </summary>
    private static int NormalizeQuarterPixelSize(int value)
    {
      // Sizes are stored in quarter pixels and rounded to whole pixels, e.g. 6 becomes 8 (1.5
      // rounds away from zero to 2) and 5 becomes 4. Anything below one pixel, including zero and
      // negatives, becomes 4.
      int snappedToQuarterPixels = (int)Math.Round(value * 0.25, MidpointRounding.AwayFromZero) * 4;
      return Math.Max(4, snappedToQuarterPixels);
    }

    #endregion General Thicknesses

    public int SketchDimensionThickness
    {
      get => m_SketchDimensionThickness;
      set
      {
        m_SketchDimensionThickness = value;
        Global.RepaintAllViews();
      }
    }  int m_SketchDimensionThickness = 6;

    /// <summary>
    /// This is a convenience function for returning the value in pixels.
    /// </summary>
    public double SketchDimensionThicknessPixels => SketchDimensionThickness * 0.25;

    public int SketchConstraintThickness
    {
      get => m_SketchConstraintThickness;
      set
      {
        m_SketchConstraintThickness = value;
        Global.RepaintAllViews();
      }
    }  int m_SketchConstraintThickness = 6;

    /// <summary>
    /// This is a convenience function for returning the value in pixels.
    /// </summary>
    public double SketchConstraintThicknessPixels => SketchConstraintThickness * 0.25;

    public int SketchConstrainedEdgeThickness
    {
      get => m_SketchConstrainedEdgeThickness;
      set
      {
        m_SketchConstrainedEdgeThickness = value;
        Global.RepaintAllViews();
      }
    }  int m_SketchConstrainedEdgeThickness = 8;

    /// <summary>
    /// This is a convenience function for returning the value in pixels.
    /// </summary>
    public double SketchConstrainedEdgeThicknessPixels => SketchConstrainedEdgeThickness * 0.25;

    public int SketchReferenceDimensionThickness
    {
      get => m_SketchReferenceDimensionThickness;
      set
      {
        m_SketchReferenceDimensionThickness = value;
        Global.RepaintAllViews();
      }
    }  int m_SketchReferenceDimensionThickness = 4;

    /// <summary>
    /// This is a convenience function for returning the value in pixels.
    /// </summary>
    public double SketchReferenceDimensionThicknessPixels => SketchReferenceDimensionThickness * 0.25;

    public int VertexSize
    {
      get => m_vertexSize;
      set
      {
        m_vertexSize = value;
        Global.RepaintAllViews();
      }
    }  int m_vertexSize = 24;

    /// <summary>
    /// This is a convenience function for returning the value in pixels.
    /// </summary>
    public double VertexSizePixels => VertexSize * 0.25;

    #endregion

    #region General Constants

    public int ZBufferFactor
    {
      get => m_zBufferFactor;
      set => m_zBufferFactor = value;
    }  int m_zBufferFactor = 10;

    public int ZebraStripeCount
    {
      get => m_zebraStripeCount;
      set => m_zebraStripeCount = value;
    }  int m_zebraStripeCount = 15;

    #endregion

    public IwColor ZebraColor1
    {
      get => m_zebraColor1;
      set => m_zebraColor1 = value;
    }  IwColor m_zebraColor1 = ConvertColors.IwColorFromWMColor(Colors.White);

    public IwColor ZebraColor2
    {
      get => m_zebraColor2;
      set => m_zebraColor2 = value;
    }  IwColor m_zebraColor2 = ConvertColors.IwColorFromWMColor(Colors.Black);

    public int PickingToleranceInPixels
    {
      get => m_pickingToleranceInPixels;
      set => m_pickingToleranceInPixels = value;
    }  int m_pickingToleranceInPixels = 10;

    public int RightClickMoveTolerance
    {
      get => m_rightClickMoveTolerance;
      set => m_rightClickMoveTolerance = value;
    }  int m_rightClickMoveTolerance = 10;

    #region Text Settings
    public int TextSize
    {
      get => m_textSize;
      set => m_textSize = value;
    }  int m_textSize = 16;
    #endregion

    public IwColor TextColor
    {
      get { return m_textColor; }
      set { m_textColor = value; }
    }  IwColor m_textColor = ConvertColors.IwColorFromWMColor(Colors.Yellow);

    public IwColor MouseTextColor
    {
      get { return m_mouseTextColor; }
      set { m_mouseTextColor = value; }
    }  IwColor m_mouseTextColor = ConvertColors.IwColorFromWMColor(Colors.Red);

    public int MouseTextSize
    {
      get => m_mouseTextSize;
      set => m_mouseTextSize = value;
    }  int m_mouseTextSize = 18;

    #region Command Gizmo Settings

    public bool CommandGizmoEnabled
    {
      get => m_commandGizmoEnabled;
      set => m_commandGizmoEnabled = value;
    }  bool m_commandGizmoEnabled = true;

    public IwColor GizmoSelectionColor
    {
      get { return m_gizmoSelectionColor; }
      set { m_gizmoSelectionColor = value; }
    }  IwColor m_gizmoSelectionColor = ConvertColors.IwColorFromWMColor(Colors.Yellow);

    public IwColor GizmoColor
    {
      get { return m_gizmoColor; }
      set { m_gizmoColor = value; }
    }  IwColor m_gizmoColor = ConvertColors.IwColorFromWMColor(Colors.OrangeRed);

    public float GizmoThickness
    {
      get => m_gizmoThickness;
      set
      {
        m_gizmoThickness = value;
        Global.RepaintAllViews();
      }
    }  float m_gizmoThickness = 6;

    /// <summary>
    /// This controls how large the gizmo is.
    /// </summary>
    public float GizmoSize
    {
      get => m_gizmoSize;
      set
      {
        m_gizmoSize = value;
        Global.RepaintAllViews();
      }
    }  float m_gizmoSize = 50;

    #endregion

    #endregion

    #region Ribbon UI Intensity Settings

    public double RibbonSize
    {
      get { return m_ribbonSize; }
      set
      {
        // Snapped before conversion, and the universal value is what is stored and passed to the
        // ribbon scale.
        Distance newValue = new Distance(IwMath.SnapAndTruncate(value));
        m_ribbonSize = newValue.InUniversal();
        GlobalCore.UICallback!.SetRibbonScale(m_ribbonSize);
        Global.RepaintAllViews();
      }
    }
    double m_ribbonSize = 1.0;

    /// <summary>
    /// Scales the command panel (the part just below the ribbon).
    /// </summary>
    public double CommandPanelSize
    {
      get { return m_commandPanelSize; }
      set
      {
        // Same snapping and conversion as RibbonSize, applied to the command panel scale.
        Distance newValue = new Distance(IwMath.SnapAndTruncate(value));
        m_commandPanelSize = newValue.InUniversal();
        GlobalCore.UICallback!.SetCommandPanelScale(m_commandPanelSize);
        Global.RepaintAllViews();
      }
    }
    double m_commandPanelSize = 1.0;

    public bool UseSimplifiedRibbonLayout
    {
      get => m_useSimplifiedRibbonLayout;
      set
      {
        m_useSimplifiedRibbonLayout = value;
        GlobalCore.UICallback!.SetRibbonLayout(m_useSimplifiedRibbonLayout);
      }
    }
    bool m_useSimplifiedRibbonLayout = false;

    /// <summary>
    /// The density of the ribbon user interface.
    /// </summary>
    public RibbonUserInterfaceDensity RibbonUserInterfaceDensity
    {
      get => m_ribbonUserInterfaceDensity;
      set
      {
        m_ribbonUserInterfaceDensity = value;
        GlobalCore.UICallback!.SetRibbonUserInterfaceDensity((int)m_ribbonUserInterfaceDensity);
      }
    } 

    /// <summary>
    /// Pushes the stored ribbon layout and density to the interface, for example after the settings
    /// are loaded, without assigning the properties again.
    /// </summary>
    public void ApplyRibbonPresentationSettings()
    {
      GlobalCore.UICallback!.SetRibbonLayout(UseSimplifiedRibbonLayout);
      GlobalCore.UICallback!.SetRibbonUserInterfaceDensity((int)RibbonUserInterfaceDensity);

    }

    private RibbonUserInterfaceDensity m_ribbonUserInterfaceDensity;


    #region Background Highlight Settings

    private SelectionBoxDisplayType m_displaySelectionBox = SelectionBoxDisplayType.BoxCorners;

    public SelectionBoxDisplayType DisplaySelectionBox
    {
      get => m_displaySelectionBox;
      set
      {
        m_displaySelectionBox = value;
        Global.RepaintAllViews();
      }
    }
    private bool m_transparencyOnDuringEdit = true;
    private double m_transparencyDuringEdit = 75;

    /// <summary>
    /// This value controls whether or not the debug goldmotoon model should be automatically updated after changing the subobject.
    /// </summary>
    private bool m_instantDebugUpdateOn = true;
    /// <summary>
    /// This controls whether or not to use parallel threads in the goldmotoon model update.
    /// </summary>
    private bool m_parallelProcessingOn = true;

    /// <summary>
    /// This value controls whether or not the dimensioning text for selection boxes will be displayed.
    /// </summary>
    private bool m_displaySelectionBoxDimensions = false;

    public bool DisplaySelectionBoxDimensions
    {
      get => m_displaySelectionBoxDimensions;
      set
      {
        m_displaySelectionBoxDimensions = value;
        Global.RepaintAllViews();
      }
    }
    private bool m_displayCommandModeName = true;


    private bool m_mouseWheelSmoothZoom = false;
    private double m_mouseWheelZoomSpeed = 10;

    private double m_viewRotationSpeed = 10;

    private bool m_hideObjectsDuringEdit = false;

    private ContextMenuSizeType m_contextMenuSize = ContextMenuSizeType.Large;

    public ContextMenuSizeType ContextMenuSize
    {
      get => m_contextMenuSize;
      set => m_contextMenuSize = value;
    }
    #endregion Background Highlight Settings

    #region Additional Settings

    /// <summary> Units Settings </summary>
    [Category("UI")]
    private IwUnits m_units = IwUnits.Inches;

    #endregion Additional Settings

    #endregion Ribbon UI Intensity Settings

    /// <summary>
    /// Builds the recorder mode from the two flags, e.g. memory=true, disk=true gives Memory |
    /// File, and memory=false, disk=false gives None. DiskRecording and MemoryStreamRecording both
    /// route through here, so the recorder and the stored flags always change together.
    /// </summary>
    public void SetScriptRecordingOptions(bool memory, bool disk)
    {
      DiagnosticRecordingMode recordingMode = (memory ? DiagnosticRecordingMode.MemoryStream : DiagnosticRecordingMode.None) | (disk ? DiagnosticRecordingMode.Disk : DiagnosticRecordingMode.None);
      // Only the settings instance currently installed in Global drives the live recorder and
      // raises the event; copies, such as ones being edited or loaded, just store the flags.
      bool isCurrentMachineSettings = ReferenceEquals(this, Global.PlatformSettings);

      if (isCurrentMachineSettings)
      {
        // The recorder is switched before the fields are written, so a RecordingOptionsChanged
        // handler that reads ScriptRecordingMode sees the same mode the recorder already uses.
        var currentRecorder = Teltazo.VPGATopLevelObjects.Diagnostics.DiagnosticSessionRecorder.Current;
        currentRecorder?.SetRecordingMode(recordingMode);
      }

      m_memoryStreamRecording = memory;
      m_diskRecording = disk;

      // The static event fires only for the active instance, after both fields hold their new
      // values.
      if (isCurrentMachineSettings)
      {
        RecordingOptionsChanged?.Invoke();
      }
    }

    #region Licensing Info

    public bool MemoryStreamRecording
    {
      get => m_memoryStreamRecording;
      // Passes the current disk flag along so changing memory recording keeps disk recording as it
      // was.
      set => SetScriptRecordingOptions(value, m_diskRecording);
    }
    private bool m_memoryStreamRecording = true;

    /// <summary>
    /// Derived from the two stored flags, so it is excluded from XML serialization to avoid a
    /// second, conflicting copy of the same state.
    /// </summary>
    [XmlIgnore]
    public Teltazo.VPGATopLevelObjects.Diagnostics.DiagnosticRecordingMode ScriptRecordingMode =>
      (m_memoryStreamRecording ? Teltazo.VPGATopLevelObjects.Diagnostics.DiagnosticRecordingMode.MemoryStream : Teltazo.VPGATopLevelObjects.Diagnostics.DiagnosticRecordingMode.None) |
      (m_diskRecording ? Teltazo.VPGATopLevelObjects.Diagnostics.DiagnosticRecordingMode.Disk : Teltazo.VPGATopLevelObjects.Diagnostics.DiagnosticRecordingMode.None);

    /// <summary>
    /// Maps one edition to its single product flag; an unrecognized edition gives NoProducts, which
    /// no product check accepts.
    /// </summary>
    public static PlatformSettings.StandaloneProductBitFlags GetProductsForEdition(PowerSurfacingEdition edition)
    {
      PlatformSettings.StandaloneProductBitFlags products;
      switch (edition)
      {
        case PowerSurfacingEdition.Viz:
          products = PlatformSettings.StandaloneProductBitFlags.PowerSurfacingViz;
          break;
        case PowerSurfacingEdition.Studio:
          products = PlatformSettings.StandaloneProductBitFlags.PowerSurfacingStudio;
          break;
        case PowerSurfacingEdition.StudioRE:
          products = PlatformSettings.StandaloneProductBitFlags.PowerSurfacingREStudio;
          break;
        default:
          products = PlatformSettings.StandaloneProductBitFlags.NoProducts;
          break;
      }

      return products;
    }

    [Category("UI")]
    private PlatformSettings.StandaloneProductBitFlags m_products;

    public PlatformSettings.StandaloneProductBitFlags Products
    {
      get => m_products;
      set => m_products = value;
    }
    /// <summary>
    /// True when any bit is shared, so testing a combination of flags passes if even one of the
    /// products is licensed. NoProducts always gives false.
    /// </summary>
    public bool IsProductLicensed(PlatformSettings.StandaloneProductBitFlags productToTest) => (Products & productToTest) > 0;

    public bool IsDemoVersion { get; set; } = false;
    #endregion Licensing Info

    public IwUnits Units
    {
      get => m_units;
      set => m_units = value;
    }

    /// <summary>
    /// The AI Connection switch: whether the MCP bridge may edit the model (it answers reads
    /// either way) and whether its tunnel may run.
    /// </summary>
    public bool McpEnabled { get; set; }

    /// <summary>
    /// The last status line the MCP bridge reported for the settings window; not saved.
    /// </summary>
    [XmlIgnore]
    public string McpStatus { get; set; } = "Stopped";
  }
}
