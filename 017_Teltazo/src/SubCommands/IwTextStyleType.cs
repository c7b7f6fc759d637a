/*
 * Persisted choice of text style, converted through EnumTypeConverter: standard, bold, italic, or
 * bold and italic together.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Brep;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [TypeConverter(typeof(EnumTypeConverter))]
    [Persistence.PersistedEnum("psiw.subcommands.iwtextstyletype")]
    public enum IwTextStyleType
    {
        StandardText,
        BoldText,
        ItalicText,
        BoldAndItalicText,
    }
}
