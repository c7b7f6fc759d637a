/*
 * Registers the mesh component with the host: the constructor attaches a UIComponentMesh that
 * supplies its ribbon tab and context menu, and CreateCommandModes registers four command modes,
 * for mesh sections, offset, smoothing and painting on a mesh.
 */
using Teltazo.WPFCommon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.CoreMesh;

namespace Teltazo.WPFMesh
{
    /// <summary>You need this class to describe your Component</summary>
	public class ComponentMesh : AbstractComponent
	{
        public ComponentMesh() : base()
        {
            UIComponentMesh UIComponent = new UIComponentMesh();
            UIComponents.Add(UIComponent);
        }
        public override void CreateCommandModes()
        {
            RegisterCommandMode(new VPGAMeshSectionCmdMode());
            RegisterCommandMode(new MeshOffsetCmdMode());
            RegisterCommandMode(new MeshSmoothCmdMode());

            //Mesh PaintOnMesh Command
            RegisterCommandMode(new VPGAPaintOnMeshCmdMode());
        }
    }
}
