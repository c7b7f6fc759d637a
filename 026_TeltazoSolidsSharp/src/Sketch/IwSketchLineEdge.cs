/*
 * Represents a straight sketch edge between two vertices, which UpdateCurve turns into a line
 * curve once both exist and lie apart. ClosestPoint projects onto the segment with parameter 0 at
 * the start and 1 at the end. The two insertion methods split the edge by giving it a new end
 * point and creating a second line edge from there to the old end. AreConstrainedParallel and
 * AngleBetween compare two line edges using their constraints and endpoint geometry.
 */
using System;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.iwsketchlineedge", 1)]
    public class IwSketchLineEdge : IwSketchEdge
    {
        public IwSketchLineEdge()
        {
            AllocateDataArrays(10, 10, 10, 0, 0);
        }

        public IwSketchLineEdge(IwSketch sketch, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve) : this()
        {
            Initialize(IwSketchEdgeType.Line, classType, sketch);
        }

        public override IwSketchEdge Copy()
        {
            IwSketchLineEdge edge = new IwSketchLineEdge();
            edge.Initialize(IwSketchEdgeType.Line, Classification, Sketch);
            edge.CopyDataFrom(this);
            return edge;
        }

        /// <summary>
        /// Vertices are added in argument order, so startV becomes the start and endV the end.
        /// </summary>
        public IwSketchLineEdge(IwSketch executive, IwSketchVertex startV, 
            IwSketchVertex endV, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve)
            : this()
        {
            Initialize(IwSketchEdgeType.Line, classType, executive);
            AddSketchVertex(startV);
            AddSketchVertex(endV);
        }

        /// <summary>
        /// Lines accept inserted vertices, which the insertion methods use to split the edge in
        /// two.
        /// </summary>
        public override bool CanInsertVerticesToThisEdge()
        {
            return true;
        }

        public override bool IsLine
        {
            get { return true; }
        }

        public IwVector3d MidPoint()
        {
            IwVector3d vMiddle = (StartPoint + EndPoint) / 2.0;
            return vMiddle;
        }

        // this function figures out if this line and otherLine have constraints on them
        // that make them known to be parallel.
        public bool AreConstrainedParallel(IwSketchLineEdge otherLine)
        {
            // Returns true when this line has a horizontal constraint and the other line has any
            // horizontal one, and likewise for vertical. It also returns true when one of this
            // line's Parallel constraints lists otherLine among its edges. Parallel constraints on
            // otherLine are not examined.
            IwTArray<IwSketchConstraint> aMyConstraints = Constraints;
            IwTArray<IwSketchConstraint> aOtherConstraints = otherLine.Constraints;

            for (int i = 0; i < aMyConstraints.Size; ++i) // go through my constraints
            {
                IwSketchConstraint myConstraint = aMyConstraints[i];
                if (myConstraint.ConstraintType == IwConstraintType.HorizontalConstraint) // is one of them horizontal contstraint?
                {
                    for (int j = 0; j < aOtherConstraints.Size; ++j)// if so, see if the other line has one too in which case
                    {
                        IwSketchConstraint otherConstraint = aOtherConstraints[j];
                        if (otherConstraint.ConstraintType == IwConstraintType.HorizontalConstraint)
                            return true;
                    }
                }
                if (myConstraint.ConstraintType == IwConstraintType.VerticalConstraint)// is one of them vertical contstraint?
                {
                    for (int j = 0; j < aOtherConstraints.Size; ++j)// if so, see if the other line has one too in which case
                    {
                        IwSketchConstraint otherConstraint = aOtherConstraints[j];
                        if (otherConstraint.ConstraintType == IwConstraintType.VerticalConstraint)
                            return true;
                    }
                }

                if (myConstraint.ConstraintType == IwConstraintType.Parallel)// is one of them parallel contstraint?
                {
                    IwTArray<IwSketchEdge> aMyConstraintEdges = myConstraint.Edges;
                    for (int j = 0; j < aMyConstraintEdges.Size; ++j)
                    {
                        IwSketchEdge myEdge = aMyConstraintEdges[j];
                        if (myEdge == otherLine)
                            return true;
                    }
                }
            }
            return false;
        }

        // figure out what the angle is between this line and the other given line
        public double AngleBetween(IwSketchLineEdge otherLine)
        {
            // The four endpoint distances locate where the lines come closest. Each direction
            // vector is oriented to point away from that place, so the angle is measured at the
            // shared corner.
            double startToStart = StartPoint.DistanceBetween(otherLine.StartPoint);
            double startToEnd = StartPoint.DistanceBetween(otherLine.EndPoint);
            double endToStart = EndPoint.DistanceBetween(otherLine.StartPoint);
            double endToEnd = EndPoint.DistanceBetween(otherLine.EndPoint);

            double minOfStart = Math.Min(startToStart, startToEnd);
            double minOfEnd = Math.Min(endToStart, endToEnd);

            double minOfThis = Math.Min(startToStart, endToStart);
            double minOfOther = Math.Min(startToEnd, endToEnd);

            // variables for holding the direction vectors for this and the other line
            IwVector3d thisLineVector = IwVector3d.Zero;
            IwVector3d otherLineVector = IwVector3d.Zero;

            // Example: this line runs (0,0,0) to (1,0,0) and the other runs (0,1,0) to (0,0,0).
            // This start is nearest, giving (1,0,0). The other's end is nearest (minOfOther 0 is
            // less than minOfThis 1), giving start minus end, (0,1,0). The result is 90 degrees.
            if (minOfStart <= minOfEnd)
            {
                thisLineVector = EndPoint - StartPoint;
            }
            else
            {
                thisLineVector = StartPoint - EndPoint;
            }

            if (minOfThis <= minOfOther)
            {
                otherLineVector = otherLine.EndPoint - otherLine.StartPoint;
            }
            else
            {
                otherLineVector = otherLine.StartPoint - otherLine.EndPoint;
            }

            return thisLineVector.AngleBetweenInDegrees(otherLineVector);
        }

        /// <summary>
        /// LineClosestPoint yields a multiple of the whole start-to-end vector. Example: start
        /// (0,0,0), end (4,0,0) and pnt (6,3,0) give 1.5 and pntOnCurve (6,0,0); with clamped set,
        /// the result becomes 1 and (4,0,0).
        /// </summary>
        public override double ClosestPoint(IwVector3d pnt, out IwVector3d pntOnCurve, bool clamped = false)
        {   // returns a value between 0 and 1
            pntOnCurve = IwVector3d.Zero;
            double dClosestParamOut = 1;

            IwVector3d vStart = StartPoint;
            IwVector3d vDir = (EndPoint - vStart);
            IwGeometryUtilities.LineClosestPoint(vStart, vDir, pnt, out dClosestParamOut);
            if (clamped)
            {
                if (dClosestParamOut < 0.0)
                    dClosestParamOut = 0.0;
                else if (dClosestParamOut > 1.0)
                    dClosestParamOut = 1.0;
            }
            pntOnCurve = vStart + (dClosestParamOut * vDir);

            return dClosestParamOut;
        }

        public override IwStatus InsertSketchVertexIntoCurveSimple(IwSketch sketch, IwVector3d insertPoint, out bool rbNothingInserted)
        {
            int n;
            // FindValidInsertionPoint decides whether the point may split this edge. On Error
            // nothing changes and rbNothingInserted stays true.
            IwStatus status = FindValidInsertionPoint(sketch, insertPoint, out n);
            rbNothingInserted = true;
            // The out index is not used.
            if (status == IwStatus.Error)   // n gets set inside, so don't use it if the point is bad!
                 return status;            // this point can't be added
            rbNothingInserted = false;

            IwSketchVertex pNewVertex = sketch.AddOrSnapPoint(insertPoint);
            
            IwTArray<IwSketchVertex>  vertices= Vertices;
            IwSketchVertex endVertex = vertices.LastElement;

            // The old end vertex is unlinked from this edge and the snapped new vertex is added to
            // it. A new line edge then joins the new vertex to the old end, turning one segment
            // into two.
            endVertex.RemoveEdge(this);
            AddSketchVertex(pNewVertex);

            IwSketchLineEdge pLine = new IwSketchLineEdge(sketch, this.Classification);
            pLine.AddSketchVertex(pNewVertex);
            pLine.AddSketchVertex(endVertex);

            return IwStatus.Success;
        }

        /// <summary>
        /// Performs the same split without any validity check, so the point is always inserted.
        /// </summary>
        public override IwStatus InsertSketchVertexIntoCurve(IwSketch sketch, IwVector3d insertPoint, out bool rbNothingInserted)
        {
            rbNothingInserted = false;
            IwSketchVertex endVertex = Vertices.LastElement;
            endVertex.RemoveEdge(this);
            IwSketchVertex newEndPoint = sketch.AddOrSnapPoint(insertPoint);
            AddSketchVertex(newEndPoint);

            IwSketchLineEdge pLine = new IwSketchLineEdge(sketch, Classification);
            pLine.AddSketchVertex(newEndPoint);
            pLine.AddSketchVertex(endVertex);

            return IwStatus.Success;
        }

        public override bool NeedsMorePoints()
        {
            if (Vertices.Size >= 2)
                return false;

            return true;
        }

        /// <summary>
        /// Two vertices fill a line, and it never reports a closed loop.
        /// </summary>
        public override bool CanTakeMorePoints(out bool rbClosedLoop)
        {
            rbClosedLoop = false;
            if (Vertices.Size >= 2)
                return false;

            return true;
        }

        /// <summary>
        /// The previous curve is restored on early exit and disposed once replaced. With more than
        /// two vertices no line is built, so Curve ends null and the old curve is still disposed.
        /// </summary>
        public override void UpdateCurve()
        {
            IwCurve? pOldCurve = Curve;
            try
            {
                int nSize = Vertices.Size;
                if (nSize < 2)
                {
                    Curve = pOldCurve;
                    pOldCurve = null;
                    return;
                }

                Curve = null;

                if (nSize == 2)
                {
                    IwVector3d vStart = Vertices[0].Point;
                    IwVector3d vEnd = Vertices[1].Point;
                    // Example: if vStart.MaxDimension is 1000, the tolerance is 1e-6 × 1001, about
                    // 0.001, and endpoints closer than that keep the old curve.
                    double dLinTol = 1.0E-6 * (1.0 + vStart.MaxDimension);
                    if (vStart.DistanceBetween(vEnd) < dLinTol)
                    {
                        Curve = pOldCurve;
                        pOldCurve = null;
                        return;
                    }
                    IwSketchVertex pFirstV = Vertices[0];
                    IwSketchVertex pSecondV = Vertices[1];
                    vStart = pFirstV.Point;
                    vEnd = pSecondV.Point;
                    if (vStart.DistanceBetween(vEnd) < dLinTol)
                    {
                        Curve = pOldCurve;
                        pOldCurve = null;
                        return;
                    }
                    IwLine pLine = new IwLine(3, vStart, vEnd);
                    Curve = pLine;
                    // Trimming to the full natural interval uses the whole segment.
                    TrimInterval = pLine!.NaturalInterval;
                }
            }
            finally
            {
                pOldCurve?.Dispose();
            }
            // The GUID attribute is added only after a new line is built, since every early return
            // skips this block.
            if (Curve != null)
            {
                IwGuidAttribute guidAttrib = new IwGuidAttribute(UniqueGUID);
                Curve.AddAttribute(guidAttrib);
            }
        }
    }
}
