/*
 * Context menu sizes, declared smallest to largest, Collapsed (0) to Large (3).
 */
namespace Teltazo.VPGATopLevelObjects;


[PersistedEnum("psiw.vpgatoplevelobjects.contextmenusizetype")]
public enum ContextMenuSizeType {
   Collapsed,
   Small,
   Medium,
   Large
}
