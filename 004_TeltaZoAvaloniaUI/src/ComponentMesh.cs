/*
 * Sets up the mesh editing component by registering its mesh command modes and adding a
 * UIComponentMesh when it is constructed. CreateTLCommandMode maps a graph node command to a
 * matching command mode by checking its runtime type. MeshObject reads the globally edited object
 * as a mesh.
 */
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public class ComponentMesh : AbstractComponent
    {
        public ComponentMesh() : base()
        {
            CreateCommandModes();
            UIComponents.Add(new UIComponentMesh());
        }

        /// <summary>
        /// Yields null when nothing is being edited or the edited object is not a VPGAMeshObject,
        /// because the as cast does not throw.
        /// </summary>
        static VPGAMeshObject MeshObject => Global.CurrentEditingObject as VPGAMeshObject;

        #region UI Definition Support
        public void CreateCommandModes()
        {
            RegisterCommandMode(new VPGAMeshSectionCmdMode());
            RegisterCommandMode(new VPGAPaintOnMeshCmdMode());
            RegisterCommandMode(new CreatePlanarFaceGroupCmdMode());
            RegisterCommandMode(new CreateOffsetPlanarFaceGroupCmdMode());
            RegisterCommandMode(new CreateCylindricalFaceGroupCmdMode());
            RegisterCommandMode(new CreateOffsetCylindricalFaceGroupCmdMode());

            RegisterCommandMode(new CreateConicalFaceGroupCmdMode());
            RegisterCommandMode(new CreateSphericalFaceGroupCmdMode());
            RegisterCommandMode(new CreateUnknownFaceGroupCmdMode());
            RegisterCommandMode(new CreateFitSurfaceFaceGroupCmdMode());
        }
        #endregion

        /// <summary>
        /// Create TL Command Modes
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public override AbstractTopAndBottomLevelCommandMode CreateTLCommandMode(GraphNode cmd)
        {

            // The type checks run in order and the first match wins. Each mode is built with null
            // as its first argument, followed by the typed command.
            if (cmd is MeshSmoothCmd)
                return new MeshSmoothCmdMode(null, cmd as MeshSmoothCmd);

            if (cmd is MeshOffsetCmd)
                return new MeshOffsetCmdMode(null, cmd as MeshOffsetCmd);

            if (cmd is MeshReTriangulateCmd)
                return new MeshRetriangulateCmdMode(null, cmd as MeshReTriangulateCmd);

            // A decimate command gets no mode and falls through to null when
            // MeshDecimateCmd.IsAvailable is false.
            if (cmd is MeshDecimateCmd && MeshDecimateCmd.IsAvailable)
                return new MeshDecimateCmdMode(null, cmd as MeshDecimateCmd);

            // Any other command type yields null.
            return null;

        }
    }
}
