/*
 * Writes geometry definitions into DiagnosticShapeCheckpoint entries by walking the objects with
 * reflection. Capture starts a walk at "Geometry", and Append starts one at any path with its own
 * cycle set. Read sends numbers, vectors, extents, placements and matrices to typed writers, and
 * writes enums and simple scalars as text. It expands arrays and IwTArray element by element. For
 * types from the curve library's assembly, it reads the field names listed for the type and for
 * each of its base classes, then recurses into each value. Field lists are cached per type in
 * Readers. Cycles and nesting deeper than 64 are noted in Unverified rather than walked.
 * CurveSamples separately records evaluated points and first derivatives at chosen parameters of a
 * trimmed curve.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using C = Teltazo.SolidsSharp.Curve;
using SC = Teltazo.SolidsSharp.Core;
using S = Teltazo.SolidsSharp.Surface;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>
/// One graph move, described by its path before and after and its type.
/// </summary>
public sealed record DiagnosticGraphMove(
    string Before,
    string After,
    string Type
);

/// <summary>Package-independent geometry checkpoints.</summary>
public static class DiagnosticGeometryDefinition
{
    /// <summary>
    /// Keys are simple type names, not full names, and each list holds only the fields that class
    /// itself declares. The reader walks the base chain and requires an entry for every class it
    /// meets. An empty array marks a class that adds no fields but still has to be listed.
    /// </summary>
    private static readonly Dictionary<string, string[]> Fields =
        new(StringComparer.Ordinal)
        {
            ["IwCurve"] = ["m_lDim"],
            ["IwSurface"] = [],
            ["IwAnalyticCurve"] = ["m_vPosition", "m_vAnalInterval"],
            ["IwLine"] = ["m_vLinePoint", "m_vLineVector", "m_dScale"],
            ["IwEllipse"] = ["m_dRadiusAtXAxis", "m_dRadiusAtYAxis"],
            ["IwCircle"] = [],
            ["IwHyperbola"] = ["m_dSemiAxis", "m_dSemiImageAxis"],
            ["IwParabola"] = ["m_dFocalDist"],
            ["IwBSplineCurve"] =
                ["m_nurbsCurve", "m_eKnotType", "m_eBSplineCurveForm"],
            ["IwBSEllipse"] = ["m_vPosition", "m_vAngleInterval",
                "m_radiusAtXAxis", "m_radiusAtYAxis"],
            ["IwBSCircle"] = [],
            ["IwBSHyperbola"] = ["m_vPosition", "m_vAnalDomain",
                "m_dSemiAxis", "m_dSemiImageAxis"],
            ["IwBSParabola"] = ["m_vPosition", "m_vAnalDomain", "m_dFocalDist"],
            ["IwHermiteCurve"] =
                ["m_vStartPoint", "m_vStartTangent", "m_vEndPoint", "m_vEndTangent"],
            ["IwCompositeCurve"] =
                ["m_lNumSegments", "m_Segments", "m_bClosed"],
            ["IwCompositeCurveSegment"] = ["m_bSameSense",
                "m_pParentCurve", "m_dGapStart", "m_dGapEnd"],
            ["IwCrvOnSurf"] =
                ["m_pUVCurve", "m_pSurface", "m_sOptUVDomain"],
            ["IwIsoCurve"] =
                ["m_pSurface", "m_eParamType", "m_dConstantValue", "m_bAtMinimum"],
            ["IwOffsetCurve"] = ["m_pBaseCurve", "m_vPlaneNormal",
                "m_dOffsetDistance", "m_vInterval"],
            ["IwOffsetCurveWithGuide"] = ["m_pBaseCurve", "m_pGuideCurve",
                "m_dOffsetDistance", "m_vInterval"],
            ["IwProjectedCurve"] = ["m_pCurve", "m_vOrigin",
                "m_vDirection", "m_eProjectionType"],
            ["IwAnalyticSurface"] =
                ["m_vPosition", "m_vAnalUVDomain", "m_bSwapUV"],
            ["IwCone"] = ["m_dBotRadius", "m_dSemiAngle", "m_insideOut"],
            ["IwCylinder"] = [],
            ["IwSphere"] = ["m_dRadius", "m_bInsideOut"],
            ["IwTorus"] = ["m_dMajorRadius", "m_dMinorRadius"],
            ["IwSurfOfRevolution"] = ["_generatingCurve", "_bMakeNurbsGeneratingCurves",
                "_bGeneratorIsPlanar"],
            ["IwBSplineSurface"] = ["m_pNurb",
                "m_eUKnotType", "m_eVKnotType", "m_eBSplineSurfaceForm"],
            ["IwBSPlane"] = ["m_vPosition", "m_vAnalUVDomain", "m_vUVScale"],
            ["IwBSSurfOfRevolution"] = ["m_pGenCurve", "m_bMakeNurbGenCurve",
                "m_bPlanarGenerator", "m_vPosition",
                "m_vAnalUVDomain", "m_bSwapUV"],
            ["IwBSCone"] = ["m_dBotRadius", "m_dSemiAngle", "m_bInsideOut"],
            ["IwBSCylinder"] = [],
            ["IwBSSphere"] = ["m_dRadius", "m_bInsideOut"],
            ["IwBSTorus"] = ["m_dMajorRadius", "m_dMinorRadius"],
            ["IwBSSurfOfExtrusion"] = ["m_pGenCurve", "m_bIsPlanar",
                "m_sOrigin", "m_sExtrusionVec", "m_sAnalUVDomain",
                "m_bSwapUVs", "m_bIsPerpendicular"],
            ["IwOffsetSurface"] = ["m_dOffsetDistance",
                "m_bAllowExtension", "m_pBaseSurface"],
            ["IwStepSurface"] = ["m_surface"],
            ["IwUVTransformSurface"] = ["m_sSurface", "m_mUVTransform",
                "m_sInputUV", "m_bSwappedUV", "m_bInvertedU",
                "m_bInvertedV", "m_bIsIdentity"],
            ["IwHermiteSurface"] = ["m_point", "m_u", "m_v",
                "m_cU0", "m_dU0", "m_cU1", "m_dU1"],
            ["IwNurbsCurve"] = ["m_basis", "m_controlPoints", "m_weights"],
            ["IwNurbsSurface"] = ["m_uBasis", "m_vBasis",
                "m_controlPoints", "m_weights"],
            ["IwNurbsBasis"] =
                ["m_degree", "m_knots", "m_isPeriodic"],
            ["IwPeriodicExtent1d"] = ["m_dMin", "m_dMax",
                "m_dPeriod", "m_bIsFullPeriod", "m_bIsPeriodic"],
            ["IwPeriodicUVDomain"] =
                ["m_vUInterval", "m_vVInterval"],
        };

    /// <summary>
    /// Caches, per concrete type, the ordered field list built from Fields. Each type's base-chain
    /// lookup therefore runs once, and it can be shared across concurrent callers.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, FieldInfo[]> Readers =
        new();

    /// <summary>
    /// These types are read through the backing fields of their auto-properties, so their entries
    /// use the names of the form &lt;Name&gt;k__BackingField that AddPropertyFields builds.
    /// </summary>
    static DiagnosticGeometryDefinition()
    {
        AddPropertyFields("ImplicitSurfaceDefinition", "MaximumDistanceToSurface",
            "AverageDistanceToSurface", "Bounded", "ExplicitSurface");
        AddPropertyFields("ImplicitPlane", "Origin", "Axis", "XAxis", "Domain");
        AddPropertyFields("ImplicitSphere", "Radius", "Origin", "Axis", "XAxis", "Domain");
        AddPropertyFields("ImplicitCylinder", "Origin", "Axis", "Radius", "XAxis",
            "AngleSpan", "Length");
        AddPropertyFields("ImplicitCone", "Origin", "Tip", "Axis", "ConicAngle",
            "StartDistance", "StartRadius", "EndRadius", "Height",
            "EndDistance", "StartDirection", "EndAngle");
        AddPropertyFields("ImplicitFitSurface", "FitPoints", "FitNormals",
            "SubDivisions", "Domain");
    }

    /// <summary>Captures the exact authored shape, placements, and solver state.</summary>
    public static DiagnosticShapeCheckpoint Capture(object geometry)
    {
        var checkpoint = new DiagnosticShapeCheckpoint();
        Append(checkpoint, "Geometry", geometry);
        return checkpoint;
    }

    /// <summary>Adds one geometry definition under a stable category path.</summary>
    internal static void Append(
        DiagnosticShapeCheckpoint result,
        string path,
        object geometry
    )
    {
        // A reference-equality set makes cycle detection depend on object identity rather than on
        // any Equals override.
        Read(result, path, geometry,
            new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
    }

    private static void Read(
        DiagnosticShapeCheckpoint result,
        string path,
        object? value,
        HashSet<object> active,
        int depth
    )
    {
        // The limit applies only to non-null values, so a null at depth 65 is still written as
        // "<null>".
        if (value is not null && depth > 64)
        {
            result.Unverified.Add(path + ": geometry nesting exceeds 64.");
            return;
        }

        // These typed cases are checked before the reflective path, so such values are written
        // directly and never walked by field.
        switch (value)
        {
            case null:
                result.Text(path, "<null>");
                return;
            case double v:
                result.Numbers(path, [v]);
                return;
            case float v:
                result.Numbers(path, [v]);
                return;
            case SC.IwVector3d v:
                result.Point(path, v);
                return;
            case SC.IwVector2d v:
                result.Numbers(path, [v.x, v.y]);
                return;
            case SC.IwExtent1d v:
                result.Interval(path + "/Interval", v);
                return;
            case SC.IwExtent2d v:
                result.Domain(path + "/Domain", v);
                return;
            // A placement is stored as the packed form of its matrix with scale, not field by
            // field.
            case SC.IwAxis2Placement v:
                result.Numbers(path + "/Placement", AssemblyTransforms.Pack(
                    v.GetIwMatrixWithScale()
                ));
                return;
            // Writes the counts and then the elements in row-major order. A 2x3 matrix gives six
            // values in the order (0,0), (0,1), (0,2), (1,0), (1,1), (1,2).
            case SC.IwMatrix matrix:
                result.Text(path + "/Rows", matrix.NumberRows);
                result.Text(path + "/Columns", matrix.NumberColumns);
                var values = new List<double>();
                for (int row = 0; row < matrix.NumberRows; row++)
                {
                    for (int column = 0; column < matrix.NumberColumns; column++)
                    {
                        values.Add(matrix.GetAt(row, column));
                    }
                }
                result.Numbers(path + "/Elements", values.ToArray());
                return;
        }

        var type = value.GetType();
        // Enums and these scalar types become text. Other value types fall through to the array
        // and field handling.
        if (type.IsEnum || value is bool or int or long or uint or short
            or byte or string)
        {
            result.Text(path, value);
            return;
        }

        // Only reference types enter the active set, because boxed value types are distinct
        // objects each time. The set holds only the values on the current path from the root.
        if (!type.IsValueType && !active.Add(value))
        {
            result.Unverified.Add(path + ": cyclic geometry definition.");
            return;
        }

        try
        {
            if (value is System.Array array)
            {
                // The shape lists each dimension's length, such as "3x4". A jagged array is rank
                // 1, so it shows a single length.
                result.Text(path + "/Shape", string.Join(
                    "x", Enumerable.Range(0, array.Rank).Select(array.GetLength)
                ));
                // Double arrays are stored as one flat list in enumeration order, which is
                // row-major for multidimensional arrays.
                if (type.GetElementType() == typeof(double))
                {
                    result.Numbers(path + "/Values", array.Cast<double>().ToArray());
                    return;
                }
                if (type.GetElementType() == typeof(SC.IwVector3d))
                {
                    result.Numbers(path + "/Coordinates", array.Cast<SC.IwVector3d>()
                        .SelectMany(p => new[] { p.x, p.y, p.z }).ToArray());
                    return;
                }
                // Other arrays recurse per element with a single running index, even when the
                // array has more than one dimension.
                int index = 0;
                foreach (var item in array)
                {
                    Read(result, path + $"[{index++}]", item, active, depth + 1);
                }
                return;
            }

            // IwTArray contents are walked element by element, and the count is written after the
            // elements.
            if (type.IsGenericType &&
                type.GetGenericTypeDefinition() == typeof(SC.IwTArray<>))
            {
                int index = 0;
                foreach (var item in (System.Collections.IEnumerable)value)
                {
                    Read(result, path + $"[{index++}]", item, active, depth + 1);
                }
                result.Text(path + "/Count", index);
                return;
            }

            // A value outside the library's assembly, or whose own type name has no entry, is
            // noted as unverified and the walk continues.
            if (type.Assembly != typeof(C.IwCurve).Assembly ||
                !Fields.ContainsKey(type.Name))
            {
                result.Unverified.Add(path + ": no definition adapter for " + type.FullName);
                return;
            }

            result.Text(path + "/Type", type.FullName!);
            // The factory walks from the concrete type toward the root, so the derived class's
            // fields come before its base classes' fields.
            foreach (var field in Readers.GetOrAdd(type, t =>
            {
                var list = new List<FieldInfo>();
                for (var owner = t; owner is not null &&
                     owner != typeof(SC.IwAObject) &&
                     owner != typeof(object) &&
                     owner != typeof(ValueType); owner = owner.BaseType)
                {
                    // A base class without an entry throws out of Read, unlike the unverified note
                    // given for an unknown top-level type.
                    if (!Fields.TryGetValue(owner.Name, out var names))
                    {
                        throw new NotSupportedException(
                            "No geometry adapter for " + owner.FullName
                        );
                    }
                    foreach (var name in names)
                    {
                        // m_vPosition is not read for IwLine, whose own fields carry its
                        // definition.
                        if (t == typeof(C.IwLine) &&
                            owner == typeof(C.IwAnalyticCurve) &&
                            name == "m_vPosition")
                        {
                            continue;
                        }

                        // DeclaredOnly looks each name up on the class that declares it. A listed
                        // name that is absent throws MissingFieldException.
                        list.Add(owner.GetField(name,
                            BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic | BindingFlags.DeclaredOnly) ??
                            throw new MissingFieldException(owner.FullName, name));
                    }
                }
                return list.ToArray();
            }))
            {
                // Paths name the declaring class and the field, for example
                // "Geometry/IwLine.m_dScale".
                Read(result, path + "/" + field.DeclaringType!.Name + "." +
                    field.Name, field.GetValue(value), active, depth + 1);
            }
        }
        finally
        {
            // Removing the value on the way out keeps a second, non-cyclic reference to the same
            // object from being reported as a cycle.
            if (!type.IsValueType)
            {
                active.Remove(value);
            }
        }
    }

    /// <summary>Adds canonical geometric samples without exporting evaluator state.</summary>
    internal static void CurveSamples(
        DiagnosticShapeCheckpoint result,
        string path,
        C.IwCurve curve,
        SC.IwExtent1d interval
    )
    {
        // A null curve writes nothing, not even the trim interval.
        if (curve is null)
        {
            return;
        }
        result.Interval(path + "/TrimInterval", interval);
        using var knots = new SC.IwTArray<double>();
        curve.GetKnots(knots);
        // SortedSet drops duplicate parameters and keeps them in ascending order for numbering.
        var samples = new SortedSet<double>
        {
            interval.Min,
            interval.Max,
        };
        // Adds interval.Evaluate at 0.25, 0.5 and 0.75.
        for (int division = 1; division < 4; division++)
        {
            samples.Add(interval.Evaluate(division / 4.0));
        }
        foreach (var knot in knots)
        {
            // Only knots strictly inside the interval are added, because the ends are already
            // present.
            if (knot > interval.Min && knot < interval.Max)
            {
                samples.Add(knot);
            }
        }

        // The snapshot lets midpoints be added without changing the set being read, and midpoints
        // are taken only between the original neighbours. For example, 0, 0.25, 0.5, 0.75 and 1
        // gain 0.125, 0.375, 0.625 and 0.875, giving 9 parameters.
        var ordered = samples.ToArray();
        for (int index = 1; index < ordered.Length; index++)
        {
            samples.Add(ordered[index - 1] +
                (ordered[index] - ordered[index - 1]) / 2);
        }

        int sample = 0;
        foreach (var parameter in samples)
        {
            // Interior parameters are evaluated from both the left and the right, while each end
            // is evaluated only from inside. The 9 parameters above therefore give 16 samples,
            // numbered continuously.
            foreach (var right in new[] { false, true })
            {
                if ((parameter == interval.Min && right) ||
                    (parameter == interval.Max && !right))
                {
                    continue;
                }
                // Evaluating to order 1 fills the point and the first derivative.
                var derivatives = new SC.IwVector3d[2];
                curve.Evaluate(parameter, 1, right, derivatives);
                var prefix =
                    $"{path}/Sample[{sample++}]";
                result.Numbers(prefix + "/Parameter", [parameter]);
                result.Point(prefix + "/Point", derivatives[0]);
                result.Point(prefix + "/Derivative", derivatives[1]);
            }
        }
    }

    /// <summary>
    /// Registers a type whose data sits in auto-properties. Each property name becomes its
    /// backing-field name.
    /// </summary>
    internal static void AddPropertyFields(string name, params string[] properties)
        => Fields.Add(name, properties.Select(
            p => $"<{p}>k__BackingField").ToArray());
}
