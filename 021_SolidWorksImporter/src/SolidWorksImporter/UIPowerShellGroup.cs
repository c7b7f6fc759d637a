/*
 * A settings panel for a shell command, backed by one lazily created CommonShellThicken whose
 * ShellMode holds every parameter. The constructor builds the designer controls and then
 * InitControls copies ShellMode's values into them while IgnoreNotifications is set, so the change
 * handlers do not write those values straight back. Each parameter handler clears existing
 * previews, stores the new value in ShellMode and repaints. The two preview buttons rebuild a
 * preview, and only the full preview refreshes the read-only minimum, maximum and average distance
 * boxes.
 */
using System;
using System.Windows.Forms;


using Teltazo.VPGAGraphManager;
using Teltazo.Cyborg3D.Gui;

using Teltazo.SolidsApplications.ModelState;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

using Teltazo.VPGABrepCmdModes;

using Teltazo.VPGASubObjectCommands.Forms;

using Teltazo.CoreBrep;

using Brep = Teltazo.CoreBrep.Brep;

namespace SolidWorksImporter
{
	public partial class UIPowerShellGroup : UIPrimitiveBase
	{
		/// <summary>
		/// SolidWorks feature passed to the constructor and kept for the panel's lifetime.
		/// </summary>
		public SolidWorks.Interop.sldworks.Feature m_feature;

		private CommonShellThicken m_commonObject = null;

		/// <summary>
		/// True only while InitControls fills the controls; every handler except quickPreview_Click
		/// returns at once while it is set.
		/// </summary>
		public bool		IgnoreNotifications
		{
			get;
			set;
		}

		public BrepShellCmd ShellMode
		{
			get
			{ 
				return CommonObject.ShellMode;  
			}
		}

		/// <summary>
		/// Created on first access with a fixed name; later calls return the same instance, so
		/// ShellMode and the previews all refer to one object.
		/// </summary>
		public CommonShellThicken				CommonObject
		{
			get
			{
				if (m_commonObject == null)
				{
					string name = "PowerShell";

					m_commonObject = new CommonShellThicken(name);
				}

				return m_commonObject;
			}
		}
		
		public UIPowerShellGroup(SolidWorks.Interop.sldworks.Feature feat)
		{
            m_feature = feat;
			// Must run before InitControls, which sets values on the controls created here.
			InitializeComponent();
			
            BackColor   = SubdivisionEditor.Addin.backColor;
            
            
            InitControls();
			

		}

		private void InitControls()
		{
            BrepShellCmd abstractCmd = ShellMode;

            // The editing-mode flag is set even when no shell command exists.
            Global.OpenContext.IsEditingMode = true;


			// With no shell command, the controls keep their designer defaults and no tooltips are
			// attached.
			if (abstractCmd != null)
			{
				IgnoreNotifications = true;

				try
				{
					

					// Minimum stays 0 while the stored distance is loaded and is raised to
					// 0.0000001 only afterwards.
					shellDistanceNumberBox.Minimum = 0;
					shellDistanceNumberBox.Maximum = 100000.0m;
					shellDistanceNumberBox.Value = (decimal)ShellMode.ShellDistance.DistanceInUnits;
					shellDistanceNumberBox.Minimum = 0.0000001m;
					shellDistanceNumberBox.Increment = 0.1m;

					// Bounds are set before Value, so a stored percentage such as 2.5 is checked
					// against 0.01 to 10.
					quadSizeNumberBox.Minimum = 0.01m;
					quadSizeNumberBox.Maximum = 10.0m;
					quadSizeNumberBox.Increment = 0.1m;
					quadSizeNumberBox.Value = (decimal)ShellMode.QuadSizePercentage;

					clearenceNumberBox.Minimum = 1.0m;
					clearenceNumberBox.Maximum = 200.0m;
					clearenceNumberBox.Increment = 10.0m;
					clearenceNumberBox.Value = (decimal)ShellMode.ClearencePercentage;

					offsetToOutsideCheck.Checked	= ShellMode.ShellOutward;				   
					ignoreFacesCheck.Checked		= ShellMode.IgnoreShellFaces;				  
					addBooleanCmdCheck.Checked		= ShellMode.AddCombine;

					// These boxes are disabled in the designer and only display the distances held
					// in ShellMode.
					minDistanceNumberBox.Value		= (decimal)ShellMode.MinimumDistance.DistanceInUnits;
					maxDistanceNumberBox.Value		= (decimal)ShellMode.MaximumDistance.DistanceInUnits;
					averageDistanceNumberBox.Value	= (decimal)ShellMode.AverageDistance.DistanceInUnits;

					IwToolTip tooltip = new IwToolTip();

					tooltip.SetToolTip(distanceLabel, CommandStrings.UIShell_Distance);
					tooltip.SetToolTip(shellDistanceNumberBox, CommandStrings.UIShell_Distance);
					tooltip.SetToolTip(quadSizeLabel, CommandStrings.UIShell_QuadSize);
					tooltip.SetToolTip(quadSizeNumberBox, CommandStrings.UIShell_QuadSize);
					tooltip.SetToolTip(ignoreFacesCheck, CommandStrings.UIShell_IgnoreFaces);
					tooltip.SetToolTip(offsetToOutsideCheck, CommandStrings.UIShell_Outside);
					tooltip.SetToolTip(clearenceLabel, CommandStrings.UIShell_Clearence);
					tooltip.SetToolTip(clearenceNumberBox, CommandStrings.UIShell_Clearence);
				}
				finally
				{
					// Runs even if an assignment above throws, so the handlers are never left
					// silenced.
					IgnoreNotifications = false;
				}
			}
		}

		private void offsetToOutside_CheckedChanged(object sender, EventArgs e)
		{
			if (IgnoreNotifications == true) return;

			// Previews are cleared before ShellMode changes, so none stays on screen after its
			// parameter has changed.
			CommonObject.ClearPreviews(false);

			var toggle = this.offsetToOutsideCheck.Checked;

			ShellMode.ShellOutward = toggle;

			Global.RepaintAllViews();
			GlobalFramework.UICallback.RepaintMainWindow();
		}

		private void quickPreview_Click(object sender, EventArgs e)
		{
			// Hides the result brep and turns display back on for the SolidWorks bodies named by
			// PersistentIDS before the quick preview is built.
			CommonShellThicken.GetResultBrep().IsVisible = false;

			var bodies = SolidWorksImporter.SwUtilities.GetTagStringBodies(ShellMode.PersistentIDS);

			foreach (SolidWorks.Interop.sldworks.Body2 body in bodies)
				{
					body.DisableDisplay = false;
				}

			SubdivisionEditor.Addin.SubDEditor.DrawEveryBrep = false;

			var gutter = ShellMode;

			CommonObject.UpdateQuickPreview();

			Global.RepaintAllViews();
			GlobalFramework.UICallback.RepaintMainWindow();
		}

		private void ignoreFaces_CheckedChanged(object sender, EventArgs e)
		{
			if (IgnoreNotifications == true) return;

			CommonObject.ClearPreviews(false);

			var toggle = this.ignoreFacesCheck.Checked;

			ShellMode.IgnoreShellFaces = toggle;

			Global.RepaintAllViews();
			GlobalFramework.UICallback.RepaintMainWindow();
		}

		private void addBooleanCommand_CheckedChanged(object sender, EventArgs e)
		{
			if (IgnoreNotifications == true) return;

			CommonObject.ClearPreviews(false);

			var toggle = this.addBooleanCmdCheck.Checked;

			ShellMode.AddCombine = toggle;

			Global.RepaintAllViews();
			GlobalFramework.UICallback.RepaintMainWindow();
		}

		private void fullPreview_Click(object sender, EventArgs e)
		{
			// Unlike the quick preview, this does nothing while notifications are ignored.
			if (IgnoreNotifications == true) return;

				CommonObject.UpdateFullPreview();

				// The distance readouts are refreshed only after UpdateFullPreview has run.
				minDistanceNumberBox.Value		= (decimal)ShellMode.MinimumDistance.DistanceInUnits;
				maxDistanceNumberBox.Value		= (decimal)ShellMode.MaximumDistance.DistanceInUnits;
				averageDistanceNumberBox.Value	= (decimal)ShellMode.AverageDistance.DistanceInUnits;

				// Repainting is re-enabled before the views are repainted.
				Global.RepaintAllViewsDisabled = false;
				Global.RepaintAllViews();
				GlobalFramework.UICallback.RepaintMainWindow();
		}

		private void shellDistanceNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if (IgnoreNotifications == true) return;

			CommonObject.ClearPreviews(false);

			SubdivisionEditor.Addin.SubDEditor.DrawEveryBrep = false;

			ParsedNumberBox pnb = sender as ParsedNumberBox;

			// Only the shell distance box is handled; any other sender is ignored apart from the
			// cleared previews.
			if (pnb == shellDistanceNumberBox)
			{
				// Reads the part document's linear unit preference and maps it to the matching
				// internal unit.
				var swUnits = SwUtilities.SwToIwUnits((SolidWorks.Interop.swconst.swLengthUnit_e)
					SwUtilities.GetPartModDoc().Extension.GetUserPreferenceInteger(
					(int)SolidWorks.Interop.swconst.swUserPreferenceIntegerValue_e.swUnitsLinear,
					(int)SolidWorks.Interop.swconst.swUserPreferenceOption_e.swDetailingNoOptionSpecified));

				var scale = PlatformContext.ConversionScale(Teltazo.SolidsSharp.Brep.IwUnits.Millimeter, swUnits);

				// The box value is converted by SwToIwUnitValConvert and then divided by the
				// millimetre-to-document-unit scale before it is stored as a Distance.
				ShellMode.ShellDistance = new Teltazo.SolidsSharp.Core.Distance(SwUtilities.SwToIwUnitValConvert((double)pnb.Value) / scale);

				Global.RepaintAllViews();
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void clearenceNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if (IgnoreNotifications == true) return;

			CommonObject.ClearPreviews(false);

			ParsedNumberBox pnb = sender as ParsedNumberBox;

			if (pnb == clearenceNumberBox)
			{
				// Stored as entered, so 50 in the box sets a 50.0 percentage.
				ShellMode.ClearencePercentage = (double)pnb.Value;

				Global.RepaintAllViews();
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}

		private void quadSizeNumberBox_ValueChanged(object sender, EventArgs e)
		{
			if (IgnoreNotifications == true) return;

			CommonObject.ClearPreviews(false);

			ParsedNumberBox pnb = sender as ParsedNumberBox;

			if (pnb == this.quadSizeNumberBox)
			{
				// Stored as entered, within the 0.01 to 10 range set in InitControls.
				ShellMode.QuadSizePercentage = (double)pnb.Value;

				Global.RepaintAllViews();
				GlobalFramework.UICallback.RepaintMainWindow();
			}
		}
	}
}
