/*
 * How a pick changes the selection list: clear it first, add, or toggle.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.selectaction")]
public enum SelectAction
{
    ClearSelectionListFirst,
    AddToSelectionList,
    ToggleSelection
}
