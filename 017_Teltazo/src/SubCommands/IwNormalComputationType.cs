/*
 * Persisted choice of how normals are computed: area-weighted or unweighted, per vertex from
 * selected faces or from all faces, or taken from a reference surface normal.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Brep;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [TypeConverter(typeof(EnumTypeConverter))]
    [Persistence.PersistedEnum("psiw.subcommands.iwnormalcomputationtype")]
    public enum IwNormalComputationType
    {
        AreaWeighted,
        NonWeighted,
        EachVertexSelFaces,
        EachVertexAllFaces,
        ReferenceSurfaceNormal,
    }
        
}
