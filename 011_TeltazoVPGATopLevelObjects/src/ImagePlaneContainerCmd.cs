/*
 * Wraps an image plane as a top-level command node, persisted under its own contract, so it
 * appears in the command branch of the tree. Executing it does no geometry work and only returns a
 * result marked as a graphical change. ConstructionPlaneObject casts the command's GeometryObject
 * to VPGAConstructionPlane and yields null for any other object.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Runtime;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using System.ComponentModel;
using System.Drawing;
using Avalonia.Media;

namespace Teltazo.VPGATopLevelObjects;


/// <summary>
/// Container command for an image plane, so that it shows up in the command branch of the tree.
/// </summary>
[Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.imageplanecontainercmd", 1)]
public class ImagePlaneContainerCmd : AbstractTopLevelCommand
{
    public ImagePlaneContainerCmd(GraphNode parent)
        : base(parent) { }
    public override string GetTypeName()
    {
        return "Image Plane Commmand";
    }

    private VPGAConstructionPlane? ConstructionPlaneObject
    {
        get { return GeometryObject as VPGAConstructionPlane; }
    }
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        GeomCommandExecutionResult rc = new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly);
        return rc;
    }
}
