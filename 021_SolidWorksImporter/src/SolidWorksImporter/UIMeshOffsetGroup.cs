/*
 * Keeps a panel of number boxes and check boxes in sync with the current mesh offset command (the
 * MeshOffsetMode object). Once built, the constructor copies the command's offset distance, quad
 * size percentage, clearance percentage and subdivision count into the controls. Each control's
 * change handler then writes its value back to the command and repaints the main window so the
 * view reflects it. The offset distance also flows the other way: a property change raised by the
 * command refreshes the distance box.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

using Teltazo.CoreMesh;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGABrepCmdModes;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAMeshCmdModes;
using Teltazo.SolidsSharp.Common;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Units;
using Teltazo.MetaData.VPGal.ObjectData;
using Teltazo.Global;

namespace SolidWorksImporter
{
	public partial class UIMeshOffsetGroup : UserControl
	{
		/// <summary>
		/// Uses an as-cast, so this is null when nothing is being edited or the edited object is
		/// not a VPGASubDObject.
		/// </summary>
		private VPGASubDObject Subd
		{
			get
			{
				return Global.CurrentEditingObject as VPGASubDObject;
			}
		}

		/// <summary>
		/// InitControls needs the designer-created boxes, so it runs after InitializeComponent. The
		/// event subscription is skipped when there is no MeshOffsetMode.
		/// </summary>
		public UIMeshOffsetGroup()
		{
			InitializeComponent();

			this.BackColor = SubdivisionEditor.Addin.backColor;

			InitControls();

			if (MeshOffsetMode != null)
				((BaseObject)MeshOffsetMode).PropertyChanged += MeshOffsetMode_PropertyChanged;
		}

		/// <summary>
		/// Reacts only when the sender is a MeshOffsetCmd and the property name is exactly
		/// "OffsetDistancePercentage". It then shows the command's MeshOffsetDistance in units, not
		/// a percentage.
		/// </summary>
		private void MeshOffsetMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			MeshOffsetCmd command = sender as MeshOffsetCmd;

			if (command != null && e.PropertyName == "OffsetDistancePercentage")
			{
				offsetDistanceNumberBox.Value = (decimal)command.MeshOffsetDistance.DistanceInUnits;
			}
		}

		/// <summary>
		/// Does nothing when there is no command, so the boxes keep their designer defaults and get
		/// no tooltips.
		/// </summary>
		private void InitControls()
		{
			MeshOffsetCmd command = MeshOffsetMode;

			if (command != null)
			{
				offsetDistanceNumberBox.TypeOfUnits = UnitsTextBox.UnitType.Distance;
				offsetDistanceNumberBox.DecimalPlaces = 3;
				offsetDistanceNumberBox.Increment = 0.1m;

				// Limits are set before Value so the command's value is checked against these
				// ranges. This lowers the designer's 0.05 minimum to 0.
				offsetDistanceNumberBox.Minimum = 0m;
				offsetDistanceNumberBox.Maximum = 9999999m;
				offsetDistanceNumberBox.Value = (decimal)command.MeshOffsetDistance.DistanceInUnits;

				edgeSizePercentNumberBox.DecimalPlaces = 3;
				edgeSizePercentNumberBox.Increment = 0.25m;

				// Allows 0.05 to 10 percent in steps of 0.25, shown to three decimals.
				edgeSizePercentNumberBox.Minimum = 0.05m;
				edgeSizePercentNumberBox.Maximum = 10.0m;
				edgeSizePercentNumberBox.Value = (decimal)command.QuadSizePercentage;

				// Allows 1 to 200 percent in steps of 10.
				clearenceNumberBox.Minimum = (decimal)1;
				clearenceNumberBox.Maximum = (decimal)2 * 100;
				clearenceNumberBox.Increment = (decimal)10;
				clearenceNumberBox.Value = (decimal)command.ClearencePercentage;

				// Allows 0 to 6 levels in whole steps.
				subdivideSmoothLevelsNumberBox.Minimum = (decimal)0;
				subdivideSmoothLevelsNumberBox.Maximum = (decimal)6;
				subdivideSmoothLevelsNumberBox.Increment = (decimal)1;
				subdivideSmoothLevelsNumberBox.Value = (decimal)command.NumberSubdivisions;

				IwToolTip toolTip = new IwToolTip();

				// Each label gets the same tooltip text as its box. The preview check box gets
				// none.
				toolTip.SetToolTip(offsetDistanceLabel, CommandStrings.UIOffsetMesh_Tip_OffsetDistance);
				toolTip.SetToolTip(offsetDistanceNumberBox, CommandStrings.UIOffsetMesh_Tip_OffsetDistance);
				toolTip.SetToolTip(edgeSizePercentLabel, CommandStrings.UIOffsetMesh_Tip_Percent);
				toolTip.SetToolTip(edgeSizePercentNumberBox, CommandStrings.UIOffsetMesh_Tip_Percent);
				toolTip.SetToolTip(clearenceLabel, CommandStrings.UIOffsetMesh_Tip_Clearance);
				toolTip.SetToolTip(clearenceNumberBox, CommandStrings.UIOffsetMesh_Tip_Clearance);
				toolTip.SetToolTip(offsetToInsideCheck, CommandStrings.UIOffsetMesh_Tip_OffsetToInside);
				toolTip.SetToolTip(subdivideSmoothLevelsNumberBox, CommandStrings.UIOffsetMesh_Tip_Subdivisions);
				toolTip.SetToolTip(subdivideSmoothLevelsLabel, CommandStrings.UIOffsetMesh_Tip_Subdivisions);
			}
		}

		#region Events
		private void offsetToInside_CheckedChanged(object sender, EventArgs e)
		{
			bool offsetToInside = offsetToInsideCheck.Checked;

			// The check box state is passed straight to the command, then the main window is
			// repainted.
			MeshOffsetMode.OffsetToInside = offsetToInside;

			GlobalFramework.UICallback.RepaintMainWindow();
		}

		private void showPreview_CheckedChanged(object sender, EventArgs e)
		{
			bool showPreview = showPreviewCheck.Checked;

			MeshOffsetMode.ShowPreview = showPreview;

			GlobalFramework.UICallback.RepaintMainWindow();
		}

		private void clearenceNumberBox_ValueChanged(object sender, EventArgs e)
		{
			ParsedNumberBox numberBox = sender as ParsedNumberBox;

			// Ignores events from any sender other than this box.
			if (numberBox == clearenceNumberBox)
			{
				MeshOffsetMode.ClearencePercentage = (double)numberBox.Value;

				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void subdivisionsNumberBox_ValueChanged(object sender, EventArgs e)
		{
			ParsedNumberBox numberBox = sender as ParsedNumberBox;

			if (numberBox == subdivideSmoothLevelsNumberBox)
			{
				// The cast to int drops any fraction, so a typed 2.7 becomes 2 levels.
				MeshOffsetMode.NumberSubdivisions = (int)numberBox.Value;

				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void edgeSizePercentNumberBox_ValueChanged(object sender, EventArgs e)
		{
			ParsedNumberBox numberBox = sender as ParsedNumberBox;

			if (numberBox == edgeSizePercentNumberBox)
			{
				MeshOffsetMode.QuadSizePercentage = (double)numberBox.Value;

				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void offsetDistanceNumberBox_ValueChanged(object sender, EventArgs e)
		{
			ParsedNumberBox numberBox = sender as ParsedNumberBox;

			if (numberBox == offsetDistanceNumberBox)
			{
				// Builds a new Distance from the box's plain number instead of changing the
				// existing one.
				MeshOffsetMode.MeshOffsetDistance = new Distance((double)numberBox.Value);

				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}
		#endregion
	}
}
