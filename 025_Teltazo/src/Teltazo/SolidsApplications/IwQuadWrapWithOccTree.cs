/*
 * Builds a polygonal brep from the exposed sides of occupation-tree boundary cells, and provides
 * helpers that locate, project and re-glue its vertices and edges.
 * CreatePolyBrepFromExternalFacesOfMarkedOccTreeNodes fetches the boundary nodes of one level and
 * has CreatePolyFacesForNonConnectedOccTreeNodeFaces add a box face for each marked side. It
 * records every face against its node in the shared faceNodes map, then sews the result and stores
 * it in PolyBrep. FindNearestVertex and SolveVertexProjection query Grid and Mesh for single
 * vertices, and SolvePointsInParallel hands vertex ranges to ParallelSolveState.SolveRange.
 * GlueLaminaEdges chains CollectHighValenceEdges, CollectEdgeLoop and GlueLaminaPair to swap
 * partners between duplicated edges.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// Quad/brick wrapper base on an Occupation Tree
    /// </summary>
    public partial class IwQuadWrapWithOccTree
    {
        /// <summary>
        /// Creates the polyfaces of a brick for one or two box face directions
        /// </summary>
        /// <param name="pPolyBrep"></param>
        /// <param name="brick"></param>
        /// <param name="dirs"></param>
        /// <param name="bIsDegenerate"></param>
        /// <param name="rPolyFacesCreated"></param>
        /// <returns></returns>
        IwStatus BuildFacesForBoxDirections( IwPolyBrep pPolyBrep, IwExtent3d brick, IwTArray<BoxFaceDirection> dirs, out bool bIsDegenerate,
                                                                 IwTArray<IwPolyFace> rPolyFacesCreated )
        {
            // The output is cleared first, so on a failure return it holds only faces made by this
            // call, and those faces are already in pPolyBrep.
            rPolyFacesCreated.ReSet();
            bIsDegenerate = false;
            int num_dirs = dirs.Size;
            // One direction yields a pyramid: each of the four edges of that face is joined to a
            // single apex taken from the opposite face. Two directions are split at a shared
            // midpoint. Any other count fails without creating faces.
            if ( num_dirs == 1 )
            {
                // This is simple, we've got a face, put it into a PolyFace.
                BoxFaceDirection dir = dirs[0];
                BoxFaceDirection towards_dir;
                // The apex is built from the face opposite dir, so each side poly spans the brick
                // from dir's face to a point averaged from the far face.
                GetOppositeFace( dir, out towards_dir );

                IwTArray<IwVector3d>  norm_vector_array_out = IwVector3d.Bin.RecycleArray();
                IwTArray<IwVector3d> face_verts_coords = IwVector3d.Bin.RecycleArray();

                // FillBoxFacePoints fills norm_vector_array_out with a face's entries, and
                // EvaluateExtentPoints then maps them through brick into face_verts_coords. Both
                // arrays are reused for dir's face below, so this order must stay.
                IwStatus face_normal_status = FillBoxFacePoints( towards_dir, norm_vector_array_out );
                IwStatus face_verts_status = EvaluateExtentPoints( brick, norm_vector_array_out, face_verts_coords ); // Needs norm_vector_array_out;

                IwVector3d coord_point;
                // coord_point averages the far-face points over the range given by 0 and 3, giving
                // one apex shared by all four side polys.
                IwStatus  status = AverageVector( face_verts_coords, 0, 3, out coord_point ); // Gets Point out of face_verts_coords;

                // Refilling both arrays with dir's face overwrites the far-face points, and
                // coord_point has already been taken from them.
                IwStatus dir_points_status = FillBoxFacePoints( dir, norm_vector_array_out );
                IwStatus dir_verts_status = EvaluateExtentPoints( brick, norm_vector_array_out, face_verts_coords );

                IwVector3d v0;
                IwVector3d v1;

                IwTArray<IwVector3d> verts = IwVector3d.Bin.RecycleArray();
                verts.SetSize( 4 );
                IwPolyFace new_face = null;

                // Index i + 1 reaches 4, so the evaluated face must hold at least five points.
                // Each poly is v0, apex, v1 with v0 repeated to close it, so i = 0 joins points 0
                // and 1 and i = 3 joins points 3 and 4.
                for ( int i = 0; i < 4; i++ )
                {
                    v0 = face_verts_coords[i];
                    v1 = face_verts_coords[i + 1];
                    verts[0] = v0;
                    verts[1] = coord_point;
                    verts[2] = v1;
                    verts[3] = v0;
                    // A null new_face after CreatePoly is treated as a bad polygon. Faces made in
                    // earlier iterations stay in pPolyBrep and in rPolyFacesCreated when the
                    // failure is returned.
                    pPolyBrep.CreatePoly( null, verts, null, ref new_face );
                    if ( new_face == null )
                    {
                        return ( IwStatus.IW_SS_FAILURE ); // we created a bad face
                    }
                    rPolyFacesCreated.Add( new_face );
                }
                // bIsDegenerate is set only when faces were built; every early return leaves it
                // false.
                bIsDegenerate = true;
            }
            else if ( num_dirs == 2 )
            {
                BoxFaceDirection d0 = dirs[0];
                BoxFaceDirection d1 = dirs[1];
                BoxFaceDirection d2;
                GetOppositeFace( d0, out d2 );

                // Opposite directions share no edge, so this pair is accepted as success with no
                // faces made and bIsDegenerate left false.
                if ( d2 == d1 )
                {
                    return ( IwStatus.IW_SS_SUCCESS );
                }
                BoxFaceDirection d3;
                GetOppositeFace( d1, out d3 );

                // The far faces of d0 and d1 are intersected first, and their shared entries
                // define the edge whose midpoint becomes the common apex for both sides.
                IwTArray<IwVector3d> result0_vectors = IwVector3d.Bin.RecycleArray();
                IwTArray<IwVector3d> result1_vectors = IwVector3d.Bin.RecycleArray();

                IwStatus r0_status = FillBoxFacePoints( d2, result0_vectors );
                IwStatus r1_status = FillBoxFacePoints( d3, result1_vectors );

                // The last entry of each filled array is dropped before comparing, so it takes no
                // part in FindCommonElements.
                result0_vectors.RemoveLast();
                result1_vectors.RemoveLast();

                IwTArray<IwVector3d> result01_vectors = IwVector3d.Bin.RecycleArray();

                result0_vectors.FindCommonElements( result1_vectors, result01_vectors );
                // Two neighbouring box faces share one edge, so exactly two common entries are
                // required; any other count fails before any poly is made.
                if ( result01_vectors.Size != 2 )
                {
                    return ( IwStatus.IW_SS_FAILURE );
                }

                // Find midpoint between these common vectors
                IwVector3d Middle_Vector = ( result01_vectors[0] + result01_vectors[1] ) / 2;

                // Middle_Vector is passed to brick.Evaluate as x, y, z parameters. For example, if
                // the shared entries were (1,0,0) and (1,1,0), the midpoint (1,0.5,0) is what
                // brick evaluates into Middle_Point.
                IwVector3d Middle_Point = brick.Evaluate( Middle_Vector.x, Middle_Vector.y, Middle_Vector.z );

                // Refilling with d0 and d1 themselves overwrites the far-face entries. The last
                // entry of each is set aside, so the shared edge between d0 and d1 is found from
                // the rest.
                IwStatus results0 = FillBoxFacePoints( d0, result0_vectors );
                IwStatus results1 = FillBoxFacePoints( d1, result1_vectors );

                IwVector3d vec0 = result0_vectors.LastElement;
                IwVector3d vec1 = result1_vectors.LastElement;

                result0_vectors.RemoveLast();
                result1_vectors.RemoveLast();

                result0_vectors.FindCommonElements( result1_vectors, result01_vectors );
                // d0 and d1 must also share exactly two entries. After this call result01_vectors
                // holds their edge, not the far-face edge used for Middle_Point.
                if ( result01_vectors.Size != 2 )
                {
                    return ( IwStatus.IW_SS_FAILURE );
                }

                // The set-aside last entries are restored, so CreateBoxFacePolys receives each
                // face's array in full, as it came from FillBoxFacePoints.
                result0_vectors.Add( vec0 );
                result1_vectors.Add( vec1 );
                // new_faces is passed to both CreateBoxFacePolys calls, and rPolyFacesCreated is
                // extended after each call, with d0's faces first.
                IwTArray<IwPolyFace> new_faces = IwPolyFace.Bin.RecycleArray();
                IwStatus new_face_status = CreateBoxFacePolys( pPolyBrep, brick, Middle_Point, result0_vectors, result01_vectors, new_faces );
                int updated_size = rPolyFacesCreated.Append( new_faces );

                IwStatus new_face_status1 = CreateBoxFacePolys( pPolyBrep, brick, Middle_Point, result1_vectors, result01_vectors, new_faces );
                updated_size = rPolyFacesCreated.Append( new_faces );

                bIsDegenerate = true;
            }
            else
            {
                return ( IwStatus.IW_SS_FAILURE );
            }
            return ( IwStatus.IW_SS_SUCCESS );
        }


        /// <summary>
        /// For each boundary side of an OCC tree node, creates a PolyBrep face
        /// </summary>
        /// <param name="pPolyBrep"></param>
        /// <param name="node"></param>
        /// <param name="pVertTree"></param>
        /// <param name="optDoAirFaceTriangulation"></param>
        /// <returns></returns>
        public IwStatus CreatePolyFacesForNonConnectedOccTreeNodeFaces( IwPolyBrep pPolyBrep, IwOccTreeNode node, 
                                                                        IwTree<IwPolyVertex> pVertTree, bool optDoAirFaceTriangulation = false )
        {
            IwExtent3d node_box = node.m_bbox;
            // A node with no m_boundarySides array is skipped with success, so for any face to be
            // made, nodes must arrive with the array already allocated.
            if ( node.m_boundarySides == null )
            {
                return ( IwStatus.IW_SS_SUCCESS );
            }
            IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();
            // Each adjacency with no neighbour, or whose neighbour is classified OutsideObject,
            // marks the side opposite m_sidePropigationFrom as true. Marks only accumulate and are
            // never cleared, so sides already set by the caller are kept.
            node.FindAdjacentNodes( adjacencies );

            foreach ( IwOccTreeAdjacency adjacency in adjacencies )
            {
                if ( adjacency.m_adjacentNode == null || adjacency.m_adjacentNode.m_classification == IwOccTreeNodeClassification.OutsideObject )
                {
                    if ( node.m_boundarySides == null )
                    {
                        node.m_boundarySides = new bool[6];
                        for ( int i = 0; i < 6; i++ ) node.m_boundarySides[i] = false;
                    }
                    node.m_boundarySides[(int)node.OppositeSide( adjacency.m_sidePropigationFrom )] = true;
                }
            }

            // Each marked side yields one box face, checked in the order xMax, xMin, yMax, yMin,
            // zMax, zMin. The first CreateBoxFace failure returns at once, keeping faces already
            // added to pPolyBrep and faceNodes.
            if ( node.m_boundarySides[(int)BoxFace.RightPlane] ) //xMax
            {
                IwPolyFace pFace = null;
                if ( CreateBoxFace( pPolyBrep, node_box, BoxFaceDirection.xMax, pVertTree, out pFace ) != IwStatus.IW_SS_SUCCESS )
                {
                    return ( IwStatus.IW_SS_FAILURE );
                }
                // faceNodes maps each new face back to its node; Dictionary.Add throws if the same
                // face is added twice.
                faceNodes.Add( pFace, node );
            }
            if ( node.m_boundarySides[(int)BoxFace.LeftPlane] ) //xMin
            {
                IwPolyFace pFace = null;
                if ( CreateBoxFace( pPolyBrep, node_box, BoxFaceDirection.xMin, pVertTree, out pFace ) != IwStatus.IW_SS_SUCCESS )
                {
                    return ( IwStatus.IW_SS_FAILURE );
                }
                faceNodes.Add( pFace, node );
            }
            if ( node.m_boundarySides[(int)BoxFace.FrontPlane] ) //yMax
            {
                IwPolyFace pFace = null;
                if ( CreateBoxFace( pPolyBrep, node_box, BoxFaceDirection.yMax, pVertTree, out pFace ) != IwStatus.IW_SS_SUCCESS )
                {
                    return ( IwStatus.IW_SS_FAILURE );
                }
                faceNodes.Add( pFace, node );
            }
            if ( node.m_boundarySides[(int)BoxFace.BackPlane] ) //yMin
            {
                IwPolyFace pFace = null;
                if ( CreateBoxFace( pPolyBrep, node_box, BoxFaceDirection.yMin, pVertTree, out pFace ) != IwStatus.IW_SS_SUCCESS )
                {
                    return ( IwStatus.IW_SS_FAILURE );
                }
                faceNodes.Add( pFace, node );
            }
            if ( node.m_boundarySides[(int)BoxFace.TopPlane] ) //zMax
            {
                IwPolyFace pFace = null;
                if ( CreateBoxFace( pPolyBrep, node_box, BoxFaceDirection.zMax, pVertTree, out pFace ) != IwStatus.IW_SS_SUCCESS )
                {
                    return ( IwStatus.IW_SS_FAILURE );
                }
                faceNodes.Add( pFace, node );
            }
            if ( node.m_boundarySides[(int)BoxFace.BottomPlane] ) //zMin
            {
                IwPolyFace pFace = null;
                if ( CreateBoxFace( pPolyBrep, node_box, BoxFaceDirection.zMin, pVertTree, out pFace ) != IwStatus.IW_SS_SUCCESS )
                {
                    return ( IwStatus.IW_SS_FAILURE );
                }
                faceNodes.Add( pFace, node );
            }

            return ( IwStatus.IW_SS_SUCCESS );
        }

        /// <summary>
        /// Returns success even when some nodes fail. Those failures only raise an IwAssert
        /// message, and the remaining nodes are still processed.
        /// </summary>
        public IwStatus CreatePolyBrepFromExternalFacesOfMarkedOccTreeNodes( int level, out IwPolyBrep rNewPolyBrep, IwProgressTracker progress )
        {
            rNewPolyBrep = null;
            IwPolyBrep pPolyBrep;
            // The brep tolerance of 1e-05 matches the tolerance passed to Sew below.
            pPolyBrep = new IwPolyBrep( 1e-05 );
            IwTArray<IwPolyFace> cell_faces;
            cell_faces = IwPolyFace.Bin.RecycleArray();
            IwTree<IwPolyVertex> vert_tree;
            // The vertex tree spans the mesh bounding box with at most 40 elements per node. It
            // reaches every CreateBoxFace call through
            // CreatePolyFacesForNonConnectedOccTreeNodeFaces.
            vert_tree = new IwTree<IwPolyVertex>( Mesh.GetOrCalculateBoundingBox( false, false ) );
            vert_tree.MaxElementsPerNode = 40;

            IwTArray<BoxCorner> nv_BoxCorners;
            nv_BoxCorners = new IwTArray<BoxCorner>();

            IwTArray<IwExtent3d> nv_BoxExtents;
            nv_BoxExtents = new IwTArray<IwExtent3d>();

            // Only the boundary nodes of the given level are turned into faces.
            IwTArray<IwOccTreeNode> nodes = OccTree.FindBoundaryNodes( level );

            // faceNodes is replaced on every call, so it maps only faces of the brep built here.
            faceNodes = new Dictionary<IwPolyFace, IwOccTreeNode>();

            foreach ( IwOccTreeNode node in nodes )
            {
                IwStatus status = CreatePolyFacesForNonConnectedOccTreeNodeFaces( pPolyBrep, node, vert_tree, false );
                if ( status != IwStatus.IW_SS_SUCCESS )
                {
                    IwAssert.Message( StringTable.EmbeddedResourceLoader.GetString( 3689 ) );
                }
            }

            int nSew = 0, nOrient = 0;
            // Sewing runs once, after the faces of all nodes exist.
            pPolyBrep.Sew( 1e-05, true, false, true, ref nSew, ref nOrient, false, false, null, false );

            rNewPolyBrep = pPolyBrep;
            // The sewn brep is both returned and kept in PolyBrep for later steps on this
            // instance.
            this.PolyBrep = rNewPolyBrep;

            return ( IwStatus.IW_SS_SUCCESS );
        }

        /// <summary>
        /// Finds the closest mesh node
        /// </summary>
        /// <param name="ve"></param>
        /// <param name="searchDist"></param>
        /// <param name="nearestMeshNodeInfo"></param>
        /// <param name="nearestDist"></param>
        /// <returns></returns>
        IwStatus FindNearestVertex( IwVector3d ve, double searchDist, out object nearestMeshNodeInfo, out double nearestDist )
        {
            // The distance and the running minimum start at the same large sentinel. If the
            // minimum still equals it at the end, no candidate was found.
            nearestMeshNodeInfo = null;
            nearestDist = 1.7976931348623158E+307;
            IwTArray<IwPolyVertex> nodes = IwPolyVertex.Bin.RecycleArray();
            int[] addy = new int[3];

            double searchMinDistSquared = 1.7976931348623158E+307;

            IwTArray<IwVoxel> arrayVoxels = new IwTArray<IwVoxel>();

            // Probes ve and the eight corners of a cube of half-width searchDist around it. For ve
            // = (0,0,0) and searchDist = 2, case 3 probes (-2,2,2) and case 8 probes (2,2,2). Only
            // the voxels containing these nine points are examined, so vertices in other voxels
            // are not considered.
            for ( int searching = 0; searching < 9; searching++ ) // the center plus the 8 corners
            {
                IwVector3d searchPt = ve;
                switch ( searching )
                {
                    case 1:
                        searchPt += ( new IwVector3d( -1 * searchDist, -1 * searchDist, -1 * searchDist ) );
                        break;
                    case 2:
                        searchPt += ( new IwVector3d( -1 * searchDist, -1 * searchDist, searchDist ) );
                        break;
                    case 3:
                        searchPt += ( new IwVector3d( -1 * searchDist, searchDist, searchDist ) );
                        break;
                    case 4:
                        searchPt += ( new IwVector3d( -1 * searchDist, searchDist, -1 * searchDist ) );
                        break;
                    case 5:
                        searchPt += ( new IwVector3d( searchDist, -1 * searchDist, -1 * searchDist ) );
                        break;
                    case 6:
                        searchPt += ( new IwVector3d( searchDist, -1 * searchDist, searchDist ) );
                        break;
                    case 7:
                        searchPt += ( new IwVector3d( searchDist, searchDist, -1 * searchDist ) );
                        break;
                    case 8:
                        searchPt += ( new IwVector3d( searchDist, searchDist, searchDist ) );
                        break;
                    default: //just 0
                        break;
                }

                bool isOutside = false;
                // Probe points outside the grid are skipped, as are voxels with no element list.
                Grid.GetVoxelAddress( searchPt, addy, ref isOutside );
                if ( !isOutside )
                {
                    IwTArray<IwGridElement> found = Grid.GetVoxel( addy ).m_pElements;
                    if ( found == null ) continue;
                    int nNumberOfFound = found.Size;
                    if ( nNumberOfFound != 0 )
                    {
                        for ( int i = 0; i < nNumberOfFound; i++ )
                        {
                            object nearestNodeResult = found[i].GetElement();
                            if ( nearestNodeResult != null )
                            {
                                // With the POLYVERTEX contain type, the first non-null element
                                // ends the search with failure. Only the POLYBREP type collects
                                // candidates.
                                if ( ContainObjectType == IwQuadWrapContainObjectType.IW_SW_POLYVERTEX )
                                {
                                    return ( IwStatus.IW_SS_FAILURE );
                                }
                                if ( ContainObjectType == IwQuadWrapContainObjectType.IW_SW_POLYBREP )
                                {
                                    // Elements that are not IwPolyFace are ignored, and every
                                    // vertex of each face is a candidate.
                                    IwPolyFace nodeFace = nearestNodeResult as IwPolyFace;
                                    if ( nodeFace != null )
                                    {
                                        nodeFace.GetPolyVertices( nodes );
                                        int nNumberOfNodes = nodes.Size;
                                        for ( int nodeIndex = 0; nodeIndex < nNumberOfNodes; nodeIndex++ )
                                        {
                                            IwPolyVertex node = nodes[nodeIndex];

                                            IwVector3d vNearestPt = node.Point;

                                            // Distances are measured from ve itself, not from the
                                            // probe point, and are kept squared so the square root
                                            // is taken only once, at the end. A voxel reached by
                                            // more than one probe is scanned again, which cannot
                                            // change the minimum.
                                            double distanceSquared = ve.DistanceBetweenSquared( vNearestPt );
                                            if ( distanceSquared < searchMinDistSquared )
                                            {
                                                searchMinDistSquared = distanceSquared;
                                                nearestMeshNodeInfo = node;
                                            }

                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }

            if ( searchMinDistSquared == 1.7976931348623158E+307 || nearestMeshNodeInfo == null )
            {
                return ( IwStatus.IW_SS_FAILURE );
            }
            // For example, a best squared distance of 9 gives nearestDist 3.
            nearestDist = Math.Sqrt( searchMinDistSquared );
            return ( IwStatus.IW_SS_SUCCESS );
        }

        /// <summary>
        /// Finds the averaged normal to a polyvertex
        /// </summary>
        /// <param name="polyVertex"></param>
        /// <param name="normalVector"></param>
        /// <returns></returns>
        static IwStatus ComputeVertexNormal( IwPolyVertex polyVertex, out IwVector3d normalVector )
        {
            // Always returns success; the normal is ComputeAverageNormal(true) of the vertex.
            normalVector = polyVertex.ComputeAverageNormal( true );
            return ( IwStatus.IW_SS_SUCCESS );
        }


        /// <summary>
        /// Ray fires normal to the polyvertex both first and second "half-space"
        /// </summary>
        /// <param name="polyVertex"></param>
        /// <param name="radiusSearch"></param>
        /// <param name="rayLength"></param>
        /// <param name="pointPair"></param>
        /// <returns></returns>
        IwStatus SolveVertexProjection( IwPolyVertex polyVertex, double radiusSearch, double rayLength, out IwVector3d pointPair )
        {
            // pointPair starts as the vertex's own point, so if neither ray yields a solution, the
            // vertex is returned unchanged with success.
            pointPair = polyVertex.Point;
            double fHighestWeight = 1.7976931348623158E+307;
            IwSolutionArray solArray = new IwSolutionArray( 4 );

            double dLeastDist = 1.7976931348623158E+307;
            IwVector3d startPoint = polyVertex.Point;
            IwVector3d testNormal;
            IwStatus status = ComputeVertexNormal( polyVertex, out testNormal );

            // The first ray goes against the averaged normal and the second along it; only slot 0
            // of rayDirectionArray changes between them.
            IwVector3d split_plane_normal = -1.0 * testNormal;

            IwVector3d[] rayDirectionArray = new IwVector3d[2];
            rayDirectionArray[0] = split_plane_normal;

            for ( int whichRay = 0; whichRay < 2; whichRay++ )
            {
                IwMeshSolverBVH.MeshPointSolve( Mesh, startPoint,
                                               (IwSolverOperationType)9,
                                               (IwSolutionRequestedType)0,
                                               rayLength,
                                               dLeastDist, rayDirectionArray, solArray );
                // Setting the direction here, after the first solve, is what makes the second pass
                // fire along testNormal.
                rayDirectionArray[0] = testNormal; // Go the other way next;
                if ( solArray.Size != 0 )
                {
                    IwSolution solution = solArray[0];
                    double solutionValue = solution.m_vStart.m_dSolutionValue;
                    // fHighestWeight holds the smallest solution value so far. If the two rays
                    // give values 0.4 and then 0.2, the second ray's point is kept.
                    if ( solutionValue < fHighestWeight )
                    {
                        fHighestWeight = solutionValue;
                        IwVector3d some_vec = new IwVector3d();
                        // The point is copied from the first three components of the solution's
                        // start data.
                        some_vec.x = solution.m_vStart[0];
                        some_vec.y = solution.m_vStart[1];
                        some_vec.z = solution.m_vStart[2];
                        pointPair = some_vec;
                    }
                }
            }
            return ( IwStatus.IW_SS_SUCCESS );
        }

        /// <summary>
        /// Solves the vertices against the mesh in parallel ranges.
        /// </summary>
        /// <param name="tArray"></param>
        /// <param name="mesh"></param>
        /// <param name="tolerance"></param>
        /// <param name="scale"></param>
        /// <param name="normals"></param>
        /// <param name="hashKeys"></param>
        /// <param name="bTweaked"></param>
        /// <param name="filterUnusedVertices"></param>
        /// <returns></returns>
        IwStatus SolvePointsInParallel( IwTArray<IwPolyVertex> tArray,
            IwMesh mesh, double tolerance, double scale, IwTArray<IwVector3d> normals,
            HashSet<IwPolyVertex> hashKeys, out bool bTweaked, bool filterUnusedVertices = false )
        {
            // All inputs are packed into one ParallelSolveState, and its SolveRange is invoked for
            // each index range, so this object is the shared state the worker ranges read.
            ParallelSolveState state = new ParallelSolveState();
            state.Vertices = tArray;
            state.SourceMesh = mesh;
            state.Tolerance = tolerance;
            state.Scale = scale;
            state.Normals = normals;
            bTweaked = false;
            int nNodes = state.Vertices.Size;
            // An empty vertex array returns before the normals are resized or any solve runs.
            if ( nNodes == 0 )
            {
                return ( IwStatus.IW_SS_SUCCESS );
            }

            // Normals is sized to one entry per vertex before the parallel loop starts.
            state.Normals.SetSize( nNodes );
            int nProcessorCount = Environment.ProcessorCount;
            nProcessorCount = nProcessorCount * 4;
            // The range size is the vertex count divided by four times the core count, at least 1.
            // With 1000 vertices on 8 cores this gives 1000 / 32 = 31, so the ranges are [0,31),
            // [31,62) and so on, 33 in all, with a shorter last one. With 10 vertices the division
            // gives 0, which is raised to 1.
            OrderablePartitioner<Tuple<int, int>> rangePartitioner = Partitioner.Create( 0, nNodes, Math.Max( 1, nNodes / nProcessorCount ) );

            // solArray serves only the single solve made on the calling thread, which runs before
            // any parallel range starts.
            IwSolutionArray solArray = new IwSolutionArray( 4 );

            /* first solve just to warm up the caches */
            IwMeshSolverBVH.MeshPointSolve( state.SourceMesh, new IwVector3d( 0.0, 0.0, 0.0 ), (IwSolverOperationType)3, (IwSolutionRequestedType)0, state.Tolerance,
                1.7976931348623158E+307, null, solArray );

            // Parallel.ForEach returns only after every range has run, and an exception in any
            // range surfaces here as an AggregateException.
            ParallelLoopResult results =
                Parallel.ForEach( rangePartitioner, new Action<Tuple<int, int>>( state.SolveRange ) );

            return ( IwStatus.IW_SS_SUCCESS );
        }


        /// <summary>
        /// Collects the polyedges whose both end vertices are used by more than five polyfaces
        /// </summary>
        /// <param name="pPolyBrep"></param>
        /// <param name="vEdges"></param>
        /// <returns></returns>
        IwStatus CollectHighValenceEdges( IwPolyBrep pPolyBrep, IwTArray<IwPolyEdge> vEdges )
        {
            // vEdges is cleared, so it holds only this call's result.
            vEdges.ReSet();
            HashSet<IwPolyVertex> set_of_boundary_poly_verts = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> vec_of_brep_verts = IwPolyVertex.Bin.RecycleArray();
            IwTArray<IwPolyFace> vec_of_brep_face = IwPolyFace.Bin.RecycleArray();

            pPolyBrep.GetPolyVertices( vec_of_brep_verts );

            int num_initial_verts = vec_of_brep_verts.Size;
            for ( int i = 0; i < num_initial_verts; i++ )
            {
                IwPolyVertex poly_vert = vec_of_brep_verts[i];
                poly_vert.GetPolyFaces( vec_of_brep_face );

                // More than five faces means six or more: a vertex on 6 faces enters the set,
                // while one on 5 does not.
                if ( vec_of_brep_face.Size > 5 )
                {
                    bool res = set_of_boundary_poly_verts.Add( poly_vert );
                }
            }

            IwTArray<IwPolyEdge> vec_of_brep_edges = IwPolyEdge.Bin.RecycleArray();
            pPolyBrep.GetPolyEdges( vec_of_brep_edges );
            int num_final_edges = vec_of_brep_edges.Size;
            for ( int i = 0; i < num_final_edges; i++ )
            {
                IwPolyEdge edge = vec_of_brep_edges[i];
                IwPolyVertex vertex0 = edge.StartVertex;
                IwPolyVertex vertex1 = edge.EndVertex;
                // An edge qualifies only when both its start vertex and its end vertex are in the
                // set.
                if ( set_of_boundary_poly_verts.Contains( vertex0 ) )
                {
                    if ( set_of_boundary_poly_verts.Contains( vertex1 ) )
                    {
                        vEdges.Add( edge );
                    }
                }
            }
            return ( IwStatus.IW_SS_SUCCESS );
        }

        /// <summary>
        /// Collects the edges of edges_set that run from the start to the end vertex of edge,
        /// followed by their radial edges.
        /// </summary>
        /// <param name="edge"></param>
        /// <param name="edges_set"></param>
        /// <param name="rMatchingEdges"></param>
        /// <returns></returns>
        static IwStatus CollectEdgeLoop( IwPolyEdge edge, HashSet<IwPolyEdge> edges_set,
                                                                                IwTArray<IwPolyEdge> rMatchingEdges )
        {
            // Only edges leaving vertA are scanned. A match must be in edges_set and run exactly
            // from vertA to vertB, and the input edge itself qualifies when it is in the set.
            rMatchingEdges.ReSet();

            HashSet<IwPolyEdge> output_edges = new HashSet<IwPolyEdge>();

            IwTArray<IwPolyEdge> vec_of_brep_edges = IwPolyEdge.Bin.RecycleArray();
            IwPolyVertex vertA = edge.StartVertex;
            IwPolyVertex vertB = edge.EndVertex;

            bool isDebug = false;
            if ( isDebug )
            {
                Gfx.Erase();
                Gfx.Black();
                edge.PolyBrep.Draw();
                Gfx.Red();
                edge.Draw();
                vertA.Point.Draw();
                Gfx.Show( false );
            }
            
            vertA.GetStartingPolyEdges( vec_of_brep_edges );
            int num_starting_edges = vec_of_brep_edges.Size;
            for ( int i = 0; i < num_starting_edges; i++ )
            {
                IwPolyEdge starting_edge = vec_of_brep_edges[i];

                if ( isDebug )
                {
                    Gfx.Green();
                    starting_edge.Draw();
                    Gfx.Show( false );
                }
                if ( edges_set.Contains( starting_edge ) )
                {
                    IwPolyVertex new_starting_poly_vertex = starting_edge.StartVertex;
                    IwPolyVertex new_ending_poly_vertex = starting_edge.EndVertex;

                    if ( new_starting_poly_vertex == vertA && new_ending_poly_vertex == vertB )
                    {
                        rMatchingEdges.Add( starting_edge );
                    }
                }
            }

            // The count is taken before appending, so the radials added below are not expanded
            // themselves. The result is the direct matches followed by their radials in the same
            // order, for example [a, b, ra, rb].
            int num_edges = rMatchingEdges.Size;
            for ( int i = 0; i < num_edges; i++ )
            {
                IwPolyEdge radial_edge = rMatchingEdges[i].Radial;
                // A match without a radial fails the call and leaves the partial list in
                // rMatchingEdges.
                if ( radial_edge == null )
                {
                    return ( IwStatus.IW_SS_FAILURE );
                }
                rMatchingEdges.Add( radial_edge );
            }

            return ( IwStatus.IW_SS_SUCCESS );
        }

        /// <summary>
        /// Makes both edges lamina and glues each of them to the former radial edge of the other.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        static IwStatus GlueLaminaPair( IwPolyEdge a, IwPolyEdge b )
        {
            // The radials are read before MakeLamina, so the original partners are still known
            // when gluing.
            IwPolyEdge ra = a.Radial;
            IwPolyEdge rb = b.Radial;

            a.MakeLamina();
            b.MakeLamina();

            IwPolyBrep brep = a.PolyBrep;
            IwTArray<IwPolyEdge> edges_out = IwPolyEdge.Bin.RecycleArray();

            // The partners are swapped: a, which was paired with ra, is glued to rb, and b is
            // glued to ra.
            brep.GlueEdges( a, rb, (IwOrientationType)1, edges_out, null );

            brep.GlueEdges( b, ra, (IwOrientationType)1, edges_out, null );

            return ( IwStatus.IW_SS_SUCCESS );
        }

        /// <summary>
        /// Glues the lamina edge pairs found between high valence vertices
        /// </summary>
        /// <param name="pPolyBrep"></param>
        /// <returns></returns>
        IwStatus GlueLaminaEdges( IwPolyBrep pPolyBrep )
        {
            IwTArray<IwPolyEdge> vEdges = IwPolyEdge.Bin.RecycleArray();

            // vEdges holds every edge whose two end vertices each touch more than five faces.
            IwStatus status = CollectHighValenceEdges( pPolyBrep, vEdges );

            bool debug_draw = false;

            if ( debug_draw )
            {
                Gfx.Erase();
                Gfx.Black();
                pPolyBrep.Draw();
                Gfx.Red();
                for ( int i = 0; i < vEdges.Size; ++i )
                {
                    vEdges[i].Draw();
                }
                Gfx.Show( false );

                HashSet<IwPolyEdge> old_edges = new HashSet<IwPolyEdge>();
                Gfx.Green();
                for ( int i = 0; i < vEdges.Size; ++i )
                {
                    IwPolyEdge edge_0 = vEdges[i];
                    if ( !old_edges.Contains( edge_0 ) )
                    {
                        IwPolyEdge edge_1 = edge_0.Radial;
                        if ( old_edges.Contains( edge_1 ) )
                        {
                            Console.Write( StringTable.EmbeddedResourceLoader.GetString( 3728 ) );
                        }

                        IwPolyFace face0 = edge_0.PolyFace;
                        IwPolyFace face1 = edge_1.PolyFace;

                        face0.Draw();
                        face1.Draw();

                        if ( debug_draw ) Gfx.Show( false );
                        bool res0 = old_edges.Add( edge_0 );
                        bool res1 = old_edges.Add( edge_1 );
                    }
                }
                Gfx.Show( false );
            }

            int group_size = vEdges.Size;

            // CollectEdgeLoop uses this set, so only the edges found above can be matched.
            HashSet<IwPolyEdge> vec_of_original_edges = new HashSet<IwPolyEdge>();
            for ( int i = 0; i < group_size; i++ )
            {
                IwPolyEdge edge = vEdges[i];
                bool res = vec_of_original_edges.Add( edge );
            }

            IwTArray<IwPolyEdge> pairs_of_edges_to_glue = IwPolyEdge.Bin.RecycleArray();

            // all_brep_edges records every edge already placed in a group, so each group is
            // collected once, whichever of its four edges is met first.
            HashSet<IwPolyEdge> all_brep_edges = new HashSet<IwPolyEdge>();

            IwTArray<IwPolyEdge> matching_edges = IwPolyEdge.Bin.RecycleArray();

            for ( int i = 0; i < group_size; i++ )
            {
                IwPolyEdge edge = vEdges[i];

                if ( !all_brep_edges.Contains( edge ) )
                {
                    IwStatus match_status = CollectEdgeLoop( edge, vec_of_original_edges, matching_edges );

                    if ( match_status != IwStatus.IW_SS_SUCCESS )
                    {
                        return ( IwStatus.IW_SS_FAILURE );
                    };

                    int num_matching_edges = matching_edges.Size;
                    // Exactly four edges are required: two running from the same start to the same
                    // end, plus their two radials. Any other count aborts, and because gluing
                    // happens only after all groups are collected, an abort leaves the brep's
                    // topology unchanged.
                    if ( num_matching_edges % 2 != 0 || num_matching_edges != 4 )
                    {
                        return ( IwStatus.IW_SS_FAILURE );
                    }
                    for ( int j = 0; j < num_matching_edges; j++ )
                    {
                        IwPolyEdge matching_edge = matching_edges[j];
                        bool res = all_brep_edges.Add( matching_edge );
                    }

                    // Entries 0 and 1 are the two same-direction edges, and GlueLaminaPair reads
                    // their radials itself. For example, e1 and e2, both from A to B with radials
                    // r1 and r2, end up glued as e1 with r2 and e2 with r1.
                    pairs_of_edges_to_glue.Add( matching_edges[0] );
                    pairs_of_edges_to_glue.Add( matching_edges[1] );
                }
            }

            int num_lamination_pairs = pairs_of_edges_to_glue.Size;
            // Pairs are read two at a time, matching the two entries added per group.
            for ( int i = 0; i < num_lamination_pairs; i += 2 )
            {
                IwPolyEdge edge_init = pairs_of_edges_to_glue[i];
                IwPolyEdge edge_radial = pairs_of_edges_to_glue[i + 1];

                IwStatus glue_status = GlueLaminaPair( edge_init, edge_radial );
            }

            if ( debug_draw )
            {
                Gfx.Erase();
                Gfx.Black();
                pPolyBrep.Draw();
                Gfx.Red();

                for ( int i = 0; i < num_lamination_pairs; i += 2 )
                {
                    IwPolyEdge a = pairs_of_edges_to_glue[i];
                    IwPolyEdge b = pairs_of_edges_to_glue[i + 1];

                    IwPolyFace faceA = a.PolyFace;
                    IwPolyFace faceB = a.Radial.PolyFace;

                    faceA.Draw();
                    faceB.Draw();

                    if ( debug_draw ) Gfx.Show( false );

                    IwPolyVertex v0 = a.StartVertex;
                    IwPolyVertex v1 = a.EndVertex;

                    v0.Point.Draw();
                    if ( debug_draw ) Gfx.Show( false );
                }
            }

            return ( IwStatus.IW_SS_SUCCESS );
        }
    }
}
