namespace Teltazo.CommandModes
{
    using System;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;

    /// <summary>
    /// An enum that defines what hatching mode is to be used for brep edge curves. 
    /// </summary>
    [Serializable]
    [PersistedEnum("psiw.commandmodes.extractbrepcurveshatchmode")]
    public enum ExtractBrepCurvesHatchMode
    {
        /// <summary>
        /// Indicates to hatch at the knots 
        /// </summary>
        Knots,

        /// <summary>
        /// Indicates to hatch at the knots of the curve and also create curves between the knots. Both the knots curve and "between knots" curves are to be kept in the model.
        /// </summary>
        KnotsAndCurvesBetweenKnots,

        /// <summary>
        /// Indicates to hatch the curves based on distance between consecutive points.
        /// </summary>
        DistanceHatch,

        /// <summary>
        /// Indicates to hatch using a straight UV count.
        /// </summary>
        StraightUVCount,
    }
}
