/*
 * Holds one IwExtent1d per dimension and clamps vectors into those bounds. The indexer asserts
 * when the index reaches the dimension count. ClampVector writes each non-periodic coordinate into
 * the output array and can count how often each coordinate had to move.
 */
using System;
namespace Teltazo.SolidsSharp.Core
{
	[Serializable]
	public class IwExtentNd
	{
		private int m_lDimension;
		private IwExtent1d[] m_pExtents;
		public IwExtent1d this[int lIndex]
		{
			get
			{
				if (lIndex >= this.m_lDimension)
				{
					IwAssert.Fails();
				}
				return this.m_pExtents[lIndex];
			}
			set
			{
				if (lIndex >= this.m_lDimension)
				{
					IwAssert.Fails();
				}
				this.m_pExtents[lIndex] = value;
			}
		}
		public IwExtentNd(int lDimension)
		{
			this.m_lDimension = lDimension;
			this.m_pExtents = new IwExtent1d[lDimension];
		}
		public void ClampVector(double[] crVectorToClamp, bool[] cpPeriodicityVector, double[] rClampedVector, int[] pOutOfBoundsCountVector)
		{
			for (int i = 0; i < this.m_lDimension; i++)
			{
				double value = crVectorToClamp[i];
				IwExtent1d iwExtent1d;
				// Dimensions from 10 on also use their own extent.
				if (i < 10)
				{
					iwExtent1d = this.m_pExtents[i];
				}
				else
				{
					if (this.m_pExtents == null)
					{
						IwAssert.Message(Decryptor.Decrypt("\u202c⁪⁫⁪⁭‬⁬⁲‬‬⁭⁩ऺ", 2093, 1608000998));
					}
					iwExtent1d = this.m_pExtents[i];
				}
				// Periodic dimensions are skipped entirely, so their entry in rClampedVector keeps
				// whatever value the caller put there.
				if (cpPeriodicityVector == null || !cpPeriodicityVector[i])
				{
					if (pOutOfBoundsCountVector != null)
					{
						if (!iwExtent1d.ContainsValue(value))
						{
							double dClamped = iwExtent1d.ClampValue(value);
							rClampedVector[i] = dClamped;
							// A value counts as out of bounds only if clamping moved it by more
							// than 1e-12. Values that fall outside the extent by a hair are
							// clamped but not counted.
							if (Math.Abs(dClamped - value) > 1E-12)
							{
								pOutOfBoundsCountVector[i]++;
							}
						}
						else
						{
							rClampedVector[i] = value;
						}
					}
					else
					{
						double dClampedValue = iwExtent1d.ClampValue(value);
						rClampedVector[i] = dClampedValue;
					}
				}
			}
		}
	}
}
