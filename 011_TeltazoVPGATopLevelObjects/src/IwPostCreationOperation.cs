/*
 * Operations offered after creation, such as combine, cutting, intersection, sew, merge, split or
 * imprint; NoOperations is the zero default.
 */
namespace Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Brep;
using System;
using System.ComponentModel;

[PersistedEnum("psiw.vpgatoplevelobjects.iwpostcreationoperation")]
[Serializable]
[TypeConverter(typeof(EnumTypeConverter))]
public enum IwPostCreationOperation {
   NoOperations,
   Combine,
   Cutting,
   InverseCutting,
   Intersection,
   Sew,
   Merge,
   Split,
   Imprint
}
