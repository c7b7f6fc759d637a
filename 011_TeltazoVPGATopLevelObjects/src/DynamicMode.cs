/*
 * View manipulation modes: rotate, pan, zoom or box zoom; Rotating is the default.
 */
namespace Teltazo.VPGATopLevelObjects;

using System;

[PersistedEnum("psiw.vpgatoplevelobjects.dynamicmode")]
[Serializable]
public enum DynamicMode {
   Rotating,
   Panning,
   Zooming,
   BoxZooming,
}
