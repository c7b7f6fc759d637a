using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.WPFCommon;
using ThirdPartySample.Resources.Strings;

namespace Teltazo.ThirdPartySample
{
    /// <summary>
    /// Initialize the third party components from this class.
    /// </summary>
    public class ComponentThirdParty : AbstractComponent
    {
        /// <summary>
        /// Construct the third party component
        /// </summary>
        public ComponentThirdParty()
            : base()
        {
            // Adding the UI component here ties the ribbon tab, the right-click menu and the
            // command bindings to this component.
            UIComponents.Add(new UIComponentThirdParty());
        }

        /// <summary>
        /// Create & register the command modes with the software.
        /// </summary>
        public override void CreateCommandModes()
        {
            // MeshOffsetCmdMode has to be registered before ToothOffset can push it onto a mesh
            // object's command mode manager.
            base.RegisterCommandMode(new MeshOffsetCmdMode());
        }
    }
}
