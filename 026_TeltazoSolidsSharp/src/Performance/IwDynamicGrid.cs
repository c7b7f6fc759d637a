/*
 * Divides an axis-aligned box into a fixed lattice of voxels and keeps, in each voxel, a list of
 * the elements whose bounding boxes overlap it, so spatial lookups only visit nearby elements. The
 * constructor allocates and initializes every voxel up front; afterwards the voxel array stays
 * fixed and only the per-voxel element lists grow. Inserting an element goes through
 * FindVoxelsInBox, which pads the element box by a small tolerance, converts its two corners to
 * clamped voxel indices with GetVoxelAddress, and returns every voxel in that index range.
 * GetVoxelBBox maps indices back to world boxes, which the drawing helpers use.
 */
using System;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using System.Collections.Concurrent;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwDynamicGrid : IwTopology
    {
        /// <summary>
        /// Grid extent; GetVoxelAddress measures every point relative to its Min corner and
        /// diagonal.
        /// </summary>
        public IwExtent3d m_sBBox;
        /// <summary>
        /// Voxel counts along x, y and z, copied from the constructor argument and used as the
        /// bounds of every triple loop here.
        /// </summary>
        public int[] m_lSize = new int[3];
        public int[] m_lAddress = new int[3];
        public IwVector3d m_sVoxelSize;
        /// <summary>
        /// Padding applied to element boxes in FindVoxelsInBox, so an element lying exactly on a
        /// voxel face is also registered in the neighbouring voxel.
        /// </summary>
        public double m_dVoxelTolerance;
        public int m_currentMark = 0;

        // The voxels.
        private IwDynamicVoxel[,,] m_pVoxels;
    
        public IwVector3d m_sRayPoint;    
        public IwVector3d m_sRayVector;
        public double m_dRayT;

        public IwVector3d m_sCurrPoss;
        public IwVector3d m_dNextT;
        public IwVector3d m_dDeltaT;
        public IwVector3d m_sDeltaXVec;
        public IwVector3d m_sDeltaYVec;
        public IwVector3d m_sDeltaZVec;
        public IwVector3d m_sNextX;
        public IwVector3d m_sNextY;
        public IwVector3d m_sNextZ;
        public int m_lStepX;
        public int m_lStepY;
        public int m_lStepZ;
        public int m_lOutX;
        public int m_lOutY;
        public int m_lOutZ;
    
        /// <summary>
        /// Each thread gets its own workspace, and the field starts out null on every thread, which
        /// is why AddElement(object, ...) creates it lazily instead of using an initializer.
        /// </summary>
        [ThreadStatic]
        private static IwTArray<IwDynamicVoxel> s_voxelWorkspace;

        /// <summary>
        /// lSize must hold at least three entries; only the first three are copied.
        /// </summary>
        public IwDynamicGrid(IwExtent3d crGridBBox, int[] lSize)
        {
            m_sBBox = crGridBBox;
        
            m_lSize[0] = lSize[0];    
            m_lSize[1] = lSize[1];
            m_lSize[2] = lSize[2];

            // Voxel size is the grid diagonal split evenly per axis, e.g. a diagonal of 10 along x
            // with lSize[0] = 5 gives voxels 2 units wide.
            m_sVoxelSize = crGridBBox.DiagonalVector;
            m_sVoxelSize.x = m_sVoxelSize.x / lSize[0];
            m_sVoxelSize.y = m_sVoxelSize.y / lSize[1];
            m_sVoxelSize.z = m_sVoxelSize.z / lSize[2];

            // Scales with the largest voxel edge, e.g. a largest edge of 2 gives 1e-6 * 3 / 100 =
            // 3e-8.
            m_dVoxelTolerance = 1e-6 * (1+m_sVoxelSize.MaxDimension)/100.0;

            m_pVoxels = new IwDynamicVoxel[m_lSize[0], m_lSize[1], m_lSize[2]];

            // Work is split into ranges of x slabs of at least one slab each, e.g. 16 slabs on 8
            // processors gives ranges of 2; each range writes only its own slabs, so the workers
            // never touch the same array cell.
            int numThreads = Environment.ProcessorCount;
            ParallelLoopResult loopResult =
                    Parallel.ForEach(
                        Partitioner.Create(0, m_lSize[0], Math.Max(1, m_lSize[0] / numThreads)),
                        (range) =>
                        {
                            for (int xi = range.Item1; xi < range.Item2; xi++)
                            {
                                for (int yi = 0; yi < m_lSize[1]; yi++)
                                {
                                    for (int zi = 0; zi < m_lSize[2]; zi++)
                                    {
                                        // Init clears the element list, so every voxel starts with
                                        // a null list that AddElement creates on first insertion.
                                        SetVoxel(xi, yi, zi, new IwDynamicVoxel());
                                        GetVoxel(xi, yi, zi).Init(this);
                                    }
                                }
                            }
                        });
        }
        // All voxels have been created in the constructor, we are never modifying this->m_pVoxels, avoid locking. 
        protected bool HasVoxel(int ix, int iy, int iz)
        {
            return true;
        }

        protected IwDynamicVoxel GetVoxel(int ix, int iy, int iz)
        {
            return m_pVoxels[ix,iy,iz];
        }

        protected void SetVoxel(int ix, int iy, int iz, IwDynamicVoxel voxel)
        {
            m_pVoxels[ix, iy, iz] = voxel;        
        }

        /// <summary>
        /// Releases each voxel's element list and clears its slot, then lets the base class
        /// dispose; the IsDisposed check makes repeated calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing) // Virtual function override in IwTopology.
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    for (int xi=0; xi < m_lSize[0]; xi++)
                    {
                        for (int yi=0; yi < m_lSize[1]; yi++)
                        {
                            for (int zi=0; zi < m_lSize[2]; zi++)
                            {
                                if (HasVoxel(xi, yi, zi))
                                {
                                    IwDynamicVoxel pVoxel = GetVoxel(xi, yi, zi);
                                    if (pVoxel.m_pElements != null)
                                    {
                                        pVoxel.m_pElements.Dispose();
                                    }
                                    // After this the slot is null, so GetVoxel must not be used on
                                    // a disposed grid.
                                    SetVoxel(xi, yi, zi, null);
                                }
                            }
                        }
                    }
                }
            
                base.Dispose(disposing);

                IsDisposed = true;
            }
        }
        // It is not thread safe to add elements during queries to the same tree.
        public void AddElement(IwTreeRef<int> pElement, int nodeIndex, IwExtent3d crElementBBox)
        {
            // Builds one element record with its box, a bounding sphere and the node index, then
            // appends it to every voxel its padded box touches.
            IwDynamicGridElement sElement = new IwDynamicGridElement();
            sElement.Init();

            crElementBBox.ComputeSphereBound(out sElement.m_sSphereCenter, out sElement.m_dSphereRadius);

            sElement.m_sBBox = crElementBBox;
            sElement.m_pElement = pElement;
            sElement.m_nodeIndex = nodeIndex;

            // A new voxel list is allocated on each call, unlike the other overload, which reuses
            // a per-thread workspace.
            IwTArray<IwDynamicVoxel> voxels = new IwTArray<IwDynamicVoxel>(256);
            FindVoxelsInBox(crElementBBox, voxels);

            for (int i = 0; i < voxels.Size; i++)
            {
                IwDynamicVoxel vox = voxels[i];
                // Element lists are created only when a voxel first receives an element, so
                // untouched voxels keep a null list.
                if (vox.m_pElements == null)
                {
                    vox.m_pElements = new IwTArray<IwDynamicGridElement>();
                    IwAssert.NotNull(vox.m_pElements);
                }
                vox.m_pElements.Add(sElement);

            }
        }

        public void AddElement(object pElement, IwExtent3d crElementBBox)
        {
            // Lets several threads insert at once without sharing the index buffer; the voxels
            // themselves are guarded by the lock below.
            if (s_voxelWorkspace == null)
            {
                s_voxelWorkspace = new IwTArray<IwDynamicVoxel>(256);
            }

            IwDynamicGridElement sElement = new IwDynamicGridElement();
            sElement.Init();

            crElementBBox.ComputeSphereBound(out sElement.m_sSphereCenter, out sElement.m_dSphereRadius);

            sElement.m_sBBox = crElementBBox;
            sElement.m_pElement = pElement;
        
            s_voxelWorkspace.ReSet();
            FindVoxelsInBox(crElementBBox, s_voxelWorkspace);

            for (int i = 0; i < s_voxelWorkspace.Size; i++)
            {
                IwDynamicVoxel vox = s_voxelWorkspace[i];
                // Locking the individual voxel serialises both the lazy creation and the Add, so
                // two threads that hit the same voxel cannot both create a list or interleave
                // their appends.
                lock (vox)
                {                
                    if (vox.m_pElements == null)
                    {
                        vox.m_pElements = new IwTArray<IwDynamicGridElement>();
                        IwAssert.NotNull(vox.m_pElements);
                    }
                    vox.m_pElements.Add(sElement);
                }
            }
        }

        /// <summary>
        /// Fills rVoxels with every voxel whose index range overlaps the padded box; a box partly
        /// or wholly outside the grid is clamped, so it still maps to border voxels instead of
        /// producing an invalid index.
        /// </summary>
        public void FindVoxelsInBox(IwExtent3d crBBox, IwTArray<IwDynamicVoxel> rVoxels)
        {
            rVoxels.ReSet();
        
            IwExtent3d sLargerBBox = crBBox;
            // Example: on an x-range of 0 to 10 with 5 voxels, a box from 3 to 4 pads to about
            // 2.99999997 to 4.00000003, giving indices 1 and 2, so the element also reaches voxel
            // 2, which starts at exactly 4.
            sLargerBBox.ExpandAbsolute(m_dVoxelTolerance);

            int[] lMinAddress = new int[3], lMaxAddress = new int[3];
            bool dummy;

            // The outside-grid flag is ignored here because clamping already keeps both addresses
            // within the array.
            GetVoxelAddress(sLargerBBox.Min, lMinAddress, out dummy);
            GetVoxelAddress(sLargerBBox.Max, lMaxAddress, out dummy);

            // Bounds are inclusive on both ends, so a box inside a single voxel still yields
            // exactly that one voxel.
            for (int i = lMinAddress[0]; i <= lMaxAddress[0]; i++)
            {
                for (int j = lMinAddress[1]; j <= lMaxAddress[1]; j++)
                {
                    for (int k = lMinAddress[2]; k <= lMaxAddress[2]; k++)
                    {
                        rVoxels.Add(GetVoxel(i, j, k));
                    }
                }
            }
        }

        public IwExtent3d GetBoundingBox()
        { 
            return m_sBBox;
        }

        // Utility methods

        public void GetVoxelAddress(IwVector3d crPoint,
                                  int[] lVoxelAddress,
                                  out bool rbOutsideGrid)
        {
            // Normalizes the point to the unit cube of the grid box, so 0 maps to the Min face and
            // 1 to the Max face on each axis.
            IwVector3d sWork = crPoint - m_sBBox.Min;
            IwVector3d sBBoxDiag = m_sBBox.DiagonalVector;
            sWork.x /= sBBoxDiag.x;
            sWork.y /= sBBoxDiag.y;
            sWork.z /= sBBoxDiag.z;
        
            // The flag is set when any coordinate falls outside [0, 1], and it is computed before
            // clamping so callers can tell a clamped point from an interior one.
            rbOutsideGrid = false;
            if ((sWork.x < 0.0) || (sWork.x > 1.0))
            {
                rbOutsideGrid = true;
            }
            if ((sWork.y < 0.0) || (sWork.y > 1.0))
            {
                rbOutsideGrid = true;
            }
            if ((sWork.z < 0.0) || (sWork.z > 1.0))
            {
                rbOutsideGrid = true;
            }
        
            // Clamping keeps every index between 0 and the last voxel, even for points far outside
            // the grid.
            if (sWork.x < 0.0)
            {
                sWork.x = 0.0;
            }
            else if (sWork.x > 1.0)
            {
                sWork.x = 1.0;
            }
            if (sWork.y < 0.0)
            {
                sWork.y = 0.0;
            }
            else if (sWork.y > 1.0)
            {
                sWork.y = 1.0;
            }
            if (sWork.z < 0.0)
            {
                sWork.z = 0.0;
            }
            else if (sWork.z > 1.0)
            {
                sWork.z = 1.0;
            }

            // Keep points on the upper boundary inside the last voxel.
            if (sWork.x > 0.999999999999)
            {
                // Without this, a point on the Max face gives floor(1.0 * 5) = 5, one past the
                // last index; with it, floor(0.999999999999 * 5) = 4.
                sWork.x -= 1e-12;
            }
            if (sWork.y > 0.999999999999)
            {
                sWork.y -= 1e-12;
            }
            if (sWork.z > 0.999999999999)
            {
                sWork.z -= 1e-12;
            }

            // To the corresponding voxel.
            lVoxelAddress[0] = (int)Math.Floor(sWork.x * m_lSize[0]);
            // lVoxelAddress must have room for three indices; it is written in place.
            lVoxelAddress[1] = (int)Math.Floor(sWork.y * m_lSize[1]);
            lVoxelAddress[2] = (int)Math.Floor(sWork.z * m_lSize[2]);
        }

        /// <summary>
        /// Computes the box purely from the indices, e.g. index 2 along x with a Min of 0 and a
        /// voxel width of 2 spans 4 to 6; indices are not range-checked.
        /// </summary>
        public IwExtent3d GetVoxelBBox(int[] lVoxelAddress)
        {
            IwVector3d sMin = new IwVector3d();
            IwVector3d sMax = new IwVector3d();

            sMin.x = m_sBBox.Min.x + lVoxelAddress[0] * m_sVoxelSize.x;
            sMin.y = m_sBBox.Min.y + lVoxelAddress[1] * m_sVoxelSize.y;
            sMin.z = m_sBBox.Min.z + lVoxelAddress[2] * m_sVoxelSize.z;
            sMax = sMin + m_sVoxelSize;

            return new IwExtent3d(sMin, sMax);
        }

        public IwDynamicVoxel GetVoxel(int[] lVoxelAddress)
        {
            return GetVoxel(lVoxelAddress[0], lVoxelAddress[1], lVoxelAddress[2]);
        }
    
        /// <summary>
        /// Inserts pElem before the first entry whose entry distance is strictly larger, so the
        /// lists stay sorted by dTEnter and equal values keep their arrival order; e.g. existing
        /// [1, 3, 3] with dTEnter 3 goes to index 3, and dTEnter 2 goes to index 1.
        /// </summary>
        public void my_insertion_sort(  IwDynamicGridElement pElem,
                                    double dTEnter, double dTExit, 
                                    IwTArray<IwDynamicGridElement> rSortedElementsInVoxel,
                                    IwTArray<double> rMinDistances,
                                    IwTArray<double> rMaxDistances)
        {
            int index = rMinDistances.Size;
            for (int i = 0; i < rMinDistances.Size; i++)
            {
                if (dTEnter < rMinDistances[i])
                {
                    index = i;
                    break;
                }
            }
            // The three arrays are parallel and must always be given the same index, so element i
            // keeps its own entry and exit distances.
            rSortedElementsInVoxel.InsertAt(index, pElem);
            rMinDistances.InsertAt(index, dTEnter);
            rMaxDistances.InsertAt(index, dTExit);
        }
    
        // Debugging.
        public void Draw()
        {
            // Visits every voxel and draws only those with a non-empty list, as the Min corner
            // point plus the diagonal vector drawn from that corner.
            int[] lAddress = new int[3];
            for (int i = 0; i < m_lSize[0]; i++)
            {
                for (int j = 0; j < m_lSize[1]; j++)
                {
                    for (int k = 0; k < m_lSize[2]; k++)
                    {
                        lAddress[0] = i;
                        lAddress[1] = j;
                        lAddress[2] = k;

                        IwDynamicVoxel pVoxel = GetVoxel(lAddress);
                        if (pVoxel.m_pElements != null)
                        {
                            if (pVoxel.m_pElements.Size != 0)
                            {
                                IwExtent3d crBBox = GetVoxelBBox(lAddress);

                                IwVector3d sMin = crBBox.Min;
                                IwVector3d sDiagonal = crBBox.DiagonalVector; 
                                sMin.Draw();
                                sDiagonal.Draw(sMin);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the world-space box of a single voxel, whether or not it holds any elements.
        /// </summary>
        public void DrawVoxel(int[] lVoxelAddress)
        {
            IwExtent3d sBBox = GetVoxelBBox(lVoxelAddress);

            sBBox.Draw();
        }
    }
}
