/*
 * Builds a segmented cone or cone section inside a poly brep and records the faces it adds. The
 * constructor stores the two radii, the height, the segment counts, the two angles and a
 * placement. ExecuteCommandInternal takes a snapshot of the existing faces and calls CreateCone
 * with those values in constructor order. It then adds the UniqueId of each face missing from the
 * snapshot to MakeFacesUndoGet. Update returns Success without touching the brep.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateConePMO : IwPolyModelingOperation
    {
        protected int numSides;
        protected int concentricSegments;
        protected int zSegments;
        /// <summary>
        /// These fields are public, so a caller may change the radii after construction;
        /// ExecuteCommandInternal reads whatever values are present when it runs.
        /// </summary>
        public double topRadius, bottomRadius;
        protected double zHeight;
        /// <summary>
        /// startAngle and endAngle reach CreateCone unchanged, and no check of their range is made
        /// here.
        /// </summary>
        protected double startAngle;
        protected double endAngle;
        public IwAxis2Placement placement;

        public IwCreateConePMO(double topRadius, double btmRadius, double height, int numberSides, int concentricSegmentsCone, int zSegmentsOfCone, double startingAngle, double endingAngle, IwAxis2Placement conePlacement)
        {
            concentricSegments = concentricSegmentsCone;
            this.topRadius = topRadius;
            this.bottomRadius = btmRadius;
            zHeight = height;
            zSegments = zSegmentsOfCone;
            concentricSegments = concentricSegmentsCone;
            numSides = numberSides;
            startAngle = startingAngle;
            endAngle = endingAngle;
            placement = new IwAxis2Placement(conePlacement);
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

            faceCollection.CreateCone(topRadius, bottomRadius, zHeight, numSides, concentricSegments, zSegments, startAngle, endAngle, placement);
        
            var newfaces = polyBrep.GetPolyFaces();
            var facesUndoGet = MakeFacesUndoGet;

            foreach (var polyFace in newfaces)
            {
                // Only faces absent from the set taken before CreateCone ran are recorded, so
                // faces already in the brep stay out of MakeFacesUndoGet.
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
