/*
 * Stores a square matrix in band form: each row keeps only the entries from lowerBandwidth columns
 * left of the diagonal to upperBandwidth columns right of it, packed into a rows by (lower + upper
 * + 1) array. Two constructors copy these entries from a full matrix. The indexer reads and writes
 * the packed slots, and ToString prints them row by row.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Core.Internal
{
	internal sealed class BandMatrix
	{
		protected int lowerBandwidth;

		protected int upperBandwidth;

		protected int numberRows;

		protected double[,] elements;

		internal BandMatrix(int lowerBandwidth, int upperBandwidth, int numberRows)
		{
			this.numberRows = numberRows;
			this.lowerBandwidth = lowerBandwidth;
			this.upperBandwidth = upperBandwidth;
			// One slot per diagonal in the band, so row i's slot b stands for column i -
			// lowerBandwidth + b.
			this.elements = new double[numberRows, lowerBandwidth + upperBandwidth + 1];
		}

		internal BandMatrix(IwMatrix matrix, int lowerBandwidth, int upperBandwidth)
		{
			IwAssert.IsTrue(matrix.NumberRows == matrix.NumberColumns);
			this.numberRows = matrix.NumberRows;
			this.lowerBandwidth = lowerBandwidth;
			this.upperBandwidth = upperBandwidth;
			this.elements = new double[this.numberRows, lowerBandwidth + upperBandwidth + 1];
			for (int i = 0; i < this.numberRows; i++)
			{
				int firstColumn = i - this.lowerBandwidth;
				int lastColumn = i + this.upperBandwidth;
				int band = 0;
				for (int j = firstColumn; j <= lastColumn; j++)
				{
					int currentBand = band;
					// This test always holds because j starts at firstColumn, so every slot is
					// first zeroed and band advances once per column.
					if (j >= i - this.lowerBandwidth)
					{
						this.elements[i, band++] = 0.0;
					}
					// Columns outside the matrix keep their zero. For example, with lowerBandwidth
					// 1 and upperBandwidth 1, row 0 gives slot 0 = 0, slot 1 = matrix[0][0] and
					// slot 2 = matrix[0][1].
					if (j >= 0 && j < this.numberRows)
					{
						double value = matrix[i][j];
						this.elements[i, currentBand] = value;
					}
				}
			}
		}

		/// <summary>
		/// Same packing as the other constructor, reading the source through a two-index indexer.
		/// </summary>
		internal BandMatrix(IwNestedMatrix matrix, int lowerBandwidth, int upperBandwidth)
		{
			IwAssert.IsTrue(matrix.NumberRows == matrix.NumberColumns);
			this.numberRows = matrix.NumberRows;
			this.lowerBandwidth = lowerBandwidth;
			this.upperBandwidth = upperBandwidth;
			this.elements = new double[this.numberRows, lowerBandwidth + upperBandwidth + 1];
			for (int i = 0; i < this.numberRows; i++)
			{
				int firstColumn = i - this.lowerBandwidth;
				int lastColumn = i + this.upperBandwidth;
				int band = 0;
				for (int j = firstColumn; j <= lastColumn; j++)
				{
					int currentBand = band;
					if (j >= i - this.lowerBandwidth)
					{
						this.elements[i, band++] = 0.0;
					}
					if (j >= 0 && j < this.numberRows)
					{
						double value = matrix[i, j];
						this.elements[i, currentBand] = value;
					}
				}
			}
		}

		/// <summary>
		/// The second index is the band slot, not the column; column = row - lowerBandwidth + band.
		/// </summary>
		[IndexerName("Element")]
		internal double this[int row, int band]
		{
			get
			{
				return this.elements[row, band];
			}
			set
			{
				this.elements[row, band] = value;
			}
		}

		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			// The column count printed here is the band width, not the matrix's column count.
			stringBuilder.AppendFormat("Band matrix with {0} rows and {1} columns", this.numberRows, this.lowerBandwidth + this.upperBandwidth + 1);
			stringBuilder.AppendLine();
			for (int i = 0; i < this.numberRows; i++)
			{
				stringBuilder.AppendFormat("[{0}] : ", i);
				for (int j = 0; j < this.lowerBandwidth + this.upperBandwidth + 1; j++)
				{
					stringBuilder.AppendFormat("{0,4}", this.elements[i, j]);
				}
				stringBuilder.AppendLine("");
			}
			return stringBuilder.ToString();
		}
	}
}
