/*
 * Forwards top-level mouse events to this command mode's own handlers and draws only in the active
 * viewport. By default, releasing the right or middle button accepts and pops the mode. If MouseUp
 * or MouseMove throws, the exception is not passed on: a global severe-error flag is set and all
 * views are repainted.
 */
using System;


using Teltazo.OpenGL;


namespace Teltazo.VPGATopLevelObjects
{
	public abstract class VPGATopLevelDistributorCommandMode : AbstractTopLevelCommandMode
	{
		protected VPGATopLevelDistributorCommandMode()
			: base(null)
		{
		}

		#region Virtual Methods That DONT Need Base Calls

		/// <summary>
		/// Override to return false so right and middle releases reach MouseUp.
		/// </summary>
		public virtual bool RightClickExitsCommandMode()
		{
			return true;
		}

		public override void Render(Viewport viewport)
		{
			if (viewport == Global.ActiveViewport)
				base.Render(viewport);

			// The mode's name is drawn at (5,5) in size 16 only when the platform setting is
			// enabled.
			if (viewport == Global.ActiveViewport && Global.PlatformSettings.DisplayCommandModeName)
				Viewport.DrawStringOnScreen(ToString(), 5, 5, Global.PlatformSettings.TextColor, 16, ViewportFontStyle.Regular);

		}

		public override void MouseUpTopLevel(object sender, IwMouseData e)
		{
			if (e.RightButton || e.MiddleButton)
			{

				if (RightClickExitsCommandMode())
				{
					// The early return skips MouseUp and leaves m_leftDown unchanged.
					AcceptAndPopCommandMode();
					return;
				}

			}
			try
			{
				MouseUp(sender, e);
			}
			catch
			{
				Global.SevereErrorExitCommand = true;
				Global.RepaintAllViews();
				return;
			}

			// Cleared after any button's release that reaches MouseUp without throwing.
			m_leftDown = false;
		}
		public override void MouseHoverTopLevel(object sender, IwMouseData e)
		{
			MouseHover(sender, e);
		}

		public override void MouseWheelTopLevel(object sender, IwMouseData e)
		{
			MouseWheel(sender, e);
		}
		public override void MouseClickTopLevel(object sender, IwMouseData e)
		{
			MouseClick(sender, e);
		}

		public override void MouseMoveTopLevel(object sender, IwMouseData e)
		{
			try
			{
				MouseMove(sender, e);
			}
			catch
			{
				Global.SevereErrorExitCommand = true;
				Global.RepaintAllViews();
			}
		}

		public override void MouseDoubleClickTopLevel(object sender, IwMouseData e)
		{
			MouseDoubleClick(sender, e);
		}

		public override void MouseEnterTopLevel(object sender, EventArgs e)
		{
			Teltazo.SolidsSharp.Core.GlobalCore.UICallback.FocusKeyboardOnRibbonWindow();
		}

		public override void MouseLeaveTopLevel(object sender, EventArgs e)
		{
			Teltazo.SolidsSharp.Core.GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);
			Global.RepaintAllViews();
		}

		#endregion
	}
}
