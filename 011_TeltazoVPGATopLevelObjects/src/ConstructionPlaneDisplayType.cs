/*
 * Three drawing styles for a construction plane; HeavyAndThinLines is the zero default.
 */
namespace Teltazo.VPGATopLevelObjects;

using System;

[PersistedEnum("psiw.vpgatoplevelobjects.constructionplanedisplaytype")]
[Serializable]
public enum ConstructionPlaneDisplayType {
   HeavyAndThinLines,
   ThinLinesAndPoints,
   Outline
}
