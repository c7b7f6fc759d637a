using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.Kinematics
{
    [Serializable]
    [PersistedEnum ("psiw.kinematics.iwskeletontype")]
    public enum IwSkeletonType
    {
        Root,
        Limb,
        LimbNode,
        Effector
    };
    /// <summary>
    /// A persisted skeleton element. SkeletonType selects which of the size and length fields
    /// apply.
    /// </summary>
    [Serializable]
    [PersistedContract ("psiw.kinematics.iwskeleton", 1)]
    public class IwSkeleton : AbsGeometricObject
    {
        [field: PersistedField (1)]
        public IwSkeletonType SkeletonType { get; set; }

        /// <summary>
        /// Size is used for both limb and effector, since limbNode defines its own Size based on the device structure
        /// </summary>
        [field: PersistedField (2)]
        public double Size { get; set; }

        /// <summary>
        /// The limb length is only used across a joint, the effector does not define it since it is computed
        /// ik effector goal to limbnode effector is the current limb Legnth
        /// effector to other limb effector is connection between effector  delta  limblengths
        /// </summary>
        [field: PersistedField (3)]
        public double LimbLength { get; set; }

        /// <summary>
        /// The limb node colour, stored as a three-component vector.
        /// </summary>
        [field: PersistedField (4)]
        public IwVector3d LimbNodeColor { get; set; }

        public IwSkeleton () : base (null)
        {
        }
    }
}
