/*
 * Supplies the display identity of the shrink-wrap command mode, which edits a ShrinkWrapCmd
 * through the shared editable-command base: the type name shown to the user and the URI of its
 * 24-pixel icon resource.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;




namespace Teltazo.CommandModes
{
    public partial class SubDCommandModes
    {
        public partial class VPGAAcceptShrinkWrapCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<ShrinkWrapCmd>
        {
            private bool insideCancelMode;

            public override string GetTypeName()
            {
                return "Shrink Wrap";
            }
            public override Uri GetURI()
            {
                return new Uri(@"avares://PowerSurfacingStudio/Resources/SubD/S_ShrinkWrap_24.png");
            }
        }
    }
}
