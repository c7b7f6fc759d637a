namespace Teltazo.AvaloniaUI;

using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Teltazo.SolidsSharp.Core;
using Covs = Teltazo.VPGATopLevelObjects;

/// <summary>
/// Avalonia replacement for the WPF GraphicsToolbarWindow. Hosts the viewport
/// toolbar (render, views, shading popups, edit bar).
/// </summary>
public partial class WpfGraphicsToolbarWindow : ApplicationWindow
{
    /// <summary>
    /// The viewport control the toolbar floats over; null until AttachToViewport is called.
    /// </summary>
    private Control m_viewportHost;

    public WpfGraphicsToolbarWindow()
    {
        InitializeComponent();
        RefreshDisplayPopupIcon();
    }

    /// <summary>
    /// Remembers the viewport the toolbar belongs to; ShowForViewport places the toolbar over its
    /// top-left corner.
    /// </summary>
    public void AttachToViewport(Control viewportHost)
    {
        m_viewportHost = viewportHost;
    }

    /// <summary>
    /// Shows the toolbar owned by the viewport's window, at the viewport's top-left corner, and
    /// keeps it there while that window moves or the viewport changes size.
    /// </summary>
    public void ShowForViewport()
    {
        if (TopLevel.GetTopLevel(m_viewportHost) is Window owner)
        {
            owner.PositionChanged += (_, _) => PlaceOverViewport();
            m_viewportHost.SizeChanged += (_, _) => PlaceOverViewport();
            Show(owner);
            PlaceOverViewport();
            return;
        }
        Show();
    }

    private void PlaceOverViewport()
    {
        // A closed toolbar stays subscribed to its owner's moves; it is no longer placed.
        if (!IsVisible || m_viewportHost == null || TopLevel.GetTopLevel(m_viewportHost) == null)
            return;
        Position = Avalonia.VisualExtensions.PointToScreen(m_viewportHost, new Avalonia.Point(4, 4));
    }

    /// <summary>
    /// Every object visible in the scene tree, plus the object being edited (which the tree may
    /// hide). The caller disposes the list; the objects themselves stay alive.
    /// </summary>
    internal static IwTArray<Covs.AbsGeometricObject> GetSceneObjectsToShade()
    {
        IwTArray<Covs.AbsGeometricObject> objects = new IwTArray<Covs.AbsGeometricObject>();
        Covs.GraphicObjContainer container = Covs.Global.OpenContext?.GraphicObjContainer;
        if (container == null)
            return objects;
        foreach (Covs.AbsGeometricObject geomObject in container.GetVisibleGeomObjectsInTree(false))
            if (geomObject != null)
                objects.Add(geomObject);
        if (container.EditObject != null && !objects.Contains(container.EditObject))
            objects.Add(container.EditObject);
        return objects;
    }

    /// <summary>
    /// While an object is being edited only that object is shaded; otherwise every object of the
    /// scene.
    /// </summary>
    private IwTArray<Covs.AbsGeometricObject> GetObjectsToShade()
    {
        if (Covs.Global.CurrentEditingObject is Covs.AbsGeometricObject editObject)
        {
            IwTArray<Covs.AbsGeometricObject> objects = new IwTArray<Covs.AbsGeometricObject>();
            objects.Add(editObject);
            return objects;
        }
        return GetSceneObjectsToShade();
    }

    /// <summary>
    /// Closes the side windows that the curvature, distance and draft-angle shaders open.
    /// </summary>
    private static void CloseAllExtraShaderWindows()
    {
        GlobalCore.UICallback.CloseCurvatureDisplayWindow();
        GlobalCore.UICallback.CloseDistanceDisplayWindow();
        GlobalCore.UICallback.CloseDraftAnalysisDisplayWindow();
    }

    /// <summary>
    /// Shows the chosen entry on the display button, so the button names the shading in use.
    /// </summary>
    private void SetDisplayPopupIcon(ContentControl item, string name)
    {
        DisplayButton.Content = item?.Content ?? name;
        ToolTip.SetTip(DisplayButton, name);
    }

    /// <summary>
    /// Sets the display button from the shading of the scene's first object; styles without an
    /// entry of their own (clay, chrome) leave the button as it is.
    /// </summary>
    internal void RefreshDisplayPopupIcon()
    {
        using var objectList = GetSceneObjectsToShade();
        if (objectList.Size == 0)
            return;
        switch (objectList[0].ShaderDisplay)
        {
            case Covs.ShaderDisplayStyle.Default: SetDisplayPopupIcon(DefaultShader, "Default Shader"); break;
            case Covs.ShaderDisplayStyle.Phong: SetDisplayPopupIcon(PhoneShader, "Phong Shader"); break;
            case Covs.ShaderDisplayStyle.Zebra: SetDisplayPopupIcon(ZebraShader, "Zebra Shader"); break;
            case Covs.ShaderDisplayStyle.Curvature: SetDisplayPopupIcon(CurvatureShader, "Curvature Shader"); break;
            case Covs.ShaderDisplayStyle.Distance: SetDisplayPopupIcon(DistanceShader, "Distance Shader"); break;
            case Covs.ShaderDisplayStyle.OrenNayerMaterials: SetDisplayPopupIcon(OrenNayerMaterialsShader, "Oren-Nayer materials"); break;
            case Covs.ShaderDisplayStyle.Normal: SetDisplayPopupIcon(NormalShader, "Normal Shader"); break;
            case Covs.ShaderDisplayStyle.VertexNormalLines: SetDisplayPopupIcon(VertexNormalLinesShader, "Oren-Nayer + Vertex Normals"); break;
            case Covs.ShaderDisplayStyle.Cavity: SetDisplayPopupIcon(CavityShader, "Cavity Shader"); break;
            case Covs.ShaderDisplayStyle.HDRI: SetDisplayPopupIcon(HDRIShader, "HDRI Shader"); break;
        }
    }

    /// <summary>
    /// Applies the given shader to every suitable object in the open graphics
    /// container, then refreshes the display popup icon in every open window.
    /// </summary>
    internal static void SetSceneShaderDisplay(Covs.ShaderDisplayStyle shaderDisplay)
    {
        // The list is disposable, so the using declaration releases it once every object has been
        // shaded.
        using var objectList = GetSceneObjectsToShade();
        foreach (var geomObject in objectList)
            SetShaderDisplay(geomObject, shaderDisplay);
        // refresh the icons in every open graphics-toolbar window
        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime lifetimeAll)
            foreach (var window in lifetimeAll.Windows.OfType<WpfGraphicsToolbarWindow>())
                window.RefreshDisplayPopupIcon();
    }

    /// <summary>
    /// Handler for <see cref="ViewportEffectsButton"/>.
    /// </summary>
    public void ViewportEffects_Click(object? sender, RoutedEventArgs e)
    {
        // Only one popup should be open at a time, so the sibling popups close first.
        DisplayPopup.Close();
        ViewsPopup.Close();
        // Use deferred action to ensure popup shows correctly
        Dispatcher.UIThread.Post(() => { ViewportEffectsPopup.Show(ViewportEffectsButton); });
    }

    /// <summary>
    /// Handler for <see cref="DefaultShader"/>.
    /// </summary>
    public void DefaultShader_Click(object? sender, RoutedEventArgs e)
    {
        // Any open side window from another shader, such as the curvature display window, is
        // closed before the new shader takes effect.
        CloseAllExtraShaderWindows();
        foreach (var geomObject in GetObjectsToShade())
            SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.Phong);
        SetDisplayPopupIcon(DefaultShader, "Default Shader");
        DisplayPopup.Close();
        // The repaint is issued twice here and in DistanceShader_Click, while the other shaders
        // repaint once.
        Covs.Global.RepaintAllViews();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Applies the white ambient shader to the objects to shade.
    /// </summary>
    public void WhiteAmbientShader_Click(object? sender, RoutedEventArgs e)
    {
        CloseAllExtraShaderWindows();
        foreach (var geomObject in GetObjectsToShade())
            SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.Phong);
        // The icon is set on the effects button, not on a shader entry, and the text names ambient
        // occlusion rather than the white ambient shader.
        SetDisplayPopupIcon(ViewportEffectsButton, "Ambient Occlusion");
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Handler for <see cref="ZebraShader"/>.
    /// </summary>
    public void ZebraShader_Click(object? sender, RoutedEventArgs e)
    {
        // Zebra, curvature and distance shading turn ambient occlusion off first; the other
        // shaders leave the setting as it is.
        Covs.Global.PlatformSettings.ViewportEffects.AmbientOcclusionMode = OpenGL.ViewportAmbientOcclusionMode.Off;
        CloseAllExtraShaderWindows();
        foreach (var geomObject in GetObjectsToShade())
            SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.Zebra);
        SetDisplayPopupIcon(ZebraShader, "Zebra Shader");
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Handler for <see cref="CurvatureShader"/>.
    /// </summary>
    public void CurvatureShader_Click(object? sender, RoutedEventArgs e)
    {
        Covs.Global.PlatformSettings.ViewportEffects.AmbientOcclusionMode = OpenGL.ViewportAmbientOcclusionMode.Off;
        CloseAllExtraShaderWindows();
        foreach (var geomObject in GetObjectsToShade())
            SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.Curvature);
        SetDisplayPopupIcon(CurvatureShader, "Curvature Shader");
        // The curvature shader opens its own settings window after shading, and the next shader
        // choice closes it through CloseAllExtraShaderWindows.
        GlobalCore.UICallback.LoadCurvatureDisplayWindow();
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Handler for <see cref="DistanceShader"/>.
    /// </summary>
    public void DistanceShader_Click(object? sender, RoutedEventArgs e)
    {
        Covs.Global.PlatformSettings.ViewportEffects.AmbientOcclusionMode = OpenGL.ViewportAmbientOcclusionMode.Off;
        CloseAllExtraShaderWindows();
        // Distance shading is applied only to B-rep objects; other objects keep their current
        // shader.
        foreach (var geomObject in GetObjectsToShade())
            if (geomObject is Covs.VPGABrepObject)
                SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.Distance);
        SetDisplayPopupIcon(DistanceShader, "Distance Shader");
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Handler for <see cref="PhoneShader"/>.
    /// </summary>
    public void PhongShader_Click(object? sender, RoutedEventArgs e)
    {
        CloseAllExtraShaderWindows();
        foreach (var geomObject in GetObjectsToShade())
            SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.Phong);
        SetDisplayPopupIcon(PhoneShader, "Phong Shader");
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Handler for <see cref="OrenNayerMaterialsShader"/>.
    /// </summary>
    public void OrenNayerMaterialsShader_Click(object? sender, RoutedEventArgs e)
    {
        CloseAllExtraShaderWindows();
        // Unlike the other shaders, this one covers every object in the scene through
        // SetSceneShaderDisplay rather than GetObjectsToShade.
        SetSceneShaderDisplay(Covs.ShaderDisplayStyle.OrenNayerMaterials);
        SetDisplayPopupIcon(OrenNayerMaterialsShader, "Oren-Nayer materials");
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Handler for <see cref="NormalShader"/>.
    /// </summary>
    public void NormalShader_Click(object? sender, RoutedEventArgs e)
    {
        CloseAllExtraShaderWindows();
        foreach (var geomObject in GetObjectsToShade())
            SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.Normal);
        SetDisplayPopupIcon(NormalShader, "Normal Shader");
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Handler for <see cref="VertexNormalLinesShader"/>.
    /// </summary>
    public void VertexNormalLinesShader_Click(object? sender, RoutedEventArgs e)
    {
        CloseAllExtraShaderWindows();
        foreach (var geomObject in GetObjectsToShade())
            SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.VertexNormalLines);
        SetDisplayPopupIcon(VertexNormalLinesShader, "Oren-Nayer + Vertex Normals");
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Handler for <see cref="CavityShader"/>.
    /// </summary>
    public void CavityShader_Click(object? sender, RoutedEventArgs e)
    {
        CloseAllExtraShaderWindows();
        foreach (var geomObject in GetObjectsToShade())
            SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.Cavity);
        SetDisplayPopupIcon(CavityShader, "Cavity Shader");
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Handler for <see cref="HDRIShader"/>.
    /// </summary>
    public void HDRIShader_Click(object? sender, RoutedEventArgs e)
    {
        CloseAllExtraShaderWindows();
        foreach (var geomObject in GetObjectsToShade())
            SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.HDRI);
        SetDisplayPopupIcon(HDRIShader, "HDRI Shader");
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Handler for <see cref="HDRISettings"/>.
    /// </summary>
    public void HDRISettings_Click(object? sender, RoutedEventArgs e)
    {
        GlobalCore.UICallback.ToggleHDRISettingsWindow();
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Applies the clay shader to the objects to shade.
    /// </summary>
    public void ClayShader_Click(object? sender, RoutedEventArgs e)
    {
        // Clay and chrome leave the popup icon unchanged.
        CloseAllExtraShaderWindows();
        foreach (var geomObject in GetObjectsToShade())
            SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.Clay);
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Applies the chrome shader to the objects to shade.
    /// </summary>
    public void ChromeShader_Click(object? sender, RoutedEventArgs e)
    {
        CloseAllExtraShaderWindows();
        foreach (var geomObject in GetObjectsToShade())
            SetShaderDisplay(geomObject, Covs.ShaderDisplayStyle.Chrome);
        DisplayPopup.Close();
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Sets the shader of a single object and invalidates it when the shader changes.
    /// </summary>
    private static void SetShaderDisplay(Covs.AbsGeometricObject graphicObject, Covs.ShaderDisplayStyle shaderDisplay)
    {
        // Skipping an unchanged shader avoids invalidating graphics, which would force the object
        // to be rebuilt for nothing.
        if (graphicObject.ShaderDisplay == shaderDisplay)
            return;
        graphicObject.ShaderDisplay = shaderDisplay;
        graphicObject.Invalidate(ValidationTypes.AllGraphics);
    }

    /// <summary>
    /// Handler for <see cref="ZoomAllButton"/>.
    /// </summary>
    public void ZoomAll_Click(object? sender, RoutedEventArgs e)
    {
        UISubDModelingCommands.zoomAllRibbonCmd_Execute(null, null);
        // Zoom-all is a one-shot action, so the toggle is unchecked at once to keep it from
        // looking latched.
        ZoomAllButton.IsChecked = false;
    }

    /// <summary>
    /// Handler for <see cref="UpdateKeyshot"/>.
    /// </summary>
    public void UpdateKeyshot_Click(object? sender, RoutedEventArgs e)
    {
        UISubdApplicationCommands.KeyShotUpdate(null, null);
    }

    /// <summary>
    /// Handler for <see cref="UpdateKeyshotCamera"/>.
    /// </summary>
    public void UpdateKeyshotCamera_Click(object? sender, RoutedEventArgs e)
    {
        UISubdApplicationCommands.KeyShotUpdateView(null, null);
    }

    /// <summary>
    /// Handler for <see cref="GetKeyshotCamera"/>.
    /// </summary>
    public void GetKeyshotCamera_Click(object? sender, RoutedEventArgs e)
    {
        UISubdApplicationCommands.KeyShotGetView(null, null);
    }

    /// <summary>
    /// Handler for <see cref="CancelEditing"/>.
    /// </summary>
    public void CancelEditing_Click(object? sender, RoutedEventArgs e)
    {
        // With more than one command mode stacked, cancel acts on the innermost mode first and
        // returns, so one click undoes one level; the edit object itself is only cancelled once
        // the stack is down to its base mode.
        if (Covs.Global.CommandModeController.CommandStackCount > 1)
        {
            var topLevelCommandMode = Covs.Global.CommandModeController.CurrentCommandMode;
            // A distributor owns its object's own mode stack; only pop it when that inner stack
            // holds more than its base mode, otherwise fall through to cancelling the whole edit.
            if (topLevelCommandMode is Covs.VPGACommandModeDistributor genDist)
            {
                if (genDist.GeomObject.CommandModeManager.CommandModeStack.Count > 1)
                {
                    // The two false arguments keep this pop from accepting or cancelling anything
                    // beyond the top mode; a repaint is needed because the pop alone does not
                    // redraw.
                    Covs.Global.CommandModeController.PopCommandMode(false, false);
                    Covs.Global.RepaintAllViews();
                    return;
                }
            }
            else
            {
                // A mode that cannot execute is left on the stack and the click falls through to
                // the edit-object check below.
                if (topLevelCommandMode.CanExecuteCommand())
                {
                    topLevelCommandMode.CancelAndPopCommandMode();
                    return;
                }
            }
        }
        if (Covs.Global.CurrentEditingObject != null)
        {
            // Cancelling discards every edit made on the object, so the user must confirm;
            // answering no leaves the edit running.
            if (!GlobalCore.UICallback.DisplayQuestionMessage(
                    "Are you sure you want to cancel the edit and lose all edits?", "Nothing"))
                return;
            // True marks the end of editing as a cancel; EndEditing_Click passes false to keep the
            // edits.
            GlobalCore.UICallback.EndEditing(true);
        }
    }

    /// <summary>
    /// Handler for <see cref="EndEditing"/>.
    /// </summary>
    public void EndEditing_Click(object? sender, RoutedEventArgs e)
    {
        // Mirrors CancelEditing_Click level by level, but accepts the top mode instead of
        // cancelling it; keep the two handlers' stack checks in step.
        if (Covs.Global.CommandModeController.CommandStackCount > 1)
        {
            var topLevelCommandMode = Covs.Global.CommandModeController.CurrentCommandMode;
            if (topLevelCommandMode is Covs.VPGACommandModeDistributor genDist)
            {
                if (genDist.GeomObject.CommandModeManager.CommandModeStack.Count > 1)
                {
                    Covs.Global.CommandModeController.PopCommandMode(false, false);
                    Covs.Global.RepaintAllViews();
                    return;
                }
            }
            else
            {
                if (topLevelCommandMode.CanExecuteCommand())
                {
                    topLevelCommandMode.AcceptAndPopCommandMode();
                    return;
                }
            }
        }
        // Accepting asks for no confirmation because no work is lost.
        if (Covs.Global.CurrentEditingObject != null)
            GlobalCore.UICallback.EndEditing(false);
    }

    /// <summary>
    /// Handler for <see cref="IsoView"/>.
    /// </summary>
    public void IsoView_Click(object? sender, RoutedEventArgs e)
    {
        ViewsPopup.Close();
        Covs.Global.ActiveViewport.SetPredefinedView(Covs.PredefinedViews.Iso);
    }

    /// <summary>
    /// Handler for <see cref="ViewToSelected"/>.
    /// </summary>
    public void ViewToSelected_Click(object? sender, RoutedEventArgs e)
    {
        ViewsPopup.Close();
        GlobalCore.UICallback.ClearContextMenu(false);
        Covs.Global.ActiveViewport.ViewToSelected();
    }

    /// <summary>
    /// Handler for <see cref="FrontView"/>.
    /// </summary>
    public void FrontView_Click(object? sender, RoutedEventArgs e)
    {
        ViewsPopup.Close();
        Covs.Global.ActiveViewport.SetPredefinedView(Covs.PredefinedViews.Front);
    }

    /// <summary>
    /// Handler for <see cref="TopView"/>.
    /// </summary>
    public void TopView_Click(object? sender, RoutedEventArgs e)
    {
        ViewsPopup.Close();
        Covs.Global.ActiveViewport.SetPredefinedView(Covs.PredefinedViews.Top);
    }

    /// <summary>
    /// Handler for <see cref="RightView"/>.
    /// </summary>
    public void RightView_Click(object? sender, RoutedEventArgs e)
    {
        ViewsPopup.Close();
        Covs.Global.ActiveViewport.SetPredefinedView(Covs.PredefinedViews.Right);
    }

    /// <summary>
    /// Handler for <see cref="PerspectiveView"/>.
    /// </summary>
    public void PerspectiveView_Click(object? sender, RoutedEventArgs e)
    {
        ViewsPopup.Close();
        Covs.Global.ActiveViewport.TogglePerspective();
    }

    /// <summary>
    /// Handler for <see cref="BackView"/>.
    /// </summary>
    public void BackView_Click(object? sender, RoutedEventArgs e)
    {
        ViewsPopup.Close();
        Covs.Global.ActiveViewport.SetPredefinedView(Covs.PredefinedViews.Back);
    }

    /// <summary>
    /// Handler for <see cref="BottomView"/>.
    /// </summary>
    public void BottomView_Click(object? sender, RoutedEventArgs e)
    {
        ViewsPopup.Close();
        Covs.Global.ActiveViewport.SetPredefinedView(Covs.PredefinedViews.Bottom);
    }

    /// <summary>
    /// Handler for <see cref="LeftView"/>.
    /// </summary>
    public void LeftView_Click(object? sender, RoutedEventArgs e)
    {
        ViewsPopup.Close();
        Covs.Global.ActiveViewport.SetPredefinedView(Covs.PredefinedViews.Left);
    }

    /// <summary>
    /// Handler for <see cref="ClosestView"/>.
    /// </summary>
    public void ClosestView_Click(object? sender, RoutedEventArgs e)
    {
        ViewsPopup.Close();
        // While a sketch is being edited, the closest view lines up with the sketch plane's axes
        // and keeps the camera origin; otherwise the viewport snaps to the nearest parallel view.
        if (Covs.Global.CurrentEditingObject is Covs.VPGASketchObject sketchObj)
        {
            var firstPlace = sketchObj.Sketch.SketchPlane;
            var tempPlace = Covs.Global.ActiveViewport.Camera.CameraPlacement;
            var newPlace = new IwAxis2Placement(tempPlace.Origin, firstPlace.XAxis, firstPlace.YAxis);
            Covs.Global.ActiveViewport.Camera.CameraPlacement = newPlace;
            Covs.Global.ActiveViewport.Zoom(true, false);
        }
        else
            Covs.Global.ActiveViewport.ClosestParallel();
        // Unchecked straight away because this is a one-shot command, not a state.
        ClosestView.IsChecked = false;
        Covs.Global.RepaintAllViews();
    }

    /// <summary>
    /// Handler for <see cref="Section"/>.
    /// </summary>
    public void Section_Click(object? sender, RoutedEventArgs e)
    {
        // Section toggles: a second click only clears the flag, with no command mode pushed.
        if (Covs.Global.OpenContext!.GraphicObjContainer!.SectioningActive)
            Covs.Global.OpenContext.GraphicObjContainer.SectioningActive = false;
        else
        {
            // Only the objects visible in the tree at the time of the click are handed to the
            // section command.
            var getCenterCmd = new Covs.SectionObjectsCmdMode(Covs.Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false));
            // The flag is set before the mode is pushed, so the mode starts with sectioning
            // already active.
            Covs.Global.OpenContext.GraphicObjContainer.SectioningActive = true;
            Covs.Global.CommandModeController.PushCommandMode(getCenterCmd);
        }
    }

    /// <summary>
    /// Handler for <see cref="SetRotationCenter"/>.
    /// </summary>
    public void SetRotationCenter_Click(object? sender, RoutedEventArgs e)
    {
        // A second click while the rotation-centre mode is already on top does not stack another
        // copy.
        if (Covs.Global.CommandModeController.CurrentCommandMode is Covs.CenterViewCommandMode)
        {
            // leave it alone...
        }
        else
        {
            var getCenterCmd = new Covs.CenterViewCommandMode();
            Covs.Global.CommandModeController.PushCommandMode(getCenterCmd);
        }
        SetRotationCenter.IsChecked = false;
    }
}
