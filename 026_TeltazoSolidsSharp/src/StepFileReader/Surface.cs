namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Base class for Surface entities in STEP format.
    /// Surfaces represent geometric surfaces in 3D space and are fundamental
    /// building blocks for STEP geometry.
    /// </summary>
    internal abstract class Surface : StepEntity
    {
        /// <summary>
        /// Holds no state beyond the base entity; concrete surfaces add their own references.
        /// </summary>
        protected Surface(long id, string entityType)
            : base(id, entityType)
        {
        }
    }
}
