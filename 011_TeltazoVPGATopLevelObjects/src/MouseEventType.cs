/*
 * Mouse event kinds: down, up, wheel and move; MouseDown is zero.
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.mouseeventtype")]
public enum MouseEventType {
   MouseDown,
   MouseUp,
   MouseWheel,
   MouseMove,
}
