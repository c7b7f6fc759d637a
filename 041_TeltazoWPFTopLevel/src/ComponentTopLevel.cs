/*
 * Provides the top-level component: it attaches its ribbon UI component and registers no command
 * modes ahead of time. Instead, CreateTLCommandMode builds the matching mode object whenever a
 * top-level command arrives.
 */
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFCommon;
using VPGAGraphObjects;

namespace Teltazo.WPFTopLevel
{
    public class ComponentTopLevel : AbstractComponent
    {
        public ComponentTopLevel()
        {
            UIComponents.Add(new UIComponentTopLevel());
        }

        public override void CreateCommandModes()
        {
        }

        /// <summary>
        /// Tests the command's runtime type in turn and wraps it in the matching mode, passing null
        /// as the first argument and the command cast to its concrete type. Any other command type
        /// falls through to null, so callers must expect no mode.
        /// </summary>
        public override AbstractTopLevelCommandMode CreateTLCommandMode(AbstractTopLevelCommand cmd)
        {
            if (cmd is AlignObjectsCmd)
                return new AlignObjectsCmdMode(null, cmd as AlignObjectsCmd);
            else if (cmd is MoveScaleRotateCmd)
                return new TransformObjectsCmdMode(null, cmd as MoveScaleRotateCmd);
            else if (cmd is FitObjectsCmd)
                return new FitObjectsCmdMode(null, cmd as FitObjectsCmd);
            else if (cmd is MeshToSubDCmd)
                return new MeshToSubDCmdMode(null, cmd as MeshToSubDCmd);
            else if (cmd is SubDToMeshCmd)
                return new SubDToMeshCmdMode(null, cmd as SubDToMeshCmd);

            return null;
        }
    }
}
