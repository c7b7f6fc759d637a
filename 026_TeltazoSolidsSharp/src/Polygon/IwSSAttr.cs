using System;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Base of the subdivision attributes (vertex, edge, face): each is owned by the
    /// evaluator that created it and released with it.
    /// </summary>
    public abstract class IwSSAttr : IDisposable
    {
        /// <summary>
        /// The evaluator that owns this attribute.
        /// </summary>
        protected IwSSEvaluator m_evaluator;

        protected IwSSAttr(IwSSEvaluator evaluator)
        {
            m_evaluator = evaluator;
        }

        /// <summary>
        /// Drops the link to the owning evaluator.
        /// </summary>
        public virtual void Dispose()
        {
            m_evaluator = null;
        }
    }
}
