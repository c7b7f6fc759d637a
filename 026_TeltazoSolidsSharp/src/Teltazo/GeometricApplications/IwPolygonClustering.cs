/*
 * Groups the polygon faces of a brep into clusters ("proxies") by region growing and repeated
 * refinement. ClusterFaces seeds proxies, then alternates Flood with UpdateProxies. Flood grows
 * every proxy from its first face through a cost-ordered queue (IwSortedQue over parallel arrays
 * of faces, costs and proxy indices). Faces that fit badly then seed new proxies. A face's proxy
 * is tracked in proxyIndexMap, which ResetAllProxyIndices clears before each flood. Merge and
 * inner/outer-loop helpers work on a separate face-to-proxy dictionary after clustering.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Teltazo.GeometricApplications
{
	/// <summary>
	/// Priority queue of indices into a caller-owned value array. Only a bounded part is kept
	/// sorted; the rest sits unordered in an overflow list until the sorted part runs out.
	/// </summary>
	class IwSortedQue
	{
		/// <summary>
		/// Kept in descending value order: the largest value is at index 0 and the smallest is
		/// last, so Pop can take it by RemoveLast.
		/// </summary>
		IwTArray<int>	sortIndices = new IwTArray<int>();
		/// <summary>
		/// Overflow entries, unordered. They hold values not below the sorted part's front when
		/// they were added.
		/// </summary>
		IwTArray<int>	unSortIndices = new IwTArray<int>();
		/// <summary>
		/// Target length of the sorted part. The sorted part may grow to three times this before
		/// its largest entries are moved to the overflow list.
		/// </summary>
		int				numberSorted = 10;

		internal IwSortedQue(int numberToKeepSorted)
		{
			this.numberSorted = numberToKeepSorted;
		}
		/// <summary>
		/// Only the sorted part is checked. With a positive keep count, Pop refills the sorted part
		/// from the overflow list whenever it empties, so an empty sorted part means nothing is
		/// left.
		/// </summary>
		internal bool IsEmpty()
		{
			if (this.sortIndices.Size == 0)
				return true;

			return false;
		}
		/// <summary>
		/// Returns the index with the smallest value in the sorted part. On an empty queue it
		/// asserts and returns -1. The same values array used for insertion must be passed, because
		/// refilling re-sorts by it.
		/// </summary>
		internal int Pop(IwTArray<double> values)
		{
			if (this.sortIndices.Size == 0)
			{
				IwAssert.Fails();
				return -1;
			}

			int sortIndex = this.sortIndices.LastElement;
			this.sortIndices.RemoveLast();

			// Refill: each overflow index goes back through InsertSortedElement, which may send
			// some of them to the overflow list again once the sorted part reaches numberSorted.
			if (this.sortIndices.Size == 0)
			{
				IwTArray<int> reset_indices = new IwTArray<int>(this.unSortIndices);
				this.unSortIndices.ReSet();
				for (int i = 0; i < reset_indices.Size; i++)
				{
					int un_sorted_index = reset_indices[i];
					this.InsertSortedElement(un_sorted_index, values);
				}
			}
			return sortIndex;
		}
		/// <summary>
		/// Trims the sorted part back to its numberSorted smallest entries once it exceeds three
		/// times that size. For example, with 200 to keep and 601 entries, the first 401 (largest)
		/// entries move to the overflow list.
		/// </summary>
		internal void ReSetSortIndicesSize()
		{
			if (sortIndices.Size > this.numberSorted * 3)
			{
				for (int i = 0; i < sortIndices.Size - this.numberSorted; i++)
				{
					this.unSortIndices.Add(this.sortIndices[i]);
				}
				this.sortIndices.RemoveAt(0, sortIndices.Size - this.numberSorted);
			}
		}
		/// <summary>
		/// Binary insertion that keeps sortIndices descending, with shortcuts that avoid searching
		/// when the value clearly belongs at the tail or in the overflow list.
		/// </summary>
		internal void InsertSortedElement(int sortIndex, IwTArray<double> values)
		{
			double value = values[sortIndex];
			// A full sorted part does not take values larger than its current maximum; those wait
			// in the overflow list.
			if (sortIndices.Size >= numberSorted && values[sortIndices[0]] < value)
			{
				unSortIndices.Add(sortIndex);
				return;
			}
			int low = 0;
			int high = sortIndices.Size - 1;

			int lastIndex = 0;
			if (sortIndices.Size > 0)
				lastIndex = sortIndices.LastElement;

			// Empty list, or a new smallest value: append at the tail, where Pop will find it
			// next.
			if (high < 0 || value < values[lastIndex])
			{
				sortIndices.Add(sortIndex);
				this.ReSetSortIndicesSize();
				return;
			}
			int firstIndex = sortIndices.FirstElement;

			// A new maximum goes to the front only while the overflow list is empty. Otherwise it
			// must join the overflow, which holds the large values.
			if (value > values[firstIndex])
			{
				if (unSortIndices.Size > 0)
				{
					unSortIndices.Add(sortIndex);
					return;
				}
				high = 0;
			}
			// Narrows to two adjacent positions and inserts at the upper one. Example with values
			// [9,5,2] and new value 4: low=0, high=2, middle=1 (value 5), 4<5 gives low=1; the
			// positions are now adjacent, so 4 is inserted at 2, giving [9,5,4,2].
			while (low < high)
			{
				if (low == high - 1)
				{
					break;
				}
				int middle = (low + high) / 2;
				double middleVal = values[sortIndices[middle]];
				if (value > middleVal)
					high = middle;
				else if (value < middleVal)
					low = middle;
				else
				{
					high = middle;
					break;
				}

			}
			sortIndices.InsertAt(high, sortIndex);
			ReSetSortIndicesSize();
		}
	}
	/// <summary>
	/// Holds the cluster settings, the proxy list and the face-to-proxy map, and runs the
	/// clustering iterations.
	/// </summary>
	class IwPolygonClustering
	{
		/// <summary>
		/// Angle tolerance in degrees. It is used both as a stop test on proxy distortion angles
		/// and to scale the distance term of the flood cost.
		/// </summary>
		internal double angleTolerance { get; set; }
		internal bool addaptiveProxyCount;
		internal double averageProxyRadius { get; set; }

		/// <summary>
		/// ClusterFaces stops early when the share of proxies whose worst face exceeds the
		/// tolerance is at or below this ratio. The default of -1 never triggers, because the share
		/// is never negative.
		/// </summary>
		internal double NewExistProxiesRatio { get; set; }
		internal bool useDistortionWeight { get; set; }
		/// <summary>
		/// Maximum number of cluster iterations. The value 4 also stops new proxies from being
		/// added during iterations.
		/// </summary>
		internal int lIteration { get; set; }

		internal bool skipCreaseVertex { get; set; }

		internal bool considerSubDFaces { get; set; }

		internal bool DoLocalClustering { get; set; }

		/// <summary>
		/// When DoLocalClustering is set and this is not -2, listed faces are marked with this
		/// value. Only faces carrying it count as free during flooding.
		/// </summary>
		internal int LocalClusterLongValue { get; set; }
		internal bool SmoothNormalField;

		/// <summary>
		/// When set, flooding draws the current face, neighbours, normals and edge aux normals with
		/// Gfx.
		/// </summary>
		internal static bool debug;

		internal ParallelOptions ParallelOptions { get; set; }
		internal IwClusteringMetric culsteringMetric = IwClusteringMetric.L12Metric;
		/// <summary>
		/// Requested proxy count. ClusterFaces overwrites it with 1 when there are too few faces,
		/// and the change persists to later calls.
		/// </summary>
		internal int numberProxiesToUse = 6;
		internal IwTArray<IwClusterProxy> proxies = new IwTArray<IwClusterProxy>();
		/// <summary>
		/// Face to proxy index. A missing key means unassigned.
		/// </summary>
		protected Dictionary<IwPolyFace, int> proxyIndexMap = new Dictionary<IwPolyFace, int>();

		internal double DistanceWeighting { get; set; }

		/// <summary>
		/// Scratch list reused by ComputeProxyNormal to collect a proxy's faces.
		/// </summary>
		private IwTArray<IwPolyFace> tmpPFs = new IwTArray<IwPolyFace>();

		internal IwPolygonClustering(ParallelOptions paraOpt, double distanceWeighting)
		{
			this.DistanceWeighting = distanceWeighting;
			this.ParallelOptions = paraOpt;

			this.NewExistProxiesRatio = -1;
			this.useDistortionWeight = false;
			this.lIteration = 80;
			this.skipCreaseVertex = false;
			this.considerSubDFaces = false;
			this.DoLocalClustering = false;
			this.LocalClusterLongValue = -2;
		}
		/// <summary>
		/// With no face list, all brep faces become unassigned. With a list in local mode, the
		/// listed faces get the local marker value. Otherwise only the listed faces are unassigned.
		/// </summary>
		internal void ResetAllProxyIndices(IwPolyBrep polyBrep, IwTArray<IwPolyFace> optFacesToCluster)
		{
			if (optFacesToCluster == null)
			{
				IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
				polyBrep.GetPolyFaces(faces);
				foreach (IwPolyFace face in faces)
				{
					this.ClearFaceProxy(face);
				}
			}
			else if (this.DoLocalClustering == true && this.LocalClusterLongValue != -2)
			{
				foreach (IwPolyFace face in optFacesToCluster)
				{
					this.SetFaceProxy(face, this.LocalClusterLongValue);
				}
			}
			else
			{
				foreach (IwPolyFace face in optFacesToCluster)
				{
					this.ClearFaceProxy(face);
				}
			}
		}

		internal int GetFaceProxy(IwPolyFace face)
		{
			if (this.proxyIndexMap.ContainsKey(face))
				return this.proxyIndexMap[face];

			return -1;
		}

		/// <summary>
		/// The key test is made outside the lock; only the removal is done under the lock on this
		/// instance.
		/// </summary>
		internal void ClearFaceProxy(IwPolyFace face)
		{
			if (this.proxyIndexMap.ContainsKey(face))
			{
				lock (this)
				{
					this.proxyIndexMap.Remove(face);
				}
			}
		}

		/// <summary>
		/// Clears first, so an existing entry is replaced instead of Add throwing on a duplicate
		/// key.
		/// </summary>
		internal void SetFaceProxy(IwPolyFace face, int proxyIndex)
		{
			ClearFaceProxy(face);
			if (!this.proxyIndexMap.ContainsKey(face))
			{
				lock (this)
				{
					this.proxyIndexMap.Add(face, proxyIndex);
				}
			}
		}

		internal double MaxEdgeLengthOfFace(IwPolyFace face)
		{

			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			face.GetPolyEdges(edges);

			double maxEdgeLength = 0;
			foreach (IwPolyEdge edge in edges)
			{
				maxEdgeLength = Math.Max(maxEdgeLength, edge.Length());
			}
			return maxEdgeLength;
		}
		/// <summary>
		/// Returns true if the face was already a key. Otherwise it adds the face with value 1 and
		/// returns false, so repeated calls mark first visits.
		/// </summary>
		internal bool TestPolyFaceExistInDictionry(Dictionary<IwPolyFace, int> testDic, IwPolyFace pF)
		{
			bool exist = false;
			if (testDic.ContainsKey(pF) == false)
			{
				testDic.Add(pF, 1);
			}
			else
				exist = true;
			return exist;
		}

		internal virtual double ComputeDistortionOfFaceWithProxy(IwPolyFace face, IwClusterProxy proxy)
		{

			return proxy.ComputeDistortionError(face);
		}


		/// <summary>
		/// Averages the face normals and unitizes the result only when its squared length exceeds
		/// 1e-12. Opposing normals can cancel to near zero, and that vector is then returned as is.
		/// </summary>
		internal static void ComputerFacesAverageNormal(IwTArray<IwPolyFace> tmpFs, out IwVector3d rNormal)
		{
			IwVector3d proxyNormal = new IwVector3d(0, 0, 0);
			for (int i = 0; i < tmpFs.Size; i++)
			{
				IwVector3d faceNormal = tmpFs[i].GetNormal();

				proxyNormal += faceNormal;

			}
			proxyNormal /= tmpFs.Size;
			if (proxyNormal.LengthSquared() > 1.0e-12)
				proxyNormal.Unitize();
			rNormal = proxyNormal;
		}
		/// <summary>
		/// GetFacesInProxy fills the shared scratch list, whose faces are then averaged.
		/// </summary>
		internal void ComputeProxyNormal(IwClusterProxy proxy, out IwVector3d rNormal)
		{
			proxy.GetFacesInProxy(this.tmpPFs);

			ComputerFacesAverageNormal(this.tmpPFs, out rNormal);
		}

		internal void RecomputeProxiesRadius()
		{

			foreach (IwClusterProxy proxy in this.proxies)
			{
				proxy.ReComputeProxyRadius();
			}

		}

		/// <summary>
		/// Runs up to lIteration rounds of flood, evaluate and update. Proxies are seeded evenly
		/// over the face list, or from optSeedFaces when given. rdAverageAngleDegree receives the
		/// mean of the per-proxy maximum distortion angles from the last evaluated round.
		/// </summary>
		internal void ClusterFaces(IwPolyBrep polyBrep, IwTArray<IwPolyFace> optFacesToCluster,
								IwTArray<IwPolyFace> optSeedFaces, out double rdAverageAngleDegree, bool findInitialSeedTest = false)
		{
			double angleDegreeTol = this.angleTolerance;

			int lMaxIterations = this.lIteration;
			rdAverageAngleDegree = 0;

			// An empty explicit list does nothing. A null list means every face of the brep.
			if (optFacesToCluster != null && optFacesToCluster.Size == 0)
				return;
			this.ResetAllProxyIndices(polyBrep, optFacesToCluster);

			IwTArray<IwPolyFace> FacesToCluster = new IwTArray<IwPolyFace>();
			if (optFacesToCluster != null)
			{
				FacesToCluster.Append(optFacesToCluster);
			}
			else
				polyBrep.GetPolyFaces(FacesToCluster);

			// A proxy needs about ten faces. For example, 50 faces give 50/10=5, so a request of 6
			// drops to a single proxy, while 100 faces keep 6.
			if (numberProxiesToUse > FacesToCluster.Size / 10)
			{
				numberProxiesToUse = 1;
			}

			// With 100 faces and 6 proxies, the step is 16 and the seeds are faces 0,16,...,96.
			// That is 7 seeds, so the last is removed to leave 6.
			int rStep = FacesToCluster.Size / this.numberProxiesToUse;
			IwTArray<IwPolyFace> polyfaceSeedOfProxies = new IwTArray<IwPolyFace>();
			if (optSeedFaces == null)
			{
				for (int i = 0; i < FacesToCluster.Size; i += rStep)
				{
					polyfaceSeedOfProxies.Add(FacesToCluster[i]);
				}
				if (polyfaceSeedOfProxies.Size > numberProxiesToUse)
				{
					polyfaceSeedOfProxies.RemoveLast();
				}
				if (polyfaceSeedOfProxies.Size < this.numberProxiesToUse)
				{
					polyfaceSeedOfProxies.Add(FacesToCluster.LastElement);
				}
			}
			else
			{
				for (int i = 0; i < optSeedFaces.Size; i++)
				{
					polyfaceSeedOfProxies.Add(optSeedFaces[i]);
				}
			}
			bool SmoothNormalOfProxy = this.SmoothNormalField;
			// The proxy list is emptied before seeding. Each IwClusterProxy is built with a
			// reference to this object, and the returned object is not kept here.
			this.proxies.ReSet();
			foreach (IwPolyFace seedFace in polyfaceSeedOfProxies)
			{
				IwClusterProxy proxy = new IwClusterProxy(this, seedFace, SmoothNormalOfProxy, this.ParallelOptions);
			}
			IwExtent3d modelBox = new IwExtent3d();
			modelBox.Init();
			foreach (IwPolyFace face in FacesToCluster)
			{
				IwExtent3d faceBox = new IwExtent3d();
				face.CalculateBoundingBox(ref faceBox);
				modelBox.Union(faceBox, ref modelBox);
			}
			// A third of the bounding-box diagonal, d, gives a disk area of πd². Splitting it
			// among n proxies gives each a radius of d/√n. For example, a diagonal of 30 and 4
			// proxies give d=10 and a radius of 5.
			double modelDiagonalLength = modelBox.DiagonalVector.Length() / 3.0;
			double averageProxySurface = Math.PI * modelDiagonalLength * modelDiagonalLength;
			HiPerfTimer hTimer = new HiPerfTimer();
			hTimer.Start();
			int iFillFaceIndex = 0;
			double dLastAverageAngle = 0;
			for (int i = 0; i < lMaxIterations; i++)
			{
				// iFillFaceIndex counts rounds since the proxy set last changed. At 0, every proxy
				// gets the uniform starting radius.
				if (iFillFaceIndex == 0)
				{
					double tmpAveragePrxyRadius = IwMath.Sqrt(averageProxySurface / this.proxies.Size / Math.PI);
					this.averageProxyRadius = tmpAveragePrxyRadius;
					foreach (IwClusterProxy proxy in this.proxies)
					{
						proxy.proxyRadius = tmpAveragePrxyRadius;
					}

				}
				this.Flood();
				// After two rounds with the same proxies, radii are recomputed from each proxy's
				// own faces.
				if (iFillFaceIndex == 2)
				{
					this.RecomputeProxiesRadius();
				}

				int iTotalProxies = 0;
				double dMinimumDistortion = 1.7976931348623158e+307;
				double dMaximumDistortion = 0;
				double dTotalDistortionAngle = 0;
				IwTArray<IwPolyFace> priorityFaceQue = new IwTArray<IwPolyFace>();
				IwTArray<IwPolyFace> middlePriorityFaceQue = new IwTArray<IwPolyFace>();
				foreach (IwClusterProxy proxy in this.proxies)
				{
					double maxDegree = proxy.GetMaxDistortionAngle();
					// Only from the fourth stable round on: the worst face of each proxy above the
					// tolerance becomes a high-priority seed. Proxies within 5 degrees below the
					// tolerance give middle-priority seeds.
					if (iFillFaceIndex > 2)
					{
						if (maxDegree > angleDegreeTol)
						{
							IwPolyFace priorityFace = proxy.GetWorstFaceInProxy();
							if (priorityFace != null)
								priorityFaceQue.Add(priorityFace);
						}
						else if (maxDegree > angleDegreeTol - 5)
						{
							IwPolyFace priorityFace = proxy.GetWorstFaceInProxy();
							if (priorityFace != null)
								middlePriorityFaceQue.Add(priorityFace);
						}
					}
					dTotalDistortionAngle += maxDegree;
					dMinimumDistortion = Math.Min(dMinimumDistortion, maxDegree);
					dMaximumDistortion = Math.Max(dMaximumDistortion, maxDegree);
					iTotalProxies++;
				}
				// Early exit when the share of over-tolerance proxies is at or below
				// NewExistProxiesRatio.
				if (iFillFaceIndex > 2)
				{
					double existSeedFaces = priorityFaceQue.Size;
					double totalSeedFaces = this.proxies.Size;
					if (existSeedFaces / totalSeedFaces <= this.NewExistProxiesRatio)
						break;
				}
				double averageAngle = dTotalDistortionAngle / iTotalProxies;
				hTimer.ShowAndReStart("Flood");
				Console.WriteLine("Distortion Angle Average={0}, Min = {1},  Max = {2} ", averageAngle, dMinimumDistortion,
					dMaximumDistortion);
				rdAverageAngleDegree = averageAngle;
				// Seed testing needs only the first flood's average angle.
				if (findInitialSeedTest == true)
					return;
				// Converged when every proxy is under the tolerance and the average angle stopped
				// decreasing.
				if ((dMaximumDistortion < angleDegreeTol) && iFillFaceIndex > 2 && averageAngle >= dLastAverageAngle)
					break;
				dLastAverageAngle = averageAngle;
				iFillFaceIndex++;




				// The update is skipped on the final iteration, so the last flood result stays in
				// place.
				if (i != lMaxIterations - 1)
				{
					this.UpdateProxies(polyBrep, optFacesToCluster);
					// New proxies are seeded at the collected worst faces, skipping faces that are
					// already a proxy's first face. iFillFaceIndex goes back to 0 so radii restart
					// uniformly for old and new proxies.
					if (priorityFaceQue.Size > 0
						&& this.lIteration != 4)
					{
						HashSet<IwPolyFace> existPolyFaces = new HashSet<IwPolyFace>();
						foreach (IwClusterProxy proxy in proxies)
						{
							IwPolyFace firstFace = proxy.facesInProxy.FirstElement;
							existPolyFaces.Add(firstFace);
						}
						priorityFaceQue.Append(middlePriorityFaceQue);
						iFillFaceIndex = 0;// when new proxy is added.we need to compare them with older
											//proxies again
						Console.WriteLine("New Proxy Faces = {0}  Old Proxyies = {1}", priorityFaceQue.Size, proxies.Size);
						foreach (IwPolyFace face in priorityFaceQue)
						{
							if (existPolyFaces.Contains(face) == false)
							{
								new IwClusterProxy(this, face, SmoothNormalOfProxy, this.ParallelOptions);
							}
						}
					}

					// When the average is still above twice the tolerance, the radius
					// recomputation round is skipped and seed collection starts in the next round.
					if (iFillFaceIndex == 2 && averageAngle > (2 * angleDegreeTol))
						iFillFaceIndex = 3;
					hTimer.ShowAndReStart("UpdateProxies");
				}


			}
		}
		/// <summary>
		/// Appends to three parallel arrays at a shared position. Only that position goes into the
		/// sorted queue, ordered by the cost. A face may be queued several times, once per proxy or
		/// neighbour that reaches it.
		/// </summary>
		internal void AddFaceToPriorityQue(IwPolyFace face, double distortion, int proxyIndex,
										IwSortedQue sortedQue, IwTArray<IwPolyFace> priorityQue,
										IwTArray<double> distortionErrors, IwTArray<int> proxyIndices)
		{
			int priorityIndex = priorityQue.Size;
			distortionErrors.Add(distortion);
			priorityQue.Add(face);
			proxyIndices.Add(proxyIndex);
			sortedQue.InsertSortedElement(priorityIndex, distortionErrors);
		}

		/// <summary>
		/// Maps an angle between unit normals to their squared chord length, (2·sin(θ/2))². For
		/// example, 60° gives sin 30° = 0.5, so (2·0.5)² = 1.
		/// </summary>
		private double ConvertDegreeToDistortion(double Degree)
		{
			double value = Math.Sin(IwMath.DegreesToRadians(Degree / 2));
			return 2 * value*(2 * value);
		}

		/// <summary>
		/// Inverse of ConvertDegreeToDistortion: a distortion of 1 gives asin(0.5)·2 = 60°.
		/// </summary>
		internal static double ConvertDistortionToDegree(double distortion)
		{
			return IwMath.RadiansToDegrees(Math.Asin(Math.Sqrt(distortion) / 2)) * 2.0;
		}

		/// <summary>
		/// Queues every free face sharing an edge with face, at a cost measured against the given
		/// proxy. Open edges and edges without a face are skipped.
		/// </summary>
		internal void FloodAdjacentFacesIntoQue(IwPolyFace face, int proxyIndex, bool onlyUseDistanceWeight,
												IwSortedQue sortedQue, IwTArray<IwPolyFace> priorityQue,
												IwTArray<double> distortionErrors, IwTArray<int> proxyIndices)
		{
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			IwClusterProxy proxy = this.proxies[proxyIndex];
			face.GetPolyEdges(edges);
			IwVector3d proxyNormal = proxy.normal;
			bool bSubDProxy = proxy.IsSubDProxy();
			IwTArray<IwPolyEdge> edgesOfAdjacent = new IwTArray<IwPolyEdge>();
			if (debug == true)
			{
				Gfx.Red();
				face.Draw();
				Gfx.Red();
				IwVector3d point = face.GetPoint();
				var faceNormal = face.GetNormal();
				Gfx.DrawLine(point, point + 20 * faceNormal);
				Gfx.Green();
				Gfx.DrawLine(point, point + 20 * proxyNormal);
			}
			double tolDeg = this.angleTolerance;
			double tolerance = ConvertDegreeToDistortion(tolDeg);
			for (int i = 0; i < edges.Size; i++)
			{
				IwPolyEdge edge = edges[i];

				IwPolyEdge radial = edge.Radial;

				if (radial == null)//open edge
					continue;

				IwPolyFace adjacentFace = radial.PolyFace;
				if (adjacentFace == null)
					continue;

				// In local mode, a face counts as free only while it still carries the local
				// marker value. Otherwise a free face is one with no map entry.
				if (this.DoLocalClustering == true && this.LocalClusterLongValue != -2)
				{
					int proxyForFace = this.GetFaceProxy(adjacentFace);
					if (proxyForFace == 99999999 || proxyForFace != this.LocalClusterLongValue)
					{
						continue;
					}
				}
				else if (this.GetFaceProxy(adjacentFace) != -1)
					continue;

				// When SubD separation is on, a proxy grows only into faces of the same SubD kind
				// as itself.
				if (considerSubDFaces)
				{
					bool thisFaceIsSubD = IwClusterProxy.IsSubDFace(adjacentFace);
					if (bSubDProxy == true)
					{
						if (thisFaceIsSubD == false)
							continue;
					}
					else
					{
						if (thisFaceIsSubD == true)
							continue;
					}
				}
				if (debug == true)
				{
					Gfx.Black();
					adjacentFace.Draw();
					Gfx.Red();
					IwVector3d point = adjacentFace.GetPoint();
					var faceNormal = adjacentFace.GetNormal();
					Gfx.DrawLine(point, point + 20 * faceNormal);
					adjacentFace.GetPolyEdges(edgesOfAdjacent);
					Gfx.Blue();

					for (int j = 0; j < edgesOfAdjacent.Size; j++)
					{
						IwVector3d auxNormal = edgesOfAdjacent[j].GetAuxNormal();
						IwVector3d point1 = edgesOfAdjacent[j].StartPoint;

						Gfx.DrawLine(point1, point1 + 20 * auxNormal);
					}
				}
				double tmpDist = 0;

				// Distance term: the angle is scaled by distance over radius, then converted. For
				// example, with a 10° tolerance, a face one radius from the barycenter costs
				// 4·sin²(5°) ≈ 0.030 times DistanceWeighting, and at two radii it costs about
				// 0.121.
				double faceRadius = proxy.proxyRadius;
				double distanceFromProxyCenter = proxy.baryCenter.DistanceBetween(adjacentFace.GetPoint(false));
				double faceDeg = tolDeg * distanceFromProxyCenter / faceRadius;
				double distanceBetween = ConvertDegreeToDistortion(faceDeg) * this.DistanceWeighting;
				tmpDist += distanceBetween;
				// The full cost adds the face's distortion against the proxy and the distortion
				// between the two adjacent faces.
				if (onlyUseDistanceWeight == false)
				{
					double faceCenterDistortion = ComputeDistortionOfFaceWithProxy(adjacentFace, proxy);
					tmpDist += faceCenterDistortion;

					double faceToFaceDistortion = IwClusterProxy.GetFaceToFaceDistortion(face, adjacentFace, false);
					double FaceToFaceDt = 0;
					if (faceToFaceDistortion >= tolerance)
					{
						FaceToFaceDt = faceToFaceDistortion;
					}
					else
					{
						FaceToFaceDt = faceToFaceDistortion;
					}

					FaceToFaceDt = FaceToFaceDt * 1;
					tmpDist += FaceToFaceDt;
				}
				this.AddFaceToPriorityQue(adjacentFace, tmpDist, proxyIndex, sortedQue, priorityQue, distortionErrors, proxyIndices);

			}

		}

		/// <summary>
		/// Unconstrained flood: no angle limit, no face cap, and the full cost.
		/// </summary>
		internal void Flood()
		{
			this.Flood(null, null);
		}
		/// <summary>
		/// Each popped face goes to the proxy that queued it at the lowest remaining cost, unless
		/// it was already taken. Passing either limit switches to the distance-only cost.
		/// </summary>
		internal void Flood(double? optAngleDegreeTol, int? lOptMaxProxyFacesNumber)
		{
			IwTArray<IwPolyFace> priorityFaceQue = new IwTArray<IwPolyFace>();
			IwTArray<double> distortionErrors = new IwTArray<double>();
			IwTArray<int> proxyIndices = new IwTArray<int>();
			IwSortedQue sortedque = new IwSortedQue(200);
			bool onlyUseDistanceWeight = false;
			// Turning useDistortionWeight off here changes the member for later calls too.
			if ((optAngleDegreeTol.HasValue == true) || lOptMaxProxyFacesNumber.HasValue == true)
			{
				onlyUseDistanceWeight = true;
				this.useDistortionWeight = false;
			}
			bool tmp_SkipCreaseVertex = this.skipCreaseVertex;
			foreach (IwClusterProxy pxy in this.proxies)
			{
				pxy.skipCreaseVertex = tmp_SkipCreaseVertex;
			}
			int fillIndex = 0;

			// Seeding uses each proxy's first face; its neighbours are queued under that proxy's
			// index.
			for (int i = 0; i < this.proxies.Size; i++)
			{
				IwPolyFace seedFace = this.proxies[i].facesInProxy[0];

				this.FloodAdjacentFacesIntoQue(seedFace, i, onlyUseDistanceWeight, sortedque, priorityFaceQue, distortionErrors, proxyIndices);
				fillIndex++;
			}
			// Proxies flagged true have reached the face cap. Once every proxy is flagged,
			// flooding stops. With no proxies, the loop ends at once.
			Dictionary<int, bool> dicMaxFacesNumberOfProxy = new Dictionary<int, bool>();
			for (int i = 0; i < this.proxies.Size; i++)
			{
				dicMaxFacesNumberOfProxy.Add(i, false);
			}
			while (sortedque.IsEmpty() == false)
			{
				if (!dicMaxFacesNumberOfProxy.ContainsValue(false))
				{
					break;
				}
				int index = sortedque.Pop(distortionErrors);
				IwPolyFace face = priorityFaceQue[index];
				double deviation = distortionErrors[index];
				int proxyIndex = proxyIndices[index];

				// Stale entries are dropped: the face was claimed by a cheaper entry popped
				// earlier.
				if (this.DoLocalClustering == true && this.LocalClusterLongValue != -2)
				{
					int proxyForFace = this.GetFaceProxy(face);
					if (proxyForFace == 99999999 || proxyForFace != this.LocalClusterLongValue)
					{
						continue;
					}
				}
				else
				if (this.GetFaceProxy(face) != -1)
				{
					continue;
				}


				IwClusterProxy proxy = this.proxies[proxyIndex];
				if (dicMaxFacesNumberOfProxy.ContainsKey(proxyIndex))
				{
					if (dicMaxFacesNumberOfProxy[proxyIndex] == true)
					{
						continue;
					}
				}
				// A proxy over the cap is flagged, and the face stays free for other proxies'
				// queue entries.
				if (lOptMaxProxyFacesNumber.HasValue)
				{
					if (proxy.GetFacesNumberInProxy() > lOptMaxProxyFacesNumber.Value)
					{
						dicMaxFacesNumberOfProxy[proxyIndex] = true;
						continue;
					}
				}
				if (optAngleDegreeTol.HasValue)
				{
					IwVector3d proxyNormal = proxy.normal;
					IwVector3d faceNormal = face.GetNormal();
					if (proxyNormal.AngleBetweenInDegrees(faceNormal) > optAngleDegreeTol.Value)
					{
						continue;
					}
				}
				// Stores the exact face-to-proxy distortion instead of the queued cost, which
				// includes the distance and neighbour terms.
				if (this.useDistortionWeight == true)
				{
					deviation = this.ComputeDistortionOfFaceWithProxy(face, proxy);
				}
				// Neighbours are queued only after the face is added, so growth proceeds outward
				// from each seed.
				proxy.AddTriangle(face, deviation);
				this.FloodAdjacentFacesIntoQue(face, proxyIndex, onlyUseDistanceWeight, sortedque, priorityFaceQue, distortionErrors, proxyIndices);
			}
		}

		/// <summary>
		/// Assignments are reset first, so the next Flood can give every face a proxy again.
		/// Proxies then update in parallel.
		/// </summary>
		internal void UpdateProxies(IwPolyBrep polyBrep, IwTArray<IwPolyFace> optFacesToCluster)
		{
			this.ResetAllProxyIndices(polyBrep, optFacesToCluster);
			int lCount = 0;
			int lCountProxies = proxies.Size;
			Parallel.For(0, lCountProxies, this.ParallelOptions, delegate (int i)
			{
				proxies[i].UpdateProxy();
				lock (this)
				{
					lCount++;
				}
			});
		}

		internal void Draw()
		{
			foreach (IwClusterProxy proxy in this.proxies)
			{
				Gfx.ChangeCurrentColor();
				proxy.Draw();
			}
		}
		/// <summary>
		/// Moves every face of DeletePxy into PxyToMerge and repoints it in facePxyDic, then
		/// removes DeletePxy from the list. Later proxies shift down one position, so proxyIndex
		/// values stay stale until UpdateProxyIndices runs.
		/// </summary>
		internal void MergeTwoProxies(IwClusterProxy PxyToMerge,
										IwClusterProxy DeletePxy,
										Dictionary<IwPolyFace, IwClusterProxy> facePxyDic)
		{
			foreach (IwPolyFace face in DeletePxy.facesInProxy)
			{
				if (facePxyDic.ContainsKey(face) == false)
				{
					IwAssert.Fails();
				}
				facePxyDic[face] = PxyToMerge;
				double distortion = PxyToMerge.ComputeDistortionError(face);
				PxyToMerge.AddTriangle(face, distortion);
			}

			// Remove the proxy that lost all its faces
			int deleteIndex = 0;
			if (proxies.FindElement(DeletePxy, out deleteIndex) == true)
			{
				this.proxies.RemoveAt(deleteIndex);
			}
		}

		/// <summary>
		/// Iterates a copy of the proxy list, because each merge removes a proxy from this.proxies.
		/// </summary>
		internal void MergeSingleFaceProxyToSurroundingProxy(Dictionary<IwPolyFace, IwClusterProxy> facePxyDic)
		{
			IwTArray<IwClusterProxy> InputProxies = new IwTArray<IwClusterProxy>();
			InputProxies.Append(this.proxies);
			for (int i = 0; i < InputProxies.Size; i++)
			{
				IwClusterProxy proxy = InputProxies[i];
				IwClusterProxy SurroundingPx = null;

				if (proxy.IsProxySurroundedByOneProxy(facePxyDic, out SurroundingPx) == true)
				{
					if (SurroundingPx == null)
					{
						IwAssert.Fails();
					}
					this.MergeTwoProxies(SurroundingPx, proxy, facePxyDic);
				}
			}
		}

		/// <summary>
		/// Marks proxies lying inside another proxy's inner boundary loops as not outer.
		/// bdProxyHashSet gathers these marks across all input proxies, so a proxy marked inner by
		/// an earlier one stays inner. bdInnerProxyHashSet holds only the current proxy and its
		/// inner neighbours.
		/// </summary>
		internal static void SetInnerOuterLoopFlagForProxies(IwTArray<IwClusterProxy> inputProxies,
															Dictionary<IwPolyFace, IwClusterProxy> facePxyDic,
															bool FindAdjacentProxyByVertex = false)
		{
			IwTArray<IwClusterProxy> adjacentProxies = new IwTArray<IwClusterProxy>();
			HashSet<IwClusterProxy> bdProxyHashSet = new HashSet<IwClusterProxy>(); //bd proxies have been converted to inner loop

			int Index = 0;
			foreach (IwClusterProxy proxy in inputProxies)
			{
				proxy.SetInnerOuterLoopOnBDELoop();

				bool bProxyHasInnerLoop = false;
				IwTArray<IwClusterProxy> adjacentProxiesByPolyFaces = new IwTArray<IwClusterProxy>();
				HashSet<IwClusterProxy> bdInnerProxyHashSet = new HashSet<IwClusterProxy>();
				IwTArray<IwClusterProxy> nextLevelAdjacentProxies = new IwTArray<IwClusterProxy>();
				bdInnerProxyHashSet.Add(proxy);
				foreach (IwProxyBoundaryEdge proxyBDEdge in proxy.proxyBDEdges)
				{
					// Only boundary loops flagged as inner are followed. A neighbour across such a
					// loop is inside the current proxy.
					if (proxyBDEdge.IsInnerLoop)
					{
						if (FindAdjacentProxyByVertex == false)
						{
							if (proxyBDEdge.GetFirstBDEdge().IsLamina())
								continue;
							IwPolyFace faceRadial = proxyBDEdge.GetFirstBDEdge().Radial.PolyFace;


							// The indexer throws if the face across the boundary edge has no
							// entry, so every such face must be in facePxyDic.
							IwClusterProxy proxyAdj = facePxyDic[faceRadial];
							if (bdProxyHashSet.Contains(proxyAdj) == false)
							{
								bdProxyHashSet.Add(proxyAdj);
								nextLevelAdjacentProxies.Add(proxyAdj);
								bdInnerProxyHashSet.Add(proxyAdj);

								proxyAdj.isOuterLoop = false;
								bProxyHasInnerLoop = true;
							}
						}
						else
						{
							proxyBDEdge.GetAdjacentProxyOnBoundaryEdges(true, facePxyDic, adjacentProxies);
							foreach (IwClusterProxy adjProxy in adjacentProxies)
							{
								if (bdInnerProxyHashSet.Contains(adjProxy) == false)
								{
									if (bdProxyHashSet.Contains(adjProxy) == false)
									{
										bdProxyHashSet.Add(adjProxy);
										nextLevelAdjacentProxies.Add(adjProxy);
										bdInnerProxyHashSet.Add(adjProxy);

										adjProxy.isOuterLoop = false;
										bProxyHasInnerLoop = true;
									}
								}
							}
						}
					}

				}
				// With two or more inner neighbours, a second-level neighbour whose adjacent
				// proxies all lie in the current proxy's inner set is enclosed as well, and is
				// marked not outer.
				if (nextLevelAdjacentProxies.Size >= 2)
				{
					// find second level adjacent proxies
					foreach (IwClusterProxy secondAdjProxy in nextLevelAdjacentProxies)
					{
						secondAdjProxy.FindAdjacentProxies(facePxyDic, adjacentProxies);

						foreach (IwClusterProxy adjPolyFaceProxy in adjacentProxies)
						{
							if (bdInnerProxyHashSet.Contains(adjPolyFaceProxy) == false)
							{
								adjacentProxiesByPolyFaces.AddUnique(adjPolyFaceProxy);
							}
						}

					}
					int lCountSencondProxy = 0;
					foreach (IwClusterProxy secondAdjProxy in adjacentProxiesByPolyFaces)
					{
						secondAdjProxy.FindAdjacentProxies(facePxyDic, adjacentProxies);

						bool bAllAdjacentInInnerLoop = true;
						foreach (IwClusterProxy adjPolyFaceProxy in adjacentProxies)
						{
							if (bdInnerProxyHashSet.Contains(adjPolyFaceProxy) == false)
							{
								bAllAdjacentInInnerLoop = false;
								break;
							}
						}
						if (bAllAdjacentInInnerLoop == true)
						{
							lCountSencondProxy++;
							secondAdjProxy.isOuterLoop = false;
							if (bdProxyHashSet.Contains(secondAdjProxy) == false)
							{
								bdProxyHashSet.Add(secondAdjProxy);
							}
						}


					}

				}

				Index++;
				// A proxy's own flag comes from the shared set, which may have been filled while
				// earlier proxies were processed.
				if (bdProxyHashSet.Contains(proxy))
					proxy.isOuterLoop = false;
				else
					proxy.isOuterLoop = true;

				proxy.hasInnerLoop = bProxyHasInnerLoop;
			}
		}
		/// <summary>
		/// Renumbers proxies by list position, which is needed after MergeTwoProxies removes
		/// entries.
		/// </summary>
		internal void UpdateProxyIndices()
		{
			for (int i = 0; i < this.proxies.Size; i++)
				this.proxies[i].proxyIndex = i;
		}
		/// <summary>
		/// Renumbers first, then writes each face's new proxy index into proxyIndexMap.
		/// </summary>
		internal void UpdateFacesUnderProxyWithProxyIndex()
		{
			this.UpdateProxyIndices();
			foreach (IwClusterProxy pxy in this.proxies)
			{
				int proxyIndex = pxy.proxyIndex;

				foreach (IwPolyFace face in pxy.facesInProxy)
				{
					this.SetFaceProxy(face, proxyIndex);

				}
			}
		}
	}
}
