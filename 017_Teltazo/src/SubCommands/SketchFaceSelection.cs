/*
 * Places a world-aligned frame at the area-weighted centroid of the selected sketch faces.
 * GetSelectionLocalBoundingBox separately unions each face's own box and caches the result in the
 * inherited BoundingBoxIsComputed and SelectionBoundingBox state. The vertex, surrounding-edge,
 * grow and shrink queries assert through IwAssert.Fails rather than returning topology.
 */
using System;

using Teltazo.SolidsSharp.Core.Persistence;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands
{
    [PersistedContract("syvonia.subcommands.sketchfaceselection", 1)]
    [Serializable]
    public class SketchFaceSelection : AbstractSketchSelection
    {
        public SketchFaceSelection(SketchExecutive pExecutive) : base(pExecutive)
        {

        }

        #region Public Methods

        public override TopologyType SelectionType => TopologyType.Face;

        public override int GetMaxUniqueId()
        {
            return Sketch.FaceGuidMapper.GetMaxUniqueID();
        }

        protected override IIdentifiable? GetObjectFromID(int id)
        {
            return Sketch.GetFaceFromID(id);
        }

        public IwTArray<IwSketchFace> GetSelectedFaces()
        {
            return GetSelected<IwSketchFace>();
        }

        /// <summary>
        /// Dimension stays 3 and dimensionVector stays (1,1,1), as GetSelectionCenter sets them;
        /// only the origin varies with the selection.
        /// </summary>
        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            IwVector3d selectionCenter = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);

            IwTArray<IwSketchFace> selectedFaces = GetSelectedFaces();

            IwAxis2Placement placement = new IwAxis2Placement(false);
            placement.SetCanonical(selectionCenter, new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
            return placement;
        }
        #endregion

        /// <summary>
        /// The cast selects the base Add overload that takes IIdentifiable; without it this call
        /// would resolve back to this method.
        /// </summary>
        public void Add(IwSketchFace sketchFaceToAdd)
        {
            Add((IIdentifiable)sketchFaceToAdd);
        }

        #region Private Members
        public override IwTArray<IwSketchVertex> GetVertices()
        {
            IwAssert.Fails();
            return new IwTArray<IwSketchVertex>();
        }

        public override IwTArray<IwSketchEdge> GetEdgesSurroundingSelection()
        {
            IwAssert.Fails();
            return null!;
        }

        /// <summary>
        /// Uses the centroid rather than the box middle, so the origin follows where the face area
        /// lies.
        /// </summary>
        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1.0, 1.0, 1.0);
            IwVector3d centroid = ComputeSelectedFacesCentroid();
            return nodeTransform.TransformPoint(centroid);
        }

        public IwVector3d ComputeSelectedFacesCentroid()
        {
            IwTArray<IwSketchFace> selectedFaces = GetSelectedFaces();
            IwVector3d weightedSum = IwVector3d.Zero;
            double totalWeight = 0.0;
            double weightArea = 0.0;

            foreach (IwSketchFace? face in selectedFaces)
            {
                // CalculateCenter returns each face's center and reports its area through
                // weightArea, which becomes that face's weight.
                IwVector3d centroid = face.CalculateCenter(out weightArea);
                weightedSum += centroid * weightArea;
                totalWeight += weightArea;
            }

            // Example: faces of area 1 and 3 with centers at x=0 and x=4 give x=(0*1+4*3)/4=3.
            return weightedSum / totalWeight;   // top-level area-weighted centroid
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            if (BoundingBoxIsComputed)
            {
                return SelectionBoundingBox;
            }

            IwTArray<IwSketchFace> selectedFaces = GetSelectedFaces();
            IwExtent3d boundingBox = new IwExtent3d();
            boundingBox.Init();
            IwExtent3d temp = new IwExtent3d();

            foreach (IwSketchFace? face in selectedFaces)
            {
                // Takes each face's own box, so the cached box is independent of the centroid and
                // the two can differ.
                face.CalculateBoundingBox(ref temp);
                boundingBox.Union(temp, ref boundingBox);
            }

            BoundingBoxIsComputed = true;
            SelectionBoundingBox = boundingBox;
            return boundingBox;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwAssert.Fails();
            return null!;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwAssert.Fails();
            return null!;
        }
        #endregion
    }
}
