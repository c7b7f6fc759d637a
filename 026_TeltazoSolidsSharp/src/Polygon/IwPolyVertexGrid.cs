/*
 * Builds a two-dimensional array of poly vertices for a surface patch and turns it into quad poly
 * faces of a poly brep. A constructor first fills an IwPointGrid with points, and sizes Vertices
 * to match with every slot null. The sampled constructor also fills normals, UVs and closed-seam
 * flags. Callers may then place vertices shared with neighbouring grids through
 * InsertSharedVertices. CreatePolyVertices fills only the slots still null, reusing one vertex
 * along degenerate sides and across closed seams. CreateFacesFromVertexGrid then makes one quad
 * per cell and attaches each corner's UV and normal to that quad's edges.
 */
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Polygon
{ 
	public class IwPolyVertexGrid : IwAObject
	{
        /// <summary>
        /// Point samples, plus normals, UVs and seam and degeneracy flags where they were set, read
        /// by CreatePolyVertices and CreateFacesFromVertexGrid.
        /// </summary>
        private IwPointGrid m_pPointGrid;
        /// <summary>
        /// Has the same shape as the point grid; a null slot means no vertex has been assigned
        /// there yet.
        /// </summary>
        private IwPolyVertex[,] m_rVertices;
        private IwPolyBrep m_pPolyBrep;

		/// <summary>
		/// Takes a prepared point grid as it is; for example, a 3 by 4 grid of points gives 12 null
		/// vertex slots.
		/// </summary>
		public IwPolyVertexGrid(IwPolyBrep polyBrep, IwPointGrid pointGrid)
		{
			int numRows = pointGrid.Points.GetLength(0);
			int numCols = pointGrid.Points.GetLength(1);

			Vertices = new IwPolyVertex[numRows, numCols];
			PointGrid = pointGrid;
			PolyBrep = polyBrep;
		}
        /// <summary>
        /// Builds a 2 by 5 grid. Row 0 holds a box around the surface's section at normalized u 0
        /// and row 1 a box at u 1; each row lists the four box corners and then repeats the first
        /// corner to close the ring.
        /// </summary>
        public IwPolyVertexGrid(IwPolyBrep polyBrep, IwSurface surface, int numSections)
        {
            PolyBrep = polyBrep;
            IwExtent2d rSurfDomain = surface.NaturalUVDomain;
            
            IwPointGrid pPointGrid = new IwPointGrid(2, 5);

            
            IwVector3d vNormalUMin, vNormalUMax;
            IwVector3d vFaceNormal;
            // The boxes are oriented by the sum of the surface normals at the domain's (0,0) and
            // (1,1) corners, unitized.
            surface.EvaluateNormal(rSurfDomain.Evaluate(0.0, 0.0), true, true, out vNormalUMin);
            surface.EvaluateNormal(rSurfDomain.Evaluate(1.0, 1.0), true, true, out vNormalUMax);
            vFaceNormal = vNormalUMin + vNormalUMax;
            vFaceNormal.Unitize();

           
            const double uParamNormalized = 0.0;
            IwVector3d[] corners = CreateBoxPointsAtParameter(surface, uParamNormalized, vFaceNormal);
            pPointGrid.Points[0, 0] = corners[0];   
            pPointGrid.Points[0, 1] = corners[1];   // border (1)
            pPointGrid.Points[0, 2] = corners[2];   // diagonal
            pPointGrid.Points[0, 3] = corners[3];   // border (2)
            // Column 4 repeats corner 0. With TopBottomClosedSeam set below, CreatePolyVertices
            // gives columns 0 and 4 one shared vertex.
            pPointGrid.Points[0, 4] = corners[0];   

            IwVector3d[] corners2 = CreateBoxPointsAtParameter(surface, 1.0, vFaceNormal);
            pPointGrid.Points[1, 0] = corners2[0];   
            pPointGrid.Points[1, 1] = corners2[1];   // border (1)
            pPointGrid.Points[1, 2] = corners2[2];   // diagonal
            pPointGrid.Points[1, 3] = corners2[3];   // border (2)
            pPointGrid.Points[1, 4] = corners2[0];   

            pPointGrid.LeftRightClosedSeam = false;
            pPointGrid.TopBottomClosedSeam = true;

            PointGrid = pPointGrid;
            // Only Points and the seam flags are assigned here. CreateFacesFromVertexGrid reads
            // UVs and Normals, which this constructor does not set.
            Vertices = new IwPolyVertex[2, 5];
        }
        /// <summary>
        /// Samples the surface at (numRows+1) by (numCols+1) evenly spaced normalized parameters
        /// with both ends included; for example, numRows 4 gives u fractions 0, 0.25, 0.5, 0.75 and
        /// 1.
        /// </summary>
        public IwPolyVertexGrid(IwPolyBrep polyBrep, IwSurface surface, int numRows, int numCols, double offSetAngle = 0.0)
        {
            IwPointGrid pPointGrid = new IwPointGrid(numRows + 1, numCols + 1);

            PolyBrep = polyBrep;

            IwExtent2d rSurfDomain = surface.NaturalUVDomain;      
           
            for (int uParam = 0; uParam <= numRows; uParam++)
            {
                for (int vParam = 0; vParam <= numCols; vParam++)
                {
                    double uParamNormalized = (uParam * 1.0) / numRows;
                    double vParamNormalized = (vParam * 1.0) / numCols;
                    IwVector2d uv = rSurfDomain.Evaluate(uParamNormalized, vParamNormalized);

                    // The offset is added in surface parameter units after mapping into the
                    // domain. It shifts the evaluated point and normal but not the normalized UV
                    // stored below.
                    uv.y += offSetAngle;

                    IwVector3d vPoint;
                    surface.EvaluatePoint(uv, out vPoint);
                    pPointGrid.Points[uParam, vParam] = vPoint;

                    IwVector3d vNormal;
                    surface.EvaluateNormal(uv, true, true, out vNormal);
                    pPointGrid.Normals[uParam, vParam] = vNormal;

                    // UVs keep the normalized fractions, not the domain values.
                    pPointGrid.UVs[uParam, vParam] = new IwVector2d(uParamNormalized, vParamNormalized);
                }
            }

            // The seam flags follow the surface's closure over its natural domain, and they decide
            // which opposite edge slots CreatePolyVertices merges.
            if (surface.IsClosed(rSurfDomain, IwSrfParamType.UDirection))
            {    
                pPointGrid.LeftRightClosedSeam = true;
            }
            else
            {
                pPointGrid.LeftRightClosedSeam = false;
            }

            if (surface.IsClosed(rSurfDomain, IwSrfParamType.VDirection))
            {
                pPointGrid.TopBottomClosedSeam = true;
            }
            else
            {
                pPointGrid.TopBottomClosedSeam = false;
            }

            PointGrid = pPointGrid;
            Vertices = new IwPolyVertex[numRows + 1, numCols + 1];
        }

        protected IwPointGrid PointGrid { get { return m_pPointGrid; } set { m_pPointGrid = value; } }

		public IwPolyVertex[,] Vertices { get { return m_rVertices; } set { m_rVertices = value; } }

		public IwPolyBrep PolyBrep { get { return m_pPolyBrep; } set { m_pPolyBrep = value; } }        

        /// <summary>
        /// Returns four points in a plane that bound one u-section of the surface. It fits a plane
        /// through four samples, projects 200 section samples onto that plane, enlarges their UV
        /// extents and evaluates the extents' corners.
        /// </summary>
        public IwVector3d[] CreateBoxPointsAtParameter(IwSurface surface, double uParamNormalized, IwVector3d majorDirection)
        {
            var numSections = 200.0;

            //: create specific plane using four points at corners of UV grid linaer boundry 
            IwVector3d vFirst, vSecond, vThird, vFourth;
            var rSurfDomain = surface.NaturalUVDomain;
            // Samples at v fractions 0, 0.25, 0.5 and 0.75; their mean is the plane origin.
            surface.EvaluatePoint(rSurfDomain.Evaluate(uParamNormalized, 0.0), out vFirst);
            surface.EvaluatePoint(rSurfDomain.Evaluate(uParamNormalized, 0.25), out vSecond);
            surface.EvaluatePoint(rSurfDomain.Evaluate(uParamNormalized, 0.5), out vThird);
            surface.EvaluatePoint(rSurfDomain.Evaluate(uParamNormalized, 0.75), out vFourth);

            IwVector3d vOrigin = (vFirst + vSecond + vThird + vFourth) / 4.0;

            var distanceOne = vSecond.DistanceBetween(vFourth);
            var distanceTwo = vFirst.DistanceBetween(vThird);

            //: upsize
            var directionOne = vThird - vFirst;
            IwVector3d vOriginDistant = vFirst + (1.044 * directionOne);

            var directionTwo = vSecond - vFirst;
            // The normal is built from the chords first-to-third and first-to-second.
            // MakeUnitOrthoVectors with majorDirection then gives axes B and C, which span the
            // plane.
            var vNormal = directionOne * directionTwo;
            vNormal.Unitize();

            IwVector3d vMajorUnitOrthoA, vMajorUnitOrthoB, vMajorUnitOrthoC;
            vNormal.MakeUnitOrthoVectors(majorDirection, out vMajorUnitOrthoA, out vMajorUnitOrthoB, out vMajorUnitOrthoC);

            IwExtent2d dOffsetExtentsDomain = new IwExtent2d(new IwVector2d(-1234567.0, -1234567.0), new IwVector2d(1234567.0, 1234567.0));
            IwBSPlane pPlane = new IwBSPlane(vOrigin, vMajorUnitOrthoB, vMajorUnitOrthoC, new IwVector2d(1.0,1.0), dOffsetExtentsDomain);
           
            //: project all points and expand accordingly tight
            IwExtent2d PlaneUVExtents = new IwExtent2d();
            // The extents start from Init and then grow with each AddPoint2d in the loop.
            PlaneUVExtents.Init();

            // The local numSections is 200, so i runs 0 to 199 and the v fractions are 0, 0.005,
            // and so on up to 0.995.
            for (int i = 0; i < numSections; i++)
            {
                IwVector3d evalPointOnSurface;
                double sectionParamNormalized = (i * 1.0) / (numSections);
                surface.EvaluatePoint(rSurfDomain.Evaluate(uParamNormalized, sectionParamNormalized), out evalPointOnSurface);

                IwVector2d resultOut;
                pPlane.ProjectPointToUVDomain(evalPointOnSurface, out resultOut);

                PlaneUVExtents.AddPoint2d(resultOut);

            }

            double expansionDouble = 0.087;
            // Enlarges the fitted extents by the relative factor 0.087, so the box encloses the
            // projected section with a margin.
            PlaneUVExtents.ExpandRelative(expansionDouble);

            //: expand accordingly based out corners 
            IwVector3d pCorner1, pCorner2, pCorner3, pCorner4;
            // The corners are read at extent fractions (0,0), (1,0), (1,1) and (0,1). Consecutive
            // entries are therefore adjacent rectangle corners, and entries 0 and 2 lie on a
            // diagonal.
            pPlane.EvaluatePoint(PlaneUVExtents.Evaluate(0.0, 0.0), out pCorner1);
            pPlane.EvaluatePoint(PlaneUVExtents.Evaluate(1.0, 0.0), out pCorner2);
            pPlane.EvaluatePoint(PlaneUVExtents.Evaluate(1.0, 1.0), out pCorner3);
            pPlane.EvaluatePoint(PlaneUVExtents.Evaluate(0.0, 1.0), out pCorner4);

            IwVector3d[] returnValues = { pCorner1, pCorner2, pCorner3, pCorner4 };

            return returnValues;
        }
        /// <summary>
        /// Length of the first index of Vertices. CreateFacesFromVertexGrid and FlipOrientation
        /// also count columns along this index.
        /// </summary>
        public int GridNumberColumns
        {
            get
            {
                return Vertices.GetLength(0);
            }
        }

        /// <summary>
        /// Length of the second index of Vertices.
        /// </summary>
        public int GridNumberRows
        {
            get
            {
                return Vertices.GetLength(1);
            }
        }

        /// <summary>
        /// Copies one side of Vertices into a new array. Top is the last second index, Bottom the
        /// first second index, Left the first first index and Right the last first index. With
        /// rotate the order is reversed; for example, with 3 columns, Top puts Vertices[0, last] at
        /// position 2. An enum value that matches no case returns null.
        /// </summary>
        public IwPolyVertex[] GetSidePolyVertices(IwSelectGridSideType eSelectGridSideType, Boolean rotate) // rotate to ccw
        {
            IwPolyVertex[] returnArray = null;

            int numColumns = GridNumberColumns;
            int numRows = GridNumberRows;

            if (!rotate)
            {
                switch (eSelectGridSideType)
                {
                    case IwSelectGridSideType.TopSide:

                        returnArray = new IwPolyVertex[numColumns];
                        for (int i = 0; i < numColumns; i++) { returnArray[i] = Vertices[i, numRows - 1]; }
                        break;

                    case IwSelectGridSideType.BottomSide:

                        returnArray = new IwPolyVertex[numColumns];
                        for (int i = 0; i < numColumns; i++) { returnArray[i] = Vertices[i, 0]; }
                        break;

                    case IwSelectGridSideType.LeftSide:

                        returnArray = new IwPolyVertex[numRows];
                        for (int i = 0; i < numRows; i++) { returnArray[i] = Vertices[0, i]; }
                        break;

                    case IwSelectGridSideType.RightSide:

                        returnArray = new IwPolyVertex[numRows];
                        for (int i = 0; i < numRows; i++) { returnArray[i] = Vertices[numColumns - 1, i]; }
                        break;
                }
            }

            if (rotate)
            {
                switch (eSelectGridSideType)
                {
                    case IwSelectGridSideType.TopSide:

                        returnArray = new IwPolyVertex[numColumns];
                        for (int i = 0; i < numColumns; i++) { returnArray[(numColumns - 1) - i] = Vertices[i, numRows - 1]; }
                        break;

                    case IwSelectGridSideType.BottomSide:

                        returnArray = new IwPolyVertex[numColumns];
                        for (int i = 0; i < numColumns; i++) { returnArray[(numColumns - 1) - i] = Vertices[i, 0]; }
                        break;

                    case IwSelectGridSideType.LeftSide:

                        returnArray = new IwPolyVertex[numRows];
                        for (int i = 0; i < numRows; i++) { returnArray[(numRows - 1) - i] = Vertices[0, i]; }
                        break;

                    case IwSelectGridSideType.RightSide:

                        returnArray = new IwPolyVertex[numRows];
                        for (int i = 0; i < numRows; i++) { returnArray[(numRows - 1) - i] = Vertices[numColumns - 1, i]; }
                        break;
                }
            }

            return returnArray;
        }

        /// <summary>
        /// Writes the given vertices onto one side in place, so position i goes to slot i along
        /// that side. rVertices needs at least the side's length. The method returns the same
        /// Vertices array, not a copy.
        /// </summary>
        public IwPolyVertex[,] InsertSidePolyVertices(IwPolyVertex[] rVertices, IwSelectGridSideType eSelectGridSideType)
        {
            int numColumns = GridNumberColumns;
            int numRows = GridNumberRows;

            switch (eSelectGridSideType)
            {
                case IwSelectGridSideType.TopSide:
                    for (int i = 0; i < numColumns; i++)
                    {
                        Vertices[i, numRows - 1] = rVertices[i];
                    }
                    break;

                case IwSelectGridSideType.BottomSide:
                    for (int i = 0; i < numColumns; i++)
                    {
                        Vertices[i, 0] = rVertices[i];
                    }
                    break;

                case IwSelectGridSideType.LeftSide:
                    for (int i = 0; i < numRows; i++)
                    {
                        Vertices[0, i] = rVertices[i];
                    }
                    break;

                case IwSelectGridSideType.RightSide:
                    for (int i = 0; i < numRows; i++)
                    {
                        Vertices[numColumns - 1, i] = rVertices[i];
                    }
                    break;
            }

            return Vertices;
        }

        /// <summary>
        /// Gives every null slot a standalone vertex, and the order of steps matters. Degenerate
        /// sides are handled first, then the apex where both seams close, then each seam, and then
        /// every remaining slot. Each step except the apex fills only slots that are still null, so
        /// vertices placed earlier, including those from InsertSharedVertices, are kept.
        /// </summary>
        public void CreatePolyVertices()
		{

			// Tolerance passed to each new standalone vertex.
			double tolerance = 1.0e-12;

			int rows = PointGrid.Points.GetLength(0);
			int cols = PointGrid.Points.GetLength(1);

			IwPolyVertex pCommonPolyVertex = null;

			// Create common vertex
			if( PointGrid.TopIsDegenerate )
			{
				// A degenerate top collapses to the point at the last corner, and every
				// still-empty slot with second index cols-1 takes that single vertex.
				PolyBrep.MakeStandalonePolyVertex( PointGrid.Points[rows - 1, cols - 1], tolerance, out pCommonPolyVertex );
				for( int i = 0; i < rows; i++ )
				{
					if( Vertices[i, cols-1] == null )
					{
						Vertices[i, cols - 1] = pCommonPolyVertex;
					}
				}
			}

			if( PointGrid.BottomIsDegenerate )
			{
				PolyBrep.MakeStandalonePolyVertex( PointGrid.Points[0, 0], tolerance, out pCommonPolyVertex );
				for( int i = 0; i < rows; i++ )
				{
					if( Vertices[i, 0] == null )
					{
						Vertices[i, 0] = pCommonPolyVertex;
					}
				}
			}

			if( PointGrid.LeftIsDegenerate )
			{
				PolyBrep.MakeStandalonePolyVertex( PointGrid.Points[0, cols-1], tolerance, out pCommonPolyVertex );
				for( int i = 0; i < cols; i++ )
				{
					if( Vertices[0, i] == null )
					{
						Vertices[0, i] = pCommonPolyVertex;
					}
				}
			}

			if( PointGrid.RightIsDegenerate )
			{
				PolyBrep.MakeStandalonePolyVertex( PointGrid.Points[rows-1, 0], tolerance, out pCommonPolyVertex );
				for( int i = 0; i < cols; i++ )
				{   
					if( Vertices[rows - 1, i] == null )
					{
						Vertices[rows - 1, i] = pCommonPolyVertex;
					}
				}
			}

			// When both seams close, the four corner slots are set to one vertex without a null
			// check, replacing whatever earlier steps placed there.
			if( PointGrid.TopBottomClosedSeam )
			{
				if( PointGrid.LeftRightClosedSeam )
				{
					// Apex degenerate seam
					// X--------X--------X
					// |        |        |
					// | deg    |        |
					// X--------X--------X
					// |        |        |
					// |        |        |
					// X--------X--------X
					PolyBrep.MakeStandalonePolyVertex( PointGrid.Points[0, 0], tolerance, out pCommonPolyVertex );

					Vertices[0, 0] = pCommonPolyVertex;
					Vertices[rows - 1, 0] = pCommonPolyVertex;
					Vertices[rows - 1, cols - 1] =  pCommonPolyVertex;
					Vertices[0, cols-1] = pCommonPolyVertex;
				}
			}

			if( PointGrid.LeftRightClosedSeam )
			{
				// Left-right seam
				for( int i = 0; i < cols; i++ )
				{
					// Pairs the first and last first-index slots. If Vertices[0, i] is already
					// set, the slot paired with it is left for the final pass.
					if( Vertices[0, i] == null )
					{
						PolyBrep.MakeStandalonePolyVertex( PointGrid.Points[0, i], tolerance, out pCommonPolyVertex );

						Vertices[0, i] = pCommonPolyVertex;
						Vertices[rows - 1, i] = pCommonPolyVertex;
					}
				}
			}

			if( PointGrid.TopBottomClosedSeam )
			{
				// top-bottom seam
				for( int i = 0; i < rows; i++ )
				{
					// Pairs the first and last second-index slots, as in the 2 by 5 box grid,
					// where column 4 repeats column 0.
					if( Vertices[i, 0] == null )
					{
						PolyBrep.MakeStandalonePolyVertex( PointGrid.Points[i, 0], tolerance, out pCommonPolyVertex );
						Vertices[i, 0] = pCommonPolyVertex;
						Vertices[i, cols-1] = pCommonPolyVertex;
					}
				}
			}

			// The rest
			for( int i = 0; i < rows; i++ )
			{
				for( int j = 0; j < cols; j++ )
				{
					if( Vertices[i, j] == null )
					{
						// Anything still null gets its own vertex, so after this loop no slot is
						// null.
						PolyBrep.MakeStandalonePolyVertex( PointGrid.Points[i, j], tolerance, out pCommonPolyVertex );
						Vertices[i, j] = pCommonPolyVertex;
					}
				}
			}
		}

        /// <summary>
        /// Calls InsertSidePolyVertices for each non-null side in the order top, bottom, left,
        /// right. A later side overwrites the corner slots it shares with an earlier one. Call this
        /// before CreatePolyVertices so these vertices are kept.
        /// </summary>
        public IwPolyVertex[,] InsertSharedVertices(IwPolyVertex[] topVerts, IwPolyVertex[] bottomVerts, IwPolyVertex[] leftVerts, IwPolyVertex[] rightVerts)
        {
            if (topVerts != null) { IwPolyVertex[,]array = InsertSidePolyVertices(topVerts, IwSelectGridSideType.TopSide); }
            if (bottomVerts != null) { IwPolyVertex[,]array = InsertSidePolyVertices(bottomVerts, IwSelectGridSideType.BottomSide); }
            if (leftVerts != null) { IwPolyVertex[,]array = InsertSidePolyVertices(leftVerts, IwSelectGridSideType.LeftSide); }
            if (rightVerts != null) { IwPolyVertex[,]array = InsertSidePolyVertices(rightVerts, IwSelectGridSideType.RightSide); }

            return Vertices;
        }

        /// <summary>
        /// Makes one quad per cell, with corners (c,r), (c+1,r), (c+1,r+1) and (c,r+1); for
        /// example, a 3 by 4 vertex array gives 2 times 3, so 6 cells.
        /// </summary>
        public IwTArray<IwPolyFace> CreateFacesFromVertexGrid(IwPolyShell polyShell)
		{
			var faces = new IwTArray<IwPolyFace>();

			int numRows = Vertices.GetLength(1);
			int numCols = Vertices.GetLength(0);

			for ( int paramRows = 0; paramRows < numRows - 1; paramRows++ )
			{
				for (int paramCols = 0; paramCols < numCols - 1; paramCols++)
				{
					IwPolyEdge pEdge1, pEdge2, pEdge3, pEdge4;
					IwPolyFace face = PolyBrep.CreateQuadPolyFromVertices(polyShell,
						Vertices[paramCols, paramRows],
						Vertices[paramCols + 1, paramRows],
						Vertices[paramCols + 1, paramRows + 1],
						Vertices[paramCols, paramRows + 1],
						out pEdge1, out pEdge2, out pEdge3, out pEdge4);

					if (face != null)  // Can be null if all 4 vertices are the same
						faces.Add(face);

					IwVector2d vMin, vMaxU, vMaxUV, vMaxV;

					vMin = PointGrid.UVs[paramCols, paramRows];
					vMaxU = PointGrid.UVs[paramCols + 1, paramRows];
					vMaxUV = PointGrid.UVs[paramCols + 1, paramRows + 1];
					vMaxV = PointGrid.UVs[paramCols, paramRows + 1];

					var auxDataMin = new IwPolyVertAuxData();
					{
						auxDataMin.m_vUV = vMin;
						auxDataMin.m_vNormal = PointGrid.Normals[paramCols, paramRows];
					}

					var auxDataU = new IwPolyVertAuxData();
					{ 
						auxDataU.m_vUV = vMaxU;
						auxDataU.m_vNormal = PointGrid.Normals[paramCols + 1, paramRows];
					}

					var auxDataUV = new IwPolyVertAuxData();
					{   
						auxDataUV.m_vUV = vMaxUV;
						auxDataUV.m_vNormal = PointGrid.Normals[paramCols + 1, paramRows + 1];
					}

					var auxDataV = new IwPolyVertAuxData();
					{
						auxDataV.m_vUV = vMaxV;
						auxDataV.m_vNormal = PointGrid.Normals[paramCols, paramRows + 1];
					}
				   
					// Each edge gets the UV and normal of the corner at the same position, so
					// edge1 gets (c,r), edge2 (c+1,r), edge3 (c+1,r+1) and edge4 (c,r+1). Edges
					// are set whenever they are returned, even if face is null.
					if (pEdge1 != null)
						pEdge1.SetAuxData(auxDataMin);
					if (pEdge2 != null)
						pEdge2.SetAuxData(auxDataU);
					if (pEdge3 != null)
						pEdge3.SetAuxData(auxDataUV);
					if (pEdge4 != null)
						pEdge4.SetAuxData(auxDataV);
				}
			}

			return faces;
		}

		/// <summary>
		/// Mirrors the first index, so new [c, r] takes old [cols-1-c, r]; for example, with 3
		/// columns, columns 0 and 2 swap and column 1 stays. The copy is needed because flipping in
		/// place would read slots that were already overwritten. PointGrid is left unchanged.
		/// </summary>
		public void FlipOrientation()
		{
            var rows = Vertices.GetLength(1);
            var cols = Vertices.GetLength(0);

            var flipvertices = new IwPolyVertex[cols, rows];
            for (int paramRows = 0; paramRows < rows; paramRows++)
            {
                for(int paramCols = 0; paramCols < cols; paramCols++)
                {
                    flipvertices[paramCols, paramRows] = Vertices[paramCols, paramRows];
                }
            }
            for (int paramRows = 0; paramRows < rows; paramRows++)
            {
                for (int paramCols = 0; paramCols < cols; paramCols++)
                {
                    Vertices[paramCols, paramRows]= flipvertices[(cols - 1) - paramCols, paramRows];
                }
            }

		}

		#region Dispose Implementation
		/// <summary>
		/// Releases nothing itself; base disposal runs in the finally block, and IsDisposed is set
		/// after that.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (!IsDisposed)
				{
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
			IsDisposed = true;
		}
		#endregion
	}
}
