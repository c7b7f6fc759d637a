/*
 * Models a STEP B-spline surface whose control net arrives as rows of CartesianPoint ids through
 * SetReferences, and ResolveReferences turns those into rows of point entities. The Get methods
 * copy the net into a rectangular IwVector3d array, pick the U or V knot and multiplicity lists by
 * a flag, and map the form string to IwBSplineSurfaceForm. RationalBSplineSurface adds a weight
 * grid that is copied the same way, and BSplineSurfaceWithKnots changes only the entity type and
 * the display text. Both subclasses construct through the B_SPLINE_SURFACE base name and then
 * overwrite EntityType.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a B-Spline Surface entity from a STEP file.
    /// This class holds both the parsed data and resolved references.
    /// </summary>
    internal class BSplineSurface : BoundedSurface
    {
        internal int UDegree { get; set; }
        internal int VDegree { get; set; }
        internal string SurfaceForm { get; set; }
        internal bool UClosed { get; set; }
        internal bool VClosed { get; set; }
        internal bool SelfIntersect { get; set; }

        /// <summary>
        /// Takes the column count from the first row, so an empty net throws
        /// ArgumentOutOfRangeException. A later row shorter than the first also throws, while extra
        /// entries in longer rows are left out.
        /// </summary>
        internal IwVector3d[,] GetIwControlPoints()
        {
            int rows = ControlPointsNet.Count;        // U direction count
            int cols = ControlPointsNet[0].Count;      // V direction count

            // Rows index U and columns index V, matching the outer and inner lists of the net.
            IwVector3d[,] controlPoints = new IwVector3d[rows, cols];

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    controlPoints[i, j] = ControlPointsNet[i][j].ToIwVector3d();
                }
            }

            return controlPoints;
        }

        /// <summary>
        /// true selects UKnots and false selects VKnots; values are copied as stored, with no
        /// expansion by multiplicity, unlike BSplineCurve.GetFullKnots.
        /// </summary>
        internal IwTArray<double> GetIwKnots(bool getUKnots)
        {
            IwTArray<double> knots = new IwTArray<double>();
            var srcKnots = UKnots;

            if (!getUKnots)
                srcKnots = VKnots;

            foreach (var knot in srcKnots)
            {
                knots.Add(knot);
            }
            return knots;
        }

        internal IwBSplineSurfaceForm GetIwSurfaceForm()
        {
            // Only these exact strings match; any other spelling, and null, reaches default and
            // returns Unspecified, the same as the explicit UNSPECIFIED case.
            switch (SurfaceForm)
            {
                case "PLANE_SURF": return IwBSplineSurfaceForm.PlaneSurf;
                case "CYLINDRICAL_SURF": return IwBSplineSurfaceForm.CylindricalSurf;
                case "CONICAL_SURF": return IwBSplineSurfaceForm.ConicalSurf;
                case "SPHERICAL_SURF": return IwBSplineSurfaceForm.SphericalSurf;
                case "TOROIDAL_SURF": return IwBSplineSurfaceForm.ToroidalSurf;
                case "SURF_OF_REVOLUTION": return IwBSplineSurfaceForm.SurfOfRevolution;
                case "RULED_SURF": return IwBSplineSurfaceForm.RuledSurf;
                case "GENERALISED_CONE": return IwBSplineSurfaceForm.GeneralizedCone;
                case "QUADRIC_SURF": return IwBSplineSurfaceForm.QuadricSurf;
                case "SURF_OF_LINEAR_EXTRUSION": return IwBSplineSurfaceForm.SurfOfLinearExtrusion;
                case "UNSPECIFIED": return IwBSplineSurfaceForm.Unspecified;
                default: return IwBSplineSurfaceForm.Unspecified;
            }
        }

        /// <summary>
        /// Uses the same flag convention as GetIwKnots, and each long multiplicity is narrowed to
        /// int.
        /// </summary>
        internal IwTArray<int> GetIwKnotMultiplicities(bool getUKnotMult)
        {
            IwTArray<int> multiplicities = new IwTArray<int>();

            var srcKnotMult = UMultiplicities;

            if (getUKnotMult ==false)
                srcKnotMult = VMultiplicities;

            foreach (var multiplicity in srcKnotMult)
            {
                multiplicities.Add((int)multiplicity);
            }
            return multiplicities;
        }


        /// <summary>
        /// The outer list follows U and the inner lists follow V, which is how GetIwControlPoints
        /// reads it.
        /// </summary>
        internal List<List<CartesianPoint>> ControlPointsNet { get; set; } = new List<List<CartesianPoint>>();
        internal List<double> UKnots { get; set; } = new List<double>();
        internal List<double> VKnots { get; set; } = new List<double>();
        internal List<long> UMultiplicities { get; set; } = new List<long>();
        internal List<long> VMultiplicities { get; set; } = new List<long>();

        internal string KnotSpec { get; set; } = "";

        // Private field to temporarily hold reference IDs during parsing
        private List<List<long>> _controlPointIds = new List<List<long>>();

        internal BSplineSurface(long id, string entityType = "B_SPLINE_SURFACE") : base(id, entityType)
        {
        }

        internal void SetReferences(List<List<long>> controlPointIds)
        {
            // Keeps the caller's nested lists by reference until ResolveReferences reads them.
            _controlPointIds = controlPointIds;
        }

        /// <summary>
        /// Resolves control point references
        /// </summary>
        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Cleared first so that resolving again rebuilds the net instead of appending rows.
            ControlPointsNet.Clear();
            foreach (var row in _controlPointIds)
            {
                var pointRow = new List<CartesianPoint>();
                foreach (var pointId in row)
                {
                    // Unresolved or non-point ids are dropped. This can leave a row shorter than
                    // the first, and GetIwControlPoints then throws on that row.
                    if (entityMap.TryGetValue(pointId, out var entity) && entity is CartesianPoint point)
                        pointRow.Add(point);
                }
                // A row is added even when none of its ids resolve, so the row count always equals
                // the number of id rows.
                ControlPointsNet.Add(pointRow);
            }
        }

        internal override string ToDisplayString()
        {
            // FirstOrDefault with ?? 0 stops an empty net from throwing here, and it reports 0x0
            // instead.
            return $"B_SPLINE_SURFACE '{Id}' '{Name}' degrees ({UDegree}, {VDegree}) with {ControlPointsNet.Count}x{ControlPointsNet.FirstOrDefault()?.Count ?? 0} control points";
        }
    }

    /// <summary>
    /// Rational B-Spline Surface extension class
    /// </summary>
    internal class RationalBSplineSurface : BSplineSurface
    {
        /// <summary>
        /// Follows the same shape rule as GetIwControlPoints: the first row sets the column count,
        /// an empty Weights list throws, and a shorter later row throws.
        /// </summary>
        internal double[,] GetIwWeights()
        {
            int rows = Weights.Count;        // U direction count
            int cols = Weights[0].Count;      // V direction count

            double[,] weights = new double[rows, cols];

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    weights[i, j] = Weights[i][j];
                }
            }

            return weights;
        }

        /// <summary>
        /// ResolveReferences does not touch Weights, and nothing here checks that its shape matches
        /// ControlPointsNet.
        /// </summary>
        internal List<List<double>> Weights { get; set; } = new List<List<double>>();

        internal RationalBSplineSurface(long id) : base(id, "B_SPLINE_SURFACE")
        {
            // Overwrites the B_SPLINE_SURFACE name given to the base constructor.
            EntityType = "RATIONAL_B_SPLINE_SURFACE";
        }

        internal override string ToDisplayString()
        {
            // Counts every weight across all rows, so two rows of three report 6.
            var totalWeights = Weights.Sum(row => row.Count);
            return $"RATIONAL_B_SPLINE_SURFACE '{Id}' '{Name}' degrees ({UDegree}, {VDegree}) with {ControlPointsNet.Count}x{ControlPointsNet.FirstOrDefault()?.Count ?? 0} control points ({totalWeights} weights)";
        }
    }

    /// <summary>
    /// B-Spline Surface with Knots extension class
    /// </summary>
    internal class BSplineSurfaceWithKnots : BSplineSurface
    {
        internal BSplineSurfaceWithKnots(long id) : base(id, "B_SPLINE_SURFACE")
        {
            // Follows the same overwrite pattern as RationalBSplineSurface.
            EntityType = "B_SPLINE_SURFACE_WITH_KNOTS";
        }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Adds nothing to the base, so the control net resolves exactly as in BSplineSurface.
            base.ResolveReferences(entityMap);
        }

        internal override string ToDisplayString()
        {
            // Reports knot-list lengths rather than control-point counts, so four U knots and five
            // V knots show as 4x5.
            return $"B_SPLINE_SURFACE_WITH_KNOTS '{Id}' '{Name}' degrees ({UDegree}, {VDegree}) with {UKnots.Count}x{VKnots.Count} knots";
        }

        /// <summary>
        /// Forwards to the base method, so both names store the same id rows.
        /// </summary>
        internal void SetReferences(List<List<long>> controlPointRefs)
        {
            // BSplineSurfaceWithKnots uses the same structure as BSplineSurface
            base.SetReferences(controlPointRefs);
        }
    }
}
