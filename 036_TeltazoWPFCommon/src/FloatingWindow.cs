/*
 * A fixed tool-style WinForms window that stays on top and is positioned manually, with IsShown
 * tracking whether it is visible. ShowForm shows the window, calls the InitializeOnShow hook and
 * then sets IsShown. When the user closes the window, OnFormClosing cancels the close and hides it
 * instead, so the same instance can be shown again. Both the closing and closed handlers call
 * Global.GetSelectionCmdMode.
 */
using Teltazo.VPGATopLevelObjects;
using System;
using System.Windows.Forms;
using System.Windows;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Teltazo.WPFCommon
{
	public class FloatingWindow : Form
	{
		public bool IsShown { get; private set; }

		private const int GWL_STYLE = -16;			   //hex constant for style changing
		private const uint WS_POPUP = 0x80000000;		  //constant for changing to a popup
		private const uint WS_CHILD = 0x40000000;		  //constant for changing to a child

		[DllImport("user32.dll", SetLastError = true)]
		private static extern uint GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll")]
		private static extern int SetWindowLong(IntPtr hWnd, int nIndex, uint dwNewLong);

		public FloatingWindow()
		{
			Init();
		}

		public FloatingWindow(int left, int top)
		{
			Init();
			// StartPosition is set to Manual in Init, which is why Left and Top assigned here are
			// kept when the form is shown.
			Left = left;
			Top = top;
		}

		private void Init()
		{
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			ShowIcon = false;
			StartPosition = FormStartPosition.Manual;
			TopMost = true;
		}

		/// <summary>
		/// Shows the window as a modal dialog.
		/// </summary>
		public void ShowDialogAsSWChild()
		{
			ShowDialog();
		}

		

		public void ShowForm()
		{
			Show();
			InitializeOnShow();
			this.IsShown = true;
		}

		public virtual void InitializeOnShow()
		{ }

		protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			Global.GetSelectionCmdMode();
		}

		public void HideForm(bool setLocationDefault = true)
		{
			this.Hide();
			this.IsShown = false;
		}

		public void ChangeFormVisibility(bool showForm)
		{
			if (showForm)
				ShowForm();
			else
				HideForm();
		}

		public virtual void EnableControls(bool enable)
		{
			Control.ControlCollection ctrles = Controls;
			// Only direct children are toggled; nested controls follow their container's Enabled
			// state.
			for (int c = 0, cs = ctrles.Count; c < cs; c++)
			{
				ctrles[c].Enabled = enable;
			}
		}

		protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
		{
			HideForm();
			// Cancelling keeps the form from being disposed, so later ShowForm calls reuse it.
			e.Cancel = true;
			Global.GetSelectionCmdMode();
		}
	}





} 
