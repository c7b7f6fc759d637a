/*
 * Builds a B-spline surface over a traced area by first reshaping a subset copy of the base mesh
 * into a quad grid and then sampling that grid into points. CreateSurfaceGrid rebuilds SubsetBrep
 * and uses OrigToSubsetRel in two ways: as the link from original to subset entities, and as a
 * marker, because subset vertices it no longer maps are moved in its last passes.
 * MakeSurfaceFromGrid reads the prepared subset through GetSurfaceEdgesFromSubset, turns the edge
 * rows into a point grid, replaces the four corners with subdivision limit points and stores the
 * result in FinalSurface. CreateSurfaceFromPolyLines builds a surface the same way from
 * caller-supplied edge rows, padding the grid with one ring of extra points.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications;

internal partial class IwTracedArea : IwAObject
{
    /// <summary>
    /// Rebuilds SubsetBrep from scratch and reshapes it into a quad grid that matches the area's
    /// boundary. Subset entities whose OrigToSubsetRel entry is dropped along the way are treated
    /// as free: the last passes reposition them, first relative to the boundary and then onto the
    /// closest point of Exec.Mesh. Mapped vertices keep their positions.
    /// </summary>
    internal void CreateSurfaceGrid( HashSet<IwPolyFace> nonQuadFaces )
    {
        // The graphics view is erased and redrawn only when the counter comes back as zero.
        new IwDebugCounter( "CreateSurfaceGrid", out int counter );
        if ( counter == 0 )
        {
            Gfx.Erase();
            Draw( 1 );
            Gfx.Show( false );
        }
        // Any subset from an earlier call is disposed and its mappings cleared first, so the
        // relation holds no entries for the discarded brep.
        if ( SubsetBrep != null )
        {
            OrigToSubsetRel.Clear();
            SubsetBrep.Dispose();
            SubsetBrep = null;
        }
        CreateSubsetBrep( 1 );
        var subsetFaces = SubsetBrep.GetPolyFaces();
        var removeFaces = new HashSet<IwPolyFace>();
        var polyEdges = new IwTArray<IwPolyEdge>();
        var polyFaces = new IwTArray<IwPolyFace>();
        // A subset face is marked when the original face it came from is in nonQuadFaces. Marked
        // faces stay in the brep; only the relation entries touching them are dropped below.
        foreach ( var subsetFace in subsetFaces )
        {
            var origFace = this.OrigToSubsetRel.GetFirst( subsetFace ) as IwPolyFace;
            if ( nonQuadFaces.Contains( origFace ) )
                removeFaces.Add( subsetFace );
        }
        foreach ( var removeFace in removeFaces )
        {
            // For each marked face, an edge loses its mapping when it is a boundary (lamina) edge
            // or when the face across it is also marked, so edges shared with a kept face stay
            // mapped. Its start vertex loses its mapping only when every face around it is marked.
            removeFace.GetPolyEdges( polyEdges );
            foreach ( var polyEdge in polyEdges )
            {
                if ( polyEdge.IsLamina() )
                {
                    this.OrigToSubsetRel.RemoveValue( polyEdge );
                }
                if ( polyEdge.IsManifold() )
                {
                    var radial = polyEdge.Radial;
                    if ( removeFaces.Contains( radial.PolyFace ) )
                    {
                        this.OrigToSubsetRel.RemoveValue( polyEdge );
                    }
                }
                var polyVertex = polyEdge.StartVertex;
                polyVertex.GetPolyFaces( polyFaces );
                var result = false;
                foreach ( var polyFace in polyFaces )
                {
                    if ( !removeFaces.Contains( polyFace ) )
                        result = true;
                }
                if ( result == false )
                    this.OrigToSubsetRel.RemoveValue( polyVertex );
            }
        }
        // Collects edges to squeeze. These are: a manifold edge starting at a valence-2 vertex,
        // queued through one edge per vertex by way of allVertices; a boundary edge of a face with
        // more than four edges that starts at a valence-2 vertex; and a boundary edge of a quad
        // whose start has valence 2 while the next edge's end vertex has valence above 4.
        var allVertices = new HashSet<IwPolyVertex>();
        var fixOrphanEdges = new IwTArray<IwPolyEdge>();
        foreach ( var polyEdge in this.SubsetBrep.GetPolyEdges() )
        {
            if ( polyEdge.IsManifold() && polyEdge.StartVertex.ComputeValence() == 2 && !allVertices.Contains( polyEdge.StartVertex ) )
            {
                fixOrphanEdges.Add( polyEdge );
                allVertices.Add( polyEdge.StartVertex );
            }
            else if ( polyEdge.IsLamina() )
            {
                if ( polyEdge.PolyFace.GetNumberOfPolyEdges() > 4 )
                {
                    if ( polyEdge.StartVertex.ComputeValence() == 2 )
                    {
                        fixOrphanEdges.Add( polyEdge );
                    }
                }
                else if ( polyEdge.PolyFace.GetNumberOfPolyEdges() == 4 && polyEdge.StartVertex.ComputeValence() == 2 && polyEdge.CCWPolyEdge.EndVertex.ComputeValence() > 4 )
                    fixOrphanEdges.Add( polyEdge );
            }
        }
        // Squeezing runs after the scan, so the edge list is not changed while it is being
        // collected; each edge is squeezed with its own end vertex passed in.
        foreach ( var polyEdge in fixOrphanEdges )
        {
            SubsetBrep.SqueezeEdge( polyEdge, polyEdge.EndVertex, false, false );
        }
        // Finds a spoke running from a vertex of valence above 4 to a boundary vertex, where the
        // faces on both sides of the spoke are triangles. Checking both the edge and its radial
        // against edgesToRemove queues each shared edge only once.
        var edgesToRemove = new HashSet<IwPolyEdge>();
        foreach ( IwPolyEdge polyEdge in this.SubsetBrep.GetPolyEdges() )
        {
            if ( polyEdge.IsManifold() &&
                polyEdge.StartVertex.ComputeValence() > 4 &&
                polyEdge.EndVertex.IsLaminaVertex() &&
                polyEdge.PolyFace.GetNumberOfPolyEdges() == 3 &&
                polyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 3 &&
                !edgesToRemove.Contains( polyEdge ) &&
                !edgesToRemove.Contains( polyEdge.Radial ) )
            {
                edgesToRemove.Add( polyEdge );
                // Every vertex and edge of the two triangles is unmapped except the spoke's start
                // vertex, together with the radials of the outer edges where they exist, so the
                // later passes treat this region as free to move.
                this.OrigToSubsetRel.RemoveSecond( polyEdge );
                this.OrigToSubsetRel.RemoveSecond( polyEdge.EndVertex );
                this.OrigToSubsetRel.RemoveSecond( polyEdge.CCWPolyEdge );
                this.OrigToSubsetRel.RemoveSecond( polyEdge.CCWPolyEdge.EndVertex );
                if ( polyEdge.CCWPolyEdge.Radial != null )
                    OrigToSubsetRel.RemoveSecond( polyEdge.CCWPolyEdge.Radial );
                this.OrigToSubsetRel.RemoveSecond( polyEdge.CWPolyEdge );
                if ( polyEdge.CWPolyEdge.Radial != null )
                    OrigToSubsetRel.RemoveSecond( polyEdge.CWPolyEdge.Radial );
                var radial = polyEdge.Radial;
                this.OrigToSubsetRel.RemoveSecond( radial );
                this.OrigToSubsetRel.RemoveSecond( radial.CCWPolyEdge );
                if ( radial.CCWPolyEdge.Radial != null )
                    OrigToSubsetRel.RemoveSecond( radial.CCWPolyEdge.Radial );
                this.OrigToSubsetRel.RemoveSecond( radial.CWPolyEdge );
                this.OrigToSubsetRel.RemoveSecond( radial.CWPolyEdge.StartVertex );
                if ( radial.CWPolyEdge.Radial != null )
                    OrigToSubsetRel.RemoveSecond( radial.CWPolyEdge.Radial );
            }
        }
        foreach ( var polyEdge in edgesToRemove )
        {
            // Forced removal merges each pair of triangles into one face with four edges, even
            // when they are not coplanar. It runs after the scan so the enumerated edge list is
            // not changed mid-loop.
            this.SubsetBrep.RemoveEdgeBetweenCoplanarFaces( pPolyEdge: polyEdge, bForceRemovalEvenIfNotCoplanar: true, optRemovedEdges: null );
        }
        // Each of the four boundary sides is then repaired edge by edge against nonQuadFaces.
        for ( int i = 0; i < 4; i++ )
        {
            foreach ( IwPolyEdge ie in this.BoundaryEdges[ i ].Edges )
            {
                this.FixSubsetQuadOnBoundary( ie, nonQuadFaces );
            }
        }
        // A face left with fewer than four edges gets one new vertex on its first boundary edge,
        // placed at that edge's start point moved by the CWVector of the next edge, so a triangle
        // gains a fourth edge. The break limits this to one split per face.
        foreach ( IwPolyFace subsetFace in this.SubsetBrep.GetPolyFaces() )
        {
            if ( subsetFace.GetNumberOfPolyEdges() < 4 )
            {
                foreach ( IwPolyEdge polyEdge in subsetFace.GetPolyEdges() )
                {
                    if ( polyEdge.IsLamina() )
                    {
                        var point = polyEdge.StartPoint + polyEdge.CCWPolyEdge.CWVector;
                        SubsetBrep.MakeVertexSplitPolyEdge( polyEdge, point, null, out IwPolyEdge radialEdge, out IwPolyVertex newVertex );
                        break;
                    }
                }
            }
        }
        // A manifold edge from a valence-3 vertex to a boundary vertex is replaced: both
        // neighbouring faces get an edge from a corner to the middle of a side, then the original
        // edge is removed by force. Its end vertex and the surrounding edges are unmapped first so
        // that the later passes move them.
        foreach ( var polyEdge in this.SubsetBrep.GetPolyEdges() )
        {
            if ( polyEdge.IsManifold() && polyEdge.StartVertex.ComputeValence() == 3 && polyEdge.EndVertex.IsLaminaVertex() )
            {
                this.OrigToSubsetRel.RemoveValue( polyEdge.EndVertex );
                this.OrigToSubsetRel.RemoveValue( polyEdge );
                this.OrigToSubsetRel.RemoveValue( polyEdge.CCWPolyEdge );
                this.OrigToSubsetRel.RemoveValue( polyEdge.Radial.CWPolyEdge );
                polyEdge.PolyFace.MakeEdgeFromCornerToMidEdge( polyEdge, polyEdge.CCWPolyEdge, false, out IwPolyVertex newVertex1, out IwPolyEdge newEdge1, out IwPolyEdge unused1, out IwPolyLoop unused2, out IwPolyFace unused3, false );
                polyEdge.Radial.PolyFace.MakeEdgeFromCornerToMidEdge( polyEdge.Radial.CCWPolyEdge, polyEdge.Radial.CWPolyEdge, false, out newVertex1, out newEdge1, out unused1, out unused2, out unused3, false );
                this.SubsetBrep.RemoveEdgeBetweenCoplanarFaces( polyEdge, bForceRemovalEvenIfNotCoplanar: true, optRemovedEdges: null );
            }
        }
        // For each original boundary edge, the end vertex of the CCW edge beside the subset edge's
        // radial is placed at the original start point moved by the CCWVector of the original
        // edge's CW neighbour, but only if the relation no longer maps it.
        foreach ( var boundaryEdge in BoundaryEdges )
        {
            foreach ( var polyEdge in boundaryEdge.Edges )
            {
                var subsetPolyEdge = this.OrigToSubsetRel[ polyEdge ] as IwPolyEdge;
                var subsetPrevPolyEdge = subsetPolyEdge.Radial.CCWPolyEdge;
                if ( this.OrigToSubsetRel.ContainsValue( subsetPrevPolyEdge.EndVertex ) == false )
                    subsetPrevPolyEdge.EndVertex.Point = polyEdge.StartPoint + polyEdge.CWPolyEdge.CCWVector;
            }
            // The last edge of each side also fixes up to three unmapped vertices around its end
            // corner. Each is offset from a neighbouring point by a vector taken from the last
            // subset edge or its CCW neighbour.
            var newSubsetLast = OrigToSubsetRel[ boundaryEdge.Edges.LastElement ] as IwPolyEdge;
            var newSubsetLastRadial = newSubsetLast.Radial.CWPolyEdge;
            if ( this.OrigToSubsetRel.ContainsValue( newSubsetLastRadial.StartVertex ) == false )
                newSubsetLastRadial.StartVertex.Point = newSubsetLast.EndPoint + newSubsetLast.CCWPolyEdge.CWVector;
            var newSubsetLastCCWPrevious = newSubsetLast.CCWPolyEdge.Radial.CCWPolyEdge;
            if ( this.OrigToSubsetRel.ContainsValue( newSubsetLastCCWPrevious.EndVertex ) == false )
                newSubsetLastCCWPrevious.EndVertex.Point = newSubsetLastCCWPrevious.StartPoint + newSubsetLast.CCWVector;
            var newSubsetLastCCWPriorCWPreviousStartVertex = newSubsetLastCCWPrevious.Radial.CWPolyEdge.StartVertex;
            if ( this.OrigToSubsetRel.ContainsValue( newSubsetLastCCWPriorCWPreviousStartVertex ) == false )
                newSubsetLastCCWPriorCWPreviousStartVertex.Point = newSubsetLastCCWPrevious.EndPoint + newSubsetLast.CCWPolyEdge.CWVector;
        }
        // Any vertex still unmapped is pulled onto the closest point of Exec.Mesh within the mesh
        // tolerance; mapped vertices are left where they are.
        foreach ( var vertex in this.SubsetBrep.GetPolyVertices() )
        {
            if ( this.OrigToSubsetRel.ContainsValue( vertex ) == false )
            {
                Exec.Mesh.ClosestPoint( vertex.Point, Exec.Mesh.Tolerance, out var bMeshIsClosest, out IwVector3d closestMeshPoint );
                vertex.Point = closestMeshPoint;
            }
        }
    }

    /// <summary>
    /// Samples the subset grid into a point array and builds FinalSurface from it, relying on
    /// SubsetBrep and OrigToSubsetRel as prepared by CreateSurfaceGrid. Every row is given the
    /// length of the first string: a shorter string would index past its end, and a longer one is
    /// cut off.
    /// </summary>
    internal void MakeSurfaceFromGrid( HashSet<IwPolyFace> nonQuadFaces )
    {
        var boundaryStrings = new IwTArray<IwTArray<IwPolyEdge>>();
        var reverseString = new IwTArray<bool>();
        this.GetSurfaceEdgesFromSubset( boundaryStrings, reverseString );
        // A string of n edges yields n + 1 points, so 6 edges give 7 columns.
        int numberOfColumns = boundaryStrings.FirstElement.Size + 1;
        int numberOfRows = boundaryStrings.Size;
        var points = new IwVector3d[ numberOfRows, numberOfColumns ];

        for ( int i = 0; i < numberOfRows; i++ )
        {
            var edgeString = boundaryStrings[ i ];
            var reverse = reverseString[ i ];
            for ( int j = 0; j < numberOfColumns - 1; j++ )
            {
                var polyEdge = edgeString[ j ];
                // A reversed string runs against the grid direction, so its end points are read
                // instead of its start points, keeping column 0 on the same side in every row.
                if ( !reverse )
                    points[ i, j ] = polyEdge.StartPoint;
                else points[ i, j ] = polyEdge.EndPoint;
            }
            if ( !reverse )
                points[ i, numberOfColumns - 1 ] = edgeString.LastElement.EndPoint;
            else points[ i, numberOfColumns - 1 ] = edgeString.LastElement.StartPoint;
        }
        // ClampKnots works on the sampled points before the corners are replaced below.
        IwQuadWrapAreaExec.ClampKnots( points, numberOfRows, numberOfColumns, clampU: true, clampV: true );

        // We need to fix up the corner points.  In the Base mesh, these could be unmatched points (unknown number of faces per vertex), 
        // or a point with n-sides >= 5.
        var symDescr = new SymmetryDescription { SymmetryType = IwSymmetryType.NoSymmetry };
        // The four corners come from the first and last edges of boundary sides 0 and 2. Each is
        // evaluated on the subdivision limit at its subset vertex, unless
        // Exec.OriginalVertexValence gives the original vertex valence 3 or 5, in which case the
        // original vertex is evaluated instead.
        var vertexAtPoint0_0 = this.BoundaryEdges[ 0 ].Edges.FirstElement.StartVertex;
        var vertexAtPoint0_MaxCols = this.BoundaryEdges[ 0 ].Edges.LastElement.EndVertex;
        var vertexAtPointMaxRows_0 = this.BoundaryEdges[ 2 ].Edges.FirstElement.StartVertex;
        var vertexAtPointMaxRows_MaxCols = this.BoundaryEdges[ 2 ].Edges.LastElement.EndVertex;
        var point0_0 = IwSSExec.EvaluatePointOnLimit( this.OrigToSubsetRel[ vertexAtPoint0_0 ] as IwPolyVertex, symDescr );
        var point0_MaxCols = IwSSExec.EvaluatePointOnLimit( this.OrigToSubsetRel[ vertexAtPoint0_MaxCols ] as IwPolyVertex, symDescr );
        var pointMaxRows_0 = IwSSExec.EvaluatePointOnLimit( this.OrigToSubsetRel[ vertexAtPointMaxRows_0 ] as IwPolyVertex, symDescr );
        var pointMaxRows_MaxCols = IwSSExec.EvaluatePointOnLimit( this.OrigToSubsetRel[ vertexAtPointMaxRows_MaxCols ] as IwPolyVertex, symDescr );
        if ( Exec.OriginalVertexValence[ vertexAtPoint0_0 ] == 3 || Exec.OriginalVertexValence[ vertexAtPoint0_0 ] == 5 )
            point0_0 = IwSSExec.EvaluatePointOnLimit( vertexAtPoint0_0, symDescr );
        if ( Exec.OriginalVertexValence[ vertexAtPoint0_MaxCols ] == 3 || Exec.OriginalVertexValence[ vertexAtPoint0_MaxCols ] == 5 )
            point0_MaxCols = IwSSExec.EvaluatePointOnLimit( vertexAtPoint0_MaxCols, symDescr );
        if ( Exec.OriginalVertexValence[ vertexAtPointMaxRows_0 ] == 3 || Exec.OriginalVertexValence[ vertexAtPointMaxRows_0 ] == 5 )
            pointMaxRows_0 = IwSSExec.EvaluatePointOnLimit( vertexAtPointMaxRows_0, symDescr );
        if ( Exec.OriginalVertexValence[ vertexAtPointMaxRows_MaxCols ] == 3 || Exec.OriginalVertexValence[ vertexAtPointMaxRows_MaxCols ] == 5 )
            pointMaxRows_MaxCols = IwSSExec.EvaluatePointOnLimit( vertexAtPointMaxRows_MaxCols, symDescr );
        // The corners are placed crosswise: [0,0] takes side 0's first vertex, [0,last] takes side
        // 2's last vertex, [last,0] takes side 0's last vertex and [last,last] takes side 2's
        // first vertex.
        points[ 0, 0 ] = point0_0;
        points[ 0, numberOfColumns - 1 ] = pointMaxRows_MaxCols;
        points[ numberOfRows - 1, 0 ] = point0_MaxCols;
        points[ numberOfRows - 1, numberOfColumns - 1 ] = pointMaxRows_0;
        // The surface is fitted with Exec.BrepGeometryTolerance and stored in FinalSurface,
        // replacing any earlier one.
        var surface = IwQuadWrapAreaExec.BuildSurface( points, numberOfRows, numberOfColumns, Exec.BrepGeometryTolerance, true );
        this.FinalSurface = surface;
    }


    /// <summary>
    /// Fills the two output arrays in step: one edge string per grid row, and one flag per row
    /// saying whether that string runs reversed. Both arrays are reset first, so any earlier
    /// contents are discarded. The method returns Success whenever it completes.
    /// </summary>
    internal IwStatus GetSurfaceEdgesFromSubset( IwTArray<IwTArray<IwPolyEdge>> polyEdgeStrings, IwTArray<bool> reverseString )
    {
        polyEdgeStrings.ReSet();
        reverseString.ReSet();
        var boundary00 = BoundaryEdges[ 0 ];
        // The first segment is the subset copy of boundary side 0, extended by one edge at each
        // end that is found through the radials of its neighbours, so n boundary edges give n + 2
        // entries.
        var firstStringSegment = new IwTArray<IwPolyEdge>();
        var realStart = this.OrigToSubsetRel[ boundary00.Edges.FirstElement ] as IwPolyEdge;
        firstStringSegment.Add( realStart.CWPolyEdge.Radial.CWPolyEdge );
        foreach ( var origPolyEdge in boundary00.Edges )
        {
            firstStringSegment.Add( this.OrigToSubsetRel[ origPolyEdge ] as IwPolyEdge );
        }
        var realEnd = this.OrigToSubsetRel[ boundary00.Edges.LastElement ] as IwPolyEdge;
        firstStringSegment.Add( realEnd.CCWPolyEdge.Radial.CCWPolyEdge );
        // Each segment edge is stepped across its radial to the CW edge on the far face, and each
        // of these edges starts one non-reversed row.
        var m_0_2Edges = new IwTArray<IwPolyEdge>();
        foreach ( var edge in firstStringSegment )
        {
            m_0_2Edges.Add( edge.Radial.CWPolyEdge );
        }
        // Two CCW steps round a four-edged face reach the side opposite the first row-start edge.
        // The string from there becomes row 0 and is flagged as reversed, so the rows total n + 3
        // for n edges on side 0.
        var starting_0_0Edge = m_0_2Edges.FirstElement.CCWPolyEdge.CCWPolyEdge;
        var edgeString00 = this.GetEdgeStringFromSubset( starting_0_0Edge, true );
        polyEdgeStrings.Add( edgeString00 );
        reverseString.Add( true );
        for ( int i = 0; i < m_0_2Edges.Size; i++ )
        {
            var polyEdge = m_0_2Edges[ i ];
            var stringSeg = this.GetEdgeStringFromSubset( polyEdge, false );
            polyEdgeStrings.Add( stringSeg );
            reverseString.Add( false );
        }
        return IwStatus.Success;
    }


    /// <summary>
    /// Returns true as soon as any face around the vertex is in nonQuadFaces; a vertex with no
    /// faces gives false.
    /// </summary>
    internal bool DoesVertexHaveNonQuadFaces( IwPolyVertex vertex, HashSet<IwPolyFace> nonQuadFaces )
    {
        var facesOnVertex = new IwTArray<IwPolyFace>();
        vertex.GetPolyFaces( facesOnVertex );
        foreach ( var polyFace in facesOnVertex )
        {
            if ( nonQuadFaces.Contains( polyFace ) )
                return true;
        }
        return false;
    }

    #region  Algorithms

    /// <summary>
    /// Builds a surface directly from rows of edges. Each row of k edges fills grid row i + 1 with
    /// k + 1 points in columns 1 to k + 1, and a ring of points is added around them. That ring is
    /// filled first by linear extrapolation and then, where a usable neighbouring face exists, by
    /// the real mesh point across the edge. Rows marked OppositeOrientation go through ReverseArray
    /// before they are sampled.
    /// </summary>
    internal IwBSplineSurface CreateSurfaceFromPolyLines( HashSet<IwPolyFace> nonQuadFaces, IwTArray<IwTArray<IwPolyEdge>> polyLines2, IwTArray<IwOrientationType> polyLineOrients2, double knotRemoveTol )
    {
        // For 3 rows of 5 edges the grid is 5 by 8: 3 sampled rows plus 2 padding rows, and 6
        // sampled points plus 2 padding columns.
        var rows2 = polyLines2.Size + 2;
        var columns2 = polyLines2[ 0 ].Size + 3;
        var points = new IwVector3d[ rows2, columns2 ];
        var rowVertices = new IwTArray<IwPolyVertex>();
        var columnVertices = new IwTArray<IwPolyVertex>();
        for ( int i = 0; i < polyLines2.Size; i++ )
        {
            var polyLine = polyLines2[ i ];
            // For a reversed row, column 1 and the row's end vertices are taken from the other
            // ends of the first and last edges, and the later columns come from edge starts rather
            // than edge ends.
            if ( polyLineOrients2[ i ] == IwOrientationType.OppositeOrientation )
                polyLine.ReverseArray();
            points[ i + 1, 1 ] = polyLine[ 0 ].StartPoint;
            // rowVertices and columnVertices record each row's first and last vertex; they are
            // used below to find the edges that join consecutive rows along each side.
            rowVertices.Add( polyLine[ 0 ].StartVertex );
            columnVertices.Add( polyLine.LastElement.EndVertex );
            if ( polyLineOrients2[ i ] == IwOrientationType.OppositeOrientation )
            {
                points[ i + 1, 1 ] = polyLine[ 0 ].EndPoint;
                rowVertices.RemoveLast();
                rowVertices.Add( polyLine[ 0 ].EndVertex );
                columnVertices.RemoveLast();
                columnVertices.Add( polyLine.LastElement.StartVertex );
            }
            for ( int j = 0; j < polyLine.Size; j++ )
            {
                if ( polyLineOrients2[ i ] == IwOrientationType.OppositeOrientation )
                    points[ i + 1, j + 2 ] = polyLine[ j ].StartPoint;
                else points[ i + 1, j + 2 ] = polyLine[ j ].EndPoint;
            }
            // Columns 0 and last are linear extrapolations that mirror the second point through
            // the first: with column 1 at (1,0,0) and column 2 at (2,0,0), column 0 becomes
            // (0,0,0).
            points[ i + 1, 0 ] = 2.0 * points[ i + 1, 1 ] - points[ i + 1, 2 ];
            points[ i + 1, columns2 - 1 ] = 2.0 * points[ i + 1, columns2 - 2 ] - points[ i + 1, columns2 - 3 ];
        }
        // Rows 0 and last are extrapolated the same way for every column, including the padding
        // columns just filled.
        for ( int i = 0; i < columns2; i++ )
        {
            points[ 0, i ] = 2.0 * points[ 1, i ] - points[ 2, i ];
            points[ rows2 - 1, i ] = 2.0 * points[ rows2 - 2, i ] - points[ rows2 - 3, i ];
        }
        // Along the first row, extrapolated points in row 0 are replaced by the actual mesh point
        // across each edge. This is skipped when the edge is a crease tagged 100, a boundary edge,
        // or an edge whose far face is in nonQuadFaces. For the first edge, the point across its
        // start also fills column 1.
        var polyLine00 = polyLines2[ 0 ];
        for ( int i = 0; i < polyLine00.Size; i++ )
        {
            var polyLine = polyLine00[ i ];
            double tag;
            if ( polyLine.IsSubDCrease( out tag ) && tag == 100.0 )
                continue;
            if ( polyLine.IsLamina() )
                continue;
            if ( i == 0 && polyLine.Radial != null && !nonQuadFaces.Contains( polyLine.Radial.PolyFace ) )
            {
                var sharedPoint = polyLine.Radial.CCWPolyEdge.EndPoint;
                points[ 0, 1 ] = sharedPoint;
            }
            if ( polyLine.Radial != null && !nonQuadFaces.Contains( polyLine.Radial.PolyFace ) )
            {
                var sharedPoint = polyLine.Radial.CWPolyEdge.StartPoint;
                points[ 0, i + 2 ] = sharedPoint;
            }
        }
        // The last row is handled the same way for row rows2 - 1, with the roles of the CW and CCW
        // edges swapped.
        var polyLineLast = polyLines2.LastElement;
        for ( int i = 0; i < polyLineLast.Size; i++ )
        {
            var polyLine = polyLineLast[ i ];
            double tag;
            if ( polyLine.IsSubDCrease( out tag ) && tag == 100.0 )
                continue;
            if ( polyLine.IsLamina() )
                continue;
            if ( i == 0 && polyLine.Radial != null && !nonQuadFaces.Contains( polyLine.Radial.PolyFace ) )
            {
                var sharedPoint = polyLine.Radial.CWPolyEdge.StartPoint;
                points[ rows2 - 1, 1 ] = sharedPoint;
            }
            if ( polyLine.Radial != null && !nonQuadFaces.Contains( polyLine.Radial.PolyFace ) )
            {
                var sharedPoint = polyLine.Radial.CCWPolyEdge.EndPoint;
                points[ rows2 - 1, i + 2 ] = sharedPoint;
            }
        }
        // For each pair of consecutive rows, the edge running from the later row's first vertex
        // back to the earlier one is looked up, and likewise the edge joining consecutive last
        // vertices.
        var rowVertexPolyEdges = new IwTArray<IwPolyEdge>();
        var columnVertexPolyEdges = new IwTArray<IwPolyEdge>();
        var tempPolyEdges = new IwTArray<IwPolyEdge>();
        for ( int i = 1; i < rowVertices.Size; i++ )
        {
            var rowVertex = rowVertices[ i ];
            var previousRowVertex = rowVertices[ i - 1 ];
            rowVertex.GetStartingPolyEdges( tempPolyEdges );
            foreach ( var polyEdge in tempPolyEdges )
            {
                if ( polyEdge.EndVertex == previousRowVertex )
                {
                    rowVertexPolyEdges.Add( polyEdge );
                    break;
                }
            }
        }
        for ( int i = 1; i < columnVertices.Size; i++ )
        {
            var previousColumnVertex = columnVertices[ i - 1 ];
            var columnVertex = columnVertices[ i ];
            previousColumnVertex.GetStartingPolyEdges( tempPolyEdges );
            foreach ( var polyEdge in tempPolyEdges )
            {
                if ( polyEdge.EndVertex == columnVertex )
                {
                    columnVertexPolyEdges.Add( polyEdge );
                    break;
                }
            }
        }
        // These side edges then replace the extrapolated points in column 0 and the last column,
        // under the same skip rules as the rows.
        for ( int i = 0; i < rowVertexPolyEdges.Size; i++ )
        {
            var rowPolyEdge = rowVertexPolyEdges[ i ];
            double tag;
            if ( rowPolyEdge.IsSubDCrease( out tag ) && tag == 100.0 )
                continue;
            if ( rowPolyEdge.IsLamina() )
                continue;
            if ( i == 0 && rowPolyEdge.Radial != null && !nonQuadFaces.Contains( rowPolyEdge.Radial.PolyFace ) )
            {
                var sharedPoint = rowPolyEdge.Radial.CWPolyEdge.StartPoint;
                points[ 1, 0 ] = sharedPoint;
            }
            if ( rowPolyEdge.Radial != null && !nonQuadFaces.Contains( rowPolyEdge.Radial.PolyFace ) )
            {
                var sharedPoint = rowPolyEdge.Radial.CCWPolyEdge.EndPoint;
                points[ i + 2, 0 ] = sharedPoint;
            }
        }
        for ( int i = 0; i < columnVertexPolyEdges.Size; i++ )
        {
            var columnPolyEdge = columnVertexPolyEdges[ i ];
            double tag;
            if ( columnPolyEdge.IsSubDCrease( out tag ) && tag == 100.0 )
                continue;
            if ( columnPolyEdge.IsLamina() )
                continue;
            if ( i == 0 && columnPolyEdge.Radial != null && !nonQuadFaces.Contains( columnPolyEdge.Radial.PolyFace ) )
            {
                var sharedPoint = columnPolyEdge.Radial.CCWPolyEdge.EndPoint;
                points[ 1, columns2 - 1 ] = sharedPoint;
            }
            if ( columnPolyEdge.Radial != null && !nonQuadFaces.Contains( columnPolyEdge.Radial.PolyFace ) )
            {
                var sharedPoint = columnPolyEdge.Radial.CWPolyEdge.StartPoint;
                points[ i + 2, columns2 - 1 ] = sharedPoint;
            }
        }
        // Each padding corner completes a parallelogram: p[1,1] + (p[0,1] - p[1,1]) + (p[1,0] -
        // p[1,1]) equals p[0,1] + p[1,0] - p[1,1]. With p[1,1] = (1,1,0), p[0,1] = (1,0,0) and
        // p[1,0] = (0,1,0), the corner is (0,0,0).
        points[ 0, 0 ] = points[ 1, 1 ] + points[ 0, 1 ] - points[ 1, 1 ] + points[ 1, 0 ] - points[ 1, 1 ];
        points[ 0, columns2 - 1 ] = points[ 1, columns2 - 2 ] + points[ 0, columns2 - 2 ] - points[ 1, columns2 - 2 ] + points[ 1, columns2 - 1 ] - points[ 1, columns2 - 2 ];
        points[ rows2 - 1, 0 ] = points[ rows2 - 2, 1 ] + points[ rows2 - 1, 1 ] - points[ rows2 - 2, 1 ] + points[ rows2 - 2, 0 ] - points[ rows2 - 2, 1 ];
        points[ rows2 - 1, columns2 - 1 ] = points[ rows2 - 2, columns2 - 2 ] + points[ rows2 - 1, columns2 - 2 ] - points[ rows2 - 2, columns2 - 2 ] + points[ rows2 - 2, columns2 - 1 ] - points[ rows2 - 2, columns2 - 2 ];
        // A padding corner is replaced by the real diagonal mesh point when both edges leading
        // round the corner are manifold and the face they reach is not in nonQuadFaces.
        var polyEdge00 = polyLine00[ 0 ];
        if ( polyEdge00.IsManifold() && polyEdge00.Radial.CCWPolyEdge.IsManifold() )
        {
            if ( !nonQuadFaces.Contains( polyEdge00.Radial.CCWPolyEdge.Radial.PolyFace ) )
            {
                var polyEdge01 = polyEdge00.Radial.CCWPolyEdge.Radial;
                points[ 0, 0 ] = polyEdge01.CWPolyEdge.StartPoint;
            }
        }
        var polyEdge0Max = polyLine00.LastElement;
        if ( polyEdge0Max.CCWPolyEdge.IsManifold() && polyEdge0Max.CCWPolyEdge.Radial.CCWPolyEdge.IsManifold() )
        {
            if ( !nonQuadFaces.Contains( polyEdge0Max.CCWPolyEdge.Radial.CCWPolyEdge.Radial.PolyFace ) )
            {
                var polyEdge01 = polyEdge0Max.CCWPolyEdge.Radial.CCWPolyEdge.Radial;
                points[ 0, columns2 - 1 ] = polyEdge01.CWPolyEdge.StartPoint;
            }
        }
        var polyEdgeMax0 = polyLines2.LastElement.FirstElement;
        if ( polyEdgeMax0.IsManifold() && polyEdgeMax0.Radial.CWPolyEdge.IsManifold() )
        {
            if ( !nonQuadFaces.Contains( polyEdgeMax0.Radial.CWPolyEdge.Radial.PolyFace ) )
            {
                var polyEdge01 = polyEdgeMax0.Radial.CWPolyEdge.Radial;
                points[ rows2 - 1, 0 ] = polyEdge01.CCWPolyEdge.EndPoint;
            }
        }
        var polyEdgeMaxMax = polyLines2.LastElement.LastElement;
        if ( polyEdgeMaxMax.IsManifold() && polyEdgeMaxMax.Radial.CCWPolyEdge.IsManifold() )
        {
            if ( !nonQuadFaces.Contains( polyEdgeMaxMax.Radial.CCWPolyEdge.Radial.PolyFace ) )
            {
                var polyEdge01 = polyEdgeMaxMax.Radial.CCWPolyEdge.Radial;
                points[ rows2 - 1, columns2 - 1 ] = polyEdge01.CWPolyEdge.StartPoint;
            }
        }

        // ClampKnots sees the padded grid with these corner values; only afterwards are the four
        // corners overwritten.
        IwQuadWrapAreaExec.ClampKnots( points, rows2, columns2, clampU: true, clampV: true );

        // We need to fix up the corner points.  In the Base mesh, these could be unmatched points (unknown number of faces per vertex), 
        // or a point with n-sides >= 5.
        var symDescr = new SymmetryDescription { SymmetryType = IwSymmetryType.NoSymmetry };
        // The final corners are limit points of the grid's corner vertices, taken from the first
        // and last rows after any reversal, with no symmetry applied.
        points[ 0, 0 ] = IwSSExec.EvaluatePointOnLimit( polyLine00[ 0 ].StartVertex, symDescr );
        points[ 0, columns2 - 1 ] = IwSSExec.EvaluatePointOnLimit( polyLine00.LastElement.EndVertex, symDescr );
        points[ rows2 - 1, 0 ] = IwSSExec.EvaluatePointOnLimit( polyLineLast[ 0 ].EndVertex, symDescr );
        points[ rows2 - 1, columns2 - 1 ] = IwSSExec.EvaluatePointOnLimit( polyLineLast.LastElement.StartVertex, symDescr );

        // knotRemoveTol is passed as the fitting tolerance, and the surface is returned to the
        // caller rather than stored.
        var surface = IwQuadWrapAreaExec.BuildSurface( points, rows2, columns2, knotRemoveTol, true );
        return surface;
    }

    #endregion  Algorithms
}
