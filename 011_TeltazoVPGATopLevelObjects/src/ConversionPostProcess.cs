/*
 * Post-conversion choices: none, create a 3D sketch, or extract faces and knit.
 */
namespace Teltazo.VPGATopLevelObjects;

using System;

[PersistedEnum("psiw.vpgatoplevelobjects.conversionpostprocess")]
[Serializable]
public enum ConversionPostProcess {
   None,
   Create3DSketch,
   ExtractFacesAndKnit
}
