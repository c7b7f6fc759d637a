/*
 * Sews the faces of FinalBrep into a manifold solid, then shrinks its geometry and revalidates its
 * tolerances. Progress is reported within the 85 to 90 span of the outer task.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

using Teltazo.SolidsSharp.Polygon;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Applications
{
  public partial class IwMeshToNurbs : IwAObject
  {
    #region Members (private)
    #endregion
    #region Constructor(s), copy, and Dispose
    #endregion
    #region Evaluation
    #endregion
    #region Methods that may be static but can be dependent on global settings
    #endregion
    #region Methods (virtual)
    #endregion
    #region Methods (public)
    internal virtual void SewFinalNurbsBrep(double sewScale, bool AlwaysGlueVertices = false)
    {
      // The sewing tolerance is the B-rep tolerance times sewScale, e.g. 0.01 with sewScale 10
      // gives 0.1.
      IwSew sewInstance = new IwSew(new IwFastSewCallback(), FinalBrep.Tolerance * sewScale, false, false)
      {
        m_bSplitEdgesWithVertices = true,
        m_bIgnoreProblems = true,
        m_bDoRegionNesting = false,
        m_bFastEdgeCompare = true,
        m_bMakingManifoldSolid = true
      };
      IwTArray<IwPolyFace> sortedPolyFaces = new IwTArray<IwPolyFace>();
      // This overrides the initializer's false, so region nesting is on during sewing.
      sewInstance.m_bDoRegionNesting = true;

      this.ProgressTracker.SetCurrentOuterTask("Sewing Surfaces Together", 85, 90);
      this.ProgressTracker.UpdateCurrentTaskPercentageThreaded(0.1);
      this.FinalBrep.MakeComposites = true;
      // AlwaysGlueVertices is passed through unchanged, and the chain and tolerance-increase
      // figures returned by sewing are not used.
      sewInstance.DoSewing(
        FinalBrep,  ParallelOptions, null, null, out int numberOfChains, out int avgCountOfChains, out double largestToleranceIncrease, out double avgToleranceIncrease, AlwaysGlueVertices);
      this.ProgressTracker.UpdateCurrentTaskPercentageThreaded(0.75);

      this.FinalBrep.ShrinkGeometry();
      // Tolerances are revalidated after sewing and shrinking; the returned change statistics are
      // not used here.
      this.FinalBrep.ValidateAndUpdateTolerances(false, true, null, out var vertexToleranceIncreases, out var largestDecreaseInVertexTolerance, out var largestChangeInVertexTolerance, ParallelOptions);
      IwExtent3d box = new IwExtent3d();
      box.Init();
      this.FinalBrep.CalculateBoundingBox(ref box);
      this.ProgressTracker.UpdateCurrentTaskPercentageThreaded(1.0);
    }
    #endregion

  }
}
