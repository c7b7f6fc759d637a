using System;
using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Performance
{
	#region Grid2D Members
	/// @brief <tt>Grid2D</tt> manages a 2D grid of voxels.
	/// 
	/// Grid2D supports 2D DDA algorithm to find voxel intersections with a ray.
	public class Grid2D<TYPE> : IwAObject
	{

		public IwExtent2d m_sBBox;				// Mathematical extents of the Grid2D.
		public int m_numberXElements;			// Number of voxels in the grid along X axis.
		public int m_numberYElements;			// Number of voxels in the grid along Y axis.
		public IwVector2d m_voxelSize;			// Size of each voxel.
		public double m_voxelTolerance;			// Small tolerance used to step inside a voxel along the ray.


		// 2D Voxels. Each value has any pointers, or objects.
		public TYPE[,] m_voxels;				// Each value corresponded to 2D Voxel at a time.

		// DDA Members
		public IwVector2d m_rayPoint;			// Ray point.
		public IwVector2d m_rayVector;			// Ray vector.
		public IwIntVector2d m_currentVoxelAddressDDA;	// Voxel address computed via the DDA.
		public double m_rayParameterDDA;		// Ray parameter computed via the DDA.
		public IwVector2d m_currPossDDA;		// Current position of the DDA(not the same as RayPoint in most cases).
		public IwVector2d m_nextParameterDDA;	// Ray's next parameter.
		public IwVector2d m_deltaParameterDDA;	// Ray's delta parameter.
		public IwVector2d m_deltaXVec;			// Ray's vector from one voxel walls to the other.
		public IwVector2d m_celtaYVec;			// Ray's vector from one voxel walls to the other.
		public IwVector2d m_nextX;				// Ray's next possition = rayPoint + nextParameter (only if nextParameter isn't rayInfinity).
		public IwVector2d m_nextY;				// Ray's next possition = rayPoint + nextParameter (only if nextParameter isn't rayInfinity).
		public int m_stepX;						// X step (either +1 or -1) along the ray.
		public int m_stepY;						// Y step (either +1 or -1) along the ray.
		public int m_exitingX;					// Exiting "x" address value from the grid  on the DDA line.
		public int m_exitingY;					// Exiting "Y" address value from the grid  on the DDA line.

		#region Constructor
		/// <summary> Constructs a voxel grid. </summary>
		/// <param name="crGridBBox"> 2d bounding box of whole grid. </param>
		/// <param name="numberXElements"> number of elements in x dimension. </param>
		/// <param name="numberYElements"> number of elements in y dimension. </param>
		public Grid2D(IwExtent2d crGridBBox, int numberXElements, int numberYElements)
		{
			m_sBBox = crGridBBox;
			m_numberXElements = numberXElements;
			m_numberYElements = numberYElements;
			m_voxelSize = crGridBBox.DiagonalVector; // (Size.x, Size.y);
			m_voxelSize.x = m_voxelSize.x / numberXElements;
			m_voxelSize.y = m_voxelSize.y / numberYElements;
			// Tolerance grows with the largest voxel side, e.g. a side of 99 gives 1e-6 * 100 /
			// 100 = 1e-6.
			m_voxelTolerance = 1e-6 * (1 + m_voxelSize.MaxDimension) / 100;

			// allocate memory to all voxels
			m_voxels = new TYPE[numberXElements, numberYElements];

		}
		#endregion Constructor

		#region Functions - Maping BBox Position to their respected voxels.
		/// <summary> Given a point within the grid's bounding box, find its containing voxel's address.
		/// If voxel address is out of voxel array's range, problems will occur. </summary>
		/// <param name="crPoint"> a point within the grid's bounding box. </param>
		/// <returns> VoxelAddress with XY max and min range. </returns>
		public IwIntVector2d GetVoxelAddress(IwVector2d crPoint)
		{
			IwVector2d tmopoint = crPoint - m_sBBox.Min;
			IwVector2d tmovec = m_sBBox.DiagonalVector;
			tmopoint.x /= tmovec.x;
			tmopoint.y /= tmovec.y;

			//Check that point is within grid.
			if (tmopoint.x < 0)
				tmopoint.x = 0;
			else if (tmopoint.x > 1)
				tmopoint.x = 1;

			if (tmopoint.y < 0)
				tmopoint.y = 0;
			else if (tmopoint.y > 1)
				tmopoint.y = 1;

			// A point on the max edge normalises to 1 and would floor to numberXElements, one past
			// the last index; nudging below 1 maps it to the last voxel instead.
			if (tmopoint.x > (1 - 1e-12))
				tmopoint.x -= 1e-12;
			if (tmopoint.y > (1 - 1e-12))
				tmopoint.y -= 1e-12;

			// Normalised 0.5 with 10 voxels gives index 5; the clamp above keeps results within
			// 0..count-1.
			return new IwIntVector2d((int)Math.Floor(tmopoint.x * m_numberXElements), (int)Math.Floor(tmopoint.y * m_numberYElements));
		}

		/// <summary> Given a point within the grid's bounding box, find it's containing voxel address - checking for out-of-grid points. </summary>
		/// <param name="crPoint"> a point within the grid's bounding box. </param>
		/// <param name="rbOutsideGrid"> returning true if input position value is outside of the grid. </param>
		/// <returns> VoxelAddress with XY max and min range. </returns>
		public IwIntVector2d GetVoxelAddress(IwVector2d crPoint, out bool rbOutsideGrid)
		{
			// Computed through a 3D vector; only x and y are used.
			IwVector3d tmopoint = (IwVector3d)(crPoint - m_sBBox.Min);
			IwVector3d tmovec = (IwVector3d)m_sBBox.DiagonalVector;
			tmopoint.x /= tmovec.x;
			tmopoint.y /= tmovec.y;

			//Check that point is within grid.
			rbOutsideGrid = false;
			// The outside flag is set before clamping, so callers learn a point was off-grid even
			// though a clamped, in-range address is still returned.
			if (tmopoint.x < 0 || tmopoint.x > 1)
				rbOutsideGrid = true;
			if (tmopoint.y < 0 || tmopoint.y > 1)
				rbOutsideGrid = true;


			if (tmopoint.x < 0)
				tmopoint.x = 0;
			else if (tmopoint.x > 1)
				tmopoint.x = 1;

			if (tmopoint.y < 0)
				tmopoint.y = 0;
			else if (tmopoint.y > 1)
				tmopoint.y = 1;

			if (tmopoint.x > (1 - 1e-12))
				tmopoint.x -= 1e-12;
			if (tmopoint.y > (1 - 1e-12))
				tmopoint.y -= 1e-12;

			return new IwIntVector2d((int)Math.Floor(tmopoint.x * m_numberXElements), (int)Math.Floor(tmopoint.y * m_numberYElements));
		}

		/// <summary> Given an addressOfVoxel in the grid, return the voxel's bounding box in grid local coordinates. </summary>
		/// <param name="addressOfVoxel"> Input position of voxel within the grid's bounding box. </param>
		/// <returns> 2d extents of the voxel <tt>addressOfVoxel</tt> in grid-local coordinates. </returns>
		public IwExtent2d GetVoxelBBox(IwIntVector2d addressOfVoxel)
		{
			IwVector2d min = new IwVector2d();
			IwVector2d max = new IwVector2d();

			var va = m_sBBox.Min;

			// Voxel minimum is grid min plus index times voxel size, e.g. min 0, size 2.5, index 3
			// gives 7.5.
			min.x = va.x + addressOfVoxel.x * m_voxelSize.x;
			min.y = va.y + addressOfVoxel.y * m_voxelSize.y;
			max = min + m_voxelSize;

			return new IwExtent2d(min, max);
		}
		#endregion Functions

		#region Functions - 2D DDA algorithm is based off this, function by function.
		/// <summary> Given a ray (2D vector), an entry and an exit parameter on the ray,
		/// we determine which voxels the ray passes through. For every voxel we consider,
		/// we are supposed to run the callback function. </summary>
		/// <param name="crRayStart"> a point in global coordinates. </param>
		/// <param name="crRayVector"> a 2-d vector. </param>
		/// <param name="rbHitsNothing"> on exit, flag is set to true when there are no voxel along the ray. </param>
		public void Setup2DDDA(IwVector2d crRayStart, IwVector2d crRayVector, out bool rbHitsNothing)
		{
			rbHitsNothing = false;

			// A near-zero direction cannot be unitised, so it is asserted against before Unitize.
			if (crRayVector.LengthSquared() < 1e-12)
				IwAssert.Fails();	// "Zero length vector";
			m_rayVector = crRayVector;
			// Ray parameters below are distances along the unit vector, so the step deltas are in
			// the same length units as the grid.
			m_rayVector.Unitize();
			m_rayPoint = crRayStart;

			// intersect ray against grid's bounding box and get interval / before finding voxels:
			int numResultsIntersect;
			double entryParam, exitParam;

			// new addition : in case the point is contained in the bounding box.
			if (m_sBBox.ContainsPoint2d(m_rayPoint, 1e-12))
			{
				bool bOutside;
				IwIntVector2d pointsVoxel = GetVoxelAddress(m_rayPoint, out bOutside);
				if (bOutside)
					IwAssert.Fails();
				// For a start point inside the grid, the entry parameter comes from the containing
				// voxel's box, not the grid box.
				GetVoxelBBox(pointsVoxel).IntersectLine(m_rayPoint, m_rayVector, out numResultsIntersect, out entryParam, out exitParam);
				m_rayParameterDDA = entryParam;
			}
			else
			{
				// Starting outside, the walk begins where the ray enters the grid box; no
				// intersection means no voxels.
				m_sBBox.IntersectLine(m_rayPoint, m_rayVector, out numResultsIntersect, out entryParam, out exitParam);
				if (numResultsIntersect == 0)
				{
					rbHitsNothing = true;
					return;
				}
				m_rayParameterDDA = entryParam;
			}

			// Found start voxel.
			IwVector2d voxelpos = m_rayPoint + (m_rayParameterDDA + m_voxelTolerance) * m_rayVector;
			m_currPossDDA = m_rayPoint + m_rayParameterDDA * m_rayVector;

			bool bExitedGrid;

			m_currentVoxelAddressDDA = GetVoxelAddress(voxelpos, out bExitedGrid);
			// The probe landing off-grid means the ray only grazes the box, which is reported as
			// hitting nothing.
			if (bExitedGrid)
			{
				rbHitsNothing = true;
				return;
			}
			// start voxel found.

			// set up 2d DDA
			IwExtent2d crBoundingBox = GetVoxelBBox(m_currentVoxelAddressDDA);

			// An axis the ray barely moves along gets a huge next parameter, so Step2DDDA never
			// picks that axis.
			if (Math.Abs(m_rayVector.x) < 1e-12)
			{
				m_nextParameterDDA.x = 1.7976931348623158e+307;
				m_deltaParameterDDA.x = 0;
			}
			else if (m_rayVector.x < 0)
			{
				// Moving toward smaller x, the next wall crossed is this voxel's min side.
				m_nextParameterDDA.x = m_rayParameterDDA + (crBoundingBox.Min.x - m_currPossDDA.x) / m_rayVector.x;
				// Delta is the parameter distance to cross one whole voxel, e.g. width 2 at |x|
				// 0.5 gives 4.
				m_deltaParameterDDA.x = m_voxelSize.x / -m_rayVector.x;
				m_stepX = -1;
				// Stepping down, leaving the grid shows as index -1; stepping up, as the element
				// count.
				m_exitingX = -1;
			}
			else
			{
				m_nextParameterDDA.x = m_rayParameterDDA + (crBoundingBox.Max.x - m_currPossDDA.x) / m_rayVector.x;
				m_deltaParameterDDA.x = m_voxelSize.x / m_rayVector.x;
				m_stepX = 1;
				m_exitingX = m_numberXElements;
			}

			if (Math.Abs(m_rayVector.y) < 1e-12)
			{
				m_nextParameterDDA.y = 1.7976931348623158e+307;
				m_deltaParameterDDA.y = 0;
			}
			else if (m_rayVector.y < 0)
			{
				m_nextParameterDDA.y = m_rayParameterDDA + (crBoundingBox.Min.y - m_currPossDDA.y) / m_rayVector.y;
				m_deltaParameterDDA.y = m_voxelSize.y / -m_rayVector.y;
				m_stepY = -1;
				m_exitingY = -1;
			}
			else
			{
				m_nextParameterDDA.y = m_rayParameterDDA + (crBoundingBox.Max.y - m_currPossDDA.y) / m_rayVector.y;
				m_deltaParameterDDA.y = m_voxelSize.y / m_rayVector.y;
				m_stepY = 1;
				m_exitingY = m_numberYElements;
			}

			m_deltaXVec = m_rayVector * m_deltaParameterDDA.x;
			m_celtaYVec = m_rayVector * m_deltaParameterDDA.y;
			// Next crossing points are only computed for axes the ray actually moves along.
			if (m_nextParameterDDA.x < 1.7976931348623158e+307)
				m_nextX = m_rayPoint + m_nextParameterDDA.x * m_rayVector;
			if (m_nextParameterDDA.y < 1.7976931348623158e+307)
				m_nextY = m_rayPoint + m_nextParameterDDA.y * m_rayVector;
		}

		/// <summary> Step to the next voxel. Dont forget to setup before using this. </summary>
		/// <param name="rbExitedGrid"> flag for whether going through the voxel cell made it go off grid. </param>
		public void Step2DDDA(out bool rbExitedGrid)
		{
			rbExitedGrid = false;
			// Whichever wall is reached first, at the smaller parameter, decides the axis to step;
			// ties go to y.
			if (m_nextParameterDDA.x < m_nextParameterDDA.y)
			{
				m_currentVoxelAddressDDA.x += m_stepX;
				// Exit is checked before the parameters advance, so after an exit the state still
				// describes the last voxel inside.
				if (m_currentVoxelAddressDDA.x == m_exitingX)
				{
					rbExitedGrid = true;
					return;
				}
				m_rayParameterDDA = m_nextParameterDDA.x;
				m_nextParameterDDA.x += m_deltaParameterDDA.x;
				// Position advances by a fixed vector per crossing rather than being recomputed
				// from the parameter.
				m_currPossDDA = m_nextX;
				m_nextX += m_deltaXVec;
			}
			else
			{
				m_currentVoxelAddressDDA.y += m_stepY;
				if (m_currentVoxelAddressDDA.y == m_exitingY)
				{
					rbExitedGrid = true;
					return;
				}
				m_rayParameterDDA = m_nextParameterDDA.y;
				m_nextParameterDDA.y += m_deltaParameterDDA.y;
				m_currPossDDA = m_nextY;
				m_nextY += m_celtaYVec;
			}
		}
		#endregion Functions
	}
	#endregion Grid2D Members
}
