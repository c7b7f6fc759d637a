/*
 * Edit option bits: zero means none, and each option has its own bit.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.editoptionsflags")]
public enum EditOptionsFlags
{
    None = 0,
    SkipCommandModeEdit = 1 << 0,
    TemporaryEditMode = 1 << 1
}
