using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System;

namespace Teltazo.SolidsSharp.Performance
{
	// Description:
	//! An IwGridMultiLevel instance represents a 3-dimensional grid subdivision on a Bounding Box
	//
	// An IwGridMultiLevel instance represents a 3-dimensional series of voxels within a bounding box
	// that is broken up into voxels at the top level and when a voxel has within it a
	// number of elements (which are bounding boxes with references) larger than a certain number, the
	// voxel is further subdivided into its own grid with more smaller voxels and elements are
	// reassigned.
	//
	// This grid will record subdivisions on its own and the results of query operations on
	// the grid will be correct regardless of how small the grid is or its over-assignment.
	// This guarantee means that queries will return correct results, but its design is such that
	// some increase in memory costs will ensue for poor behavior.
	//
	// Elements that overlap are duplicated so if an element overhangs the bottom level grid
	// subdivided voxel, the element will be assigned to the lower level voxels but at the
	// same time be assigned to the subdivided voxels at the current level.
	//
	// For that reason, care should be taken when retrieving information from the grid such that
	// shared index references aren't duplicated and the same logic should be used in all
	// looping operations where some voxels share grids.
	//
	// \nosubgrouping
	//
	public class IwGridMultiLevel : IwAObject
	{
		#region fields

		public IwExtent3d m_sBBox;                   //!< 3D Bounding Box Descriptor
		public int m_xSize;                          //!< Voxels in the X Dimension
		public int m_ySize;                          //!< Voxels in the Y Dimension
		public int m_zSize;                          //!< Voxels in the Z Dimension
		public IwVector3d m_sVoxelSize;              //!< Descriptor of the voxel's dimensions
		public double m_dVoxelTolerance;             //!< Guard accuracy level depending on total breadth
		public int m_lCurrentMark;                   //!< A Mark Level reference

		// Primary Bins (Voxels).
		IwVoxelMultiLevel[,,] m_pVoxels;     //!< The array of voxels
		public int m_maxElementsBeforeSubdivision;   //!< Maximum designation

		//! Number of times a grid within a grid can exist
		public int m_maxSubdivisionLevels;

		#region Threading static variables
		/// <summary>
		/// Scratch arrays are per thread so parallel queries and adds do not overwrite each other's
		/// results. A ThreadStatic field initializer would only run on one thread, so each use
		/// creates the array lazily when it is null.
		/// </summary>
		[ThreadStatic]
		static IwTArray<IwVoxelMultiLevel /* */> m_subGridVoxelsToFind;
		[ThreadStatic]
		static IwTArray<IwVoxelMultiLevel /* */> m_GetVoxelsInBoxCurrentVoxels;

		#endregion //Threading static variables

		#endregion //fields

		#region constructor/destructor

		//! Grid constructor
		// 
		// \param[in] crGridBBox A grid encapsulating bounding box
		// \param[in] xSize Width subdivision
		// \param[in] ySize Height subdivision
		// \param[in] zSize Depth subdivision
		// \param[in] maxElementsBeforeSubdivision Element constraint
		// \param[in] maxSubdivisionLevels Restricts recursion
		// 
		public IwGridMultiLevel(IwExtent3d crGridBBox,
			int xSize,
			int ySize,
			int zSize,
			int maxElementsBeforeSubdivision,
			int maxSubdivisionLevels)
		{
			m_maxElementsBeforeSubdivision = maxElementsBeforeSubdivision;
			m_maxSubdivisionLevels = maxSubdivisionLevels;
			m_sBBox = crGridBBox;
			m_lCurrentMark = 0;
			m_xSize = xSize;
			m_ySize = ySize;
			m_zSize = zSize;
			// The voxel size is the grid diagonal divided per axis. A 100-unit wide grid with
			// xSize 10 gives 10-unit voxels.
			m_sVoxelSize = crGridBBox.DiagonalVector;
			m_sVoxelSize.x /= m_xSize;
			m_sVoxelSize.y /= m_ySize;
			m_sVoxelSize.z /= m_zSize;
			// The tolerance scales with the largest voxel dimension. For example, a voxel 10 units
			// wide gives 1.0e-6 * 11 / 100 = 1.1e-7. The 1.0 term keeps it above zero when the
			// voxels are tiny.
			m_dVoxelTolerance = 1.0e-6 * (1.0 + m_sVoxelSize.MaxDimension) / 100.0;
			m_pVoxels = new IwVoxelMultiLevel[m_xSize, m_ySize, m_zSize];

			int processorCount = Environment.ProcessorCount;
			// The X range is split into chunks of about xSize / processor count. For example, 10
			// slices on 4 processors gives chunks of 2. Math.Max keeps the chunk size at least 1
			// when there are more processors than slices.
			var res = Parallel.ForEach(Partitioner.Create(0, m_xSize, Math.Max(1, m_xSize / processorCount)), range =>
			{
				int start = range.Item1;
				int excludedEnd = range.Item2;
				for (int x = start; x < excludedEnd; ++x)
				{
					for (int y = 0; y < m_ySize; ++y)
					{
						for (int z = 0; z < m_zSize; ++z)
						{
							m_pVoxels[x, y, z] = null;
						}
					}
				}
			});

		} // constructor

		static IwGridMultiLevel()
		{
		}

		protected IwVoxelMultiLevel GetVoxel(int ix, int iy, int iz)
		{
			return m_pVoxels[ix, iy, iz];
		}

		// Destructor
		// 
		// \param[in] disposing          true if managed callstyle 
		// 
		protected override void Dispose(bool disposing)
		{
			if (!this.IsDisposed)
			{
				if (disposing)
				{
					// Manually clean up if
					// disposing.
					for (int x = 0; x < m_xSize; ++x)
					{
						for (int y = 0; y < m_ySize; ++y)
						{
							for (int z = 0; z < m_zSize; ++z)
							{
								IwVoxelMultiLevel curVoxel = m_pVoxels[x, y, z];
								if (curVoxel != null)
								{
									if (curVoxel.m_pElements != null)
									{
										// Each voxel's element list and sub-grid are disposed, so
										// disposing the top grid releases every nested level.
										curVoxel.m_pElements.Dispose();
									}
									if (curVoxel.m_subGrid != null)
									{
										curVoxel.m_subGrid.Dispose();
									}
									m_pVoxels[x, y, z] = null;
								}
							}
						}
					}
				}

				// The base is disposed before the flag is set. A repeated call is a no-op because
				// of the check at the top.
				base.Dispose(disposing);
				this.IsDisposed = true;
			}
		}

		// Add grid element
		//
		// An function that will reassign grid element references for its bounding box to the correct voxels
		// within the grid.
		// 
		// \param[in,out] pGE
		// 
		public void AddGridElement(IwGridMultiLevelElement pGE)
		{
			// A local array is used for the search, since a voxel split re-enters this method
			// through its sub-grid.
			var voxelsToFind = new IwTArray<IwVoxelMultiLevel /* */>(256);
			FindAndCreateVoxelsInBox(pGE.m_sBBox, voxelsToFind);

			// None in entity may be null
			for (int i = 0; i < voxelsToFind.Size; ++i)
			{
				IwVoxelMultiLevel pVoxel = voxelsToFind[i];
				pVoxel.AddGridElement(pGE);
			}
		}

		// Add grid element
		//
		// A convenience function that wraps a grid entity around an element and its bounding box
		// and adds it to the grid.
		//
		// \param[in,out] pElementIndex Pointer to the element
		// \param[in] crElementBBox The element's bounding box
		// 
		public void AddElement(int pElementIndex, IwExtent3d crElementBBox)
		{
			if (m_subGridVoxelsToFind == null)
			{
				m_subGridVoxelsToFind = new IwTArray<IwVoxelMultiLevel /* */>(256);
			}

			// fabricate a grid element
			IwGridMultiLevelElement pGE = new IwGridMultiLevelElement(pElementIndex, crElementBBox);

			// find voxels the element is in & add it to each of those voxels.
			m_subGridVoxelsToFind.ReSet();

			// The element is stored by reference in every voxel its box touches, not copied per
			// voxel.
			FindAndCreateVoxelsInBox(crElementBBox, m_subGridVoxelsToFind);

			// None in entity may be null
			for (int i = 0; i < m_subGridVoxelsToFind.Size; ++i)
			{
				IwVoxelMultiLevel pVoxel = m_subGridVoxelsToFind[i];
				pVoxel.AddGridElement(pGE);
			}
		}

		// Add an element grid reference to a pre-determined voxel within the grid
		//
		// A convenience function that wraps a grid entity around an element and its bounding box
		// and adds it to a pre-determined voxel within the grid.
		//
		// \param[in,out] pElementIndex Pointer to the element
		// \param[in] crElementBBox The element's bounding box
		// \param[in,out] voxel The voxel to add the grid reference to.
		// 
		public void AddElementToVoxel(int pElementIndex, IwExtent3d crElementBBox, IwVoxelMultiLevel voxel)
		{
			// fabricate a grid element
			IwGridMultiLevelElement pGE = new IwGridMultiLevelElement(pElementIndex, crElementBBox);
			// The voxel is taken as given, with no check that the box actually lies inside it.
			voxel.AddGridElement(pGE);
		}

		// Get element indices in bounding box
		//
		// A function that will locate the element indices within each voxel of a specified bounding box, and append
		// them to the element container that was passed in by the user.
		//
		// The function descends into voxels that own sub-grids and collects the element indices from the
		// leaf voxels found there.
		//
		// \param[in] bbox the Bounding Box to query
		// \param[in,out] elements  A Container to capture the results of a "Find" operation.
		// The container is cleared first.  Elements that span several voxels may be reported more than once.
		// 
		public void GetElementIndicesInBox(IwExtent3d bbox, IwTArray<int> elements)
		{
			// The container is cleared, so results never accumulate across calls. An element
			// stored in several voxels appears once per voxel reached.
			elements.ReSet();

			if (m_GetVoxelsInBoxCurrentVoxels == null)
			{
				m_GetVoxelsInBoxCurrentVoxels = new IwTArray<IwVoxelMultiLevel /* */>();
			}
			// Only leaf voxels come back from this call, so elements are read from voxels without
			// sub-grids.
			FindVoxelsInBoxMultiLevel(bbox, m_GetVoxelsInBoxCurrentVoxels);
			foreach (var vox in m_GetVoxelsInBoxCurrentVoxels)
			{
				lock (vox)
				{
					vox.GetElementIndexesAddative(bbox, elements);
				}
			}
		}

		// Find voxels containing a bounding box
		// 
		// A grid oriented function that returns a list of voxels at this level that contain a bounding box,
		// creating any voxel that does not exist yet.
		//
		// \param[in] crBBox Bounding Box to query
		// \param[in,out] rVoxels array Mutable object which stores the results of the query
		// 
		public void FindAndCreateVoxelsInBox(IwExtent3d crBBox,
				IwTArray<IwVoxelMultiLevel /* */> rVoxels)
		{
			// clear the voxel array.
			rVoxels.ReSet();

			IwExtent3d searchBox = crBBox;
			searchBox.ExpandAbsolute(m_dVoxelTolerance);

			// Get the minimum and maximum indices for the BBox
			bool bOutsideGrid;
			int min_addr_x, min_addr_y, min_addr_z;
			// The min and max corners give an inclusive index range on each axis. A box inside a
			// single voxel yields exactly one voxel.
			GetVoxelAddress(crBBox.Min, out min_addr_x, out min_addr_y, out min_addr_z, out bOutsideGrid);
			int max_addr_x, max_addr_y, max_addr_z;
			GetVoxelAddress(crBBox.Max, out max_addr_x, out max_addr_y, out max_addr_z, out bOutsideGrid);

			for (int x = min_addr_x; x <= max_addr_x; ++x)
			{
				for (int y = min_addr_y; y <= max_addr_y; ++y)
				{
					for (int z = min_addr_z; z <= max_addr_z; ++z)
					{
						// Create voxel if not there yet
						lock (m_pVoxels)
						{
							if (m_pVoxels[x, y, z] == null)
							{
								// Voxels are created only when an element first touches them. A null
								// entry means an empty voxel, and every reader must check for it.
								m_pVoxels[x, y, z] = new IwVoxelMultiLevel(this, x, y, z);
							}
						}
						rVoxels.Add(m_pVoxels[x, y, z]);
					}
				}
			}
		}

		// Find voxels containing a bounding box
		// 
		// A grid oriented function that returns a list of voxels that contain an indexed bounding box. This function
		// is recursive and will dive to a voxel's sub-grid if it has more precision to offer.
		//
		// \param[in] crBBox Bounding Box to query
		// \param[in,out] rVoxels array Mutable object which stores the results of the query
		// 
		public void FindVoxelsInBoxMultiLevel(IwExtent3d crBBox,
				IwTArray<IwVoxelMultiLevel /* */> rVoxels)
		{
			// clear the voxel array.
			rVoxels.ReSet();

			IwExtent3d searchBox = crBBox;
			searchBox.ExpandAbsolute(m_dVoxelTolerance);

			// Get the minimum and maximum indices for the BBox
			bool bOutsideGrid;
			int min_addr_x, min_addr_y, min_addr_z;
			// The same inclusive range is used as when adding, so a query visits every voxel an
			// overlapping element could have been placed in.
			GetVoxelAddress(crBBox.Min, out min_addr_x, out min_addr_y, out min_addr_z, out bOutsideGrid);
			int max_addr_x, max_addr_y, max_addr_z;
			GetVoxelAddress(crBBox.Max, out max_addr_x, out max_addr_y, out max_addr_z, out bOutsideGrid);

			for (int x = min_addr_x; x <= max_addr_x; ++x)
			{
				for (int y = min_addr_y; y <= max_addr_y; ++y)
				{
					for (int z = min_addr_z; z <= max_addr_z; ++z)
					{
						var currentVoxel = m_pVoxels[x, y, z];
						if (currentVoxel != null)
						{
							if (currentVoxel.m_subGrid != null)
							{
								// store in scratch array and append when done.
								var voxelTreeFindScratch = new IwTArray<IwVoxelMultiLevel /* */>();
								currentVoxel.m_subGrid.FindVoxelsInBoxMultiLevel(crBBox, voxelTreeFindScratch);
								int n = rVoxels.Append(voxelTreeFindScratch);
							}
							else
							{
								rVoxels.Add(m_pVoxels[x, y, z]);
							}
						}
					}
				}
			}
		}

		public IwExtent3d GetBoundingBox()
		{
			return m_sBBox;
		}
		public void GetVoxelAddress(IwVector3d crPoint, out int x, out int y, out int z, out bool rbOutsideGrid)
		{
			IwVector3d uvParameter = crPoint - m_sBBox.Min;

			IwVector3d bboxDimensions = m_sBBox.DiagonalVector;

			// map the point into a 0.0 - 1.0 box as an offset from the origin
			uvParameter.x /= bboxDimensions.x;
			uvParameter.y /= bboxDimensions.y;
			uvParameter.z /= bboxDimensions.z;

			// Check whether in bounding box
			rbOutsideGrid = false;

			if (uvParameter.x < 0.0 || uvParameter.x > 1.0)
			{
				rbOutsideGrid = true;
			}
			if (uvParameter.y < 0.0 || uvParameter.y > 1.0)
			{
				rbOutsideGrid = true;
			}
			if (uvParameter.z < 0.0 || uvParameter.z > 1.0)
			{
				rbOutsideGrid = true;
			}

			// move against a border of the grid in any dimension that's outside the grid's volume
			if (uvParameter.x < 0.0)
			{
				uvParameter.x = 0.0;
			}
			else if (uvParameter.x > 1.0)
			{
				uvParameter.x = 1.0;
			}

			if (uvParameter.y < 0.0)
			{
				uvParameter.y = 0.0;
			}
			else if (uvParameter.y > 1.0)
			{
				uvParameter.y = 1.0;
			}

			if (uvParameter.z < 0.0)
			{
				uvParameter.z = 0.0;
			}
			else if (uvParameter.z > 1.0)
			{
				uvParameter.z = 1.0;
			}

			// value 1.0 is legal, but doesn't have a corresponding entry in the data structure
			//   so push it back a little bit
			if (uvParameter.x > 0.999999999999)
			{
				uvParameter.x -= 1.0e-12;
			}
			if (uvParameter.y > 0.999999999999)
			{
				uvParameter.y -= 1.0e-12;
			}
			if (uvParameter.z > 0.999999999999)
			{
				uvParameter.z -= 1.0e-12;
			}

			// The clamping above keeps every index in [0, size-1]. A point outside the grid is
			// therefore assigned to the nearest border voxel rather than being rejected.
			x = (int)Math.Floor(uvParameter.x * m_xSize);
			y = (int)Math.Floor(uvParameter.y * m_ySize);
			z = (int)Math.Floor(uvParameter.z * m_zSize);
		}
		public IwExtent3d GetVoxelBBox(int x, int y, int z)
		{
			// offset to start of voxel
			IwVector3d voxelMin = new IwVector3d();
			// Voxel boxes are computed from the grid minimum plus whole voxel steps, so
			// neighbouring voxels share faces exactly.
			voxelMin.x = m_sBBox.Min.x + x * m_sVoxelSize.x;
			voxelMin.y = m_sBBox.Min.y + y * m_sVoxelSize.y;
			voxelMin.z = m_sBBox.Min.z + z * m_sVoxelSize.z;

			IwVector3d voxelMax = new IwVector3d();
			voxelMax = voxelMin + m_sVoxelSize;
			return new IwExtent3d(voxelMin, voxelMax);
		}

		public void Draw()
		{
			// Draws the grid compartment as boxes - can be quite heavy
			for (int x = 0; x < m_xSize; ++x)
			{
				for (int y = 0; y < m_ySize; ++y)
				{
					for (int z = 0; z < m_zSize; ++z)
					{
						IwVoxelMultiLevel curVoxel = m_pVoxels[x, y, z];
						if (curVoxel != null && curVoxel.m_pElements != null)
						{
							if (curVoxel.m_pElements.Size != 0)
							{
								IwExtent3d bbox = GetVoxelBBox(x, y, z);
								IwVector3d min = bbox.Min;
								IwVector3d max = bbox.DiagonalVector;
								min.Draw();
								max.Draw(min);
							}
						}
					}
				}
			}
		}

		#endregion //constructor/destructor
	}; // IwGridMultiLevel

	// Description:
	//
	public class IwGridMultiLevelElement
	{
		public IwExtent3d m_sBBox;   //!< a bounding box
		//! A reference to a IwAObject derived class or a pointment to an index
		public object m_pElement;    //!< a reference to a element derived from IwAObject (or a pointer to an int)
		public int m_elementIndex;   //!< An element oriented index

		public IwGridMultiLevelElement(int elementIndex, IwExtent3d elementBBox)
		{
			// The element's box is stored so queries can test overlap without reaching the element
			// itself.
			this.m_elementIndex = elementIndex;   //!< An element oriented index
			this.m_sBBox = elementBBox;   //!< a bounding box
		}
	}; // IwGridMultiLevelElement

	// Description:
	//
	public class IwVoxelMultiLevel
	{
		public IwGridMultiLevel m_owningGrid;              //!< pointer to owning grid
		public int m_owningX, m_owningY, m_owningZ;
		public IwGridMultiLevel m_subGrid;                 //!< pointer to sub-grid (if any)
		public IwTArray<IwGridMultiLevelElement> m_pElements; //!< Maintains (pGridElements)List of bounding boxes and elems

		public IwVoxelMultiLevel(IwGridMultiLevel owningGrid, int x, int y, int z)
		{
			m_owningGrid = owningGrid;
			m_owningX = x;
			m_owningY = y;
			m_owningZ = z;
		}

		// Get element indexes addative
		// 
		// Looks up the index of each element that intersects with the bounding box and appends
		// it to the grid element indices container that was passed to the function as an
		// argument.
		//
		// \param[in] bbox      Bounding box to lookup
		// \param[in,out] elementsIndexesAdditiveArray A grid element index container
		// 
		public void GetElementIndexesAddative(IwExtent3d bbox, IwTArray<int> elementsIndexesAdditiveArray)
		{
			// if this voxel has a sub grid, obtain results for the sub grid before examining
			// this grid's reference container elements.
			if (m_subGrid != null)
			{
				// A separate array is needed for the same reason: GetElementIndicesInBox clears
				// its container before filling it.
				IwTArray<int> subGridArray = new IwTArray<int>();
				m_subGrid.GetElementIndicesInBox(bbox, subGridArray);
				int n = elementsIndexesAdditiveArray.Append(subGridArray);
			}

			// b. missing elements, but may have sub-grid
			if (m_pElements == null)
			{
				return;
			}

			{ // IW_MAINTAIN_ELEMENT_ORDER

				foreach (var elem in m_pElements)
				{
					// Voxels are only a coarse filter, so each element's own box is tested against
					// the query. Touching boxes count as overlapping unless AreDisjoint says
					// otherwise.
					if (!bbox.AreDisjoint(elem.m_sBBox))
					{
						elementsIndexesAdditiveArray.Add(elem.m_elementIndex);
					}
				}
			}
		}

		// Add grid element
		// 
		// A function that adds a element reference to the grid at a particular voxel.
		//
		// \param[in] gridElem A grid element descriptor
		// 
		public void AddGridElement(IwGridMultiLevelElement gridElem)
		{
			// Concurrent adders that reach the same voxel are serialized on the voxel itself.
			// GetElementIndicesInBox takes the same lock while reading, so a reader never sees the
			// list mid-split.
			lock (this)
			{
				if (m_subGrid != null)
				{
					m_subGrid.AddGridElement(gridElem);
					return;
				}
				// The list is created on first add, so a null list means nothing was stored
				// directly here.
				if (m_pElements == null)
				{
					m_pElements = new IwTArray<IwGridMultiLevelElement>();
				}
				m_pElements.Add(gridElem);

				// we would like every leaf node to have a grid as well unless it cannot meet the test.
				if (m_owningGrid.m_maxSubdivisionLevels > 1)
				{
					// A split happens only when the count goes strictly past the limit. A limit of
					// 8 splits on the ninth element.
					if (m_pElements.Size > m_owningGrid.m_maxElementsBeforeSubdivision)
					{
						IwExtent3d voxelBBox = m_owningGrid.GetVoxelBBox(m_owningX, m_owningY, m_owningZ);
						// The split voxel gets its own 10x10x10 grid over exactly this voxel's
						// box, with one fewer level allowed. Once a grid's level count reaches 1
						// the test above fails, so nesting depth is bounded by the count given to
						// the top grid.
						m_subGrid = new IwGridMultiLevel(voxelBBox, 10, 10, 10,
							m_owningGrid.m_maxElementsBeforeSubdivision, // maxElem
							m_owningGrid.m_maxSubdivisionLevels - 1);    // recurse subdivision level

						// move elements from current voxel into new sub grid
						{
							// The elements are re-added through the sub-grid's own AddGridElement,
							// so a crowded child voxel can split again in turn. The list is nulled
							// afterwards, so a voxel that owns a sub-grid is left with no direct
							// elements.
							int nr = m_pElements.Size;
							var sreadonlyarray = m_pElements.DataArray;
							for (int i = 0; i < nr; ++i)
							{
								m_subGrid.AddGridElement(sreadonlyarray[i]);
							}
							m_pElements.ReSet();
							m_pElements = null;
						}
					}
				}
			}
		}
	}; // IwVoxelMultiLevel
} // Performance
