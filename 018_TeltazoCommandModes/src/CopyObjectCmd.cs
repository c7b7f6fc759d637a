/*
 * Stores the GUIDs of the objects to copy, in a persisted form, and rebuilds their copies on each
 * execution. Brep originals are copied into real brep objects that take output slots in order, and
 * a slot left from an earlier run is reused. Non-brep originals are copied with Copy and added as
 * new outputs only when their slot does not exist yet. An empty id list, an unresolved id or a
 * failed copy returns an Error result.
 */
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContractAttribute("psiw.commandmodes.copyobjectcmd", 1)] // class used to copy objects
public class CopyObjectCmd : AbstractTopLevelCommand
{
    public override string ToString()
    {
        return this.GetTypeName();
    }

    /// <summary>
    /// The order of the ids fixes which output slot each copy uses in ExecuteInternal.
    /// </summary>
    [PersistedField(1)]
    public IwTArray<Guid> CopyIds = new IwTArray<Guid>();

    public CopyObjectCmd(GraphNode parent) : base(parent) { }

    /// <summary>
    /// Records one GUID per original, in the order given; a duplicate original yields a second GUID
    /// entry and so a second copy.
    /// </summary>
    public CopyObjectCmd(GraphNode parent, IwTArray<AbsGeometricObject> originalObjects)
    : base(parent, originalObjects)
    {
        CopyIds = new IwTArray<Guid>();
        foreach (var obj in originalObjects)
        {
            CopyIds.Add(obj.UniqueGUID);
        }

        base.PropertyChanged += OnPropertyChange;
    }

    /// <summary>
    /// The IsDisposed guard makes a repeated call do nothing; CopyIds is freed only on an explicit
    /// dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!this.IsDisposed)
        {
            if (disposing)
            {
                CopyIds.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    public static string GetCommandName()
    {
        return "Copy";
    }

    public static string GetToolTip()
    {
        return ("Copy Objects");
    }

    public static string GetURI24Resource()
    {
        return "avares://PowerSurfacingStudio/Resources/clone_24.png";
    }

    public static string GetURI32Resource()
    {
        return "avares://PowerSurfacingStudio/Resources/clone_32.png";
    }

    public override System.Uri GetURI()
    {
        return new System.Uri(GetURI24Resource());
    }

    /// <summary>
    /// After the base roll-forward, the input objects are shown again so that originals and copies
    /// are both visible.
    /// </summary>
    public override void RollForward()
    {
        base.RollForward();

        // make original objects visible again if previewing
        foreach (var obj in this.GetInputGeometryObjects())
        {
            obj.IsNodeVisible = true;
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        if (CopyIds.Size == 0)
        {
            return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.Error);
        }

        using (IwTArray<AbsGeometricObject> outputs = GetResultingGeometryObjects())
        {
            uint nextResultIndex = 0;
            for (uint i = 0; i < CopyIds.Size; i++)
            {
                AbsGeometricObject original = Global.OpenContext.GraphicObjContainer.GetNodeFromId(CopyIds[i]);
                if (original == null)
                {
                    return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.Error);
                }

                VPGABrepObject originalBrepObject = original.BrepDefinition();
                if (originalBrepObject?.Brep != null)
                {
                    // Result objects are taken in order through an index that also advances past
                    // non-brep originals, so each brep copy lands in its own output slot.
                    VPGARealBrepObject copyObject = nextResultIndex < outputs.Size
                        ? outputs[nextResultIndex] as VPGARealBrepObject
                        : new VPGARealBrepObject(this);
                    nextResultIndex++;

                    // A slot that holds an object other than a real brep cannot receive brep data,
                    // so execution fails.
                    if (copyObject == null)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.Error);
                    }

                    // Clone Brep data rather than BrepAs'es, because BrepAs'es aren't persistable
                    originalBrepObject.CopyAttributesTo(copyObject);
                    // The original's own attributes are applied after those of its brep
                    // definition, so the original's values take precedence where both set one.
                    if (original != originalBrepObject)
                        original.CopyAttributesTo(copyObject);
                    copyObject.CopyBooleanAppearanceFrom(original); // copies the boolean operation type string name
                    copyObject.SetBrepPreservingMaterials(AssemblyTransforms.CopyBrep(original, null));
                    copyObject.SetWorldTransformMatrix(AssemblyTransforms.Identity);
                    copyObject.IsNodeVisible = true;
                    continue;
                }

                nextResultIndex++;
                // An existing slot for a non-brep original is left as it is and not copied again.
                if (i < outputs.Size)
                {
                    continue;
                }

                AbsGeometricObject newObject = original.Copy();
                if (newObject == null)
                {
                    return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.Error);
                }

                // A new copy takes the original's authored transform, so it appears where the
                // original was authored.
                newObject.SetWorldTransformMatrix(original.AuthoredWorldTransformMatrix);

                this.AddOutput(newObject);
            }

            Validate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None);

            return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly |
                                                  GeomOperationTypes.GraphicalChangeOnly |
                                                  GeomOperationTypes.All);
        }
    }

    public override string GetTypeName()
    {
        return @"Copy";
    }
}
