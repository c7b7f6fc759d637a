/*
 * Persisted choice of extension mode, converted through EnumTypeConverter: extend outward, extend
 * along the tangent, or extend with curvature.
 */
using System;
using System.ComponentModel;
using Teltazo.SolidsSharp.Brep;
using Persistence = Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [Serializable]
    [TypeConverter(typeof(EnumTypeConverter))]
    [Persistence.PersistedEnum("psiw.subcommands.iwextensiontype")]
    public enum IwExtensionType
    {
        ExtendOutward,
        ExtendTangent,
        ExtendCurvature
    }
}
