/*
 * Single-member enumeration whose only value marks a button as pressed.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.buttonparameter")]
public enum ButtonParameter
{
    Pressed
}
