namespace Teltazo.SolidsSharp.Core;

//  "Monostate enumeration to describe a user interface button that performs an action and returns";
[PersistedEnum("psiw.solidsharp.core.userinterfacebuttontype")]
public enum UserInterfaceButtonType
{
    /// <summary>
    /// The only member, 0.
    /// </summary>
    ButtonPressed
}
