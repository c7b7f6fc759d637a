/*
 * Declares the partial command mode that edits a TopoSewSelectedCmd through the editable SubD
 * command-mode base, and gives it a descriptive name through ToString.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using System.Numerics;

namespace Teltazo.CommandModes
{
    public partial class SubDCommandModes
    {
        public partial class VPGASewSelectedCmdMode : VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<TopoSewSelectedCmd>
        {
            public override string ToString()
            {
                return "Sew Selected Command Mode";
            }
        }
    }
}
