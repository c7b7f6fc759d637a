namespace Teltazo.VPGATopLevelObjects;

using System;

/// <summary>
/// ControlMesh is 0 and is the default SubD display.
/// </summary>
[PersistedEnum("psiw.vpgatoplevelobjects.subddisplaymode")]
[Serializable]
public enum SubDDisplayMode {
   ControlMesh,
   SubDMesh,
   SubDCage,
}
