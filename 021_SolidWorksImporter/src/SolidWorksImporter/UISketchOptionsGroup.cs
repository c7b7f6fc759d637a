/*
 * Builds a subdivision control mesh from the current SolidWorks sketch and hosts the option
 * controls that shape it: density, thickness, corner creasing, solid creation and mid-plane
 * extrusion. Construction fetches the sketch through SwUtilities and sets a default thickness of a
 * tenth of the sketch's bounding-box diagonal. Each option handler stores its value in a field and
 * calls UpdatePrimitive(true). UpdateInternal, the base-class override, replaces the SubD object's
 * control mesh with a new poly brep that CreateSubdFromSketchData fills. A sketch with faces is
 * quad-meshed, requadized against a plane fitted through it, optionally creased at corners and
 * thickened into a solid. A sketch without faces goes through the legacy path, which chains
 * sampled edge points into one closed N-gon.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

using Teltazo.SolidWorks;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.SolidsApplications;


//----------------------------------------------------------------------
//
//  This class allows users to sketch any curve in 3D space and have a 
//  SubD object created from the sketch.  
// 
//----------------------------------------------------------------------

namespace SolidWorksImporter
{
    /// <summary>
    /// The fields below are shared by the UI handlers and the mesh builders. m_subD, m_midPlane,
    /// m_isRotated, m_rotationAngle and m_resizer are assigned here but are not declared in this
    /// class, so they come from UIPrimitiveBase.
    /// </summary>
    public class UISketchOptionsGroup : UIPrimitiveBase
    {
        //----------------------------------------------------------------------
        //
        //      Backgrouder class
        //          Encapsulates the arguments necessary for performing the work 
        //          in the DoQuadMeshingFromBrep2 method below.
        //
        //----------------------------------------------------------------------
        public class QuadMeshingArguments : BackgroundWorker
        {
            /// <summary>
            /// Input brep and the subset of its faces to convert; CreateQuadMeshingFromBrep2 fills
            /// both before the conversion runs.
            /// </summary>
            public IwBrep inputBrep;
            public IwTArray<IwFace> processFaces;
            /// <summary>
            /// Upper bound on quad edge length, passed as max_edge_length. CreateSubdFromSketchData
            /// derives it from the sketch size and the density setting.
            /// </summary>
            public double maxEdgeLength;

            /// <summary>
            /// Output slot. It holds null until DoQuadMeshingFromBrep2 stores the conversion
            /// result; only these fields are used, and the work runs directly on the calling
            /// thread.
            /// </summary>
            public IwPolyBrep resultQuadMesh;
        }

        // private class data
        private bool m_overrideSampling;
        /// <summary>
        /// Set to CappedSolid in InitCreation and passed into every SketchParameters.
        /// UpdateInternal switches to facet-only display only when it equals Base.
        /// </summary>
        private ClosedLoopSetting m_conversionType;

        /// <summary>
        /// Current sketch brep and offset vector. Null means no usable sketch was returned; the UI
        /// is then disabled and UpdateInternal does nothing.
        /// </summary>
        private SketchData m_SketchData;

        /// <summary>
        /// Both defaults are true, matching the crease and create-solid check boxes, which
        /// InitializeComponent starts as checked.
        /// </summary>
        protected bool m_creaseCornerVertices = true;
        protected bool m_createSolid = true;

        /// <summary>
        /// Density scale read from segmentDensity. The builders use a maximum segment size of
        /// diagonal × scale / 140; for example, a diagonal of 140 with scale 10 gives segments of
        /// at most 10, so larger values give fewer, bigger quads.
        /// </summary>
        private double m_quadSizeScale = 10.0;
        /// <summary>
        /// Thickness in internal units. InitCreation overwrites the provisional 10.0, and
        /// UpdateInternal re-reads it from the number box before every rebuild.
        /// </summary>
        private double m_solidThickness = 10.0;

        //----------------------------------------------------------------------
        //  Constructor
        //----------------------------------------------------------------------
        public UISketchOptionsGroup(VPGASubDObject subD)
        {
            // Stored before anything else because UpdateInternal writes this object's control mesh
            // and InitCreation ends by requesting an update.
            m_subD = subD;

            // The controls must exist before InitUI and InitCreation touch them (tooltips,
            // EnableUI, solidThickness.Value).
            InitializeComponent();

            this.BackColor = SubdivisionEditor.Addin.backColor;
            InitUI();
            InitCreation();
        }
        //----------------------------------------------------------------------


        //----------------------------------------------------------------------
        //  InitUI
        //----------------------------------------------------------------------
        private void InitUI()
        {
            // Attaches hover hints to the mid-plane and density controls.
            IwToolTip myToolTipControl = new IwToolTip();

            myToolTipControl.SetToolTip(midPlaneCheck, "Extrude from mid plane when creating a solid from sketch.");
            myToolTipControl.SetToolTip(segmentDensity, "Adjust the sample density.");
        }
        //----------------------------------------------------------------------


        //----------------------------------------------------------------------
        //  Enable/Disable UI
        //----------------------------------------------------------------------
        private void EnableUI(bool enable = true)
        {
            // Called with false when no sketch data is returned and with true when ResampleSketch
            // first finds a sketch after that.
            midPlaneCheck.Enabled = enable;
            segmentDensity.Enabled = enable;
            midPlaneCheck.Enabled = enable;
            createSolidCheck.Enabled = enable;

            // Lost-focus forced updates are turned off on both number boxes regardless of the
            // enable value.
            solidThickness.ForceUpdateOnLostFocus = false;
            segmentDensity.ForceUpdateOnLostFocus = false;
        }

        //----------------------------------------------------------------------
        //  InitCreation
        //----------------------------------------------------------------------
        private void InitCreation()
        {
            // Resets the creation state to defaults: no sampling override, no mid plane, no
            // rotation, capped solid.
            m_overrideSampling = false;
            m_midPlane = false;
            m_isRotated = false;
            m_rotationAngle = 0.0;
            m_conversionType = ClosedLoopSetting.CappedSolid;

            m_resizer = new ViewportResizer();

            // At this point the parameters carry the provisional thickness of 10.0; the real
            // thickness depends on the sketch extent, which is only known after this call.
            SketchParameters sketchParameters = new SketchParameters(
                m_quadSizeScale,
                m_solidThickness,
                m_overrideSampling,
                m_midPlane,
                m_conversionType);

            // A null result leaves the page without its green check and the controls disabled, and
            // skips the first build.
            m_SketchData = SwUtilities.GetSWSketchData(sketchParameters);            

            if (m_SketchData == null)
            {
                SubdivisionEditor.Addin.SketchPage.SetGreenCheck(false);

                EnableUI(false);
                return;
            }

            // Let's calcualte our offset on initialization. We will use it for our extrude.
            IwExtent3d ext = default(IwExtent3d);
            // Default thickness is 10% of the sketch's bounding-box diagonal; for example, a 30 ×
            // 40 × 0 extent has diagonal 50 and gives thickness 5.
            m_SketchData.m_brep.CalculateBoundingBox(ref ext);
            m_solidThickness = ext.DiagonalVector.Length() * 10.0 / 100.0;
            // Keeps the parameter object in step with the measured thickness.
            sketchParameters.m_solidThickness = m_solidThickness;
            // The box shows SolidWorks units, so the internal value is converted for display;
            // UpdateInternal converts it back on each rebuild.
            solidThickness.Value = (decimal)(SwUtilities.IwToSwUnitValConvert(m_solidThickness));
            // First build of the control mesh from the freshly fetched sketch.
            UpdatePrimitive(true);
        }
        //----------------------------------------------------------------------



        //----------------------------------------------------------------------
        //  ResampleSketch
        //----------------------------------------------------------------------
        private void ResampleSketch()
        {
            // Re-queries the sketch with the current density, thickness, mid-plane and conversion
            // settings.
            SketchData newSketchData =
                SwUtilities.GetSWSketchData(new SketchParameters(
                    m_quadSizeScale,
                    m_solidThickness,
                    m_overrideSampling,
                    m_midPlane,
                    m_conversionType));

            // On a null result the previous sketch data and mesh stay as they were, so a failed
            // resample never clears an existing result.
            if (newSketchData != null)
            {
                // Recovery case: the green check and the controls are restored only when moving
                // from no sketch to a sketch.
                if (m_SketchData == null)
                {
                    SubdivisionEditor.Addin.SketchPage.SetGreenCheck(true);
                    EnableUI(true);
                }

                // The new data replaces the old before the rebuild, which reads m_SketchData.
                m_SketchData = newSketchData;

                UpdatePrimitive(true);
            }
        }
        //----------------------------------------------------------------------


        //----------------------------------------------------------------------
        //  solidThicknesNumberBox_ValueChanged
        //----------------------------------------------------------------------
        private void solidThicknesNumberBox_ValueChanged(object sender, EventArgs e)
        {
            // The handler reacts only when the sender is the thickness box; any other sender is
            // ignored.
            ParsedNumberBox myNumberBox = sender as ParsedNumberBox;

            if (myNumberBox == this.solidThickness)
            {
                // Converts from SolidWorks display units to the internal units used by the
                // thickening step.
                m_solidThickness = SwUtilities.SwToIwUnitValConvert((double)myNumberBox.Value);

                UpdatePrimitive(true);
            }
        }
        //----------------------------------------------------------------------


        //----------------------------------------------------------------------
        //  segmentDensity_ValueChanged
        //----------------------------------------------------------------------
        private void segmentDensity_ValueChanged(object sender, EventArgs e)
        {
            // Density is read as a fractional value, matching the box's steps of 0.25 and its
            // minimum of 0.5.
            m_quadSizeScale = (double)this.segmentDensity.Value;
            // Only the segment size in the builders changes; the sketch itself is not fetched
            // again.
            UpdatePrimitive(true);
        }
        //----------------------------------------------------------------------


        //----------------------------------------------------------------------
        //  midPlaneCheck_CheckedChanged
        //----------------------------------------------------------------------
        private void midPlaneCheck_CheckedChanged(object sender, System.EventArgs e)
        {
            // Same sender guard as the other handlers; only midPlaneCheck updates m_midPlane.
            CheckBox myCheckBox = sender as CheckBox;
            if (myCheckBox == midPlaneCheck)
            {
                // Mid plane only affects the translation applied after thickening in
                // CreateSubdFromSketchData.
                m_midPlane = myCheckBox.Checked;
                UpdatePrimitive(true);
            }   
        }
        //----------------------------------------------------------------------

        //----------------------------------------------------------------------
        //  createSolidCheck_CheckedChanged
        //----------------------------------------------------------------------
        private void createSolidCheck_CheckedChanged(object sender, System.EventArgs e)
        {
            CheckBox myCheckBox = sender as CheckBox;
            if (myCheckBox == this.createSolidCheck)
            {
                // When false, the requadized sheet is left open; no thickening, translation or
                // final reversal is applied.
                m_createSolid = myCheckBox.Checked;
                UpdatePrimitive(true);
            }
        }
        //----------------------------------------------------------------------

        //----------------------------------------------------------------------
        //  creaseCornerVerticesCheck_CheckedChanged
        //----------------------------------------------------------------------
        private void creaseCornerVerticesCheck_CheckedChanged(object sender, System.EventArgs e)
        {
            CheckBox myCheckBox = sender as CheckBox;
            if (myCheckBox == this.creaseCornerVerticesCheck)
            {
                // Controls whether lamina vertices at sketch corners receive crease attributes.
                m_creaseCornerVertices = myCheckBox.Checked;
                UpdatePrimitive(true);
            }
        }
        //----------------------------------------------------------------------

        //----------------------------------------------------------------------
        //  SetSketch
        //  The setter for when the edit box object is changed
        //----------------------------------------------------------------------
        public override void SetSketch()
        {
            // Called when the edited sketch changes. It re-fetches and rebuilds, keeping the old
            // result if the new fetch returns null.
            ResampleSketch();
        }

        //----------------------------------------------------------------------
        //  UpdateInternal
        //  This is when we do all of our work making the surface
        //----------------------------------------------------------------------
        protected override void UpdateInternal()
        {
            // Without sketch data the existing control mesh is left untouched.
            if (m_SketchData != null)
            {
                // make a subd the same precision as the SW geometry
                IwPolyBrep myBrep = new IwPolyBrep(1e-6);

                //Clear old control mesh
                if (m_subD.SubDExec.ControlMesh != null)
                {
                    // The old mesh is disposed and detached before the new one is built, so if
                    // building throws, the SubD is left with no control mesh.
                    m_subD.SubDExec.ControlMesh.Dispose();
                    m_subD.SubDExec.ControlMesh = null;
                }

                // IDs are generated on the empty brep; the face path clears and regenerates them
                // after its geometry edits.
                myBrep.IDMappersGenerateUniqueIDs();

                // The number box is the source of truth for thickness on every rebuild, overriding
                // any value set elsewhere.
                m_solidThickness = SwUtilities.SwToIwUnitValConvert((double)this.solidThickness.Value);
                // Fills myBrep in place, using either the face-based path or the legacy N-gon
                // path.
                CreateSubdFromSketchData(myBrep);  

                // Ownership of the new brep passes to the SubD object, which the next rebuild
                // disposes.
                m_subD.SubDExec.ControlMesh = myBrep;

                


                // Base shows facets only; every other setting, including the default CappedSolid,
                // shows both.
                if (m_conversionType == ClosedLoopSetting.Base)
                {
                    m_subD.DisplayMode = DisplayMode.Facets;
                }
                else
                {
                    m_subD.DisplayMode = DisplayMode.Both;
                }

            }
        }
        //----------------------------------------------------------------------

        //----------------------------------------------------------------------
        //  This static method does most of the actual work.
        //----------------------------------------------------------------------
        static private void DoQuadMeshingFromBrep2(QuadMeshingArguments QMArgument)
        {
            // Reports progress: an outer task spanning 0–100, with an initialization subtask.
            IwProgressPrinter myCreater = new IwProgressPrinter();

            myCreater.SetCurrentOuterTask("Quad Meshing", 0, 100.0);
            myCreater.SetCurrentTask("Initializing", 2, 85);

            // Tolerance, minimum edge length and chord height are all 0, so only the maximum edge
            // length constrains the uniform quad sampling.
            QMArgument.resultQuadMesh =
				Teltazo.SolidsApplications.IwBrepToPolyBrepConversion.ConvertBrep(QMArgument.inputBrep,
				  QMArgument.processFaces,
				  0.0, // tolerance
				  0.0, // min_edge_length
				  QMArgument.maxEdgeLength, // max_edge_length
				  0.0,//chord height;
				  IwTessAlgorithmType.QuadUniformSampling,
				  myCreater);
        }

        //----------------------------------------------------------------------
        //  CreateQuadMeshingFromBrep2
        //----------------------------------------------------------------------
        /// <summary>
        /// Constructs a quad mesh from an existing brep. Does not operate on the currently
        /// selected object.
        /// </summary>
        /// <param name="brep">The brep to use in constructing the quad mesh.</param>
        /// <param name="processFaces">The subset of the brep faces to operate on.</param>
        /// <param name="dMaxEdgeLength">The maximum edge length for the quad mesh edges.</param>
        /// <returns>The quad mesh that was produced.</returns>
        static public IwPolyBrep CreateQuadMeshingFromBrep2(IwBrep brep, IwTArray<IwFace> processFaces, double dMaxEdgeLength)
        {
            // Packs the inputs into the argument object and runs the conversion synchronously.
            QuadMeshingArguments QMArgument = new QuadMeshingArguments();
            QMArgument.inputBrep = brep;
            QMArgument.processFaces = processFaces;
            QMArgument.maxEdgeLength = dMaxEdgeLength;
            QMArgument.resultQuadMesh = null;

            // now do the work
            DoQuadMeshingFromBrep2(QMArgument);

            // Returns whatever the conversion produced; the caller uses the result directly
            // without a null check.
            return QMArgument.resultQuadMesh;
        }

        //----------------------------------------------------------------------
        //  OrderEdgePoints
        //----------------------------------------------------------------------
        private IwTArray<IwVector3d> OrderEdgePoints(IwTArray<IwTArray<IwVector3d>> edgePoints, double pointTol, out bool closedLoop)
        {
            // Chains per-edge point arrays into one polyline. It starts from the first edge and
            // repeatedly takes an unused edge whose first point, or whose last point after
            // reversal, lies within pointTol of the chain's end. The edgePoints array is consumed
            // as edges are matched.
            closedLoop = false;
            IwTArray<IwVector3d> newPointArray = new IwTArray<IwVector3d>();

            // The first edge seeds the chain and its direction; every later edge is oriented to
            // follow it.
            IwTArray<IwVector3d> firstPointArray = edgePoints.FirstElement;
            edgePoints.RemoveFirst();

            // Whole arrays are appended, so each join holds its shared endpoint twice, once from
            // each edge.
            newPointArray.Append(firstPointArray);

            // This algorithm assumes edges are stored in a chain (all verts connected) and a closed loop (first/last shared).
            // It will throw away edge data if one of these assumpations doesn't hold.

            while (edgePoints.Size > 0)
            {
                IwVector3d lastPointOfPrevEdge = newPointArray.LastElement;
                bool foundMatch = false;

                for (int i = 0; i < edgePoints.Size; i++)
                {
                    IwTArray<IwVector3d> tempPointArray = edgePoints[i];
                    // Forward match: this edge starts where the chain ends.
                    if (tempPointArray.FirstElement.DistanceBetween(lastPointOfPrevEdge) < pointTol)
                    {
                        newPointArray.Append(tempPointArray);
                        edgePoints.RemoveAt(i);
                        // The matched array is disposed once its points have been appended to the
                        // chain.
                        tempPointArray.Dispose();
                        foundMatch = true;
                        break;
                    }
                    else if (tempPointArray.LastElement.DistanceBetween(lastPointOfPrevEdge) < pointTol)
                    {
                        // Backward match: the edge ends at the chain's end, so it is reversed
                        // before appending. For example, with A→B taken, an edge C→B becomes B→C.
                        tempPointArray.ReverseArray();
                        newPointArray.Append(tempPointArray);
                        edgePoints.RemoveAt(i);
                        tempPointArray.Dispose();
                        foundMatch = true;
                        break;
                    }
                }

                // No remaining edge touches the end: the partial chain is returned as open, and
                // unmatched edges stay in edgePoints.
                if (!foundMatch)
                {
                    closedLoop = false;
                    return newPointArray;
                }
            }

            // All edges were used. If the end returns to the start, the repeated start point is
            // dropped so the loop lists each corner once, and the loop is reported closed.
            if (newPointArray.LastElement.DistanceBetween(newPointArray.FirstElement) < pointTol)
            {
                newPointArray.RemoveLast();
                closedLoop = true;
            }

            return newPointArray;
        }

        //----------------------------------------------------------------------
        //  CreateSubdFromSketchDataOld
        //  Legacy import 
        //----------------------------------------------------------------------
        #region CreateSubdFromSketchDataOld
        private void CreateSubdFromSketchDataOld(IwPolyBrep myBrep)
        {
            // Legacy path for sketches without faces. It samples every edge, chains the samples
            // into a loop, builds one N-gon from them and orients it against the sketch offset
            // vector.
            bool closedLoop = true;
            double edgeLength = 0.0;

            IwTArray<IwVector3d> sampledPositions = new IwTArray<IwVector3d>();

            IwExtent3d geomExtent = default(IwExtent3d);
            m_SketchData.m_brep.CalculateBoundingBox(ref geomExtent);
            double maxDim = geomExtent.DiagonalVector.Length();

            // Same segment-size rule as the face path: diagonal × density / 140.
            double maxSegSize = ((maxDim * (m_quadSizeScale / 140.0)));
            IwTArray<IwTArray<IwVector3d>> myEdgePoints = new IwTArray<IwTArray<IwVector3d>>();

            foreach (IwEdge ie in m_SketchData.m_brep.GetEdges())
            {
                IwCurve ic = ie.Curve;
                // Segment count rounds the approximate length down and adds one, so there is at
                // least one segment; for example, length 25 with a maximum of 10 gives 3.
                int numSegments = (int)(ic.ApproximateLength(100) / maxSegSize) + 1;
                IwExtent1d iExt1 = ie.Interval;

                IwTArray<IwVector3d> tempPositions = new IwTArray<IwVector3d>();
                // Samples equally spaced points over the edge's own parameter interval, so
                // partial-curve edges sample only their used span.
                ic.EquallySpacedPoints(iExt1.Min, iExt1.Max, numSegments, 0.0, tempPositions, null);
                myEdgePoints.Add(tempPositions);
            }

            // Join tolerance scales with the sketch: diagonal × 1e-8, so a diagonal of 100 gives
            // 1e-6.
            double ptTol = maxDim * 1e-6 / 100.0;
            // Points are given in loop order.
            IwTArray<IwVector3d> myPointArray = OrderEdgePoints(myEdgePoints, ptTol, out closedLoop);
            double modifiedTol = myBrep.Tolerance;


            // Clear incoherent Sketch
            if (closedLoop == false)
            {
                // An open or broken chain is replaced by a box spanning the sketch extent, placed
                // at its minimum corner, and the user is warned.
                IwVector3d dVec = geomExtent.DiagonalVector;
                IwPolyBrep reset;

                IwAxis2Placement boxCenter = new IwAxis2Placement( geomExtent.Min );

                IwPolyBrep.CreateBox(ptTol, dVec.x, dVec.y, dVec.z, boxCenter, out reset, null);

                IwTArray<IwPolyFace> faces = reset.GetPolyFaces();
                myBrep.CopyFacesFrom(reset, faces, false, false, null, null);

                SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(CommandStrings.SubDNurbs_Err_SketchNotClosed, (int)SWMessageBoxIcon.swMbWarning,
                    (int)SWMessageBoxBtn.swMbOk);

                // No N-gon is built for an open sketch.
                return;
            }

            IwTArray<IwPolyVertex> myVertices = new IwTArray<IwPolyVertex>();
            edgeLength = 0;

            // Each point becomes a standalone vertex, and segment lengths accumulate, including
            // the closing segment from the last point back to the first.
            for (int pt = 0; pt < myPointArray.Size; pt++)
            {
                IwPolyVertex newVert = null;
                if (pt < myPointArray.Size - 1)
                {
                    edgeLength += myPointArray[pt].DistanceBetween(myPointArray[pt + 1]);
                }
                else if (closedLoop == true)
                {
                    edgeLength += myPointArray[pt].DistanceBetween(myPointArray[0]);
                }

                myBrep.MakeStandalonePolyVertex(myPointArray[pt], modifiedTol, ref newVert);
                myVertices.Add(newVert);
            }

            // Mean segment length: N points on a closed loop give N segments.
            edgeLength /= (myPointArray.Size);
            // Now we create an N-Gon from these vertices.
            int numNewVerticesAdded = 0;
            int numNewEdgesAdded = 0;

            {
                IwPolyShell shell = null;

                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                IwPolyFace newFace = null;

                // Builds a single N-gon through the vertices in loop order; edges receives the
                // created edges.
                myBrep.CreateNGonFromVertices(shell, myVertices, ref edges);

                // The new face is found through the first created edge that reports one.
                foreach (IwPolyEdge edge in edges)
                {
                    newFace =  edge.PolyFace;        
                    if (newFace != null) 
                        break;
                }

                if (newFace != null)
                {
                    IwVector3d normCheck = newFace.GetNormal(true);
                    IwVector3d offsetCheck = m_SketchData.m_OffsetVector;
                    // When the offset vector is dominated by z, its sign is flipped before the
                    // comparison.
                    if (Math.Abs(m_SketchData.m_OffsetVector.z) > Math.Abs(m_SketchData.m_OffsetVector.x) &&
                        Math.Abs(m_SketchData.m_OffsetVector.z) > Math.Abs(m_SketchData.m_OffsetVector.y))
                    {
                        offsetCheck = -offsetCheck;
                    }

                    // A face normal pointing along the adjusted offset is reversed, so the final
                    // face points against it.
                    if (normCheck.Dot(offsetCheck) > 0)
                    {
                        newFace.ReverseOrientation();
                    }
                }

                // Sews the new face with the brep tolerance.
                myBrep.Sew(modifiedTol, true, false,
                    false, ref numNewVerticesAdded, ref numNewEdgesAdded, false);
            }
        }
        #endregion CreateSubdFromSketchDataOld


        //----------------------------------------------------------------------
        //  ComputeFourCornersOfExtent
        //----------------------------------------------------------------------
        private void ComputeFourCornersOfExtent(IwExtent3d myExt, IwVector3d[] corners, IwVector3d offsetVector)
        {
            // Writes the four corners at the top of the extent (third parameter 1.0) into
            // corners[0..3], in the order (1,1), (0,1), (0,0), (1,0), which walks once around the
            // rectangle. The corners array needs at least four slots.
            IwVector3d corner;

            corner = myExt.Evaluate(1.0, 1.0, 1.0);
            corners[0] = corner;

            corner = myExt.Evaluate(0.0, 1.0, 1.0);
            corners[1] = corner;

            corner = myExt.Evaluate(0.0, 0.0, 1.0);
            corners[2] = corner;

            corner = myExt.Evaluate(1.0, 0.0, 1.0);
            corners[3] = corner;
        }

        //----------------------------------------------------------------------
        // OrderPoints
        //----------------------------------------------------------------------
        private IwTArray<IwVector3d>OrderPoints(
                IwTArray<IwVector3d> incomingPtList,
                    out bool isClosedLoop
                )
        {
            // Treats the input as pairs of segment endpoints (indices 2k and 2k+1) and chains the
            // pairs into one ordered list, using an absolute join tolerance of 1e-6.
            IwTArray<IwVector3d> finalArray = new IwTArray< IwVector3d>();
            IwTArray<IwVector3d> tempList = new IwTArray<IwVector3d>(incomingPtList);
            IwTArray<IwVector3d> tempList2 = new IwTArray<IwVector3d>();

            // The first pair seeds the chain; at least two points must be present.
            finalArray.Add(tempList.FirstElement);
            tempList.RemoveFirst();
            finalArray.Add(tempList.FirstElement);
            tempList.RemoveFirst();

            bool flagMinOneCopy = false;
            while (tempList.Size > 0)
            {
                IwVector3d testPoint = finalArray.LastElement;

                bool found = false;
                // Only the first point of each remaining pair is indexed; the step of 2 keeps
                // pairs intact.
                for (int i = 0; i < tempList.Size; i += 2)
                {
                    // The pair starts at the chain's end, so it is appended in its stored order.
                    if (testPoint.DistanceBetween(tempList[i]) < 1e-6)
                    {
                        finalArray.Add(tempList[i]);
                        tempList.RemoveAt(i);
                        finalArray.Add(tempList[i]);
                        tempList.RemoveAt(i);
                        found = true;
                        break;
                    }
                    else if (testPoint.DistanceBetween(tempList[i + 1]) < 1e-6)
                    {
                        finalArray.Add(tempList[i + 1]);
                        tempList.RemoveAt(i + 1);
                        finalArray.Add(tempList[i]);
                        tempList.RemoveAt(i);
                        found = true;
                        break;
                    }
                }
                // The first time nothing matches while only the seed pair is in the chain, the
                // seed is flipped ([A,B] becomes [B,A]) so growth can continue from its other
                // endpoint. This happens at most once.
                if (!found && !flagMinOneCopy)
                {
                    if (finalArray.Size == 2)
                    {
                        IwVector3d furtherPoint = finalArray[0];
                        finalArray.RemoveAt(0);
                        finalArray.Add(furtherPoint);
                        flagMinOneCopy = true;
                        found = true;
                    }
                }

                // A gap with pairs still left returns an empty list flagged as open.
                if (!found && tempList.Size > 0)
                {
                    isClosedLoop = false;
                    return tempList2;
                }
            }

            // Closure is tested on the full chained list before duplicates are removed.
            isClosedLoop = IsClosedLoop(finalArray);

            // We should remove duplicates to provide a clean working model.
            RemoveDuplicates(finalArray, tempList2, isClosedLoop);

            return tempList2;
        }

        //----------------------------------------------------------------------
        // IsClosedLoop
        //----------------------------------------------------------------------
        public bool IsClosedLoop(IwTArray<IwVector3d> tempPoints)
        {
            // Closed when the first and last points are within 1e-24 × the bounding-box diagonal
            // of all points. For example, a diagonal of 100 gives a threshold of 1e-22, so the
            // endpoints must coincide.
            IwExtent3d localBbox;
            localBbox = new IwExtent3d();
            localBbox.Init();
            double DTOL;
            {
                int iSize = tempPoints.Size;
                for (int i = 0; i < iSize; i++)
                {

                    localBbox.AddPoint3d(tempPoints[i]);
                }

                DTOL = localBbox.Min.DistanceBetween(localBbox.Max);
            }

            // Ensure that the distance of the first point is tolerably close to the last point also:
            if (tempPoints[0].DistanceBetween(tempPoints[tempPoints.Size-1]) < 1e-24 * DTOL)
            {
                return true;
            }
            
            return false;
        }

        //----------------------------------------------------------------------
        // RemoveDuplicates
        //----------------------------------------------------------------------
        public void RemoveDuplicates(IwTArray<IwVector3d> duplicatePoints, IwTArray<IwVector3d> finalList, bool isClosedLoop)
        {
            // In a chained pair list, each pair's second point equals the next pair's first, so
            // keeping even indices keeps one point per join. For an open chain the final endpoint
            // is added too: [A,B,B,C,C,D] gives A,B,C,D, while a closed [A,B,B,C,C,A] gives A,B,C.
            int lastPtIndices = duplicatePoints.Size;
            for (int i = 0; i < duplicatePoints.Size; i += 2)
            {
                finalList.Add(duplicatePoints[i]);
                if (!isClosedLoop && i == lastPtIndices - 2)
                {
                    finalList.Add(duplicatePoints[lastPtIndices-1]);
                }
            }
        }

        //----------------------------------------------------------------------
        //  CreateSubdFromSketchData
        //----------------------------------------------------------------------
        private void CreateSubdFromSketchData(IwPolyBrep myBrep)
        {
            // Without sketch faces we fall back to the legacy import.

            IwTArray<IwFace> faces = m_SketchData.m_brep.GetFaces();

            // A sketch brep with no faces cannot be quad-meshed, so the legacy edge-chaining path
            // handles it.
            if (faces.Size == 0)
            {
                CreateSubdFromSketchDataOld(myBrep);
                return;
            }

            // Max segment size
            IwExtent3d geomExtent = default(IwExtent3d);
            m_SketchData.m_brep.CalculateBoundingBox(ref geomExtent);
            double maxDim = geomExtent.DiagonalVector.Length();
            // Same rule as the legacy path: for example, a diagonal of 280 at density 10 gives a
            // maximum quad edge of 20.
            double maxSegSize = ((maxDim * (m_quadSizeScale / 140.0)));

            // Create a multi-boundary quad mesh , which represents the sketch faces
            IwPolyBrep quadMesh = null;

            // Invoke the quad meshing from a brep
            quadMesh = CreateQuadMeshingFromBrep2(m_SketchData.m_brep, faces, maxSegSize);
            // Flipped so the mesh faces the way the later orientation steps expect.
            quadMesh.ReverseOrientation();

            // Get the polyfaces and vertices from the quad mesh
            IwTArray<IwPolyFace> polyfaces = quadMesh.GetPolyFaces();
            IwTArray<IwPolyVertex> polyvertices = quadMesh.GetPolyVertices();

            // Determine the sketch's centroid
            IwVector3d sketchCentroid = IwVector3d.Zero;
            // Centroid is the plain mean of the mesh vertices, so areas meshed more densely weigh
            // more.
            foreach (IwPolyVertex v in polyvertices)
            {
                sketchCentroid += v.Point;
            }

            // The full diagonal, not half of it, bounds the user plane, so the plane comfortably
            // covers the sketch.
            double sketchRadius = geomExtent.DiagonalVector.Length();
            sketchCentroid /= polyvertices.Size;

            // Compute sketch's average edge length
            IwTArray<IwPolyEdge> polyedges = quadMesh.GetPolyEdges();
            double avgEdgeLength = 0.0;
            foreach (IwPolyEdge edge in polyedges)
            {
                avgEdgeLength += edge.Length();
            }

            // Mean length over all mesh edges.
            avgEdgeLength /= polyedges.Size;

            // Construct a reference surface
            IwSurface refSurface = IwPolyBrep.CreateReferenceSurfaceFromVertices(polyvertices, true, 6);

            // To do the requadization, we need to specify a context surface. this will be used in IwRequadizePMO 
            IwExtent2d paramExtent = refSurface.NaturalUVDomain;
            // Normal of the fitted surface at the minimum corner of its UV domain; it sets the
            // user plane's orientation.
            IwVector3d normalAtT = new IwVector3d();
            refSurface.EvaluateNormal(paramExtent.Min, true, true, ref normalAtT);

            // Construct the user plane to compute the orientation of context surface later after requadization
            IwBSPlane userPlane = null;
            // The plane passes through the centroid, takes its X and Y axes from a placement built
            // on that normal, and spans ±sketchRadius in both directions.
            IwAxis2Placement axisPlacement = new IwAxis2Placement(sketchCentroid, normalAtT);
            userPlane = new IwBSPlane(sketchCentroid, axisPlacement.XAxis, axisPlacement.YAxis, new IwVector2d(1.0, 1.0),
                new IwExtent2d(new IwVector2d(-sketchRadius, -sketchRadius), new IwVector2d(sketchRadius, sketchRadius)));

            // Now do the requadization
            IwBrep tempBrep = new IwBrep();
            IwFace tempFace;
            // Tolerance is a millionth of the sketch diagonal; the tessellation below uses 100
            // times that.
            tempBrep.SetTolerance(maxDim * 1.0e-6);
            tempBrep.CreateFaceFromSurface(refSurface, refSurface.NaturalUVDomain, out tempFace);

            bool sheetingProblem = false;
            IwPolyBrep tempQuadMesh;
            IwTess tempTessEvaluation;
            int tempNumGapsDetected;

            // Tessellates a face built on the reference surface with a fixed quad size and chord
            // height of 10, then fixes the triangulation and builds the mesh structure.
            tempBrep.ConvertToPolyBrep(tempBrep.Tolerance * 100, 10.0/*quad size*/, 0.0/*edge length*/, 10.0/*chord height*/, false, false,
                out sheetingProblem, out tempQuadMesh, out tempTessEvaluation, out tempNumGapsDetected);
            int numNewEdges;
            tempQuadMesh.FixTriangulation(out numNewEdges);
            tempQuadMesh.CreateMeshStructureFromPolyBrep(false, false);
            {
                // Requadizes the quad mesh's faces against the user plane. Undo is off and
                // vertices are not moved back, so the result replaces the input mesh in place.
                IwRequadizePMO reQuad = new IwRequadizePMO(polyfaces, userPlane);
                reQuad.UndoDisabled = true;
                reQuad.SkipMoveVerticesBack = true;
                reQuad.ExecuteCommand(quadMesh);
                reQuad.Dispose();
            }

            // The requadized faces are copied into the brep that becomes the control mesh.
            myBrep.CopyFacesFrom(quadMesh, quadMesh.GetPolyFaces(), false, false, null, null);

            // Identify lamina vertices that exist in the subd geometry (control mesh)
            IwTArray<IwPolyVertex> laminaVertexCheck = new IwTArray<IwPolyVertex>();
            // Only lamina (boundary) vertices of the copied mesh can be crease targets.
            foreach (IwPolyVertex vert in myBrep.GetPolyVertices())
            {
                if (vert.IsLaminaVertex())
                {
                    laminaVertexCheck.Add(vert);
                }
            }

            // For each corner vertex of the sketch, set creases.
            if (m_creaseCornerVertices)
            {
                // Brep tolerance (1e-6 as created in UpdateInternal) is the match distance between
                // sketch corners and mesh vertices.
                double ptTol = myBrep.Tolerance;
                // Sketch vertices shared by several edge uses or faces are handled once.
                HashSet<IwVertex> myVertsCreased = new HashSet<IwVertex>();

                IwTArray<IwFace> ifaces = m_SketchData.m_brep.GetFaces();
                IwTArray<IwEdgeuse> eus = new IwTArray<IwEdgeuse>();
                // For each face in the sketch, get boundary edge uses 

                foreach (IwFace ifc in ifaces)
                {
                    ifc.UpwardFaceuse.GetEdgeuses(eus);
                    foreach (IwEdgeuse ieu in eus)
                    {
                        if (!myVertsCreased.Contains(ieu.Vertexuse.Vertex))
                        {
                            myVertsCreased.Add( ieu.Vertexuse.Vertex );

                            // Take the vertex and see if it matches a vertex in the sketch.
                            IwVector3d checkPointPos = IwVector3d.Zero;
                            IwVector3d v1 = IwVector3d.Zero;
                            IwVector3d checkTanAtStart = IwVector3d.Zero;
                            IwVector3d v2 = IwVector3d.Zero;

                            // Evaluates the start point and tangent of this edge use and the end
                            // tangent of its clockwise neighbour; the crease decision below rests
                            // on position alone.
                            ieu.NormalizedEvaluate(0.0, false, ref checkPointPos, ref checkTanAtStart);
                            ieu.CWEdgeuse.NormalizedEvaluate(1.0, false, ref v1, ref v2);
                            double angle = checkTanAtStart.AngleBetweenInDegrees(v2);
                            foreach (IwPolyVertex pv in laminaVertexCheck)
                            {
                                IwVector3d sketchP = pv.Point;
                                // Every lamina vertex within tolerance of the sketch vertex gets a
                                // full-strength crease of 100.
                                if (sketchP.DistanceBetween(checkPointPos) < ptTol)
                                {
                                    VertexSubDAttr attr = new VertexSubDAttr();

                                    attr.CreaseStrength = 100.0;
                                    pv.AddAttribute(attr);
                                }
                            }
                        } // if vertex wasn't already creased.
                    } // for each edgeuse
                } // for each face

            } // if crease


            if(m_createSolid)
            {
                // All faces form one group, so the whole sheet is thickened as a single patch.
                IwTGroups<IwPolyFace> patches = new IwTGroups<IwPolyFace>(myBrep.GetPolyFaces());

                Dictionary<IwPolyEdge, IwVector3d> tangentVelocityVector =
                        new Dictionary<IwPolyEdge, IwVector3d>();

                IwVertexMovementDescription vmd =
                  new IwVertexMovementDescription(IwMovementType.Free);

                // Normal will be the module of sketch entity planar normal.
                IwTArray<IwFace> sketchFaces = m_SketchData.m_brep.GetFaces();
                // Default direction is the user plane's Z axis; when the sketch has a face, the
                // negated Z of the first face's canonical placement is used instead.
                IwVector3d facnor = axisPlacement.ZAxis;

                if (sketchFaces.Size > 0)
                {
                    IwBSPlane p = sketchFaces[0].Surface as IwBSPlane;
                    IwAxis2Placement apl = new IwAxis2Placement(false);
                    p.GetCanonical(ref apl);

                    facnor = -apl.ZAxis;
                }

                // The absolute thickness sets the extrusion distance; the sign of m_solidThickness
                // only selects the translation below.
                double extrudeDistance = Math.Abs(m_solidThickness);

                vmd.NormalType = IwNormalComputationType.AverageThenNormalize;
                vmd.MagnitudeType = IwMagnitudeType.Absolute;
                // Both movement distances are negative by the same absolute amount, with averaged,
                // normalized vertex normals.
                vmd.FirstMovementDistance = -extrudeDistance;
                vmd.OptionalSecondMovementDistance = vmd.FirstMovementDistance;
                vmd.EdgeLengthProportionalInsetAngle = false;

                if (Math.Abs(vmd.FirstMovementDistance) < 1e-6)
                {
                    vmd.FirstMovementDistance = -extrudeDistance;
                }


                // Loggers are created for the thicken edit and deleted at the end of this method.
                myBrep.CreateLoggers();

                // Fills tangentVelocityVector with per-edge moves for the patch group, which the
                // thicken command consumes.
                IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(patches, vmd, tangentVelocityVector, null);

                // Thickens by the negative distance, then releases the command.
                IwThickenPMO thickenPMO = new IwThickenPMO(patches, tangentVelocityVector, false, -extrudeDistance);
                thickenPMO.ExecuteCommand(myBrep);
                thickenPMO.Dispose();

                // A negative thickness shifts the solid by its full thickness along facnor, and
                // mid plane shifts it by half. For example, thickness -4 shifts by 4, and mid
                // plane with thickness 4 shifts by 2.
                if (m_solidThickness < 0.0 || m_midPlane)
                {
                    double reversalScale = 1.0;

                    if (m_midPlane)
                        reversalScale = 0.50;

                    if (m_midPlane && m_solidThickness < 0)
                        reversalScale = 0.5;

                    // The placement carries only an origin offset, and the scale is unit, so this
                    // is a pure translation.
                    IwAxis2Placement transformPlacement = new IwAxis2Placement(facnor * extrudeDistance * reversalScale);
                    IwVector3d scaleVec = new IwVector3d(1.0, 1.0, 1.0);
                    myBrep.Transform(transformPlacement, scaleVec);
                }
                
                // On initial build Solidworks wants reversed faces.
                myBrep.ReverseOrientation();
            }

            // Delete logs
            if( myBrep != null )
            {
                // Clears the edit logs created for thickening.
                myBrep.DeleteLoggers();
    
                // Clear up ID for the brep
                myBrep.IDMappersClear();
                myBrep.IDMappersGenerateUniqueIDs();
            }
        }
        //----------------------------------------------------------------------


        //----------------------------------------------------------------------
        //  Dispose
        //----------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // Disposes designer components only on explicit disposal, then defers to the base
            // class.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        //----------------------------------------------------------------------
        //  InitializeComponent
        //----------------------------------------------------------------------
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UISketchOptionsGroup));
            this.midPlaneCheck = new System.Windows.Forms.CheckBox();
            this.creaseCornerVerticesCheck = new System.Windows.Forms.CheckBox();
            this.createSolidCheck = new System.Windows.Forms.CheckBox();
            this.segmentDensity = new ParsedNumberBox();
            this.solidThickness = new ParsedNumberBox();
            this.sampleDensityLabel = new System.Windows.Forms.Label();
            this.solidThicknessLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)this.segmentDensity).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.solidThickness).BeginInit();
            this.SuspendLayout();

            this.Font = SwUtilities.GetDialogFont();

            
            // segmentDensity
            this.segmentDensity.TypeOfUnits = UnitsTextBox.UnitType.Unitless;
            this.segmentDensity.Location = new System.Drawing.Point(45, 24);
            this.segmentDensity.Maximum = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.segmentDensity.Minimum = new decimal(0.5);
            this.segmentDensity.Name = "xSegmentsNB";
            this.segmentDensity.Size = new System.Drawing.Size(120, 20);
            this.segmentDensity.TabIndex = 1;
            this.segmentDensity.Value = new decimal(m_quadSizeScale);
            this.segmentDensity.Increment = new decimal(0.25);
            this.segmentDensity.ValueChanged += new System.EventHandler(this.segmentDensity_ValueChanged);

            // sampleDensityLabel
            this.sampleDensityLabel.AutoSize = true;
            this.sampleDensityLabel.Location = new System.Drawing.Point(4, 4);
            this.sampleDensityLabel.Name = "xSegmentsLabel";
            this.sampleDensityLabel.Size = new System.Drawing.Size(64, 13);
            this.sampleDensityLabel.TabIndex = 12;
            this.sampleDensityLabel.Text = CommandStrings.UIPrimSketch_QuadSizeScale;

            // solidThickness
            this.solidThickness.TypeOfUnits = UnitsTextBox.UnitType.Distance;
            this.solidThickness.Location = new System.Drawing.Point(45, 74);
            this.solidThickness.Name = "thicknessNB";
            this.solidThickness.Size = new System.Drawing.Size(120, 20);
            this.solidThickness.TabIndex = 4;
            this.solidThickness.Value = new decimal(m_quadSizeScale);
            this.solidThickness.Increment = new decimal(0.25);
            this.solidThickness.ValueChanged += new System.EventHandler(this.solidThicknesNumberBox_ValueChanged);

            // solidThicknessLabel
            this.solidThicknessLabel.AutoSize = true;
            this.solidThicknessLabel.Location = new System.Drawing.Point(4, 54);
            this.solidThicknessLabel.Name = "thicknessLabel";
            this.solidThicknessLabel.Size = new System.Drawing.Size(64, 13);
            this.solidThicknessLabel.TabIndex = 12;
            this.solidThicknessLabel.Text = CommandStrings.UIPrimSketch_SolidThickness;

            // creaseCornerVerticesCheck
            this.creaseCornerVerticesCheck.AutoSize = true;
            this.creaseCornerVerticesCheck.Location = new System.Drawing.Point(7, 106);
            this.creaseCornerVerticesCheck.Name = "midPlaneCheck";
            this.creaseCornerVerticesCheck.Size = new System.Drawing.Size(133, 17);
            this.creaseCornerVerticesCheck.TabIndex = 8;
            this.creaseCornerVerticesCheck.Text = "Crease Corner Vertices";
            this.creaseCornerVerticesCheck.UseVisualStyleBackColor = true;
            this.creaseCornerVerticesCheck.Checked = true;
            this.creaseCornerVerticesCheck.CheckedChanged += new System.EventHandler(this.creaseCornerVerticesCheck_CheckedChanged);

            // createSolidCheck
            this.createSolidCheck.AutoSize = true;
            this.createSolidCheck.Location = new System.Drawing.Point(7, 128);
            this.createSolidCheck.Name = "midPlaneCheck";
            this.createSolidCheck.Size = new System.Drawing.Size(133, 17);
            this.createSolidCheck.TabIndex = 8;
            this.createSolidCheck.Text = "Create Solid";
            this.createSolidCheck.UseVisualStyleBackColor = true;
            this.createSolidCheck.Checked = true;
            this.createSolidCheck.CheckedChanged += new System.EventHandler(this.createSolidCheck_CheckedChanged);

            // midPlaneCheck
            this.midPlaneCheck.AutoSize = true;
            this.midPlaneCheck.Location = new System.Drawing.Point(7, 150);
            this.midPlaneCheck.Name = "midPlaneCheck";
            this.midPlaneCheck.Size = new System.Drawing.Size(133, 17);
            this.midPlaneCheck.TabIndex = 8;
            this.midPlaneCheck.Text = "Mid Plane";
            this.midPlaneCheck.UseVisualStyleBackColor = true;
            this.midPlaneCheck.CheckedChanged += new System.EventHandler(this.midPlaneCheck_CheckedChanged);


            // this
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.creaseCornerVerticesCheck);
            this.Controls.Add(this.createSolidCheck);
            this.Controls.Add(this.midPlaneCheck);
            this.Controls.Add(this.segmentDensity);
            this.Controls.Add(this.solidThickness);
            this.Controls.Add(this.sampleDensityLabel);
            this.Controls.Add(this.solidThicknessLabel);
            this.Size = new System.Drawing.Size(200, 300);
            ((System.ComponentModel.ISupportInitialize)this.segmentDensity).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.solidThickness).EndInit();

            this.Name = "UISkectchOptionsGroup";
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        //----------------------------------------------------------------------
        //  Private data members.
        //----------------------------------------------------------------------

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Displays the thickness in SolidWorks distance units with a step of 0.25.
        /// </summary>
        private ParsedNumberBox solidThickness;
        /// <summary>
        /// Unitless density box ranging from 0.5 to 100 in steps of 0.25, starting at
        /// m_quadSizeScale.
        /// </summary>
        private ParsedNumberBox segmentDensity;

        private System.Windows.Forms.Label sampleDensityLabel;
        private System.Windows.Forms.Label solidThicknessLabel;

        /// <summary>
        /// Starts unchecked, matching m_midPlane being false after InitCreation.
        /// </summary>
        private System.Windows.Forms.CheckBox midPlaneCheck;
        private System.Windows.Forms.CheckBox creaseCornerVerticesCheck;
        private System.Windows.Forms.CheckBox createSolidCheck;


    }
}
