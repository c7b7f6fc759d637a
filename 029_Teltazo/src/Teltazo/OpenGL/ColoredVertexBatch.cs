/*
 * Runs the same batch lifecycle as the normal-carrying variant but for VertexPC values: callers
 * append to m_vertices, OnRender draws only when vertices exist, and Reset or Dispose release the
 * array.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.Common;



namespace Teltazo.OpenGL
{
	public abstract class ColoredVertexBatch : IDisposable
	{
		public IwTArray<VertexPC> m_vertices;

        public abstract void Draw(DrawableInstance inst);

		public ColoredVertexBatch()
		{
			m_vertices = new IwTArray<VertexPC>();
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
            // A new array replaces the disposed one, so appending after Reset works on an empty,
            // usable array.
            m_vertices = new IwTArray<VertexPC>();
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
