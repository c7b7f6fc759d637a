namespace Teltazo.SolidsSharp.Core;

//  "Monostate enumeration that specifies the nature of the parameter for
//   which this class is a specification.  This includes what edit fields
//   should be used, and if it is for simple numeric assignment.  Note that
//   this really belongs in the edit control class as it has nothing to do
//   with an actual parameter.";
[Flags]
[PersistedEnum("psiw.solidsharp.core.parametercontroltypes")]
public enum ParameterControlTypes
{
    /// <summary>
    /// Single bits that may be combined.
    /// </summary>
    None = 0,
    DefaultValueChanges = 1 << 0,
    NotAnimatable = 1 << 1,
    NotInUserInterface = 1 << 2,
    NameOfUIGrouping = 1 << 3,
    /// <summary>
    /// SelectionList0 to SelectionList2 are separate bits 4 to 6, not a counter.
    /// </summary>
    SelectionList0 = 1 << 4,
    SelectionList1 = 1 << 5,
    SelectionList2 = 1 << 6,
    LabelOnly = 1 << 7,
    /// <summary>
    /// ReadOnly is bit 8, value 256.
    /// </summary>
    ReadOnly = 1 << 8,
    ObjectForTopInTreeParameters = 1 << 9,
    SpecialSelectionListBoolean = 1 << 10
}
