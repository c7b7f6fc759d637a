/*
 * Holds eight vertex batches as pairs, one pair for each primitive kind (points, lines, triangles,
 * triangle fans). Each pair has a per-draw batch and a static batch. Reset empties the per-draw
 * side by primitive kind, ClearStatic empties the static side the same way, and ResetAll empties
 * both. Per-list drawing settings sit alongside the batches: a scale, a 16-float model-view array
 * with a flag, and a z-buffer flag read by DrawablePrimitives.Draw. Dispose releases every batch
 * even when one of them throws.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Teltazo.OpenGL
{
    public class PrimitiveLists : IDisposable
    {
        public readonly Points m_points           = new Points();
        public readonly Points m_pointsStatic     = new Points();
        public readonly Lines m_lines             = new Lines();
        public readonly Lines m_linesStatic       = new Lines();
        public readonly Triangles m_triangles     = new Triangles();
        public readonly Triangles m_trianglesStatic = new Triangles();
        public readonly TriangleFans m_triangleFans = new TriangleFans();
        public readonly TriangleFans m_triangleFansStatic = new TriangleFans();

        public IwVector3f m_scale = new IwVector3f(1.0f,1.0f,1.0f);

        /// <summary>
        /// Sized for a 4×4 matrix of floats.
        /// </summary>
        public float[] m_modelView = new float[16];
        public bool m_usingModelView = false;
        /// <summary>
        /// DrawablePrimitives.Draw reads this to decide whether 2929 is on while this list draws.
        /// It defaults to on.
        /// </summary>
        public bool m_zBufferEnabled = true;

        public void Reset(MeshPrimitiveType resetFlag)
        {
            // Only the per-draw batches are touched. A flag value not listed in the switch changes
            // nothing.
            switch(resetFlag)
            {
                case MeshPrimitiveType.MeshVertex:
                    m_points.Reset();
                    break;
                case MeshPrimitiveType.MeshEdge:
                    m_lines.Reset();
                    break;
                case MeshPrimitiveType.MeshTriangle:
                    m_triangles.Reset();
                    break;
                case MeshPrimitiveType.MeshTriangleFan:
                    m_triangleFans.Reset();
                    break;
                // MeshAll resets all four per-draw batches.
                case MeshPrimitiveType.MeshAll:
                    m_points.Reset();
                    m_lines.Reset();
                    m_triangleFans.Reset();
                    m_triangles.Reset();
                    break;
            }
        }

        public void ClearStatic(MeshPrimitiveType resetFlag)
        {
            // Works like Reset but only on the static batches, so per-draw data is kept.
            switch(resetFlag)
            {
                case MeshPrimitiveType.MeshVertex:
                    m_pointsStatic.Reset();
                    break;
                case MeshPrimitiveType.MeshEdge:
                    m_linesStatic.Reset();
                    break;
                case MeshPrimitiveType.MeshTriangle:
                    m_trianglesStatic.Reset();
                    break;
                case MeshPrimitiveType.MeshTriangleFan:
                    m_triangleFansStatic.Reset();
                    break;
                case MeshPrimitiveType.MeshAll:
                    m_pointsStatic.Reset();
                    m_linesStatic.Reset();
                    m_triangleFansStatic.Reset();
                    m_trianglesStatic.Reset();
                    break;
            }

        }

        public void ResetAll()
        {
            // Empties both sides of every pair, static side first.
            ClearStatic(MeshPrimitiveType.MeshAll);
            Reset(MeshPrimitiveType.MeshAll);
        }

        public void ReservedHook()
        {}

        public void SetScale(IwVector3f scale)
        {
            // Replaces the whole scale, which starts at 1 on each axis.
            m_scale = scale;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
            {
                // The nested finally blocks dispose all eight batches even if an earlier Dispose
                // throws. They go from the last declared batch back to m_points.
                try
                {
                    ((IDisposable)this.m_triangleFansStatic).Dispose();
                }
                finally
                {
                    try
                    {
                        ((IDisposable)this.m_triangleFans).Dispose();
                    }
                    finally
                    {
                        try
                        {
                            ((IDisposable)this.m_trianglesStatic).Dispose();
                        }
                        finally
                        {
                            try
                            {
                                ((IDisposable)this.m_triangles).Dispose();

                            }
                            finally
                            {
                                try
                                {
                                    ((IDisposable)this.m_linesStatic).Dispose();

                                }
                                finally
                                {
                                    try
                                    {
                                        ((IDisposable)this.m_lines).Dispose();

                                    }
                                    finally
                                    {
                                        try
                                        {
                                            ((IDisposable)this.m_pointsStatic).Dispose();

                                        }
                                        finally
                                        {
                                            ((IDisposable)this.m_points).Dispose();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
