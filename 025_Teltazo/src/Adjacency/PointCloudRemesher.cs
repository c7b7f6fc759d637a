/*
 * Keeps a point set together with one list of vectors per point, an average edge length and
 * optional per-point weights, and tracks the axis-aligned extent of the points. Both constructors
 * build that extent the same way, by initializing it and then adding every point. Dispose releases
 * the point array, the nested vector arrays and the BVH tree, then clears each field.
 */
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Utilities;

#pragma warning disable 1591  // No warning for KB document codes

namespace Adjacency
{
	internal sealed partial class PointCloudRemesher: IwAObject
	{
		#region Members
		/// <summary>
		/// Callers build this with one inner array per entry of VertexPoints, so the two are read
		/// by the same index.
		/// </summary>
		IwTArray<IwTArray<IwVector3d>> vectorsToOriginal;
		#endregion Members


		#region Constructors
		internal PointCloudRemesher(IwTArray<IwVector3d> vertexPoints)
		{
			boundingBox = new IwExtent3d();
			// Init resets the extent before any point is added; with an empty point list the
			// extent stays in its initialized state.
			boundingBox.Init();
			foreach (IwVector3d point in vertexPoints)
				boundingBox.AddPoint3d(point);
				
			this.VertexPoints = vertexPoints;
		}


		/// <summary>
		/// vertexStrength defaults to null and is stored as given, so the weights may be absent.
		/// </summary>
		internal PointCloudRemesher(IwTArray<IwVector3d> vertexPoints, IwTArray<IwTArray<IwVector3d>> vectorToOriginal, 
			double averageEdgeLength, IwTArray<double> vertexStrength = null)
		{
			this.AverageEdgeLength = averageEdgeLength;
			VertexPoints = vertexPoints;
			this.VectorsToOriginal = vectorToOriginal;

			boundingBox = new IwExtent3d();
			boundingBox.Init();
			foreach (IwVector3d point in vertexPoints)
				this.boundingBox.AddPoint3d(point);


			this.VertexStrength = vertexStrength;
		}
		#endregion Constructors


		#region Properties
		internal IwTArray<IwTArray<IwVector3d>> VectorsToOriginal
		{
			get { return this.vectorsToOriginal; }
			set { this.vectorsToOriginal = value; }
		}

		internal IwTArray<IwVector3d> VertexPoints { get; set; }
		private IwTArray<double> VertexStrength { get; set; }

		internal double AverageEdgeLength { get; set; }
		#endregion Properties


		#region Methods
		public override string ToString()
		{
			string ll = EmbeddedResourceLoader.gt(4598) + VertexPoints.Size + EmbeddedResourceLoader.gt(4641) + AverageEdgeLength;
			return ll;
		}
		#endregion Methods

		#region Members
		internal IwExtent3d boundingBox;
		private IwBVHTree snappableOccTree;
		/// <summary>
		/// Reads VertexPoints directly, which Dispose sets to null.
		/// </summary>
		internal int PointCount { get { return VertexPoints.Size; } }
		#endregion Members

		protected override void Dispose(bool disposing)
		{
			if (!this.IsDisposed)
			{
				if (disposing)
				{
					if (this.VertexPoints != null)
					{
						this.VertexPoints.Dispose();
						this.VertexPoints = null;
					}

					if (this.vectorsToOriginal != null)
					{
						// Each inner array is released before the outer container, whose own
						// Dispose is not relied on to free its elements.
						this.vectorsToOriginal.DisposeContents<IwTArray<IwVector3d>>();
						this.vectorsToOriginal.Dispose();
						this.vectorsToOriginal = null;
					}

					if (this.snappableOccTree != null)
					{
						this.snappableOccTree.Dispose();
						this.snappableOccTree = null;
					}
				}
			}

			// The base class is called even when this instance is already disposed, leaving the
			// repeat-call handling to it.
			base.Dispose(disposing);

		}
	}
}
