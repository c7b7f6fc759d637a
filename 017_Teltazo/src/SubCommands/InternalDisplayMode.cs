/*
 * Persisted, serializable choice between displaying the control mesh, the subdivided mesh, or the
 * subdivision cage.
 */
using System;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Persistence.PersistedEnum("psiw.subcommands.internaldisplaymode")]
    public enum InternalDisplayMode
    {
        ControlMesh,
        SubDMesh,
        SubDCage
    }    
}
