/*
 * Tags for the pieces of an offset curve, numbered from one.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.iwoffsetcurvetagtype")]
public enum IwOffsetCurveTagType
{
    /// <summary>
    /// The explicit 1 shifts the rest: RightSideOffset is 2, up to FilletOrLineBetweenCurvesRight
    /// at 6, and zero has no name.
    /// </summary>
    LeftSideOffset = 1,
    RightSideOffset,
    StartingEndcap,
    EndingEndCap,
    FilletOrLineBetweenCurvesLeft,
    FilletOrLineBetweenCurvesRight
}
