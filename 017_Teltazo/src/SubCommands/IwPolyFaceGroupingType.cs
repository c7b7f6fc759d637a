/*
 * Persisted choice of polygon face grouping, converted through EnumTypeConverter: no grouping,
 * edge grouping, non-crease grouping, or mirror crossing.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Brep;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [TypeConverter(typeof(EnumTypeConverter))]
    [Persistence.PersistedEnum("psiw.subcommands.iwpolyfacegroupingtype")]
    public enum IwPolyFaceGroupingType
    {
        NoGrouping,
        EdgeGrouping,
        NonCreaseGrouping,
        MirrorCrossing
    }
}
