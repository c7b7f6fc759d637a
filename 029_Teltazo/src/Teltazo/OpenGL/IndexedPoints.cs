using Teltazo.SolidsSharp.Core;
using Teltazo.Common;
using System.Runtime.ExceptionServices;


namespace Teltazo.OpenGL
{
	public class IndexedPoints : ShadedVertexList
	{
		public float m_lastSize;
		public float m_lastScale;
		public unsafe GLUquadric* m_quadric;
		public bool m_drawAsSphere;
		public int m_numSides;

        public unsafe void EnableSphereDrawing()
		{
			this.m_drawAsSphere = true;
			if (this.m_quadric == null)
			{
				GLUquadric* pQuad = Module1.gluNewQuadric();
				m_quadric = pQuad;
				Module1.gluQuadricNormals(pQuad, 0x186a0);
			}
		}

        public override void ApplySettings(ShaderSubset currentSubset)
		{
			float size = currentSubset.m_size;
            float scale = currentSubset.m_scaleFactor;
			// Updates when a size other than -1 comes with a size or scale that differs from the
			// last one applied, or when a scale other than 1 differs from the last one applied.
			if (((size != -1f) && ((size != this.m_lastSize) || (scale != this.m_lastScale))) || ((scale != 1f) && (scale != this.m_lastScale)))
			{
				// Point size is the product: size 4 at scale 2 gives 8.
				Module1.glPointSize(scale * size);
                m_lastSize = size;
				this.m_lastScale = scale;
			}
		}

		unsafe void DeleteQuadric()
		{
			if (m_quadric != null)
			{
                Module1.gluDeleteQuadric(m_quadric);
                // Nulled so a later Dispose or EnableSphereDrawing finds no quadric.
                m_quadric = null;
			}
		}

        [HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
                {
                    DeleteQuadric();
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
