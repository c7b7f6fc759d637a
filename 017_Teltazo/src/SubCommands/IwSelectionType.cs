/*
 * Persisted set of selection sources marked with Flags: none, existing objects, self selection,
 * reference geometry, or constraint geometry.
 */
using System;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Persistence.PersistedEnum("psiw.subcommands.iwselectiontype")]
    [Flags]
    public enum IwSelectionType
    {
        None,
        ExistingObjects,
        SelfSelection,
        ReferenceGeometry,
        ConstraintGeometry
    }
}
