/*
 * Declares the edge blend command mode, which takes all its behaviour from the editable SubD
 * command-mode base bound to the edge blend command; its constructor adds nothing.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using static Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;

namespace Teltazo.CommandModes
{
    ////////////////////////////////////////////////////////////////////////////////////////////////

    public partial class SubDCommandModes
    {
        public partial class VPGAEdgeBlendCmdMode : VPGAEditableSubDCommandCmdMode<TopoEdgeBlendCmd>
        {
            public VPGAEdgeBlendCmdMode()
            {
            }
        }
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////
}
