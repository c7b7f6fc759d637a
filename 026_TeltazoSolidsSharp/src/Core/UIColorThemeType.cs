namespace Teltazo.SolidsSharp.Core;

//  "This enumeration corresponds to the types of installation-wide application display colors. These enum
//  values correspond to the color theme names that will appear in the color theme popup list.";
[PersistedEnum("psiw.solidsharp.core.uicolorthemetype")]
public enum UIColorThemeType
{
    /// <summary>
    /// Dark is 0 and the default theme.
    /// </summary>
    Dark,
    Light
}
