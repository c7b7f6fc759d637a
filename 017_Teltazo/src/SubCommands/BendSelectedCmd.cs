/*
 * Bends the selected SubD vertices along a circular arc built from three picked points. SetBend
 * takes base, tangent and arc points and fits an arc through them. It can snap the arc's sweep to
 * multiples of SnapAngleDeg, then stores the arc, radius, sweep and guide vectors in the shared
 * IwBendDeformer and syncs the Radius and BendAngle parameters. ExecuteInternal runs each selected
 * vertex through that deformer and moves the vertices with one IwMoveVerticesPMO, which it keeps
 * for UndoInternal and Dispose. TessellateArc reads the same arc for display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Polygon;


namespace Teltazo.SubCommands

{
    [PersistedContract("psiw.subcommands.bendselectedcmd", 1), Serializable]

    public class BendSelectedCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Holds the vertex-move operation created by the last ExecuteInternal; UndoInternal
        /// reverses it and Dispose releases it.
        /// </summary>
        [field: PersistedField(1)]
        protected IwMoveVerticesPMO BendOperation { get; set; }
        /// <summary>
        /// Deformer that receives all bend geometry; the BendAngle and Radius setters also write
        /// into it, so it must exist before either is set.
        /// </summary>
        [PersistedField(2)]
        private IwBendDeformer m_bendDeformer;
        public IwBendDeformer BendDeform { get { return m_bendDeformer; } set { m_bendDeformer = value; } }

        [AngleParam(AngleUnits.Degrees, Title = "Bend Angle", Default = 0, Min = 0, Max = 180, Inc = 3)]
        public Angle BendAngle
        {
            get => GetValue<Angle>("BendAngle");
            set
            {
                // The angle is pushed into the deformer before the parameter is stored, so the
                // deformer follows dialog edits.
                m_bendDeformer.m_angleDeg = value.InDegrees();
                SetValue("BendAngle", value);
            }
        }
        [DistanceParam(DistanceUnits.Millimeters, Title = "Bend Radius", Default = 0, Min = 0, Max = 1000, Inc = 3), DialogDefaultable()]
        public Distance Radius
        {
            get { return GetValue<Distance>("Radius"); }
            set
            {
                SetValue("Radius", value);
                // Like BendAngle, the stored radius is mirrored into the deformer, here in the
                // units given by DistanceInUnits.
                m_bendDeformer.m_radius = value.DistanceInUnits;
            }
        }
        /// <summary>
        /// Step between snap targets in SetBend; targets are built only when this exceeds one
        /// degree.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, Title = "Snap Angle", Default = 45, Min = 0, Max = 1000, Inc = 3), DialogDefaultable()]
        public Angle SnapAngleDeg
        {
            get { return GetValue<Angle>("SnapAngleDeg"); }
            set { SetValue("SnapAngleDeg", value); }
        }
        /// <summary>
        /// Half-width of the snap window around each target; SetBend snaps only when this exceeds
        /// one degree, so at the declared default of 1 no snapping takes place.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, Title = "Angle Tolerance", Default = 1, Min = 1, Max = 1000, Inc = 3), DialogDefaultable()]
        public Angle SnapAngleDegTolerance
        {
            get { return GetValue<Angle>("SnapAngleDegTolerance"); }
            set { SetValue("SnapAngleDegTolerance", value); }
        }
        public BendSelectedCmd(AbstractExecutive executive) : base(executive)
        {
            SnapAngleDeg = new Angle(AngleUnits.Degrees, 45);
            // The deformer is created here because the BendAngle and Radius setters dereference
            // it.
            BendDeform = new IwBendDeformer();
        }

        public override string GetTypeName() => "Bend";

        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Bend_32.png");
        }


        public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
        }


        /// <summary>
        /// Releases the stored move operation once, guarded by IsDisposed, and only on the
        /// disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (BendOperation != null)
                        BendOperation.Dispose();
                }
                base.Dispose(disposing);
            }
        }



        /// <summary>
        /// Precondition: chosenPoints holds at least three points, read in order as base, tangent
        /// and arc point. When no arc can be formed m_arc is left null, which ExecuteInternal
        /// treats as nothing to do.
        /// </summary>
        public void SetBend(IwTArray<IwVector3d> chosenPoints)
        {
            double radius = 0;

            BendDeform.m_basePoint = chosenPoints[0];
            BendDeform.m_tangentPoint = chosenPoints[1];
            BendDeform.m_arcPoint = chosenPoints[2];
            // The reference line runs from base to tangent point; its original length later scales
            // the extension vector.
            BendDeform.m_refLineVector = BendDeform.m_tangentPoint - BendDeform.m_basePoint;
            int isStep = 0;
            double angleDeg = 0;
            double arcDeg = 0;
            IwAxis2Placement outCircle = default;
            bool isArc = false;
            // Fits a circle through the points with the given tangent and returns its placement,
            // radius and sweep in degrees, plus whether an arc exists at all.
            IwGeometryUtilities.CircleArcFromPointsAndTangent(chosenPoints, out outCircle, out radius, out arcDeg, out isArc);

            if (!isArc)
            {
                BendDeform.m_arc = null;
                return;
            }
            double maxdeg = 360;
            double deg = 0;
            IwTArray<double> angleStepList = new IwTArray<double>();
            // Builds snap targets at multiples of SnapAngleDeg. The loop increments before adding,
            // so with 45 degrees the list is 45, 90, ..., 360, 405.
            if (SnapAngleDegTolerance.InDegrees() > 1)
            {
                if (SnapAngleDeg.InDegrees() > 1)
                {
                    while (deg <= maxdeg)
                    {
                        deg += SnapAngleDeg.InDegrees();
                        angleStepList.Add(deg);
                    }
                }
            }
            // Any target within the tolerance of the fitted sweep replaces it. Example: snap 45,
            // tolerance 3, fitted 88: 90 + 3 > 88 and 90 - 3 < 88, so arcDeg becomes 90; later
            // targets are then compared with 90 and fall outside.
            foreach (double item in angleStepList)
            {
                if (item + SnapAngleDegTolerance.InDegrees() > arcDeg)
                {
                    if (item - SnapAngleDegTolerance.InDegrees() < arcDeg)
                    {
                        arcDeg = item;
                        isStep = 1;
                    }
                }
            }

            // Radius is written even if the coincidence check below then drops the arc.
            Radius = new Distance(radius);
            // An arc point lying on the tangent point gives no usable bend, so the arc is cleared.
            if (BendDeform.m_arcPoint.DistanceBetween(BendDeform.m_tangentPoint) < 1e-12)
            {
                isArc = false;
                BendDeform.m_arc = null;
                return;
            }
            angleDeg = arcDeg;
            if (isArc)
            {
                BendDeform.m_circlePlace = outCircle;
                // The arc uses the placement's origin and axes, the fitted radius and a parameter
                // range from 0 to arcDeg.
                BendDeform.m_arc = new IwCircle(outCircle.Origin, outCircle.XAxis, outCircle.YAxis, new IwPeriodicExtent1d(0, arcDeg), radius, 3);
                // After snapping, the arc point is moved onto the end of the snapped arc so the
                // later steps use it.
                if (isStep == 1)
                {
                    IwVector3d temp = new IwVector3d();
                    angleDeg = arcDeg;
                    BendDeform.m_arc.EvaluatePoint(angleDeg, out temp);
                    BendDeform.m_arcPoint = temp;

                }
            }
            IwVector3d LineVect = BendDeform.m_refLineVector;
            IwVector3d arcPoint = new IwVector3d(), tanVect = new IwVector3d();
            // The tangent at the arc's end gives the direction in which the straight part
            // continues past the bend.
            BendDeform.m_arc.Evaluate1st(BendDeform.m_arc.NaturalInterval.Max, true, out arcPoint, out tanVect);
            tanVect.Unitize();
            // The end tangent is scaled to the base-to-tangent distance; the reference line still
            // has its original length here because it is rescaled only further down.
            tanVect = BendDeform.m_refLineVector.Length() * tanVect;
            BendDeform.m_extendedLineVector = tanVect;
            // Arc length is the sweep in radians times the radius; 90 degrees at radius 10 gives
            // about 15.708.
            BendDeform.m_arcLength = IwMath.DegreesToRadians(arcDeg) * radius;
            LineVect.Unitize();
            BendDeform.m_refLineVector = LineVect;
            // The reference line keeps its direction but takes the arc length as its length, so
            // the base line and the arc are equally long.
            BendDeform.m_refLineVector *= BendDeform.m_arcLength;
            BendDeform.m_extendedLinePt = BendDeform.m_arcPoint;
            // m_extendedLineVector ends up as a point: the arc end plus the scaled end tangent.
            BendDeform.m_extendedLineVector = BendDeform.m_arcPoint + BendDeform.m_extendedLineVector;

            // BendAngle is set last, which also writes the final sweep into the deformer.
            BendAngle = AngleExtensions.Degrees(angleDeg);
        }

    

        /// <summary>
        /// Gets points from bend arc.
        /// </summary>
        /// <param name="circlePoints">Receives the tessellated points of the arc.</param>
        public void TessellateArc(IwTArray<IwVector3d> circlePoints)
        {
            // Nothing is added when no arc is set; otherwise the arc's whole natural interval is
            // tessellated into circlePoints.
            if (m_bendDeformer.m_arc != null)
            {
                m_bendDeformer.m_arc.Tessellate(m_bendDeformer.m_arc.NaturalInterval, 0, 5, 4, null, circlePoints);
            }
        }



        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (SubDExec != null)
            {
                // Without an arc from SetBend, execution reports no change and leaves the mesh
                // untouched.
                if (BendDeform.m_arc == null)
                {
                    return new GeomCommandExecutionResult(GeomOperationTypes.None);
                }
                SubDExec.ClearSoftSelection();
                // Keys are each vertex's first poly edge; values are the offset from the vertex's
                // current point to its deformed point.
                Dictionary<IwPolyEdge, IwVector3d> vertMovements = new Dictionary<IwPolyEdge, IwVector3d>();
                IwTArray<IwPolyVertex> selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();
                IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                foreach (IwPolyVertex v in selectedVertices)
                {
                    faces.Clear();
                    IwVector3d delta = BendDeform.DeformPoint(v.Point) - v.Point;
                    vertMovements.Add(v.FirstPolyEdge, delta);
                }

                // The operation is kept so that undo can reverse exactly these moves.
                BendOperation = new IwMoveVerticesPMO(vertMovements, false);
                BendOperation.ExecuteCommand(SubDExec.ControlMesh);

                // Snapping runs after the move, on the same movement set, and normals are then
                // refreshed for the new shape.
                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertMovements);

                SubDExec.ControlMesh.UpdateNormalInformation(null);
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
        }
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (BendOperation != null)
            {
                // Reverses the stored move and refreshes normals; with no stored operation the
                // mesh is left as it is.
                BendOperation.Undo(SubDExec.ControlMesh);
                SubDExec.ControlMesh.UpdateNormalInformation(null);
            }
            return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
        }
        /// <summary>
        /// Returns false, so this command offers no in-place update.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            return false;
        }
        public override string GetName() => "Bend";

    }
}
