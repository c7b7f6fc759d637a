using System;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable()]

    public class IwSnappingParameters
    {
        /// <summary>
        /// Compatibility constructor for Snapping in IwViewportBase.
        /// </summary>
        /// <param name="snappingConstraint">The snapping constraint to set all the axes to.</param>
        public IwSnappingParameters(IwSnappingConstraintType snappingConstraint)
        {
            SnappingConstraint = snappingConstraint;
        }

        /// <summary>
        /// Single constraint shared by every axis; the constructor is the only place that sets it
        /// apart from the property setter.
        /// </summary>
        public IwSnappingConstraintType SnappingConstraint { get; set; }
    }
}
