/*
 * How pattern copies follow a curve: translate only, translate along it, or also rotate.
 */
namespace Teltazo.SolidsSharp.Sketch;

[PersistedEnum("psiw.solidsharp.sketch.iwcurvepatterncreationtype")]
public enum IwCurvePatternCreationType
{
    TranslateOnly,
    TranslateWithCurve,
    RotateAndTranslateWithCurve
}
