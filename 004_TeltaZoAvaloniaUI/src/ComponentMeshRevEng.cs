/*
 * Wires the mesh reverse-engineering command modes and their UI component into the component
 * system. The constructor registers the face-group command modes and an auto face-grouping mode,
 * then adds a UIComponentMeshRevEng to this component's UI components. When a command node needs a
 * top-level mode, CreateTLCommandMode checks the node's runtime type and wraps it in the matching
 * mode. It returns null for any command it does not recognise.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI;

public class ComponentMeshRevEng : AbstractComponent
{
    static VPGAMeshObject MeshObject =>
        Global.CurrentEditingObject as VPGAMeshObject;

    public ComponentMeshRevEng()
    {
        // Command modes are registered on this component first, and the ribbon and context-menu
        // side comes from the UI component added next.
        this.CreateCommandModes();
        this.UIComponents.Add(new UIComponentMeshRevEng());
    }

    public override AbstractTopAndBottomLevelCommandMode CreateTLCommandMode(GraphNode cmd)
    {
        // Each branch tests the command's runtime type and passes that same instance, cast, to a
        // new mode; e.g. a CreateConicalFaceGroupCmd yields a CreateConicalFaceGroupCmdMode bound
        // to that command.
        if (cmd is CreatePlanarFaceGroupCmd)
        {
            return new CreatePlanarFaceGroupCmdMode(cmd as CreatePlanarFaceGroupCmd);
        }
        if (cmd is CreateOffsetPlanarFaceGroupCmd)
        {
            return new CreateOffsetPlanarFaceGroupCmdMode(cmd as CreateOffsetPlanarFaceGroupCmd);
        }
        if (cmd is CreateCylindricalFaceGroupCmd)
        {
            return new CreateCylindricalFaceGroupCmdMode(cmd as CreateCylindricalFaceGroupCmd);
        }
        if (cmd is CreateOffsetCylindricalFaceGroupCmd)
        {
            return new CreateOffsetCylindricalFaceGroupCmdMode(cmd as CreateOffsetCylindricalFaceGroupCmd);
        }
        if (cmd is CreateConicalFaceGroupCmd)
        {
            return new CreateConicalFaceGroupCmdMode(cmd as CreateConicalFaceGroupCmd);
        }

        if (cmd is CreateSphericalFaceGroupCmd)
        {
            return new CreateSphericalFaceGroupCmdMode(cmd as CreateSphericalFaceGroupCmd);
        }
        if (cmd is CreateFitSurfaceFaceGroupCmd)
        {
            return new CreateFitSurfaceFaceGroupCmdMode(cmd as CreateFitSurfaceFaceGroupCmd);
        }
        if (cmd is CreateUnknownFaceGroupCmd)
        {
            return new CreateUnknownFaceGroupCmdMode(cmd as CreateUnknownFaceGroupCmd);
        }
        // Any other command type, and a null cmd (an is-test on null is false), falls through to
        // null, so callers must handle a missing mode.
        return null;
    }

    public void CreateCommandModes()
    {
        RegisterCommandMode(new CreatePlanarFaceGroupCmdMode());
        RegisterCommandMode(new CreateOffsetPlanarFaceGroupCmdMode());
        RegisterCommandMode(new CreateCylindricalFaceGroupCmdMode());
        RegisterCommandMode(new CreateOffsetCylindricalFaceGroupCmdMode());
        RegisterCommandMode(new CreateConicalFaceGroupCmdMode());
        RegisterCommandMode(new CreateSphericalFaceGroupCmdMode());
        RegisterCommandMode(new CreateUnknownFaceGroupCmdMode());
        RegisterCommandMode(new CreateFitSurfaceFaceGroupCmdMode());
        // Unlike the others, which use parameterless constructors, the auto face-grouping mode is
        // built with a null argument.
        RegisterCommandMode(new AutoFaceGroupingCmdMode(null));
    }


}
