/*
 * How vertices respond: no adjustment, keep their distance to a reference, or fall off with it.
 */
namespace Teltazo.VPGATopLevelObjects;

using System;

[PersistedEnum("psiw.vpgatoplevelobjects.vertexadjustmenttype")]
[Serializable]
public enum VertexAdjustmentType {
   NoAdjustments,
   RetainDistanceToReference,
   FallOffDistanceToReference,
}
