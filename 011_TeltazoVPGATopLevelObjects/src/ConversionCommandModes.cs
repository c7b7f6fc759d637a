/*
 * Command modes that drive conversions between SubD, mesh and Brep objects, and the quad-wrap
 * commands, through a property grid. The abstract base prepares the inputs when a mode begins. It
 * swaps visibility and selection between inputs and results as the preview is turned on or off. On
 * end it either cancels the command, or runs it if needed, accepts it and selects its results.
 * Each subclass exposes CurrentCommand through a typed property and either reopens an existing
 * command for editing or creates a new one in the open context's graphic container. Where a
 * subclass has options, it pushes them into the command and resends the command only while the
 * preview is on.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

public abstract class AbstractConversionCommandMode : AbstractTopLevelCommandMode
{
    public override void BeginMode()
    {
        base.BeginMode();
        // Repainting stays off while visibility and parameters change, and the finally block turns
        // it back on even if a step throws.
        GlobalCore.RepaintAllViewsDisabled = true;
        try
        {
            // Preview starts off, so setters and handlers that check PreviewCommand push loaded
            // defaults into the command without resending it.
            PreviewCommand = false;
            if (CurrentTopLevelCommand == null)
            {
                IwAssert.Fails();
            }

            // Inputs start visible; PreviewCommandOn hides them and PreviewCommandOff shows them
            // again.
            foreach (var obj in CurrentTopLevelCommand!.GetInputGeometryObjects())
            {
                obj.IsNodeVisible = true;
            }

            // Fills this mode's parameter properties from the stored default table; where those
            // setters raise PropertyChanged, the change also reaches the subscribed handlers.
            GlobalCore.LoadAllParametersFromDefaultTable(this);
        }
        finally
        {
            GlobalCore.RepaintAllViewsDisabled = false;
        }
    }

    public override void EndMode(bool cancelCommand = false)
    {
        // On cancel, a command being edited has its edits dropped and is rolled forward, while a
        // new command has its inputs added back to the selection and is disposed. The return means
        // none of the accept steps below run.
        if (cancelCommand)
        {
            if (CurrentTopLevelCommand.AreEditingExistingCommand)
            {
                CurrentTopLevelCommand.CancelEditing();
                CurrentTopLevelCommand.RollForward();
            }
            else
            {
                var inputObjs = CurrentTopLevelCommand.GetInputGeometryObjects();
                Global.OpenContext.ObjectExec.Select(inputObjs, SelectAction.AddToSelectionList);
                CurrentTopLevelCommand.Dispose();
            }

            return;
        }

        // Without a preview, the command has not run yet, so it is run and its results shown in
        // place of the inputs, as the preview does, before it is accepted.
        if (!PreviewCommand)
        {
            PreviewCommandOn();
        }

        // Dependents are told to invalidate before the edit is accepted, and the property grid is
        // cleared so it no longer shows this mode.
        CurrentTopLevelCommand.NotifyForward(Notification.InvalidateAll);
        CurrentTopLevelCommand.AcceptEditing();
        GlobalCore.UICallback.SetPropertyGridObject(null!);
        var resultObjs = GetResultObjects();
        // Result graphics are built with a progress display before the results are selected and
        // the views repainted.
        AbsGeometricObject.UpdateGraphicCachesWithProgress(resultObjs, "Conversion Graphics Creation");
        Global.OpenContext.ObjectExec.Select(resultObjs, SelectAction.AddToSelectionList);
        base.EndMode();
        Global.RepaintAllViews();
    }

    public override void PreviewCommandOn()
    {
        // Geometry, graphics and sub-object selection are invalidated before Send, so the command
        // is sent from fresh state rather than from earlier results.
        CurrentTopLevelCommand.Invalidate(ValidationTypes.Geometry | ValidationTypes.AllGraphics |
                                          ValidationTypes.SubObjectSelection);
        CurrentTopLevelCommand.Send();
        // Results replace the inputs on screen: inputs are hidden, and results are shown and added
        // to the selection.
        foreach (var inTopLevelObj in CurrentTopLevelCommand.GetInputGeometryObjects())
        {
            inTopLevelObj.IsNodeVisible = false;
        }

        var resultObjs = GetResultObjects();
        foreach (var resultObj in resultObjs)
        {
            resultObj.IsNodeVisible = true;
        }

        Global.OpenContext.ObjectExec.Select(resultObjs, SelectAction.AddToSelectionList);
        Global.RepaintAllViews();
    }

    public override void PreviewCommandOff()
    {
        // Reverses PreviewCommandOn without resending: inputs are shown, results hidden, and
        // inputs selected.
        var inTopLevelObjs = CurrentTopLevelCommand.GetInputGeometryObjects();
        foreach (var inTopLevelObj in inTopLevelObjs)
        {
            inTopLevelObj.IsNodeVisible = true;
        }

        var resultObjs = GetResultObjects();
        foreach (var resultObj in resultObjs)
        {
            resultObj.IsNodeVisible = false;
        }

        Global.OpenContext.ObjectExec.Select(inTopLevelObjs, SelectAction.AddToSelectionList);
        Global.RepaintAllViews();
    }

    /// <summary>
    /// The command's results: its geometric children, and the objects it made under containers of
    /// their own and holds as outputs (Mesh To SubD, SubD To Mesh, Brep To Mesh, Brep To SubD, the
    /// quad wraps).
    /// </summary>
    private IwTArray<AbsGeometricObject> GetResultObjects()
    {
        var resultObjs = CurrentTopLevelCommand.GetResultingGeometryObjects();
        // Outputs that are not geometric objects are skipped, and AddUnique keeps an output that
        // is also a child from appearing twice.
        foreach (var output in CurrentTopLevelCommand.GetOutputs())
        {
            if (output is AbsGeometricObject resultObj)
                resultObjs.AddUnique(resultObj);
        }
        return resultObjs;
    }

    /// <summary>
    /// No argument is passed to the base; each subclass sets CurrentCommand in its own constructor.
    /// </summary>
    protected AbstractConversionCommandMode() : base(null)
    {
    }
}

public class SubDToMeshCmdMode : AbstractConversionCommandMode
{
    public SubDToMeshCmd SubDToMesh
    {
        // Yields null when CurrentCommand is some other command type; the ! only silences the
        // nullable warning.
        get => (CurrentCommand as SubDToMeshCmd)!;
        set => CurrentCommand = value;
    }

    [DialogDefaultable]
    public bool UseSubdivision
    {
        get => SubDToMesh.ConvertSubDMesh;
        // Without a preview, the new value waits in the command until EndMode turns the preview on
        // and sends it.
        set
        {
            SubDToMesh.ConvertSubDMesh = value;
            if (PreviewCommand)
            {
                SubDToMesh.Send();
                Global.RepaintAllViews();
            }
        }
    }

    [DialogDefaultable]
    public bool FlipNormals
    {
        get => SubDToMesh.FlipNormals;
        set
        {
            SubDToMesh.FlipNormals = value;
            if (PreviewCommand)
            {
                SubDToMesh.Send();
                Global.RepaintAllViews();
            }
        }
    }

    /// <summary>
    /// One of the two arguments is needed: an existing command is reopened for editing, and
    /// otherwise a new one is built from subdObjs.
    /// </summary>
    public SubDToMeshCmdMode(IwTArray<VPGASubDObject>? subdObjs,
        SubDToMeshCmd? optExistingBrepFromSubDCommand)
    {
        SubDToMesh = optExistingBrepFromSubDCommand!;
        if (SubDToMesh != null)
        {
            SubDToMesh.StartEditing();
        }
        else
        {
            SubDToMesh = new SubDToMeshCmd(Global.OpenContext.GraphicObjContainer,
                subdObjs!);
        }

        PropertyChanged += OnCommandPropChange;
    }

    /// <summary>
    /// Only repaints; this mode resends from its property setters instead.
    /// </summary>
    public override void UpdateMyCommandByForce()
    {
        Global.RepaintAllViews();
    }

    public override void PauseMode()
    {
        // Only posts an assertion message; nothing else happens on pause.
        IwAssert.Message("Pause Mode");
    }

    public override void BeginMode()
    {
        base.BeginMode();
        // The mode itself becomes the property grid object, so its public properties are what the
        // grid edits.
        GlobalCore.UICallback.SetPropertyGridObject(this);
    }

    public override string ToString()
    {
        return "SubD to Mesh Command Mode";
    }
}

public class QuadWrapHardSurfaceCmdMode : AbstractConversionCommandMode
{
    /// <summary>
    /// Dialog values kept by the mode; OnPropertyChange, UpdateMyCommandByForce and BeginMode copy
    /// them into the command.
    /// </summary>
    protected bool m_NotASolid = false;
    protected bool m_CreateRevEngSubD = true;
    protected double m_QuadWrapSizePercentage = .5;

    public QuadWrapHardSurfaceCmd QuadWrapHardSurface
    {
        get => (CurrentCommand as QuadWrapHardSurfaceCmd)!;
        set => CurrentCommand = value;
    }

    [DialogDefaultable]
    public bool CreateRevEngSubD
    {
        get => m_CreateRevEngSubD;
        set
        {
            // Each setter notifies even when the value is unchanged, so the handler copies values
            // and forces an update anyway.
            m_CreateRevEngSubD = value;
            NotifyPropertyChanged(nameof(CreateRevEngSubD));
        }
    }

    [DialogDefaultable]
    public bool NotASolid
    {
        get => m_NotASolid;
        set
        {
            m_NotASolid = value;
            NotifyPropertyChanged(nameof(NotASolid));
        }
    }

    [DialogDefaultable]
    public double QuadWrapSizePercentage
    {
        get => m_QuadWrapSizePercentage;
        set
        {
            // The clamp runs after the change test, so with .05 stored, setting .01 still clamps
            // to .05 and raises a notification.
            if (m_QuadWrapSizePercentage != value)
            {
                if (value < .05)
                    value = .05;
                m_QuadWrapSizePercentage = value;
                NotifyPropertyChanged(nameof(QuadWrapSizePercentage));
            }
        }
    }

    public QuadWrapHardSurfaceCmdMode(IwTArray<VPGASubDObject>? meshObjs,
        QuadWrapHardSurfaceCmd? optExistingBrepFromSubDCommand)
    {
        // When no existing command is given, the property reads back null and a new command is
        // created.
        QuadWrapHardSurface = optExistingBrepFromSubDCommand!;
        if (QuadWrapHardSurface == null)
        {
            QuadWrapHardSurface = new QuadWrapHardSurfaceCmd(
                Global.OpenContext.GraphicObjContainer,
                meshObjs!);
            var defaultValues = new Dictionary<string, object>
            {
                { "QuadWrapHardSurfaceCmd.QuadSizePercentage", 3 },
                { "QuadWrapHardSurfaceCmd.CreateRevEndSubD", true }
            };
            // These setters run before PropertyChanged is subscribed, so OnPropertyChange does not
            // fire here; BeginMode copies the values into the command.
            var quadSize = GlobalCore.GetCommandDialogDefaultValue("QuadWrapHardSurfaceCmd.QuadSizePercentage");
            if (quadSize != null)
            {
                QuadWrapSizePercentage = (double)quadSize;
            }

            var createRevSubD = GlobalCore.GetCommandDialogDefaultValue("QuadWrapHardSurfaceCmd.CreateRevEndSubD");
            if (createRevSubD != null)
            {
                CreateRevEngSubD = (bool)createRevSubD;
            }
        }
        else
        {
            // For an existing command the fields are written directly, skipping the clamp and the
            // notifications, so the dialog starts from the command's own values.
            m_CreateRevEngSubD = optExistingBrepFromSubDCommand!.CreateRevEngSubD;
            m_QuadWrapSizePercentage = optExistingBrepFromSubDCommand.QuadWrapPercentage.PercentValue;
            QuadWrapHardSurface.StartEditing();
        }

        PropertyChanged += OnPropertyChange;
    }

    public void OnPropertyChange(object? sender, PropertyChangedEventArgs propChangeArg)
    {
        // Any of these names copies both dialog values into the command before the forced update.
        if (propChangeArg.PropertyName == "QuadWrapSizePercentage" || propChangeArg.PropertyName == "CreateRevEngSubD"
                                                                   || propChangeArg.PropertyName ==
                                                                   "QuadWrapRefinements")
        {
            QuadWrapHardSurface.CreateRevEngSubD = CreateRevEngSubD;
            QuadWrapHardSurface.QuadWrapPercentage = new Percent(QuadWrapSizePercentage);
            UpdateMyCommandByForce();
        }
    }

    public override void SaveParametersAsDefault()
    {
        GlobalCore.AddCommandDialogDefault("QuadWrapHardSurfaceCmd.QuadSizePercentage", QuadWrapSizePercentage);
        GlobalCore.AddCommandDialogDefault("QuadWrapHardSurfaceCmd.CreateRevEndSubD", CreateRevEngSubD);
    }

    public override void UpdateMyCommandByForce()
    {
        if (PreviewCommand)
        {
            QuadWrapHardSurface.CreateRevEngSubD = CreateRevEngSubD;
            QuadWrapHardSurface.QuadWrapPercentage = new Percent(QuadWrapSizePercentage);
            // UI actions are off around Send and NotifyForward, and the finally block turns them
            // back on even if the command throws.
            Global.CommandModeController.UIActionsTurnedOff = true;
            try
            {
                QuadWrapHardSurface.Send();
                QuadWrapHardSurface.NotifyForward(Notification.InvalidateAll);
            }
            finally
            {
                Global.CommandModeController.UIActionsTurnedOff = false;
            }
        }

        // Repaints whether or not the preview is on.
        Global.RepaintAllViews();
    }

    public override void PauseMode()
    {
        IwAssert.Message("Pause Mode");
    }

    public override void BeginMode()
    {
        // Saved defaults are loaded again here and override the values set in the constructor,
        // unless an existing command is being edited.
        var quadSize = GlobalCore.GetCommandDialogDefaultValue("QuadWrapHardSurfaceCmd.QuadSizePercentage");
        if (quadSize != null && !CurrentTopLevelCommand!.AreEditingExistingCommand)
        {
            QuadWrapSizePercentage = (double)quadSize;
        }

        var createRevSubD = GlobalCore.GetCommandDialogDefaultValue("QuadWrapHardSurfaceCmd.CreateRevEndSubD");
        if (createRevSubD != null && !CurrentTopLevelCommand!.AreEditingExistingCommand)
        {
            CreateRevEngSubD = (bool)createRevSubD;
        }

        // The values are copied before base.BeginMode reloads the default table; values changed
        // there still reach the command through OnPropertyChange.
        QuadWrapHardSurface.CreateRevEngSubD = CreateRevEngSubD;
        QuadWrapHardSurface.QuadWrapPercentage = new Percent(QuadWrapSizePercentage);
        base.BeginMode();
        GlobalCore.UICallback.SetPropertyGridObject(this);
        Global.RepaintAllViews();
    }

    public override string ToString()
    {
        return "Quad Wrap Hard Surface Command Mode";
    }
}

public class QuadWrapFixupCmdMode : AbstractConversionCommandMode
{
    /// <summary>
    /// Starts at 1, and the setter clamps anything below .05 before it is copied into the command
    /// as a Percent.
    /// </summary>
    protected double m_QuadWrapSizePercentage = 1;

    public QuadWrapFixupCmd FixupCommand
    {
        get => (CurrentCommand as QuadWrapFixupCmd)!;
        set => CurrentCommand = value;
    }

    [DialogDefaultable]
    public double QuadWrapSizePercentage
    {
        get => m_QuadWrapSizePercentage;
        set
        {
            if (m_QuadWrapSizePercentage != value)
            {
                if (value < .05)
                    value = .05;
                m_QuadWrapSizePercentage = value;
                NotifyPropertyChanged(nameof(QuadWrapSizePercentage));
            }
        }
    }

    public QuadWrapFixupCmdMode(IwTArray<VPGASubDObject>? meshObjs,
        QuadWrapFixupCmd? optExistingBrepFromSubDCommand)
    {
        FixupCommand = optExistingBrepFromSubDCommand!;
        if (FixupCommand == null)
        {
            FixupCommand = new QuadWrapFixupCmd(
                Global.OpenContext.GraphicObjContainer,
                meshObjs!);
            var defaultValues = new Dictionary<string, object>
            {
                { "QuadWrapHardSurfaceCmd.QuadSizePercentage", 3 }
            };
            // As in the hard-surface mode, this setter fires no handler yet; BeginMode pushes the
            // value into the command.
            var quadSize = GlobalCore.GetCommandDialogDefaultValue("QuadWrapHardSurfaceCmd.QuadSizePercentage");
            if (quadSize != null)
            {
                QuadWrapSizePercentage = (double)quadSize;
            }
        }
        else
        {
            // Read straight from the existing command, bypassing the .05 clamp.
            m_QuadWrapSizePercentage = optExistingBrepFromSubDCommand!.QuadWrapPercentage.PercentValue;
            FixupCommand.StartEditing();
        }

        PropertyChanged += OnPropertyChange;
    }

    public void OnPropertyChange(object? sender, PropertyChangedEventArgs propChangeArg)
    {
        // Copies the size into the command, then resends it if the preview is on.
        if (propChangeArg.PropertyName == "QuadWrapSizePercentage" || propChangeArg.PropertyName ==
            "QuadWrapRefinements")
        {
            FixupCommand.QuadWrapPercentage = new Percent(QuadWrapSizePercentage);
            UpdateMyCommandByForce();
        }
    }

    public override void SaveParametersAsDefault()
    {
        // The key is the one QuadWrapHardSurfaceCmdMode uses, so saving here also changes that
        // mode's saved size, and the reverse.
        GlobalCore.AddCommandDialogDefault("QuadWrapHardSurfaceCmd.QuadSizePercentage", QuadWrapSizePercentage);
    }

    public override void UpdateMyCommandByForce()
    {
        if (PreviewCommand)
        {
            FixupCommand.QuadWrapPercentage = new Percent(QuadWrapSizePercentage);
            // UI actions are off around the resend, and the finally block restores them even if
            // the command throws.
            Global.CommandModeController.UIActionsTurnedOff = true;
            try
            {
                FixupCommand.Send();
                FixupCommand.NotifyForward(Notification.InvalidateAll);
            }
            finally
            {
                Global.CommandModeController.UIActionsTurnedOff = false;
            }
        }

        Global.RepaintAllViews();
    }

    public override void PauseMode()
    {
        IwAssert.Message("Pause Mode");
    }

    public override void BeginMode()
    {
        // This reload from defaults is skipped when an existing command is being edited.
        var quadSize = GlobalCore.GetCommandDialogDefaultValue("QuadWrapHardSurfaceCmd.QuadSizePercentage");
        if (quadSize != null && !CurrentTopLevelCommand!.AreEditingExistingCommand)
        {
            QuadWrapSizePercentage = (double)quadSize;
        }

        // Pushed before base.BeginMode loads defaults; later changes reach the command through
        // OnPropertyChange.
        FixupCommand.QuadWrapPercentage = new Percent(QuadWrapSizePercentage);
        base.BeginMode();
        GlobalCore.UICallback.SetPropertyGridObject(this);
        Global.RepaintAllViews();
    }

    public override string ToString()
    {
        return "Quad Wrap Hard Surface Command Mode";
    }
}

public class MeshToSubDCmdMode : AbstractConversionCommandMode
{
    public MeshToSubDCmd MeshToSubD
    {
        get => (CurrentCommand as MeshToSubDCmd)!;
        set => CurrentCommand = value;
    }

    /// <summary>
    /// No property handler is subscribed, since the mode has no options besides the command itself.
    /// </summary>
    public MeshToSubDCmdMode(IwTArray<VPGAMeshObject>? meshObjs,
        MeshToSubDCmd? optExistingBrepFromSubDCommand)
    {
        MeshToSubD = optExistingBrepFromSubDCommand!;
        if (MeshToSubD == null)
        {
            MeshToSubD = new MeshToSubDCmd(Global.OpenContext.GraphicObjContainer,
                meshObjs!);
        }
        else
        {
            MeshToSubD.StartEditing();
        }
    }

    public override void UpdateMyCommandByForce()
    {
        // Resends only while the preview is on, with UI actions off around Send and NotifyForward.
        if (PreviewCommand)
        {
            Global.CommandModeController.UIActionsTurnedOff = true;
            try
            {
                MeshToSubD.Send();
                MeshToSubD.NotifyForward(Notification.InvalidateAll);
            }
            finally
            {
                Global.CommandModeController.UIActionsTurnedOff = false;
            }
        }

        Global.RepaintAllViews();
    }

    public override void PauseMode()
    {
        IwAssert.Message("Pause Mode");
    }

    public override void BeginMode()
    {
        base.BeginMode();
        GlobalCore.UICallback.SetPropertyGridObject(this);
        Global.RepaintAllViews();
    }

    public override string ToString()
    {
        return "Mesh to SubD Command Mode";
    }
}

public class BrepToSubDCmdMode : AbstractConversionCommandMode
{
    public BrepToSubDCmd BrepToSubD
    {
        get => (CurrentCommand as BrepToSubDCmd)!;
        set => CurrentCommand = value;
    }

    public BrepToSubDCmd brepToMesh;
    /// <summary>
    /// Defaults to 3; unlike the quad-wrap sizes, this value has no lower clamp.
    /// </summary>
    protected double m_quadSizePercentage = 3;

    protected bool m_QuadTessellation = false;

    public bool QuadTessellation
    {
        get => m_QuadTessellation;
        set
        {
            m_QuadTessellation = value;
            NotifyPropertyChanged(nameof(QuadTessellation));
        }
    }

    public double QuadSizePercentage
    {
        get => m_quadSizePercentage;
        set
        {
            if (m_quadSizePercentage != value)
            {
                m_quadSizePercentage = value;
                NotifyPropertyChanged(nameof(QuadSizePercentage));
            }
        }
    }

    public BrepToSubDCmdMode(IwTArray<AbsGeometricObject>? brepOrRefObjs,
        BrepToSubDCmd? optExistingBrepFromSubDCommand)
    {
        BrepToSubD = optExistingBrepFromSubDCommand!;
        if (BrepToSubD == null)
        {
            BrepToSubD = new BrepToSubDCmd(Global.OpenContext.GraphicObjContainer,
                brepOrRefObjs!);
        }
        else
        {
            // These setters notify before the handler is subscribed, so the command is not
            // rewritten from its own values.
            QuadSizePercentage = BrepToSubD.QuadTessellationPercentage.PercentValue;
            QuadTessellation = BrepToSubD.UseQuadTessellation;
            BrepToSubD.StartEditing();
        }

        PropertyChanged += OnPropertyChange;
    }

    public void OnPropertyChange(object? sender, PropertyChangedEventArgs propChangeArg)
    {
        // Both values are pushed even when only one changed.
        if (propChangeArg.PropertyName == "QuadSizePercentage" || propChangeArg.PropertyName == "QuadTessellation")
        {
            BrepToSubD.QuadTessellationPercentage = new Percent(QuadSizePercentage);
            BrepToSubD.UseQuadTessellation = QuadTessellation;
            UpdateMyCommandByForce();
        }
    }

    public override void UpdateMyCommandByForce()
    {
        // Unlike the mesh-to-SubD and quad-wrap modes, Send runs here without turning UI actions
        // off.
        if (PreviewCommand)
        {
            BrepToSubD.Send();
            BrepToSubD.NotifyForward(Notification.InvalidateAll);
        }

        Global.RepaintAllViews();
    }

    public override void PauseMode()
    {
        IwAssert.Message("Pause Mode");
    }

    public override void BeginMode()
    {
        base.BeginMode();
        GlobalCore.UICallback.SetPropertyGridObject(this);
    }

    public override string ToString()
    {
        return "Brep to Mesh Command Mode";
    }
}

public class BrepToMeshCmdMode : AbstractConversionCommandMode
{
    public BrepToMeshCmd BrepToMesh
    {
        get => (CurrentCommand as BrepToMeshCmd)!;
        set => CurrentCommand = value;
    }

    public BrepToMeshCmdMode(IwTArray<AbsGeometricObject>? brepObjsOrRefs,
        BrepToMeshCmd? optExistingBrepFromSubDCommand)
    {
        BrepToMesh = optExistingBrepFromSubDCommand!;
        if (BrepToMesh == null)
        {
            BrepToMesh = new BrepToMeshCmd(Global.OpenContext.GraphicObjContainer,
                brepObjsOrRefs!);
        }
        else
        {
            BrepToMesh.StartEditing();
        }

        PropertyChanged += OnPropertyChange;
    }

    /// <summary>
    /// Reacts to every property change, whatever its name.
    /// </summary>
    public void OnPropertyChange(object? sender, PropertyChangedEventArgs propChangeArg)
    {
        UpdateMyCommandByForce();
    }

    public override void UpdateMyCommandByForce()
    {
        // Resends only while the preview is on; otherwise the views are just repainted.
        if (PreviewCommand)
        {
            BrepToMesh.Send();
            BrepToMesh.NotifyForward(Notification.InvalidateAll);
        }

        Global.RepaintAllViews();
    }

    public override void PauseMode()
    {
        IwAssert.Message("Pause Mode");
    }

    public override void BeginMode()
    {
        base.BeginMode();
        GlobalCore.UICallback.SetPropertyGridObject(this);
    }

    public override string ToString()
    {
        return "Brep to Mesh Command Mode";
    }
}
