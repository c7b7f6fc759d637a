using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Top-level command that wraps an imported or saved BREP geometry object.
/// </summary>
[Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.brepcontainercmd",1)]
public class BrepContainerCmd : AbstractTopLevelCommand
{
    public virtual IwPostCreationOperation PostCreationOperation
    {
        // Always Combine; the setter discards assigned values, and subclasses may override both.
        get => IwPostCreationOperation.Combine;
        set { }
    }

    public BrepContainerCmd(GraphNode parent) : base(parent) { }

    /// <summary>
    /// Gets the contained BRep geometry object if the command has been executed.
    /// </summary>
    public VPGABrepObject? BrepObject => GeometryObject as VPGABrepObject;

    /// <summary>
    /// Shown to users as a part rather than by the command's class name.
    /// </summary>
    public override string GetTypeName() => "Part";
}
