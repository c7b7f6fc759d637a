/*
 * Describes one keyboard shortcut as a key, modifier flags and the command name it triggers, and
 * turns that into a gesture string.
 */
using System;
using System.Linq.Expressions;

using Avalonia.Input;

using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
  [Serializable()]
	public class KeyBoardShortcutCommand
	{
		public bool IsControl { get; set; }

		public bool IsAlt { get; set; }
		public bool IsShift { get; set; }
		public Key PressedKey { get; set; }
		public string CommandName { get; set; }

		public KeyBoardShortcutCommand()
		{

		}


		public KeyBoardShortcutCommand(Key pressed, string commandName, bool isControl, bool isAlt, bool isShift = false)
		  {
		    PressedKey = pressed;
		    CommandName = commandName;
		    IsControl = isControl;
		    IsAlt = isAlt;
		    IsShift = isShift;
		  }

		public KeyBoardShortcutCommand(KeyBoardShortcutCommand orig)
		{
		    PressedKey = orig.PressedKey;
		    CommandName = orig.CommandName;
		    IsControl = orig.IsControl;
		    IsAlt = orig.IsAlt;
				IsShift = orig.IsShift;
		}

		/// <summary>
		/// Shares GetGesture's format, so a stored shortcut's text matches gestures built from live
		/// key presses.
		/// </summary>
		public override string ToString()
		{
			return GetGesture(PressedKey, IsControl, IsAlt, IsShift);
		}

		/// <summary>
		/// Modifiers always appear in the order Ctrl, Alt, Shift, whatever was pressed first;
		/// Control and Shift with S gives "Ctrl-Shift-S", and S alone gives "S".
		/// </summary>
		public static string GetGesture(Key pressedKey, bool isControl, bool isAlt, bool isShift)
		{
				var sb = new System.Text.StringBuilder();
				if(isControl)
					sb.Append("Ctrl-");
				if(isAlt)
					sb.Append("Alt-");
				if(isShift)
					sb.Append("Shift-");

				sb.Append(pressedKey.ToString());

				return sb.ToString();
		}
	}

}
