/*
 * Builds a torus or torus section inside a poly brep and records the faces it adds. The
 * constructor stores two radii, three segment counts, a major and a minor pair of angles, and a
 * placement. ExecuteCommandInternal takes a snapshot of the faces and calls CreateTorus. It then
 * adds the UniqueId of each face missing from the snapshot to MakeFacesUndoGet. Update returns
 * Success without changing the brep.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateTorusPMO : IwPolyModelingOperation
    {
        /// <summary>
        /// Both radii reach CreateTorus exactly as given, and nothing here checks how they relate
        /// to each other.
        /// </summary>
        private double InnerRadius;
        private double OuterRadius;
        private int SmallRadiusSegments;
        private int LargeRadiusSegments;
        private double MajorStartAngle;
        private double MajorEndAngle;
        private double MinorStartAngle;
        private double MinorEndAngle;
        private int ConcentricSegments;
        private IwAxis2Placement placement;

        /// <summary>
        /// This parameter list puts the segment counts before the angles, while CreateTorus takes
        /// the four angles first and the three counts after them. Keep both orders in step when
        /// adding or moving parameters.
        /// </summary>
        public IwCreateTorusPMO(double innerRadius, double outerRadius, int smallRadiusSegments, int largeRadiusSegments,
            int concentricSegments, double majorStartAngle, double majorEndAngle, double minorStartAngle, double minorEndAngle,
            IwAxis2Placement torusPlacement)
        {
            InnerRadius = innerRadius;
            OuterRadius = outerRadius;
            SmallRadiusSegments = smallRadiusSegments;
            LargeRadiusSegments = largeRadiusSegments;
            ConcentricSegments = concentricSegments;
            MajorStartAngle = majorStartAngle;
            MajorEndAngle = majorEndAngle;
            MinorStartAngle = minorStartAngle;
            MinorEndAngle = minorEndAngle;
            placement = new IwAxis2Placement(torusPlacement);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            var polyModelerPrimitives = new IwPolyModelerPrimitives(polyBrep);
            var originalFaces = polyBrep.GetPolyFaces();
            var originalUniqueFaceIds = new System.Collections.Generic.HashSet<IwPolyFace>();

            foreach (var polyFace in originalFaces)
            {
                originalUniqueFaceIds.Add(polyFace);
            }

            // Arguments go in this order: the radii, the major start and end angles, the minor
            // start and end angles, then the small, large and concentric counts.
            polyModelerPrimitives.CreateTorus(InnerRadius, OuterRadius, MajorStartAngle, MajorEndAngle,
                MinorStartAngle, MinorEndAngle, SmallRadiusSegments, LargeRadiusSegments, ConcentricSegments, placement);

            var newfaces = polyBrep.GetPolyFaces();
            var facesUndoGet = MakeFacesUndoGet;

            foreach (var polyFace in newfaces)
            {
                // A face is recorded only when it was absent from the set taken before CreateTorus
                // ran.
                if (!originalUniqueFaceIds.Contains(polyFace))
                {
                    facesUndoGet.Add(polyFace.UniqueId);
                }
            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }
}
