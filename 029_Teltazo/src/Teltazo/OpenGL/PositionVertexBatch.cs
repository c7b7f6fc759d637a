/*
 * Works as a position-only vertex batch: m_vertices collects VertexP values, OnRender calls the
 * subclass's Draw only when that array is non-empty, and Reset or Dispose release it.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.Common;



namespace Teltazo.OpenGL
{
	public abstract class PositionVertexBatch : IDisposable
	{
		public IwTArray<VertexP> m_vertices;

        public abstract void Draw(DrawableInstance inst);

		public PositionVertexBatch()
		{
			m_vertices = new IwTArray<VertexP>();
		}

        public virtual void OnRender(DrawableInstance inst)
		{
			m_vertices.SetDataSize(m_vertices.Size);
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
            m_vertices = new IwTArray<VertexP>();
        }

		void DisposeVertices()
		{
			(m_vertices as IDisposable)?.Dispose();
		}
		
		/// <summary>
		/// Only the disposing path releases the vertex array; a call with false does nothing here,
		/// and Dispose() suppresses finalization after the release.
		/// </summary>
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
