/*
 * Extends the colored-normal batch with two int arrays, which Reset clears along with the vertices
 * and Dispose releases along with them.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.Common;
using System.Runtime.ExceptionServices;


namespace Teltazo.OpenGL
{
	public class TriangleFans : ColoredNormalVertexBatch
	{
		public IwTArray<int> m_startingIndices;
		public IwTArray<int> m_verticesPerFan;

		public TriangleFans()
		{
		    bool flag = false;
		    try
		    {
                this.m_startingIndices = new IwTArray<int>();
		        this.m_verticesPerFan = new IwTArray<int>();
		        flag = true;
		    }
			finally
			{
				// If either allocation threw, flag stays false and the vertex array built by the
				// base constructor is released before the exception propagates.
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

        public override void Reset()
		{
			// Clears in place and keeps the same arrays, instead of disposing and recreating the
			// vertex array as the base Reset does.
			m_vertices.Clear();
			this.m_startingIndices.Clear();
			this.m_verticesPerFan.Clear();
        }

		void DisposeFanArrays()
		{
			(m_startingIndices as IDisposable)?.Dispose();
			(m_verticesPerFan as IDisposable)?.Dispose();
		}

        [HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
                {
                    DisposeFanArrays();
                }
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
