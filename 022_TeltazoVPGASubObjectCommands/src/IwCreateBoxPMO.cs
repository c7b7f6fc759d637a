/*
 * Builds a segmented box inside a poly brep as one modeling operation and records the faces the
 * build adds. ExecuteCommandInternal takes a snapshot of the brep's faces and lets
 * IwPolyModelerPrimitives.CreateBox add the box. It then puts the UniqueId of every face missing
 * from that snapshot into MakeFacesUndoGet. Update returns Success and leaves the brep unchanged.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateBoxPMO : IwPolyModelingOperation
    {
        private int xSegments;
        private int ySegments;
        private int zSegments;
        /// <summary>
        /// Length, width and height are packed as x, y and z here, and CreateBox receives them in
        /// that order.
        /// </summary>
        private IwVector3d size;
        private IwAxis2Placement placement;

        public IwCreateBoxPMO(double xLength, double yWidth, double zHeight, int xSegmentsOfBox, int ySegmentsOfBox, int zSegmentsOfBox, IwAxis2Placement boxPlacement)
        {
            size = new IwVector3d(xLength, yWidth, zHeight);
            xSegments = xSegmentsOfBox;
            ySegments = ySegmentsOfBox;
            zSegments = zSegmentsOfBox;
            placement = new IwAxis2Placement(boxPlacement);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            var faceCollection = new IwPolyModelerPrimitives(polyBrep);
            var originalFaces = polyBrep.GetPolyFaces();
            // This set holds the face objects that exist before the build, so each later check is
            // a hash lookup rather than a scan of the list.
            var originalUniqueFaceIds = new System.Collections.Generic.HashSet<IwPolyFace>();

            foreach (var polyFace in originalFaces)
            {
                originalUniqueFaceIds.Add(polyFace);
            }

            faceCollection.CreateBox(size.x, size.y, size.z, xSegments, ySegments, zSegments, placement);

            var newfaces = polyBrep.GetPolyFaces();
            var facesUndoGet = MakeFacesUndoGet;

            foreach (var polyFace in newfaces)
            {
                // Faces that existed before are skipped, so only the box's own faces are recorded;
                // on an empty brep every face is recorded.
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
