namespace Teltazo.SolidsSharp.Sketch;

// Slots of the data arrays of constraints and dimensions (IwConstraintOrDimensionAbstract).
// The arrays are written by position, so never insert or reorder; each array holds 10 slots.

public enum IwSketchObjDblIndices
{
    DblIndxValue,
    DblIndxValue2,
    DblIndxOffVecParam,
}

public enum IwSketchObjBooleansIndices
{
    BoolValueIsConstant,
    BoolOnlyOneThingConstrained,
    BoolReverseOrderAngleDimension,
    BoolSolvingOptionIsSet,
}

public enum IwSketchObjIntegerIndices
{
    IntConstraintType,
    IntSolvingOption,
    IntConstraintClass,
}

public enum IwSketchObjVectorIndices
{
    VecFixedPoint,
    VecFixedPoint2,
    VecOffsetVector,
}

public enum IwSketchObjStringIndices
{
    StrEquation,
}
