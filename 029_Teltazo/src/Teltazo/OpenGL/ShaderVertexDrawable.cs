/*
 * Extends the vertex-array drawable with a current shader subset. Reset here clears the existing
 * array in place instead of replacing it, and ApplySettings is an empty hook that subclasses may
 * override.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
	public abstract class ShaderVertexDrawable : VertexDrawable
	{
		protected ShaderSubset m_currentSubset;

		public ShaderVertexDrawable()
		{
		}

		public override void Reset()
		{
			m_vertices.Clear();
		}

		public virtual void ApplySettings(ShaderSubset currentSubset)
		{
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (!disposing)
			{
				base.Dispose(false);
				return;
			}
			base.Dispose(true);
		}
	}
}
