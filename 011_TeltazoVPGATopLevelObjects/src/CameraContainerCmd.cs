/*
 * Persisted command node that owns and draws the geometry of its parent SceneCamera. Evaluate and
 * ExecuteInternal both route to UpdateCommandIfInvalid, which rebuilds the camera object's graphic
 * cache and marks the geometry valid, with execution reporting NoChange. Rendering happens only
 * when both the parent SceneCamera and this node are visible.
 */
using System;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Holds the camera geometry drawn for its parent SceneCamera
/// </summary>
[System.Serializable]
[global::Teltazo.SolidsSharp.Core.Persistence.
    PersistedContractAttribute("psiw.vpgatoplevelobjects.cameracontainercmd", 1)]
public sealed class CameraContainerCmd : AbstractTopLevelCommand
{
    public CameraContainerCmd() : this(parent: null)
    {
    }

    public CameraContainerCmd(GraphNode parent) : base(parent)
    {
        Name = "Camera geometry";
        IsCollapsedInTree = true;
    }


    public VPGACameraObject CameraObject {
        get {
            // Returns the existing GeometryObject when it is a VPGACameraObject. Otherwise it
            // constructs a new one bound to this command on that access. EnsureExecutive is called
            // on whichever object is returned.
            VPGACameraObject graphicObject = GeometryObject as VPGACameraObject ?? new VPGACameraObject(this);
            graphicObject.EnsureExecutive();
            return graphicObject;
        }
    }

    public override string GetTypeName()
    {
        return "Camera";
    }


    public override Uri GetURI()
    {
        return new("avares://PowerSurfacingStudio/Resources/SubD/S_Camera_24.png");
    }

    public override bool IsSelfEditingCommand()
    {
        return true;
    }


    public override void Evaluate()
    {
        UpdateCommandIfInvalid();
    }

    public override void UpdateCommandIfInvalid()
    {
        CameraObject.UpdateGraphicCache();
        Validate(ValidationTypes.Geometry);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        UpdateCommandIfInvalid();
        return GeomCommandExecutionResult.NoChange;
    }

    public override void Render(Viewport viewport)
    {
        // Drawing is skipped unless the parent is a SceneCamera and both it and this node are
        // visible.
        if (Parent is Animation.SceneCamera parent && parent.IsNodeVisible && IsNodeVisible) {
            CameraObject.Render(viewport);
        }
    }
}
