/*
 * Defines the image-plane geometric object, a brep object drawn with a large depth offset. Both
 * constructors attach a new ImagePlaneExecutive: the copy gets a fresh IwBrep built from the
 * source's brep, and the owner constructor gets the brep passed in, or an empty one by default.
 * Editing turns selection off and pushes a VPGACommandModeDistributor onto the command-mode
 * controller, and sub-object picking uses VPGAImagePlaneSubObjectSelectionCmdMode.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Image plane object. Editing opens a VPGACommandModeDistributor.
/// </summary>   
 [Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.vpgaimageplaneobject", 1)]
    public class VPGAImagePlaneObject : VPGABrepObject

{
    public VPGAImagePlaneObject(VPGAImagePlaneObject source, CopyConstructorFlags flags)
            : base(source, flags)
    {
        DepthMode = DepthMode.BigDepthOffset;
        new ImagePlaneExecutive(this, new IwBrep(source.BrepExec!.Brep!));
    }
    public VPGAImagePlaneObject(GraphNode owner) : this(owner, new IwBrep()) { }
    public VPGAImagePlaneObject(GraphNode owner, IwBrep brep)
        : base(owner, brep)
    {
        DepthMode = DepthMode.BigDepthOffset;
        new ImagePlaneExecutive(this, brep);
    }
    public override string GetTypeName()
    {
        return "Image Plane";
    }
    public override string ToString()
    {
        return Name;
    }
    public override void UpdateGraphicCache()
    {
        // Mesh graphics are invalidated and materials switched on before every refresh, so each
        // call asks the base refresh to treat the meshes as stale.
        Invalidate(ValidationTypes.MeshGraphics);
        DisplayMaterials = true;
        base.UpdateGraphicCache();
    }
    public override bool BecomesTransparentOnEditing()
    {
        return false;
    }
    public override Type GetSubObjectCommandModeType()
    {
        return typeof(VPGAImagePlaneSubObjectSelectionCmdMode);
    }
    public override void Edit(EditOptionsFlags options = EditOptionsFlags.None)
    {
        SelectionOff();

        VPGACommandModeDistributor editTool = new VPGACommandModeDistributor(this);

        Global.CommandModeController.PushCommandMode(editTool);
    }
    public override Uri? GetURI()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/S_ImagePlaneIcon_24.png"); 
    }
}
