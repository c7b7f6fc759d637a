using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// The IwVertexuse joins a IwVertex to an IwEdgeuse, IwLoopuse or IwShell object.
    /// </summary>
    public class IwVertexuse : IwTopology
    {
        //------------------------------------------------------------------------------------------------------
        #region mandatory nested RecycleBin technology 
        [ThreadStatic] static IwTArrayRecycleBin<IwVertexuse> bin;

        /// <summary>A thread-specific data repository where there is one instance per thread that accesses IwVertexuse.</summary>
        public static IwTArrayRecycleBin<IwVertexuse> Bin
        {
            get
            {
                if (bin == null)
                { bin = new IwTArrayRecycleBin<IwVertexuse>(); }
                return bin;
            }
        }
        #endregion mandatory nested RecycleBin technology

        /// <summary>
        /// m_eTopologyType decides which type m_pOwner is cast to: edgeuse, loopuse or shell.
        /// </summary>
        internal IwTopologyType m_eTopologyType;
        internal IwTopology m_pOwner;

        /// <summary>Constructor.</summary>
        public IwVertexuse()
        {
            m_pOwner = null;
        }

        /// <summary>
        /// Compute a u,v parameter for vertexuse set on a face based on it's point so the 
        /// face trim vertex can be written.
        /// </summary>
        /// <param name="rUVPoint">The u,v point on the face's surface corresponding to this 
        /// vertexuse's 3d vertex point position.</param>
        /// <param name="surfaceForDrop">The surface associated to this vertexuse's parent</param>
        public void ComputeUVPoint(ref IwVector2d rUVPoint, IwSurface surfaceForDrop)
        {
            IwVector2d pt = new IwVector2d();

            IwVertex vertex = Vertex;
            IwVector3d point3d = vertex.Point;
            IwFace face = Faceuse.Face;
            IwAssert.NotNull(face);
            IwSurface surface = surfaceForDrop;
            IwAssert.NotNull(surface);

            IwExtent2d uvDomain = face.UVDomain;

            if (IsEdgeVertexuse())
            {
                IwEdgeuse edgeUse = Edgeuse;
                IwAssert.NotNull(edgeUse);
                IwVector3d point = new IwVector3d();
                IwVector3d tangent = new IwVector3d();
                edgeUse.NormalizedEvaluate(0.0, true, ref point, ref tangent);
                IwSolution solution = new IwSolution();
                // The 3D x and y are used directly as a starting uv guess. They are clamped into
                // the face domain so the local solver starts inside it.
                IwVector2d guess = new IwVector2d(point.x, point.y);
                guess = uvDomain.ClampPoint2d(guess);
                // A cheap local solve comes first. The global solve below runs only if this one
                // fails or lands farther than the combined vertex plus face tolerance.
                surface.LocalPointSolve(face.UVDomain, IwSolverOperationType.Minimize, point3d,
                    guess, out bool bSolveValid, ref solution);

                if (!bSolveValid || solution.m_vStart.m_dSolutionValue > vertex.Tolerance + face.Tolerance)
                {
                    IwSolutionArray solutions = IwSolutionArray.RecycleSolution();

                    try
                    {
                        IwSurfaceCacheRef surfRef = IwSurface.GetSurfaceCacheRef(surface);
                        IwAssert.NotNull(surfRef);
                        // The cache is checked out and its flags are forced for the solve. Both
                        // are restored in finally, so the cache is left as it was found even if
                        // the solve throws.
                        IwCacheMgr.CheckOutCache(surfRef);

                        bool bTestVal = surfRef.PointTestEnabled;
                        surfRef.PointTestEnabled = false;
                        bool procBound = surfRef.ProcessBoundaryCurvesFlag;
                        surfRef.ProcessBoundaryCurvesFlag = true;

                        try
                        {
                            surface.GlobalPointSolve(face.UVDomain, IwSolverOperationType.Minimize, point3d, vertex.Tolerance + face.Tolerance, 
                                                     null, IwSolutionRequestedType.Single, solutions);

                        }
                        finally
                        {
                            IwCacheMgr.CheckInCache(surfRef);
                            surfRef.PointTestEnabled = bTestVal;
                            surfRef.ProcessBoundaryCurvesFlag = procBound;
                        }

                        // With no global solution, the assert fires and the local solution is kept.
                        if (solutions.Size < 1)
                            IwAssert.Fails();
                        else
                            solution = solutions[0];
                    }
                    finally
                    {
                        IwSolutionArray.RecycleSolution(solutions);
                    }
                }
                if (solution.m_vStart.m_dSolutionValue > vertex.Tolerance + face.Tolerance)
                {
                    // A gap more than 1000 times the combined tolerance is flagged, but the
                    // tolerance is still widened.
                    if (solution.m_vStart.m_dSolutionValue / 1000.0 > vertex.Tolerance + face.Tolerance)
                        IwAssert.Message("The numerics got waaaay out of whack. Technician should return iron to Model Maker");
                    // The vertex tolerance grows to twice the final gap. For example, a gap of
                    // 0.003 gives 0.006, which keeps the vertex valid on this face.
                    vertex.Tolerance = solution.m_vStart.m_dSolutionValue * 2.0;
                }
                pt.Set(solution.m_vStart[0], solution.m_vStart[1]);
            }
            else if (IsLoopVertexuse())
            {
                IwSolutionArray solutions = IwSolutionArray.RecycleSolution();

                try
                {
                    IwSurfaceCacheRef surfRef = IwSurface.GetSurfaceCacheRef(surface);
                    IwAssert.NotNull(surfRef);
                    IwCacheMgr.CheckOutCache(surfRef);

                    bool bTestVal = surfRef.PointTestEnabled;
                    surfRef.PointTestEnabled = false;
                    bool procBoundVal = surfRef.ProcessBoundaryCurvesFlag;
                    surfRef.ProcessBoundaryCurvesFlag = true;

                    try
                    {
                        // A loop vertexuse has no edge to seed a guess, so it uses a global
                        // intersect. The first of all solutions is taken.
                        surface.GlobalPointSolve(face.UVDomain, IwSolverOperationType.Intersect, point3d, vertex.Tolerance + face.Tolerance,
                                                 null, IwSolutionRequestedType.All, solutions);
                    }
                    finally
                    {
                        IwCacheMgr.CheckInCache(surfRef);
                        surfRef.PointTestEnabled = bTestVal;
                        surfRef.ProcessBoundaryCurvesFlag = procBoundVal;
                    }
                    if (solutions.Size > 0)
                    {
                        IwSolution solution = solutions[0];
                        pt = new IwVector2d(solution.m_vStart[0], solution.m_vStart[1]);
                    }
                    else
                        IwAssert.Fails();
                }
                finally
                {
                    IwSolutionArray.RecycleSolution(solutions);
                }
            }
            else
                IwAssert.Fails();

            // If an assert path falls through, pt is still the default-constructed value.
            rUVPoint = pt;
        }

        // Virtualized base class accessors.

        /// <summary> return the edgeuse of this vertexuse if is is an edge vertexuse.</summary>
        public IwEdgeuse Edgeuse
        {
            get
            {
                // This is valid only for edge vertexuses. The assert guards the cast.
                IwAssert.IsTrue(IsEdgeVertexuse());
                return m_pOwner as IwEdgeuse;
            }
        }

        /// <summary>
        /// return the faceuse of this vertexuse, but be very careful used to be dangerous, because in the
        /// case of an EdgeVertexUse, this would return one of the faceuses of the TWO possible Faceuses (references to the 
        /// same Face** in each - but opposite IwEdge orientation) the IwEdge could be referenced by, enough to cause wrong
        /// answers or even a silent crash.
        /// </summary>
        public IwFaceuse Faceuse
        {
            get
            {
                if (m_eTopologyType == IwTopologyType.IwShell)
                {
                    IwAssert.Message("You fools!  You got faceuse from the vertexuse of an open shell!  Idiots!");
                    return null;
                }
                if (m_eTopologyType == IwTopologyType.IwEdgeuse)
                {
                    IwEdgeuse pEdgeuse = m_pOwner as IwEdgeuse;
                    IwAssert.NotNull(pEdgeuse);
                    return pEdgeuse.Faceuse;
                }
                if (m_eTopologyType == IwTopologyType.IwLoopuse)
                {
                    IwLoopuse loopuse = m_pOwner as IwLoopuse;
                    IwAssert.NotNull(loopuse);
                    return loopuse.Faceuse;
                }
                IwAssert.Message("You fools!  You got faceuse from the vertexuse of an open shell!  Idiots!");
                return null;
            }
        }

        /// <summary> return the Loopuse if this vertexuse is on a loopuse, or find the loopuse of the edgeuse, which
        /// is not as efficeint as being passed a vertexuse on a loopuse.</summary>
        public IwLoopuse Loopuse
        {
            get
            {
                IwLoopuse pLoopuse = null;
                // An edgeuse reaches its loop through one extra hop. A shell use has no loop and
                // yields null after the assert.
                if (m_eTopologyType == IwTopologyType.IwEdgeuse)
                    pLoopuse = Edgeuse.Loopuse;
                else if (m_eTopologyType == IwTopologyType.IwLoopuse)
                    pLoopuse = m_pOwner as IwLoopuse;
                else
                    IwAssert.IsTrue(false);
                return pLoopuse;
            }
        }

        /// <summary> return the Shell on which this vertexuse appears, if it is a wire vertexuse.
        /// Use Owner if you know if it is a wire vertex.</summary>
        override public IwShell Shell
        {
            get
            {
                IwShell pShell = null;
                if (m_eTopologyType == IwTopologyType.IwShell)
                    pShell = m_pOwner as IwShell;
                else if (m_eTopologyType == IwTopologyType.IwEdgeuse)
                {
                    IwEdgeuse pEdgeuse = m_pOwner as IwEdgeuse;
                    IwAssert.IsTrue(pEdgeuse != null);
                    pShell = pEdgeuse.Shell;
                }
                else if (m_eTopologyType == IwTopologyType.IwLoopuse)
                {
                    IwLoopuse pLoopuse = m_pOwner as IwLoopuse;
                    IwAssert.IsTrue(pLoopuse != null);
                    IwFaceuse pFaceuse = pLoopuse.Faceuse;
                    IwAssert.IsTrue(pFaceuse != null);
                    pShell = pFaceuse.Shell;
                }

                // Every owner kind must resolve to a shell. A null here means the owner chain is
                // incomplete.
                IwAssert.IsTrue(pShell != null);

                return pShell;
            }
        }

        /// <summary> return the IwVertex that is this IwVertexuse 's owner, geometrically</summary>
        public IwVertex Vertex
        {
            get { return ListOwner as IwVertex; }
        }

        /// <summary>
        /// Determine if this vertexuse is a surface parameter space vertex.
        /// </summary>
        /// <returns>A <see cref="bool"/> indicating this is a vertexuse on a closed loop.</returns>
        public bool IsLoopVertexuse()
        {
            bool result = false;
            if (m_eTopologyType == IwTopologyType.IwLoopuse)
                result = true;
            return result;
        }

        /// <summary>
        /// Determine if this vertexuse is a Shell vertexuse.
        /// </summary>
        /// <returns>A <see cref="bool"/> indicating this is a vertexuse on a wire shell.</returns>
        public bool IsShellVertexuse()
        {
            bool result = false;
            if (m_eTopologyType == IwTopologyType.IwShell)
                result = true;
            return result;
        }

        /// <summary>
        /// Determine if this vertexuse is an Edge vertexuse.
        /// </summary>
        /// <returns>A <see cref="bool"/> indicating this is a vertexuse on an edge.</returns>
        public bool IsEdgeVertexuse()
        {
            bool result = false;
            if (m_eTopologyType == IwTopologyType.IwEdgeuse)
                result = true;
            return result;
        }

        /// <summary>
        /// Determines if this IwVertexuse, is an edge vertexuse and the edge is a wire and a strut.
        /// </summary>
        /// <returns>A <see cref="bool"/> indicating this is a vertexuse edge is a strut on a wire.</returns>
        public bool IsStrutVertexuse()
        {
            bool result = false;
            if (IsEdgeVertexuse())
            {
                IwEdgeuse pEdgeuse = Edgeuse;
                IwEdgeuse pMateEdgeuse = pEdgeuse.CWEdgeuse;
                // A strut is an edge used twice in a row: its clockwise neighbour edgeuse is a
                // different use of the same edge.
                if (pEdgeuse != null && pMateEdgeuse != null && pEdgeuse != pMateEdgeuse)
                {
                    if (pEdgeuse.Edge == pMateEdgeuse.Edge)
                        result = true;
                }
            }
            return result;
        }
    }
}
