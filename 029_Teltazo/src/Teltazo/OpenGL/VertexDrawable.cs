/*
 * Owns one disposable vertex array per drawable primitive. OnRender syncs the array's data size to
 * its element count and calls the subclass's Draw only when vertices exist. Reset disposes the
 * array and installs a new empty one, and Dispose(true) releases the array.
 */
using System;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
	public abstract class VertexDrawable : IDisposable
	{
		public IwTArray<VertexPN> m_vertices;

		public VertexDrawable()
		{
			m_vertices = new IwTArray<VertexPN>();
		}

		public abstract void Draw(DrawableInstance inst);

		public virtual void OnRender(DrawableInstance inst)
		{
			m_vertices.SetDataSize(m_vertices.Size);
			if (m_vertices.Size > 0)
			{
				Draw(inst);
			}
		}

		public virtual void Reset()
		{
			m_vertices.Clear();
			m_vertices?.Dispose();
			m_vertices = new IwTArray<VertexPN>();
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				m_vertices?.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
