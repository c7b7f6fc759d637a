/*
 * Represents one point of a 2D sketch and keeps its links to the sketch edges and constraints that
 * use it, together with an optional owned curve and a corner radius stored in the x component of
 * PointData. Constructors register the vertex with its owning sketch (SketchExecutive), send
 * AddSketchPoint through SketchNotify when a notifier is set and ask the sketch's VertexIdMapper
 * for an identifier; Dispose reverses this by detaching every edge and constraint. Queries walk
 * SketchEdges to find neighbouring vertices, Bezier control points and tangency at the vertex,
 * while SetPoint, ScaleDerivative and OntoCurve move or snap the vertex and UpdatePoint rebuilds
 * the corner fillet curve between two edges meeting here. WriteToDB and ReadFromDB serialize the
 * fields in one fixed order, storing edges by their UserIndex1, and MovePointers remaps edge and
 * constraint references through the same index.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

using IwSketch = Teltazo.SolidsSharp.Sketch.IwSketch;

namespace Teltazo.SketchingKernel
{
    /// <summary>
    /// Derives from IwTopology, which supplies the flags (TestFlag, SetAllFlags, IsFrozen,
    /// IsModified), the list-node links PreviousListNode and NextListNode and the disposal state
    /// used below.
    /// </summary>
    public class IwSketchVertex: IwTopology, IIdentifiable
    {
        #region IIdentifiable Members

        /// <summary>
        /// Identifier filled by the sketch's VertexIdMapper, copied from a source vertex in another
        /// sketch, or read back from the database; it is written first in WriteToDB and becomes the
        /// tag value on the fillet curve built in UpdatePoint.
        /// </summary>
        private int m_identifier;

        /// <summary>
        /// Plain accessor over m_identifier; setting it does not notify the sketch or update the
        /// VertexIdMapper.
        /// </summary>
        public int UniqueId
        {
            get { return m_identifier; }
            set { m_identifier = value; }
        }

        #endregion

        /// <summary>
        /// Role of the vertex: Corner by default, Derived once OntoCurve snaps it to a curve, or
        /// one of the Bezier handle kinds; several methods rely on the enum order, treating every
        /// value below BezierOut as an on-curve point and BezierOut or above as a handle.
        /// </summary>
        public IwSketchVertexType PointType
        {
            get { return m_pointType; }
            set { m_pointType = value; }
        }

        /// <summary>
        /// Auxiliary vector whose x component holds the corner radius read and written through
        /// CornerRadius; the y and z components are not read in this class.
        /// </summary>
        public IwVector3d PointData
        {
            get { return m_pointData; }
            set { m_pointData = value; }
        }

        /// <summary>
        /// Extra vectors carried with the vertex; they are copied by the copy constructor and
        /// serialized by WriteToDB and ReadFromDB, and not otherwise used here.
        /// </summary>
        public IwTArray<IwVector3d> Derivatives
        {
            get { return m_derivatives; }
            set { m_derivatives = value; }
        }

        /// <summary>
        /// Edges that reference this vertex, in insertion order; the order matters because
        /// GetPreviousSketchPoint and GetNextSketchPoint look only at the last entry, and
        /// RemoveEdge loops because an edge can appear more than once.
        /// </summary>
        public IwTArray<IwSketchEdge> SketchEdges
        {
            get { return m_sketchEdges; }
            set { m_sketchEdges = value; }
        }

        /// <summary>
        /// Constraints that reference this vertex; Dispose detaches each of them and MovePointers
        /// remaps them through their UserIndex1.
        /// </summary>
        public IwTArray<IwSketchConstraint> SketchConstraints
        {
            get { return m_constraints; }
            set { m_constraints = value; }
        }

        /// <summary>
        /// Owning sketch; almost every method dereferences it without a null check, so it must be
        /// set before any other member is used.
        /// </summary>
        public IwSketch SketchExecutive
        {
            get { return m_executive; }
            set { m_executive = value; }
        }

        /// <summary>
        /// Optional curve owned by the vertex: UpdatePoint disposes it and clears it, the copy
        /// constructor makes its own copy and the database methods write and read it behind a
        /// boolean flag.
        /// </summary>
        public IwCurve Curve
        {
            get { return m_curve; }
            set { m_curve = value; }
        }

        /// <summary>
        /// Corner radius kept in PointData.x; a positive value makes UpdatePoint build a fillet
        /// between the two edges meeting here, while zero or less leaves the corner sharp.
        /// </summary>
        public double CornerRadius
        {
            get { return PointData.x; }
            set
            {
	            // Assigning the current value returns early, so no UpdateSketchPoint message is
	            // sent; for example setting 2.0 when the radius is already 2.0 does nothing.
	            if (CornerRadius==value)
		            return;
                m_pointData.x = value;
                // Listeners are told only when the radius actually changed; the fillet curve
                // itself is rebuilt later by UpdatePoint, not here.
                if (m_executive.SketchNotify != null)
                    m_executive.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, m_executive, this, null);

            }
        }



        /// <summary>
        /// Position in sketch-plane coordinates; Get3DPoint maps it into model space.
        /// </summary>
        public IwVector3d Point
        {
            get { return m_point; }
            // A frozen vertex keeps its position: the constructors, SetPoint and SetPointSimple
            // all assign through this setter, so while IsFrozen is set none of them moves the
            // point.
            set { if(!IsFrozen) m_point = value; }
        }

        /// <summary>
        /// Shape of the corner fillet that UpdatePoint builds: CircularArc, LineSegment, or a blend
        /// whose degree is derived from the enum's integer value for CubicBlendCorner and higher.
        /// </summary>
        public IwVertexCornerType CornerType
        {
            get { return m_cornerType; }
            set { m_cornerType = value; }
        }

        /// <summary>
        /// Creates a Corner vertex at the default position; the steps are ordered so the vertex is
        /// already in the sketch when listeners hear AddSketchPoint and when the ID mapper assigns
        /// its identifier.
        /// </summary>
        public IwSketchVertex(IwSketch pExec):base()
        {
            PointType = IwSketchVertexType.Corner;

            SketchExecutive = pExec;

            // PointData must exist before the AutoFillet branch writes the default radius into its
            // x component.
            m_pointData=new IwVector3d(0, 0, 0);
            // Registers the vertex in the sketch's vertex list before any notification, so a
            // listener reacting to AddSketchPoint finds it there.
            SketchExecutive.InsertSketchVertex(this, null);
            if (SketchExecutive.SketchNotify != null)
                SketchExecutive.SketchNotify.NotifyMe(IwSketchNotifyMessage.AddSketchPoint, SketchExecutive, this, null);

            if (SketchExecutive.VertexIdMapper != null)
                SketchExecutive.VertexIdMapper.AssignID(this);

            // With AutoFillet on, the sketch's current corner type and radius become this vertex's
            // defaults, so UpdatePoint will fillet the corner as soon as two edges meet here.
            if (SketchExecutive.AutoFillet)
            {
                CornerType = SketchExecutive.CornerType;
                m_pointData.x = SketchExecutive.CornerRadius;
            }

            // Cleared last so that the setup above does not leave the new vertex flagged as
            // changed.
            IsModified = false;

        }

        /// <summary>
        /// Same registration sequence as the default constructor, followed by setting the initial
        /// position.
        /// </summary>
        public IwSketchVertex(IwSketch pExec, IwVector3d point)
            : base()
        {
            PointType = IwSketchVertexType.Corner;

            SketchExecutive = pExec;

            m_pointData = new IwVector3d(0, 0, 0);
            SketchExecutive.InsertSketchVertex(this, null);
            if (SketchExecutive.SketchNotify != null)
                SketchExecutive.SketchNotify.NotifyMe(IwSketchNotifyMessage.AddSketchPoint, SketchExecutive, this, null);

            if (SketchExecutive.VertexIdMapper != null)
                SketchExecutive.VertexIdMapper.AssignID(this);

            if (SketchExecutive.AutoFillet)
            {
                CornerType = SketchExecutive.CornerType;
                m_pointData.x = SketchExecutive.CornerRadius;
            }
	        // The position is assigned after registration and notification, so AddSketchPoint
	        // listeners still see the default position; it goes through the Point setter and is
	        // subject to IsFrozen.
	        Point=point;

            IsModified = false;

        }

        /// <summary>
        /// Detaches the vertex from the sketch before releasing its own lists; edge and constraint
        /// removal happens only on the managed disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The managed cleanup runs once; a second Dispose call skips it.
            if (!IsDisposed)
            {
                if (disposing) // Get rid of managed stuff.
                {
                    // If the sketch's construction point is this vertex, it is cleared so the
                    // sketch keeps no reference to a disposed vertex.
                    if (m_executive.GetConstructionPoint() == this)
                        SketchExecutive.SetConstructionPoint(null);

                    if (SketchExecutive.SketchNotify != null)
                        SketchExecutive.SketchNotify.NotifyMe(IwSketchNotifyMessage.RemoveSketchPoint, SketchExecutive, this, null);
                    ////
                    ////	This needs to remove ALL curves from this point
                    ////

                    var allCurves = new IwTArray<IwSketchEdge>(32);
                    // Works on a copy of the edge list because RemoveEdge deletes entries from
                    // SketchEdges while the loop runs; iterating SketchEdges directly would skip
                    // entries.
                    GetSketchEdges(allCurves);
                    for (int loop = 0; loop < allCurves.Size; loop++)
                        RemoveEdge(allCurves[loop]);

                    var constraints = new IwTArray<IwSketchConstraint>();
                    // Same snapshot approach for constraints, since RemoveConstraint shrinks
                    // SketchConstraints.
                    GetSketchConstraints(constraints);
                    for (int loop = 0; loop < constraints.Size; loop++)
                        RemoveConstraint(constraints[loop]);

                    // The owned lists are emptied and disposed only after all edges and
                    // constraints have been unlinked from the other side.
                    Derivatives.Dispose();

                    m_constraints.ReSet();
                    m_constraints.Dispose();

                    m_sketchEdges.ReSet();
                    m_sketchEdges.Dispose();

                }

            }
            // Base disposal and the sketch cleanup below run on every call, including repeated
            // calls and the non-disposing path.
            base.Dispose(disposing);

            // Lets the sketch discard objects left invalid by the removals above.
            SketchExecutive.CleanupInvalidObjects();

        }

        /// <summary>
        /// Copy constructor into a possibly different sketch: it inserts the vertex into pExec but
        /// sends no AddSketchPoint message, shares the source's edge objects, deep-copies the owned
        /// curve and leaves the constraint list empty.
        /// </summary>
        public IwSketchVertex(IwSketch pExec, IwSketchVertex crSource)
        {
            this.SketchExecutive = pExec;
            SketchExecutive.InsertSketchVertex(this, null);

            // Flags and UserIndex2 are copied before the position, so whatever flag state the
            // source has is in place when the Point setter runs.
            SetAllFlags(crSource.GetAllFlags());
            UserIndex2 = (crSource.UserIndex2);

            this.Point = crSource.Point;
            this.PointData = crSource.PointData;
            
            // Derivatives are appended to the empty list created by the field initializer, giving
            // an element-for-element copy.
            Derivatives.Append(crSource.Derivatives);
            PointType = crSource.PointType;
            CornerType = crSource.CornerType;

            // Curve is cleared first so the copy has no curve when the source has none; otherwise
            // Copy writes a new curve object into m_curve.
            Curve = null;
            if (crSource.Curve != null)
                crSource.Curve.Copy(out m_curve);

            // The edge list holds the same edge objects as the source; those edges' own vertex
            // lists are not changed here.
            SketchEdges.Append(crSource.SketchEdges);


            // Within the same sketch the copy gets a fresh identifier from the mapper, keeping IDs
            // distinct; when copying into another sketch the source identifier is kept as is.
            if (crSource.SketchExecutive == this.SketchExecutive)
            {
                if (SketchExecutive.VertexIdMapper != null)
                    SketchExecutive.VertexIdMapper.AssignID(this);
            }
            else
                m_identifier=crSource.m_identifier;

        }


        /// <summary>
        /// Collects the vertices next to this one along each of its edges, using the position codes
        /// from GetSketchEdges; for an edge with vertices [A, B, C], B yields A and C, and C (code
        /// -1) yields B.
        /// </summary>
        public void GetAdjacentSketchPoints(IwTArray<IwSketchVertex> rSketchPoints, IwSketchVertex pOptSkipThisPoint)
        {
            // The output is cleared first; a vertex adjacent through two edges is added once per
            // edge, so duplicates are possible.
            rSketchPoints.ReSet();

            var allCurves = new IwTArray<IwSketchEdge>(32);
            var allPoints = new IwTArray<IwSketchVertex>(32);
            var positionInCurves = new IwTArray<int>();
            // positionInCurves gets one entry per edge, aligned with allCurves, holding this
            // vertex's index or -1 when it is the edge's last vertex.
            GetSketchEdges(allCurves, positionInCurves);


            for (int loop = 0; loop < allCurves.Size; loop++)
            {
                IwSketchEdge pCurve = allCurves[loop];
                int position = positionInCurves[loop];
                IwSketchVertex point;
                // Code -1 means this vertex is last on the edge, so its only neighbour is the
                // second-to-last vertex; a single-vertex edge also reports -1 and adds nothing
                // because it has fewer than two points.
                if (position == -1)
                {
                    if (pCurve.NumberSketchPoints() > 1)
                    {
                        point = pCurve.GetSketchPoint(pCurve.NumberSketchPoints() - 2);
                        if ((point != null) && (point != pOptSkipThisPoint))
                            rSketchPoints.Add(point);
                    }
                }
                else if ((position == 0) && (pCurve.NumberSketchPoints() > 1))
                {
                    // At index 0 the vertex is the start of an edge with at least two points, so
                    // only the following vertex is a neighbour.
                    point = pCurve.GetSketchPoint(1);
                    if ((point != null) && (point != pOptSkipThisPoint))
                        rSketchPoints.Add(point);
                }
                else
                {
                    // An interior position has neighbours on both sides; each is added unless null
                    // or equal to pOptSkipThisPoint.
                    point = pCurve.GetSketchPoint(position - 1);
                    if ((point != null) && (point != pOptSkipThisPoint))
                        rSketchPoints.Add(point);
                    point = pCurve.GetSketchPoint(position + 1);
                    if ((point != null) && (point != pOptSkipThisPoint))
                        rSketchPoints.Add(point);
                }
            }
        }

        /// <summary>
        /// Replaces the caller's array contents with this vertex's constraints.
        /// </summary>
        public void GetSketchConstraints(IwTArray<IwSketchConstraint> rSketchConstraints)
        {
            rSketchConstraints.ReSet();
            rSketchConstraints.Append(SketchConstraints);
        }

        /// <summary>
        /// Copies SketchEdges into the caller's array and, when requested, records where this
        /// vertex sits on each edge: its index, or -1 when it is the edge's last vertex.
        /// </summary>
        public void GetSketchEdges(IwTArray<IwSketchEdge> rSketchCurves, IwTArray<int> pOptPositionInCurves = null)
        {
            rSketchCurves.ReSet();
            rSketchCurves.Append(SketchEdges);
            // Position codes are produced only when the caller passes an array, so plain edge
            // queries skip the per-edge vertex lookups.
            if (pOptPositionInCurves != null)
            {
                pOptPositionInCurves.ReSet();

                var allPoints = new IwTArray<IwSketchVertex>(32);
                for (int loop = 0; loop < rSketchCurves.Size; loop++)
                {
                    rSketchCurves[loop].GetSketchVertices(allPoints);
                    int position;
                    // FindElement reports the first occurrence of this vertex, so on a closed edge
                    // that starts and ends here the code is 0, not -1.
                    if (allPoints.FindElement(this, out position))
                    {
                        // The last vertex is reported as -1 rather than its index, which lets
                        // GetAdjacentSketchPoints pick the second-to-last vertex without knowing
                        // the edge length; for a three-vertex edge index 2 becomes -1.
                        if (position == allPoints.Size - 1)
                            pOptPositionInCurves.Add(-1);
                        else
                            pOptPositionInCurves.Add(position);
                    }
                    else
                    {
                        // Every edge in SketchEdges is expected to list this vertex; a mismatch
                        // means the two-way links are out of step.
                        IwAssert.Fails();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the edges that define this vertex, setting aside SubsetCurve edges and
        /// IntersectionPoint markers; for example a Line plus a SubsetCurve plus an
        /// IntersectionPoint edge yields the Line and the SubsetCurve, while the same set without
        /// the IntersectionPoint yields only the Line.
        /// </summary>
        public void GetSketchCurvesOriginals(IwTArray<IwSketchEdge> rSketchCurves)
        {
            var ifRef2Curves = new IwTArray<IwSketchEdge>(6);
            rSketchCurves.ReSet();
            var hasIntersection = false;
            for (int i = 0; i < SketchEdges.Size; i++)
            {
                IwSketchEdge curve = SketchEdges[i];
                // SubsetCurve edges are held back and IntersectionPoint edges only set a flag;
                // every other edge type goes straight to the result.
                if (curve.CurveType == IwSketchEdgeType.SubsetCurve)
                    ifRef2Curves.Add(curve);
                else if (curve.CurveType == IwSketchEdgeType.IntersectionPoint)
                    hasIntersection = true;
                else
                    rSketchCurves.Add(curve);
            }
            // Subset curves are added only when fewer than two other edges remain and an
            // intersection marker was seen, so an intersection point still reports a second
            // defining curve.
            if ((rSketchCurves.Size < 2) & (hasIntersection))
                rSketchCurves.Append(ifRef2Curves);
        }

        /// <summary>
        /// Finds the curve this vertex depends on: the single reference curve of its first Point or
        /// SubsetCurve edge, or, with bConnectedAlso, the first connected edge that comes before
        /// pNotThisCurve in the sketch's edge order.
        /// </summary>
        public IwSketchEdge GetDependentCurve(IwSketchEdge pNotThisCurve, bool bConnectedAlso = false)
        {
            // Without bConnectedAlso only Derived vertices, such as those placed by OntoCurve,
            // have a dependent curve.
            if (!bConnectedAlso && PointType != IwSketchVertexType.Derived)
                return null;

            // Sketch edge order is used as a ranking: a connected edge wins only if its index in
            // this list is smaller than that of pNotThisCurve.
            var curves = new IwTArray<IwSketchEdge>(32);
            SketchExecutive.GetEdges(curves, false);
            int posNotThis = 99999999;
            curves.FindElement(pNotThisCurve, out posNotThis);

            var allCurves = new IwTArray<IwSketchEdge>(32);
            GetSketchEdges(allCurves);
            for (int loop = 0; loop < allCurves.Size; loop++)
            {
                IwSketchEdge curve = allCurves[loop];

                // A Point or SubsetCurve edge with exactly one reference curve returns that
                // reference immediately, ahead of any ranking by sketch order.
                if ((curve.CurveType == IwSketchEdgeType.Point)
                    || (curve.CurveType == IwSketchEdgeType.SubsetCurve))
                {
                    if (curve.NumberReferenceCurves() == 1)
                        return curve.GetReferenceCurve(0);
                }
                // The ranking check runs for every edge, so the first edge in SketchEdges that
                // precedes pNotThisCurve is returned.
                if (bConnectedAlso)
                {
                    int pos;
                    curves.FindElement(curve, out pos);
                    if (pos < posNotThis)
                        return curve;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true when any edge through this vertex is a Bezier curve and reports the
        /// sketch's Bezier point type for it; otherwise returns false with reType left at Smooth.
        /// </summary>
        public bool IsBezierPoint(out IwBezierPointType reType)
        {
            reType = IwBezierPointType.Smooth;

            var curves = new IwTArray<IwSketchEdge>(5);
            var points = new IwTArray<IwSketchVertex>(10);
            GetSketchEdges(curves, null);

            for (int loop = 0; loop < curves.Size; loop++)
            {
                if (curves[loop].CurveType == IwSketchEdgeType.Bezier)
                {
                    reType = SketchExecutive.GetBezierPointType(this);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the invisible referenced Point edge at this vertex that lists pBezierCurve among
        /// its dependent edges, or null when there is none.
        /// </summary>
        public IwSketchEdge GetBezierPointCurve(IwSketchEdge pBezierCurve)
        {
            var pAllCurves = new IwTArray<IwSketchEdge>(32);
            GetSketchEdges(pAllCurves, null);

            for (int loop = 0; loop < pAllCurves.Size; loop++)
            {
                IwSketchEdge pCurve = pAllCurves[loop];
                int position;
                if ((pCurve.CurveType == IwSketchEdgeType.Point) &&
                     (pCurve.Classification == IwSKCClassType.InvisibleReferenced) &&
                     (pCurve.DependentEdges.FindElement(pBezierCurve, out position)))
                    return pCurve;
            }
            return null;
        }

        /// <summary>
        /// Finds a control point of the requested type in the Bezier group around this vertex,
        /// optionally limited to the Point edges that pOnThisCurve references; returns null when
        /// nothing matches.
        /// </summary>
        public IwSketchVertex GetAssocBezierPoint(IwSketchVertexType eType, IwSketchEdge pOnThisCurve)
        {
            var allCurves = new IwTArray<IwSketchEdge>(5);
            var allPoints = new IwTArray<IwSketchVertex>(10);
            GetSketchEdges(allCurves, null);

            //
            //	if this point is a bezier point return this point
            //
            for (int loop = 0; loop < allCurves.Size; loop++)
            {
                IwSketchEdge curve = allCurves[loop];
                // The check is made per edge in list order, so an earlier invisible Point edge can
                // return a matching vertex before a later Bezier edge would return this one.
                if ((curve.CurveType == IwSketchEdgeType.Bezier) && (eType == IwSketchVertexType.Smooth)) return this;

                // Control points hang on invisible referenced Point edges, whose vertex lists hold
                // the on-curve point together with its handles.
                if ((curve.CurveType == IwSketchEdgeType.Point) &&
                     (curve.Classification == IwSKCClassType.InvisibleReferenced))
                {
                    int position;
                    if ((pOnThisCurve == null) || (pOnThisCurve.ReferenceCurves.FindElement(curve, out position)))
                    {
                        curve.GetSketchVertices(allPoints);
                        for (int loopj = 0; loopj < allPoints.Size; loopj++)
                        {
                            IwSketchVertex point = allPoints[loopj];
                            // All types below BezierOut are treated as one class: a request for
                            // any of them returns the first vertex whose type is also below
                            // BezierOut; for handle types an exact match is required.
                            if ((eType < IwSketchVertexType.BezierOut) && (point.PointType < IwSketchVertexType.BezierOut))
                                return point;
                            if (eType == point.PointType) return point;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Fills rBezierPoints with the smooth on-curve point first, followed by every handle of
        /// type BezierOut or higher on its invisible Point edges, optionally limited to those
        /// referenced by pOnThisCurve.
        /// </summary>
        public void GetAllAssocBezierPoints(IwTArray<IwSketchVertex> rBezierPoints, IwSketchEdge pOnThisCurve)
        {
            rBezierPoints.ReSet();
            // The smooth point is looked up without a curve filter, so the first entry does not
            // depend on pOnThisCurve.
            IwSketchVertex smoothPoint = GetAssocBezierPoint(IwSketchVertexType.Smooth, null);
            if (smoothPoint == null) IwAssert.Fails();

            rBezierPoints.Add(smoothPoint);
            var allCurves = new IwTArray<IwSketchEdge>(5);
            var allPoints = new IwTArray<IwSketchVertex>(10);
            // Handles are gathered from the smooth point's own edges, not from this vertex's, so
            // any member of the group produces the same list.
            smoothPoint.GetSketchEdges(allCurves, null);

            for (int loop = 0; loop < allCurves.Size; loop++)
            {
                IwSketchEdge curve = allCurves[loop];
                if ((curve.CurveType == IwSketchEdgeType.Point) &&
                     (curve.Classification == IwSKCClassType.InvisibleReferenced))
                {
                    int position;
                    if ((pOnThisCurve == null) || (pOnThisCurve.ReferenceCurves.FindElement(curve, out position)))
                    {
                        curve.GetSketchVertices(allPoints);
                        for (int loopj = 0; loopj < allPoints.Size; loopj++)
                        {
                            IwSketchVertex point = allPoints[loopj];
                            // The enum order separates handles (BezierOut and above) from on-curve
                            // points, which were already covered by the smooth point.
                            if (point.PointType >= IwSketchVertexType.BezierOut) rBezierPoints.Add(point);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For an acceleration handle, computes the guide line on which it sits: half the vector
        /// from the smooth point to its first-derivative handle, starting at their midpoint and
        /// shifted toward the smooth point by a tenth of that vector's length. Example: smooth
        /// (0,0,0), derivative (4,0,0), acceleration (0,-2,0) give rLineVec (2,0,0) and rLinePoint
        /// (2,0.4,0).
        /// </summary>
        public void GetAccelOffsetPointAndDeriv(out IwVector3d rLinePoint, out IwVector3d rLineVec, IwSketchEdge pOnThisCurve)
        {
            // Both outputs start as zero vectors, which is what callers get for other point types
            // or when the first-derivative handle is missing.
            rLinePoint = rLineVec = new IwVector3d(0, 0, 0);

            IwSketchVertex smoothPoint = GetAssocBezierPoint(IwSketchVertexType.Smooth, pOnThisCurve);

            if (PointType == IwSketchVertexType.AccelDerivIn)
            {
                // For the incoming side, a missing derivPoint or accelPointIn ends the method
                // early.
                IwSketchVertex derivPoint = GetAssocBezierPoint(IwSketchVertexType.FirstDerivIn, pOnThisCurve);
                if (derivPoint == null)
                    return;
                // The derivative line runs from the smooth point to the derivative handle; its
                // midpoint is the unshifted line point.
                IwVector3d vec = derivPoint.Point - smoothPoint.Point;
                rLineVec = vec / 2.0;
                rLinePoint = (derivPoint.Point + smoothPoint.Point) / 2.0;
                IwSketchVertex accelPointIn = GetAssocBezierPoint(IwSketchVertexType.SecondDerivIn, pOnThisCurve);
                if (accelPointIn == null)
                    return;

                // The shift direction points from the acceleration handle to the smooth point, so
                // the line point moves to that side of the derivative line.
                IwVector3d accelVec = smoothPoint.Point - accelPointIn.Point;
                // Squared length is compared with 1e-24, i.e. a length of 1e-12, so a handle
                // sitting on the smooth point gives no shift and avoids unitizing a zero vector.
                if (accelVec.LengthSquared() > 1e-12 * 1e-12)
                {
                    accelVec.Unitize();
                    accelVec = accelVec * vec.Length() / 10.0;
                    rLinePoint = rLinePoint + accelVec;
                }
            }

            // Outgoing side: same construction with FirstDeriv and SecondDeriv; a missing
            // derivative handle leaves the zero outputs and a missing acceleration handle leaves
            // the unshifted midpoint.
            if (PointType == IwSketchVertexType.AccelDeriv)
            {
                IwSketchVertex derivPoint = GetAssocBezierPoint(IwSketchVertexType.FirstDeriv, pOnThisCurve);
                IwSketchVertex accelderivPoint = GetAssocBezierPoint(IwSketchVertexType.SecondDeriv, pOnThisCurve);
                if (derivPoint != null)
                {
                    IwVector3d vec = derivPoint.Point - smoothPoint.Point;
                    rLineVec = vec / 2.0;
                    rLinePoint = (derivPoint.Point + smoothPoint.Point) / 2.0;
                    if (accelderivPoint != null)
                    {
                        IwVector3d accelVec = smoothPoint.Point - accelderivPoint.Point;
                        if (accelVec.LengthSquared() > 1e-12 * 1e-12)
                        {
                            accelVec.Unitize();
                            accelVec = accelVec * vec.Length() / 10.0;
                            rLinePoint = rLinePoint + accelVec;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether the vertex lies on a curve and, through the out flags, whether it ends
        /// an edge, sits between two curves and how closely they meet in tangent direction; each
        /// flag only turns true and is never reset inside the loop.
        /// </summary>
        public bool IsOnCurve(out bool rbEndVertex, out bool rbBetween2Curves, out bool rbTangent, out bool rbAlmostTangent)
        {
            // All outputs start false so that a vertex with no edges returns false everywhere.
            rbEndVertex = rbBetween2Curves = rbTangent = rbAlmostTangent = false;
            var rbOnCurve = false;
            IwVector3d lastVec = new IwVector3d();
            var bLast = false;
            IwSketchEdge pLast = null;
            for (int i = 0; i < SketchEdges.Size; i++)
            {
                IwSketchEdge stemp = SketchEdges[i];
                // These curve kinds pass through their vertices, so membership alone counts as
                // being on a curve.
                if ((stemp.CurveType == IwSketchEdgeType.Bezier) ||
                     (stemp.CurveType == IwSketchEdgeType.ThreePointArc) ||
                     (stemp.CurveType == IwSketchEdgeType.Interpolate)) rbOnCurve = true;
                // Bezier group edges: an invisible referenced Point edge whose first LongData
                // entry is 4 marks this vertex as an end vertex and triggers a handle-based
                // tangency test.
                if (((stemp.CurveType == IwSketchEdgeType.Point) &&
                      (stemp.Classification == IwSKCClassType.InvisibleReferenced)) && (stemp.LongData.Size > 0))
                {
                    if (stemp.LongData[0] == 4)
                    {
                        IwSketchEdge pCrvDep = null;
                        if (stemp.DependentEdges.Size == 1)
                            pCrvDep = stemp.DependentEdges[0];

                        rbEndVertex = true;
                        // The tangency test runs only for the group's smooth point, comparing
                        // directions to its incoming and outgoing first-derivative handles.
                        if (GetAssocBezierPoint(IwSketchVertexType.Smooth, pCrvDep) == this)
                        {
                            IwSketchVertex cp1 = GetAssocBezierPoint(IwSketchVertexType.FirstDeriv, pCrvDep);
                            IwSketchVertex cp_1 = GetAssocBezierPoint(IwSketchVertexType.FirstDerivIn, pCrvDep);
                            if ((cp1 != null) && (cp_1 != null))
                            {
                                IwVector3d v2 = cp1.Point - Point;
                                IwVector3d v1 = cp_1.Point - Point;
                                rbBetween2Curves = true;
                                // Opposite handles meet at 180 degrees, so above 179.99 the corner
                                // counts as tangent and above 165 as almost tangent.
                                double ang = v2.AngleBetweenInDegrees(v1);
                                if (ang > 180.0 - 0.01)
                                    rbTangent = true;
                                else if (ang > 165.0)
                                    rbAlmostTangent = true;
                            }
                        }
                    }
                }

                // Only edges that start or end at this vertex give a tangent direction; interior
                // vertices of an edge are skipped here.
                if ((stemp.SketchVertices[0] == this) || (stemp.SketchVertices.LastElement == this))
                {
                    if (((stemp.CurveType == IwSketchEdgeType.Bezier) ||
                          (stemp.CurveType == IwSketchEdgeType.Line) ||
                          (stemp.CurveType == IwSketchEdgeType.Arc) ||
                          (stemp.CurveType == IwSketchEdgeType.ArcWith2PointsAndCenter) ||
                          (stemp.CurveType == IwSketchEdgeType.Circle) ||
                          (stemp.CurveType == IwSketchEdgeType.NURBSCurve) ||
                          (stemp.CurveType == IwSketchEdgeType.Fillet) ||
                          (stemp.CurveType == IwSketchEdgeType.Blend) ||
                          (stemp.CurveType == IwSketchEdgeType.JoinedCurve) ||
                          (stemp.CurveType == IwSketchEdgeType.SubsetCurve) ||
                          (stemp.CurveType == IwSketchEdgeType.Interpolate)))
                    {
                        rbEndVertex = rbOnCurve = true;
                        IwCurve pCurve = stemp.Curve;
                        if (pCurve != null)
                        {
                            var cDeriv = new IwVector3d[2];
                            var vec = new IwVector3d();
                            // Each direction points away from the vertex: the start derivative as
                            // is, the end derivative negated. A line ending here along +x gives
                            // -x, a following line starting along +x gives +x, and the 180 degree
                            // angle marks a tangent joint.
                            if ((stemp.SketchVertices[0] == this) && (pLast != stemp))
                            {
                                pCurve.Evaluate(pCurve.NaturalInterval.Min, 1, bFromLeft: true, aPointAndDerivatives: cDeriv);
                                vec = cDeriv[1];
                            }
                            else
                            {
                                pCurve.Evaluate(pCurve.NaturalInterval.Max, 1, bFromLeft: true, aPointAndDerivatives: cDeriv);
                                // When the same edge appears twice in a row in SketchEdges, the
                                // second entry takes the end tangent, so a closed edge is compared
                                // against itself.
                                vec = -cDeriv[1];
                            }
                            // Each direction is compared only with the previous usable one, and
                            // vectors no longer than 1e-12 are skipped because their angle is
                            // undefined.
                            if ((bLast) && (vec.LengthSquared() > 1e-12 * 1e-12) &&
                                 (lastVec.LengthSquared() > 1e-12 * 1e-12))
                            {
                                rbBetween2Curves = true;
                                double ang = vec.AngleBetweenInDegrees(lastVec);
                                if (ang > 180.0 - 0.01)
                                    rbTangent = true;
                                else if (ang > 165.0)
                                    rbAlmostTangent = true;
                            }
                            bLast = true;
                            lastVec = vec;
                            pLast = stemp;
                        }
                    }
                }
            }
            return rbOnCurve;
        }

        /// <summary>
        /// Snaps this vertex onto the nearest sketch curve that does not already contain it,
        /// turning it into a Derived point held by a new invisible Point edge that records the
        /// curve parameter.
        /// </summary>
        public void OntoCurve()
        {
            // Candidates come from the sketch's full edge list, not from this vertex's own edges.
            var validcurves = new IwTArray<IwSketchEdge>(32);
            SketchExecutive.GetEdges(validcurves, false);

            var pSolArray = new IwSolutionArray(4);
            IwVector3d pnt = Point;
            double minDist = 1.7976931348623158e+307, minDistParam = 0.0;
            int nMinCurve = 0;

            for (int i = 0; i < validcurves.Size; i++)
            {
                IwSketchEdge pCurve = validcurves[i];
                int position;

                // Edges that already contain this vertex are skipped so the vertex does not snap
                // onto its own curves.
                if (!pCurve.SketchVertices.FindElement(this, out position))
                {
                    IwCurve curve = pCurve.Curve;
                    if (curve != null)
                    {
                        // A minimum-distance solve from the point over the whole natural interval
                        // with tolerance 1e-6, asking only for the best solution.
                        curve.GlobalPointSolve(curve.NaturalInterval, IwSolverOperationType.IW_SO_SCALAR_MIN,
                                                pnt, 1e-012 * 1e6, null, null, IwSolutionRequestedType.IW_SRT_BEST,
                                                pSolArray);
                        // Only a single returned solution is considered; its value is compared
                        // with the smallest distance so far, which starts at a huge value so the
                        // first solution always replaces it.
                        if (pSolArray.Size == 1)
                        {
                            IwSolution pSol = pSolArray[0];
                            if (pSol.m_vStart.m_dSolutionValue < minDist)
                            {
                                minDist = pSol.m_vStart.m_dSolutionValue;
                                double pptInvert;
                                curve.NaturalInterval.Inversion(pSol.m_vStart[0], out pptInvert);
                                minDistParam = pptInvert;
                                nMinCurve = i;
                            }
                        }
                    }
                }
            }

            // minDist stays at its initial value only when no curve produced a solution, in which
            // case the vertex is left unchanged.
            if (minDist < 1.7976931348623158e+307)
            {
                IwSketchEdge pMinCurve = validcurves[nMinCurve];

                // Marking the vertex Derived is what GetDependentCurve and IsConstrainedToCurve
                // later test for.
                PointType = IwSketchVertexType.Derived;
                // The new edge is created through the sketch and then removed and inserted again
                // with pMinCurve passed to InsertSketchEdge, before its vertex, reference and
                // parameter are set.
                var pskcv = new IwSketchEdge(IwSketchEdgeType.Point, IwSKCClassType.InvisibleReferenced, SketchExecutive);

                SketchExecutive.RemoveSketchEdge(pskcv);
                SketchExecutive.InsertSketchEdge(pskcv, pMinCurve);

                // The edge records this vertex, the nearest curve as its reference and the
                // parameter converted by Inversion from the curve's natural interval.
                pskcv.AddSketchPoint(this);
                pskcv.Classification = IwSKCClassType.InvisibleReferenced;
                pskcv.ReferenceCurve(pMinCurve);
                pskcv.AddDoubleValue(minDistParam);
            }
        }

        private IwTArray<IwVector3d> m_derivatives = new IwTArray<IwVector3d>();
        private IwTArray<IwSketchEdge> m_sketchEdges = new IwTArray<IwSketchEdge>();
        private IwTArray<IwSketchConstraint> m_constraints = new IwTArray<IwSketchConstraint>();
        private IwCurve m_curve;

        /// <summary>
        /// Removes every occurrence of the constraint from this vertex and also drops this vertex
        /// from the constraint's vertex list, keeping both sides consistent.
        /// </summary>
        public void RemoveConstraint(IwSketchConstraint pSketchConstraint)
        {
            int pos;
            // The loop repeats until FindElement fails, so duplicate entries are removed as well.
            while (SketchConstraints.FindElement(pSketchConstraint, out pos))
            {
                SketchConstraints.RemoveAt(pos, 1);

                // The constraint side is updated only while it still lists this vertex;
                // RemoveVertex gets false as its second argument.
                if (pSketchConstraint.Vertices.FindElement(this, out pos))
                    pSketchConstraint.RemoveVertex(this, false);
            }

            return;
        }

        /// <summary>
        /// Removes every occurrence of the edge from SketchEdges and, for each one, one occurrence
        /// of this vertex from the edge's vertex list.
        /// </summary>
        public void RemoveEdge(IwSketchEdge pSketchCurve)
        {
            int pos;
            // Each pass removes one entry from each side, so the two lists must hold the same
            // number of mutual references.
            while (SketchEdges.FindElement(pSketchCurve, out pos))
            {
                SketchEdges.RemoveAt(pos, 1);

                // A missing back-reference is asserted, since the edge and vertex lists are
                // expected to mirror each other.
                if (pSketchCurve.SketchVertices.FindElement(this, out pos))
                {
                    pSketchCurve.SketchVertices.RemoveAt(pos, 1);
                }
                else
                {
                    IwAssert.Fails();
                }
            }
            return;
        }

        private IwVector3d m_point, m_pointData;
        private IwSketchVertexType m_pointType;
        private IwVertexCornerType m_cornerType;
        private IwSketch m_executive;


        /// <summary>
        /// Moves only this vertex and notifies listeners; unlike SetPoint it does not carry along
        /// dependent handles or rotate edge vertices.
        /// </summary>
        public void SetPointSimple(IwVector3d sNewPoint)
        {
            // An exact component-wise match returns early, so repeated calls with the same
            // position send no notification.
            if ((Point.x == sNewPoint.x) && (Point.y == sNewPoint.y) && (Point.z == sNewPoint.z))
                return;
            Point = sNewPoint;
            if (m_executive.SketchNotify != null)
                m_executive.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, m_executive, this, null);
        }

        /// <summary>
        /// Moves the vertex and the points that depend on it: handles on Point edges anchored here
        /// follow by translation, and with IsSecondary set the other vertices of an edge ended by
        /// this vertex are rotated and scaled about that edge's opposite end.
        /// </summary>
        public void SetPoint(IwVector3d sNewPoint, ListNodeBitFlags flags = ListNodeBitFlags.NoBits)
        {
            // Exact equality on all three components short-circuits, which also ends the recursion
            // below when a vertex is already in place.
            if ((Point.x == sNewPoint.x) && (Point.y == sNewPoint.y) && (Point.z == sNewPoint.z))
                return;

            for (int loopj = 0; loopj < SketchEdges.Size; loopj++)
            {
                IwSketchEdge pCurve = SketchEdges[loopj];
                // Point edges hold a Bezier group whose first vertex is the anchor and whose
                // remaining vertices are its handles.
                if (pCurve.CurveType == IwSketchEdgeType.Point)
                {
                    // When this on-curve anchor moves, each handle is translated by the same
                    // offset; anchor (0,0,0) moved to (1,2,0) takes a handle at (3,0,0) to
                    // (4,2,0).
                    if ((PointType < IwSketchVertexType.BezierOut) && (this == pCurve.SketchVertices[0]))
                    {
                        for (int loop = 1; loop < pCurve.SketchVertices.Size; loop++)
                        {
                            IwSketchVertex point = pCurve.SketchVertices[loop];

                            // The offset is taken from the old Point, which is why Point is
                            // assigned only at the end of the method.
                            IwVector3d v = point.Point - Point;
                            IwVector3d newPoint = sNewPoint + v;

                            point.Point = newPoint;
                            if (SketchExecutive.SketchNotify != null)
                                SketchExecutive.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, SketchExecutive, point, null);
                        }
                    }

                    // A moved first-derivative handle makes the Point edge rotate the related
                    // derivatives toward the new position.
                    if (PointType == IwSketchVertexType.FirstDeriv)
                        pCurve.RotateDerivatives(this, sNewPoint);

                    if (PointType == IwSketchVertexType.FirstDerivIn)
                        pCurve.RotateDerivatives(this, sNewPoint);
                }
                else
                {
                    // The rotate-and-scale path runs only when the caller passes IsSecondary in
                    // flags.
                    if ((flags & ListNodeBitFlags.IsSecondary) > 0)
                    {
                        // Counts flagged vertices on the edge; the transform applies only when
                        // exactly one is flagged.
                        int selectcnt = 0;
                        int i;
                        for (i = 0; i < pCurve.SketchVertices.Size; i++)
                            if (pCurve.SketchVertices[i].TestFlag(ListNodeBitFlags.IsSecondary)) selectcnt++;

                        int firstpt = 99999999; int lastpt = 99999999;
                        // firstpt is the moving end and lastpt the pivot end; when this vertex is
                        // the edge's last vertex the roles swap.
                        if ((selectcnt == 1) && (this == pCurve.SketchVertices[0]))
                        {
                            firstpt = 0;
                            lastpt = pCurve.SketchVertices.Size - 1;
                        }
                        // On a single-vertex edge both checks match and firstpt equals lastpt, so
                        // no transform is made.
                        if ((selectcnt == 1) && (this == pCurve.SketchVertices.LastElement))
                        {
                            lastpt = 0;
                            firstpt = pCurve.SketchVertices.Size - 1;
                        }


                        // firstpt keeps its initial value when neither end matched, which skips
                        // the transform.
                        if ((firstpt != 99999999) && (firstpt != lastpt))
                        {
                            IwVector3d vOld = pCurve.SketchVertices[firstpt].Point;
                            IwVector3d pCenterOld = pCurve.SketchVertices[lastpt].Point;
                            IwVector3d vOldRadial = vOld - pCenterOld;
                            // Both radials are measured from the pivot; their ratio gives the
                            // scale and the angle between them the rotation.
                            IwVector3d vNewRadial = sNewPoint - pCenterOld;

                            // The vector product of the radials serves as the rotation axis; when
                            // they are parallel it is near zero and dAng keeps 1e300, meaning no
                            // rotation.
                            IwVector3d rotAxis = vOldRadial * vNewRadial;
                            double dAng = 1e300;
                            if (rotAxis.LengthSquared() > 1e-12 * 1e-12)
                            {
                                rotAxis.Unitize();
                                dAng = rotAxis.CCWAngleBetweenInDegrees(vOldRadial, vNewRadial);
                            }
                            // Example: pivot (0,0,0), old end (2,0,0), new end (0,4,0) gives a 90
                            // degree turn about z and scale 2, so a vertex at (1,1,0) moves to
                            // (-2,2,0).
                            double scaleFactor = vNewRadial.Length() / vOldRadial.Length();

                            // Nothing is transformed when the scale is exactly 1 and there is no
                            // rotation.
                            if ((scaleFactor != 1.0) || (dAng != 1e300))
                            {
                                IwAxis2Placement ap = new IwAxis2Placement();
                                ap.SetCanonical(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));

                                // The placement starts as the identity frame at the origin and is
                                // then only rotated, so TransformVector applies the pure rotation
                                // to offsets.
                                if (dAng != 1e300)
                                    ap.RotateAboutAxisDegrees(dAng, rotAxis);

                                for (i = 0; i < pCurve.SketchVertices.Size; i++)
                                {
                                    IwSketchVertex pMoved = pCurve.SketchVertices[i];
                                    // Flagged vertices, including the one being dragged, are left
                                    // to the caller; the pivot itself has a zero offset and stays
                                    // put.
                                    if (!pMoved.TestFlag(ListNodeBitFlags.IsSecondary))
                                    {
                                        IwVector3d v = pMoved.Point - pCenterOld;
                                        var outVector = new IwVector3d();
                                        ap.TransformVector(v, out outVector);
                                        v = outVector;
                                        if (scaleFactor != 1.0)
                                        {
                                            v = v * scaleFactor;
                                        }
                                        // Each vertex is moved through SetPoint with default
                                        // flags, so its own dependent handles follow without
                                        // triggering this rotation branch again.
                                        pMoved.SetPoint(pCenterOld + v);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Assigned after all dependents have been placed, because their offsets were computed
            // from the old position.
            Point = sNewPoint;
            if (m_executive.SketchNotify != null)
                m_executive.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, m_executive, this, null);
        }

        /// <summary>
        /// Maps the sketch-plane position into model space through the sketch's placement plane.
        /// </summary>
        public IwVector3d Get3DPoint()
        {
            IwAxis2Placement plane = SketchExecutive.m_sketchPlane;
            return plane.TransformPoint(Point);
        }

        /// <summary>
        /// For a Derived vertex, finds the curve it is attached to and its normalized parameter on
        /// that curve by dropping the point onto the reference curve of its Point or SubsetCurve
        /// edge.
        /// </summary>
        public bool IsConstrainedToCurve(out IwSketchEdge rpSKCurve, out IwSketchEdge rpSKPointCurve, out double rdNormalizedParameter)
        {
            double pptInvert;
            bool pbFound;
            double dParamDist;

            rpSKCurve = null;
            rpSKPointCurve = null;
            IwSketchEdge skc = null;
            IwSketchEdge pointcurve = null;
            rdNormalizedParameter = 0.0;

            // Non-derived vertices return false with every output at its null or zero start value.
            if (PointType == IwSketchVertexType.Derived)
            {
                var allCurves = new IwTArray<IwSketchEdge>(32);
                GetSketchEdges(allCurves);

                for (int loop = 0; loop < allCurves.Size; loop++)
                {
                    IwSketchEdge curve = allCurves[loop];
                    // rpSKPointCurve ends up as the last Point edge in the list and is set even
                    // when the method returns false.
                    if (curve.CurveType == IwSketchEdgeType.Point)
                        rpSKPointCurve = curve;
                }

                for (int loop = 0; loop < allCurves.Size; loop++)
                {
                    IwSketchEdge curve = allCurves[loop];
                    if ((curve.CurveType == IwSketchEdgeType.Point)
                         || (curve.CurveType == IwSketchEdgeType.SubsetCurve))
                    {
                        // The first Point or SubsetCurve edge with exactly one reference whose
                        // curve accepts the dropped point decides the result.
                        if (curve.NumberReferenceCurves() == 1)
                        {
                            IwSketchEdge refcurve = curve.GetReferenceCurve(0);

                            IwVector3d vVec = Point;
                            IwCurve pCurve = refcurve.Curve;
                            IwExtent1d iwrefcrvrng = pCurve.NaturalInterval;
                            // The tolerance is 1e-5 of the approximate curve length, so a curve
                            // about 200 units long gets 0.002.
                            double dTol = pCurve.ApproximateLength(iwrefcrvrng, 5);
                            dTol = 9.999999999999999e-06 * dTol;

                            // DropPoint searches the whole natural interval for the closest point
                            // and reports whether it lies within dTol.
                            pCurve.DropPoint(pCurve.NaturalInterval,
                                vVec, null, dTol, null,
                                out pbFound, out pptInvert, out dParamDist);
                            if (pbFound)
                            {
                                // Inversion converts the curve parameter into the normalized value
                                // returned to the caller.
                                iwrefcrvrng.Inversion(pptInvert, out rdNormalizedParameter);
                                rpSKCurve = refcurve;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Scales the vertex about crPlace.Origin by the per-axis factors in crScale; derivative
        /// handles keep their scaled offset from the anchor, other vertices are moved directly;
        /// rbUpdated reports whether anything moved.
        /// </summary>
        public void ScaleDerivative(IwAxis2Placement crPlace, IwVector3d crScale, out bool rbUpdated)
        {
            rbUpdated = false;

            for (int loop = 0; loop < SketchEdges.Size; loop++)
            {
                IwSketchEdge pCurve = SketchEdges[loop];
                // Only Point edges carry Bezier groups, and only the first such edge is processed
                // because both inner exits break out of the loop.
                if (pCurve.CurveType == IwSketchEdgeType.Point)
                {
                    // Handle types are recomputed relative to their anchor, the edge's first
                    // vertex, rather than scaled as absolute points.
                    if ((PointType == IwSketchVertexType.FirstDeriv) || (PointType == IwSketchVertexType.FirstDerivIn) ||
                         (PointType == IwSketchVertexType.SecondDeriv) || (PointType == IwSketchVertexType.SecondDerivIn) ||
                         (PointType == IwSketchVertexType.AccelDeriv) || (PointType == IwSketchVertexType.AccelDerivIn))
                    {
                        IwSketchVertex skcv = pCurve.SketchVertices[0];


                        // An incoming first-derivative handle is left alone when the matching
                        // outgoing handle is flagged IsSecondary.
                        if (PointType == IwSketchVertexType.FirstDerivIn)
                        {
                            IwSketchVertex deriv = GetAssocBezierPoint(IwSketchVertexType.FirstDeriv, null);
                            if ((deriv != null) && (deriv.TestFlag(ListNodeBitFlags.IsSecondary))) break;
                        }


                        // Both handle and anchor are scaled about the origin, and their difference
                        // becomes the new handle offset. Example: origin 0, scale (2,1,1), anchor
                        // (1,0,0), handle (2,1,0) give scaled points (4,1,0) and (2,0,0), so the
                        // handle moves to (1,0,0)+(2,1,0) = (3,1,0).
                        IwVector3d vOld = Point - crPlace.Origin;
                        var vOldScaled = new IwVector3d
                        {
                            x = vOld.x * crScale.x,
                            y = vOld.y * crScale.y,
                            z = vOld.z * crScale.z,
                        };
                        IwVector3d pNew = crPlace.Origin + vOldScaled;

                        vOld = skcv.Point - crPlace.Origin;
                        vOldScaled = new IwVector3d
                        {
                            x = vOld.x * crScale.x,
                            y = vOld.y * crScale.y,
                            z = vOld.z * crScale.z,
                        };
                        IwVector3d pOld = crPlace.Origin + vOldScaled;
                        // The offset is added to the anchor's current position, so the handle
                        // stays attached whether or not the anchor itself has been scaled yet.
                        IwVector3d newDeriv = pNew - pOld;

                        rbUpdated = true;
                        IwVector3d gNew = skcv.Point + newDeriv;

                        // SetPoint also rotates related derivatives through the Point edge for
                        // first-derivative handles.
                        SetPoint(gNew);
                        break;
                    }
                }
            }

            // Every other vertex type is scaled as an absolute point.
            if ((PointType != IwSketchVertexType.FirstDeriv) && (PointType != IwSketchVertexType.FirstDerivIn) &&
                 (PointType != IwSketchVertexType.SecondDeriv) && (PointType != IwSketchVertexType.SecondDerivIn) &&
                 (PointType != IwSketchVertexType.AccelDeriv) && (PointType != IwSketchVertexType.AccelDerivIn))
            {
                IwVector3d vOld = Point - crPlace.Origin;
                var vOldScaled = new IwVector3d
                {
                    x = vOld.x * crScale.x,
                    y = vOld.y * crScale.y,
                    z = vOld.z * crScale.z,
                };
                IwVector3d gNew = crPlace.Origin + vOldScaled;
                // Movements at or below the 1e-12 threshold are ignored and leave rbUpdated false.
                if (gNew.DistanceBetween(Point) > 1e-6 * 1e-6)
                {
                    rbUpdated = true;
                    bool edited = false;
                    // The sketch gets the first chance to apply the move for derived points;
                    // SetPoint is used only when it reports no edit.
                    SketchExecutive.EditDerivedPoint(this, gNew, out edited);
                    if (!edited)
                        SetPoint(gNew);
                }
            }
        }

        /// <summary>
        /// Asks every edge through this vertex except pSkipThisCurve to rebuild its curve, so the
        /// edge that caused the change is not rebuilt twice.
        /// </summary>
        public void UpdateCurves(IwSketchEdge pSkipThisCurve)
        {
            for (int i = 0; i < SketchEdges.Size; i++)
            {
                IwSketchEdge pCurve = SketchEdges[i];
                if (pCurve != pSkipThisCurve)
                    pCurve.UpdateCurve();
            }
        }

        /// <summary>
        /// Rebuilds the corner fillet at this vertex: with a positive CornerRadius it solves a
        /// fillet between the first two standard edges that end here, builds the corner curve
        /// chosen by CornerType, stores it on a VertexFillet edge and trims both edges back to the
        /// fillet ends.
        /// </summary>
        public void UpdatePoint()
        {
            // The vertex's own curve is always discarded at the start, before any fillet work.
            if (Curve != null)
            {
                Curve.Dispose();
                Curve = null;
            }

            var allCurves = new IwTArray<IwSketchEdge>(8);
            // With no defining edges there is nothing to fillet and the method returns before
            // touching any fillet edge.
            GetSketchCurvesOriginals(allCurves);
            if (allCurves.Size == 0)
                return;
            IwSketchEdge pCnCrv = null;
            // Remembers an existing fillet edge so its curve can be cleared at the end if no new
            // corner curve is produced.
            for (int loop = 0; loop < allCurves.Size; loop++)
            {
                IwSketchEdge curve = allCurves[loop];
                if (curve.CurveType == IwSketchEdgeType.VertexFillet)
                    pCnCrv = curve;
            }

            // Stays true unless a new contour curve is stored, which makes the end of the method
            // clear a stale fillet.
            var removeCnCurve = true;

            if (CornerRadius > 0.0)
            {
                IwSketchEdge pCrv1 = null, pCrv2 = null;
                var crv1Rng = new IwExtent1d();
                var crv2Rng = new IwExtent1d();
                double p1 = 0, p2 = 0;
                IwSketchEdge pOldCnCrv = null;
                // Picks the first two StandardCurve edges with this vertex at an end; p1 and p2
                // are normalized start guesses, 0.001 when the edge starts here and 0.999 when it
                // ends here.
                for (int loop = 0; loop < allCurves.Size; loop++)
                {
                    IwSketchEdge curve = allCurves[loop];
                    if (curve.CurveType == IwSketchEdgeType.VertexFillet)
                    {
                        pOldCnCrv = curve;
                        continue;
                    }
                    if (curve.Classification != IwSKCClassType.StandardCurve)
                        continue;

                    // An edge that both starts and ends here can satisfy both checks and take both
                    // slots, one from each end.
                    if (curve.SketchVertices[0] == this)
                    {
                        if (pCrv1 == null)
                        {
                            pCrv1 = curve;
                            crv1Rng = curve.TrimInterval;
                            p1 = .001;
                        }
                        else
                        {
                            if (pCrv2 != null) break;
                            pCrv2 = curve;
                            crv2Rng = curve.TrimInterval;
                            p2 = .001;
                        }
                    }
                    // Once two edges are chosen, a third edge ending here stops the scan via
                    // break.
                    if (curve.SketchVertices.LastElement == this)
                    {
                        if (pCrv1 == null)
                        {
                            pCrv1 = curve;
                            crv1Rng = curve.TrimInterval;
                            p1 = .999;
                        }
                        else
                        {
                            if (pCrv2 != null) break;
                            pCrv2 = curve;
                            crv2Rng = curve.TrimInterval;
                            p2 = .999;
                        }
                    }
                }

                // Both edges and both curves must exist; otherwise nothing new is built and an
                // existing fillet curve is cleared.
                if ((pCrv1 != null) && (pCrv2 != null) && (pCrv1.Curve != null) && (pCrv2.Curve != null))
                {
                    var psol = new IwSolution();
                    // The solve tolerance is 1e-6 scaled by one plus the first edge's approximate
                    // trimmed length.
                    double ptol = pCrv1.Curve.ApproximateLength(pCrv1.TrimInterval, 5);
                    ptol = (1e-12 * 1e6) * (1 + ptol);
                    double prad = CornerRadius;
                    bool bPresult = false;

                    // The fillet solve starts from the guesses near the vertex, found by
                    // evaluating each trim interval at p1 and p2, and on success fills
                    // psol.m_vStart with the parameter on each edge in slots 0 and 1 and the
                    // fillet centre in slots 2 to 4.
                    pCrv1.Curve.LocalCurveSolve(crv1Rng, pCrv2.Curve, crv2Rng, IwSolverOperationType.IW_SO_CURVE_CURVE_FILLET,
                                                 ptol, prad, null, crv1Rng.Evaluate(p1), crv2Rng.Evaluate(p2), ref bPresult, ref psol);
                    // If the fillet solve fails and the corner is not a circular arc, an offset
                    // solve is tried instead; a failed circular arc gets no fallback.
                    if ((!bPresult) && (CornerType != IwVertexCornerType.CircularArc))
                    {
                        double RadiusTol = prad;

                        IwVector3d pRefPoint = new IwVector3d();
                        // The reference point is the first edge's end nearest the vertex: interval
                        // start when p1 is small, interval end when p1 exceeds 0.5.
                        double param = crv1Rng.Evaluate(0);
                        if (p1 > 0.5)
                            param = crv1Rng.Evaluate(1.0);

                        pCrv1.Curve.EvaluatePoint(param, out pRefPoint);

                        double pDist = (1e-12 * 1e6) * (1 + RadiusTol);
                        bool btemp = false;
                        // Finds the parameter on each edge at offset distance RadiusTol from the
                        // reference point, each search starting near the vertex.
                        pCrv1.Curve.LocalPointSolve(pCrv1.Curve.NaturalInterval, IwSolverOperationType.IW_SO_POINT_CURVE_OFFSET,
                                                     pRefPoint, pDist, RadiusTol, null,
                                                     crv1Rng.Evaluate(p1),
                                                     ref btemp, ref psol);
                        // The second solve overwrites psol, so the first edge's parameter is saved
                        // in param1 before it runs.
                        if (btemp)
                        {
                            double param1 = psol.m_vStart[0];
                            pCrv2.Curve.LocalPointSolve(pCrv2.Curve.NaturalInterval, IwSolverOperationType.IW_SO_POINT_CURVE_OFFSET,
                                                         pRefPoint, pDist, RadiusTol, null,
                                                         crv2Rng.Evaluate(p2), ref btemp, ref psol);
                            if (btemp)
                            {
                                // Rebuilds the same slot layout as the fillet solve: edge
                                // parameters in slots 0 and 1, the reference point in slots 2 to
                                // 4.
                                psol.m_vStart[1] = psol.m_vStart[0];
                                psol.m_vStart[0] = param1;
                                psol.m_vStart[2] = pRefPoint.x;
                                psol.m_vStart[3] = pRefPoint.y;
                                psol.m_vStart[4] = pRefPoint.z;
                            }
                        }
                        // bPresult takes the fallback's result, so a failure in either offset
                        // solve means no corner is built.
                        bPresult = btemp;
                    }

                    if (bPresult)
                    {
                        if (bPresult)
                        {
                            IwVector3d cnpt = new IwVector3d(psol.m_vStart[2], psol.m_vStart[3], psol.m_vStart[4]);

                            IwVector3d pTemp1 = new IwVector3d(), pTemp2 = new IwVector3d();
                            pCrv1.Curve.EvaluatePoint(psol.m_vStart[0], out pTemp1);
                            pCrv2.Curve.EvaluatePoint(psol.m_vStart[1], out pTemp2);
                            IwBSplineCurve pContourCurve = null;

                            // For a circular arc, the fillet centre and the two contact points fix
                            // the arc plane, its start direction and its sweep angle.
                            if (CornerType == IwVertexCornerType.CircularArc)
                            {
                                IwVector3d vTemp1 = pTemp1 - cnpt, vTemp2 = pTemp2 - cnpt;
                                double dSweepAngle = vTemp1.AngleBetweenInDegrees(vTemp2);
                                if (vTemp1.LengthSquared() >= 1e-12 * 1e-12)
                                {
                                    vTemp1.Unitize();
                                    // Applying the vector product twice gives a direction in the
                                    // plane of the two radials, perpendicular to vTemp1, so the
                                    // arc starting along vTemp1 sweeps toward vTemp2.
                                    IwVector3d vTemp3 = vTemp1 * vTemp2 * vTemp1;
                                    if (vTemp3.LengthSquared() >= 1e-12 * 1e-12)
                                    {
                                        vTemp3.Unitize();

                                        var circPlace = new IwAxis2Placement();
                                        circPlace.SetCanonical(cnpt, vTemp1, vTemp3);

                                        // A sweep of 0 or 360 degrees within 1e-6 produces no arc.
                                        if ((Math.Abs(dSweepAngle) < 1e-6) || (Math.Abs(dSweepAngle - 360.0) < 1e-6))
                                        {
                                            pContourCurve = null;
                                        }
                                        else
                                        {
                                            IwBSplineCurve.CreateCircleSegment(3, circPlace, prad, 0.0, dSweepAngle,
                                                                                IwNurbCircleParam.IW_NCP_CHORD_LENGTH, ref pContourCurve);
                                        }
                                    }
                                }
                            }

                            // A straight chamfer joins the two contact points unless they are
                            // within 1e-6 times one plus the first point's largest coordinate.
                            if (CornerType == IwVertexCornerType.LineSegment)
                            {
                                // Example: a contact point whose largest coordinate is 100 gives a
                                // tolerance of about 1.01e-4.
                                double dTol = 1e-6 * (1 + pTemp1.MaxDimension);
                                if (pTemp1.DistanceBetween(pTemp2) > dTol)
                                    IwBSplineCurve.CreateLineSegment(3, pTemp1, pTemp2, out pContourCurve);
                            }

                            // Blend corners use the contact points plus three derivatives from
                            // each edge to build a smooth blend matching those derivatives.
                            if (CornerType >= IwVertexCornerType.CubicBlendCorner)
                            {
                                var bezpts1 = new IwVector3d[4];
                                var bezpts2 = new IwVector3d[4];
                                pCrv1.Curve.Evaluate(psol.m_vStart[0], 3, bFromLeft: true, aPointAndDerivatives: bezpts1);
                                pCrv2.Curve.Evaluate(psol.m_vStart[1], 3, bFromLeft: true, aPointAndDerivatives: bezpts2);

                                var pbsBezK1 = new IwTArray<IwVector3d>();
                                var pbsBezK2 = new IwTArray<IwVector3d>();

                                // Sign flips make the first edge's derivatives point toward the
                                // vertex and the second edge's point away from it, so the blend
                                // runs consistently from the first edge into the second whichever
                                // end of each edge meets the vertex.
                                double iTanTol1 = 1.0;
                                if (p1 < 0.5)
                                    iTanTol1 = -1.0;

                                double iTanTol2 = 1.0;
                                if (p2 > 0.5)
                                    iTanTol2 = -1.0;

                                // The blend point takes derivatives one to three; slot 0 of the
                                // evaluation is the contact point itself.
                                pbsBezK1.Add(bezpts1[1] * iTanTol1);
                                pbsBezK1.Add(bezpts1[2] * iTanTol1);
                                pbsBezK1.Add(bezpts1[3] * iTanTol1);

                                pbsBezK2.Add(bezpts2[1] * iTanTol2);
                                pbsBezK2.Add(bezpts2[2] * iTanTol2);
                                pbsBezK2.Add(bezpts2[3] * iTanTol2);

                                bool bNonRationalBlend = true;
                                // Degree and continuity order are the CornerType integer minus
                                // one, so changing the enum values changes the blend that gets
                                // built.
                                int nNativeDegree = ((int)CornerType) - 1;
                                int nFeasibleDegree = ((int)CornerType) - 1;

                                var bp1 = new IwBlendPoint(bezpts1[0], pbsBezK1, nNativeDegree);
                                var bp2 = new IwBlendPoint(bezpts2[0], pbsBezK2, nFeasibleDegree);

                                var pbsBlendPoints = new IwTArray<IwBlendPoint>();
                                pbsBlendPoints.Add(bp1);
                                pbsBlendPoints.Add(bp2);

                                int nContinuityOrder = ((int)CornerType) - 1;

                                // A rolling-ball blend through the two blend points, built with
                                // the tolerance set below and fair blending on.
                                var blendCurve = new IwBlendCurve(IwBlendCurveType.IW_BLENDCTYPE_ROLLINGBALL, pbsBlendPoints,
                                                                   nContinuityOrder, 1.0, 3,
                                                                   0.0, 0, false, false);

                                double ptol2 = (1e-12 * 1e6) * (1 + bezpts1[0].MaxDimension);
                                blendCurve.SetAccuracy(ptol2);
                                blendCurve.SetFairBlend(bNonRationalBlend);

                                // The gap between the contact points is passed to
                                // CreateBlendCurve; no blend is built when the gap is within 1e-6
                                // times one plus the first point's largest coordinate.
                                double dTol = bezpts1[0].DistanceBetween(bezpts2[0]);
                                var dTol2 = (1e-12 * 1e6) * (1 + bezpts1[0].MaxDimension);
                                if (bezpts1[0].DistanceBetween(bezpts2[0]) > dTol2)
                                    blendCurve.CreateBlendCurve(dTol, out pContourCurve);
                            }

                            // Only a produced contour keeps the fillet edge alive; any failure
                            // above leaves removeCnCurve true.
                            if (pContourCurve != null)
                            {
                                removeCnCurve = false;
                                // A new VertexFillet edge is created with this vertex when none
                                // exists; otherwise the existing edge's old curve is disposed and
                                // replaced.
                                if (pOldCnCrv == null)
                                {
                                    pOldCnCrv = new IwSketchEdge(IwSketchEdgeType.VertexFillet, IwSKCClassType.StandardCurve, SketchExecutive);
                                    pOldCnCrv.AddSketchPoint(this);
                                    pOldCnCrv.Curve = pContourCurve;
                                }
                                else
                                {
                                    IwCurve pCrvTemp = pOldCnCrv.Curve;
                                    if ((pCrvTemp != null) && (pCrvTemp != null))
                                        pCrvTemp.Dispose();

                                    pOldCnCrv.Curve = pContourCurve;
                                }
                                // Tags the contour curve with this vertex's identifier.
                                var ptFill = new IwTagAttribute(106, m_identifier);
                                pContourCurve.AddAttribute(ptFill);

                                // Each edge is trimmed away from the vertex end: with the vertex
                                // at the start the interval becomes [solution, Max], otherwise
                                // [Min, solution]; a trim of [0,10] with solution 1.5 at the start
                                // becomes [1.5,10].
                                if (p1 < 0.5)
                                    pCrv1.TrimInterval = new IwExtent1d(psol.m_vStart[0], crv1Rng.Max);
                                else
                                    pCrv1.TrimInterval = new IwExtent1d(crv1Rng.Min, psol.m_vStart[0]);

                                // The second edge follows the same rule using p2 and the parameter
                                // in slot 1.
                                if (p2 < 0.5)
                                    pCrv2.TrimInterval = new IwExtent1d(psol.m_vStart[1], crv2Rng.Max);
                                else
                                    pCrv2.TrimInterval = new IwExtent1d(crv2Rng.Min, psol.m_vStart[1]);

                                // The new trim intervals are also applied to the underlying
                                // curves, passed by reference through local copies.
                                IwExtent1d uuu = pCrv1.TrimInterval, vvv = pCrv2.TrimInterval;
                                pCrv1.Curve.Trim(ref uuu);
                                pCrv2.Curve.Trim(ref vvv);
                            }
                        }
                    }
                }
            }

            // When no new contour was stored, the existing fillet edge keeps its place but its
            // curve is disposed and set to null.
            if ((pCnCrv != null) & removeCnCurve)
            {
                IwCurve pCrvTemp = pCnCrv.Curve;
                if (pCrvTemp != null)
                    pCrvTemp.Dispose();
                pCnCrv.Curve = null;
            }
        }

        /// <summary>
        /// Convenience overload with no direction check; the fallback calls in the two-argument
        /// versions use these, so the pair cannot bounce back and forth.
        /// </summary>
        public IwSketchVertex GetPreviousSketchPoint()
        {
            return GetPreviousSketchPoint(null);
        }

        /// <summary>
        /// Finds the vertex before this one along the last edge in SketchEdges, stepping into the
        /// preceding edge or list node at a start; if the answer is pWrongDirPoint, the next vertex
        /// is returned instead.
        /// </summary>
        public IwSketchVertex GetPreviousSketchPoint(IwSketchVertex pWrongDirPoint)
        {
            IwSketchVertex p = null;
            // Only the most recently added edge is consulted, so edge insertion order decides
            // which path counts as backwards.
            if (SketchEdges.Size > 0)
            {
                IwSketchEdge pCurve = SketchEdges.LastElement;
                var allPoints = new IwTArray<IwSketchVertex>(32);
                pCurve.GetSketchVertices(allPoints);
                int position;
                if (allPoints.FindElement(this, out position))
                {
                    if (position > 0)
                        p = allPoints[position - 1];
                    else
                    {
                        // At the start of the edge, GetPreviousSKPoint is asked for a neighbour on
                        // an earlier edge, and when it finds none the previous list node is used
                        // unless the sketch is starting a new loop.
                        p = pCurve.GetPreviousSKPoint(1);
                        if ((p == null) && (!SketchExecutive.NewLoop))
                            p = (IwSketchVertex)PreviousListNode;
                    }
                }
                else
                {
                    IwAssert.Fails();
                    return null;
                }
            }
            else //must back up to the edges
            {
                // A vertex without edges falls back to the last vertex of the sketch's last edge,
                // or to the previous list node, but not while a new loop is being started.
                if (!SketchExecutive.NewLoop)
                {
                    var allCurves = new IwTArray<IwSketchEdge>(32);
                    SketchExecutive.GetEdges(allCurves, false);
                    if (allCurves.Size > 0)
                    {
                        IwSketchEdge lastcurve = allCurves.LastElement;
                        if (lastcurve.NumberSketchPoints() > 0)
                            p = lastcurve.SketchVertices.LastElement;
                    }
                    if (p == null)
                        p = (IwSketchVertex)PreviousListNode;
                }
            }

            // A vertex never reports itself as its own neighbour, which can happen on a closed
            // single-edge path.
            if (p == this)
                return null;

            // Switching to the next vertex lets callers reject a neighbour they came from and walk
            // the other way.
            if ((p != null) && (p == pWrongDirPoint))
                p = GetNextSketchPoint();

            return p;
        }

        public IwSketchVertex GetNextSketchPoint()
        {
            return GetNextSketchPoint(null);
        }

        /// <summary>
        /// Mirror of GetPreviousSketchPoint: the next vertex along the last edge in SketchEdges,
        /// GetNextSKPoint at its end, or the next list node when the vertex has no edges; unlike
        /// the previous-point search it has no new-loop check.
        /// </summary>
        public IwSketchVertex GetNextSketchPoint(IwSketchVertex pWrongDirPoint)
        {
            IwSketchVertex p = null;
            // Again only the last edge in SketchEdges is consulted for the direction of travel.
            if (SketchEdges.Size > 0)
            {
                IwSketchEdge pCurve = SketchEdges.LastElement;
                var allPoints = new IwTArray<IwSketchVertex>(32);
                pCurve.GetSketchVertices(allPoints);
                int position;
                if (allPoints.FindElement(this, out position))
                {
                    // Inside the edge the following vertex is returned directly; at the last
                    // vertex GetNextSKPoint supplies the continuation onto another edge.
                    if (position < allPoints.Size - 1)
                        p = allPoints[position + 1];
                    else
                        p = pCurve.GetNextSKPoint(1);
                }
                else
                {
                    IwAssert.Fails();
                    return null;
                }
            }
            else
                p = (IwSketchVertex)NextListNode;

            // Self-references are turned into null as in GetPreviousSketchPoint.
            if (p == this)
                return null;

            // Rejecting pWrongDirPoint returns the previous vertex instead, through the overload
            // that does no further direction check.
            if ((p != null) && (p == pWrongDirPoint))
                p = GetPreviousSketchPoint();

            return p;
        }


        /// <summary>
        /// Writes the vertex in the fixed order that ReadFromDB reads back: identifier, point,
        /// point data, derivatives, point type, corner type, edge indices and the optional curve;
        /// constraints are not written.
        /// </summary>
        public void WriteToDB(IwDatabaseIO rDB, int lDBVersionNumber)
        {
            // The identifier goes first so a reader recovers it before any geometry.
            rDB.WriteInt(m_identifier);

            rDB.ABWriteVector3d(Point);

            rDB.ABWriteVector3d(PointData);

            // A count prefix lets the reader know how many derivative vectors follow.
            rDB.WriteInt(Derivatives.Size);

            for (int loop = 0; loop < Derivatives.Size; loop++)
            {
                IwVector3d vec = Derivatives[loop];
                rDB.ABWriteVector3d(vec);
            }

            rDB.WriteInt((int)PointType);
            rDB.WriteInt((int)CornerType);

            // Edges are stored as their UserIndex1 values, which ReadFromDB looks up in
            // crSketchCurves, so that index must match the edge's position in the list the reader
            // receives.
            rDB.WriteInt(SketchEdges.Size);

            for (int loop = 0; loop < SketchEdges.Size; loop++)
            {
                IwSketchEdge edge = SketchEdges[loop];
                rDB.WriteInt(edge.UserIndex1);
            }

            // A boolean precedes the curve so the reader can tell whether curve data follows.
            bool hasCurve = (Curve != null);
            rDB.WriteBoolean(hasCurve);
            if (hasCurve)
            {
                var attrsReservedForFutureUse = new IwTArray<IwAttribute>();
                // A fresh map is made for each call, so object identifiers written with this curve
                // are not shared across vertices.
                var idToObjectMap = new System.Collections.Generic.Dictionary<IwAObject, int>();
                IwBrepData.WriteCurveToDB(Curve, lDBVersionNumber, attrsReservedForFutureUse, idToObjectMap, rDB);
            }
        }

        /// <summary>
        /// Reads the fields in the order WriteToDB wrote them; derivatives and edges are appended
        /// to the existing lists, so it expects a vertex whose lists are still empty.
        /// </summary>
        public void ReadFromDB(int lDBVersionNumber, IwDatabaseIO rDB, IwTArray<IwSketchVertex> crSketchPoints, IwTArray<IwSketchEdge> crSketchCurves)
        {
            rDB.ReadInt(out m_identifier);

            rDB.ABReadVector3d(out m_point);

            rDB.ABReadVector3d(out m_pointData);

            // The count read here controls how many vectors follow; a count of zero or less reads
            // none.
            int verderive;
            rDB.ReadInt(out verderive);
            for (int loop = 0; loop < verderive; loop++)
            {
                IwVector3d vec = new IwVector3d();
                rDB.ABReadVector3d(out vec);
                Derivatives.Add(vec);
            }

            int pointtype;
            rDB.ReadInt(out pointtype);
            PointType = (IwSketchVertexType)pointtype;

            int cornerType;
            rDB.ReadInt(out cornerType);
            // The corner type goes directly into the field, while the point type goes through its
            // property.
            m_cornerType = (IwVertexCornerType)cornerType;

            int numCurves;
            rDB.ReadInt(out numCurves);

            // Each stored edge index is resolved against crSketchCurves; the edge's own vertex
            // list is not updated here.
            for (int loop = 0; loop < numCurves; loop++)
            {
                int sketchedgesnum;
                rDB.ReadInt(out sketchedgesnum);
                // An index outside the supplied edge list throws instead of indexing past the
                // array, so corrupt data stops the read.
                if (sketchedgesnum < 0 || sketchedgesnum >= crSketchCurves.Size)
                    throw new System.IO.InvalidDataException("Sketch vertex references an edge index outside the sketch edge list.");
                IwSketchEdge edge = crSketchCurves[sketchedgesnum];
                SketchEdges.Add(edge);
            }

            // Curve is cleared first so a vertex with no stored curve ends up with none; otherwise
            // ReadCurveFromDB writes into m_curve.
            Curve = null;
            bool hasCurve;
            rDB.ReadBoolean(out hasCurve);
            if (hasCurve)
            {
                var attrsReservedForFutureUse = new IwTArray<IwAttribute>();
                IwBrepData.ReadCurveFromDB((int)RwBrepReadCurveType.SingleFaceCurve, lDBVersionNumber, attrsReservedForFutureUse, ref m_curve, rDB);
            }
        }

        /// <summary>
        /// Replaces each edge and constraint reference with the entry at its UserIndex1 in the
        /// supplied arrays, so the vertex points at the new objects; for example an edge whose
        /// UserIndex1 is 3 becomes crSketchCurves[3].
        /// </summary>
        public void MovePointers(IwTArray<IwSketchVertex> crSketchPoints, IwTArray<IwSketchEdge> crSketchCurves, IwTArray<IwSketchConstraint> crSketchConstraints)
        {
            var edgesInArray = new IwTArray<IwSketchEdge>(32);
            for (int loop = 0; loop < SketchEdges.Size; loop++)
            {
                int sketchedgesnum = SketchEdges[loop].UserIndex1;
                // References whose UserIndex1 holds the sentinel value are dropped rather than
                // remapped.
                if (sketchedgesnum != 99999999)
                    edgesInArray.Add(crSketchCurves[sketchedgesnum]);
            }
            // The list is rebuilt in one step after all lookups, keeping the original order of the
            // mapped entries.
            SketchEdges.ReSet();
            SketchEdges.Append(edgesInArray);


            // Constraints are remapped in the same way through their UserIndex1 values.
            var constraintsInArray = new IwTArray<IwSketchConstraint>();
            for (int loop = 0; loop < SketchConstraints.Size; loop++)
            {
                int sketchedgesnum = SketchConstraints[loop].UserIndex1;
                if (sketchedgesnum != 99999999)
                    constraintsInArray.Add(crSketchConstraints[sketchedgesnum]);
            }
            SketchConstraints.ReSet();
            SketchConstraints.Append(constraintsInArray);
        }

        /// <summary>
        /// Writes the point type and coordinates to the console.
        /// </summary>
        public override void Dump()
        {
            Console.WriteLine("IwSketchPoint - Type = {0}, Point = {1},{2},{3}\n", PointType, Point.x, Point.y, Point.z);
        }
    }
}
