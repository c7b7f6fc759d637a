using System;
using System.Windows.Forms;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphics;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGAMeshCmdModes;

namespace SolidWorksImporter
{
    /// <summary>
    /// Summary description for UINormalPushGroup.
    /// </summary>
    public partial class UINormalPushGroup : Teltazo.VPGASubObjectCommands.UI.SwUserControl
    {
        private VPGASubDObject Subd 
		{ 
			get 
			{ 
				return Global.CurrentEditingObject as VPGASubDObject;
			}
		}
		#region Constructors
		public UINormalPushGroup()
		{
			InitializeComponent();
            BackColor = SubdivisionEditor.Addin.backColor;

			InitControls();

            // Subscribed only after InitControls, so the PushDistance reset made there is not
            // echoed into the box; InitControls fills the box with the reset distance itself.
            this.NormalPushMode.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(ChamferMode_PropertyChanged);
		}

		private void ChamferMode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			Teltazo.VPGASubObjectCommands.NormalPushCmd mode = sender as Teltazo.VPGASubObjectCommands.NormalPushCmd;
			if(mode != null)
			{
				if(e.PropertyName == "PushDistance")
				{
					distanceNumberBox.Value = ((Decimal)SwUtilities.IwToSwUnitValConvert(mode.PushDistance.InUniversal()));
				}
			}
		}

		void InitControls()
		{
			Teltazo.VPGASubObjectCommands.NormalPushCmd mode = this.NormalPushMode;
			if(mode != null)
			{
				distanceNumberBox.DecimalPlaces = 2; 
				distanceNumberBox.Increment = new Decimal(1);
				// Negative distances are accepted; the box spans plus or minus 1,000,000 display
				// units at two decimals.
				distanceNumberBox.Minimum = new Decimal(-1000000);
				distanceNumberBox.Maximum = new Decimal(1000000);
				// The box shows, in document units, the initial push distance that the mode is reset
				// to below.
				distanceNumberBox.Value = ((Decimal)SwUtilities.IwToSwUnitValConvert(mode.InitialPushDistance));
				
                // The two settings are changed inside the SkipUpdates/ResumeUpdates pair;
                // ResumeUpdates must still run after them.
                mode.SkipUpdates();

                mode.MagnitudeType = Teltazo.SolidsSharp.Polygon.IwMagnitudeType.Parallel;
				mode.PushDistance = new Distance(mode.InitialPushDistance);

                mode.ResumeUpdates();

                Teltazo.VPGAGraphics.IwToolTip tips = new Teltazo.VPGAGraphics.IwToolTip();
				tips.SetToolTip(distanceLabel,
                    CommandStrings.UINormalPush_Distance );
				tips.SetToolTip(distanceNumberBox,
                    CommandStrings.UINormalPush_Distance );
			}
		}

		#endregion Constructors

		#region Callbacks
		private void distanceNumberBox_ValueChanged(object sender, System.EventArgs e)
        {
            ParsedNumberBox box = sender as  ParsedNumberBox;
			if(box == distanceNumberBox)
			{
                // The box holds display units; SwToIwUnitValConvert turns them into the units
                // Distance is built from, the reverse of the IwToSwUnitValConvert reading used to
                // fill the box.
                double value = SwUtilities.SwToIwUnitValConvert((double)(double)box.Value);
				NormalPushMode.PushDistance = new Distance(value);
				Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		#endregion Callbacks


    }
}
