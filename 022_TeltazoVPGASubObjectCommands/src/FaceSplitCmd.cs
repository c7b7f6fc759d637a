/*
 * Cuts each selected face with three straight lines running between two of its edges, then applies
 * all the cuts to the control mesh through one slice-faces operation. ExecuteInternal picks the
 * two edges for each face and fills three parallel arrays: line start points, line end points and
 * a per-face line count. It then runs the operation and keeps it in m_cfwl so that UndoInternal
 * can reverse it and Dispose can release it.
 */
using System;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Presentation;
using Teltazo.SolidsSharp.Topology;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class FaceSplitCmd : InteractiveCommand
    {
        private IwSplitEdgesAndCutFacePMO m_secf = null;
        private IwSliceFacesWithLinesAndMovePMO m_cfwl = null;

        [DialogDefaultable]
        public double CutParameterStart
        {
            get
            {
                return GetValue<double>(CutParameterStartTemplate);
            }
            set
            {
                SetValue(CutParameterStartTemplate, value);
            }
        }


        [DialogDefaultable]
        public double CutParameterEnd
        {
            get
            {
                return GetValue<double>(CutParameterEndTemplate);
            }
            set
            {
                SetValue(CutParameterEndTemplate, value);
            }
        }

        /// <summary>
        /// The number of counter-clockwise steps from a face's first edge to the edge where the cut
        /// lines start. A value of 0 starts on the first edge.
        /// </summary>
        [DialogDefaultable]
        public int RotationCount
        {
            get
            {
                return GetValue<int>(RotationCountTemplate);
            }
            set
            {
                SetValue(RotationCountTemplate, value);
            }
        }

        /// <summary>
        /// Registered against FaceSplitCmd with defaults of 0.5, 0.5 and 0. The properties above
        /// read and write their values through these templates.
        /// </summary>
        public static readonly ParameterTemplate<double> CutParameterStartTemplate = ParameterTemplate.Register<double>("CutParameterStart", typeof(FaceSplitCmd), 0.5);
        public static readonly ParameterTemplate<double> CutParameterEndTemplate = ParameterTemplate.Register<double>("CutParameterEnd", typeof(FaceSplitCmd), 0.5);
        public static readonly ParameterTemplate<int> RotationCountTemplate = ParameterTemplate.Register<int>("RotationCount", typeof(FaceSplitCmd), 0);

        public FaceSplitCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new FaceSplitCmd(SubDExec)
            {
                CutParameterEnd = CutParameterEnd,
                CutParameterStart = CutParameterStart,
                RotationCount=RotationCount
            };
        }

        /// <summary>
        /// The held operations are released only on an explicit dispose and only once. base.Dispose
        /// runs on either path, as long as the command is not already disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (m_secf != null)
                    {
                        m_secf.Dispose();
                    }
                    if (m_cfwl != null)
                    {
                        m_cfwl.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwPolyBrep control_mesh = SubDExec.ControlMesh;

            // get the selected faces
            PolyFaceSelection pfselection = SubDExec.CurrentSelection as PolyFaceSelection;

            IwAssert.NotNull(pfselection);

            IwTArray<IwPolyFace> arrSrcFaces = pfselection.GetSelectedFaces();

            IwTArray<IwVector3d> vectorStartPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vectorEndPoints = new IwTArray<IwVector3d>();
            IwTArray<int> numberOfPolyLines = new IwTArray<int>();
            // For face i, entries 3i to 3i+2 of the start and end arrays hold its three lines, and
            // entry i of numberOfPolyLines records 3.
            foreach (var face in arrSrcFaces)
            {
                IwPolyEdge e1 = face.GetFirstPolyEdge();
                // For example, a RotationCount of 1 starts on the second edge, which on a
                // four-sided face turns the cuts by one edge.
                for (int incr = 0; incr < (RotationCount); incr++)
                {
                    e1 = e1.CCWPolyEdge;
                }

                // Two counter-clockwise steps on from e1, which on a four-sided face is the edge
                // opposite e1.
                IwPolyEdge e2 = e1.CCWPolyEdge.CCWPolyEdge;

                IwVector3d pt = default(IwVector3d);
                IwVector3d pt2 = default(IwVector3d);

                // Add start and end points for the first polyline
                e1.EvaluatePoint(0.2, ref pt);
                e2.EvaluatePoint(0.9, ref pt2);
                vectorStartPoints.Add(pt);
                vectorEndPoints.Add(pt2);

                // Add start and end points for the second polyline
                e1.EvaluatePoint(0.5, ref pt);
                e2.EvaluatePoint(0.5, ref pt2);
                vectorStartPoints.Add(pt);
                vectorEndPoints.Add(pt2);

                // Add start and end points for the third polyline
                e1.EvaluatePoint(0.8, ref pt);
                // Parameter 0.2 on e2 faces 0.8 on e1, so the third line runs parallel to the middle
                // one.
                e2.EvaluatePoint(0.2, ref pt2);
                vectorStartPoints.Add(pt);
                vectorEndPoints.Add(pt2);

                // Add number of polylines
                numberOfPolyLines.Add(3);
            }

            // Replaces any earlier reference in m_cfwl, so UndoInternal and Dispose act on the
            // operation from the latest run.
            m_cfwl = new IwSliceFacesWithLinesAndMovePMO(arrSrcFaces, numberOfPolyLines,
                                                        vectorStartPoints, vectorEndPoints,
                                                        null, // this is default knot vector
                                                        false); // midsection graphing
            m_cfwl.ExecuteCommand(control_mesh);

            SubDExec.Invalidate(SubDExecutive.ControlMeshOutputValidationType);
            SubDExec.Invalidate(SubDExecutive.ControlMeshInvalidationTypes);
            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// Depends on a prior ExecuteInternal, because m_cfwl stays null until then. The undo is
        /// applied to the current control mesh.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_cfwl.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.All;
        }

        protected override GeomOperationTypes UpdateInPlace()
        {
            m_secf.Update(SubDExec.ControlMesh);
            return GeomOperationTypes.All;
        }


        protected override bool CanUpdateInPlace()
        {
            // Returning false sends parameter changes to a full undo and re-run rather than to
            // UpdateInPlace.
            return false;
        }
    }
}
