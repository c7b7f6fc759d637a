/*
 * Builds a segmented cylinder inside a poly brep and records the faces it adds. The constructor
 * packs the radius, inner radius and height into the size vector and keeps the side count, segment
 * counts, angles and placement. ExecuteCommandInternal takes a snapshot of the faces and calls
 * CreateCylinder. It then adds the UniqueId of each face missing from the snapshot to
 * MakeFacesUndoGet. Update returns Success with no change.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateCylinderPMO : IwPolyModelingOperation
    {
        protected int numSides;
        protected int concentricSegments;
        protected int zSegments;
        public double Radius, innerRadius;
        protected double zHeight;
        protected double startAngle;
        protected double endAngle;

        /// <summary>
        /// x holds the radius, y the inner radius and z the height, and CreateCylinder receives
        /// them in that order.
        /// </summary>
        public IwVector3d size;
        public IwAxis2Placement placement;

        /// <summary>
        /// numberSides is the first parameter here, but CreateCylinder receives it fourth, after
        /// the three size values.
        /// </summary>
        public IwCreateCylinderPMO(int numberSides, double radius, double innerRadius, double zHeight, int concentricSegmentsCylinder, int zSegmentsOfCylinder, double startingAngle, double endingAngle, IwAxis2Placement cylinderPlacement)
        {
            size = new IwVector3d(radius, innerRadius, zHeight);
            concentricSegments = concentricSegmentsCylinder;
            zSegments = zSegmentsOfCylinder;
            concentricSegments = concentricSegmentsCylinder;
            numSides = numberSides;
            startAngle = startingAngle;
            endAngle = endingAngle;
            placement = new IwAxis2Placement(cylinderPlacement);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            var faceCollection = new IwPolyModelerPrimitives(polyBrep);
            var originalFaces = polyBrep.GetPolyFaces();
            var originalUniqueFaceIds = new System.Collections.Generic.HashSet<IwPolyFace>();

            foreach (var polyFace in originalFaces)
            {
                originalUniqueFaceIds.Add(polyFace);
            }

            // The size values come first, then the side count, the concentric and z segment
            // counts, the two angles and the placement.
            faceCollection.CreateCylinder(size.x, size.y, size.z, numSides, 
                concentricSegments, zSegments, startAngle, endAngle, placement);

            var newfaces = polyBrep.GetPolyFaces();
            var facesUndoGet = MakeFacesUndoGet;

            foreach (var polyFace in newfaces)
            {
                // A face is recorded only when it was absent from the set taken before
                // CreateCylinder ran.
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
