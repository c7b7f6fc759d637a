/*
 * Viewport arrangements, from user-defined and single views to split and overlay layouts, stored
 * with a long underlying type.
 */
namespace Teltazo.VPGATopLevelObjects;

using System;

[PersistedEnum("psiw.vpgatoplevelobjects.viewportlayouttype")]
[Serializable]
public enum ViewportLayoutType : long {
   UserDefinedLayout,
   SingleViewport,
   FourQuadViewports,
   BigOnLeft3SmallOnRight,
   BigOnTop7SmallOnBottom,
   BigViewportWithSmallOverlay,
}
