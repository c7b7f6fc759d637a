/*
 * Provides the SubD creation feature: the constructor attaches the ribbon UI component for it, and
 * CreateCommandModes registers a command mode for each primitive shape (rectangle, box, box-on,
 * cylinder, torus, cone) plus one for drawing poly edges.
 */
using Teltazo.WPFCommon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.WPFSubD;
using Teltazo.SolidsSharp.CoreSubD;
using Teltazo.SolidsSharp.VPGACmdModes;
using Teltazo.CoreSubD;

namespace Teltazo.WPFTopLevel
{ 
    public class ComponentSubDCreation : AbstractComponent
    {
        public ComponentSubDCreation()
        {
            UIComponents.Add(new UIComponentSubDCreation());
        }

        /// <summary>
        /// Registers modes up front, unlike the top-level component, which builds its modes per
        /// command.
        /// </summary>
        public override void CreateCommandModes()
        {
            RegisterCommandMode(new VPGASubDRectanglePrimitiveCmdMode());
            RegisterCommandMode(new VPGASubDBoxPrimitiveCmdMode());
            RegisterCommandMode(new VPGASubDBoxOnPrimitiveCmdMode());
            RegisterCommandMode(new VPGASubDCylinderPrimitiveCmdMode());
            RegisterCommandMode(new VPGASubDTorusPrimitiveCmdMode());
            RegisterCommandMode(new VPGASubDConePrimitiveCmdMode());

            RegisterCommandMode(new VPGADrawPolyEdgesCmdMode());
        }
    }
}
