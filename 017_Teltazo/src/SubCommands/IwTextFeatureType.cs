/*
 * Persisted choice of text decoration, converted through EnumTypeConverter: no decoration,
 * underline, or strikeout.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Brep;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [TypeConverter(typeof(EnumTypeConverter))]
    [Persistence.PersistedEnum("psiw.subcommands.iwtextfeaturetype")]
    public enum IwTextFeatureType
    {
        None,
        Underline,
        StrikeOut
    }    
}
