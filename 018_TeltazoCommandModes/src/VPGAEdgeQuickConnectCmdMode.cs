/*
 * Insert-loops mode marked as one-and-done, with all gizmo behavior inherited from
 * VPGAInsertLoopsCmdMode.
 */
namespace Teltazo.CommandModes
{
	public partial class SubDCommandModes
	{
		public class VPGAEdgeQuickConnectCmdMode
			: VPGAInsertLoopsCmdMode
		{
			public VPGAEdgeQuickConnectCmdMode ()
			{

			}

			public override bool IsOneAndDoneCommand ()
			{
				return true;
			}
		}
	}
}
