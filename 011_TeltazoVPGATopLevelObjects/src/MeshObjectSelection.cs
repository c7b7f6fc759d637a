/*
 * Gives mesh-editing UI a single view of transparency and paint-selection flags across all
 * selected mesh objects. Create builds the mesh list from the current selection plus any mesh
 * being edited, or an empty list when no object executor exists. Each nullable property reads a
 * shared value through GetCommonValue and writes every mesh through SetValues; unlike the brep
 * selection, setting a value triggers no repaint and no property-change notification.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

// Used anywhere multiple meshes are selected, e.g. args, change properties, etc.

public class MeshObjectSelection : AbstractObjectSelection {
    #region Properties

    private IwTArray<VPGAMeshObject> MeshObjects { get; set; }

    public int Size => MeshObjects.Size;

    public static MeshObjectSelection Create() {
        IwTArray<VPGAMeshObject> meshes;
        // With no object executor the selection is empty but still usable, so Size is 0.
        if (Global.OpenContext.ObjectExec == null) {
            meshes = new IwTArray<VPGAMeshObject>();
        } else {
            // Only VPGAMeshObject instances are taken from the selection; the edited mesh is added
            // to the returned array afterwards.
            meshes = Global.OpenContext.ObjectExec.GetSingleTypeSelection<VPGAMeshObject>(false);
            //  While typically, the selection array includes the focused mesh,
            // Using Piano lessons turns this off while they are placing the template.
            if (Global.OpenContext.GraphicObjContainer.EditObject is VPGAMeshObject item) {
                meshes.Add(item);
            }
        }

        return new MeshObjectSelection(meshes);
    }

    public bool? UseTransparency
    {
        get { return GetCommonValue<bool, VPGAMeshObject>(MeshObjects, meshObject => meshObject.UseTransparency); }
        set
        {
            SetValues<bool, VPGAMeshObject>(MeshObjects, value,
                (meshObject, val) => { meshObject.UseTransparency = val; });
        }
    }

    public double? Transparency
    {
        get { return GetCommonValue<double, VPGAMeshObject>(MeshObjects, meshObject => meshObject.Transparency); }
        set
        {
            SetValues<double, VPGAMeshObject>(MeshObjects, value,
                (meshObject, val) => { meshObject.Transparency = val; });
        }
    }

    public bool? UsePaintSelection
    {
        get { return GetCommonValue<bool, VPGAMeshObject>(MeshObjects, meshObject => meshObject.UsePaintSelection); }
        set
        {
            SetValues<bool, VPGAMeshObject>(MeshObjects, value,
                (meshObject, val) => { meshObject.UsePaintSelection = val; });
        }
    }

    #endregion

    #region Constructors

    public MeshObjectSelection() {
    }

    /// <summary>
    /// Private, so a populated mesh list reaches an instance only through Create.
    /// </summary>
    private MeshObjectSelection(IwTArray<VPGAMeshObject> meshes) {
        MeshObjects = meshes;
    }

    #endregion
}
