using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

using Avalonia.Controls;
using Avalonia.Input;

using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{

/// <summary>
/// Stack based objects which manage a command stack.
/// Only the top command on the stack gets/receives forwarded events, and any
/// object in the stack can push onto the stack the next command.
/// Any generic inquires via the IwUICallback object will also be routed
/// to the command at the head of the stack.
/// </summary>
///
public sealed class CommandModeController
{
	/// <summary>
	/// Bottom of the stack is the base mode; the controller's own pops and cancels never remove it,
	/// as they only pop while the count is above one.
	/// </summary>
	Stack<AbstractTopLevelCommandMode> commandModeStack = new Stack<AbstractTopLevelCommandMode>();
	/// <summary>
	/// Auxiliary modes see mouse input and render beneath the top mode unless the top mode reports
	/// itself terminal.
	/// </summary>
	IwTArray<AbstractTopLevelCommandMode> auxillaryCommandModes = new IwTArray<AbstractTopLevelCommandMode>();
	/// <summary>
	/// Halves each wheel delta before zooming, e.g. a delta of 120 becomes 60 logical units.
	/// </summary>
	private const double MouseWheelZoomClickScale = 0.5;
	IwTArray<SubCommand> menuSubCommands = new IwTArray<SubCommand>();
	IwTArray<SubCommand> propertySubCommands = new IwTArray<SubCommand>();
	public bool UIActionsTurnedOff { get; set; }

	/// <summary>
	/// Pushes a viewing mode only when one is not already on top, so repeated calls do not stack
	/// duplicates.
	/// </summary>
	public void ToggleIntoViewingMode()
	{
		if (!(Global.CommandModeController.CurrentCommandMode is ViewingCommandMode))
		{
			Global.CommandModeController.PushCommandMode(new ViewingCommandMode());
		}
	}

	/// <summary>
	/// Pops only when viewing mode is on top and something lies beneath it, so the base mode is
	/// never removed.
	/// </summary>
	public void ToggleOutOfViewingMode()
	{
		if ((
		Global.CommandModeController.CurrentCommandMode is ViewingCommandMode)
		&& (Global.CommandModeController.CommandStackCount > 1)
		)
		{
			Global.CommandModeController.PopCommandMode();
		}
	}

	private void MenuStripClick(object sender, EventArgs e) 
	{
		string commandName = sender.ToString();
		
		foreach (SubCommand subComm in menuSubCommands)
		{
			if(commandName == subComm.Command.CommandName)
			{
				subComm.Execute(CurrentCommandMode);
			}
		}
	}

	private void CheckboxChanged(object sender, EventArgs e)
	{
		string commandName = "";

		foreach (SubCommand subComm in propertySubCommands)
		{
			if(commandName == subComm.Command.CommandName)
			{
				subComm.Execute(CurrentCommandMode, false);
			}
		}
	}

	private Stopwatch m_spaceBarWatch = new Stopwatch();

	private static bool s_mouseMoved;
	private static double s_mouseX;
    private static double s_mouseY;

	//Holder variables for determining time
	private readonly Stopwatch _holderTimer = new Stopwatch();   // useful for measuring elaped time

	private static bool s_InTempViewMode;
	public static bool InTemporaryViewingMode { get { return s_InTempViewMode; } }



	/// <summary>
	/// Double clicks go only to the top mode; auxiliary modes never see them.
	/// </summary>
	public void MouseDoubleClickCMC(object sender, IwMouseData e)
	{
		CurrentCommandMode.MouseDoubleClickTopLevel(sender,e);
	}

	/// <summary>
	/// Order matters: a top mode that owns shortcuts gets the key first, then customized gestures
	/// for the active context, then the global context, then menu key bindings, and finally the top
	/// mode.
	/// </summary>
	public void KeyDownCMC(object sender, KeyEventArgs e)
	{
		if(e.Key == Key.RightAlt || e.Key == Key.LeftAlt)
			return;

		if(UIActionsTurnedOff)
			return;

		Key inputKeyPress = e.Key;

		//modifier keys pressed by themselves are ignored
		if(inputKeyPress == Key.LeftAlt || inputKeyPress == Key.RightAlt
			|| inputKeyPress == Key.LeftCtrl || inputKeyPress == Key.RightCtrl
			|| inputKeyPress == Key.LeftShift || inputKeyPress == Key.RightShift)
		{
			return;
		}

		Avalonia.Input.KeyModifiers windowsMods = Keyboard.Modifiers;
		bool isControlPressed = windowsMods.HasFlag(KeyModifiers.Control);
		bool isAltPressed = windowsMods.HasFlag(KeyModifiers.Alt);
		bool isShiftPressed = windowsMods.HasFlag(KeyModifiers.Shift);

		string gesturePressed = KeyBoardShortcutCommand.GetGesture (inputKeyPress, isControlPressed, isAltPressed, isShiftPressed);
		// A mode that owns shortcuts receives the key alone and bypasses every customized and menu
		// binding.
		if (CurrentCommandMode?.OwnsKeyboardShortcuts ?? false)
		{
			CurrentCommandMode.KeyDownTopLevel(sender,e);
			return;
		}
		// Resolve the active customization context before asking
		// CustomizeUI whether the gesture maps to a command.
		CustomizationUIContextType activeContext = CustomizeUI.ResolveActiveContext();
		bool routedToCustomizeUI = CustomizeUI.DoesExecuteKeyboardCommand(activeContext, gesturePressed);
		// Fall back to the global context.
		if (!routedToCustomizeUI && activeContext != CustomizationUIContextType.GlobalContext)
		{
			routedToCustomizeUI = CustomizeUI.DoesExecuteKeyboardCommand(CustomizationUIContextType.GlobalContext, gesturePressed);
		}

		//Need to check CustomizeUI to see if this is a named command we want to execute
		if (routedToCustomizeUI)
		{
			e.Handled = true;
			return;
		}

		// The first menu command bound to the key runs; later ones with the same key are skipped.
		// The key still reaches the top mode afterwards.
		foreach (SubCommand subComm in menuSubCommands)
		{
			Key subCommPressedKey = (Key)subComm.Command.Key;

		    if(inputKeyPress == subCommPressedKey)
			{
				subComm.Execute(CurrentCommandMode);

				e.Handled = true;
				break;
			}
		}

		CurrentCommandMode.KeyDownTopLevel(sender,e);
	}

	/// <summary>
	/// The key-up check needs Alt to be released before temporary viewing mode is left.
	/// </summary>
	public void KeyUpCMC(object sender, KeyEventArgs e)
	{


		if(UIActionsTurnedOff)
			return;


		// Leaves temporary viewing mode only when viewing mode is on top and Alt is no longer
		// held.
		if (e.Key == Key.System
			&& CurrentCommandMode is ViewingCommandMode
			&& s_InTempViewMode
			&& !NativeMethods.IsKeyDown(WindowsKey.AltKey)
			)
		{
			ToggleOutOfViewingMode();
			s_InTempViewMode = false;
			return;
		}

		CurrentCommandMode.KeyUpTopLevel(sender,e);
	}

	/// <summary>
	/// Auxiliary modes draw first so the top mode paints over them; nothing draws on an empty
	/// stack.
	/// </summary>
	public void Render(Viewport viewport)
	{
		if(commandModeStack.Count > 0)
		{
			if(!commandModeStack.Peek().IsTerminalCommand())
			{
				foreach (AbstractTopLevelCommandMode auxComMode in auxillaryCommandModes)
				{
					auxComMode.Render(viewport);
				}
			}
			commandModeStack.Peek().Render(viewport);
		}
	}

	public void MouseEnterCMC(object sender, EventArgs e)
	{
		CurrentCommandMode.MouseEnterTopLevel(sender,e);
	}

	public void MouseLeaveCMC(object sender, EventArgs e)
	{
		CurrentCommandMode.MouseLeaveTopLevel(sender,e);
	}

	/// <summary>
	/// True only while a held button is one that the platform settings allow to rotate the view.
	/// </summary>
	public bool ViewingCommandMouseIsDown
	{
		get
		{
			return( (RightMouseButtonDown && Global.PlatformSettings.RightMouseRotatesView) ||
				(MiddleMouseButtonDown && Global.PlatformSettings.MiddleMouseRotatesView) );
		}
	}


	bool RightMouseButtonDown;
	bool MiddleMouseButtonDown;
	IwVector2d RightOrMiddleMouseUpPnt;
	IwVector2d RightOrMiddleMouseDownPnt;
	bool FirstMoveAfterRightOrMiddleMouseDown = true;
	Camera pointerNavigationCamera;

	/// <summary>
	/// A button released outside the window gives no mouse-up, so a move that no longer reports the
	/// held button ends navigation here, before the UI-off check.
	/// </summary>
	public void MouseMoveCMC(object sender, IwMouseData e)
	{
		if ((RightMouseButtonDown && !e.RightButton)
			|| (MiddleMouseButtonDown && !e.MiddleButton))
		{
			CancelPointerNavigation();
		}

		if(UIActionsTurnedOff)
			return;

		bool mouseMovedAFarEnoughDistance = true;

		IwVector2d currMousePnt = new IwVector2d(e.X, e.Y);
		// Takes the smaller distance to the last press and the last release, so jitter near either
		// point stays inside the tolerance.
		double currentDistance = currMousePnt.DistanceBetween(RightOrMiddleMouseDownPnt);
		double expectedDistance = currMousePnt.DistanceBetween(RightOrMiddleMouseUpPnt);
		// we need more than one slice of testing distance so take the found minimum of the
		// down and up pnt distances
		currentDistance = Math.Min(currentDistance, expectedDistance);

		if(ViewingCommandMouseIsDown && currentDistance < Global.PlatformSettings.RightClickMoveTolerance)
		{
			mouseMovedAFarEnoughDistance = false;
			return;
		}

		bool longPressedHeld = false;
		if(_holderTimer.IsRunning)
		{
			// Navigation starts only after the button has been held for 50 ms, so a quick click is
			// not taken as a drag.
			longPressedHeld = _holderTimer.Elapsed >= TimeSpan.FromSeconds(0.05);
		}

		if(mouseMovedAFarEnoughDistance && longPressedHeld)
		{
			// The first qualifying move chooses the navigation type from the modifiers held right
			// now: Ctrl+Alt box zooms, Ctrl pans, Alt zooms, and no modifier rotates. The camera
			// is anchored at the press point rather than the current point.
			if (ViewingCommandMouseIsDown && FirstMoveAfterRightOrMiddleMouseDown)
			{
				Global.DynamicViewingModeActive = true;
				FirstMoveAfterRightOrMiddleMouseDown = false;
				DynamicMode dynViewMode = DynamicMode.Rotating;
				if(NativeMethods.IsKeyDown(WindowsKey.ControlKey) && NativeMethods.IsKeyDown(WindowsKey.AltKey))
				{
					dynViewMode = DynamicMode.BoxZooming;
				}
				else if(NativeMethods.IsKeyDown(WindowsKey.ControlKey))
				{
					dynViewMode = DynamicMode.Panning;
				}
				else if(NativeMethods.IsKeyDown(WindowsKey.AltKey))
				{
					dynViewMode = DynamicMode.Zooming;
				}
				else 
				{
					dynViewMode = DynamicMode.Rotating;
				}

				pointerNavigationCamera = Global.ActiveViewport.Camera;
				pointerNavigationCamera.OnBegin((int) RightOrMiddleMouseDownPnt.x, (int) RightOrMiddleMouseDownPnt.y , dynViewMode);
				return;
			}
			else if(ViewingCommandMouseIsDown)
			{
				Global.DynamicViewingModeActive = true;

				double scale = 0.2;
				double offsetScale = 1;
				// Runs once with scale 1; the blend gives the offset scale passed to the camera.
				for(int index = 1; index <= 1; index++)
				{
					scale = (index * 1.0/ 1);
					offsetScale = 1 - IwMath.ComputeBlend(scale, 2, 1, 1.0);
					pointerNavigationCamera.OnMove(e.X, e.Y, offsetScale);

					VPGASubObjectSelectionCmdMode selCmd = Global.GetSelectionCmdMode();

					VPGACommandModeDistributor vpgaCmdModeDist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;
					if(vpgaCmdModeDist != null)
					{
						//Below we have the ability to retrofit feature when rotating around a selection.
						//Adding this here because we could use a feature to select faces/vertices of a standalone surface model and set the VRP to that.
						AbstractSubObjectCommandMode vpgaCommandModeMgrCurrentCmdMode = vpgaCmdModeDist.CommandModeManager.CurrentCommandMode;
						// While the selection mode is current inside the distributor, the gizmo is
						// kept snapped to the selection as the view moves.
						if( (selCmd != null) && (vpgaCommandModeMgrCurrentCmdMode == selCmd))
						{
							selCmd.SnapGizmoPlacementToSelection(false, false);
						}
					}

					Global.RepaintAllViews();
				}
				return;
			}
		}

		// Moves that land on the last recorded position are dropped before they reach the command
		// modes.
		if(!s_mouseMoved)
		{
			if(Math.Abs(e.X - s_mouseX) > 0)
			{
				s_mouseMoved = true;
			}
			else if(Math.Abs(e.Y - s_mouseY) > 0)
			{
				s_mouseMoved = true;
			}

			if(!s_mouseMoved)
			{
				return;
			}

			s_mouseX = e.X;
			s_mouseY = e.Y;
		}
		s_mouseMoved = false;

		if(!commandModeStack.Peek().IsTerminalCommand())
		{
			foreach (AbstractTopLevelCommandMode auxComMode in auxillaryCommandModes)
			{
				auxComMode.MouseMoveTopLevel(sender,e);
			}
		}

		commandModeStack.Peek().MouseMoveTopLevel(sender,e);


	}

	/// <summary>
	/// By default the delta is negated, so a push zooms in unless the setting says a push zooms
	/// out.
	/// </summary>
	public void MouseWheelCMC(object sender, IwMouseData e)
	{
		if(UIActionsTurnedOff)
			return;

		int mouseWheelDelta = e.Delta;
		if(!Global.PlatformSettings.MouseWheelPushIsZoomOut)
		{
			mouseWheelDelta = -mouseWheelDelta;
		}

		// Convert the device delta into a gentler logical click before the
		// zoom loop, keeping at least one click per non-zero delta.
		if(mouseWheelDelta != 0)
		{
			// Never rounds a non-zero delta down to zero: a delta of 1 becomes 0.5, which rounds
			// away from zero to 1.
			mouseWheelDelta = Math.Sign(mouseWheelDelta) * Math.Max(
				1,
				(int)Math.Round(Math.Abs(mouseWheelDelta) * MouseWheelZoomClickScale, MidpointRounding.AwayFromZero));
		}

		if(Global.PlatformSettings.MouseWheelSmoothZoom)
		{
			// want user to see a smooth progression when they scroll, normalizing over the wheel click range
			// (-100, 100)
			int delta = mouseWheelDelta/ 15;
			for (int i = 0; i < 10; i++ )
			{
				Global.ActiveViewport.Camera.MouseWheel(delta, e.X, e.Y, false);
				Global.DynamicViewingModeActive = true;
				Global.RepaintAllViews();
				Global.DynamicViewingModeActive = false;
			}
		}
		else
		{
			// Speed is read in tenths: a speed of 10 leaves the delta unchanged.
			mouseWheelDelta = (int) (mouseWheelDelta * Global.PlatformSettings.MouseWheelZoomSpeed/10);
			Global.ActiveViewport.Camera.MouseWheel(mouseWheelDelta, e.X, e.Y, false);
			Global.DynamicViewingModeActive = true;
			Global.RepaintAllViews();
			Global.DynamicViewingModeActive = false;
		}
	}

	/// <summary>
	/// Idempotent; it resets the button state and press timer so the next press starts a fresh
	/// gesture. The camera, cursor and repaint are touched only if navigation actually began.
	/// </summary>
	public void CancelPointerNavigation()
	{
       bool wasRightOrMiddlePressed = RightMouseButtonDown || MiddleMouseButtonDown;
		RightMouseButtonDown = MiddleMouseButtonDown = false;
		FirstMoveAfterRightOrMiddleMouseDown = true;
		_holderTimer.Reset();
       if (wasRightOrMiddlePressed)
			GizmoCommandMode.DisplayActiveGizmos = true;
		if (pointerNavigationCamera != null)
		{
			pointerNavigationCamera.CancelPointerNavigation();
			pointerNavigationCamera = null;
			Global.DynamicViewingModeActive = false;
          GlobalCore.UICallback?.ResetOverrideCursor();
			Global.RepaintAllViews();
		}
	}

	public void MouseDownCMC(object sender, IwMouseData e)
	{
       if(UIActionsTurnedOff)
			return;

       // Any earlier gesture is cleared first, so a new press never carries over stale navigation.
       CancelPointerNavigation();

		if(e.RightButton || e.MiddleButton)
		{
          if(e.RightButton)
				RightMouseButtonDown = true;

          if(e.MiddleButton)
				MiddleMouseButtonDown = true;
          
          RightOrMiddleMouseDownPnt.x = e.X;
			RightOrMiddleMouseDownPnt.y = e.Y;
			FirstMoveAfterRightOrMiddleMouseDown = true;
			_holderTimer.Restart();
		}

        if (ViewingCommandMouseIsDown)
			GizmoCommandMode.DisplayActiveGizmos = false;

		if(!commandModeStack.Peek().IsTerminalCommand())
		{
			foreach (AbstractTopLevelCommandMode auxComMode in auxillaryCommandModes)
			{
				auxComMode.MouseDownTopLevel(sender,e);
                // A gizmo hit made by an auxiliary mode consumes the press, and the top mode does
                // not receive it.
                if (Global.SelectionHitCount() > 0 && Global.GetClosestSelectionHit().hitNode is Gizmo && GizmoCommandMode.DisplayActiveGizmos)
                    return;
			}
		}

		CurrentCommandMode.MouseDownTopLevel(sender, e);
	}

	public void MouseUpCMC(object sender, IwMouseData e)
	{
		// Stored before the UI-off check so the next drag measures its tolerance from this
		// release.
		RightOrMiddleMouseUpPnt = new IwVector2d(e.X, e.Y);

		if(UIActionsTurnedOff)
		{
			CancelPointerNavigation();
			return;
		}

		bool eventIsRightOrMiddleView = (e.RightButton && Global.PlatformSettings.RightMouseRotatesView) ||
		(e.MiddleButton && Global.PlatformSettings.MiddleMouseRotatesView);

       GizmoCommandMode.DisplayActiveGizmos = true;

		_holderTimer.Stop();

		// Ends navigation on the camera only if a drag actually started. A press and release
		// without a drag falls through to the command modes as an ordinary click.
		if(ViewingCommandMouseIsDown && eventIsRightOrMiddleView && !FirstMoveAfterRightOrMiddleMouseDown)
		{
			pointerNavigationCamera?.OnEnd(e.X, e.Y, false);
			CancelPointerNavigation();
			return;
		}
		else if (e.RightButton || e.MiddleButton)
		{
			// Cancel any active right/middle view navigation before the
			// command modes see the release.
			CancelPointerNavigation();
		}

		if(!commandModeStack.Peek().IsTerminalCommand())
		{
			foreach (AbstractTopLevelCommandMode auxComMode in auxillaryCommandModes)
			{
				auxComMode.MouseUpTopLevel(sender,e);
			}
		}
		CurrentCommandMode.MouseUpTopLevel(sender,e);
	}

	public void SetupPanels(AbstractTopLevelCommandMode commandMode, bool clearOldPanels)
	{
		IwTArray<SubCommand> panelSubCommands = new IwTArray<SubCommand>();
	}

	public void SetupCommands()
	{
		if(commandModeStack.Count > 0)
		{
			SetupMenus(commandModeStack.Peek(), true);
		}
		foreach (AbstractTopLevelCommandMode auxComMode in auxillaryCommandModes)
		{
			SetupMenus(auxComMode, false);
		}
	}



	/// <summary>
	/// Rebuilds the list from public methods marked with the attribute, reading only the first
	/// attribute on each. The list is reset only when clearOldMenus is true, so SetupCommands keeps
	/// the top mode's commands alongside every auxiliary mode's commands.
	/// </summary>
	public void SetupMenus(AbstractTopLevelCommandMode commandMode, bool clearOldMenus)
	{
		if(clearOldMenus)
		{
			menuSubCommands.ReSet();
		}

		foreach(MethodInfo method in commandMode.GetType().GetMethods())
		{
			object[] customAttributes = method.GetCustomAttributes(typeof(UICommandAttribute), false);
			if(customAttributes.Length > 0)
			{

				UICommandAttribute customAttrib = customAttributes[0] as UICommandAttribute;
				if(customAttrib!= null)
				{
					menuSubCommands.Add(new SubCommand(method, customAttrib));
				}
			}
		}
	}

	public void ClearAuxillaryCommandModes()
	{
		foreach (AbstractTopLevelCommandMode comMode in auxillaryCommandModes)
		{
			comMode.Dispose();
		}
		auxillaryCommandModes.ReSet();

	}

	public void AddAuxillaryCommandMode(AbstractTopLevelCommandMode commandMode)
	{
		auxillaryCommandModes.Add(commandMode);
	}

	/// <summary>
	/// Repaint is disabled while the old mode pauses and the new one is pushed, then restored to
	/// its earlier value. BeginMode runs afterwards, with repaint back on.
	/// </summary>
	public void PushCommandMode(AbstractTopLevelCommandMode commandMode)
	{
       bool repaintAllViewsDisabled = GlobalCore.RepaintAllViewsDisabled;
		GlobalCore.RepaintAllViewsDisabled = true;
		try
		{
			// Pause current commandmode (if one exists)
			if(commandModeStack.Count > 0)
			{
				commandModeStack.Peek().PauseMode();
			}
			// Push new commandMode.
			commandModeStack.Push(commandMode);
		}
		finally
		{
           GlobalCore.RepaintAllViewsDisabled = repaintAllViewsDisabled;
		}

		// Start new command mode;
		commandMode.BeginMode();
		SetupCommands();
	}
	public void CancelCommandMode()
	{
       // The base mode is never cancelled. A distributor loses only an inner sub-mode and stays on
       // the stack, and only interactive or point-collection modes are popped.
       if (commandModeStack.Count > 1)
   		{
       		AbstractTopLevelCommandMode toRemove = commandModeStack.Peek();
              if(toRemove is VPGACommandModeDistributor)
		       {
		           CommandModeManager  mgr = (toRemove as VPGACommandModeDistributor).CommandModeMgr;
		           if(mgr != null && mgr.StackCount > 1)
				   {
						mgr.PopCommandMode(true);
						// Restart the exposed mode so its panels and menus refresh.
						if(commandModeStack.Count > 0)
						{
							commandModeStack.Peek().RestartMode();
						}
				   }
				   return;
		       }
              else if(toRemove is AbstractTopLevelInteractiveCommandMode || toRemove is AbstractTopLevelPointCollectionCmdMode)
	       	{
	       	    commandModeStack.Pop();
	               toRemove.EndMode(true);
	        } 
	        }

	    if(commandModeStack.Count > 0)
		{
			commandModeStack.Peek().RestartMode();
		}
		SetupCommands();

       Global.RepaintAllViews();
	}
	/// <summary>
	/// Without fullExcape, a distributor gives up one inner sub-mode but is not removed itself.
	/// </summary>
	public void PopCommandMode(bool fullExcape = false, bool cancelCurrentMode = false)
	{
		if(commandModeStack.Count > 1)
		{
			AbstractTopLevelCommandMode toRemove = commandModeStack.Peek();

			if(toRemove is VPGACommandModeDistributor)
			{
				VPGACommandModeDistributor cmdDist = toRemove as VPGACommandModeDistributor;
				if(!fullExcape && cancelCurrentMode)
				{
					// Cancelling a sketch with no inner sub-modes left is handed to the callback
					// instead of popping.
					if(cmdDist.GeomObject is VPGASketchObject && (cmdDist.CommandModeMgr == null || cmdDist.CommandModeMgr.StackCount <= 1))
					{
						//Tell uiCallback to see if add should not be business as usual for
						//IwGeomtricObject.DrawFromOriginPoint() or any other add geom shape command.
						GlobalCore.UICallback.EndEditing( true );
						return;
					}
				}
				// If the distributor still has inner sub-modes on its own
				// stack, pop only the innermost one and keep the wrapper.
				if(cmdDist.CommandModeMgr != null && cmdDist.CommandModeMgr.StackCount > 1)
				{
					cmdDist.CommandModeMgr.PopCommandMode(cancelCurrentMode);
					// Restart the command mode we just exposed so its panel
					// repopulates.
					if(commandModeStack.Count > 0)
					{
						commandModeStack.Peek().RestartMode();
					}
					return;
				}
				else if(cmdDist.CommandModeMgr != null && cmdDist.CommandModeMgr.StackCount == 1)
				{
					cmdDist.CommandModeMgr.PopCommandMode(cancelCurrentMode);
				}
				if(!fullExcape)
				{
					return;
				}
				// Fall through: wrapper is really being removed; the
				// pop-and-EndMode below destroys it properly.
			}

			toRemove = commandModeStack.Pop();
			toRemove.EndMode( cancelCurrentMode );
		}

		if(commandModeStack.Count > 0)
		{
			commandModeStack.Peek().RestartMode();
		}
		SetupCommands();

		Global.RepaintAllViews();
	}

/// <summary>
/// Ends every mode except the base one without cancelling, then restarts the base mode.
/// </summary>
public void ClearCommandStack()
{
	while (commandModeStack.Count > 1)
	{
		commandModeStack.Pop().EndMode(false);
	}
   if (CurrentCommandMode != null)
		CurrentCommandMode.RestartMode();
	SetupCommands();
}

public AbstractTopLevelCommandMode CurrentCommandMode
{
	get
	{
		if(commandModeStack.Count == 0)
		    return null;
		return commandModeStack.Peek();
	}
}

public bool RouteScopedCommand(string name, bool execute, out bool canExecute)
{
	// Walk the stack innermost-out so a child mode's scoped command wins
	// when names collide with an outer mode.
	foreach (AbstractTopLevelCommandMode mode in commandModeStack.ToArray())
	{
		if (mode.RouteScopedCommand(name, execute, out canExecute))
			return true;
	}
	canExecute = false;
	return false;
}

/// <summary>
/// Pops and pushes back the same item, so the stack ends unchanged; it throws on an empty stack.
/// </summary>
public AbstractTopLevelCommandMode PreviousCommand
{
	get
	{
		AbstractTopLevelCommandMode topCommand = commandModeStack.Pop();
		AbstractTopLevelCommandMode previousCommand = null;
		if(commandModeStack.Count > 0)
		{
			previousCommand = commandModeStack.Peek();
		}

		commandModeStack.Push(topCommand);

		return previousCommand;
	}
}

public int CommandStackCount
{
	get
	{
		return commandModeStack.Count;
	}
}
}
}
