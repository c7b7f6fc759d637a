/*
 * A command mode that does no work of its own: entering and leaving both clear the property grid,
 * it reports zero executions and accepting does nothing.
 */
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGACoreSubD.Commands;

namespace Teltazo.CoreSubD
{
	public partial class SubDCommandModes
	{
		public class VPGAImportReferenceSurfaceCmdMode : AbstractCommandMode
		{
			#region Base class overrides

			public override void BeginMode(AbstractSubObjectCommand workingCommand)
			{
				base.BeginMode(workingCommand);
				UICallback.SetPropertyGridObject(null);
			}

			public override void EndMode(bool cancelCommand = false)
			{
				// Cleared before base teardown, the reverse of the order used in BeginMode.
				UICallback.SetPropertyGridObject(null);
				base.EndMode(cancelCommand);
			}

			public override int GetCommandExecuteCount()
			{
				return 0;
			}

			public override void Accept()
			{
			}
			#endregion
		}
	}
}
