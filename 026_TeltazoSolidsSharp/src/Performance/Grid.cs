/*
 * Builds a uniform 3D voxel grid over a bounding box, fills voxels with the elements whose boxes
 * overlap them, and walks a ray through the voxels with a 3D DDA to return candidate elements in
 * entry order. The constructor sizes the voxels and creates them in parallel. AddElement and
 * AddHierarchyElement then register elements in every voxel their box covers, and GetElementsInBox
 * answers box queries. For rays, Setup3DDDA must run first to fill the shared per-ray fields. Each
 * Step3DDDA call then consumes one or more voxels and expands lazy hierarchy elements on first
 * contact. Those ray fields live on the grid, so one grid instance can trace only one ray at a
 * time.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Voxels are stored densely as m_vVoxels[x, y, z], and each voxel keeps its own element lists,
    /// allocated on first insert.
    /// </summary>
    public class IwGrid : IwAObject
    {
        /// <summary>
        /// Voxel counts along x, y and z, copied from the constructor argument; every address
        /// component must stay in [0, size).
        /// </summary>
        public int[] m_lSize = new int[3];
        public IwExtent3d m_sBBox;
        /// <summary>
        /// Edge lengths of one voxel, which is the grid box diagonal divided per axis by the voxel
        /// count.
        /// </summary>
        public IwVector3d m_sVoxelSize;
        /// <summary>
        /// Small absolute tolerance used to nudge points along the ray and to pad query boxes.
        /// </summary>
        public double m_dVoxelTolerance;
        /// <summary>
        /// Ray stamp that Setup3DDDA raises by one, so marks left on grid elements by an earlier
        /// ray no longer match.
        /// </summary>
        public int m_lCurrentMark;
        private IwVoxel[,,] m_vVoxels;

        /// <summary>
        /// Every hierarchy element ever registered; the grid owns them and disposes them in
        /// Dispose.
        /// </summary>
        public IwTArray<IwHierarchyElement> m_pHierarchyElements = new IwTArray<IwHierarchyElement>();

        /// <summary>
        /// Per-thread scratch lists, so concurrent AddElement and GetElementsInBox calls do not
        /// share a buffer; a [ThreadStatic] initializer would run on only one thread, so each one
        /// is created lazily on first use.
        /// </summary>
        [ThreadStatic]
        private static IwTArray<IwVoxel> s_pAddVoxels;
        [ThreadStatic]
        private static IwTArray<IwVoxel> s_pQueryVoxels;

        // Internal variables
        public IwVector3d m_sRayPoint;
        public IwVector3d m_sRayVector;
        public double m_dRayT;
        public IwVector3d m_sCurrPoss;

        public IwVector3d m_dNextT; // Distance to from ray start to next x,y,z values
        /// <summary>
        /// Ray length needed to cross one whole voxel along each axis; it is 0 on an axis the ray
        /// is parallel to.
        /// </summary>
        public IwVector3d m_dDeltaT;
        /// <summary>
        /// m_sRayVector scaled by the matching m_dDeltaT component, which is the positional step
        /// added to m_sNextX/Y/Z after each crossing.
        /// </summary>
        public IwVector3d m_sDeltaXVec;
        public IwVector3d m_sDeltaYVec;
        public IwVector3d m_sDeltaZVec;
        /// <summary>
        /// Points where the ray next meets an x, y or z voxel boundary, kept in step with m_dNextT.
        /// </summary>
        public IwVector3d m_sNextX;
        public IwVector3d m_sNextY;
        public IwVector3d m_sNextZ;

        /// <summary>
        /// Per-axis address increment, +1 or -1 depending on the ray direction sign.
        /// </summary>
        public int m_lStepX;
        public int m_lStepY;
        public int m_lStepZ;
        /// <summary>
        /// Address value on each axis that means the ray has left the grid: -1 when stepping down,
        /// the size when stepping up.
        /// </summary>
        public int m_lOutX;
        public int m_lOutY;
        public int m_lOutZ;
        public int[] m_lAddress = new int[3];  // Address of the current voxel in the 3d grid

        /// <summary>
        /// lSize must hold at least three positive counts, and crGridBBox needs a nonzero extent on
        /// each axis, or the voxel size and addresses divide by zero.
        /// </summary>
        public IwGrid(IwExtent3d crGridBBox, int[] lSize)
        {
            m_sBBox = crGridBBox;
            m_lCurrentMark = 0;
            m_lSize[0] = lSize[0];
            m_lSize[1] = lSize[1];
            m_lSize[2] = lSize[2];

            m_sVoxelSize = crGridBBox.DiagonalVector;
            m_sVoxelSize.x = m_sVoxelSize.x / lSize[0];
            m_sVoxelSize.y = m_sVoxelSize.y / lSize[1];
            m_sVoxelSize.z = m_sVoxelSize.z / lSize[2];

            // With a largest voxel edge of 2, this gives 1e-6 * 3 / 100 = 3e-8, so the tolerance
            // grows slowly with the voxel size and stays positive for tiny voxels.
            m_dVoxelTolerance = 1.0e-6 * (1.0 + m_sVoxelSize.MaxDimension) / 100.0;

            m_vVoxels = new IwVoxel[m_lSize[0], m_lSize[1], m_lSize[2]];

            // Create the voxels in parallel, one range of x slices per task
            int processorCount = Environment.ProcessorCount;
            // The x range is split into chunks of about size/processors slices, with at least 1
            // per chunk. For example, 100 slices on 8 cores gives chunks of 12, and 4 slices on 8
            // cores gives chunks of 1. Each task writes only its own x slices, so no locking is
            // needed.
            Parallel.ForEach(Partitioner.Create(0, m_lSize[0], Math.Max(1, m_lSize[0] / processorCount)), InitVoxelRange);
        }

        /// <summary>
        /// Fills the half-open x range [Item1, Item2) with fresh, empty voxels for every y and z.
        /// </summary>
        private void InitVoxelRange(Tuple<int, int> range)
        {
            for (int ix = range.Item1; ix < range.Item2; ix++)
            {
                for (int iy = 0; iy < m_lSize[1]; iy++)
                {
                    for (int iz = 0; iz < m_lSize[2]; iz++)
                    {
                        SetVoxel(ix, iy, iz, new IwVoxel());
                        GetVoxel(ix, iy, iz).Init(this);
                    }
                }
            }
        }

        protected bool HasVoxel(int ix, int iy, int iz)
        {
            return true;
        }

        protected IwVoxel GetVoxel(int ix, int iy, int iz)
        {
            return m_vVoxels[ix, iy, iz];
        }

        protected void SetVoxel(int ix, int iy, int iz, IwVoxel voxel)
        {
            m_vVoxels[ix, iy, iz] = voxel;
        }

        /// <summary>
        /// Runs its body only once. It releases each voxel's element arrays and clears its slot,
        /// then disposes each hierarchy element and the list holding them, and only after that
        /// calls the base Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    for (int ix = 0; ix < m_lSize[0]; ix++)
                    {
                        for (int iy = 0; iy < m_lSize[1]; iy++)
                        {
                            for (int iz = 0; iz < m_lSize[2]; iz++)
                            {
                                if (HasVoxel(ix, iy, iz))
                                {
                                    IwVoxel p = GetVoxel(ix, iy, iz);
                                    if (p.m_pElements != null)
                                        p.m_pElements.Dispose();
                                    if (p.m_pHierarchyElements != null)
                                        p.m_pHierarchyElements.Dispose();
                                    // Clearing the slot drops the grid's reference, so a later
                                    // GetVoxel on this address returns null.
                                    SetVoxel(ix, iy, iz, null);
                                }
                            }
                        }
                    }

                    for (int i = 0; i < m_pHierarchyElements.Size; i++)
                    {
                        m_pHierarchyElements[i].Dispose();
                    }

                    m_pHierarchyElements.Dispose();
                }
                base.Dispose(disposing);
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Registers one tree node, given as a tree plus a node index, in each voxel its box
        /// overlaps; a new voxel list is allocated on each call. The same IwGridElement instance is
        /// shared by all those voxels, which lets one ray mark stop it being collected twice.
        /// </summary>
        public void AddElement(IwTreeRef<int> pElement, int nodeIndex, IwExtent3d crElementBBox)
        {
            IwGridElement pGridElement = new IwGridElement();
            pGridElement.Init();

            crElementBBox.ComputeSphereBound(out pGridElement.m_sSphereCenter, out pGridElement.m_dSphereRadius);
            pGridElement.m_sBBox = crElementBBox;
            pGridElement.m_pElement = pElement;
            pGridElement.m_nodeIndex = nodeIndex;

            IwTArray<IwVoxel> voxels = new IwTArray<IwVoxel>(256);

            // Put this element in the correct voxel array (all the voxels that overlap the bbox)
            FindVoxelsInBox(crElementBBox, voxels);

            for (int l = 0; l < voxels.Size; l++)
            {
                IwVoxel voxel = voxels[l];
                if (voxel.m_pElements == null)
                {
                    voxel.m_pElements = new IwTArray<IwGridElement>();
                    IwAssert.NotNull(voxel.m_pElements);
                }
                voxel.m_pElements.Add(pGridElement);
            }
        }

        /// <summary>
        /// Same registration for an arbitrary object with m_nodeIndex left at -1. It reuses the
        /// thread's scratch list and locks each voxel while appending, so several threads may add
        /// at once.
        /// </summary>
        public void AddElement(object pElement, IwExtent3d crElementBBox)
        {
            if (s_pAddVoxels == null)
            {
                s_pAddVoxels = new IwTArray<IwVoxel>(256);
            }

            IwGridElement pGridElement = new IwGridElement();
            pGridElement.Init();

            crElementBBox.ComputeSphereBound(out pGridElement.m_sSphereCenter, out pGridElement.m_dSphereRadius);
            pGridElement.m_sBBox = crElementBBox;
            pGridElement.m_pElement = pElement;

            // Put this element in the correct voxel array (all the voxels that overlap the bbox)
            s_pAddVoxels.ReSet();
            FindVoxelsInBox(crElementBBox, s_pAddVoxels);

            for (int ii = 0; ii < s_pAddVoxels.Size; ii++)
            {
                IwVoxel voxel = s_pAddVoxels[ii];
                // The lock covers both the lazy array creation and the Add, so two threads cannot
                // each create a list and lose one element.
                lock(voxel)
                {
                    if (voxel.m_pElements == null)
                    {
                        voxel.m_pElements = new IwTArray<IwGridElement>();
                        IwAssert.NotNull(voxel.m_pElements);
                    }
                    voxel.m_pElements.Add(pGridElement);
                }
            }
            return;
        }

        /// <summary>
        /// Adds the element to exactly the voxel given by the caller, with no box lookup and no
        /// lock; the caller decides that the voxel is the right one.
        /// </summary>
        public void AddElementToVoxel(object pElement, IwExtent3d crElementBBox, IwVoxel voxel)
        {
            IwGridElement pGridElement = new IwGridElement();
            pGridElement.Init();
            crElementBBox.ComputeSphereBound(out pGridElement.m_sSphereCenter, out pGridElement.m_dSphereRadius);
            pGridElement.m_sBBox = crElementBBox;
            pGridElement.m_pElement = pElement;

            if (voxel.m_pElements == null)
            {
                voxel.m_pElements = new IwTArray<IwGridElement>();
                IwAssert.NotNull(voxel.m_pElements);
            }
            voxel.m_pElements.Add(pGridElement);
            return;
        }

        /// <summary>
        /// Clears elements, then collects the payloads of elements stored in the voxels that the
        /// box covers, keeping only those whose own box is not disjoint from bbox. An element
        /// stored in several of those voxels is added once per voxel.
        /// </summary>
        public void GetElementsInBox(IwExtent3d bbox, IwTArray<object> elements)
        {
            elements.ReSet();

            if (s_pQueryVoxels == null)
            {
                s_pQueryVoxels = new IwTArray<IwVoxel>();
            }
            // FindVoxelsInBox resets the scratch list itself, so nothing from the previous query
            // is left in it.
            FindVoxelsInBox(bbox, s_pQueryVoxels);

            foreach (IwVoxel voxel in s_pQueryVoxels)
            {
                lock (voxel)
                {
                    if (voxel.m_pElements == null)
                        continue;

                    foreach (IwGridElement pGridElem in voxel.m_pElements)
                    {
                        // Skip if there is no intersection between this element and the bounding box
                        if (bbox.AreDisjoint(pGridElem.m_sBBox))
                            continue;

                        elements.Add(pGridElem.m_pElement);
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the element's own m_vGridElement and pads its box by the element's expansion
        /// tolerance before computing the bounding sphere. It records the element in
        /// m_pHierarchyElements for disposal and appends it to the hierarchy list of each covered
        /// voxel. Expansion into real elements is deferred until Step3DDDA reaches one of those
        /// voxels.
        /// </summary>
        public void AddHierarchyElement(IwHierarchyElement pHierarchyElement, IwExtent3d crElementBBox)
        {

            // Put this element in the correct voxel array (all the voxels that overlap the bbox)
            IwGridElement pGridElement = pHierarchyElement.m_vGridElement;
            pGridElement.m_sBBox = crElementBBox;
            pGridElement.m_sBBox.ExpandAbsolute(pHierarchyElement.m_dExpansionTolerance);
            pGridElement.m_sBBox.ComputeSphereBound(out pGridElement.m_sSphereCenter, out pGridElement.m_dSphereRadius);

            pGridElement.m_pElement = pHierarchyElement;
            // Stored here so Dispose can release it even when no ray ever expands it.
            m_pHierarchyElements.Add(pHierarchyElement);


            IwTArray<IwVoxel> voxels = new IwTArray<IwVoxel>(256);

            // Put this element in the correct voxel array (all the voxels that overlap the bbox)
            FindVoxelsInBox(crElementBBox, voxels);

            for (int l = 0; l < voxels.Size; l++)
            {
                IwVoxel voxel = voxels[l];
                lock(voxel)
                {
                    if (voxel.m_pHierarchyElements == null)
                    {
                        voxel.m_pHierarchyElements = new IwTArray<IwHierarchyElement>();
                        IwAssert.NotNull(voxel.m_pHierarchyElements);
                    }
                    voxel.m_pHierarchyElements.Add(pHierarchyElement);
                }
            }
        }

        /// <summary>
        /// Converts both box corners to voxel addresses and lists every voxel in the inclusive
        /// index ranges. Because GetVoxelAddress clamps, a box partly outside the grid maps onto
        /// the border voxels. A box entirely outside still gets one border voxel or slab rather
        /// than none.
        /// </summary>
        public void FindVoxelsInBox(IwExtent3d crBBox, IwTArray<IwVoxel> rVoxels)
        {
            rVoxels.ReSet();

            IwExtent3d temp = crBBox;
            temp.ExpandAbsolute(m_dVoxelTolerance);
            int[] lLowCoords = new int[3];
            int[] lHighCoords = new int[3];
            bool test;
            GetVoxelAddress(crBBox.Min, lLowCoords, out test);
            GetVoxelAddress(crBBox.Max, lHighCoords, out test);

            for (int x = lLowCoords[0]; x <= lHighCoords[0]; x++)
            {
                for (int y = lLowCoords[1]; y <= lHighCoords[1]; y++)
                {
                    for (int z = lLowCoords[2]; z <= lHighCoords[2]; z++)
                    {
                        rVoxels.Add(GetVoxel(x, y, z));
                    }
                }
            }
        }

        public IwExtent3d GetBoundingBox()
        {
            return m_sBBox;
        }

        public void GetVoxelAddress(IwVector3d crPoint, int[] lVoxelAddress, out bool rbOutsideGrid)   // Converts a point into a 3d voxel address
        {
            // The point is first normalized to [0, 1] per axis relative to the grid box.
            IwVector3d dPoint = crPoint - m_sBBox.Min;

            IwVector3d bboxLengths = m_sBBox.DiagonalVector;
            dPoint.x /= bboxLengths.x;
            dPoint.y /= bboxLengths.y;
            dPoint.z /= bboxLengths.z;

            // The outside flag is set from the unclamped fractions, so it reports true even though
            // an address is still produced.
            rbOutsideGrid = false;
            if (dPoint.x < 0.0 || dPoint.x > 1.0)
                rbOutsideGrid = true;
            if (dPoint.y < 0.0 || dPoint.y > 1.0)
                rbOutsideGrid = true;
            if (dPoint.z < 0.0 || dPoint.z > 1.0)
                rbOutsideGrid = true;


            // Clamping maps any outside point onto the nearest face, so the returned address is
            // always a valid index.
            if (dPoint.x < 0.0)
                dPoint.x = 0.0;
            else if (dPoint.x > 1.0)
                dPoint.x = 1.0;
            if (dPoint.y < 0.0)
                dPoint.y = 0.0;
            else if (dPoint.y > 1.0)
                dPoint.y = 1.0;
            if (dPoint.z < 0.0)
                dPoint.z = 0.0;
            else if (dPoint.z > 1.0)
                dPoint.z = 1.0;
            // This keeps a point on the max face in the last voxel. For example, with 5 voxels, x
            // = 1.0 becomes 1 - 1e-12, and floor(4.99999...) = 4, not the out-of-range 5.
            if (dPoint.x > 1.0 - 1.0e-12)
                dPoint.x -= 1.0e-12;
            if (dPoint.y > 1.0 - 1.0e-12)
                dPoint.y -= 1.0e-12;
            if (dPoint.z > 1.0 - 1.0e-12)
                dPoint.z -= 1.0e-12;

            // Example: a grid spanning 0..10 in x with 5 voxels maps x = 3.7 to 0.37 * 5 = 1.85,
            // giving index 1.
            lVoxelAddress[0] = (int)System.Math.Floor(dPoint.x * m_lSize[0]);
            lVoxelAddress[1] = (int)System.Math.Floor(dPoint.y * m_lSize[1]);
            lVoxelAddress[2] = (int)System.Math.Floor(dPoint.z * m_lSize[2]);
        }

        /// <summary>
        /// The voxel box is the grid min plus address times voxel size, extended by one voxel size.
        /// For example, address 2 with size 2 and min 0 spans 4..6.
        /// </summary>
        public IwExtent3d GetVoxelBBox(int[] lVoxelAddress)
        {
            IwVector3d sMin = new IwVector3d(), sMax = new IwVector3d();

            sMin.x = m_sBBox.Min.x + lVoxelAddress[0] * m_sVoxelSize.x;
            sMin.y = m_sBBox.Min.y + lVoxelAddress[1] * m_sVoxelSize.y;
            sMin.z = m_sBBox.Min.z + lVoxelAddress[2] * m_sVoxelSize.z;

            sMax = sMin + m_sVoxelSize;

            return new IwExtent3d(sMin, sMax);
        }

        public IwVoxel GetVoxel(int[] lVoxelAddress)
        {
            return GetVoxel(lVoxelAddress[0], lVoxelAddress[1], lVoxelAddress[2]);
        }

        /// <summary>
        /// Prepares the per-ray state used by Step3DDDA. It finds where the ray enters the grid,
        /// the starting voxel, the ray length to the next boundary on each axis, and the length per
        /// voxel. rbHitsNothing is set when the ray misses the grid box or its entry point maps
        /// outside it.
        /// </summary>
        public void Setup3DDDA(IwVector3d crRayStart, IwVector3d crRayVector, out bool rbHitsNothing)
        {
            rbHitsNothing = false;

            // A near-zero direction cannot be unitized, and every later division by a direction
            // component depends on it.
            if (crRayVector.LengthSquared() < 1e-12)
            {
                IwAssert.Fails();
            }

            m_sRayVector = crRayVector;
            // After unitizing, T values are true distances along the ray, which keeps them
            // comparable with the voxel-size deltas.
            m_sRayVector.Unitize();

            m_sRayPoint = crRayStart;

            // Find the beginning point of the search
            int test;
            double temp;
            double t1;
            // When the start lies inside the grid, the starting T comes from intersecting the
            // ray's line with the start voxel's box instead of the grid box.
            if (m_sBBox.ContainsPoint3d(m_sRayPoint, 1.0e-12))
            {
                int[] rayStartVoxel = new int[3];
                bool rbOutsideGrid;
                GetVoxelAddress(m_sRayPoint, rayStartVoxel, out rbOutsideGrid);
                if (rbOutsideGrid)
                {
                    IwAssert.Fails();   // Tolerance problem?
                }

                IwExtent3d bbox = GetVoxelBBox(rayStartVoxel);
                bbox.IntersectLine(m_sRayPoint, m_sRayVector, out test, out t1, out temp);
                m_dRayT = t1;
            }
            else
            {
                // An IntersectLine result of 0 is treated as a miss of the whole grid, and the ray
                // is abandoned.
                m_sBBox.IntersectLine(m_sRayPoint, m_sRayVector, out test, out t1, out temp);
                if (test == 0)
                {
                    rbHitsNothing = true;
                    return;
                }
                m_dRayT = t1;
            }
            // The voxel is looked up slightly past the entry point, so a ray entering exactly on a
            // boundary is assigned to the voxel it is moving into.
            IwVector3d crTempPoint = m_sRayPoint + (m_dRayT + m_dVoxelTolerance) * m_sRayVector;
            m_sCurrPoss = m_sRayPoint + m_dRayT * m_sRayVector;

            // rbHitsNothing is reused as the outside flag, so a nudged point that lands outside
            // the grid also ends the setup.
            GetVoxelAddress(crTempPoint, m_lAddress, out rbHitsNothing);
            if (rbHitsNothing)
            {
                return;
            }

            IwExtent3d sCurrentVoxel = GetVoxelBBox(m_lAddress);

            // Set up X
            if (System.Math.Abs(m_sRayVector.x) < 1.0e-12) // Parallel to YZ plane, no intersections will happen
            {
                // A huge sentinel T means this axis never wins the smallest-next-T comparison in
                // Step3DDDA, and its delta is left at 0.
                m_dNextT.x = 1.7976931348623158e+307;
                m_dDeltaT.x = 0;
            }
            else if (m_sRayVector.x < 0.0)
            {
                // For a negative direction, the next crossing is the voxel's min plane. For
                // example, with the position at x = 2.3, a voxel min of 2 and dx = -1, the next T
                // is m_dRayT + 0.3.
                m_dNextT.x = m_dRayT + (sCurrentVoxel.Min.x - m_sCurrPoss.x) / m_sRayVector.x;
                m_dDeltaT.x = m_sVoxelSize.x / -m_sRayVector.x;
                m_lStepX = -1;
                m_lOutX = -1;
            }
            else // m_sRayVector.x >= 0.0
            {
                // For a positive direction, the next crossing is the voxel's max plane. For
                // example, with the position at x = 2.3, a voxel max of 3, dx = 1 and voxel size
                // 1, the next T is m_dRayT + 0.7 and the delta is 1.
                m_dNextT.x = m_dRayT + (sCurrentVoxel.Max.x - m_sCurrPoss.x) / m_sRayVector.x;
                m_dDeltaT.x = m_sVoxelSize.x / m_sRayVector.x;
                m_lStepX = 1;
                m_lOutX = m_lSize[0];
            }
            // Set up Y
            if (System.Math.Abs(m_sRayVector.y) < 1.0e-12) // Parallel to ZX plane, no intersections will happen
            {
                m_dNextT.y = 1.7976931348623158e+307;
                m_dDeltaT.y = 0;
            }
            else if (m_sRayVector.y < 0.0)
            {
                m_dNextT.y = m_dRayT + (sCurrentVoxel.Min.y - m_sCurrPoss.y) / m_sRayVector.y;
                m_dDeltaT.y = m_sVoxelSize.y / -m_sRayVector.y;
                m_lStepY = -1;
                m_lOutY = -1;
            }
            else // m_sRayVector.y >= 0.0
            {
                m_dNextT.y = m_dRayT + (sCurrentVoxel.Max.y - m_sCurrPoss.y) / m_sRayVector.y;
                m_dDeltaT.y = m_sVoxelSize.y / m_sRayVector.y;
                m_lStepY = 1;
                m_lOutY = m_lSize[1];
            }
            // Set up Z
            if (System.Math.Abs(m_sRayVector.z) < 1.0e-12) // Parallel to XY plane, no intersections will happen
            {
                m_dNextT.z = 1.7976931348623158e+307;
                m_dDeltaT.z = 0;
            }
            else if (m_sRayVector.z < 0.0)
            {
                m_dNextT.z = m_dRayT + (sCurrentVoxel.Min.z - m_sCurrPoss.z) / m_sRayVector.z;
                m_dDeltaT.z = m_sVoxelSize.z / -m_sRayVector.z;
                m_lStepZ = -1;
                m_lOutZ = -1;
            }
            else // m_sRayVector.z >= 0.0
            {
                m_dNextT.z = m_dRayT + (sCurrentVoxel.Max.z - m_sCurrPoss.z) / m_sRayVector.z;
                m_dDeltaT.z = m_sVoxelSize.z / m_sRayVector.z;
                m_lStepZ = 1;
                m_lOutZ = m_lSize[2];
            }
            // Precomputed so that each step advances the crossing point by vector addition instead
            // of re-evaluating start + T * direction.
            m_sDeltaXVec = m_sRayVector * m_dDeltaT.x;
            m_sDeltaYVec = m_sRayVector * m_dDeltaT.y;
            m_sDeltaZVec = m_sRayVector * m_dDeltaT.z;

            // Crossing points are only computed for axes with a real crossing, which avoids
            // multiplying by the sentinel.
            if (m_dNextT.x < 1.7976931348623158e+307)
                m_sNextX = m_sRayPoint + m_dNextT.x * m_sRayVector;
            if (m_dNextT.y < 1.7976931348623158e+307)
                m_sNextY = m_sRayPoint + m_dNextT.y * m_sRayVector;
            if (m_dNextT.z < 1.7976931348623158e+307)
                m_sNextZ = m_sRayPoint + m_dNextT.z * m_sRayVector;

            // A new stamp per ray, so elements marked by the previous ray are examined again.
            m_lCurrentMark++;
        }

        /// <summary>
        /// Inserts an element and its entry and exit T values at the same index of three parallel
        /// lists ordered by entry T. Equal entry values go after existing ones: with mins [1, 3, 5]
        /// and entry 3, position is 2, giving [1, 3, 3, 5].
        /// </summary>
        public static void GridElementInsertionSort(IwGridElement pElem, double dTEnter, double dTExit, IwTArray<IwGridElement> rSortedElementsInVoxel, IwTArray<double> rMinDistances, IwTArray<double> rMaxDistances)
        {
            // Starting at Size means an element with the largest entry T is appended at the end.
            int position = rMinDistances.Size;
            for (int ii = 0; ii < rMinDistances.Size; ii++)
            {
                if (dTEnter < rMinDistances[ii])
                {
                    position = ii;
                    break;
                }
            }

            rSortedElementsInVoxel.InsertAt(position, pElem);
            rMinDistances.InsertAt(position, dTEnter);
            rMaxDistances.InsertAt(position, dTExit);
        }

        //  @ Tells you when the ray has left the grid
        //    
        //  @ dMinFoundT - The smallest T value found at the current point
        //     of the ray.  We don't need to go any farther into the
        //     grid.
        //  @ rbExitedGrid - False if we stop because dMinFoundT is too short,
        //    true if we left the grid
        //  @ rSortedElementsInVoxel - Receives the elements found, sorted by
        //    the T value at which the ray enters them.
        public void Step3DDDA(double dMinFoundT, out bool rbExitedGrid, int[] lCurrentVoxel, IwTArray<IwGridElement> rSortedElementsInVoxel, IwTArray<double> rMinDistances, IwTArray<double> rMaxDistances)
        {

            // On return, m_lAddress already points to the voxel after the one whose elements were
            // returned, so the next call continues from there.
            rbExitedGrid = false;

            // The three output lists are cleared here, so callers always get only this step's
            // hits.
            rSortedElementsInVoxel.ReSet();
            rMinDistances.ReSet();
            rMaxDistances.ReSet();

            do // loop to make sure we have not got into an empty voxel
            {
                IwVoxel pVoxel = GetVoxel(m_lAddress);

                // Check if we have to expand any of the hierarchy elements
                if (pVoxel.m_pHierarchyElements != null)
                {
                    bool expanded = false;
                    IwTArray<IwHierarchyElement> elements = pVoxel.m_pHierarchyElements;

                    // Expansion can add entries, so the pass repeats until it finds no unexpanded
                    // element. Because Size is read on each pass, entries appended while looping
                    // are covered too.
                    while (!expanded)
                    {
                        expanded = true;
                        for (int l = 0; l < elements.Size; l++)
                        {
                            IwHierarchyElement pCurrNode = elements[l];
                            if (!pCurrNode.m_bHasBeenExpanded)
                            {
                                expanded = false;
                                pCurrNode.ExpandHierarchy(this);
                            }
                        }
                    }
                }

                // Give every element in this voxel a mark.  Move all those
                // marked elements with T values less than dMinFoundT into the voxel
                // with a sorted modified insertion sort.
                if (pVoxel.m_pElements != null)
                {
                    IwTArray<IwGridElement> pElements = pVoxel.m_pElements;

                    // Elements already marked for this ray were returned from an earlier voxel and
                    // are skipped, so an element spanning many voxels is reported once.
                    for (int m = 0; m < pElements.Size; m++)
                    {
                        IwGridElement pElement = pElements[m];
                        if (pElement.m_lMark != m_lCurrentMark)
                        {
                            // Check if one of the ray's closest point is within the bounding sphere. Cheaper check than the bbox check
                            IwVector3d vStartToBoundingSphereCen = pElement.m_sSphereCenter - m_sRayPoint;
                            // dT is the projection of the sphere center onto the infinite ray
                            // line. If the nearest line point is farther from the center than the
                            // radius, the box cannot be hit and the exact box test is skipped.
                            double dT = vStartToBoundingSphereCen.Dot(m_sRayVector);
                            IwVector3d vClosestPointToSphereCen = (m_sRayPoint + dT * m_sRayVector) - pElement.m_sSphereCenter;
                            if (vClosestPointToSphereCen.LengthSquared() > pElement.m_dSphereRadius * pElement.m_dSphereRadius)
                            {
                                continue;
                            }

                            int found;
                            double dTEnter, dTExit;
                            pElement.m_sBBox.IntersectLine(m_sRayPoint, m_sRayVector,
                                           out found, out dTEnter, out dTExit);
                            // A hit is kept only if the box is crossed, its exit is not behind the
                            // ray start beyond 1e-12, and its entry is no farther than dMinFoundT,
                            // since a hit beyond an already found T cannot be closer.
                            if (found != 0 && !(dTExit < -1.0e-12) && !(dTEnter > dMinFoundT))
                            {
                                // Only accepted elements are marked; ones rejected here stay
                                // unmarked and are retested in later voxels, where dMinFoundT may
                                // differ.
                                pElement.m_lMark = m_lCurrentMark;    // Mark it with the current time

                                GridElementInsertionSort(pElement, dTEnter, dTExit, rSortedElementsInVoxel, rMinDistances, rMaxDistances);
                            }
                        }
                    }
                }

                // Update and move the pointer to the next voxel
                if (m_dNextT.x < m_dNextT.y && m_dNextT.x < m_dNextT.z)
                {
                    // The axis with the smallest next T is crossed first. For next T values (2,
                    // 1.5, 3), y is chosen; on an x/y tie, x loses and the y-versus-z branch
                    // decides.
                    m_lAddress[0] += m_lStepX;
                    if (m_lAddress[0] == m_lOutX)
                    {
                        rbExitedGrid = true;
                        return;
                    }

                    // The ray T and position jump to the crossed boundary, and that axis's next
                    // crossing moves one voxel length further.
                    m_dRayT = m_dNextT.x;
                    m_dNextT.x += m_dDeltaT.x;
                    m_sCurrPoss = m_sNextX;
                    m_sNextX += m_sDeltaXVec;

                }
                else if (m_dNextT.y < m_dNextT.z)
                {
                    // Leaving through the exit index returns with whatever elements the last voxel
                    // gave, possibly none, and rbExitedGrid tells the caller to stop.
                    m_lAddress[1] += m_lStepY;
                    if (m_lAddress[1] == m_lOutY)
                    {
                        rbExitedGrid = true;
                        return;
                    }

                    m_dRayT = m_dNextT.y;
                    m_dNextT.y += m_dDeltaT.y;
                    m_sCurrPoss = m_sNextY;
                    m_sNextY += m_sDeltaYVec;
                }
                else
                {
                    m_lAddress[2] += m_lStepZ;
                    if (m_lAddress[2] == m_lOutZ)
                    {
                        rbExitedGrid = true;
                        return;
                    }

                    m_dRayT = m_dNextT.z;
                    m_dNextT.z += m_dDeltaT.z;
                    m_sCurrPoss = m_sNextZ;
                    m_sNextZ += m_sDeltaZVec;
                }
            }
            while (rSortedElementsInVoxel.Size <= 0); // Not done: but still nothing to intersect;
        }

        /// <summary>
        /// Draws the min corner and the diagonal vector for every voxel whose element list is
        /// non-empty, skipping voxels that hold only hierarchy elements.
        /// </summary>
        public void Draw()
        {
            int[] current_voxel = new int[3];

            for (int x_index = 0; x_index < m_lSize[0]; x_index++)
            {
                for (int y_index = 0; y_index < m_lSize[1]; y_index++)
                {
                    for (int z_index = 0; z_index < m_lSize[2]; z_index++)
                    {
                        current_voxel[0] = x_index;
                        current_voxel[1] = y_index;
                        current_voxel[2] = z_index;
                        IwVoxel pVoxel = GetVoxel(current_voxel);

                        if (pVoxel.m_pElements == null)
                            continue;
                        if (pVoxel.m_pElements.Size == 0)
                            continue;

                        // Draw a bbox
                        IwExtent3d sBBox = GetVoxelBBox(current_voxel);
                        IwVector3d p1 = sBBox.Min;
                        IwVector3d p2 = sBBox.DiagonalVector;

                        // p2 is drawn from p1, so the pair shows the voxel's diagonal.
                        p1.Draw();
                        p2.Draw(p1);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the box of a single voxel through the extent's own Draw.
        /// </summary>
        public void DrawVoxel(int[] lVoxelAddress)
        {
            IwExtent3d sBBox = GetVoxelBBox(lVoxelAddress);
            sBBox.Draw();
        }
    }

    /// <summary>
    /// One grid cell with two lists: grid elements ready for ray tests, and hierarchy elements
    /// waiting to be expanded. Both stay null until the first insert.
    /// </summary>
    public class IwVoxel
    {
        // Arrays of things
        public IwTArray<IwHierarchyElement> m_pHierarchyElements;
        public IwTArray<IwGridElement> m_pElements;

        public IwVoxel()
        {

        }

        /// <summary>
        /// Resets both lists to null; pGrid is not read.
        /// </summary>
        public void    Init(IwGrid pGrid)
        {
            m_pElements = null;
            m_pHierarchyElements = null;
        }
    }

    /// <summary>
    /// Hierarchy element backed by a surface cache: when first reached, it builds the cache tree
    /// and registers its leaf nodes in the grid.
    /// </summary>
    public class IwSurfaceHierarchyElement : IwHierarchyElement
    {
        public IwSurface m_pSurface;
        public IwSurfaceCacheRef m_pSurfaceCache;

        public IwSurfaceHierarchyElement(IwSurface pSurface, IwSurfaceCacheRef pSurfaceCache, double dExpansionTolerance)
            : base(dExpansionTolerance)
        {
            m_pSurface = pSurface;
            m_pSurfaceCache = pSurfaceCache;
        }

        /// <summary>
        /// Sets the expanded flag before doing any work, so the loop in Step3DDDA sees this element
        /// as done even while its leaves are being added to the grid.
        /// </summary>
        public override void ExpandHierarchy(IwGrid pGrid)
        {
            m_bHasBeenExpanded = true;

            m_pSurfaceCache.BuildTree();

            // Now, go through every leaf node of the surface cache, store the ptr to the
            // surface cache in the element, add a pointer to the grid element in the voxel
            // structure
            IwTreeRef<int> pTree = m_pSurfaceCache.Tree;

            // Walks every leaf in order; -1 marks the end of the leaf chain and also a missing
            // child.
            int lNode = pTree.GetFirstLeafNode();
            while (lNode != -1)
            {
                int lChildNode = pTree.GetChild1OfNode(lNode);
                if (lChildNode != -1)
                {
                    // A leaf whose first child carries BezierSurface aux data is skipped and not
                    // added to the grid.
                    if (pTree.GetNodeAuxDataType(lChildNode) == IwAuxDataType.BezierSurface)
                    {
                        lNode = pTree.GetNextLeafNode(lNode);
                        continue;
                    }
                }

                // The node's data indexes the cache's aux manager, whose entry gives the patch
                // index and the node's inside/outside class.
                int lAuxIndex = pTree.GetNodeData(lNode);
                IwAuxDataRef pAuxData = m_pSurfaceCache.m_sAuxMgr[lAuxIndex];

                IwPatchRef lPatch = m_pSurfaceCache.GetNodePatch(pAuxData.m_lPatchIndex);

                // Add this element to a voxel
                if (pAuxData.m_eNodeClass != IwNodeClassType.Outside)
                {
                    // Non-Outside leaves are added as tree plus node index, with their box padded
                    // by this element's tolerance.
                    IwExtent3d sBBox = pTree.GetNodeBBox(lNode);
                    sBBox.ExpandAbsolute(m_dExpansionTolerance);
                    pGrid.AddElement(pTree, lNode, sBBox);

                    IwAssert.NotNull(lPatch);
                }
                lNode = pTree.GetNextLeafNode(lNode);
            }
        }
    }

    /// <summary>
    /// Base for lazily expanded grid content: it is registered in voxels by AddHierarchyElement and
    /// expanded by Step3DDDA on first contact.
    /// </summary>
    public abstract class IwHierarchyElement : IwAObject
    {
        // This variable is so that the ray does not have to check if all of its
        // ancestors have been expanded
        public bool m_bHasBeenExpanded;
        public double m_dExpansionTolerance;
        /// <summary>
        /// Grid element owned by this hierarchy element and filled in by AddHierarchyElement.
        /// </summary>
        public IwGridElement m_vGridElement = new IwGridElement();

        public bool m_bExpandable = true;

        public abstract void ExpandHierarchy(IwGrid pGrid);

        public IwHierarchyElement(double dExpansionTolerance)
        {
            m_dExpansionTolerance = dExpansionTolerance;
        }
    }

    /// <summary>
    /// Per-element record stored in voxels: cached box and bounding sphere for quick ray rejection,
    /// the payload, and the ray mark.
    /// </summary>
    public class IwGridElement
    {
        /// <summary>
        /// Starts at 0, while Setup3DDDA raises the grid's mark to at least 1 before any step, so a
        /// new element never looks already visited.
        /// </summary>
        public int m_lMark;
        public IwVector3d m_sSphereCenter;
        public double m_dSphereRadius;
        public IwExtent3d m_sBBox;
        public object m_pElement;
        /// <summary>
        /// Tree node index for tree-based elements; it stays -1 for elements added as plain
        /// objects.
        /// </summary>
        public int m_nodeIndex;

        public IwGridElement()
        {
            Init();
        }

        public void Init()
        {
            // Init is also called again by AddElement and AddElementToVoxel, which resets the mark
            // and sphere before new values are written.
            m_nodeIndex = -1;
            m_lMark = 0;
            m_sSphereCenter = new IwVector3d(0.0, 0.0, 0.0);
            m_dSphereRadius = 0.0;
        }

        public object GetElement()
        {
            return m_pElement;
        }
    }
}
