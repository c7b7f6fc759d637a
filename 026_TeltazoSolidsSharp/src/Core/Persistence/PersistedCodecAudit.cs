/*
 * Reports how a field type would be persisted. Describe tries the known encodings in a fixed order
 * and returns the first match, together with an encoding label and the limitation a caller still
 * has to check. A type that matches nothing is reported as unsupported.
 */
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Core.Persistence;

public static class PersistedCodecAudit
{
    public sealed record Capability(bool HasFieldCodec, string Encoding, string Limitation);

    /// <summary>
    /// Types the dedicated field codec handles directly. Nullable forms are listed one by one, so a
    /// nullable type missing from this list, such as int?, is not covered by it.
    /// </summary>
    private static readonly HashSet<Type> LegacyValues = new()
    {
        typeof(bool), typeof(int), typeof(long), typeof(double), typeof(string), typeof(Guid),
        typeof(System.IO.MemoryStream), typeof(IwVector2d), typeof(IwVector3d), typeof(IwVector4d),
        typeof(IwColor), typeof(IwAxis2Placement), typeof(IwExtent1d), typeof(IwExtent2d), typeof(IwExtent3d),
        typeof(SymmetryDescription), typeof(IwDraftAngleDisplayInformation), typeof(IwSnappingParameters),
        typeof(IwSketchVertexCreationInfo), typeof(IwSectionDescription), typeof(double?), typeof(bool?),
        typeof(IwVector3d?), typeof(IwVector4d?), typeof(HashSet<int>), typeof(Dictionary<string,int>),
        typeof(IwObjArray)
    };
    /// <summary>
    /// Element types accepted inside IwTArray&lt;T&gt;. Because IwTArray&lt;IwVector3d&gt; is
    /// itself listed, IwTArray&lt;IwTArray&lt;IwVector3d&gt;&gt; also matches.
    /// </summary>
    private static readonly HashSet<Type> LegacyArrayElements = new()
    {
        typeof(int), typeof(bool), typeof(double), typeof(string), typeof(Guid), typeof(System.IO.MemoryStream),
        typeof(IwVector3d), typeof(IwVector3f), typeof(IwTArray<IwVector3d>), typeof(IwSketchVertexCreationInfo),
        typeof(Teltazo.SolidsSharp.Curve.IwCurve), typeof(IwUndoableOperation),
        typeof(Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute), typeof(CBooleanGroup), typeof(CFilletGroup),
        typeof(CFilletTarget), typeof(IwSelectionGroup), typeof(Teltazo.SolidsSharp.BrepOperations.FaceToSubDFaceTag),
        typeof(IwSelectionTag), typeof(IwTagAttribute), typeof(IwMaterialInstance), typeof(KeyValuePair<int,int>),
        typeof(KeyValuePair<int,IwVector3d>)
    };

    public static Capability Describe(Type type)
    {
        // Open generics are screened first, so the later GetGenericArguments call only sees closed
        // types.
        if (type.ContainsGenericParameters)
            return new(false, "open-generic", "Only closed element types can be encoded; inspect all field usages.");
        // Order matters: a type the value codec or the collection codec supports is reported that
        // way even if it also appears in the legacy sets.
        if (PersistedDatabaseValueCodec.Supports(type))
            return new(true, "database-v1", "Explicit, independently versioned value codec; null values retain the database null marker.");
        if (PersistedCollectionCodec.CanHandle(type))
            return new(true, "database-collections-v1:", "Element codecs exist; object elements still require their own fields/custom payloads to be supported. Non-default collection comparers are rejected.");
        if (type.IsEnum && type.IsDefined(typeof(PersistedEnumAttribute), inherit: false))
            return new(true, "database-v1", "Unknown enum values are rejected.");
        // && binds tighter than ||, so the IwTArray element test is an alternative to the flat
        // LegacyValues lookup.
        if (LegacyValues.Contains(type) || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IwTArray<>) && LegacyArrayElements.Contains(type.GetGenericArguments()[0]))
            return new(true, "database-v1", "Existing dedicated field codec; real payload fixtures are required separately.");
        // The contract attribute must be declared on the type itself; deriving from an attributed
        // class does not qualify.
        if (typeof(IwAObject).IsAssignableFrom(type) && type.IsDefined(typeof(PersistedContractAttribute), inherit: false))
            return new(true, "object-contract", "Object header only: inspect referenced fields, topology/reference ownership and custom payloads recursively.");
        return new(false, "unsupported-field", "A stable value identity does not supply an encoder. Null/empty examples do not establish support.");
    }
}
