/*
 * Builds a regular polygon in the sketch from a center vertex and a radius vertex. Execution
 * places the remaining corners by rotating the center-to-radius direction in steps of
 * 360/NumberOfSides degrees in the XY plane. It then joins consecutive corners with line edges,
 * closes the loop, and constrains every side Equal to the first. Unless RemoveConstraints is set,
 * it also adds equal construction lines from the center to each corner; otherwise it disposes of
 * the center vertex. The IDs of all new edges are recorded, and the sides form the returned
 * selection.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createsketchpolygoncmd", 1)]
    public class CreateSketchPolygonCmd : AbstractPointCollectionSketchingCmd
    {

        public static string GetToolTip()
        {
            return "Create an N-sided Polygon";
        }

        public static string GetCommandName()
        {
            return "N-sided Polygon";
        }

        public static String GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/hexagon_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/hexagon_32.png";
        }

        /// <summary>
        /// The radius point becomes corner 0 of the polygon, so its position fixes both the
        /// circumradius and the starting angle.
        /// </summary>
        [PersistedField(1)] public IwSketchVertexCreationInfo CenterPoint;
        [PersistedField(2)] public IwSketchVertexCreationInfo RadiusPoint;
        /// <summary>
        /// When true, no center-to-corner construction lines are built and the center vertex is
        /// disposed. The Equal constraints between sides are still added.
        /// </summary>
        [PersistedField(3)] public bool RemoveConstraints;

        /// <summary>
        /// The minimum of 3 gives a triangle, the smallest closed polygon.
        /// </summary>
        [Param(Title = "Sides", Min = 3, Default = 3, Inc = 1)]
        [DialogDefaultable]
        public int NumberOfSides
        {
            get => GetValue<int>("NumberOfSides");
            set => SetValue("NumberOfSides", value, true);
        }

        [DistanceParam(DistanceUnits.Relative, Title = "Radius", Min = 0.00001,
            Default = 100.0)]
        [DialogDefaultable]
        public Distance PolyRadius
        {
            get => GetValue<Distance>("PolyRadius");
            set
            {
                // The value is passed through IwMath.SnapAndTruncate before it is stored, so the
                // getter returns the snapped radius rather than the assigned one.
                var snapped = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("PolyRadius", snapped, true);
            }
        }

        [AngleParam(AngleUnits.Degrees, Title = "Rotation Angle", Min = -360000.0,
            Max = 360000.0, Default = 0.0, Inc = 3.0)]
        [DialogDefaultable]
        public Angle PolyAngle
        {
            get => GetValue<Angle>("PolyAngle");
            set => SetValue("PolyAngle", value, true);
        }

        public CreateSketchPolygonCmd(SketchExecutive executive) : base(executive)
        {
        }

        /// <summary>
        /// numSides goes through the NumberOfSides setter. A non-null infos is read as center at
        /// index 0 and radius point at index 1.
        /// </summary>
        public CreateSketchPolygonCmd(SketchExecutive executive, int numSides, IwTArray<IwSketchVertexCreationInfo> infos) : base(executive)
        {
            RemoveConstraints = false;
            NumberOfSides = numSides;
            if (infos != null)
            {
                CenterPoint = infos[0];
                RadiusPoint = infos[1];
            }
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        /// <summary>
        /// This is the standard counterclockwise rotation about the Z axis. The input's z is
        /// dropped, so the result lies in z = 0. Example: (1,0,0) rotated by 90 degrees gives
        /// (0,1,0), up to rounding.
        /// </summary>
        private IwVector3d RotateAroundAxisByDeg2D(IwVector3d baseVector, double angleInDegrees)
        {

            var angleRad = IwMath.DegreesToRadians(angleInDegrees);

            var newX = Math.Cos(angleRad) * baseVector.x - Math.Sin(angleRad) * baseVector.y;
            var newY = Math.Sin(angleRad) * baseVector.x + Math.Cos(angleRad) * baseVector.y;

            return new IwVector3d(newX, newY, 0.0);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            var sketch = SketchExec.Sketch;
            // Both ID lists are reset here, so only the edges of this run are reported.
            NewEdgeIDs.ReSet();
            NewVertexIDs.ReSet();
            var vertices = new IwTArray<IwSketchVertex>();
            var r = GetOrCreateSketchVertex(sketch, RadiusPoint);
            var c = GetOrCreateSketchVertex(sketch, CenterPoint);
            // Before unitizing, the length of this center-to-radius vector is the circumradius
            // kept in rad.
            var unitR = r.Point - c.Point;
            var rad = unitR.Length();
            // Unitizing happens only above 1e-12, which avoids dividing by a zero length when the
            // two points coincide. In that case rad is near zero and every corner lands on the
            // center.
            if (rad > 1e-12)
                unitR.Unitize();
            // Example: 6 sides gives 60-degree steps, so the new corners sit at 60, 120, 180, 240
            // and 300 degrees from corner 0.
            var anginc = 360d/NumberOfSides;
            var theta = 0.0;

            // The radius vertex is corner 0, so the loop adds only NumberOfSides - 1 new vertices.
            vertices.Add(r);
            for (var i = 0; i < NumberOfSides - 1; ++i)
            {
                theta += anginc;
                var newnormal = RotateAroundAxisByDeg2D(unitR, theta);
                // Each corner lies at distance rad from the center and at the center's z, because
                // the rotated direction has z = 0.
                var newPoint = c.Point + (newnormal * rad);
                vertices.Add(new IwSketchVertex(sketch, newPoint));
            }
            
            var lines = new IwTArray<IwSketchEdge>();
            var edges = new IwTArray<IwSketchEdge>();
            if (!RemoveConstraints)
            {
                // There is one construction line per corner, including corner 0, so there are
                // NumberOfSides lines, all starting at c.
                for(var idx=0;idx < vertices.Size; ++idx) 
                {
                    var newpt = vertices[idx];
                    var newline = new IwSketchLineEdge(sketch, IwSketchEdgeClassification.StandardCurve);
                    newline.Classification = IwSketchEdgeClassification.ConstructionCurve;
                    newline.AddSketchVertex(c);
                    newline.AddSketchVertex(newpt);
                    lines.Add(newline);
                }
            }
            else
            {
                c.Dispose();
            }

            // This loop joins corner i-1 to corner i and gives NumberOfSides - 1 open sides. The
            // closing side is added below.
            for(var i = 1; i < NumberOfSides; ++i)
            {
                var newline = new IwSketchLineEdge( sketch, IwSketchEdgeClassification.StandardCurve);
                newline.AddSketchVertex(vertices[i-1]);
                newline.AddSketchVertex(vertices[i]);
                edges.Add(newline); 
            }

            // This edge closes the loop from the last corner back to the first. For a triangle the
            // sides are 0-1 and 1-2, then this edge 2-0.
            var firstlast = new IwSketchLineEdge(sketch, IwSketchEdgeClassification.StandardCurve);
            firstlast.AddSketchVertex(vertices.LastElement);
            firstlast.AddSketchVertex(vertices.FirstElement);
            edges.Add(firstlast);

            // Every side is constrained Equal to the first side. That makes N-1 constraints rather
            // than a chain.
            for (var i = 1; i < edges.Size; ++i)
                _ = new IwSketchConstraint(IwConstraintType.Equal, sketch, edges.FirstElement, edges[i]);

            // lines is empty when RemoveConstraints is set, so no constraint is made then.
            for (var i = 1; i < lines.Size; ++i)
                _ = new IwSketchConstraint(IwConstraintType.Equal, sketch, lines.FirstElement, lines[i]);
            
            var result = new GeomCommandExecutionResult(GeomOperationTypes.Geometry);

            // Only the sides are selected. The construction lines are left out of the selection,
            // but their IDs still go into NewEdgeIDs below.
            var newselection = AbstractSketchSelection.CreateSelection(SketchExec, edges.FirstElement);
            for (int i = 1; i < edges.Size; ++i)
            {
                newselection.Add(edges[i].UniqueId, null);
            }

            foreach (var edge in edges)
                NewEdgeIDs.Add(edge.UniqueGUID);
            foreach (var edge in lines)
                NewEdgeIDs.Add(edge.UniqueGUID);

            result.NewSelection = newselection;
            return result;
        }
    }
}
