/*
 * Base for coloured vertex batches that receive shader settings through an overridable
 * ApplySettings and keep their own ShaderSubset.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Teltazo.OpenGL
{
    public abstract class ShadedVertexList : ColoredVertexBatch
    {
        protected ShaderSubset m_currentSubset = new ShaderSubset();

        public ShadedVertexList()
        {
        }

        /// <summary>
        /// Does nothing by default; subclasses override it.
        /// </summary>
        virtual public void ApplySettings(ShaderSubset currentSubset)
        { }

        public override void Reset()
        {
            // Reset clears the vertices, disposes the array and starts a new one, so the list can
            // be refilled.
            m_vertices.Clear();
            ((IDisposable)this.m_vertices).Dispose();
            this.m_vertices = new IwTArray<VertexPC>();
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            // Both branches pass the same flag to the base Dispose.
            if (disposing)
            {
                base.Dispose(true);
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
