/*
 * Declares the command mode that edits an OverrideConstraintCmd through the shared editable SubD
 * command-mode base. Its only addition is a descriptive ToString, so all other interaction comes
 * from that base.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.CommandModes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace Teltazo.CommandModes
{
    public partial class SubDCommandModes
    {
        public class VPGAConstraintOffsetCmdMode : VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<OverrideConstraintCmd>
        {
            public override string ToString()
            {
                return "Constraint Offset Command Mode";
            }
        }
    }
}
