/*
 * Builds and holds a rectangular grid of surface samples, each with a 3D point, its two first
 * partial derivatives, a twist (mixed partial) vector and its parameter pair, and turns that grid
 * into a B-spline surface through Hermite reconstruction. A grid comes either from evaluating an
 * existing surface at every pair of its U and V knots, or from crossing shape and rail curves with
 * points and optional twists taken from a mesh. The second path fills missing twists by Bessel
 * estimation before it returns. Twists can also be re-estimated by the Adini method, which
 * overwrites every point. Corner lookup and index-stepping helpers let callers address and replace
 * single points by row (x) and column (y).
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Linq;

namespace Teltazo.SolidsSharp.Construction
{
    public class IwHermiteSurfaceGrid
    {
        /// <summary>
        /// The outer array holds rows and each inner array holds a row's points; methods index
        /// grid[row][col] and NumberOfGridColumns reads row 0, so all rows are expected to be the
        /// same length.
        /// </summary>
        protected IwTArray<IwTArray<IwSurfacePointData>> grid = new IwTArray<IwTArray<IwSurfacePointData>>();

        /// <summary>
        /// Samples the surface at every U knot (one row each) and every V knot (one column each),
        /// so 4 U knots and 3 V knots yield a 4 by 3 grid. Twists come straight from the surface's
        /// mixed partial, so every point is marked as having its twist and Bessel estimation would
        /// leave it alone.
        /// </summary>
        public IwHermiteSurfaceGrid(IwSurface surface)
        {
            IwTArray<double> i_aU = new IwTArray<double>();
            IwTArray<double> i_aV = new IwTArray<double>();
            surface.GetKnots(IwSrfParamType.UDirection, i_aU);
            surface.GetKnots(IwSrfParamType.VDirection, i_aV);

            foreach (double u in i_aU)
            {
                IwTArray<IwSurfacePointData> srfPtsRow = new IwTArray<IwSurfacePointData>();
                foreach (double v in i_aV)
                {
                    IwVector3d vP, vDU, vDV, vDUV;
                    IwVector2d vUV;
                    IwSurfacePointData currentGridPoint = new IwSurfacePointData();

                    vUV.x = u;
                    vUV.y = v;
                    surface.Evaluate1stDerivativesWithPartial(vUV,
                        true,
                        true,
                        out vP,
                        out vDU,
                        out vDV,
                        out vDUV);
                    currentGridPoint.m_vP = vP;
                    currentGridPoint.m_vDU = vDU;
                    currentGridPoint.m_vDUV = vDUV;
                    currentGridPoint.m_vDV = vDV;
                    currentGridPoint.m_vUV = vUV;
                    currentGridPoint.m_twistComputed = true;

                    srfPtsRow.Add(currentGridPoint);
                }
                grid.Add(srfPtsRow);
            }
        }

        /// <summary>
        /// Builds one row per shape and one column per rail. crossingShapeKnots[i][j] is read as
        /// the parameter on shape i where it meets rail j, crossingRailKnots[j][i] as the parameter
        /// on rail j where it meets shape i, and both mesh arrays are indexed [shape, rail]. Each
        /// crossing-knot array must hold at least two entries and one per crossing curve.
        /// </summary>
        public IwHermiteSurfaceGrid(
            IwTArray<IwBSplineCurve> shapes,
            IwTArray<IwTArray<double>> crossingShapeKnots,
            IwTArray<IwBSplineCurve> rails,
            IwTArray<IwTArray<double>> crossingRailKnots,
            IwVector3d[,] pointsFromMesh,
            IwVector3d[,] twistsFromMesh)
        {
            // The u value for column j is the largest crossing parameter in that column over all
            // shapes; e.g. crossingShapeKnots [[0, 0.5, 1], [0, 0.6, 1]] gives u_parameters [0,
            // 0.6, 1].
            IwTArray<double> u_parameters = new IwTArray<double>();
            for (int j=0; j<crossingShapeKnots[0].Size; j++)
            {
                // Starts far below any expected parameter so the first knot compared replaces it.
                double uAtColJ = -1.7976931348623158e+307;
                for (int i=0; i<crossingShapeKnots.Size; i++)
                {
                    uAtColJ = System.Math.Max(uAtColJ, crossingShapeKnots[i][j]);
                }
                u_parameters.Add(uAtColJ);
            }
            // Same reduction for rails: the v value for row i is the largest parameter at index i
            // over all rails.
            IwTArray<double> v_parameters = new IwTArray<double>();
            for (int i=0; i<crossingRailKnots[0].Size; i++)
            {
                double vAtRowI = -1.7976931348623158e+307;
                for (int j=0; j<crossingRailKnots.Size; j++)
                {
                    vAtRowI = System.Math.Max(vAtRowI, crossingRailKnots[j][i]);
                }
                v_parameters.Add(vAtRowI);
            }
            // Row i pairs shape i with each rail j in turn.
            for (int i=0; i<shapes.Size; i++)
            {
                IwBSplineCurve shape = shapes[i];
                IwTArray<double> crossingShapeKnotsAtI = crossingShapeKnots[i];
                // Parameter span between the shape's first two crossings, used to scale its
                // derivative below.
                double lengthKI = crossingShapeKnotsAtI[1] - crossingShapeKnotsAtI[0];
                IwTArray<IwSurfacePointData> gridRow = new IwTArray<IwSurfacePointData>();
                for (int j=0; j<rails.Size; j++)
                {
                    IwTArray<double> crossingRailKnotsAtJ = crossingRailKnots[j];
                    // Parameter span between the rail's first two crossings, used to scale its
                    // derivative below.
                    double lengthLJ = crossingRailKnotsAtJ[1] - crossingRailKnotsAtJ[0];
                    double u_param = crossingRailKnotsAtJ[i];
                    double v_param = crossingShapeKnotsAtI[j];
                    IwBSplineCurve rail = rails[j];
                    IwSurfacePointData gridPoint = new IwSurfacePointData();
                    IwVector3d surfaceDU, npU, surfaceDV, dummy;
                    IwVector3d surfaceDUV = new IwVector3d(0, 0, 0);
                    // The rail is evaluated at its crossing with shape i; the second out value,
                    // scaled by the rail's span, becomes the point's DU, and the first out value
                    // is not stored.
                    rail.Evaluate1st(u_param, true, out surfaceDU, out npU);
                    npU *= lengthLJ;
                    // The shape's derivative at its crossing with rail j, scaled by the shape's
                    // span, becomes DV; its evaluated point is discarded because the position
                    // comes from the mesh.
                    shape.Evaluate1st(v_param, true, out dummy, out surfaceDV);
                    surfaceDV *= lengthKI;
                    double shapeParam = v_parameters[i];
                    double railParam = u_parameters[j];
                    gridPoint.m_vP = pointsFromMesh[i, j];
                    gridPoint.m_vDU = npU;
                    gridPoint.m_vDUV = surfaceDUV;
                    gridPoint.m_vDV = surfaceDV;
                    // Stored parameters are (v_parameters[i], u_parameters[j]): x holds the row's
                    // reduced rail value and y the column's reduced shape value, the layout that
                    // FindCorner and both twist estimators read.
                    gridPoint.m_vUV = new IwVector2d(shapeParam, railParam);
                    // The twist starts as zero and not computed; a mesh twist of nonzero length
                    // replaces it and marks it computed, so the Bessel pass only fills points
                    // whose mesh twist was zero.
                    gridPoint.m_twistComputed = false;
                    IwVector3d twist = twistsFromMesh[i, j];
                    if (twist.Length() > 0)
                    {
                        gridPoint.m_vDUV = twist;
                        gridPoint.m_twistComputed = true;
                    }
                    gridRow.Add(gridPoint);
                }
                grid.Add(gridRow);
            }
            // Runs after the grid is complete because each estimate reads the cells on every side
            // of a point.
            ComputeBesselTwistVectors();
        }

        /// <summary>
        /// The first row added sets the column count; a later row of a different length triggers
        /// the assertion failure and computation-error throw before the add.
        /// </summary>
        public void AddRow(IwTArray<IwSurfacePointData> row)
        {
            if(grid.Size > 0
                && grid[0].Size != row.Size)
            {
                IwAssert.Fails();
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }
            grid.Add(row);
        }

        /// <summary>
        /// Estimates the twist at every point by averaging per-cell estimates: each cell adds to
        /// each of its four corners the change of DV across the cell over height, plus the change
        /// of DU over width, minus the cell's finite-difference mixed partial. Every point's m_vDUV
        /// is overwritten, including twists marked computed, and m_twistComputed is left as it was.
        /// </summary>
        public void ComputeAdiniTwistVectors()
        {
            IwVector3d[,] i_lw = new IwVector3d[grid.Size, grid[0].Size];
            for (int i=0; i<grid.Size - 1; i++)
            {
                for (int j=0; j<grid[0].Size - 1; j++)
                {
                    // Despite the names, gridPoint_i_j_plus_1 is the next row (grid[i + 1][j]) and
                    // gridPoint_i_plus_1_j is the next column (grid[i][j + 1]).
                    IwSurfacePointData gridPoint_i_j = grid[i][j];
                    IwSurfacePointData gridPoint_i_j_plus_1 = grid[i + 1][j];
                    IwSurfacePointData gridPoint_i_plus_1_j = grid[i][j + 1];
                    IwSurfacePointData gridPoint_i_plus_1_j_plus_1 = grid[i + 1][j + 1];
                    // height is the column step in parameter y and width the row step in parameter
                    // x; e.g. y values 0.2 and 0.5 give height 0.3.
                    double height = gridPoint_i_plus_1_j.m_vUV.y - gridPoint_i_j.m_vUV.y;
                    double width = gridPoint_i_j_plus_1.m_vUV.x - gridPoint_i_j.m_vUV.x;
                    // The bilinear mixed difference P00 - P01 - P10 + P11 over the cell's
                    // parameter area approximates the cell's twist.
                    IwVector3d bigDDuDv = (gridPoint_i_j.m_vP - gridPoint_i_plus_1_j.m_vP - gridPoint_i_j_plus_1.m_vP + gridPoint_i_plus_1_j_plus_1.m_vP)
                        / (height * width);
                    i_lw[i, j] = i_lw[i, j]
                            + (-gridPoint_i_j.m_vDV + gridPoint_i_j_plus_1.m_vDV) / height
                            + (-gridPoint_i_j.m_vDU + gridPoint_i_plus_1_j.m_vDU) / width
                            - bigDDuDv;

                    if (j + 1 < grid[0].Size)
                    {
                        i_lw[i, j + 1] = i_lw[i, j + 1]
                            + (-gridPoint_i_plus_1_j.m_vDV + gridPoint_i_plus_1_j_plus_1.m_vDV) / height
                            + (-gridPoint_i_j.m_vDU + gridPoint_i_plus_1_j.m_vDU) / width
                            - bigDDuDv;
                    }
                    if (i + 1 < grid.Size)
                    {
                        i_lw[i + 1, j] = i_lw[i + 1, j]
                            + (-gridPoint_i_j.m_vDV + gridPoint_i_j_plus_1.m_vDV) / height
                            + (-gridPoint_i_j_plus_1.m_vDU + gridPoint_i_plus_1_j_plus_1.m_vDU) / width
                            - bigDDuDv;
                        if (j + 1 < grid[0].Size)
                        {
                            i_lw[i + 1, j + 1] = i_lw[i + 1, j + 1]
                                + (-gridPoint_i_plus_1_j.m_vDV + gridPoint_i_plus_1_j_plus_1.m_vDV) / height
                                + (-gridPoint_i_j_plus_1.m_vDU + gridPoint_i_plus_1_j_plus_1.m_vDU) / width
                                - bigDDuDv;
                        }
                    }
                }
            }
            // n counts the cells touching a point: 4 inside, halved once on a boundary row or
            // column and twice at a corner, so a corner keeps its single cell's estimate and an
            // edge point averages two.
            for (int i=0; i<grid.Size; i++)
            {
                for (int j=0; j<grid[0].Size; j++)
                {
                    double n = 4.0;
                    if ((i == 0 || i == grid.Size - 1))
                    {
                        n /= 2.0;
                    }
                    if ((j == 0 || j == grid[0].Size - 1))
                    {
                        n /= 2.0;
                    }
                    IwSurfacePointData gridPoint = grid[i][j];
                    gridPoint.m_vDUV = i_lw[i, j] / n;
                    // Stores the updated point back into the grid.
                    grid[i][j] = gridPoint;
                }
            }
        }

        /// <summary>
        /// Fills twists only where m_twistComputed is false, using per-cell mixed differences
        /// blended bilinearly by cell spacing. i_kw, i_bp and i_bq carry one extra row and column:
        /// cell data sits at [1..rows-1, 1..cols-1] and the outer ring copies the nearest boundary
        /// cell, so every grid point has four surrounding entries.
        /// </summary>
        public void ComputeBesselTwistVectors()
        {
            IwVector3d[,] i_kw = new IwVector3d[grid.Size + 1, grid[0].Size + 1];
            double[,] i_bp = new double[grid.Size + 1, grid[0].Size + 1];
            double[,] i_bq = new double[grid.Size + 1, grid[0].Size + 1];
            
            for (int i=1; i<grid.Size; i++)
            {
                for (int j=1; j<grid[0].Size; j++)
                {
                    IwSurfacePointData gridPoint_i_j = grid[i - 1][j - 1];
                    IwSurfacePointData gridPoint_i_p_1_j = grid[i][j - 1];
                    IwSurfacePointData gridPoint_i_j_p_1 = grid[i - 1][j];
                    IwSurfacePointData gridPoint_i_p_1_j_p_1 = grid[i][j];

                    // l_p is the column step in parameter y and l_q the row step in parameter x
                    // across the cell whose lower corner is grid[i - 1][j - 1].
                    double l_p = gridPoint_i_j_p_1.m_vUV.y - gridPoint_i_j.m_vUV.y;
                    double l_q = gridPoint_i_p_1_j.m_vUV.x - gridPoint_i_j.m_vUV.x;

                    // Cells with zero parameter area are skipped, leaving their entries at the
                    // array defaults.
                    if(!IwMath.IsZero(l_q * l_p))
                    {
                        // This is the negated mixed difference; the final assignment negates it
                        // back.
                        i_kw[i, j] = (-gridPoint_i_j.m_vP + gridPoint_i_j_p_1.m_vP + gridPoint_i_p_1_j.m_vP - gridPoint_i_p_1_j_p_1.m_vP)
                            / (l_q * l_p);
                        // Row spacing goes into i_bp and column spacing into i_bq, the weights the
                        // blend below reads.
                        i_bp[i, j] = l_q;
                        i_bq[i, j] = l_p;
                        // These checks copy boundary cells into the padding ring: the last row to
                        // index grid.Size, the first row to 0, the first and last columns
                        // likewise, and the four corner cells into the ring's four corners.
                        if (i == grid.Size - 1)
                        {
                            i_kw[i + 1, j] = i_kw[i, j];
                            i_bp[i + 1, j] = l_q;
                            i_bq[i + 1, j] = l_p;
                        }
                        if (i == 1)
                        {
                            i_kw[0, j] = i_kw[i, j];
                            i_bp[0, j] = l_q;
                            i_bq[0, j] = l_p;
                        }
                        if (j == 1)
                        {
                            i_kw[i, 0] = i_kw[i, j];
                            i_bp[i, 0] = l_q;
                            i_bq[i, 0] = l_p;
                        }
                        if (j == grid[0].Size - 1)
                        {
                            i_kw[i, j + 1] = i_kw[i, j];
                            i_bp[i, j + 1] = l_q;
                            i_bq[i, j + 1] = l_p;
                        }
                        if (j == 1 && i == 1)
                        {
                            i_kw[0, 0] = i_kw[i, j];
                            i_bp[0, 0] = l_q;
                            i_bq[0, 0] = l_p;
                        }
                        if (j == grid[0].Size - 1)
                        {
                            if (i == grid.Size - 1)
                            {
                                i_kw[i + 1, j + 1] = i_kw[i, j];
                                i_bp[i + 1, j + 1] = l_q;
                                i_bq[i + 1, j + 1] = l_p;
                            }
                        }
                        if (j == 1)
                        {
                            if (i == grid.Size - 1)
                            {
                                i_kw[i + 1, 0] = i_kw[i, j];
                                i_bp[i + 1, 0] = l_q;
                                i_bq[i + 1, 0] = l_p;
                            }
                        }
                        if (j == grid[0].Size - 1 && i == 1)
                        {
                            i_kw[0, j + 1] = i_kw[i, j];
                            i_bp[0, j + 1] = l_q;
                            i_bq[0, j + 1] = l_p;
                        }
                    }
                }
            }

            // Padded index (i, j) stands for grid point (i - 1, j - 1); its four neighbours in the
            // padded arrays are the cells touching that point.
            for (int i=1; i<grid.Size + 1; i++)
            {
                for (int j=1; j<grid[0].Size + 1; j++)
                {
                    IwSurfacePointData gridPoint = grid[i - 1][j - 1];
                    if(!gridPoint.m_twistComputed)
                    {
                        IwVector3d k0 = i_kw[i - 1, j - 1];
                        IwVector3d k1 = i_kw[i, j - 1];
                        IwVector3d k2 = i_kw[i - 1, j];
                        IwVector3d k3 = i_kw[i, j];
                        double dln = i_bp[i - 1, j - 1];
                        double bpl = i_bp[i - 1, j - 1] + i_bp[i, j - 1];
                        // bp is the preceding cell's row spacing over the sum of both row
                        // spacings; e.g. spacings 1 and 3 give bp 0.25, weighting k0 by 0.75 and
                        // k1 by 0.25.
                        double bp = dln / bpl;
                        double bp_1 = 1 - bp;
                        double dlq = i_bq[i - 1, j - 1];
                        double bql = i_bq[i - 1, j - 1] + i_bq[i - 1, j];
                        // bq does the same in the column direction with the spacings of the cells
                        // before and after the point.
                        double bq = dlq / bql;
                        IwVector3d i_kw_i_j = (1 - bq) * (bp_1 * k0 + bp * k1) + bq * (bp_1 * k2 + bp * k3);
                        // Negated to undo the sign of the stored differences.
                        gridPoint.m_vDUV = -i_kw_i_j;
                        gridPoint.m_twistComputed = true;
                        grid[i - 1][j - 1] = gridPoint;
                    }
                }
            }
        }

        /// <summary>
        /// Draws each point's DU (yellow), DV (cyan) and twist (red) as segments from the point at
        /// half their length, then shows the scene once after all points.
        /// </summary>
        public void Draw()
        {
            foreach (var row in grid)
            {
                foreach (var gridPoint in row)
                {
                    Gfx.Yellow();
                    Gfx.DrawLine(gridPoint.m_vP, gridPoint.m_vP + gridPoint.m_vDU / 2);
                    Gfx.Cyan();
                    Gfx.DrawLine(gridPoint.m_vP, gridPoint.m_vP + gridPoint.m_vDV / 2);
                    Gfx.Red();
                    Gfx.DrawLine(gridPoint.m_vP, gridPoint.m_vP + gridPoint.m_vDUV / 2);
                }
            }
            Gfx.Show(false);
        }

        public IwBSplineSurface CreateSurfaceFromGrid()
        {
            IwBSplineSurface i_hsrf;
            // Hands the whole grid to the Hermite reconstructor; the surface comes back through
            // the out parameter.
            IwSurfaceReconstructor.CreateSurfaceUsingHermite(grid, true, out i_hsrf); 
            return i_hsrf;
        }

        public int NumberOfGridRows
        {
            get { return grid.Size; }
        }

        /// <summary>
        /// Reads the first row's length, so the grid must hold at least one row.
        /// </summary>
        public int NumberOfGridColumns
        {
            get { return grid[0].Size; }
        }

        /// <summary>
        /// Returns the row and column of the grid corner whose stored parameter pair lies nearest
        /// uv. Distances within 1e-6 of the minimum count as ties, which go to the earlier corner
        /// in the order (0, 0), (0, last column), (last row, 0), (last row, last column).
        /// </summary>
        public IwIntVector2d FindCorner(IwVector2d uv)
        {
            int rowsEnd = grid.Size - 1;
            int colsEnd = grid[0].Size - 1;
            var gridUvFront = grid[0][0].m_vUV;
            double botLHnd = gridUvFront.DistanceBetween(uv);
            gridUvFront = grid[0][colsEnd].m_vUV;
            double botRHnd = gridUvFront.DistanceBetween(uv);
            gridUvFront = grid[rowsEnd][0].m_vUV;
            double topLHnd = gridUvFront.DistanceBetween(uv);
            gridUvFront = grid[rowsEnd][colsEnd].m_vUV;
            double topRHnd = gridUvFront.DistanceBetween(uv);
            double i_minDist = System.Math.Min(System.Math.Min(botLHnd, botRHnd), System.Math.Min(topLHnd, topRHnd));
            if(System.Math.Abs(botLHnd - i_minDist) < 1.0e-6)
            {
                return new IwIntVector2d(0, 0);
            }
            else if (System.Math.Abs(botRHnd - i_minDist) < 1.0e-6)
            {
                return new IwIntVector2d(0, colsEnd);
            }
            else if (System.Math.Abs(topLHnd - i_minDist) < 1.0e-6)
            {
                return new IwIntVector2d(rowsEnd, 0);
            }
            else if (System.Math.Abs(topRHnd - i_minDist) < 1.0e-6)
            {
                return new IwIntVector2d(rowsEnd, colsEnd);
            }
            else
            {
                // Reached only when no distance matches the minimum, as when a distance is NaN;
                // the (0, 0) return follows the throw call.
                IwAssert.Fails();
                IwAssert.Throw(IwThrowExceptions.ComputationError);
                return new IwIntVector2d(0, 0);
            }
        }

        /// <summary>
        /// Steps one index inward from a corner: UDirection moves the row (x), any other direction
        /// the column (y); index 0 goes to 1 and any other index drops by one, e.g. corner (4, 0)
        /// with UDirection gives (3, 0).
        /// </summary>
        public IwIntVector2d MoveOffCornerByOne(IwIntVector2d corner, IwSrfParamType direction)
        {
            if (direction == IwSrfParamType.UDirection)
            {
                if (corner.x == 0)
                {
                    return new IwIntVector2d(1, corner.y);
                }
                else
                {
                    return new IwIntVector2d(corner.x - 1, corner.y);
                }
            }
            else
            {
                if (corner.y == 0)
                {
                    return new IwIntVector2d(corner.x, 1);
                }
                else
                {
                    return new IwIntVector2d(corner.x, corner.y - 1);
                }
            }
        }

        /// <summary>
        /// Steps both indices inward, giving the point diagonally inside a corner; e.g. (0, 5)
        /// gives (1, 4).
        /// </summary>
        public IwIntVector2d GetDiagonalPointToCorner(IwIntVector2d corner)
        {
            IwIntVector2d adjacentCorner = new IwIntVector2d(0, 0);
            if (corner.x == 0)
            {
                adjacentCorner.x = 1;
            }
            else
            {
                adjacentCorner.x = corner.x - 1;
            }
            if (corner.y == 0)
            {
                adjacentCorner.y = 1;
            }
            else
            {
                adjacentCorner.y = corner.y - 1;
            }
            return adjacentCorner;
        }

        public IwSurfacePointData GetGridPoint(IwIntVector2d address)
        {
            return grid[address.x][address.y];
        }

        /// <summary>
        /// UDirection tests row index 0 and VDirection column index 0; any other direction returns
        /// false.
        /// </summary>
        public bool IsGridPointOnMinBoundary(IwIntVector2d address, IwSrfParamType direction)
        {
            if(direction == IwSrfParamType.UDirection
                && address.x == 0)
            {
                return true;
            }
            if(direction == IwSrfParamType.VDirection 
                && address.y == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// address.x selects the row and address.y the column, matching GetGridPoint.
        /// </summary>
        public void SetGridPoint(IwIntVector2d address, IwSurfacePointData newGridPoint)
        {
            grid[address.x][address.y] = newGridPoint;
        }

        public IwSurfacePointData GetGridPoint(int row, int col)
        {
            return grid[row][col];
        }

        public void SetGridPoint(int row, int col, IwSurfacePointData newGridPoint)
        {
            grid[row][col] = newGridPoint;
        }
    }
}
