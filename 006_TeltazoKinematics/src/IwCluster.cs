using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.Kinematics
{
    /// <summary>
    /// One bone's influence on a skin. ControlPointIDs and ControlPointWeights are parallel arrays,
    /// and the IDs are vertex UniqueIds of the deformed mesh.
    /// </summary>
    [Serializable]
    [PersistedContract ("psiw.kinematics.iwcluster", 1)]
    public class IwCluster : DalviRelformer
    {
        /// <summary>
        /// The way the the link will influence the skin the affected part.
        /// </summary>
        [field: PersistedField (1)]
        public IwLinkMode LinkMode { get; set; }

        /// <summary>
        /// The link that affects the skin deformation.
        /// The link must be a GeometricObject containing a IwAxis2Placement.
        /// </summary>
        [field: PersistedField (2)]
        public AbsGeometricObject Link { get; set; }

        /// <summary>
        /// Integer IDs of the control points deformed by this cluster
        /// </summary>
        [field: PersistedField (3)]
        public IwTArray<int> ControlPointIDs { get; set; }

        ///<summary>
        ///weight of control points indices  - a value betwee 0.0 to 1.0
        /// </summary>
        [field: PersistedField (4)]
        public IwTArray<double> ControlPointWeights { get; set; }
        
        [field: PersistedField (5)]
        // T W1
        public IwMatrix TransformMatrix { get; set; }
        
        [field: PersistedField (6)]
        // S W2
        public IwMatrix TransformLinkMatrix { get; set; }

        /// <summary>
        /// Constructing a cluster adds it to the given skin, so the skin must not be null and its
        /// Clusters array must exist. Each construction adds a new entry.
        /// </summary>
        public IwCluster (IwSkin skin)
        {
            skin.Clusters.Add (this);
        }

        /// <summary>
        /// compute the matrix to deform the control points.
        /// </summary>
        public IwMatrix ComputeDeformation (IwMatrix globalPosition)
        {
            IwMatrix transformMatrix     = TransformMatrix;
            // Copies are taken before the in-place inversions so that the persisted link matrix
            // and the caller's matrix stay unchanged.
            IwMatrix globalPositionClone = new IwMatrix (globalPosition);
            IwMatrix transformLinkMatrix = new IwMatrix (TransformLinkMatrix);
            transformLinkMatrix.Invert ();

            IwAxis2Placement placement = Link.NodePlacement;
            // The link's scale is written into its placement before the matrix is built, so the
            // link transform includes the scale. Link must not be null; ComputeDeformations skips
            // clusters without a link.
            placement.Scale = Link.NodeScale;
            //get the local space scale pivot transform for the linked object
            IwMatrix linkingObjectMatrix = placement.GetIwMatrixWithScale ();

            IwMatrix tempResult1 = new IwMatrix (4, 4);
            transformMatrix.Multiply (transformLinkMatrix, tempResult1);

            globalPositionClone.Invert ();
            IwMatrix tempResult2 = new IwMatrix (4, 4);
            linkingObjectMatrix.Multiply (globalPositionClone, tempResult2);

            IwMatrix tempResult3 = new IwMatrix (4, 4);
            tempResult1.Multiply (tempResult2, tempResult3);

            return tempResult3;
        }

    }
}
