/*
 * When edits refresh: instantly, instantly within the current command, or at end of editing;
 * InstantUpdate is the zero default.
 */
namespace Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Brep;
using System;
using System.ComponentModel;

[PersistedEnum("psiw.vpgatoplevelobjects.editingupdatemode")]
[Serializable]
[TypeConverter(typeof(EnumTypeConverter))]
public enum EditingUpdateMode {
   InstantUpdate,
   InstandUpdateThisCommand,
   UpdateOnEndEditing
}
