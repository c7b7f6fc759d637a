/*
 * Bundles six double limits given to the constructor and exposes them through public getters.
 * Every setter is private and only the constructor calls them, so the values cannot change after
 * construction. A caller that needs different limits must build a new instance.
 */
namespace A
{
    internal sealed class TessellationTolerances
    {
        /// <summary>
        /// Backing fields, written only through the private setters below.
        /// </summary>
        private double m_dChordHeight;
        private double m_dAngleInRadians;
        private double m_dMaximumSideLength3D;
        private double m_dMinimumSideLength3D;
        private double m_dMinimumSideLengthRatioUV;
        private double m_dMaximumAspectRatio;

        /// <summary>
        /// Each argument is copied unchanged into its property, and nothing here checks ranges or
        /// compares the minimum and maximum lengths.
        /// </summary>
        public TessellationTolerances(double chordHeight, double angleInRadians, double maximumSideLength3D, double minimumSideLength3D, double minimumSideLengthRatioUV, double maximumAspectRatio)
        {
            ChordHeight = chordHeight;
            AngleInRadians = angleInRadians;
            MaximumSideLength3D = maximumSideLength3D;
            MinimumSideLength3D = minimumSideLength3D;
            MinimumSideLengthRatioUV = minimumSideLengthRatioUV;
            MaximumAspectRatio = maximumAspectRatio;
        }

        public double ChordHeight
        {
            get { return m_dChordHeight; }
            private set { m_dChordHeight = value; }
        }

        public double AngleInRadians
        {
            get { return m_dAngleInRadians; }
            private set { m_dAngleInRadians = value; }
        }

        public double MaximumSideLength3D
        {
            get { return m_dMaximumSideLength3D; }
            private set { m_dMaximumSideLength3D = value; }
        }

        public double MinimumSideLength3D
        {
            get { return m_dMinimumSideLength3D; }
            private set { m_dMinimumSideLength3D = value; }
        }

        public double MinimumSideLengthRatioUV
        {
            get { return m_dMinimumSideLengthRatioUV; }
            private set { m_dMinimumSideLengthRatioUV = value; }
        }

        public double MaximumAspectRatio
        {
            get { return m_dMaximumAspectRatio; }
            private set { m_dMaximumAspectRatio = value; }
        }
    }
}
