/*
 * Declares the partial command mode that edits a TopoRelaxCmd through the editable SubD
 * command-mode base, and gives it a descriptive name through ToString.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace Teltazo.CommandModes
{
    public partial class SubDCommandModes
    {
        public partial class VPGARelaxSelectedCmdMode : VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<TopoRelaxCmd>
        {
            public override string ToString()
            {
                return "Relax Selected Command Mode";
            }
        }
    }
}
