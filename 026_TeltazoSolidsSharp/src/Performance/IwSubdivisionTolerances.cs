/*
 * Holds six subdivision tolerances: plane, one-sided, perpendicular, minimum parametric side
 * length, voxelization and expansion. They are set once through the only constructor, which is
 * private, so instances can only be created from inside the class and every value stays fixed
 * afterwards.
 */
namespace Teltazo.SolidsSharp.Performance
{
    public class IwSubdivisionTolerances
    {
        private double m_dPlaneTolerance;
        private double m_dOneSidedTolerance;
        private double m_dPerpendicularTolerance;
        private double m_dParametricSidelength;
        private double m_dVoxelTolerance;
        private double m_dExpansionTolerance;

        /// <summary>
        /// Each argument is stored unchanged in its field; dMinParametricSidelength goes to
        /// m_dParametricSidelength, and dVoxelizationTolerance goes to m_dVoxelTolerance.
        /// </summary>
        private IwSubdivisionTolerances(double dPlaneToleranceIn, double dOneSidedToleranceIn, double dPerpendicularToleranceIn, double dMinParametricSidelength, double dVoxelizationTolerance, double dExpansionTolerance)
        {
            m_dPlaneTolerance = dPlaneToleranceIn;
            m_dOneSidedTolerance = dOneSidedToleranceIn;
            m_dPerpendicularTolerance = dPerpendicularToleranceIn;
            m_dParametricSidelength = dMinParametricSidelength;
            m_dVoxelTolerance = dVoxelizationTolerance;
            m_dExpansionTolerance = dExpansionTolerance;
        }

    }
}
