/*
 * Sections of the material editor: essentials, advanced and legacy.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.iwmaterialeditorsection")]
public enum IwMaterialEditorSection
{
    Essentials,
    Advanced,
    Legacy
}
