/*
 * Classifies topology as Outside (0) or Inside (1).
 */
namespace Teltazo.VPGATopLevelObjects;

[PersistedEnum("psiw.vpgatoplevelobjects.topologyoutsideorinsideclassification")]
public enum TopologyOutsideOrInsideClassification {
   Outside,
   Inside,
}
