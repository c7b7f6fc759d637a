/*
 * Three depth offset levels, from none (0) to big (2).
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.depthmode")]
public enum DepthMode {
   NoDepthOffset,
   SomeDepthOffset,
   BigDepthOffset
}
