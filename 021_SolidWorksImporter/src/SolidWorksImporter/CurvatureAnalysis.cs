/*
 * Floating window that lets the user view and override the curvature range used to color the
 * subdivision object being edited. The range lives in static HSLColor fields shared with the
 * coloring code. SetMinMaxCurvatureTextBox copies that range into the two boxes, and the box
 * handlers write typed values back and set the manual flag. Recalculate clears the flag and resets
 * the range; a style change only clears the flag. Every handler that acts invalidates color data,
 * refreshes the boxes and repaints the main window. The m_updateUI flag lets the change handlers
 * ignore writes made by the code itself.
 */
using System;
using System.Windows.Forms;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.SolidsSharp.Polygon;
using SubdivisionEditor;
using SolidWorks.Interop.swconst;

namespace SolidWorksImporter
{
   public partial class CurvatureAnalysis : FloatingWindow
   {
      /// <summary>
      /// True while the code itself fills the boxes or the combo; the change handlers do nothing
      /// while it is set, so text written by the window is not read back as a user override.
      /// </summary>
      private bool m_updateUI;

      public CurvatureAnalysis(CheckBox linkedUIToggle)
         : base(linkedUIToggle)
      {
         InitializeComponent();

         LoadParsedNumberBoxes();

         // CurrentEditingObject may not be a VPGASubDObject; then the boxes stay empty and InitUI,
         // which dereferences subd, is skipped.
         if (subd != null)
         {
            subd.Invalidate(ValidationTypes.ColorData);

            SetMinMaxCurvatureTextBox(); // Only set when the object is valid. This prevents the textbox from being set to 0

            InitUI();
         }
      }

      /// <summary>
      /// Shows the shared range in document units, rounded to four places with the unit suffix
      /// appended; for example, a converted max of 2.54321 shows as "2.5432" followed by
      /// modelUnits.
      /// </summary>
      public void SetMinMaxCurvatureTextBox()
      {
         m_updateUI = true;

         double max = Math.Round(SwUtilities.IwToSwUnitValConvert(HSLColor.globalCurvatureMax), 4);
         double min = Math.Round(SwUtilities.IwToSwUnitValConvert(HSLColor.globalCurvatureMin), 4);

         maxCurvatureTextBox.Text = max.ToString() + modelUnits;
         minCurvatureTextBox.Text = min.ToString() + modelUnits;

         m_updateUI = false;
      }

      /// <summary>
      /// Empty when no document is active; otherwise a space plus the name of the length unit taken
      /// from the first entry of GetUnits.
      /// </summary>
      private string modelUnits
      {
         get
         {
            if (Addin.ActiveModDoc == null)
               return "";


            swLengthUnit_e units = (swLengthUnit_e)((short[])Addin.ActiveModDoc.GetUnits())[0];

            return " " + SwUtilities.GetUnitName(units);
         }
      }

      /// <summary>
      /// Length unit of the active document, falling back to inches when none is open; typed values
      /// are converted from this unit.
      /// </summary>
      private swLengthUnit_e documentUnits
      {
         get
         {
            if (Addin.ActiveModDoc == null)
               return swLengthUnit_e.swINCHES;

            return (swLengthUnit_e)((short[])Addin.ActiveModDoc.GetUnits())[0];
         }
      }

      public VPGASubDObject subd
      {
         get { return Global.CurrentEditingObject as VPGASubDObject; }
      }

      //UI Tooltips
      void InitUI()
      {
         IwToolTip tooltips = new IwToolTip();

         tooltips.SetToolTip(this.maxCurvatureTextBox.TextBox, Strings.CommandStrings.UICurvature_Tip_MaxVal);
         tooltips.SetToolTip(this.minCurvatureTextBox.TextBox, Strings.CommandStrings.UICurvature_Tip_MinVal);
         tooltips.SetToolTip(this.curvatureCombo, Strings.CommandStrings.UICurvature_Tip_CurvatureSetting); //Style drop-down menu
         tooltips.SetToolTip(this.recalculateButton, Strings.CommandStrings.UICurvature_Tip_Recalculate);

         m_updateUI = true;

         // Only MinRadius selects index 0; every other display type selects index 1. The flag
         // stops this selection from running the change handler.
         if (subd.curvatureDisplayType == CurvatureDisplayType.MinRadius)
         {
            curvatureCombo.SelectedIndex = 0;
         }
         else
         {
            curvatureCombo.SelectedIndex = 1;
         }

         m_updateUI = false;

         // Rotates the button's image in place by 180 degrees, so a second call would turn it
         // back.
         button1.BackgroundImage.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
      }

      /// <summary>
      /// On show, refreshes the boxes from the shared range, then sets the same manual flag the box
      /// handlers set for typed values.
      /// </summary>
      public override void InitializeOnShow()
      {
         if (subd != null)
         {
            SetMinMaxCurvatureTextBox();
            HSLColor.useManualUserCurvatureMinMax = true;
         }
      }

      void LoadParsedNumberBoxes()
      {
      }

      /// <summary>
      /// Recalculates the Max and Min Curvature Manually based on what curvature setting it is on
      /// </summary>
      private void recalculateButton_Click(object sender, EventArgs e)
      {
         HSLColor.useManualUserCurvatureMinMax = false;

         // The max starts far below and the min far above any real value before Invalidate
         // rebuilds the color data. Afterwards a max still under minimumCurvatureTolerance,
         // including the untouched starting value, becomes 0, and so does a min under it.
         HSLColor.globalCurvatureMax = -1.7976931348623158e+307;
         HSLColor.globalCurvatureMin = 1.7976931348623158e+307;

         subd.Invalidate(ValidationTypes.ColorData);

         if (HSLColor.globalCurvatureMax < minimumCurvatureTolerance)
         {
            HSLColor.globalCurvatureMax = 0;
         }
         if (HSLColor.globalCurvatureMin < minimumCurvatureTolerance)
         {
            HSLColor.globalCurvatureMin = 0;


         }

         SetMinMaxCurvatureTextBox();

         GlobalFramework.UICallback.RepaintMainWindow();
      }

      private void curvatureCombo_SelectedIndexChanged(object sender, EventArgs e)
      {
         if ((subd == null) || (m_updateUI == true))
            return;

         HSLColor.useManualUserCurvatureMinMax = false;
         // The cast needs the combo order to match CurvatureDisplayType: index 0 must be
         // MinRadius, as InitUI assumes when mapping back.
         subd.curvatureDisplayType = (CurvatureDisplayType)curvatureCombo.SelectedIndex;
         subd.Invalidate(ValidationTypes.ColorData);

         SetMinMaxCurvatureTextBox();

         GlobalFramework.UICallback.RepaintMainWindow();
      }

      protected override void OnFormClosing(FormClosingEventArgs e)
      {
         // Restores the default shader display before the window closes.
         Addin.ExecuteShader(Strings.CommandLabels.ShaderDisplayDefault);
         base.OnFormClosing(e);
      }

      //Retrieve max curvature from box and convert units
      double GetLength(ParsedNumberBox numberBox)
      {
         return Converttosw((double)numberBox.Value);
      }

      /// <summary>
      /// Converts a value in the document's length unit to internal units, the reverse of the
      /// conversion used for display.
      /// </summary>
      double Converttosw(double val)
      {
         return SwUtilities.SwToIwUnitValConvert(val, documentUnits, 15);
      }

      private void OnMaximumValueTextBoxChanged(object sender, EventArgs e)
      {
         // Stores the converted value as the new max, marks the range manual and rebuilds colors.
         // A max under the tolerance is then zeroed, and the box is rewritten with the rounded
         // value and units.
         if (m_updateUI == false)
         {
            HSLColor.globalCurvatureMax = GetLength(maxCurvatureTextBox);
            HSLColor.useManualUserCurvatureMinMax = true;
            subd.Invalidate(ValidationTypes.ColorData);

            if (HSLColor.globalCurvatureMax < minimumCurvatureTolerance)
            {
               HSLColor.globalCurvatureMax = 0;
            }

            SetMinMaxCurvatureTextBox();
            GlobalFramework.UICallback.RepaintMainWindow();
         }

      }

      //Retrieve min curvature from box and convert units
      private void OnMinimumValueTextBoxChanged(object sender, EventArgs e)
      {
         // Same path as the max box: store, mark manual, rebuild colors, zero a value under the
         // tolerance, rewrite both boxes and repaint.
         if (m_updateUI == false)
         {
            HSLColor.globalCurvatureMin = GetLength(minCurvatureTextBox);
            HSLColor.useManualUserCurvatureMinMax = true;
            subd.Invalidate(ValidationTypes.ColorData);

            if (HSLColor.globalCurvatureMin < minimumCurvatureTolerance)
            {
               HSLColor.globalCurvatureMin = 0;
            }

            SetMinMaxCurvatureTextBox();
            GlobalFramework.UICallback.RepaintMainWindow();

         }
      }
   }
}
