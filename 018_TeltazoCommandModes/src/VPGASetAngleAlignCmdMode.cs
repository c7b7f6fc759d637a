/*
 * Declares the partial command mode that edits a TopoSetAngleAlignCmd through the editable SubD
 * command-mode base, with an empty public constructor here.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;


namespace Teltazo.CommandModes
{
    public partial class SubDCommandModes
    {
        public partial class VPGASetAngleAlignCmdMode : VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<TopoSetAngleAlignCmd>
        {
            public VPGASetAngleAlignCmdMode()
            {
            }
        }
    }
}
