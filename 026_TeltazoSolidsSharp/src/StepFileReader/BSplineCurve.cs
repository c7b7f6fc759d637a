/*
 * Holds a STEP B-spline curve in two stages. The parser fills the degree, form, knot lists and the
 * control-point entity ids given to SetReferences, and ResolveReferences later swaps those ids for
 * the CartesianPoint entities found in the entity map. The Get methods copy the resolved data into
 * IwTArray collections, converting points with ToIwVector3d and narrowing multiplicities to int,
 * while GetFullKnots expands each knot by its multiplicity. ControlPoints starts empty and stays
 * empty until ResolveReferences runs, unless it is set directly.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a B-Spline Curve entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class BSplineCurve : BoundedCurve
    {
        internal int Degree { get; set; } = 0;
        internal string CurveForm { get; set; }

        /// <summary>
        /// Converts each resolved control point in list order; the result is empty if
        /// ResolveReferences has not run or found no points.
        /// </summary>
        internal IwTArray<IwVector3d> GetIwControlPolygon()
        {
            IwTArray<IwVector3d> controlPolygon = new IwTArray<IwVector3d>();

            foreach (var controlPoint in ControlPoints)
            {
                controlPolygon.Add(controlPoint.ToIwVector3d());
            }

            return controlPolygon;
        }

        internal IwTArray<double> GetIwKnots()
        {
            IwTArray<double> knots = new IwTArray<double>();
            foreach (var knot in Knots)
            {
                knots.Add(knot);
            }
            return knots;
        }

        internal IwTArray<int> GetIwKnotMultiplicities()
        {
            IwTArray<int> multiplicities = new IwTArray<int>();
            foreach (var multiplicity in KnotMultiplicities)
            {
                multiplicities.Add((int)multiplicity);
            }
            return multiplicities;
        }

        /// <summary>
        /// Builds the expanded knot vector, for example Knots [0, 1] with multiplicities [3, 3]
        /// gives [0, 0, 0, 1, 1, 1].
        /// </summary>
        internal IwTArray<double> GetFullKnots()
        {
            IwTArray<double> knots = new IwTArray<double>();

            // Stops at the shorter of the two lists, so unmatched knots or multiplicities are
            // ignored, and a multiplicity of zero or less adds nothing.
            for (int i = 0; i < Knots.Count && i < KnotMultiplicities.Count; i++)
            {
                for (int j = 0; j < KnotMultiplicities[i]; j++)
                {
                    knots.Add(Knots[i]);
                }
            }

            return knots;
        }

        internal IwBSplineCurveForm GetIwForm()
        {
            // Any string not listed, including null, falls to Unspecified.
            return CurveForm switch
            {
                "POLYLINE_FORM" => IwBSplineCurveForm.PolylineForm,
                "CIRCULAR_ARC" => IwBSplineCurveForm.CircularArc,
                "ELLIPTIC_ARC" => IwBSplineCurveForm.EllipticArc,
                "PARABOLIC_ARC" => IwBSplineCurveForm.ParabolicArc,
                "HYPERBOLIC_ARC" => IwBSplineCurveForm.HyperbolicArc,
                _ => IwBSplineCurveForm.Unspecified,
            };
        }

        internal bool ClosedCurve { get; set; }
        internal bool SelfIntersect { get; set; }

        internal List<CartesianPoint> ControlPoints { get; set; } = new List<CartesianPoint>();

        internal List<double> Knots { get; set; } = new List<double>();
        internal List<long> KnotMultiplicities { get; set; } = new List<long>();

        // Private field to temporarily hold reference IDs during parsing
        private List<long> _controlPointIds = new List<long>();

        /// <summary>
        /// Subclasses pass their own STEP entity name as entitytype, which defaults to
        /// B_SPLINE_CURVE.
        /// </summary>
        internal BSplineCurve(long id, string entitytype = "B_SPLINE_CURVE") : base(id, entitytype)
        {
            EntityType = entitytype;
        }

        internal void SetReferences(List<long> controlPointIds)
        {
            // Keeps the caller's list by reference, so changes made to it before ResolveReferences
            // are seen there.
            _controlPointIds = controlPointIds;
        }

        /// <summary>
        /// Resolves control point references
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Clearing first makes a repeated resolution rebuild the list instead of appending
            // duplicates.
            ControlPoints.Clear();
            foreach (var pointId in _controlPointIds)
            {
                // Ids missing from the map or pointing at anything other than a CartesianPoint are
                // skipped silently, so ControlPoints can be shorter than the id list and later
                // points shift to lower indices.
                if (entityMap.TryGetValue(pointId, out var entity) && entity is CartesianPoint point)
                    ControlPoints.Add(point);
            }
        }

        /// <summary>
        /// Returns a formatted string representation of this curve
        /// </summary>
        internal override string ToDisplayString()
        {
            // Counts resolved points, so it reports 0 before ResolveReferences has run.
            return $"B_SPLINE_CURVE '{Id}' '{Name}' degree {Degree} with {ControlPoints.Count} control points";
        }

    }
}
