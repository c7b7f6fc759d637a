/*
 * Builds and runs a SolidWorks PropertyManager page for the PowerShell and PowerThicken commands.
 * UpdateUI records whether the face selector should show and marks the page as creating. It then
 * calls CreatePropertyManagerPage, which creates the handler and the page only when they are
 * missing, and adds a face selection group and a group hosting a window. Show attaches an empty
 * parent form's handle to that window control and displays the page. SetPowerShell or
 * SetPowerThicken then fill that form with the matching options group and retitle the page. Close,
 * CloseSelectors and OnClose reset the flags and drop the page and control references.
 */
using System;

using Teltazo.VPGATopLevelObjects;
using IPRWindows;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using swPms = SolidWorks.Interop.swpublished;

namespace SolidWorksImporter
{
	/// <summary>
	/// UserPMPage form for creating a new shell.
	/// </summary>
	public class PowerShellPMPage : UserPMPage3
	{
		#region variables

		/// <summary>
		/// Control IDs passed to AddGroupBox and AddControl; each control on the page gets its own
		/// value.
		/// </summary>
		public int surfaceSelectionGroupID = 123109;
		public int surfaceSelectionListID = 123114;
		

		public int baseOptionsGroupID = 123106;
		public int baseOptionsFormID = 123107;

		public Teltazo.SolidsSharp.Core.IwTArray<Face2> facesToShell = new Teltazo.SolidsSharp.Core.IwTArray<Face2>();
		public Teltazo.SolidsSharp.Core.IwTArray<Body2> bodiesToShell = new Teltazo.SolidsSharp.Core.IwTArray<Body2>();

		/// <summary>
		/// The master page for shell creation
		/// </summary>
		public IPropertyManagerPage2 ShellingPropertyPage = null;

		/// <summary>
		/// Empty parent form whose handle is embedded through baseOptionsForm; options groups
		/// become its child controls. It is created in Show, and the Set methods below do nothing
		/// while it is null.
		/// </summary>
		public UIEmptyParent baseForm;

		#region variables: needed for creation

		/// <summary>
		/// The surface selection group box
		/// </summary>
		private IPropertyManagerPageGroup surfaceSelectionGroup = null;

		/// <summary>
		/// The surface selection list box
		/// </summary>
		public IPropertyManagerPageSelectionbox surfaceSelectionList = null;

		/// <summary>
		/// The group with the options form in it
		/// </summary>
		private IPropertyManagerPageGroup baseOptionsGroup = null;

		/// <summary>
		/// Window-from-handle control that shows baseForm inside the options group.
		/// </summary>
		private IPropertyManagerPageWindowFromHandle baseOptionsForm = null;


		#endregion variables: needed for creation
		/// <summary>
		/// The UI Group with Options for selecting a BaseSurface
		/// </summary>
		public UIPowerShellGroup PowerShellOptions;
		public UIPowerThickenGroup PowerThickenOptions;
		#endregion variables

		#region properties
		
		/// <summary>
		/// Set by UpdateUI and cleared by CloseSelectors; AddControls reads it to show or hide the
		/// face selection group.
		/// </summary>
		private bool m_showSurfaceSelector = false;
		public bool ShowSurfaceSelector
		{
			get { return m_showSurfaceSelector; }
		}
		/// <summary>
		/// True from UpdateUI until CloseSelectors; SetSurfaceChanged forwards face counts only
		/// while it is true.
		/// </summary>
		public bool IsCreating = false;

		#endregion properties

		#region constructors
		public PowerShellPMPage()
		{
			
			try
			{
				// Resource strings for the page follow this culture; any failure is swallowed and
				// the thread keeps its current culture.
				System.Threading.Thread.CurrentThread.CurrentUICulture = GlobalOptionsWindow.CurrentUICulture;
			}
			catch (Exception)
			{
			}

			// When an edit page is open, the FeatureManager pane is widened so that page's
			// selection group fits.
			if((SubdivisionEditor.Addin != null) 
				&& (SubdivisionEditor.Addin.ActiveModDoc != null) && (Global.OpenContext != null))
			{
				EditSubdPMPage editSubdPage = Global.OpenContext.UserPage as EditSubdPMPage;
				if(editSubdPage != null)
				{
					bool selGroupWasNull = false;
					if (editSubdPage.selGroup == null)
					{
						// A temporary group is created only to measure its radio button, and is
						// reset to null further down so the edit page keeps its original state.
						editSubdPage.selGroup = new UISelectionGroup();
						selGroupWasNull = true;
					}
					// Left edge plus 2.1 radio widths, e.g. X 100 and width 60 give 100 + 126 =
					// 226 pixels.
					int spaceNeeded = editSubdPage.selGroup.vertRadio.Location.X + (int)(2.1 * editSubdPage.selGroup.vertRadio.Width);
					
					if(SubdivisionEditor.Addin.ActiveModDoc.GetFeatureManagerWidth() < spaceNeeded)
					{
						SubdivisionEditor.Addin.ActiveModDoc.SetFeatureManagerWidth(spaceNeeded);
					}
					
					if (selGroupWasNull)
					{
						editSubdPage.selGroup = null;
					}
				}
			}
		}
		#endregion constructors

		#region methods

		/// <summary>
		/// Releases the page and its controls.
		/// </summary>
		public void OnClose()
		{
			// With the handler and page cleared, the next CreatePropertyManagerPage builds both
			// again, and AddControls adds every control again.
			handler = null;
			this.ShellingPropertyPage = null;

			surfaceSelectionGroup = null;
			surfaceSelectionList = null;
			baseOptionsGroup = null;
			baseOptionsForm = null;
			PowerShellOptions = null;
			baseForm = null;
			PowerThickenOptions = null;
		}

		protected override void AddControls()
		{
			SubdivisionEditor.Addin.AttachEventsToCurrentDocument(true, false, true);
			short leftAlign = -1;
			short fullWidth = -1;
			int numItems = -1;
			

			// Groups are added only when their field is null, so a repeated call does not
			// duplicate them.
			if (surfaceSelectionGroup == null)
			{

				numItems = (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Visible | (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded;
				surfaceSelectionGroup = (IPropertyManagerPageGroup)ShellingPropertyPage.AddGroupBox(
					surfaceSelectionGroupID,
					"Face Selection Set",
					numItems);

				numItems = (int)swAddControlOptions_e.swControlOptions_Visible | (int)swAddControlOptions_e.swControlOptions_Enabled;
				// Passed as the alignment argument, so the selection box is indented.
				fullWidth = (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_Indent;

				surfaceSelectionList = (IPropertyManagerPageSelectionbox)surfaceSelectionGroup.AddControl(
					surfaceSelectionListID,
					(short)swPropertyManagerPageControlType_e.swControlType_Selectionbox,
					"Face Selection Set",
					fullWidth,
					numItems,
					"Face Selection Set");

				// Restricts picks to faces; the array is boxed as object because
				// SetSelectionFilters takes a variant.
				swSelectType_e[] surfaceSelFilters = { swSelectType_e.swSelFACES };
				object filterType = surfaceSelFilters;
				surfaceSelectionList.AllowMultipleSelectOfSameEntity = false;
				surfaceSelectionList.SingleEntityOnly = false;
				surfaceSelectionList.Height = 40;
				surfaceSelectionList.SetSelectionFilters(filterType);
			}

			numItems = (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Visible | (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded;
			if (baseOptionsGroup == null)
			{
				baseOptionsGroup = (IPropertyManagerPageGroup)ShellingPropertyPage.AddGroupBox(
					baseOptionsGroupID,
					Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDCreatPMP_BaseOptions,
					numItems);

				numItems = (int)swAddControlOptions_e.swControlOptions_Visible | (int)swAddControlOptions_e.swControlOptions_Enabled;
				leftAlign = (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge;
				baseOptionsForm = (IPropertyManagerPageWindowFromHandle)baseOptionsGroup.AddControl(
					baseOptionsFormID,
					(short)swPropertyManagerPageControlType_e.swControlType_WindowFromHandle,
					Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDCreatPMP_BaseOptions,
					leftAlign,
					numItems,
					Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UISubDCreatPMP_BaseOptions);
				// Height gives the embedded options form room for its controls.
				baseOptionsForm.Height = 250;
			}

			#region show/hide controls based on m_showSurfaceSelector

			// Visibility is applied on every call, including when the groups already existed.
			if (m_showSurfaceSelector == true)
			{
				surfaceSelectionGroup.Visible = true;
				surfaceSelectionGroup.Expanded = true;

				// Focus sends graphics picks into this box.
				surfaceSelectionList.SetSelectionFocus();
			}
			else
			{
				surfaceSelectionGroup.Visible = false;
				surfaceSelectionGroup.Expanded = false;
			}

			#endregion show/hide controls based on m_showSurfaceSelector
		}

		protected override void CreatePropertyManagerPage()
		{
			int valType = 0;
			int dialogOptions = (int)swPropertyManagerPageOptions_e.swPropertyManagerOptions_OkayButton |
				(int)swPropertyManagerPageOptions_e.swPropertyManagerOptions_CancelButton;

			if (handler == null)
			{
				handler = new PowerShellPMPHandler();
			}

			if (ShellingPropertyPage == null)
			{
				ShellingPropertyPage = (IPropertyManagerPage2)SubdivisionEditor.Addin.iSwApp.CreatePropertyManagerPage(
                    Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.UIPrim_Lbl_PowerShell,
					dialogOptions, handler, ref valType);
			}

			// valType receives the creation status, and controls are added only when it is zero.
			// Exceptions from AddControls are shown to the user instead of being rethrown.
			if (ShellingPropertyPage != null && valType == 0)
			{
				try
				{
					AddControls();
				}
				catch (System.Exception ex)
				{
					SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(ex.Message, 0, 0);
				}
			}
		}

		public override void Show()
		{
			//prevent catching ctrl-z/ctrl-y events while this pm page is showing
			DocViewHandler.PreventUndoRedoKeys = true;

			if (ShellingPropertyPage != null)
			{
				// The parent form is created once and reused on later calls to Show.
				if (baseForm == null)
				{
					baseForm = new UIEmptyParent();
				}

				baseForm.PerformLayout();
				if (baseOptionsForm != null)
				{
					// The form handle is given to the window control as a 64-bit value before
					// Show2 displays the page.
					baseOptionsForm.SetWindowHandlex64(baseForm.Handle.ToInt64());
				}
				
				ShellingPropertyPage.Show2(0);

				// Redraws the part view after the page opens, when a part document is available.
				ModelDoc2 modelDoc = SwUtilities.GetPartModDoc();
				if (modelDoc != null)
				{
					modelDoc.GraphicsRedraw2();
				}
			}
		}

		public void SetGreenCheck(bool enable = true)
		{
			// Enables or disables the OK button; the page must already exist.
			ShellingPropertyPage.EnableButton((int)swPropertyManagerPageButtons_e.swPropertyManagerPageButton_Ok, enable);
		}

        public void SetPowerThicken(Feature feat)
        {
            if (baseForm != null)
            {
                // InitPrimitive clears the parent form first, so it holds one options group at a
                // time.
                InitPrimitive("PowerThicken");
                this.PowerThickenOptions = new UIPowerThickenGroup(feat);
                baseForm.Controls.Add(PowerThickenOptions);
                baseForm.Show();
                SetPowerShellMessage();
            }
        }

		public void SetPowerShell(Feature feat)
		{
			if (baseForm != null)
			{
				InitPrimitive("PowerShell");
				this.PowerShellOptions = new UIPowerShellGroup(feat);
                baseForm.Controls.Add(PowerShellOptions);
				baseForm.Show();
				SetPowerShellMessage();
			}
		}

		public void SetBodyShowOnGreenCheck(bool state)
		{
			// The handler must already exist, which means CreatePropertyManagerPage has run.
			handler.ShowSelectedBodyOnGreenCheck = state;
		}

		private void InitPrimitive(string primName)
		{
			if (baseForm != null)
			{
				// Gives the handler this page and flags it as creating. The caption becomes e.g.
				// "PowerShell " plus the options text, and the title becomes the create text plus
				// " PowerShell".
				handler.CreatingPrimitive = true;
				handler.Page = this;
				baseForm.Controls.Clear();
				this.baseOptionsGroup.Caption = string.Concat(primName, " ", Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.OptionsText);
				this.ShellingPropertyPage.Title = string.Concat(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.Create, " ", primName);
			}
		}
		
		public void SetSurfaceChanged(int count)
		{
			if (baseForm != null)
			{
				// The count reaches the options group only when the form exists, the page is
				// creating and a PowerShell group is present.
				if (IsCreating == true)
				{
					if (PowerShellOptions != null)
					{
						this.PowerShellOptions.SampleSurface(count);
					}
				}
			}
		}

        public void SetPowerThickenMessage()
        {
            string str1 = "Pick a SolidWorks Surface Body for Thickens.  Hit the green check to begin editing.";

            ShellingPropertyPage.SetMessage3(str1,
                4,
                1,
                Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.PMP_ActionRequired);
        }

		public void SetPowerShellMessage()
		{
			string str1 = "Pick a SolidWorks Faces for Shelling.  Hit the green check to begin editing.";

			ShellingPropertyPage.SetMessage3(str1,
				4,
				1,
				Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.PMP_ActionRequired);
		}

		public void ClearPageMessage(bool setupPagesForSelection = true)
		{
			// Replaces the action prompt with the closed message.
			ShellingPropertyPage.SetMessage3(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.PMP_ClosedMessage,
				2,
				2,
                Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.PMP_Closed);
		}

		/// <summary>
		/// For the CancelPage method.
		/// Closes selectors without turning off PowerShell Mode.
		/// </summary>
		public void CloseSelectors()
		{
			this.IsCreating = false;
			m_showSurfaceSelector = false;
		}

		public override void Close()
		{
			if (ShellingPropertyPage != null)
			{
				// Passing false closes the page without OK; the flags below are reset even when no
				// page exists.
				ShellingPropertyPage.Close(false);
			}
			CloseSelectors();
		}

		public void UpdateUI(bool showSketchSelector,
			bool showPlaneSelector,
			bool showSurfaceSelector)
		{
			// The flag is stored before CreatePropertyManagerPage runs, so AddControls shows or
			// hides the face group to match it.
			m_showSurfaceSelector = showSurfaceSelector;

			this.IsCreating = true;
			CreatePropertyManagerPage();
			Show();
		}

		#endregion methods
	}
}
