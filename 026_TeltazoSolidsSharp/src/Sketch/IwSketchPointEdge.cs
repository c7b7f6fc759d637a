/*
 * Represents a single-point sketch edge whose first vertex is the point itself. Later vertices act
 * as derivative handles typed FirstDeriv, AccelDeriv or SecondDeriv, each with an In variant.
 * CurveParameter and BezierPointType live in the edge's double and integer data. UpdateCurve
 * either moves the point onto a single input reference edge's curve or builds a degenerate
 * B-spline at the point. RotateDerivatives moves the other handles when one handle is dragged,
 * following the Bezier point type and notifying the sketch of each moved vertex.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.iwsketchpointedge", 1)]
    public class IwSketchPointEdge : IwSketchEdge
    {
        public IwSketchPointEdge()
        {
            AllocateDataArrays(10, 10, 10, 3, 0);
        }

        public IwSketchPointEdge(IwSketch executive, IwSketchEdgeClassification classType = IwSketchEdgeClassification.StandardCurve) : this()
        {
            Initialize(IwSketchEdgeType.Point, classType, executive);
        }

        public override IwSketchEdge Copy()
        {
            IwSketchPointEdge edge = new IwSketchPointEdge();
            edge.Initialize(IwSketchEdgeType.Point, Classification, Sketch);
            edge.CopyDataFrom(this);
            return edge;
        }

        /// <summary>
        /// UpdateCurve maps this value through the reference curve's natural interval with
        /// IwExtent1d.Evaluate to find where the point sits.
        /// </summary>
        public double CurveParameter
        {
            get { return Doubles[2]; }

            set { Doubles[2] = value; }
        }

        /// <summary>
        /// Stored as an int in integer slot 4 and cast back; it governs how RotateDerivatives
        /// couples the handles.
        /// </summary>
        public IwBezierPointType BezierPointType
        {
            get { return (IwBezierPointType)Integers[4]; }

            set { Integers[4] = (int)value; }
        }

        public override bool IsSinglePointEdge
        {
            get { return true; }
        }

        /// <summary>
        /// Only the main point counts toward completion; handle vertices are not required.
        /// </summary>
        public override bool NeedsMorePoints()
        {
            if (Vertices.Size >= 1)
                return false;

            return true;
        }

        public override bool CanTakeMorePoints(out bool rbClosedLoop)
        {
            rbClosedLoop = false;

            if (Vertices.Size >= 1)
                return false;

            return true;
        }

        public override void UpdateCurve()
        {
            // Uses the same hand-off as the other edges: early exits restore the old curve, and
            // otherwise the finally block disposes it.
            IwCurve? pOldCurve = null;
            try
            {
                pOldCurve = Curve;
                IwTArray<IwSketchVertex> apVertices = Vertices;
                int nSize = apVertices.Size;
                if (nSize < 1)
                {
                    Curve = pOldCurve;
                    pOldCurve = null;
                    return;
                }

                Curve = null;

                // With exactly one reference edge, the point is placed on that edge's curve and
                // the method returns without a curve of its own. Curve stays null, the old curve
                // is disposed, and no GUID attribute is added.
                if (InputReferenceEdges.Size == 1) // update the locator point
                {
                    IwCurve pCurve = InputReferenceEdges[0].Curve;
                    if (pCurve == null)
                        IwAssert.Fails();

                    IwExtent1d domain = pCurve!.NaturalInterval;
                    double dParam = domain.Evaluate(CurveParameter);
                    IwVector3d vPointOnCurve = new IwVector3d();
                    pCurve.EvaluatePoint(dParam, out vPointOnCurve);
                    Vertices[0].Point = vPointOnCurve;
                    return;
                }

                IwVector3d vFirstPoint = apVertices[0].Point;

                // Only StandardCurve edges get a curve, a degenerate B-spline collapsed onto the
                // point; other classifications leave Curve null.
                switch (Classification)
                {
                    case IwSketchEdgeClassification.StandardCurve:
                        {
                            IwBSplineCurve pBSCurve;
                            IwBSplineCurve.CreateDegenerateCurve(3, vFirstPoint, out pBSCurve);
                            Curve = pBSCurve;
                            TrimInterval = pBSCurve!.NaturalInterval;
                            break;
                        }
                    default:
                        break;
                }
            }
            finally
            {
                pOldCurve?.Dispose();
            }
            if (Curve != null)
            {
                IwGuidAttribute guidAttrib = new IwGuidAttribute(UniqueGUID);
                Curve.AddAttribute(guidAttrib);
            }
        }

        /// <summary>
        /// pModified is the handle being dragged to newPoint, with directions measured from the
        /// main point at index 0. A rotation taking its old direction to the new one is built once
        /// and applied to second-derivative handles. First-derivative handles are mirrored through
        /// the main point, and acceleration handles keep their parameter along their offset line.
        /// </summary>
        public void RotateDerivatives(IwSketchVertex pModified, IwVector3d newPoint)
        {
            IwTArray<IwSketchVertex> vertices = Vertices;
            IwSketchVertex pMainPoint = vertices[0];
            IwVector3d vModDir = (newPoint - pMainPoint.Point);
            IwVector3d vStartDir = (pModified.Point - pMainPoint.Point);
            IwVector3d vCross = vModDir * vStartDir;


            IwAxis2Placement xform = new IwAxis2Placement();
            xform.SetCanonical(new IwVector3d(0, 0, 0), new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));


            // When the old and new directions are nearly parallel, the cross product is tiny and
            // the transform keeps the canonical frame set just above.
            if (vCross.LengthSquared() > 1.0E-6)
            {
                vCross.Unitize();
                double d;
                vCross.CCWAngleBetweenInDegrees(vStartDir, vModDir, out d);
                xform.RotateAboutAxisAtPointDegrees(d, pMainPoint.Point, vCross);
            }

            IwVector3d vOffsetPoint = new IwVector3d();
            IwVector3d vDirection = new IwVector3d();
            double dOutTrimAccelOffset = 0.0;
            double dInTrimAccelOffset = 0.0;

            // Records each acceleration handle's parameter along its offset line before any vertex
            // moves, so the second pass can restore it on the recomputed line.
            for (int n = 1; n < vertices.Size; n++)
            {
                IwSketchVertex p = vertices[n];
                if (p.VertexType == IwSketchVertexType.AccelDeriv)
                {
                    p.GetAccelOffsetPointAndDeriv(out vOffsetPoint, out vDirection, this);
                    IwGeometryUtilities.LineClosestPoint(vOffsetPoint, vDirection, p.Point, out dOutTrimAccelOffset);
                }
                if (p.VertexType == IwSketchVertexType.AccelDerivIn)
                {
                    p.GetAccelOffsetPointAndDeriv(out vOffsetPoint, out vDirection, this);
                    IwGeometryUtilities.LineClosestPoint(vOffsetPoint, vDirection, p.Point, out dInTrimAccelOffset);
                }
            }

            // A Corner point couples no handles, so only the dragged one moves. A BezierCorner
            // decouples just the side opposite the dragged handle; for example, dragging a
            // FirstDeriv leaves every In handle untouched.
            bool outDerivUpdated = true;
            bool inDerivUpdated = true;
            if (((pModified.VertexType == IwSketchVertexType.FirstDeriv) && (BezierPointType == IwBezierPointType.BezierCorner))
                || (BezierPointType == IwBezierPointType.Corner))
            {
                outDerivUpdated = false;
            }
            if (((pModified.VertexType == IwSketchVertexType.FirstDerivIn) && (BezierPointType == IwBezierPointType.BezierCorner))
                || (BezierPointType == IwBezierPointType.Corner))
            {
                inDerivUpdated = false;
            }

            // update the derivatives of the vertices with the new derivatives
            for (int n = 1; n < vertices.Size; n++)
            {
                IwSketchVertex p = vertices[n];
                // The dragged handle takes newPoint directly and needs no derived update.
                if (pModified == p)  // then it is the old value, so just update it.
                {
                    pModified.Vectors[0] = newPoint;
                    continue;
                }

                if (((outDerivUpdated == false))
                    && ((p.VertexType == IwSketchVertexType.FirstDerivIn)
                        || (p.VertexType == IwSketchVertexType.AccelDerivIn)
                        || (p.VertexType == IwSketchVertexType.SecondDerivIn)
                    )
                )
                    continue;

                if (((inDerivUpdated == false))
                    && ((p.VertexType == IwSketchVertexType.FirstDeriv)
                        || (p.VertexType == IwSketchVertexType.AccelDeriv)
                        || (p.VertexType == IwSketchVertexType.SecondDeriv)
                    )
                )
                    continue;

                // if constrained to incoming/outgoing derivs, match the length of the dir vector.
                if ((p.VertexType == IwSketchVertexType.FirstDerivIn) || (p.VertexType == IwSketchVertexType.FirstDeriv))
                {
                    // For TangentG1 and TangentG2 the opposite handle keeps its own length and
                    // follows only the direction; otherwise it mirrors the dragged handle exactly.
                    // Example: main (0,0,0), dragged to (2,0,0), opposite handle 3 long. G1 scales
                    // vModDir to (3,0,0) and places that handle at (-3,0,0).
                    IwVector3d vDeriv = p.Point - pMainPoint.Point;
                    if (((BezierPointType == IwBezierPointType.TangentG1) || (BezierPointType == IwBezierPointType.TangentG2)))
                    {
                        double a = vDeriv.Length(); // desired length
                        double b = vModDir.Length();
                        if (b > 1.0E-12)
                            vModDir = vModDir * a / b;
                    }
                    p.Vectors[0] = (pMainPoint.Point - vModDir);

                    // Each moved handle is reported to SketchNotify when one is set, so listeners
                    // see the new position.
                    if (Sketch.SketchNotify != null)
                    {
                        Sketch.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, Sketch, p, null);
                    }
                }
                if (p.VertexType == IwSketchVertexType.AccelDeriv)
                {
                    // The handle returns to the parameter recorded in the first loop, along its
                    // freshly computed offset line.
                    p.GetAccelOffsetPointAndDeriv(out vOffsetPoint, out vDirection, this);
                    p.Vectors[0] = (vOffsetPoint + dOutTrimAccelOffset * vDirection);
                    if (Sketch.SketchNotify != null)
                    {
                        Sketch.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, Sketch, p, null);
                    }
                }
                if (p.VertexType == IwSketchVertexType.AccelDerivIn)
                {
                    p.GetAccelOffsetPointAndDeriv(out vOffsetPoint, out vDirection, this);
                    p.Vectors[0] = (vOffsetPoint + dInTrimAccelOffset * vDirection);
                    if (Sketch.SketchNotify != null)
                    {
                        Sketch.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, Sketch, p, null);
                    }
                }

                // Second-derivative handles are rotated about the main point by the transform
                // built above.
                if ((p.VertexType == IwSketchVertexType.SecondDeriv) || (p.VertexType == IwSketchVertexType.SecondDerivIn))
                {
                    IwVector3d secondDeriv = new IwVector3d();
                    xform.TransformPoint(p.Point, out secondDeriv);
                    p.Vectors[0] = (secondDeriv);
                    if (Sketch.SketchNotify != null)
                    {
                        Sketch.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, Sketch, p, null);
                    }
                }
            }
        }
    }
}
