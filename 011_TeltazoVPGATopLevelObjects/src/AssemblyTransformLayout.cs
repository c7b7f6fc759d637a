/*
 * Two assembly transform layouts; FlattenedToLeaves is the zero default.
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.assemblytransformlayout")]
public enum AssemblyTransformLayout {
   FlattenedToLeaves,
   Hierarchical
}
