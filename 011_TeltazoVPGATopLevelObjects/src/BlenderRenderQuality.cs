/*
 * Quality presets; BetterDraft, BetterStandard and VeryHigh follow Ultra, so numeric order isn't
 * quality rank.
 */
namespace Teltazo.VPGATopLevelObjects;
[PersistedEnum("psiw.vpgatoplevelobjects.blenderrenderquality")]
public enum BlenderRenderQuality {
   Draft,
   Standard,
   High,
   Ultra,
   BetterDraft,
   BetterStandard,
   VeryHigh
}
