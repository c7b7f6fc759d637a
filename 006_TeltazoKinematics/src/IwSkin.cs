/*
 * Declares the skinning types and the persisted skin deformer, which
 * IwDeformer.ComputeDeformations reads for its clusters, global position and skinning type.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.Kinematics
{
    [Serializable]
    [PersistedEnum ("psiw.kinematics.iwskinningtype")]
    public enum IwSkinningType
    {
        Rigged,
        Linear,
        DualQuaternion,
        Blend
    };
    

    [Serializable]
    [PersistedContract ("psiw.kinematics.iwskin", 1)]
    public class IwSkin : IwDeformer
    {
        [field: PersistedField (1)]
        public double DeformAccuracy { get; set; }

        [field: PersistedField (2)]
        public IwSkinningType SkinningType { get; set; }

        /// <summary>
        /// Each IwCluster adds itself here when constructed with this skin.
        /// </summary>
        [field: PersistedField (3)]
        public IwTArray<IwCluster> Clusters { get; set; }

        /// <summary>
        /// IDs of control point indices for each blend
        /// </summary>
        [field: PersistedField (4)]
        public IwTArray<int> ControlPointIndices { get; set; }

        /// <summary>
        /// weights for each blend
        /// </summary>
        [field: PersistedField (5)]
        public IwTArray<double> ControlPointBlendsWeights { get; set; }

        /// <summary>
        /// Passed to each cluster's ComputeDeformation, where its inverse maps the link placement
        /// back into mesh space.
        /// </summary>
        [field: PersistedField (6)]
        public IwMatrix GlobalPosition { get; set; }   // the global positioning of the mesh 

        /// <summary>
        /// Starts with empty collections so clusters can register at once. Clusters.Size is then
        /// zero, and ComputeDeformations returns null for this skin until a cluster is added.
        /// </summary>
        public IwSkin ()
        {
            DeformAccuracy = 1.0e-12;
            Clusters = new IwTArray<IwCluster> ();
            ControlPointIndices = new IwTArray<int> ();
            ControlPointBlendsWeights = new IwTArray<double> ();
        }
    }
}
