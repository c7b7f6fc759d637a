/*
 * Command outcome: success, or failure from external selection or an internal error.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.commandstatus")]
public enum CommandStatus
{
    Success,
    ExternalSelectionFailure,
    InternalFailure
}
