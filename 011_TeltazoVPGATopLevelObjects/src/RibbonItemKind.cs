namespace Teltazo.VPGATopLevelObjects;

using System;

/// <summary>
/// This item describes the types of Buttons on the Ribbon. Either a command or a list of commands (Popup)
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.ribbonitemkind")]
[Serializable]
public enum RibbonItemKind {
   /// <summary>
   /// Command is 0, so a default ribbon item is a command, not a popup.
   /// </summary>
   Command,
   Popup,
}
