/*
 * Registers the Brep modeling feature with the host. The constructor attaches its UI component.
 * CreateCommandModes registers two analysis command modes. CreateTLCommandMode turns a top-level
 * command object into its command mode by testing the object's runtime type against eight command
 * classes in turn, and returns null for any other command.
 */
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFCommon;
using Teltazo.CoreBrep;

using Teltazo.WPFSubD;
using ActiproSoftware.Windows.Controls.Docking;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Controls.Primitives;

using Teltazo.SolidsSharp.Core;

using Teltazo.VPGAGraphManager;


namespace Teltazo.WPFBrep
{
    public class ComponentBrep : AbstractComponent
    {
        public ComponentBrep()
        {
            UIComponents.Add(new UIComponentBrep());
        }

        /// <summary>
        /// Only the edge-analysis and open-edge modes are registered up front; the modeling modes
        /// are built per command by CreateTLCommandMode.
        /// </summary>
        public override void CreateCommandModes()
        {
            RegisterCommandMode(new EdgeAnalyzeCmdMode());
            RegisterCommandMode(new ShowOpenEdgesCmdMode());
        }

        /// <summary>
        /// Each branch passes null as the first argument and the command, cast to its concrete
        /// class, as the second. Because the tests use 'is', a command whose class derives from one
        /// tested earlier would match that earlier branch first.
        /// </summary>
        public override AbstractTopLevelCommandMode CreateTLCommandMode(AbstractTopLevelCommand cmd)
        {
            if (cmd is BrepBooleanCmd)
            {
                return new BooleanCmdMode(null, cmd as BrepBooleanCmd);
            }
            if (cmd is BrepFilletCmd)
            {
                return new FilletCmdMode(null, cmd as BrepFilletCmd);
            }
            if (cmd is SubDToBrepCmd)
            {
                return new SubDToBrepCmdMode(null, cmd as SubDToBrepCmd);
            }
            if (cmd is BrepCutterCmd)
            {
                return new CutterCmdMode(null, cmd as BrepCutterCmd);
            }
            if (cmd is BrepTrimAndSewCmd)
            {
                return new TrimAndSewCmdMode(null, cmd as BrepTrimAndSewCmd);
            }
            if (cmd is BrepToMeshCmd)
            {
                return new BrepToMeshCmdMode(null, cmd as BrepToMeshCmd);
            }
            if (cmd is BrepToSubDCmd)
            {
                return new BrepToSubDCmdMode(null, cmd as BrepToSubDCmd);
            }
            if (cmd is BrepShellCmd)
            {
                return new BrepShellCmdMode(null, cmd as BrepShellCmd);
            }
            return null;
        }
    }
}
