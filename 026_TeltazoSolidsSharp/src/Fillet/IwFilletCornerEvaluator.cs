using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Abstract base class for creating fillet corner topology and geometry in SolidsSharp IWAVE filleting operations.
    /// </summary>
    /// <remarks>
    /// IwFilletCornerEvaluator is the base class for all evaluators that corresponds to the FCN (Fillet Corner Name) 
    /// parameter of IWMAKEFILLET. IWAVE automatically selects the appropriate FCN construct method based on the number, 
    /// orientation, continuity, and shape of edges that meet at a corner.
    /// 
    /// Construction begins in topology with the creation of new faces which are passed to MakeCornerTopology, then CreateCornerPatch is called to 
    /// create the approximating patch geometry.
    /// </remarks>
    public abstract class IwFilletCornerEvaluator
    {
        /// <summary>
        /// Gets the corner type attributes (AFNAME constants) for this corner evaluator.
        /// </summary>
        public abstract IwFilletCornerType CornerType { get; }

        /// <summary>
        /// Gets the corner object being processed.
        /// </summary>
        protected IwFilletCorner Corner { get; set; }

        public IwFilletCornerEvaluator(IwFilletCorner corner)
        {
            // The constructor links the corner back to this evaluator, so a corner keeps only the
            // last evaluator built on it.
            corner.Evaluator = this;
            Corner = corner;
        }

        /// <summary>
        /// Gets the fillet operation that owns this corner.
        /// </summary>
        public IwFilletExecutive FilletExecutive
        {
            get
            {
                return Corner.FilletExecutive;
            }           

        }



        /// <summary>
        /// Creates the approximating surface patch for this corner based on the corner type.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This base implementation delegates to the owning <see cref="IwFilletCorner.CreateCornerPatch"/> method,
        /// which works from the corner's own corner type. Concrete evaluators typically override this method
        /// to set up any type-specific state before calling <c>base.CreateCornerPatch()</c>. When implemented,
        /// this method is automatically called by IWAVE after <see cref="AdjustTopology"/> has successfully completed.
        /// </para>
        /// </remarks>
        public virtual void CreateCornerPatch()
        {
            // The corner builds the patch itself.
            Corner.CreateCornerPatch();
        }

        /// <summary>
        /// Creates topology before fillet surface and trim geometry are computed (Stage 6 in the fillet pipeline).
        /// </summary>
        public virtual void AdjustTopology()
        {

        }

        /// <summary>
        /// Pure virtual function that creates new topology for bounding fillet faces at a specific corner.
        /// </summary>
        public abstract void MakeCornerTopology();

        /// <summary>
        /// Allocates and gets a descriptive name of the corner type.
        /// </summary>
        public abstract void GetName(string pcMyName);

    } // IwFilletCornerEvaluator
}   // namespace Teltazo.SolidsSharp.Fillet
