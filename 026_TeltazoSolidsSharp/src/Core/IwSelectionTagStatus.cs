/*
 * Outcome of resolving a selection tag: not found, found, or found but ambiguous.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.iwselectiontagstatus")]
public enum IwSelectionTagStatus
{
    SelectedObjectNotFound,
    SelectionObjectIsFound,
    SelectionFoundButIsAmbiguous
}
