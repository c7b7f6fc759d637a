/*
 * Builds a segmented flat rectangle inside a poly brep and records the faces it adds.
 * ExecuteCommandInternal takes a snapshot of the brep's faces and calls CreateRectangle with the
 * stored length, width, segment counts and placement. It then adds the UniqueId of every face
 * missing from the snapshot to MakeFacesUndoGet. Update returns Success with no change.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateRectanglePMO : IwPolyModelingOperation
    {
        private int xSegments;
        private int ySegments;
        /// <summary>
        /// This size is two-dimensional: x is the constructor's length and y its width, and no
        /// height is kept.
        /// </summary>
        private IwVector2d size;
        private IwAxis2Placement placement;

        public IwCreateRectanglePMO(double xLength, double yWidth, int xSegmentsOfBox, int ySegmentsOfBox, IwAxis2Placement boxPlacement)
        {
            size = new IwVector2d(xLength, yWidth);
            xSegments = xSegmentsOfBox;
            ySegments = ySegmentsOfBox;
            // The placement is held as a new IwAxis2Placement built from the argument rather than
            // the caller's instance.
            placement = new IwAxis2Placement(boxPlacement);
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

            faceCollection.CreateRectangle(size.x, size.y, xSegments, ySegments, placement);

            var newfaces = polyBrep.GetPolyFaces();
            var facesUndoGet = MakeFacesUndoGet;

            foreach (var polyFace in newfaces)
            {
                // Faces present before CreateRectangle ran are skipped.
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
