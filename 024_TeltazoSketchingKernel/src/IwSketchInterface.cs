using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SketchingKernel
{
    // TEMPORARY skeleton so the layers above compile; replaced by the solver (issue 18).
    public class IwSketchInterface
    {
        private readonly IwSketch m_sketch;

        public IwSketchInterface(IwSketch sketch)
        {
            m_sketch = sketch;
        }

        public SolverResultFlag LoadConstraintsAndSolve()
        {
            throw new System.NotImplementedException();
        }

        public void FindAndMarkConstrainedEntities(double size)
        {
            throw new System.NotImplementedException();
        }
    }
}
