namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// None is 0, so no selection box is drawn by default.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.selectionboxdisplaytype")]
public enum SelectionBoxDisplayType {
   None,
   FullBox,
   BoxCorners,
   FullBoxWithBottom
}
