/*
 * Drives sub-object selection and editing for SubD objects: hover picking of faces, edges and
 * vertices, loop and ring selection (including a two-click partial loop), additive edge insertion,
 * quick-move vertex dragging, selection filters, a crease-strength wheel gizmo and the ribbon
 * status text. Conversion and subdivision settings are not stored here but forwarded to the
 * SubDContainerCmd that owns the edited object. A static stack saves and restores this mode's four
 * partial-selection settings alongside the base class's own push and pop.
 * SnapGizmoPlacementToSelection computes the shared static selection transform that then places
 * the crease gizmo beside the transform gizmo. CreateGizmos must run before the crease-gizmo
 * setters are used.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Performance;

using Avalonia.Input;
using System.Linq;
using System.Drawing;
using static System.Collections.Specialized.BitVector32;
using System.Text;


namespace Teltazo.VPGATopLevelObjects
{
    // *****************************************************
    // *****************************************************

    public class VPGASubDSubObjectSelectionCmdMode : VPGASubObjectSelectionCmdMode
    {
        /// <summary>
        /// Set after a loop pick while PartialLoopRingSelectionMode is on; together with
        /// OldStartEdge it makes the next SetEdgesUnderCursor call with a different edge act as the
        /// second click that trims that loop.
        /// </summary>
        bool m_hadLoop;
        /// <summary>
        /// Ring counterpart of m_hadLoop; on the next different edge SetEdgesUnderCursor only
        /// clears this state and leaves the hovered set as it was.
        /// </summary>
        bool m_hadRing;
        /// <summary>
        /// Static, so every instance of this mode shares it. It is recomputed only by a
        /// SnapGizmoPlacementToSelection call that is not orientation-only, and the crease gizmo's
        /// local placement is derived from whatever value it last received.
        /// </summary>
        static IwAxis2Placement selXform;

        /// <summary>
        /// Reads and writes through SubDObject.Parent, which must be a SubDContainerCmd; the value
        /// lives on that container, not on this mode.
        /// </summary>
        public bool DoSubDToBrepConversion
        {
            get
            {
                return (SubDObject.Parent as SubDContainerCmd).DoSubDToBrepConversion;
            }
            set
            {
                (SubDObject.Parent as SubDContainerCmd).DoSubDToBrepConversion = value;
            }
        }

        /// <summary>
        /// Same forwarding as DoSubDToBrepConversion: the level count is held by the parent
        /// SubDContainerCmd.
        /// </summary>
        public int SubdivisionLevels
        {
            get
            {
                return (SubDObject.Parent as SubDContainerCmd).SubdivisionLevels;
            }
            set
            {
                (SubDObject.Parent as SubDContainerCmd).SubdivisionLevels = value;
            }
        }

        /// <summary>
        /// Forwarded to the parent SubDContainerCmd, like the other conversion settings above.
        /// </summary>
        public IwSSExec.SubDQuality SubdivisionQuality
        {
            get
            {
                return (SubDObject.Parent as SubDContainerCmd).SubdivisionQuality;
            }
            set
            {
                (SubDObject.Parent as SubDContainerCmd).SubdivisionQuality = value;
            }
        }

        /// <summary>
        /// Forwarded to the parent SubDContainerCmd; this mode keeps no copy of its own.
        /// </summary>
        public SubDConversionType ConversionType
        {
            get
            {
                return (SubDObject.Parent as SubDContainerCmd).ConversionType;
            }
            set
            {
                (SubDObject.Parent as SubDContainerCmd).ConversionType = value;
            }
        }
        /// <summary>
        /// Forwarded to the parent SubDContainerCmd, with the same parent-type precondition as the
        /// other forwarded settings.
        /// </summary>
        public IwPostCreationOperation PostCreationOperation 
        {
            get
            {
                return (SubDObject.Parent as SubDContainerCmd).PostCreationOperation;
            }
            set
            {
                (SubDObject.Parent as SubDContainerCmd).PostCreationOperation = value;
            }
        }
        /// <summary>
        /// Saves the base values first, then snapshots this mode's four partial-selection settings
        /// onto SubDSelectionModeStack. Calls must pair with PopSelectionModeValues in last-in,
        /// first-out order, because both levels use stacks.
        /// </summary>
        public override void PushSelectionModeValues()
        {
            base.PushSelectionModeValues();

            // Only these four settings are snapshotted; CreaseStrength and the forwarded
            // conversion settings are not, so a pop does not restore them.
            SubDSavedSelectionModeValues svsm = new SubDSavedSelectionModeValues();
            svsm.m_partialCreaseEnabled = PartialCreaseEnabled;
            svsm.m_partialCreaseGizmoEnabled = PartialCreaseGizmoEnabled;
            svsm.PartialLoopRingSelectionMode = PartialLoopRingSelectionMode;
            svsm.StopLoopAtLaminaEdgeCorner = StopLoopAtLaminaEdgeCorner;

            SubDSelectionModeStack.Push(svsm); 
        }
       
        /// <summary>
        /// Static, so pushes and pops from any instance of this mode land on one shared stack.
        /// </summary>
        public static IwTArray<SubDSavedSelectionModeValues> SubDSelectionModeStack = new IwTArray<SubDSavedSelectionModeValues>();
        /// <summary>
        /// The base values are popped even when this stack is empty; in that case the early return
        /// leaves the four settings at their current values.
        /// </summary>
        public override void PopSelectionModeValues()
        {
            base.PopSelectionModeValues();
            if (SubDSelectionModeStack.Size == 0)
                return;

            SubDSavedSelectionModeValues svsm;
            SubDSelectionModeStack.Pop(out svsm);

            // Restoring goes through the property setters, so PartialCreaseEnabled raises its
            // change event and the gizmo setter moves the crease gizmo and repaints;
            // CreaseStrengthGizmo must therefore already exist.
            PartialCreaseEnabled = svsm.m_partialCreaseEnabled;
            PartialCreaseGizmoEnabled = svsm.m_partialCreaseGizmoEnabled;
            PartialLoopRingSelectionMode = svsm.PartialLoopRingSelectionMode;
            StopLoopAtLaminaEdgeCorner = svsm.StopLoopAtLaminaEdgeCorner;
        }
        
        public VPGASubDSubObjectSelectionCmdMode()
        {

            PartialCreaseEnabled = false;
            // The field is written directly rather than through PartialCreaseGizmoEnabled, so that
            // setter's gizmo, snapping and repaint work does not run while CreaseStrengthGizmo is
            // still unset.
            m_partialCreaseGizmoEnabled = false;
            PartialLoopRingSelectionMode = false;
            StopLoopAtLaminaEdgeCorner = false;

        }

        /// <summary>
        /// Shown in the property grid under Attributes; the setter raises its change event on every
        /// assignment, even when the value does not change.
        /// </summary>
        [System.ComponentModel.Category("Attributes")]
        [System.ComponentModel.Description("Enable Partial Creasing")]
        [System.ComponentModel.DisplayName("Partial Creasing")]
        public bool PartialCreaseEnabled
        {
            get { return m_partialCreaseEnabled; }
            set
            {
                m_partialCreaseEnabled = value;
                NotifyPropertyChanged("PartialCreaseEnabled");
            }
        }
        bool m_partialCreaseEnabled;

        /// <summary>
        /// Turning this on or off shows or hides the crease gizmo immediately; the setter
        /// dereferences CreaseStrengthGizmo without a null check, so CreateGizmos must have run
        /// first.
        /// </summary>
        public bool PartialCreaseGizmoEnabled
        {
            get { return m_partialCreaseGizmoEnabled; }
            set
            {
                m_partialCreaseGizmoEnabled = value;

                CreaseStrengthGizmo.IsNodeVisible = m_partialCreaseGizmoEnabled;
                // Re-snapping recomputes the shared selXform and gives the crease gizmo its
                // current EditValue from CreaseStrength whenever something is selected.
                SnapGizmoPlacementToSelection(false,false);
                Global.RepaintAllViews();
                NotifyPropertyChanged("PartialCreaseGizmoEnabled");
            }
        }
        bool m_partialCreaseGizmoEnabled;

        /// <summary>
        /// Null until CreateGizmos runs; most members that use it test for null first.
        /// </summary>
        public MouseWheelGizmo CreaseStrengthGizmo { get; set; }

        /// <summary>
        /// True only when SubDExec exists and holds a PolyFaceSelection with at least one face;
        /// edge or vertex selections, and a missing executive or selection, all give false.
        /// </summary>
        public override bool AreFacesSelected()
        {

            PolyFaceSelection pfs;
            if (SubDExec != null && SubDExec.CurrentSelection != null)
            {
                pfs = SubDExec.CurrentSelection as PolyFaceSelection;
                if (pfs != null)
                {
                    if (pfs.GetSelectionCount() > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Grows the hovered set from the object under the cursor: a face goes to
        /// SetFacesUnderCursor, an edge goes to SetEdgesUnderCursor plus the additive
        /// edge-insertion path, and a vertex may be expanded to its connected constrained vertices.
        /// </summary>
        public override void AddMoreSubObjectsUnderCursor(IIdentifiable idObj, SelectionHit hit, TopologyType selectionFilter, bool chooseLoopOrRing, bool facesWereSelected, bool mouseDown, double adjustmentFactor)
        {
            if (idObj is IwPolyFace)
                {


                IwPolyFace facePtr = idObj as IwPolyFace;
                SetFacesUnderCursor(facePtr, hit, chooseLoopOrRing);
        }
            else if (idObj is IwPolyEdge) // find more edges hitting the objects------------------------
            {

                IwPolyEdge edgePtr = idObj as IwPolyEdge;
                if (edgePtr != null)
                {
                    // fabricEdges turns on only in additive mode, when the current selection is
                    // not made purely of open edges and no faces were selected. It is passed as
                    // the chooseRingOnly argument, so the hovered edge always highlights its ring
                    // rather than its loop.
                    bool fabricEdges = false;
                    // can add edges on mouse up, or mouse down-----------------------------------
                    if ((AddGeometryOption && !OnlyLaminaEdgesSelected() && !facesWereSelected))
                    {

                        fabricEdges = true;
                    }

                    // A Ctrl double-click sets createEdges, which is passed as doNotAddSelf so the
                    // picked edge itself is left out of the hovered ring.
                    bool createEdges = false;
                    if (MouseDoubleClicking && CtrlHeld)
                        createEdges = true;

                    SetEdgesUnderCursor(edgePtr, hit, chooseLoopOrRing,fabricEdges,createEdges);

                    // On mouse down in additive mode the whole ring is split at once: its edge IDs
                    // and a clamped hit parameter go to an EdgeQuickConnectCmd, after which the
                    // mode returns without touching the vertex branch.
                    if(fabricEdges && mouseDown)//------fabric creation page------
                    {
                        SetGizmoVisibility(false);

                        // GetQuadEdgeRing fills two arrays; the second is reversed and appended to
                        // the first so the ring is handed on as one ordered list.
                        IwTArray<IwPolyEdge> ringArray = new IwTArray<IwPolyEdge>();
                        IwTArray<IwPolyEdge> tempArray = new IwTArray<IwPolyEdge>();
                        IwPolyModelerFunctions.GetQuadEdgeRing(edgePtr, ringArray, tempArray);
                        tempArray.ReverseArray();
                        ringArray.Append(tempArray);

                        double t = hit.curveHitParameter;
                        IwTArray<int> edgeIds = new IwTArray<int>(); 
                        foreach (IwPolyEdge pe in ringArray)
                        {
                            edgeIds.Add(pe.UniqueId);
                        }
                        // Clamps the split parameter: NaN becomes 0.5, anything below 0.01 becomes
                        // 0.1 and anything above 0.99 becomes 0.9. For example t = 0.005 gives
                        // 0.1, t = 0.995 gives 0.9, and t = 0.4 passes through unchanged.
                        if (double.IsNaN(t))
                            t = 0.5;
                        if (t < 0.01)
                            t = 0.1;
                        if (t > 0.99)
                            t = 0.9;


                        EdgeQuickConnectCmd cmd = new EdgeQuickConnectCmd(SubDExec, t, edgeIds);
                        // The returned operation type decides whether the extra wire-graphics
                        // invalidation below is needed.
                        GeomOperationTypes goptype  = cmd.Send();  // move outward the edges they picked on mouse down


                        // Clears the rubber-band preview built while hovering and records that
                        // geometry was added during this press.
                        m_TemporaryLines.ReSet();
                        AddedGeometryOnMouseDown = true;

                        // Make our wire lines and our control point lines the same size!!!-----------------
                        GeomObject.Invalidate(
                            ValidationTypes.WireGraphics |
                            ValidationTypes.Geometry |
                            ValidationTypes.SketchControlPointGraphics |
                            ValidationTypes.WireGraphics
                            );

                        // A topology change also invalidates the wire graphics once more, so the
                        // displayed edge curves follow the new edges.
                        if(goptype == GeomOperationTypes.Topology  ) // make our line curves go to the new places
                        {
                            GeomObject.Invalidate(
                                ValidationTypes.WireGraphics
                             );
                        }

                        Global.RepaintAllViews();
                        // Clearing the hovered set before returning leaves nothing highlighted
                        // from the edges that were just split.
                        GeomObject.ClearSubObjectsUnderCursor(false, true);
                        return;
                    } // move the user selected edges outward


                    else  if (fabricEdges && !mouseDown)// create red rubber band lines for the 2nd fabric--------------
                    {
                        (GeomObject as VPGASubDObject).SubDExec.ClearSelection();

                        // On hover in additive mode the selection is cleared and both gizmos are
                        // hidden, so only the preview of the ring split remains on screen.
                        SetGizmoVisibility(false);

                        VPGASubDObject vso = GeomObject as VPGASubDObject;    
                        IwTArray<IwPolyEdge> ringArray = new IwTArray<IwPolyEdge>();
                        IwTArray<IwPolyEdge> tempArray = new IwTArray<IwPolyEdge>();
                        IwPolyModelerFunctions.GetQuadEdgeRing(edgePtr, ringArray, tempArray);
                        tempArray.ReverseArray(); 
                        ringArray.Append(tempArray);
              
                        // Builds one preview point per ring edge. Edges are taken in pairs: the
                        // first of each pair is evaluated at t and the second at 1 − t. For
                        // example, with four ring edges and t = 0.3 the points come from edge 0 at
                        // 0.3, edge 1 at 0.7, edge 2 at 0.3 and edge 3 at 0.7.
                        IwTArray<IwVector3d> curveList = new IwTArray<IwVector3d>();

                        double t = hit.curveHitParameter;
                        for (int i = 0;i<ringArray.Size;i++)
                        {
                            IwPolyEdge ed = ringArray[i];
                            // In the two control-cage display modes the point lies on the straight
                            // control edge; otherwise it is taken from the edge's limit-surface
                            // polyline, so the preview lies on the surface that is drawn.
                            if (vso.DisplayMode == SubDDisplayMode.ControlMesh || vso.DisplayMode == SubDDisplayMode.SubDCage )
                            {
                                IwVector3d p0 = ed.Evaluate(t);
                                curveList.Add(p0);
                            }
                            else // evaluate on the limit surface
                            {
                                SubDEdgePolyLine cvedge = vso.GetSubDEdgePolyLine(ed);
                                curveList.Add(cvedge.EvaluatePoint(t));
                            }
                            // This second increment, together with the loop's own, advances two
                            // edges per pass, which is what makes the pairing work.
                            i++;
                            if (i < ringArray.Size)
                            {
                                if (vso.DisplayMode == SubDDisplayMode.ControlMesh || vso.DisplayMode == SubDDisplayMode.SubDCage)
                                {
                                    IwVector3d p0 = ringArray[i].Evaluate(1.0 - t);
                                    curveList.Add(p0);
                                }
                                else // evaluate on the limit surface
                                {
                                    SubDEdgePolyLine cvedge = vso.GetSubDEdgePolyLine(ringArray[i]);
                                    curveList.Add(cvedge.EvaluatePoint(1.0-t));
                                }
                            }
                            else
                            {
                                // An odd-sized ring reaches this assertion on its last edge,
                                // because that edge has no partner to evaluate at 1 − t.
                                IwAssert.Fails();
                            }
                        }

                        // The points are appended to m_TemporaryLines; they are cleared on the
                        // mouse-down branch above.
                        m_TemporaryLines.Append(curveList);
 
                    }
                } // were doing edges
            } // look for an IwPolyEdge
            else if (idObj is IwPolyVertex)
            {
                IwPolyVertex vertexPtr = idObj as IwPolyVertex;
                if (vertexPtr != null)
                {
                    // With connected constrained selection on, the hovered vertex is replaced by
                    // the set of vertices connected to it under the constraint; if that set is
                    // empty the hovered set is left unchanged.
                    if(ConnectedConstrainedSelection) // do we need to search for connected vertices???---------------
                    {
                        IwTArray<IwPolyVertex> vertices = AbstractPolySelection.GetConnectedConstrainedVertices(new IwTArray<IwPolyVertex>() { vertexPtr });
                        if (vertices.Size > 0)
                        {
                            IwTArray<IIdentifiable> iVertices = new IwTArray<IIdentifiable>();
                            foreach(IwPolyVertex v in vertices)
                            {
                                iVertices.Add(v);
                            }
                            GeomObject.SetSubObjectsUnderCursor(iVertices, hit);

                        }
                    }
                }
            }
        }


        /// <summary>
        /// Averages crease strength over only the edges that report a crease; uncreased edges
        /// neither add to the sum nor to the count. Example: strengths 40 and 60 plus one uncreased
        /// edge give (40 + 60) / 2 = 50, not 33.3. An empty array or one with no creases gives 0.
        /// </summary>
        protected double ComputeCreaseOfEdges(IwTArray<IwPolyEdge> edgeArray)
        {
            double crease = 0;
            double sum = 0;
            int count = 0;

            foreach (IwPolyEdge edge in edgeArray)
            {
                if (edge.IsSubDCrease(out crease))
                {
                    sum += crease;
                    count++;
                }
            }
            if (count == 0)
                return 0;

            return (sum / count);

        }

        /// <summary>
        /// Vertex version of ComputeCreaseOfEdges with the same rule: only creased vertices are
        /// averaged, and no creased vertex gives 0.
        /// </summary>
        protected double ComputeCreaseOfVertices(IwTArray<IwPolyVertex> vertexArray)
        {
            double crease = 0;
            double sum = 0;
            int count = 0;

            foreach (IwPolyVertex vertex in vertexArray)
            {
                if (vertex.IsSubDCrease(out crease))
                {
                    sum += crease;
                    count++;
                }
            }
            if (count == 0)
                return 0;

            return (sum / count);

        }

        /// <summary>
        /// When true, the CreaseStrength setter only stores the clamped value in
        /// Global.EdgeCreaseStrength and skips the crease command, the repaint and the change
        /// event.
        /// </summary>
        public bool CreaseStrenthNotifyDisable { get; set; }

        // will show the property as editable in the settings property grid
        [System.ComponentModel.Category("Attributes")]
        [System.ComponentModel.Description("Set the Crease Strength Value of Selected Edges")]
        [System.ComponentModel.DisplayName("Crease Strength")]
        public double CreaseStrength
        {
            // The value shown depends on the selection type: selected edges, the edges around a
            // face selection, or selected vertices, each averaged by the helpers above. Any other
            // selection type gives 0. A missing executive or selection returns 0 before the global
            // value is touched.
            get
            {
                if(SubDExec == null)
                    return 0.0;
                if (SubDExec.CurrentSelection == null)
                    return 0;
                double val = 0.0;
                PolyEdgeSelection pes = SubDExec.CurrentSelection as PolyEdgeSelection;
                if (pes != null)
                {
                    IwTArray<IwPolyEdge> edgeArray = pes.GetSelectedEdges(false);
                    val = ComputeCreaseOfEdges(edgeArray);
                }
                else
                {
                    PolyFaceSelection pfs = SubDExec.CurrentSelection as PolyFaceSelection;
                    if (pfs != null)
                    {
                        IwTArray<IwPolyEdge> edgeArray = pfs.GetEdgesSurroundingSelection();
                        val = ComputeCreaseOfEdges(edgeArray);

                    }
                    else
                    {
                        PolyVertexSelection pvs = SubDExec.CurrentSelection as PolyVertexSelection;
                        if (pvs != null)
                        {
                            IwTArray<IwPolyVertex> vertexArray = pvs.GetSelectedVertices();
                            val = ComputeCreaseOfVertices(vertexArray);
                        }
                    }
                }

                // Reading the property also copies the computed average into
                // Global.EdgeCreaseStrength and raises the change event whenever the two differ,
                // so a plain read can raise PropertyChanged.
                if(Global.EdgeCreaseStrength != val)
                {
                    Global.EdgeCreaseStrength = val;
                    NotifyPropertyChanged("CreaseStrength");
                }
                return val;
            }

            set
            {
                // Clamps to the range 0 to 100: -5 becomes 0, 150 becomes 100 and 35 stays 35. The
                // global is set before the SubDMakePartialCreaseEdge command is run by name.
                if (value < 0)
                    value = 0;
                if (value > 100)
                    value = 100;

                Global.EdgeCreaseStrength = value;
                if (!CreaseStrenthNotifyDisable)
                {
                    GlobalCore.UICallback.ExecuteCommand("SubDMakePartialCreaseEdge");
                    Global.RepaintAllViews();
                    NotifyPropertyChanged("CreaseStrength");
                }
            }

        }

        /// <summary>
        /// Turns on the two-click partial selection in SetEdgesUnderCursor: the first pick records
        /// a loop or ring and the next pick trims it. EndMode switches it off.
        /// </summary>
        [System.ComponentModel.Category("Mouse Command Options")]
        [System.ComponentModel.Description("Enable Partial Loop/Ring Selection")]
        [System.ComponentModel.DisplayName("Partial Loop/Ring Selection")]
        public bool PartialLoopRingSelectionMode { get; set; }

        /// <summary>
        /// Passed to GetEdgeLoop when hover picking builds a loop; SelectPartialSubDLoop always
        /// passes false instead.
        /// </summary>
        public bool StopLoopAtLaminaEdgeCorner { get; set; }

        /// <summary>
        /// Only faces are handled; any other object returns at once. A ring pick fills the hovered
        /// set with the face ring, and then either the group filter (all connected faces) or
        /// connected constrained selection may set the hovered set again. Only visible faces are
        /// ever added.
        /// </summary>
        public override void SetFacesUnderCursor(object startfaceObj, SelectionHit hit, bool chooseRing)
        {
            IwPolyFace startFace = startfaceObj as IwPolyFace;
            if (startFace == null)
                return;

            if (ActiveFilterOptions == SubObjectOptions.SelectRing || chooseRing)
            {
                IwTArray<IwPolyFace> ringFaces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyFace> otherRingFaces = new IwTArray<IwPolyFace>();
                // The ring direction comes from the global closest selection hit, not from the hit
                // passed in, and only when that closest hit is on a face; otherwise no ring is
                // built.
                SelectionHit closestHit = Global.GetClosestSelectionHit();
                if (closestHit.hitSubObject is IwPolyFace)
                {
                    IwVector3d hitPoint = closestHit.GetHitPoint();
                    // For a mirrored placement the hit point is mapped through MirrorPoint before
                    // it is used to choose the ring through startFace.
                    if (closestHit.placement.IsMirror)
                        hitPoint = closestHit.placement.MirrorPoint(hitPoint);

                    IwPolyModelerFunctions.GetQuadFaceRing(startFace, hitPoint, ringFaces, otherRingFaces);

                    IwTArray<IIdentifiable> faces = new IwTArray<IIdentifiable>();
                    // The hash array writes into faces and skips duplicates through AddUnique, so
                    // faces holds each ring face once when it is handed to
                    // SetSubObjectsUnderCursor.
                    IwHashArray<IIdentifiable> faceHash = new IwHashArray<IIdentifiable>(faces, 20);
                    // The start face is added unless selection toggling is on and the ring was
                    // chosen by the caller; in that case only the faces around it are hovered.
                    if (!ToggleSelectionOption || !chooseRing)
                    {
                        if (startFace.IsVisible)
                            faceHash.AddUnique(startFace);
                    }
                    foreach (IwPolyFace face in ringFaces)
                    {
                        if (face.IsVisible)
                            faceHash.AddUnique(face);
                    }
                    foreach (IwPolyFace face in otherRingFaces)
                    {
                        if (face.IsVisible)
                            faceHash.AddUnique(face);
                    }
                    GeomObject.SetSubObjectsUnderCursor(faces, hit);
                }
            }

            if (ActiveFilterOptions == SubObjectOptions.SelectGroup)
            {
                // Group selection returns early only when faces were found; because the
                // constrained case is the else branch, an empty group result ends the method with
                // nothing set here.
                IwTArray<IwPolyFace> connectedFaces = IwPolyBrep.GetAllConnectedFaces(new IwTArray<IwPolyFace>() { startFace }, false);
                if (connectedFaces.Size > 0)
                {
                    IwTArray<IIdentifiable> faces = new IwTArray<IIdentifiable>();
                    foreach (IwPolyFace face in connectedFaces)
                    {
                        if (face.IsVisible)
                            faces.Add(face);
                    }
                    GeomObject.SetSubObjectsUnderCursor(faces, hit);
                    return;
                }
            }
            else if (ConnectedConstrainedSelection)
            {
                // Used only when the group filter is not active; the start face is expanded to its
                // connected constrained faces, keeping only the visible ones.
                IwTArray<IwPolyFace> constrainedFaces = AbstractPolySelection.GetConnectedConstrainedFaces(new IwTArray<IwPolyFace>() { startFace });
                if (constrainedFaces.Size > 0)
                {
                    IwTArray<IIdentifiable> faces = new IwTArray<IIdentifiable>();
                    foreach (IwPolyFace face in constrainedFaces)
                    {
                        if (face.IsVisible)
                            faces.Add(face);
                    }
                    GeomObject.SetSubObjectsUnderCursor(faces, hit);
                }
            }
        }

        /// <summary>
        /// Runs in one of three states: the second click of a partial loop, the second click of a
        /// partial ring, or a fresh pick. A fresh pick clears the partial state and then builds a
        /// loop or a ring, recording it as a first click when partial mode is on.
        /// </summary>
        public override void SetEdgesUnderCursor(object startEdgeObj, SelectionHit hit, bool chooseLoopOrRing, bool chooseRingOnly, bool doNotAddSelf)
        {
            IwPolyEdge startEdge = startEdgeObj as IwPolyEdge;

            // second click of a partial loop: trim the loop to the picked edge
            if (PartialLoopRingSelectionMode && m_hadLoop && OldStartEdge != null)
            {
                // Hovering the first edge again keeps the partial state, so the user can move back
                // over it without cancelling.
                if (ReferenceEquals(startEdge, OldStartEdge))
                    return;

                SubDExecutive subDExecutive = Executive as SubDExecutive;
                IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();
                // Rebuilds the loop from the first edge and trims it at the newly picked edge. If
                // the pick is in the first half the loop keeps indices 0 to index; otherwise
                // RemoveAt(1, index) drops indices 1 to index. Example with 10 edges: a pick at 3
                // keeps 0 to 3; a pick at 7 keeps 0, 8 and 9, and the picked edge is added back by
                // the hash unless doNotAddSelf.
                IwPolyModelerFunctions.GetEdgeLoop(subDExecutive.ControlMesh, OldStartEdge as IwPolyEdge, loopEdges, StopLoopAtLaminaEdgeCorner);
                int index;
                if (loopEdges.FindElement(startEdge, out index))
                {
                    if (index < loopEdges.Size / 2)
                    {
                        int count = loopEdges.Size - (index + 1);
                        loopEdges.RemoveAt(index + 1, count);
                    }
                    else
                    {
                        loopEdges.RemoveAt(1, index);
                    }

                    IwTArray<IIdentifiable> edges = new IwTArray<IIdentifiable>();
                    IwHashArray<IIdentifiable> edgeHash = new IwHashArray<IIdentifiable>(edges, 20);
                    if (!doNotAddSelf)
                        edgeHash.AddUnique(startEdge);
                    foreach (IwPolyEdge edge in loopEdges)
                    {
                        if (!doNotAddSelf || !ReferenceEquals(edge, startEdge))
                        {
                            if (edge.IsVisible)
                                edgeHash.AddUnique(edge);
                        }
                    }
                    GeomObject.SetSubObjectsUnderCursor(edges, hit);
                }
                // The partial state is cleared whether or not the picked edge was found in the
                // loop, so a pick off the loop ends the partial selection without setting
                // anything.
                m_hadLoop = false;
                OldStartEdge = null;
                return;
            }

            // A second pick after a partial ring does not trim anything; a different edge only
            // clears the state and returns.
            if (PartialLoopRingSelectionMode && m_hadRing && OldStartEdge != null)
            {
                if (ReferenceEquals(startEdge, OldStartEdge))
                    return;

                m_hadRing = false;
                OldStartEdge = null;
                return;
            }

            // A fresh pick forgets any earlier partial loop or ring before choosing what to build.
            m_hadLoop = false;
            m_hadRing = false;
            OldStartEdge = null;

            bool chooseLoop = false;
            bool chooseRing = false;
            // Choice order: a SelectLoop or SelectRing filter wins; otherwise a caller-chosen loop
            // or ring uses the hit parameter, unless chooseRingOnly forces a ring. If both a loop
            // and a ring end up flagged, the loop branch below runs first. With none flagged,
            // nothing is hovered.
            if (ActiveFilterOptions == SubObjectOptions.SelectLoop)
            {
                chooseLoop = true;
            }
            else if (ActiveFilterOptions == SubObjectOptions.SelectRing)
            {
                chooseRing = true;
            }
            else if (chooseLoopOrRing && !chooseRingOnly)
            {
                // picking near the ends of the edge selects the loop, the middle the ring
                double t = hit.curveHitParameter;
                // Example: t = 0.2 or t = 0.8 picks the loop and t = 0.5 picks the ring. A NaN hit
                // parameter fails both comparisons and therefore picks the ring.
                if (t < 0.35 || t > 0.65)
                    chooseLoop = true;
                else
                    chooseRing = true;
            }
            if (chooseRingOnly)
                chooseRing = true;

            if (ActiveFilterOptions == SubObjectOptions.SelectLoop || chooseLoop)
            {
                SubDExecutive subDExecutive = Executive as SubDExecutive;
                IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();
                // Executive must be a SubDExecutive here, since its ControlMesh is used for the
                // loop search.
                IwPolyModelerFunctions.GetEdgeLoop(subDExecutive.ControlMesh, startEdge, loopEdges, StopLoopAtLaminaEdgeCorner);

                IwTArray<IIdentifiable> edges = new IwTArray<IIdentifiable>();
                IwHashArray<IIdentifiable> edgeHash = new IwHashArray<IIdentifiable>(edges, 20);
                if (!doNotAddSelf)
                    edgeHash.AddUnique(startEdge);
                foreach (IwPolyEdge edge in loopEdges)
                {
                    // With doNotAddSelf set, the start edge is kept out of the loop as well as out
                    // of the initial add.
                    if (!doNotAddSelf || !ReferenceEquals(edge, startEdge))
                    {
                        if (edge.IsVisible)
                            edgeHash.AddUnique(edge);
                    }
                }
                GeomObject.SetSubObjectsUnderCursor(edges, hit);
                // In partial mode this loop becomes the first click, and the next different edge
                // trims it.
                if (PartialLoopRingSelectionMode)
                {
                    m_hadLoop = true;
                    OldStartEdge = startEdge;
                }
            }
            else if (ActiveFilterOptions == SubObjectOptions.SelectRing || chooseRing)
            {
                IwTArray<IIdentifiable> edges = new IwTArray<IIdentifiable>();
                IwHashArray<IIdentifiable> edgeHash = new IwHashArray<IIdentifiable>(edges, 20);
                if (!doNotAddSelf)
                    edgeHash.AddUnique(startEdge);

                IwTArray<IwPolyEdge> ringEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> otherRingEdges = new IwTArray<IwPolyEdge>();
                IwPolyModelerFunctions.GetQuadEdgeRing(startEdge, ringEdges, otherRingEdges);
                foreach (IwPolyEdge edge in ringEdges)
                {
                    // An edge is skipped when its Radial partner is already in the set, so an edge
                    // and its partner are not both hovered. The loop branch above does not make
                    // this check.
                    IwPolyEdge radial = edge.Radial;
                    if (radial == null || !edgeHash.Contains(radial))
                    {
                        if (edge.IsVisible)
                            edgeHash.AddUnique(edge);
                    }
                }
                foreach (IwPolyEdge edge in otherRingEdges)
                {
                    IwPolyEdge radial = edge.Radial;
                    if (radial == null || !edgeHash.Contains(radial))
                    {
                        if (edge.IsVisible)
                            edgeHash.AddUnique(edge);
                    }
                }
                GeomObject.SetSubObjectsUnderCursor(edges, hit);
                if (PartialLoopRingSelectionMode)
                {
                    m_hadRing = true;
                    OldStartEdge = startEdge;
                }
            }
        }

        /// <summary>
        /// Does work only when the control mesh has a vertex Brep constraint: the tweak table is
        /// reset, a geometry modification is recorded and the object's geometry is invalidated.
        /// Otherwise releasing the mouse over the gizmo changes nothing here.
        /// </summary>
        public override void MouseUpMouseButtonHeldOnGizmo()
        {
            if (SubDObject != null && SubDObject.SubDExec != null && SubDModelViewManager.HasVertexBrepConstraint(SubDObject.SubDExec.ControlMesh))
            {
                SubDObject.ResetBrepTweakTable();
                SubDObject.SubDModelViewManager.MeshModificationTypesSinceLastUpdate |= GeomOperationTypes.Geometry;
                SubDObject.Invalidate(ValidationTypes.Geometry);
            }
        }

        /// <summary>
        /// Fixed label returned for this mode.
        /// </summary>
        public override string ToString()
        {
            return "SubD Editing";
        }

        /// <summary>
        /// Cuts a partial run out of a ring given the positions of the second and third picks. If
        /// second &lt; third it returns elements 0 to third inclusive; otherwise it drops the first
        /// third elements of the passed array itself, reverses what is left and returns that.
        /// Example with six faces: (1, 3) gives 0 to 3, and (4, 2) gives 5, 4, 3, 2.
        /// </summary>
        public IwTArray<IwPolyFace> FindLoopFromFoundIndices(IwTArray<IwPolyFace> connectedFaces, int second, int third)
        {
            IwTArray<IwPolyFace> result = new IwTArray<IwPolyFace>();
            if (second < third)
            {
                for (int i = 0; i <= third; i++)
                    result.Add(connectedFaces[i]);
            }
            else
            {
                for (int i = 0; i < third; i++)
                    connectedFaces.RemoveFirst();
                connectedFaces.ReverseArray();
                result.Append(connectedFaces);
            }
            return result;
        }

        /// <summary>
        /// Edge overload with the same rule; in the else branch the caller's array is trimmed and
        /// reversed in place before it is copied into the result.
        /// </summary>
        public IwTArray<IwPolyEdge> FindLoopFromFoundIndices(IwTArray<IwPolyEdge> connectedEdges, int second, int third)
        {
            IwTArray<IwPolyEdge> result = new IwTArray<IwPolyEdge>();
            if (second < third)
            {
                for (int i = 0; i <= third; i++)
                    result.Add(connectedEdges[i]);
            }
            else
            {
                for (int i = 0; i < third; i++)
                    connectedEdges.RemoveFirst();
                connectedEdges.ReverseArray();
                result.Append(connectedEdges);
            }
            return result;
        }

        /// <summary>
        /// Turns three picked faces or edges into a partial loop that starts at the first pick and
        /// runs through the second to the third. The first and second picks come from the
        /// selection's first and second recorded IDs. Any exception along the way is caught and
        /// reported as a selection error.
        /// </summary>
        public void SelectPartialSubDLoop()
        {
            try
            {
                if (SubDObject == null)
                    return;

                IwTArray<int> selectedIds = new IwTArray<int>();

                PolyFaceSelection pfs = SubDExec.CurrentSelection as PolyFaceSelection;
                if (pfs != null)
                {
                    IwTArray<IwPolyFace> faces = pfs.GetSelectedFaces();
                    // Exactly three selected faces are required; any other count returns with the
                    // selection untouched.
                    if (faces.Size != 3)
                        return;

                    IwPolyFace firstFace = SubDExec.ControlMesh.IDMappersGetPolyFace(pfs.FirstObjectSelected);
                    IwPolyFace secondFace = SubDExec.ControlMesh.IDMappersGetPolyFace(pfs.SecondObjectSelected);
                    IwPolyFace thirdFace = null;
                    // The third face is the first face in the selection that is neither the first
                    // nor the second pick.
                    foreach (IwPolyFace face in faces)
                    {
                        if (!ReferenceEquals(face, firstFace) && !ReferenceEquals(face, secondFace))
                        {
                            thirdFace = face;
                            break;
                        }
                    }
                    if (thirdFace == null)
                        return;

                    // The midpoint of the first face's first edge picks one ring through the first
                    // face. If neither half of that ring holds both other picks, the midpoint of
                    // the next edge counter-clockwise is tried further below to get the other
                    // ring.
                    IwVector3d ringPoint = firstFace.GetFirstPolyEdge().Evaluate(0.5);
                    IwTArray<IwPolyFace> ringFaces = new IwTArray<IwPolyFace>();
                    IwTArray<IwPolyFace> otherRingFaces = new IwTArray<IwPolyFace>();
                    int secondIndex, thirdIndex;
                    IwPolyModelerFunctions.GetQuadFaceRing(firstFace, ringPoint, ringFaces, otherRingFaces);
                    // Both the second and third faces must lie in the same half of the ring. The
                    // new selection is the first face plus the run cut out by
                    // FindLoopFromFoundIndices.
                    if (ringFaces.FindElement(secondFace, out secondIndex) && ringFaces.FindElement(thirdFace, out thirdIndex))
                    {
                        IwTArray<IwPolyFace> loopFaces = FindLoopFromFoundIndices(ringFaces, secondIndex, thirdIndex);
                        // ClearSelection also hides the crease gizmo through this mode's override
                        // before the new IDs are added.
                        ClearSelection();
                        selectedIds.Add(firstFace.UniqueId);
                        foreach (IwPolyFace face in loopFaces)
                            selectedIds.Add(face.UniqueId);
                        AddToSelection(selectedIds, false, null);
                        return;
                    }
                    if (otherRingFaces.FindElement(secondFace, out secondIndex) && otherRingFaces.FindElement(thirdFace, out thirdIndex))
                    {
                        IwTArray<IwPolyFace> loopFaces = FindLoopFromFoundIndices(otherRingFaces, secondIndex, thirdIndex);
                        ClearSelection();
                        selectedIds.Add(firstFace.UniqueId);
                        foreach (IwPolyFace face in loopFaces)
                            selectedIds.Add(face.UniqueId);
                        AddToSelection(selectedIds, false, null);
                        return;
                    }

                    // try the ring running in the other direction
                    IwVector3d otherRingPoint = firstFace.GetFirstPolyEdge().CCWPolyEdge.Evaluate(0.5);
                    IwPolyModelerFunctions.GetQuadFaceRing(firstFace, otherRingPoint, ringFaces, otherRingFaces);
                    if (ringFaces.FindElement(secondFace, out secondIndex) && ringFaces.FindElement(thirdFace, out thirdIndex))
                    {
                        IwTArray<IwPolyFace> loopFaces = FindLoopFromFoundIndices(ringFaces, secondIndex, thirdIndex);
                        ClearSelection();
                        selectedIds.Add(firstFace.UniqueId);
                        foreach (IwPolyFace face in loopFaces)
                            selectedIds.Add(face.UniqueId);
                        AddToSelection(selectedIds, false, null);
                        return;
                    }
                    if (otherRingFaces.FindElement(secondFace, out secondIndex) && otherRingFaces.FindElement(thirdFace, out thirdIndex))
                    {
                        IwTArray<IwPolyFace> loopFaces = FindLoopFromFoundIndices(otherRingFaces, secondIndex, thirdIndex);
                        ClearSelection();
                        selectedIds.Add(firstFace.UniqueId);
                        foreach (IwPolyFace face in loopFaces)
                            selectedIds.Add(face.UniqueId);
                        AddToSelection(selectedIds, false, null);
                        return;
                    }
                }

                // Reached for edge selections; a face selection that matched no ring also falls
                // through here, but then the edge cast yields null.
                PolyEdgeSelection pes = SubDExec.CurrentSelection as PolyEdgeSelection;
                if (pes != null)
                {
                    IwTArray<IwPolyEdge> edges = pes.GetSelectedEdges(false);
                    IwPolyEdge firstEdge = SubDExec.ControlMesh.IDMappersGetPolyEdge(pes.FirstObjectSelected);
                    IwPolyEdge secondEdge = null;
                    // A second pick ID of 0 or less counts as unset; the second edge is then taken
                    // from the selection list instead.
                    if (pes.SecondObjectSelected > 0)
                        secondEdge = SubDExec.ControlMesh.IDMappersGetPolyEdge(pes.SecondObjectSelected);
                    IwPolyEdge thirdEdge = null;
                    // Walks the selection and skips the first edge's Radial partner, and the
                    // second edge's partner, so the two halves of one picked edge never count as
                    // two picks. If fewer than three distinct edges are selected, thirdEdge stays
                    // null and the lookups below throw, which the catch turns into the error
                    // message.
                    foreach (IwPolyEdge edge in edges)
                    {
                        if (!ReferenceEquals(edge, firstEdge) && !ReferenceEquals(edge, firstEdge.Radial))
                        {
                            if (secondEdge == null)
                            {
                                secondEdge = edge;
                            }
                            else if (!ReferenceEquals(edge, secondEdge) && !ReferenceEquals(edge, secondEdge.Radial))
                            {
                                thirdEdge = edge;
                                break;
                            }
                        }
                    }

                    IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();
                    // The loop holds one half of each edge, so a second or third edge that is not
                    // found in it is swapped for its Radial partner.
                    IwPolyModelerFunctions.GetEdgeLoop(SubDExec.ControlMesh, firstEdge, loopEdges, false);
                    int index;
                    if (!loopEdges.FindElement(secondEdge, out index))
                        secondEdge = secondEdge.Radial;
                    if (!loopEdges.FindElement(thirdEdge, out index))
                        thirdEdge = thirdEdge.Radial;

                    // split the loop into the parts after and before the first edge
                    IwTArray<IwPolyEdge> afterEdges = new IwTArray<IwPolyEdge>();
                    // Splits the loop around the first edge. For a loop a, b, F, c, d: afterEdges
                    // becomes c, d reversed to d, c, and loopEdges is cut down to a, b. Each half
                    // then ends at the edge next to F, and F itself is in neither.
                    afterEdges.Append(loopEdges);
                    while (!ReferenceEquals(afterEdges.FirstElement, firstEdge))
                        afterEdges.RemoveFirst();
                    afterEdges.RemoveFirst();
                    afterEdges.ReverseArray();
                    while (!ReferenceEquals(loopEdges.LastElement, firstEdge))
                        loopEdges.RemoveLast();
                    loopEdges.RemoveLast();

                    int secondIndex, thirdIndex;
                    // The half after the first edge is tried first, then the half before it; if
                    // neither holds both picks, the selection stays as it was.
                    if (afterEdges.FindElement(secondEdge, out secondIndex) && afterEdges.FindElement(thirdEdge, out thirdIndex))
                    {
                        IwTArray<IwPolyEdge> partialLoop = FindLoopFromFoundIndices(afterEdges, secondIndex, thirdIndex);
                        ClearSelection();
                        selectedIds.Add(firstEdge.UniqueId);
                        foreach (IwPolyEdge edge in partialLoop)
                            selectedIds.Add(edge.UniqueId);
                        AddToSelection(selectedIds, false, null);
                        return;
                    }
                    if (loopEdges.FindElement(secondEdge, out secondIndex) && loopEdges.FindElement(thirdEdge, out thirdIndex))
                    {
                        IwTArray<IwPolyEdge> partialLoop = FindLoopFromFoundIndices(loopEdges, secondIndex, thirdIndex);
                        ClearSelection();
                        selectedIds.Add(firstEdge.UniqueId);
                        foreach (IwPolyEdge edge in partialLoop)
                            selectedIds.Add(edge.UniqueId);
                        AddToSelection(selectedIds, false, null);
                    }
                }
            }
            catch
            {
                GlobalCore.UICallback.DisplayError("Error selecting partial loop.");
            }
        }

        /// <summary>
        /// True only for a SubDExecutive in additive mode with an edge selection type and a
        /// non-empty edge selection in which every edge, or its Radial partner, is an open edge.
        /// Example: three boundary edges give true; adding one interior edge gives false. An empty
        /// selection gives false.
        /// </summary>
        public override bool OnlyLaminaEdgesSelected()
        {
            if (Executive is SubDExecutive && AddGeometryOption && CurrentSelectionType == TopologyType.Edge)
            {
                PolyEdgeSelection pes = SubDExec.CurrentSelection as PolyEdgeSelection;
                if (pes != null)
                {
                    IwTArray<IwPolyEdge> edges = pes.GetSelectedEdges(true);
                    if (edges.Size > 0)
                    {
                        bool allLamina = true;
                        foreach (IwPolyEdge edge in edges)
                        {
                            bool isLamina = false;
                            if (edge.IsLamina())
                                isLamina = true;
                            if (edge.Radial != null && edge.Radial.IsLamina())
                                isLamina = true;
                            if (!isLamina)
                                allLamina = false;
                        }
                        if (allLamina)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Passes the transform straight to the base class; no SubD-specific step is added.
        /// </summary>
        public override void UpdateTransform(IwAxis2Placement deltaTransform, IwAxis2Placement totalOfDeltaTransforms, IwAxis2Placement instanceOrMirrorTransform)
        {
            base.UpdateTransform(deltaTransform, totalOfDeltaTransforms, instanceOrMirrorTransform);
        }

        /// <summary>
        /// After the base ends the transform, a sent transform command invalidates the wire
        /// graphics and resets the Brep tweak table once; clearing SentTransformCommand stops a
        /// later EndTransform from repeating this. In additive mode the tweak table is reset as
        /// well.
        /// </summary>
        public override void EndTransform()
        {
            base.EndTransform();
            VPGASubDObject vso = GeomObject as VPGASubDObject;
            if (vso == null)
                return;

            if (SentTransformCommand != null)
            {
                vso.Invalidate(ValidationTypes.WireGraphics);
                vso.ResetBrepTweakTable();
                SentTransformCommand = null;
            }
            if (AddGeometryOption)
            {
                vso.ResetBrepTweakTable();
            }
        }

        /// <summary>
        /// Builds the ribbon status line from the current selection: counts for every type, plus
        /// details when exactly one face, one edge, one vertex or two vertices are selected. An
        /// empty selection shows "No Sub-Objects Selected".
        /// </summary>
        public override void UpdateRibbonStatusForSelection()
        {

            // update status based on what is in our selection set------------------
            int selCount = Executive.GetSelectionCount();

            VPGASubObjectSelectionCmdMode cmdModeType = Global.GetSelectionCmdMode();

                if (selCount > 0)
                {
                    System.Text.StringBuilder str = new System.Text.StringBuilder();
                    if (Executive.CurrentSelection is PolyFaceSelection)
                    {
                        // A single face adds its ID and, when it carries the Brep constraint
                        // attribute, a note that it is constrained.
                        str.AppendFormat("{0} Face(s) Selected", selCount);
                        if (selCount == 1)
                        {
                            IwTArray<IwPolyFace> faces = (Executive.CurrentSelection as PolyFaceSelection).GetSelectedFaces();
                            if (faces.Size == 1)
                            {
                                IwPolyFace pfp = faces[0];
                                str.AppendFormat(" ID = {0}", pfp.UniqueId);
                                BrepConstraintAttribute bca = pfp.FindAttribute(325) as BrepConstraintAttribute;
                                if (bca != null)
                                {
                                    str.Append("(Constrained to Faces)");
                                }
                            
                            }
                        }
                    }
                    else if (Executive.CurrentSelection is PolyEdgeSelection)
                    {
                        // This preserves original selection Count
                        if((Executive.CurrentSelection is PolyEdgeSelection) && (selCount % 2 == 0))
                            selCount = selCount / 2;

                        // Example of the count rule above: a count of 6 is shown as 3 edges, while
                        // an odd count such as 5 is shown unhalved.
                        str.AppendFormat("{0} Edge(s) Selected", selCount);
                        if (selCount == 1)
                        {
                            PolyEdgeSelection pes = Executive.CurrentSelection as PolyEdgeSelection;
                            if (pes != null)
                            {
                                double edgeLengthToWrite = 0.5;
                                IwTArray<IwPolyEdge> polyEdgeAry = pes.GetSelectedEdges(true);
                                if (polyEdgeAry.Size > 0)
                                {
                                    // For one edge the status shows its length, its crease
                                    // strength and, if constrained, the target edge ID, or the
                                    // face ID when no edge ID is set.
                                    edgeLengthToWrite = polyEdgeAry[0].Length();
                                    str.AppendFormat(" (Length={0})", edgeLengthToWrite);
                                    double val = 0.0;
                                    polyEdgeAry[0].IsSubDCrease(out val);
                                    str.AppendFormat(" (Crease Strength = {0})", val);
                                    BrepConstraintAttribute bca = polyEdgeAry[0].FindAttribute(325) as BrepConstraintAttribute;
                                    if (bca != null)
                                    {
                                        if (bca.CurveEdgeID > 0)
                                        {
                                            str.AppendFormat(" (Constrained to Edge {0})", bca.CurveEdgeID);
                                        }
                                        else if (bca.SurfaceFaceID > 0)
                                        {
                                            str.AppendFormat(" (Constrained to Face {0})", bca.SurfaceFaceID);

                                        }
                                    }

                                }
                            }
                        }
                    }
                    else if (Executive.CurrentSelection is PolyVertexSelection)
                    {
                        if (selCount == 1)
                        {
                            str.AppendFormat("{0} Vertex Selected", selCount);
                        }
                        else
                        {
                            str.AppendFormat("{0} Vertices Selected", selCount);

                        }

                        if (selCount == 1)
                        {
                            PolyVertexSelection pes = Executive.CurrentSelection as PolyVertexSelection;
                            if (pes != null)
                            {
                                IwTArray<IwPolyVertex> pva = null;
                                double creaseAngle = 0.0;
                                if (pes != null)
                                {
                                    pva = pes.GetPolyVertices();
                                    // An empty vertex list replaces the status with the
                                    // no-selection text and returns before any coordinates are
                                    // read.
                                    if (pva.Size == 0)
                                    {
                                        GlobalCore.UICallback.SetRibbonWindowStatus("No Sub-Objects Selected");
                                        return;
                                    }
                                    if (pva.Size == 1)
                                    {
                                        pva[0].IsSubDCrease(out creaseAngle);
                                    }
                                }

                                // Clearing the builder drops the "1 Vertex Selected" text written
                                // above, because the detailed line starts with its own count.
                                str.Clear();
                                int n=0;
                                IwVector3d vec;
                                // Two positions are shown: the selection center in the editing
                                // object's placement, and the vertex evaluated on the limit
                                // surface with the executive's symmetry; both are snapped and
                                // truncated for display.
                                IwVector3d pt = this.Executive.CurrentSelection.GetSelectionCenter(Global.CurrentEditingObject.NodePlacement, out n, out vec);
                                pt = IwMath.SnapAndTruncate(pt);
                                pva = pes.GetPolyVertices();
                                IwVector3d pt2 = IwSSExec.EvaluatePointOnLimit(pva[0], base.SubDExec.GetSymmetryDescription());
                                pt2 = IwMath.SnapAndTruncate(pt2);
                                str.AppendFormat("1 Vertex Selected - ({0}, {1}, {2}), Precise = ({3}, {4}, {5})  Crease Strength={6}", pt.x, pt.y, pt.z, pt2.x, pt2.y, pt2.z, creaseAngle);

                                // Constraint notes are checked in order: curve edge, then point
                                // vertex, then surface face; only the first one with a positive ID
                                // is shown.
                                BrepConstraintAttribute bca = pva[0].FindAttribute(325) as BrepConstraintAttribute;
                                if (bca != null)
                                {
                                    if (bca.CurveEdgeID > 0)
                                    {
                                        str.AppendFormat(" (Constrained to Edge {0})", bca.CurveEdgeID);
                                    }
                                    else if (bca.PointVertexID > 0)
                                    {
                                        str.AppendFormat(" (Constrained to OnVertex {0})", bca.PointVertexID);
                                    }
                                    else if (bca.SurfaceFaceID > 0)
                                    {
                                        str.AppendFormat(" (Constrained to Face {0})", bca.SurfaceFaceID);

                                    }
                                }
                            }
                        }

                        // For two vertices the status adds both the control-point distance and the
                        // distance between their limit-surface points.
                        if (selCount == 2)
                        {
                            PolyVertexSelection pes = Executive.CurrentSelection as PolyVertexSelection;
                            if (pes != null)
                            {
                                IwTArray<IwPolyVertex> pva = pes.GetPolyVertices();
                                if (pva.Size == 2)
                                {
                                    double distance = pva[0].Point.DistanceBetween(pva[1].Point);
                                    IwVector3d p0 = IwSSExec.EvaluatePointOnLimit(pva[0], base.SubDExec.GetSymmetryDescription());
                                    IwVector3d p1 = IwSSExec.EvaluatePointOnLimit(pva[1], base.SubDExec.GetSymmetryDescription());
                                    double distance2 = p0.DistanceBetween(p1);
                                    str.AppendFormat(" (Distance Between Vertices = {0}   Precise = {1})", distance, distance2);
                                }
                            }
                        }
                    }

                    GlobalCore.UICallback.SetRibbonWindowStatus(str.ToString());

                }
                else
                {
                    GlobalCore.UICallback.SetRibbonWindowStatus("No Sub-Objects Selected");
                }
        }
     
        /// <summary>
        /// Drags the selection by following the cursor. The first selected vertex is the anchor: a
        /// view ray through pixel (x, y) is met with a plane or a line through the anchor chosen by
        /// QuickMoveConstraint. The hit is taken back to object space and the offset from the
        /// anchor becomes the translation. The gizmo axis flags are set to match the active
        /// constraint.
        /// </summary>
        public override void QuickMoveSubObjects(AbsGeometricObject geomObj, int x, int y)
        {
            VPGASubDObject vObj = GeomObject as VPGASubDObject;
            if (vObj != null)
            {
                if (InQuickMoveMode)
                {
                    XFormGizmo.ClearSelections();
                    IwTArray<IwPolyVertex> pva = vObj.SubDExec.CurrentSelection.GetPolyVertices();
                    if (pva.Size > 0)
                    {
                        IwVector3d quickMoveInitialLoc = pva[0].Point;
                        IwVector3d initialLocationInWorldCoords = GeomObject.NodePlacement.TransformPoint(quickMoveInitialLoc);
                        IwVector3d rayLoc;
                        IwVector3d rayDir;

                        IwVector3d desiredPlaneNormal = new IwVector3d(0.0, 0.0, 1.0);
                        Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out rayLoc, out rayDir);

                        bool lineWasComputed = false;
                        IwVector3d lineDir = new IwVector3d(0.0, 0.0, 1.0);

                        // Picks the world plane facing the ray most directly: the largest absolute
                        // component of rayDir becomes the normal, with ties going to x and then y,
                        // and z otherwise. Example: rayDir (0.2, -0.9, 0.3) gives the Y normal, so
                        // movement lies in the XZ plane.
                        if (QuickMoveConstraint == QuickMoveConstraintType.ClosestWorldPlane)
                        {
                            desiredPlaneNormal = new IwVector3d(0.0, 0.0, 1.0);
                            XFormGizmo.SetTransformSelections(true, true, false);
                            // find best plane for movement-----------------
                            if (System.Math.Abs(rayDir.x) >= System.Math.Abs(rayDir.y) && System.Math.Abs(rayDir.x) >= System.Math.Abs(rayDir.z))
                            {
                                desiredPlaneNormal = new IwVector3d(1.0, 0.0, 0.0);
                                XFormGizmo.SetTransformSelections(false, true, true);
                            }
                            else if (System.Math.Abs(rayDir.y) >= System.Math.Abs(rayDir.x) && System.Math.Abs(rayDir.y) >= System.Math.Abs(rayDir.z))
                            {
                                desiredPlaneNormal = new IwVector3d(0.0, 1.0, 0.0);
                                XFormGizmo.SetTransformSelections(true, false, true);
                            }
                        }
                        else if (QuickMoveConstraint == QuickMoveConstraintType.Screen)
                        {
                            XFormGizmo.SetTransformSelections(true, true, false);
                            // The plane normal is the unitized view ray, so the anchor moves in
                            // the plane facing the camera.
                            desiredPlaneNormal = rayDir;
                            desiredPlaneNormal.Unitize();
                        }
                        else if (QuickMoveConstraint == QuickMoveConstraintType.WorldXYPlane)
                        {
                            XFormGizmo.SetTransformSelections(true, true, false);
                            desiredPlaneNormal = new IwVector3d(0.0, 0.0, 1.0);
                        }
                        else if (QuickMoveConstraint == QuickMoveConstraintType.WorldYZPlane)
                        {
                            XFormGizmo.SetTransformSelections(false, true, true);
                            desiredPlaneNormal = new IwVector3d(1.0, 0.0, 0.0);
                        }
                        else if (QuickMoveConstraint == QuickMoveConstraintType.WorldZXPlane)
                        {
                            XFormGizmo.SetTransformSelections(true, false, true);
                            desiredPlaneNormal = new IwVector3d(0.0, 1.0, 0.0);
                        }
                        else if (QuickMoveConstraint == QuickMoveConstraintType.LastGizmoMove)
                        {
                            // Reuses the axes selected during the last gizmo move: two axes give
                            // the plane spanned by them in gizmo orientation, one axis gives a
                            // line along it, and none falls back to the dominant-axis plane
                            // choice.
                            if(xformXSelected && xformYSelected)
                            {
                                desiredPlaneNormal = XFormGizmo.GetWorldPlacement().ZAxis;
                                XFormGizmo.SetTransformSelections(true, true, false);
                            }
                            else if (xformYSelected && xformZSelected)
                            {
                                XFormGizmo.SetTransformSelections(false, true, true);
                                desiredPlaneNormal = XFormGizmo.GetWorldPlacement().XAxis;

                            }
                            else if (xformXSelected && xformZSelected)
                            {
                                XFormGizmo.SetTransformSelections(true, false, true);
                                desiredPlaneNormal = XFormGizmo.GetWorldPlacement().YAxis;

                            }
                            else if (xformXSelected)
                            {
                                XFormGizmo.SetTransformSelections(true, false, false);
                                lineDir = XFormGizmo.GetSelectedAxisInWorldSpace();
                                lineWasComputed = true;
                            }
                            else if (xformYSelected)
                            {
                                XFormGizmo.SetTransformSelections(false, true, false);
                                lineDir = XFormGizmo.GetSelectedAxisInWorldSpace();
                                lineWasComputed = true;
                            }
                            else if (xformZSelected)
                            {
                                XFormGizmo.SetTransformSelections(false, false, true);
                                lineDir = XFormGizmo.GetSelectedAxisInWorldSpace();
                                lineWasComputed = true;
                            }
                            else
                            {
                                // find best plane for movement-----------------
                                desiredPlaneNormal = new IwVector3d(0.0, 0.0, 1.0);
                                XFormGizmo.SetTransformSelections(true, true, false);
                                if (System.Math.Abs(rayDir.x) >= System.Math.Abs(rayDir.y) && System.Math.Abs(rayDir.x) >= System.Math.Abs(rayDir.z))
                                {
                                    desiredPlaneNormal = new IwVector3d(1.0, 0.0, 0.0);
                                    XFormGizmo.SetTransformSelections(false, true, true);
                                }
                                else if (System.Math.Abs(rayDir.y) >= System.Math.Abs(rayDir.x) && System.Math.Abs(rayDir.y) >= System.Math.Abs(rayDir.z))
                                {
                                    desiredPlaneNormal = new IwVector3d(0.0, 1.0, 0.0);
                                    XFormGizmo.SetTransformSelections(true, false, true);
                                }
                            }
                        }
                        else if (QuickMoveConstraint == QuickMoveConstraintType.WorldXAxis)
                        {
                            XFormGizmo.SetTransformSelections(true, false, false);
                            // World-axis constraints move the anchor along a fixed line instead of
                            // a plane.
                            lineDir = new IwVector3d(1.0, 0.0, 0.0);
                            lineWasComputed = true;
                        }
                        else if (QuickMoveConstraint == QuickMoveConstraintType.WorldYAxis)
                        {
                            XFormGizmo.SetTransformSelections(false, true, false);
                            lineDir = new IwVector3d(0.0, 1.0, 0.0);
                            lineWasComputed = true;
                        }
                        else if (QuickMoveConstraint == QuickMoveConstraintType.WorldZAxis)
                        {
                            XFormGizmo.SetTransformSelections(false, false, true);
                            lineDir = new IwVector3d(0.0, 0.0, 1.0);
                            lineWasComputed = true;
                        }
                        // update the axis/plane to use for the intersect------------
                        IwAxis2Placement worldPlacement = new IwAxis2Placement(false);
                        // The inverted node placement maps world-space points back to the object
                        // space the vertices are stored in.
                        IwAxis2Placement thisInverted = GeomObject.NodePlacement;
                        thisInverted.Invert();
                        if (lineWasComputed)
                        {
                            // used for pt pt constraints
                            double t1, t2;
                            // Finds the point on the constraint line closest to the view ray; t1
                            // is its parameter along lineDir. Example with an identity node
                            // placement: anchor (0, 0, 0), X axis and t1 = 2.5 give (2.5, 0, 0)
                            // and a translation of (2.5, 0, 0).
                            IwGeometryUtilities.LineLineClosestPoint(rayLoc, rayDir, initialLocationInWorldCoords, lineDir, out t2, out t1);
                            IwVector3d pt4 = initialLocationInWorldCoords + t1 * lineDir;
                            //now in object space------------------------
                            IwVector3d pt5 = thisInverted.TransformPoint(pt4);
                            IwVector3d theDiff = pt5 - quickMoveInitialLoc;
                            worldPlacement.Translate(theDiff);
                        }
                        else
                        {
                            double minval;
                            bool hasminval;

                            // Intersects the ray with the plane through the anchor; minval is the
                            // parameter along the ray. Example: a ray from (0, 0, 10) along (0, 0,
                            // -1) and the plane z = 0 give minval 10 and the point (0, 0, 0).
                            IwGeometryUtilities.LinePlaneIntersect(rayLoc, rayDir, initialLocationInWorldCoords, desiredPlaneNormal, out minval, out hasminval);
                            IwVector3d minPoint = rayLoc + minval * rayDir;
                            IwVector3d theDifference = thisInverted.TransformPoint(minPoint) - quickMoveInitialLoc;
                            worldPlacement.Translate(theDifference);

                        }
                        // The delta placement is left as identity and the whole offset from the
                        // anchor goes in as the current transform.
                        IwAxis2Placement thisDeltaPlacement = new IwAxis2Placement(false);
                        UpdateCurrentTransform(worldPlacement, thisDeltaPlacement);
                        Global.RepaintAllViews();
                    }
                }
            }
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            // Repaints are suppressed while the base and gizmo handling run, then re-enabled and
            // done once in the finally block, even if the handling throws.
            GlobalCore.RepaintAllViewsDisabled = true;
            try
            {

                base.MouseUp(sender, mData);

                // In quick move the crease gizmo is hidden; otherwise a release with part of the
                // crease gizmo selected, and not during a double-click, ends the gizmo interaction
                // through the container.
                if (InQuickMoveMode)
                {
                    if (PartialCreaseGizmoEnabled)
                    {
                        CreaseStrengthGizmo.IsNodeVisible = false;
                    }
                }
                else if (!MouseDoubleClicking && CreaseStrengthGizmo != null && CreaseStrengthGizmo.IsAnythingInGizmoSelected() == true)
                {
                    Global.OpenContext.GizmoObjContainer.OnEnd();

                }
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }

        public override void KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
        {
            base.KeyDown(sender, e);

            // This key, listed in the help text as the display toggle, cycles ControlMesh,
            // SubDCage, SubDMesh and back to ControlMesh; any other display mode is left
            // unchanged.
            if (e.Key == Key.Oem3 && GeomObject is VPGASubDObject)
            {
                VPGASubDObject iwgBSplineSurface = GeomObject as VPGASubDObject;
                if (iwgBSplineSurface.DisplayMode == SubDDisplayMode.ControlMesh)
                {
                    iwgBSplineSurface.DisplayMode = SubDDisplayMode.SubDCage;

                    return;
                }
                else if (iwgBSplineSurface.DisplayMode == SubDDisplayMode.SubDCage)
                {
                    iwgBSplineSurface.DisplayMode = SubDDisplayMode.SubDMesh;
                    return;
                }
                else if (iwgBSplineSurface.DisplayMode == SubDDisplayMode.SubDMesh)
                {
                    iwgBSplineSurface.DisplayMode = SubDDisplayMode.ControlMesh;
                    return;
                }
            }
        }
        /// <summary>
        /// Before a paint selection, a point solve is run on the control mesh when IwCacheMgr has
        /// no Brep cache for it, with the wait cursor shown during the solve.
        /// </summary>
        public override void StartPaintSelectionNotify()
        {
            VPGASubDObject vobj = GeomObject as VPGASubDObject;
            if(vobj != null)
            {
                IwPolyBrep subd = vobj.SubDExec.ControlMesh;
                if (subd != null)
                {
                    if (IwCacheMgr.GetObjectCache(IwObjectCacheType.Brep, subd) as IwBrepCache == null)
                    {
                        GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Wait);
                        IwSolutionArray sa = new IwSolutionArray(4); 
                        IwPolySolver.PolyBrepPointSolve(subd, new IwVector3d( 0, 0, 0 ), IwSolverOperationType.FindSomething,IwSolutionRequestedType.Single, subd.Tolerance, 1.7976931348623158e+307, null, sa);
                        GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);    
                    }
                }
            }
        }

        /// <summary>
        /// Drawing is left entirely to the base class.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            base.Render(viewport);
        }
        /// <summary>
        /// Additive mode shows its own short help list; otherwise the general selection help is
        /// returned. Empty strings act as spacer lines.
        /// </summary>
        public override string[] GetCommandModeHelp()
        {
            if(AddGeometryOption)
            {
                
                return new String[] {"", 
                    "Additive Mode:", "",
                    "Extrude: Pick and Move Faces",
                    "Extend: Pick and Move Open (blue) Edges",
            "InsertLoop: Clear Selection; Hover Over Edge; Click"
                };
            }

            return new String[] {"", 
                "Left Click: Selection",
                "Toggle Selection: Hold Ctrl",
                "Add To Selection: Hold Shift",
                "Select All: Ctrl-A",
                "Select Invert: Ctrl-I",
                "",
                "Face Ring: Dbl Click Face",
                "Edge Ring: Dbl Click Middle of Edge",
                "Edge Loop: Dbl Click EndIndex of Edge",
                "Inside: Drag Selection Right",
                "Crossing: Drag Selection Left",
                "",
                "Toggle SubD Display: ~",
                "Additive Mode: Hold A Key",
                "Right Click: Context Menu"
            
            };
        }
        /// <summary>
        /// Switches off partial loop/ring selection and the lamina-corner stop when the mode ends,
        /// so a later session starts with both off.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            PartialLoopRingSelectionMode = false;
            StopLoopAtLaminaEdgeCorner = false;
        }
        /// <summary>
        /// Also reports being over a gizmo while anything in the crease gizmo is selected, in
        /// addition to the base result.
        /// </summary>
        public override bool IsOverGizmo()
        {
            bool isOverGiz = base.IsOverGizmo();
            if (CreaseStrengthGizmo != null)
            {
                if (CreaseStrengthGizmo.IsAnythingInGizmoSelected() == true)
                    isOverGiz = true;
            }
            return isOverGiz;
        }
        /// <summary>
        /// Starts quick move only when exactly one vertex is under the cursor, the current
        /// selection is a vertex selection and the left button is down; the selection is then
        /// replaced by that single vertex. Every other case returns false.
        /// </summary>
        public override bool TryToStartQuickMoveMode()
        {
            VPGASubDObject vObj = GeomObject as VPGASubDObject;
            if (vObj != null)
            {
                // only allow this click if we are over a vertex, and do not have a selected vertex-----------------
                HashSet<IwPolyVertex> pvs = this.GetSubObjectsUnderCursor<IwPolyVertex>();
                if (pvs != null && pvs.Count == 1 && vObj.SubDExec.CurrentSelection is PolyVertexSelection)
                {
                    // The hash set is copied into an array only to take its single element.
                    IwPolyVertex pv = new IwTArray<IIdentifiable>(pvs)[0] as IwPolyVertex;
                    if (pv != null)
                    {
                        if(LeftMouseIsDown)  // just select that vertex for the rest of the movement--------------------
                        {
                                ClearSelection();
                                AddToSelection(pv.UniqueId);
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// The crease gizmo is built after the base gizmos and calls UpdateCreaseStrengthGizmo when
        /// its value changes; it is drawn 1.5 times the base radius and offset 4 gizmo sizes along
        /// its Z axis.
        /// </summary>
        public override void CreateGizmos()
        {
            base.CreateGizmos();
            CreaseStrengthGizmo = new MouseWheelGizmo("CreaseStrengthGizmo", Global.OpenContext.GizmoObjContainer, Global.CurrentEditingObject, this, 5, UpdateCreaseStrengthGizmo, false);
            CreaseStrengthGizmo.RadiusScale = 1.5;
            CreaseStrengthGizmo.OffsetAlongZAxisRelativeToGizmoSize = 4;
        }
        /// <summary>
        /// Hiding always hides the crease gizmo, and showing makes it visible exactly when
        /// PartialCreaseGizmoEnabled is on; both the Ctrl/Shift branch and the other branch reduce
        /// to that. If a gizmo is under the cursor, visibility is set to PartialCreaseGizmoEnabled
        /// again, even after a hide request.
        /// </summary>
        public override void SetGizmoVisibility(bool makeVisible)
        {
            base.SetGizmoVisibility(makeVisible);

            if (CreaseStrengthGizmo != null)
            {
                if (makeVisible == false)
                {
                    CreaseStrengthGizmo.IsNodeVisible = false;
                }
                else
                {
                    if (CtrlHeld || ShiftHeld)
                    {
                        CreaseStrengthGizmo.IsNodeVisible = PartialCreaseGizmoEnabled;
                    }
                    else
                    {
                        if (PartialCreaseGizmoEnabled )
                        {
                            CreaseStrengthGizmo.IsNodeVisible = PartialCreaseGizmoEnabled;
                        }
                        else
                        {
                            CreaseStrengthGizmo.IsNodeVisible = false;
                        }
                    }
                }
                if (Global.OpenContext.GizmoObjContainer.GizmoUnderCursor == true)
                {
                    if (PartialCreaseGizmoEnabled)
                    {
                        CreaseStrengthGizmo.IsNodeVisible = PartialCreaseGizmoEnabled;
                    }
                    else
                    {
                        CreaseStrengthGizmo.IsNodeVisible = false;
                    }
                }
            }
        }
        /// <summary>
        /// Besides clearing the selection, the crease gizmo is hidden because nothing is left for
        /// it to act on.
        /// </summary>
        public override void ClearSelection()
        {
            base.ClearSelection();
            if (CreaseStrengthGizmo != null)
                CreaseStrengthGizmo.IsNodeVisible = false;
        }
        /// <summary>
        /// Places the crease gizmo next to the transform gizmo. When something is selected and this
        /// is not an orientation-only update, the bounding box is marked stale and selXform is
        /// recomputed along with the shared dimensionality statics. The crease gizmo then takes
        /// XFormGizmo's node placement and a local placement from selXform, so it relies on a
        /// selXform computed by an earlier full call.
        /// </summary>
        public override void SnapGizmoPlacementToSelection(bool forceScreen = false, bool updateOnlyOrientation = false)
        {
            base.SnapGizmoPlacementToSelection(forceScreen, updateOnlyOrientation);

            if(Executive != null && Executive.GetSelectionCount() > 0)
            {
               if(XFormGizmo != null)
                {
                    if (updateOnlyOrientation == false)
                    {
                        Executive.CurrentSelection.BoundingBoxIsComputed = false;
                        selXform = Executive.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out selectionDimensionality, out dimensionVector);
                    }
                }
            }
        
        if (CreaseStrengthGizmo != null && Executive != null && Executive.GetSelectionCount() > 0)
            {
                // set the attributes on our crease gizmo------------------------------
                IwAxis2Placement localPtr = selXform.TransformAxis2Placement(XFormGizmo.NodePlacement);

                CreaseStrengthGizmo.NodePlacement = XFormGizmo.NodePlacement;
                CreaseStrengthGizmo.LocalPlacement = localPtr;
                CreaseStrengthGizmo.IsNodeVisible = PartialCreaseGizmoEnabled;
                    CreaseStrengthGizmo.ClearSelections();
                // When icons need updating and several edges were selected, the gizmo starts at 0
                // and the flag is cleared; otherwise it shows CreaseStrength, whose getter may
                // also update the global value and raise its change event.
                if (AbstractExecutive.IconsNeedUpdate && MultEdgesSelected)
                {
                    CreaseStrengthGizmo.EditValue = 0.0;
                    MultEdgesSelected = false;
                }
                else
                    CreaseStrengthGizmo.EditValue = CreaseStrength;
            }

        }

        /// <summary>
        /// Gizmo callback. A value from 0 to 100 inclusive is applied through CreaseStrength, which
        /// runs the crease command. Values outside that range are clamped in both the property and
        /// the gizmo. Example: 130 sets both to 100, and -4 sets both to 0.
        /// </summary>
        public void UpdateCreaseStrengthGizmo(object node, MouseWheelGizmo gizmo)
        {
            if (CreaseStrengthGizmo.EditValue >= 0.0 && CreaseStrengthGizmo.EditValue <= 100.0)
                CreaseStrength = CreaseStrengthGizmo.EditValue;
            if (CreaseStrengthGizmo.EditValue < 0.0)
            {
                CreaseStrength = 0;
                CreaseStrengthGizmo.EditValue = 0.0;
            }
            if (CreaseStrengthGizmo.EditValue > 100.0)
            {
                CreaseStrength = 100.0;
                CreaseStrengthGizmo.EditValue = 100.0;
            }
        }

        /// <summary>
        /// Treats the transform gizmo as off screen when its projected origin lies within 40 pixels
        /// of any viewport edge or outside it. Example: in an 800-pixel-wide viewport, x = 780
        /// exceeds 760 and counts as off screen. The crease gizmo then takes the transform gizmo's
        /// local placement and is redrawn.
        /// </summary>
        public override void SnapGizmoPlacementIntoScreen()
        {
            base.SnapGizmoPlacementIntoScreen();
     
            // see if it is off screen------------------
            XFormGizmoOffScreen = false;
                IwVector3d projPoint = Global.ActiveViewport.ProjectWorldToScreen(IwVector3d.Zero, XFormGizmo.WorldTransformMatrix);
                int thresh = 40;
                if (projPoint.x < thresh || projPoint.x > (Global.ActiveViewport.Width - thresh) ||
                    projPoint.y < thresh || projPoint.y > (Global.ActiveViewport.Height - thresh))
                {
                    XFormGizmoOffScreen = true;
                    IwAxis2Placement newPlace = XFormGizmo.LocalPlacement;
                    if (CreaseStrengthGizmo != null)
                    {
                        CreaseStrengthGizmo.LocalPlacement = newPlace;
                        CreaseStrengthGizmo.Invalidate(
                            ValidationTypes.Geometry |
                            ValidationTypes.WireGraphics |
                            ValidationTypes.SketchControlPointGraphics |
                            ValidationTypes.WireGraphics |
                            ValidationTypes.WireGraphics
                            );
                    }
                }
        }

        /// <summary>
        /// Replaces a face selection with the faces that pass FaceFilter, sends it, re-snaps the
        /// gizmos and repaints. A filter value with no case leaves the new selection empty, and it
        /// is still sent.
        /// </summary>
        public override void FilterCurrentFaceSelection()
        {
          
            PolyFaceSelection relFaceSel = SubDExec.CurrentSelection as PolyFaceSelection;
            
            if (relFaceSel != null)
            {
                IwTArray<IwPolyFace> faceArray = relFaceSel.GetSelectedFaces();

                PolyFaceSelection newRelSel = new PolyFaceSelection(SubDExec);

                IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
                HashSet<IwPolyFace> addedFaces = new HashSet<IwPolyFace>();
                foreach (IwPolyFace face in faceArray)
                {
                    switch (FaceFilter)
                    {
                        case FaceSelectionFilter.KeepQuads:
                            if (face.GetNumberOfPolyEdges() == 4)
                            {
                                newRelSel.Add(face.UniqueId);
                            }
                            break;
                        case FaceSelectionFilter.KeepTriangles:
                            if (face.GetNumberOfPolyEdges() == 3)
                            {
                                newRelSel.Add(face.UniqueId);
                            }
                            break;
                        case FaceSelectionFilter.KeepNonQuads:
                            if (face.GetNumberOfPolyEdges() != 4)
                            {
                                newRelSel.Add(face.UniqueId);
                            }
                            break;
                        // Only faces with six or more edges pass; pentagons are dropped along with
                        // quads and triangles.
                        case FaceSelectionFilter.KeepMoreThan5Sided:
                            if (face.GetNumberOfPolyEdges() > 5)
                            {
                                newRelSel.Add(face.UniqueId);
                            }
                            break;
                        case FaceSelectionFilter.KeepWithOpenEdges:
                            face.GetPolyEdges(edgeArray);
                            bool hasLamina = false;
                            foreach (IwPolyEdge edge in edgeArray)
                            {
                                if (edge.IsLamina())
                                {
                                    hasLamina = true;
                                    break;
                                }
                            }
                            if (hasLamina)
                            {
                                newRelSel.Add(face.UniqueId);
                            }
                            break;
                        case FaceSelectionFilter.GetCoplanarFaces:
                            // Flood-fills coplanar neighbours from each selected face, depth
                            // first, by popping the last face pushed. A neighbour across a
                            // manifold edge joins when the edge's binormal angle is within 0.1
                            // degree of 180: 179.95 joins and 179.8 does not. addedFaces is shared
                            // by all seeds, so a region reached from one seed is not explored
                            // again from another.
                            IwTArray<IwPolyFace> facesToExplore = new IwTArray<IwPolyFace>();
                            if (!addedFaces.Contains(face))
                            {
                                facesToExplore.Add(face);
                                newRelSel.Add(face.UniqueId);
                                addedFaces.Add(face);
                                // do the logic for the rest
                                while (facesToExplore.Size > 0)
                                {
                                    IwPolyFace currentFace = facesToExplore.LastElement;
                                    facesToExplore.RemoveLast();
                                    currentFace.GetPolyEdges(edgeArray);
                                    // find the manifold edges of our face
                                    foreach (IwPolyEdge edge in edgeArray)
                                    {
                                        if (edge.IsManifold())
                                        {
                                            IwPolyFace adjacent = edge.Radial.PolyFace;
                                            if(!addedFaces.Contains(adjacent))
                                            {
                                                if (System.Math.Abs(edge.CalculateBinormalAngleInDegrees() - 180.0) < 0.1)
                                                {
                                                    addedFaces.Add(adjacent);
                                                    facesToExplore.Add(adjacent);
                                                    newRelSel.Add(adjacent.UniqueId);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }

                SendSelection(newRelSel);

                SnapGizmoPlacementToSelection();
                Global.RepaintAllViews();

            }

        }

        /// <summary>
        /// Replaces an edge selection with the edges that pass EdgeFilter and sends it, then
        /// repaints; unlike the face filter, the gizmo is not re-snapped. Open edges fail both
        /// coplanar filters because those require a manifold edge.
        /// </summary>
        public override void FilterCurrentEdgeSelection()
        {
            PolyEdgeSelection relEdgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
            double temp = 0;
            if (relEdgeSel != null)
            {
                IwTArray<IwPolyEdge> edgeArray = relEdgeSel.GetSelectedEdges(false);


                PolyEdgeSelection newRelSel = new PolyEdgeSelection(SubDExec);

                foreach (IwPolyEdge edge in edgeArray)
                {
                    switch (EdgeFilter)
                    {
                        case EdgeSelectionFilter.KeepOpenEdges:
                            if (edge.IsLamina())
                            {
                                newRelSel.Add(edge.UniqueId);
                            }
                            break;
                        case EdgeSelectionFilter.KeepTwoFaceEdges:
                            if (edge.IsManifold())
                            {
                                newRelSel.Add(edge.UniqueId);
                            }
                            break;
                        case EdgeSelectionFilter.KeepCoplanarEdges:
                            if (edge.IsManifold()  && (System.Math.Abs(edge.CalculateFaceDifferenceRadialAngleInDegrees()) < 1))//  < 1° )
                            {
                                newRelSel.Add(edge.UniqueId);
                            }
                            break;
                        case EdgeSelectionFilter.RemoveCoplanarEdges:
                            if (edge.IsManifold() && (System.Math.Abs(edge.CalculateFaceDifferenceRadialAngleInDegrees()) >= 1))//   >= 1°)
                            {
                                newRelSel.Add(edge.UniqueId);
                            }
                            break;
                        case EdgeSelectionFilter.KeepAllCreaseEdges:
                            if (edge.IsSubDCrease(out temp))
                            {
                                newRelSel.Add(edge.UniqueId);
                            }
                            break;
                        case EdgeSelectionFilter.KeepPartialCreaseEdges:
                            // Partial creases are those with strength below 100 and full creases
                            // those at 100 or above; an uncreased edge fails both.
                            if (edge.IsSubDCrease(out temp) && temp < 100)//  < 100%)
                            {
                                newRelSel.Add(edge.UniqueId);
                            }
                            break;
                        case EdgeSelectionFilter.KeepFullCreaseEdges:
                            if (edge.IsSubDCrease(out temp)&& temp >= 100)//  100%)
                            {
                                newRelSel.Add(edge.UniqueId);
                            }
                            break;
                        default:
                            break;
                    }
                }


                SendSelection(newRelSel);

                Global.RepaintAllViews();

            }
        }

        /// <summary>
        /// Written as out-parameters by GetSelectionTransform in SnapGizmoPlacementToSelection and
        /// shared by all instances; they hold these starting values until the first full snap.
        /// </summary>
        static int selectionDimensionality = 3;
        static IwVector3d dimensionVector = new IwVector3d(1.0, 1.0, 1.0);
    }
}
