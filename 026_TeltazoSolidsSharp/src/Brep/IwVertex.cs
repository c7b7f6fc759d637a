using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// An IwVertex represents a single topological point in a topological model.
    /// IwVertex is a derived class of the <see cref="IwTopology">IwTopology</see> class, which in turn is a derived class of the
    /// <see cref="IwTreeObject">IwTreeObject</see> class.  As such, topology of the model is strictly observed.  IwVertex themselves are
    /// bounded in this entity structure by references to IwVertexuse, IwEdge, and IwCurve objects.
    /// </summary>
    /// <remarks>
    /// <para>
    /// IwVertex objects are referenced by the Point member of one or more IwVertexuse objects.  The actual point location of the
    /// IwVertex is stored in the IwVertex.Point location, and that location's geometric validity within the parameter space of all
    /// referenced IwSurface objects and along all referenced IwCurve objects is assured and enforced.  If a difference exists
    /// within one or more parameter space, but the point is considered to be within the interference tolerance of the model, then
    /// the maximum difference is recorded in the IwVertex.Tolerance member.
    /// </para>
    /// </remarks>
    public class IwVertex : IwTopology, IIdentifiable
    {
        //------------------------------------------------------------------------------------------------------
        #region mandatory nested RecycleBin technology 
        [ThreadStatic] static IwTArrayRecycleBin<IwVertex> bin;

        /// <summary>A thread-specific data repository where there is one instance per thread that accesses IwVertex.</summary>
        public static IwTArrayRecycleBin<IwVertex> Bin
        {
            // The bin field is [ThreadStatic], so each thread sees null on first access and builds
            // its own bin here. An initializer on the field would only run for the first thread.
            get
            {
                if (bin == null)
                { bin = new IwTArrayRecycleBin<IwVertex>(); }
                return bin;
            }
        }
        #endregion mandatory nested RecycleBin technology

        //--Members------------------------------------------------------------------------


        /// <summary> coordinates of this vertex in model space</summary>
        IwVector3d m_point;

        /// <summary>
        /// This is the largest deviation allowed between Point and the geometry that uses this
        /// vertex. Set it through SetTolerance or Tolerance so that the grow-only rule applies.
        /// </summary>
        double m_dTolerance;

        internal int nodeNumber;



        /// <summary> constructor </summary>
        public IwVertex() : base()
        {
        }

        /// <summary>
        /// UniqueId and nodeNumber are the same value. Notify copies it onto the copy after a copy
        /// operation.
        /// </summary>
        public int UniqueId { get { return nodeNumber; } set { nodeNumber = value; } }
        /// <summary>
        /// Gets/Sets the material ID associated with this vertex.
        /// </summary>
        public int MaterialID
        {
            // MaterialID is stored in UserIndex2, so writing either one changes the other.
            get { return UserIndex2; }
            set { UserIndex2 = value; }
        }

        /// <summary> always need to do this if you declare your own the serialization constructor.</summary>
        [System.Runtime.Serialization.OnSerializing]
        public void OnSerializing(System.Runtime.Serialization.StreamingContext sc)
        { }


        /// <summary> Accessor to the 3D point of this Topology entity. </summary>
        public IwVector3d Point
        {
            get { return m_point; }
            set { m_point = value; }
        }

        /// <summary>
        /// Determine if two edges are tangent at a vertex within some angle in degrees.
        /// </summary>
        /// <param name="pE1">The first edge.</param>
        /// <param name="pE2">The second edge.</param>
        /// <param name="dAngleToleranceDeg">The tolerance of the angle in degrees.</param>
        /// <returns>A <see cref="bool"/> indicating the edges are tangent within the given tolerance.</returns>
        public bool AreEdgesTangent(IwEdge pE1, IwEdge pE2, double dAngleToleranceDeg)
        {
            // tangent1 is made to point away from this vertex along pE1. If pE1 ends here, its end
            // tangent points into the vertex, so it is negated.
            IwVector3d tangent1;
            if (pE1.StartVertex == this)
                pE1.GetEndTangent(true, out tangent1);
            else
            {
                pE1.GetEndTangent(false, out tangent1);
                tangent1 = -tangent1;
            }

            // tangent2 is made to point into this vertex along pE2, which is the opposite
            // convention to tangent1. If pE1 leaves the vertex smoothly where pE2 arrives, the two
            // vectors agree and the angle is near zero.
            IwVector3d tangent2;
            if (pE2.StartVertex == this)
            {
                pE2.GetEndTangent(true, out tangent2);
                tangent2 = -tangent2;
            }
            else
                pE2.GetEndTangent(false, out tangent2);

            double dAngleRadians;
            // The angle is converted to degrees before the comparison. For example, 0.01 rad is
            // about 0.573°, which is tangent for a 1° tolerance.
            tangent1.AngleBetweenInRadians(tangent2, out dAngleRadians);
            // The comparison is strict, so an angle exactly equal to the tolerance counts as not
            // tangent.
            if (dAngleRadians * 180.0 / Math.PI < dAngleToleranceDeg)
                return true;

            return false;
        }

        /// <summary>
        /// Get a shell in a region that is connected to this vertex.
        /// </summary>
        /// <param name="cpRegion">The region being requested.</param>
        /// <param name="rpShell">The return shell in the region.</param>
        public void GetShellInRegion(IwRegion cpRegion, out IwShell rpShell)
        {
            // rpShell stays null when no vertexuse lies in cpRegion. Only then does the method
            // reach the assert below.
            rpShell = null;
            IwTArray<IwVertexuse> pVertexuses = IwVertexuse.Bin.RecycleArray();

            try
            {
                // Get all shells that this vertex is part of.
                GetVertexuses(pVertexuses);
                // The first vertexuse whose shell is in the region wins, so the order of the use
                // list decides which shell is returned.
                for (int i = 0; i < pVertexuses.Size; i++)
                {
                    IwShell pShell = pVertexuses[i].Shell;
                    if (pShell.Region == cpRegion)
                    {
                        rpShell = pShell;
                        return;
                    }
                }
            }
            finally
            {
                // This runs on the early return too, so the pooled array always goes back to the
                // bin.
                IwVertexuse.Bin.RecycleArray(pVertexuses);
            }

            // If we get here a region was requested that this vertex is not in, probably a logic error.
            IwAssert.Fails();
        }

        /// <summary>
        /// Determine if this vertex is used as a shell vertex of a shell, likely by a wire to a region.
        /// </summary>
        /// <returns>A <see cref="bool"/> indicating this vertex is a wire point in a region.</returns>
        public bool IsShellVertex()
        {
            bool result = false;
            // Only the head of the use list is inspected, so the answer reflects the primary
            // vertexuse alone.
            IwVertexuse pVertexuse = this.ListHead as IwVertexuse;
            if (pVertexuse == null)
                return false;

            if (pVertexuse.m_eTopologyType == IwTopologyType.IwShell)
                result = true;
            return result;
        }

        /// <summary>
        ///  Determine if this vertex is the end point of a wire curve, either isolated or as the end of a chain of connected curves.
        /// </summary>
        /// <returns>A <see cref="bool"/> indicating this vertex is a wire point in a region.</returns>
        public bool IsWireVertex()
        {
            IwTArray<IwEdge> pEdges = IwEdge.Bin.RecycleArray();
            try
            {
                // If no edges reference this vertex, the loop never runs and the method returns
                // true. An isolated vertex therefore counts as a wire vertex.
                GetEdges(pEdges);

                for (int i = 0; i < pEdges.Size; i++)
                    if (!pEdges[i].IsWire())
                        return false;
            }
            finally
            {
                IwEdge.Bin.RecycleArray(pEdges);
            }
            return true;
        }

        /// <summary>
        /// Determine if this vertex is the end of an edge that is lamina or isolated.
        /// </summary>
        /// <returns>A <see cref="bool"/> indicating this vertex is at the end of a lamina edge.</returns>
        public bool IsLaminaVertex()
        {
            IwTArray<IwEdge> pEdges = IwEdge.Bin.RecycleArray();
            try
            {
                // If there are no edges, this returns false. A single lamina edge is enough for
                // true.
                GetEdges(pEdges);

                for (int i = 0; i < pEdges.Size; i++)
                    if (pEdges[i].IsLamina())
                        return true;
            }
            finally
            {
                IwEdge.Bin.RecycleArray(pEdges);
            }
            return false;
        }

        /// <summary>
        /// Determine if a vertex is purely topological: not a corner or edge of a surface or body, i.e.
        /// it's boundaries are 2 edges, they're both colinear, and their external faceuse loops are 1 .
        /// </summary>
        /// <returns><see cref="bool"/> indiciating this vertex is a topological vertex.</returns>
        public bool IsTopologicalVertex()
        {
            IwTArray<IwEdge> edges = IwEdge.Bin.RecycleArray();
            try
            {
                GetEdges(edges);
                // GetEdges removes duplicates, so this means exactly two distinct edges meet here.
                if (edges.Size != 2)
                    return false;

                // Ensure the edges are on the same curve.
                IwEdge edge1 = edges[0];
                IwEdge edge2 = edges[1];
                IwCurve curve1 = edge1.Curve;
                IwCurve curve2 = edge2.Curve;
                if (curve1 != curve2)
                {
                    if (curve1 is IwLine && curve2 is IwLine)
                    {
                        // Project the line onto the XY plane and ensure the direction vectors
                        // are parallel from the start of the line for both lines.
                        IwVector3d[] pts1 = new IwVector3d[2];
                        IwVector3d[] pts2 = new IwVector3d[2];

                        // Each array receives the point in [0] and the first derivative in [1],
                        // both taken at the start of the edge's interval.
                        curve1.Evaluate(edge1.Interval.Min, 1, true, pts1);
                        curve2.Evaluate(edge2.Interval.Min, 1, true, pts2);

                        IwVector3d crossProd = pts1[1] * pts2[1]; 
                        // The threshold is squared because LengthSquared is compared, not the
                        // length: 1e-12 squared gives 1e-24.
                        if (crossProd.LengthSquared() > 1.0e-12 * 1.0e-12)
                            return false;

                        return true;
                    }
                    
                    // The tangents point into each edge, away from the vertex. A smooth
                    // pass-through therefore gives vectors that are nearly opposite. For example,
                    // 179.5° differs from 180° by 0.5, which is under 1°, so the result is true.
                    IwVector3d tan1;
                    if (edge1.StartVertex == this)
                        edge1.GetEndTangentIntoEdge(true, out tan1);
                    else
                        edge1.GetEndTangentIntoEdge(false, out tan1);
                    IwVector3d tan2;
                    if (edge2.StartVertex == this)
                        edge2.GetEndTangentIntoEdge(true, out tan2);
                    else
                        edge2.GetEndTangentIntoEdge(false, out tan2);

                    if (Math.Abs(tan1.AngleBetweenInDegrees(tan2) - 180.0) < 1.0)
                        return true;
                    return false;
                }

                // first get edge's start vertex and end vertex.
                IwVertex edge1StartVertex = edge1.StartVertex;
                IwVertex edge1EndVertex = edge1.GetOtherVertex(edge1StartVertex);
                IwVertex edge2StartVertex = edge2.StartVertex;
                IwVertex edge2EndVertex = edge2.GetOtherVertex(edge2StartVertex);

                // Make sure they're sharing two of their start and end vertices.
                if (edge1StartVertex == edge2EndVertex && edge1StartVertex == this)
                    return true;

                if (edge2StartVertex == edge1EndVertex && edge2StartVertex == this)
                    return true;

                return false;
            }
            finally
            {
                IwEdge.Bin.RecycleArray(edges);
            }
        }

        /// <summary>
        /// Get the default vertexuse of the vertex.
        /// </summary>
        public IwVertexuse PrimaryVertexuse
        {
            get
            {
                // With no uses, the vertex has no owner chain, and callers get null.
                if (ListHead == null)
                    return null;

                return this.ListHead as IwVertexuse;
            }
        }

        /// <summary> return the IwBrep object (if any) that owns this entity.</summary>
        override public IwBrep Brep
        {
            get
            {
                // Any break in the chain vertexuse → shell → region logs a message and gives null.
                // The shell must have a region before its Brep is used.
                IwBrep pBrep = null;
                IwVertexuse pVertexuse = PrimaryVertexuse;
                if (pVertexuse == null)
                    IwAssert.Message("Vertex knows about no brep!");
                else
                {
                    IwShell pShell = pVertexuse.Shell;
                    if (pShell == null)
                        IwAssert.Message("Vertex knows about no brep!");
                    else
                    {
                        if (pShell.Region == null)
                            IwAssert.Message("Vertex knows about no brep!");
                        else
                            pBrep = pShell.Brep;

                    }
                }

                return pBrep;
            }
        }

        /// <summary>
        /// Returns any edges that are common to this vertex and another vertex.
        /// </summary>
        /// <param name="pOtherVertex">Second vertex</param>
        /// <param name="rCommonEdges">A list of the common edges</param>
        public void GetCommonEdges(IwVertex pOtherVertex, IwTArray<IwEdge> rCommonEdges)
        {
            // The output is cleared first, so old contents never leak into the result.
            rCommonEdges.ReSet();

            IwTArray<IwEdge> edges1 = IwEdge.Bin.RecycleArray();
            IwTArray<IwEdge> edges2 = IwEdge.Bin.RecycleArray();
            try
            {
                GetEdges(edges1);
                pOtherVertex.GetEdges(edges2);
                edges1.FindCommonElements(edges2, rCommonEdges);
            }
            finally
            {
                IwEdge.Bin.RecycleArray(edges1);
                IwEdge.Bin.RecycleArray(edges2);
            }    
        }

        /// <summary>
        /// Return all vertexuses using this vertex.
        /// </summary>
        /// <param name="rVertexuses">List of vertexuses</param>
        public void GetVertexuses(IwTArray<IwVertexuse> rVertexuses)
        {
            GetListObjects<IwVertexuse>(rVertexuses);
        }

        /// <summary>
        /// Return all edges referencing this vertex.
        /// </summary>
        /// <param name="rEdges">List of edges</param>
        public void GetEdges(IwTArray<IwEdge> rEdges)
        {
            rEdges.ReSet();
            // The hash array writes into rEdges and keeps its entries unique. An edge whose two
            // ends are both this vertex is therefore listed once. 20 is an initial sizing hint.
            IwHashArray<IwEdge> hashedEdges = new IwHashArray<IwEdge>(rEdges, 20);

            IwTArray<IwVertexuse> vertexuses = IwVertexuse.Bin.RecycleArray();

            try
            {
                GetVertexuses(vertexuses);
                for (int i = 0; i < vertexuses.Size; i++)
                {
                    IwVertexuse vertex = vertexuses[i];
                    // Only edge vertexuses contribute. Loop and shell uses have no edge.
                    if (vertex.IsEdgeVertexuse())
                    {
                        IwEdge edge = vertex.Edgeuse.Edge;
                        bool isUnique = hashedEdges.AddUnique(edge);
                    }
                }
            }
            finally
            {
                IwVertexuse.Bin.RecycleArray(vertexuses);
            }
            
        }

        /// <summary>
        /// Return all edges referencing this vertex.
        /// </summary>
        public IwTArray<IwEdge> GetEdges()
        {
            IwTArray<IwEdge> returnValue = new IwTArray<IwEdge>(); 
            GetEdges(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Returns faces that are connected to this vertex.
        /// </summary>
        /// <param name="rFaces">List of faces that use this vertex.</param>
        public void GetFaces(IwTArray<IwFace> rFaces)
        {
            rFaces.ReSet();
            IwHashArray<IwFace> hashedFaces = new IwHashArray<IwFace>(rFaces, 20);

            IwTArray<IwVertexuse> vertexuses = IwVertexuse.Bin.RecycleArray();

            try
            {
                GetVertexuses(vertexuses);
                for (int i = 0; i < vertexuses.Size; i++)
                {
                    IwVertexuse vertex = vertexuses[i];
                    // Shell vertexuses are skipped because Faceuse has no answer for them. An
                    // edge's two faceuses share one face, so the dedup keeps each face once.
                    if (!vertex.IsShellVertexuse())
                    {
                        IwFaceuse face = vertex.Faceuse;
                        if (face != null)
                        {
                            IwFace pFace = face.Face;
                            bool isUnique = hashedFaces.AddUnique(pFace);
                        }
                    }
                }
            }
            finally
            {
                IwVertexuse.Bin.RecycleArray(vertexuses);
            }
        }

        /// <summary>
        /// Return all regions referencing this vertex.
        /// </summary>
        /// <param name="rRegions">List of regions.</param>
        public void GetRegions(IwTArray<IwRegion> rRegions)
        {
            rRegions.ReSet();
            IwTArray<IwVertexuse> vertexuses = IwVertexuse.Bin.RecycleArray();
            try
            {
                // Every vertexuse must resolve to a shell. The Shell accessor asserts otherwise.
                GetVertexuses(vertexuses);
                for (int i = 0; i < vertexuses.Size; i++)
                {
                    IwRegion region = vertexuses[i].Shell.Region;
                    bool isUnique = rRegions.AddUnique(region);
                }
            }
            finally
            {
                IwVertexuse.Bin.RecycleArray(vertexuses);
            }
        }

        /// <summary>
        /// Get the interference maximum as the shell/wire/edge radius around
        /// a vertex for which the vertex belongs to all edges and shells versus 
        /// the interfering ones.
        /// </summary>
        public double Tolerance
        {
            get
            {
                return m_dTolerance;
            }
            set
            {
                SetTolerance(value, true);
            }
        }

        /// <summary>
        /// Set the tolerance of this vertex, but only if the new tolerance is larger or bUpdateOnlyIfLarger is false.
        /// </summary>
        public void SetTolerance(double value, bool bUpdateOnlyIfLarger)
        {
            // A vertex with no uses accepts any value, even a smaller one. With uses and the flag
            // set, only a smaller value is rejected. An equal value is stored.
            if (PrimaryVertexuse != null)
            {
                IwBrep pBrep = this.Brep;
                if (pBrep != null && value > m_dTolerance)
                {
                    double dFirstPercent = pBrep.Tolerance * 100.0;
                }
                if (bUpdateOnlyIfLarger && value < m_dTolerance)
                    return;
            }
            m_dTolerance = value;
        }

        /// <summary>
        /// Find the vertexuse for this vertex that belongs to the given edge. If found the vertexuse
        /// is removed from this vertex.
        /// </summary>
        /// <param name="pEdge">The edge to find the usage on.</param>
        /// <returns>The vertexuse found or null if not found.</returns>
        public IwVertexuse FindAndRemoveVertexuseByEdge(IwEdge pEdge)
        {
            // The uses are collected into a separate array first, so removing one does not disturb
            // the loop. Only the first matching use is removed.
            IwTArray<IwVertexuse> pVertexuses = new IwTArray<IwVertexuse>(32);
            GetVertexuses(pVertexuses);

            for (int iVtxUse = 0; iVtxUse < pVertexuses.Size; iVtxUse++)
            {
                IwVertexuse pVertexuse = pVertexuses[iVtxUse];
                if (pVertexuse.Edgeuse.Edge == pEdge)
                {
                    this.Remove(pVertexuse);
                    return pVertexuse;
                }
            }

            return null;
        }

        /// <summary>
        /// Adjust the tolerance of this vertex if its location is outside its containing entities.
        /// </summary>
        public void UpdateTolerance()
        {
            IwTArray<IwVertexuse> pVertexuses = IwVertexuse.Bin.RecycleArray();
            try
            {
                this.GetVertexuses(pVertexuses);

                double maxTolDelta = 0.0;

                // check to see if vertex is within its own vertexuse domains.
                // if farther away than half the tolerance, then increase tolerance.
                for (int iVtxUses = 0; iVtxUses < pVertexuses.Size; iVtxUses++)
                {
                    IwVertexuse pVertexuse = pVertexuses[iVtxUses];
                    if (pVertexuse.IsEdgeVertexuse())
                    {
                        IwEdgeuse pEdgeuse = pVertexuse.Edgeuse;
                        IwAssert.NotNull(pEdgeuse);

                        IwVector3d pt = new IwVector3d();
                        IwVector3d tan = new IwVector3d();
                        // Normalized parameter 0.0 gives the start of the edgeuse. This point is
                        // compared against Point.
                        pEdgeuse.NormalizedEvaluate(0.0, false, ref pt, ref tan);
                        double dTolDelta = pt.DistanceBetween(Point);
                        if (dTolDelta > maxTolDelta)
                            maxTolDelta = dTolDelta;
                    }
                }
                // The tolerance is kept at twice the worst gap. For example, with tolerance 0.01
                // and a gap of 0.006, 0.006 > 0.005 gives a new tolerance of 0.012. The setter
                // never shrinks it.
                if (maxTolDelta > m_dTolerance / 2.0)
                    Tolerance = maxTolDelta * 2.0;
            }
            finally
            {
                IwVertexuse.Bin.RecycleArray(pVertexuses);
            }
        }

        /// <summary>
        /// Draws a collection of IwVertex objects.
        /// </summary>
        /// <param name="vertices">The collection of IwVertex objects to draw.</param>
        public static void dArray(IEnumerable<IwVertex> vertices)
        {
            // This draws all the vertices in one colour. DrawArray changes the colour per vertex
            // instead.
            Gfx.Cyan();
            foreach (IwVertex vertex in vertices)
                vertex.Draw();
            Gfx.Show(false);
        }


        /// <summary>
        /// Draw an array of IwVertex, changing the current color before each vertex.
        /// </summary>
        /// <param name="vertices">Set of vertex objects to draw.</param>
        public static void DrawArray(IEnumerable<IwVertex> vertices)
        {
            foreach (IwVertex vertex in vertices)
            {
                Gfx.ChangeCurrentColor();
                vertex.Draw();
            }
            // Show the graphics.
            Gfx.Show(false);

        }

        /// <summary>
        /// Notification of various topology editing operations on this vertex.
        /// </summary>
        /// <param name="eNotifyOperation">The IwNotifyOperation being executed.</param>
        /// <param name="pData1">First piece of associated data.</param>
        /// <param name="pData2">Second piece of associated data.</param>
        public override void Notify(IwNotifyOperation eNotifyOperation, IwAObject pData1 = null, IwAObject pData2 = null)
        {
            IwVertex pVertex = pData1 as IwVertex;
            // After a copy, pData1 is the new vertex. It inherits nodeNumber, so UniqueId survives
            // copying.
            if (eNotifyOperation == IwNotifyOperation.CopyNotification)
            {
                if (pVertex != null)
                    pVertex.nodeNumber = this.nodeNumber;
            }

            base.Notify(eNotifyOperation, pData1, pData2);
        }

        /// <summary>Output the graphics for this object to the IwDataInterface.</summary>
        public void OutputGraphics()
        {
        }

        /// <summary>
        /// Return a string with the class name and model coordinates for this point.
        /// </summary>
        /// <returns>A string containing the class name, this nodes number in the brep if applicable, and the point.</returns>
        public override string ToString()
        {
            return String.Format("{0} n:{1}, {2}, {3}, {4}", this.GetType(), NodeNumber, m_point.x,
                m_point.y, m_point.z);
        }


        //--Debug methods------------------------------------------------------------

        /// <summary>
        /// Draw just this vertex (warning - slow).
        /// </summary>
        public void DrawAndShow()
        {
            // This flushes the graphics for a single point, which is why it is slow when called
            // repeatedly.
            Draw();
            Gfx.Show(false);
        }

        /// <summary>
        /// Draw just this vertex.
        /// </summary>
        public void Draw()
        {
            m_point.Draw();
        }
    }
}
