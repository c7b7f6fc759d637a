/*
 * Kind of UI command: a method call, a Boolean property, or an enum property.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.uicommandtype")]
public enum UICommandType
{
    Method,
    BooleanProperty,
    EnumProperty
}
