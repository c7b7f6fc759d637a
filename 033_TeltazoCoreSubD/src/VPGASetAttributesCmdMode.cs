using System.Windows;
using System.Windows.Controls;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CoreSubD
{
	public partial class SubDCommandModes
	{
		/// <summary>
		/// Mode that builds a set-attributes command and shows it in the property grid. Clicking a
		/// sub-edge picks it, and the button handler sends the command.
		/// </summary>
		public class VPGASetAttributesCmdMode : AbstractCommandMode
		{
			#region Properties

			/// <summary>
			/// Working command
			/// </summary>
			private SetAttributesAutoCmd WorkingCommand
			{
				get;
				set;
			}

			/// <summary>
			/// Indicates whether properties should temporarily be enabled while the mode is active
			/// </summary>
			private bool TemporaryPropertiesDisplay
			{
				get;
				set;
			}

			/// <summary>
			/// Gets and sets the button used for sending the set attributes command
			/// </summary>
			private Button ButtonSetAuto
			{
				get;
				set;
			}

			#endregion

			#region Base class overrides

			public override void BeginMode(AbstractSubObjectCommand workingCommand)
			{
				base.BeginMode(workingCommand);
				// A new command is created per activation, so edits from a previous session do not
				// carry over.
				WorkingCommand = new SetAttributesAutoCmd(SubDExec);
				UICallback.SetPropertyGridObject(WorkingCommand);
			}

			/// <summary>
			/// This is called when the button is clicked
			/// </summary>
			private void btnSetAuto_Click(object sender, RoutedEventArgs e)
			{
				WorkingCommand.Send();
				// A fresh command replaces the sent one, so later edits never change a command
				// that was already sent.
				WorkingCommand = new SetAttributesAutoCmd(SubDExec);
				UICallback.SetPropertyGridObject(WorkingCommand);
				// Sub-edge display is invalidated so the new attributes are drawn on the next
				// repaint.
				SubDObject.Invalidate(ValidationTypes.SubEdgeAll);
				Global.RepaintAllViews();
			}

			public override void EndMode(bool cancelCommand = false)
			{
				base.EndMode(cancelCommand);
			}

			public override void Accept()
			{
			}

			public override void MouseClick(object sender, IwMouseData mData)
			{
				// Old hits are cleared before picking so that a miss leaves nothing selected.
				Global.ClearSelectionHits();

				if (SubDObject.Pick(IwSubObjectFilterType.SubEdge, mData.X, mData.Y) == true)
				{
					Global.GetClosestSelectionHit();
				}
			}

			public override void MouseMove(object sender, IwMouseData mData)
			{
			}
			#endregion
		}
	}
}
