/*
 * Holds a growable array of VertexPCN values for an abstract drawable batch: callers fill
 * m_vertices, OnRender passes a non-empty batch to the subclass's Draw, Reset starts a fresh
 * array, and Dispose releases the array.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.Common;



namespace Teltazo.OpenGL
{
	public abstract class ColoredNormalVertexBatch : IDisposable
	{
		public IwTArray<VertexPCN> m_vertices;

        public abstract void Draw(DrawableInstance inst);

		public ColoredNormalVertexBatch()
		{
			m_vertices = new IwTArray<VertexPCN>();
		}

        public virtual void OnRender(DrawableInstance inst)
		{
			m_vertices.SetDataSize(m_vertices.Size);
			// Draw is skipped when no vertices were added, so subclasses never receive an empty
			// batch.
			if (m_vertices.Size > 0)
			{
	            this.Draw(inst);
			}
		}

        public virtual void Reset()
        {
            m_vertices.Clear();
            if (((IDisposable) m_vertices) != null)
            {
                ((IDisposable) m_vertices).Dispose();
            }
            m_vertices = new IwTArray<VertexPCN>();
        }

		void DisposeVertices()
		{
			(m_vertices as IDisposable)?.Dispose();
		}
		
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeVertices();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
	}
}
