/*
 * Three interactive sketch modes turn mouse picks into a line, a construction line or a
 * control-point spline on the sketch behind SketchExec. Picked points sit in m_selectedPoints in
 * world coordinates and are mapped into sketch-local coordinates with the inverse of the sketch
 * plane. Each preview is drawn by replaying one command on tempSketchExec, a scratch sketch that
 * BeginMode builds on the same plane. When a shape is finished, a fresh command carrying the same
 * vertex IDs and points is sent to the real SketchExec. The selection is then cut back, or a
 * trailing copy of a point is added, so the cursor always has a point to drag.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.CommandStack;
using Teltazo.VPGATopLevelObjects;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

////////////////////////////////////////////////////////////////////////////////
/// declare the file namespace and use these from other procedures	
namespace Teltazo.CoreSketch
{
    ////////////////////////////////////////////////////////////////////////////////
    public class VPGACreateSketchLineCmdMode : VPGACreateSketchBaseCmdMode
    {
        /// <summary>
        /// Preview command, bound to tempSketchExec by BeginMode; it is also the object shown in
        /// the property grid.
        /// </summary>
        CreateSketchLineCmd createSketchLineCommand;
        // True once a line has been committed from the current start point.
        bool m_lineCommitted;
        /// <summary>
        /// A value of any other type leaves the field null. Each non-null assignment adds another
        /// PropertyChanged subscription, so assigning the same command twice makes
        /// OnCommandPropChange run twice per change.
        /// </summary>
        public override VPGASubObjectCommands.AbstractSketchingCmd CurrentCommand
        {
            get => createSketchLineCommand;
            set
            {
                createSketchLineCommand = value as CreateSketchLineCmd;
                if (createSketchLineCommand != null)
                {
                    createSketchLineCommand.PropertyChanged += OnCommandPropChange;
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        public VPGACreateSketchLineCmdMode()
        {
           
            // Prompts are chosen by how many points are selected. Two points, start and end, make
            // one line.
            zeroSelectedPointsPrompt = "Create Line:\nClick Start Point of Line";
            oneSelectedPointsPrompt = "Create Line:\nClick End Point of Line";
            intData = new IwTArray<int>();
            doubleData = new IwTArray<double>();
            numPointsNeeded = 2;
        }

        ////////////////////////////////////////////////////////////////////////////////
        public Distance LineLength
        {
            // Reads and writes straight through to the preview command, so it throws if neither
            // BeginMode nor the CurrentCommand setter has supplied one.
            get { return createSketchLineCommand.LineLength; }
            set { createSketchLineCommand.LineLength = value; }
        }

        ////////////////////////////////////////////////////////////////////////////////
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            // SendTemporaryCommand raises this flag while it writes LineLength itself. This early
            // return keeps its own length update from reaching AdjustLength, which would commit a
            // line.
            if (PropertyChangeNotificationTurnedOff)
            {
                return;
            }
            if (CurrentCommand == null)
                return;

            // With only the start point picked, a copy is added as the end point. The selection
            // then has two entries, and SendPermanentCommandIfNecessary, reached through
            // AdjustLength, commits a line.
            if (SelectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }

            // Only a LineLength edit moves the end point. Other property edits just rebuild the
            // preview through Update.
            if (propChangeArg.PropertyName == nameof(CreateSketchLineCmd.LineLength))
            {
                AdjustLength();
            }
            CurrentCommand.Update();
        }

        ////////////////////////////////////////////////////////////////////////////////
        public void AdjustLength()
        {
            // Moves the end point along the current start-to-end direction so the line gets the
            // requested length. For example, start (0,0,0), end (3,4,0) and LineLength 10 give dir
            // (0.6,0.8,0) and a new end of (6,8,0).
            IwVector3d startPt = createSketchLineCommand.StartPoint;
            // Unit vector
            IwVector3d dir = createSketchLineCommand.EndPoint - startPt;

            // If the two points coincide within 1e-12, dir stays the zero vector. The new end then
            // equals the start, whatever the length.
            if (dir.Length() > 1.0e-12)
            {
                dir.Unitize();
            }

            IwVector3d newEndPt = startPt + (LineLength.DistanceInUnits * dir);
            createSketchLineCommand.EndPoint = newEndPt;

            (CurrentCommand as CreateSketchLineCmd).Update();
            // The line already committed from this start point, if any, is undone on the real
            // stack before the resized line is committed in its place.
            if (m_lineCommitted)
                SketchExec.Undo(StackChangeType.RECORD_IN_STACK);
            // Commits the resized line when two points are selected, then resets the selection for
            // the next line.
            SendPermanentCommandIfNecessary();
        }
       
        ////////////////////////////////////////////////////////////////////////////////
        public override string ToString()
        {
            // string.Format is given no arguments, so the text comes back unchanged.
            return string.Format("Create Line:\n    Click to place endpoints.\n    Press Backspace to remove last vertex\n    Right Click to end");
        }

        ////////////////////////////////////////////////////////////////////////////////
        public override void SendCommand()
        {
            // Every send from this mode only refreshes the preview. Committing happens in
            // SendPermanentCommandIfNecessary.
            SendTemporaryCommand();
        }

        ////////////////////////////////////////////////////////////////////////////////
        public override void SendTemporaryCommand()
        {
            // No preview is made until both a start point and an end point exist.
            if (m_selectedPoints.Size < 2)
            {
                return;
            }
            IwSelectedPoint firstPoint = m_selectedPoints[0];
            IwSelectedPoint secondPoint = m_selectedPoints[1];

            if (secondPoint == null || firstPoint == null)
            {
                IwAssert.Fails();
                return;
            }
            // Screen-space Manhattan distance between the two picks. For example, picks at
            // (100,100) and (102,102) give 2 + 2 = 4, which is below 5, so the preview is not
            // updated.
            int xDiff = Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX);
            int yDiff = Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY);
            if (xDiff + yDiff < 5)
            {
                return; // If the user tries make a really small line, lets not do it cuz bad things happen
            }

            // When the start point hit a sketch vertex, the end point's hit is replaced by its
            // vertex cast. A non-vertex hit on the end is therefore cleared to null.
            IwSketchVertex subObjVertex1 = firstPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex subObjVertex2 = secondPoint.subObjectHit as IwSketchVertex;
            if (subObjVertex1 != null)
            {
                m_selectedPoints[0].subObjectHit = subObjVertex1;
                m_selectedPoints[1].subObjectHit = subObjVertex2;
            }

            // Copies the sketch's construction-curve data into the base fields whenever the real
            // sketch has a construction curve.
            if (SketchExec.Sketch.GetConstructionCurve() != null)
            {
                intData = SketchExec.Sketch.GetConstructionCurve().LongData;
                doubleData = SketchExec.Sketch.GetConstructionCurve().DoubleData;
            }

            // Picks are in world coordinates. The inverse of the sketch plane placement turns them
            // into the sketch-local coordinates the command stores.
            IwAxis2Placement invertedSketchPlacement = SketchExec.Sketch.m_sketchPlane.Invert();
            IwVector3d firstPtConvert = invertedSketchPlacement.TransformPoint(firstPoint.point);
            IwVector3d secondPtConvert = invertedSketchPlacement.TransformPoint(secondPoint.point);

            // -1 marks an end that did not land on an existing vertex. It is reset first so that
            // an ID from the previous preview is not carried over.
            createSketchLineCommand.StartVertexID = -1;
            createSketchLineCommand.EndVertexID = -1;
            if (subObjVertex1 != null)
            {
                createSketchLineCommand.StartVertexID = subObjVertex1.UniqueId;
            }
            if (subObjVertex2 != null)
            {
                createSketchLineCommand.EndVertexID = subObjVertex2.UniqueId;
            }
            createSketchLineCommand.StartPoint = firstPtConvert;
            createSketchLineCommand.EndPoint = secondPtConvert;

            // The try/finally clears the flag even if the Distance construction or the setter
            // throws. Otherwise later property-grid edits would be ignored.
            PropertyChangeNotificationTurnedOff = true;
            try
            {
                Distance newDist = new Distance(firstPtConvert.DistanceBetween(secondPtConvert));
                LineLength = newDist;

            }
            finally
            {
                PropertyChangeNotificationTurnedOff = false;
            }

            // The first preview sends the command to the scratch stack. Later ones undo and redo
            // the entry already there instead of sending again, so the scratch stack keeps that
            // one entry while the command's points change.
            if (tempSketchExec.CommandStack.Commands.Count == 0)
            {
                CurrentCommand.Send();
            }
            else
            {
                tempSketchExec.Undo(StackChangeType.RECORD_IN_STACK);
                tempSketchExec.Redo(StackChangeType.DONT_RECORD_IN_STACK);

                // After the replay the scratch sketch's curves and mesh data are rebuilt, so views
                // show the moved preview.
                tempSketchExec.Sketch.UpdateCurves();
                tempSketchExec.OnMeshModified(GeomOperationTypes.MESH | GeomOperationTypes.SHADED | GeomOperationTypes.WIRE | GeomOperationTypes.BOUNDING);
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        // This is used to swap out the current line we are drawing for a real line that gets saved. 
        public override void SendPermanentCommandIfNecessary()
        {
            // With two points, a separate command aimed at the real SketchExec is built from the
            // preview's sketch-local points. The preview command itself stays on the scratch
            // stack.
            if (m_selectedPoints.Size == 2)
            {
                IwSketchVertex startVertex = m_selectedPoints[0].subObjectHit as IwSketchVertex;
                IwSketchVertex endVertex = m_selectedPoints[1].subObjectHit as IwSketchVertex;
                int startVertID = -1;
                int endVertID = -1;
                if (startVertex != null)
                {
                    startVertID = startVertex.UniqueId;
                }
                if (endVertex != null)
                {
                    endVertID = endVertex.UniqueId;
                }
                // Vertex IDs are read again from the selection's hits. The geometry comes from the
                // preview command, which AdjustLength may have moved away from the picked end.
                CreateSketchLineCmd permanentLineCreation = new CreateSketchLineCmd(SketchExec, startVertID, endVertID, createSketchLineCommand.StartPoint, createSketchLineCommand.EndPoint);
                permanentLineCreation.Send();
                // Recorded so that a later length edit from the same start point first undoes this
                // line on the real stack.
                m_lineCommitted = true;
                // Both the executive and the sketch object are invalidated for every validation
                // type except MESH_OBTAINED.
                SketchExec.Invalidate(ValidationTypes.ALL & (~ValidationTypes.MESH_OBTAINED));
                SketchObject.Invalidate(ValidationTypes.ALL & (~ValidationTypes.MESH_OBTAINED));
                // The selection shrinks to one point. The next call, or a property edit, then adds
                // a copy of m_selectedPoints[0] as a new end point.
                m_selectedPoints.SetSize(1);
            }
            else if (m_selectedPoints.Size == 1)
            {
                // A fresh start point has no committed line yet, so a later AdjustLength does not
                // undo anything on the real stack.
                m_lineCommitted = false;
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
            MouseIsDown = false;
        }

        ////////////////////////////////////////////////////////////////////////////////
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // The scratch sketch shares only the real sketch's plane. Previews therefore use the
            // same local coordinates but never touch the real sketch's stack. With no SketchExec,
            // tempSketchExec is left as it was.
            if (SketchExec != null)
            {
                IwSketch sketch = new IwSketch();
                sketch.m_sketchPlane = SketchExec.Sketch.m_sketchPlane;
                tempSketchExec = new SketchExecutive(this, sketch);
            }
           
            // An existing command is kept across BeginMode calls. A new one starts with no vertex
            // IDs and zero points until SendTemporaryCommand fills them.
            if (CurrentCommand == null)
            {
                CurrentCommand = new CreateSketchLineCmd(tempSketchExec, -1, -1, new IwVector3d(), new IwVector3d());
            }
            // Reset on entry so that no undo is tied to a line from an earlier session of the
            // mode.
            m_lineCommitted = false;
            // Shows the preview command in the property grid. Edits there come back through
            // OnCommandPropChange.
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }

    }

    ////////////////////////////////////////////////////////////////////////////////
    public class VPGACreateSketchConstructionLineCmdMode : VPGACreateSketchBaseCmdMode
    {
        CreateSketchConstructionLineCmd createSketchConstructionLineCommand;
        /// <summary>
        /// Same pattern as the line mode. A command of another type leaves the field null, and each
        /// non-null assignment adds one more handler.
        /// </summary>
        public override AbstractSketchingCmd CurrentCommand
        {
            get => createSketchConstructionLineCommand;
            set
            {
                createSketchConstructionLineCommand = value as CreateSketchConstructionLineCmd;
                if (createSketchConstructionLineCommand != null)
                {
                    createSketchConstructionLineCommand.PropertyChanged += OnCommandPropChange;
                }
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        public VPGACreateSketchConstructionLineCmdMode()
        {


            // A series of connected segments is drawn, but each commit still uses exactly two
            // selected points.
            zeroSelectedPointsPrompt = "Create Lines:\nClick to draw first point";
            oneSelectedPointsPrompt = "Create Lines:\nClick to draw rest of the points";
            twoSelectedPointsPrompt = "Create Lines:\nClick to draw rest of the points";
            moreThanTwoSelectedPointsPrompt = "Create Lines:\nClick to draw rest of the points. Right click to end. ";

            intData = new IwTArray<int>();
            doubleData = new IwTArray<double>();
            numPointsNeeded = 2;
        }

        ////////////////////////////////////////////////////////////////////////////////
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            // Same flow as the line mode's handler, but there is no length property here, so every
            // edit only duplicates a lone start point and rebuilds the preview.
            if(PropertyChangeNotificationTurnedOff)
            {
                return;
            }
            if(CurrentCommand == null)
                return;

            if(SelectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }

            CurrentCommand.Update();
        }


        ////////////////////////////////////////////////////////////////////////////////
        public override string ToString()
        {
            return string.Format("Create Construction Line:\n    Click to draw a series of connected line segments\n    Press Backspace to remove last vertex\n    Right Click to end");
        }

        ////////////////////////////////////////////////////////////////////////////////
        public override void SendCommand()
        {
            SendTemporaryCommand();
        }

      
            ////////////////////////////////////////////////////////////////////////////////
            public override void SendTemporaryCommand()
        {
            // The preview needs both picks, and picks closer than 5 in summed screen x and y
            // distance are skipped, as in the line mode.
            if (m_selectedPoints.Size < 2)
            {
                return;
            }
            IwSelectedPoint firstPoint = m_selectedPoints[0];
            IwSelectedPoint secondPoint = m_selectedPoints[1];

            if (secondPoint == null || firstPoint == null)
            {
                IwAssert.Fails();
                return;
            }
            // For example, picks at (10,10) and (13,11) sum to 4 and are ignored until the cursor
            // moves further.
            int xDiff = Math.Abs(m_selectedPoints[0].screenX - m_selectedPoints[1].screenX);
            int yDiff = Math.Abs(m_selectedPoints[0].screenY - m_selectedPoints[1].screenY);
            if (xDiff + yDiff < 5)
            {
                return; // If the user tries make a really small line, lets not do it cuz bad things happen
            }
            
            IwSketchVertex subObjVertex1 = firstPoint.subObjectHit as IwSketchVertex;
            IwSketchVertex subObjVertex2 = secondPoint.subObjectHit as IwSketchVertex;
            if (subObjVertex1 != null)
            {
                m_selectedPoints[0].subObjectHit = subObjVertex1;
                m_selectedPoints[1].subObjectHit = subObjVertex2;
            }

            // Construction-curve data is copied into the base fields, as in the line mode.
            if (SketchExec.Sketch.GetConstructionCurve() != null)
            {
                intData = SketchExec.Sketch.GetConstructionCurve().LongData;
                doubleData = SketchExec.Sketch.GetConstructionCurve().DoubleData;
            }
            IwAxis2Placement invertedSketchPlacement = SketchExec.Sketch.m_sketchPlane.Invert();
            IwVector3d firstPtConvert = invertedSketchPlacement.TransformPoint(firstPoint.point);
            IwVector3d secondPtConvert = invertedSketchPlacement.TransformPoint(secondPoint.point);

            // IDs are reset to -1 before each preview so that only vertices hit by the current
            // picks are recorded.
            createSketchConstructionLineCommand.StartVertexID = -1;
            createSketchConstructionLineCommand.EndVertexID = -1;
            if (subObjVertex1 != null)
            {
                createSketchConstructionLineCommand.StartVertexID = subObjVertex1.UniqueId;
            }
            if (subObjVertex2 != null)
            {
                createSketchConstructionLineCommand.EndVertexID = subObjVertex2.UniqueId;
            }
            createSketchConstructionLineCommand.StartPoint = firstPtConvert;
            createSketchConstructionLineCommand.EndPoint = secondPtConvert;


            // First send goes onto the scratch stack. Later previews replay that entry with undo
            // and redo, and the curves and mesh are then rebuilt.
            if (tempSketchExec.CommandStack.Commands.Count == 0)
            {
                CurrentCommand.Send();
            }
            else
            {
                tempSketchExec.Undo(StackChangeType.RECORD_IN_STACK);
                tempSketchExec.Redo(StackChangeType.DONT_RECORD_IN_STACK);

                tempSketchExec.Sketch.UpdateCurves();
                tempSketchExec.OnMeshModified(GeomOperationTypes.MESH | GeomOperationTypes.SHADED | GeomOperationTypes.WIRE | GeomOperationTypes.BOUNDING);
            }
        }


            ////////////////////////////////////////////////////////////////////////////////
            // This is used to swap out the current line we are drawing for a real line that gets saved. 
            public override void SendPermanentCommandIfNecessary()
        {
            // Commits the current segment to the real sketch. No committed flag is kept here
            // because this mode has no length edit that replaces a segment.
            if (m_selectedPoints.Size == 2)
            {
                IwSketchVertex startVertex = m_selectedPoints[0].subObjectHit as IwSketchVertex;
                IwSketchVertex endVertex = m_selectedPoints[1].subObjectHit as IwSketchVertex;
                int startVertID = -1;
                int endVertID = -1;
                if (startVertex != null)
                {
                    startVertID = startVertex.UniqueId;
                }
                if (endVertex != null)
                {
                    endVertID = endVertex.UniqueId;
                }
                // The real command takes its geometry from the preview command, which already
                // holds sketch-local coordinates.
                CreateSketchConstructionLineCmd permanentLineCreation = new CreateSketchConstructionLineCmd(SketchExec, startVertID, endVertID, createSketchConstructionLineCommand.StartPoint, createSketchConstructionLineCommand.EndPoint);
                permanentLineCreation.Send();
                SketchExec.Invalidate(ValidationTypes.ALL & (~ValidationTypes.MESH_OBTAINED));
                SketchObject.Invalidate(ValidationTypes.ALL & (~ValidationTypes.MESH_OBTAINED));
                // Cutting back to one point and then adding a copy on the next call is how
                // consecutive segments are started.
                m_selectedPoints.SetSize(1);
            }
            else if (m_selectedPoints.Size == 1)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[0]));
            }
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
            MouseIsDown = false;
        }

        ////////////////////////////////////////////////////////////////////////////////
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // Builds the scratch sketch on the real sketch's plane. A command is created only when
            // none exists, and it is then shown for editing.
            if (SketchExec != null)
            {
                IwSketch sketch = new IwSketch();
                sketch.m_sketchPlane = SketchExec.Sketch.m_sketchPlane;
                tempSketchExec = new SketchExecutive(this, sketch);
            }

            if (CurrentCommand == null)
            {
                CurrentCommand = new CreateSketchConstructionLineCmd(tempSketchExec, -1, -1, new IwVector3d(), new IwVector3d());
            }
            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }
    }


    ////////////////////////////////////////////////////////////////////////////////
    public class VPGACreateSketchControlNurbsCmdMode : VPGACreateSketchBaseCmdMode
    {
        /// <summary>
        /// Preview command holding every control point picked so far, including the trailing point
        /// that follows the cursor.
        /// </summary>
        CreateSketchControlNurbsCmd createSketchInterpolatingNurbsCommand;
		
		////////////////////////////////////////////////////////////////////////////////
        public override AbstractSketchingCmd CurrentCommand
        {
            get => createSketchInterpolatingNurbsCommand;
            set
            {
                createSketchInterpolatingNurbsCommand = value as CreateSketchControlNurbsCmd;
                if (createSketchInterpolatingNurbsCommand != null)
                {
                    createSketchInterpolatingNurbsCommand.PropertyChanged += OnCommandPropChange;
                }
            }
        }
        ////////////////////////////////////////////////////////////////////////////////
        public VPGACreateSketchControlNurbsCmdMode()
        {
            zeroSelectedPointsPrompt = "Create Lines:\nClick to draw first point";
            oneSelectedPointsPrompt = "Create Lines:\nClick to draw rest of the points";
            twoSelectedPointsPrompt = "Create Lines:\nClick to draw rest of the points";
            moreThanTwoSelectedPointsPrompt = "Create Lines:\nClick to draw rest of the points. Right click to end. ";

            intData = new IwTArray<int>();
            doubleData = new IwTArray<double>();
            numPointsNeeded = 2;
        }

        ////////////////////////////////////////////////////////////////////////////////
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            // Every change re-runs Update. Unlike the line modes, no notification flag is checked
            // and the selection is left as it is.
            CurrentCommand.Update();
        }


        ////////////////////////////////////////////////////////////////////////////////
        public override string ToString()
        {
            // string.Format is given no arguments, so the text comes back unchanged.
            return string.Format("Create Control Spline:\n    Click to draw a series of control points that define a spline curve\n    Press Backspace to remove last vertex\n    Right Click to end");
        }

        ////////////////////////////////////////////////////////////////////////////////
        public override void SendCommand()
        {
            SendTemporaryCommand();
        }


        ////////////////////////////////////////////////////////////////////////////////
        public override void SendTemporaryCommand()
        {
            // A spline preview needs at least the first point and the trailing point.
            if (m_selectedPoints.Size < 2)
            {
                return;
            }
            IwSelectedPoint newPoint = m_selectedPoints.LastElement;
            
            if (newPoint == null )
            {
                IwAssert.Fails();
                return;
            }

            IwSketchVertex subObjVertex = newPoint.subObjectHit as IwSketchVertex;
            if (subObjVertex != null)
            {
                newPoint.subObjectHit = subObjVertex;
            }


            // Each pick is mapped into sketch-local coordinates with the inverse plane placement.
            IwAxis2Placement invertedSketchPlacement = SketchExec.Sketch.m_sketchPlane.Invert();
            IwVector3d newPtConvert = invertedSketchPlacement.TransformPoint(newPoint.point);

            // Two parallel arrays are built, one entry per selected point in selection order. Each
            // point has the UniqueId of the vertex it hit, or -1 when it hit none.
            IwTArray<IwVector3d> vertexPoints = new IwTArray<IwVector3d>();
            IwTArray<int> vertexIDs = new IwTArray<int>();

            foreach (IwSelectedPoint pt in m_selectedPoints)
            {
                vertexPoints.Add(invertedSketchPlacement.TransformPoint(pt.point));
                IwSketchVertex tempSubObjVertex = pt.subObjectHit as IwSketchVertex;
                if (tempSubObjVertex != null)
                {                    
                    vertexIDs.Add(tempSubObjVertex.UniqueId);
                }
                else
                {
                    vertexIDs.Add(-1);
                }
            }

            // The whole point list is replaced on each preview, so removing the last selected
            // point also removes it from the next preview.
            createSketchInterpolatingNurbsCommand.VertexIDs = vertexIDs;
            createSketchInterpolatingNurbsCommand.VertexPoints = vertexPoints;

            // First send goes onto the scratch stack. Later previews undo and redo that entry, and
            // the scratch curves and mesh are then rebuilt.
            if (tempSketchExec.CommandStack.Commands.Count == 0)
            {
                CurrentCommand.Send();
            }
            else
            {
                tempSketchExec.Undo(StackChangeType.RECORD_IN_STACK);
                tempSketchExec.Redo(StackChangeType.DONT_RECORD_IN_STACK);

                tempSketchExec.Sketch.UpdateCurves();
                tempSketchExec.OnMeshModified(GeomOperationTypes.MESH | GeomOperationTypes.SHADED | GeomOperationTypes.WIRE | GeomOperationTypes.BOUNDING);
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        // This is used to swap out the current line we are drawing for a real line that gets saved. 
        public override void SendPermanentCommand(bool closingCurve)
        {
            // Remove the temp point of the control line
            if (closingCurve == false)
            { 
                // When the curve is not closing, the trailing point that follows the cursor is
                // dropped before the curve is built.
                m_selectedPoints.RemoveLast();
            }

             // At least two points must remain, or nothing is committed.
             if (m_selectedPoints.Size > 1)
            {
                IwTArray<IwSketchVertex> subObjVertices = new IwTArray<IwSketchVertex>();
                IwTArray<int> vertIdTArray = new IwTArray<int>();
                IwTArray<IwVector3d> vertPointTArray = new IwTArray<IwVector3d>();



                // Vertex IDs come from the selection's vertex hits, with -1 for none. Positions
                // come from the preview command's VertexPoints, which SendTemporaryCommand already
                // stored in sketch-local coordinates.
                foreach (IwSelectedPoint selectedPt in m_selectedPoints)
                {
                    IwSketchVertex subObjVertex = selectedPt.subObjectHit as IwSketchVertex;
                    subObjVertices.Add(subObjVertex);
                    int vertID = -1;
                    if (subObjVertex != null)
                    {
                        vertID = subObjVertex.UniqueId;
                    }
                    vertIdTArray.Add(vertID);

                }
                vertPointTArray = createSketchInterpolatingNurbsCommand.VertexPoints;
                //Remove Temp Vert
                if (closingCurve == false)
                {
                    vertPointTArray.RemoveLast();
                    vertIdTArray.RemoveLast();
                }

                // The committed spline reuses the preview command's IntData and DoubleData, so
                // settings edited in the property grid carry over to the real sketch.
                CreateSketchControlNurbsCmd permanentControlNurbsCreation =
                    new CreateSketchControlNurbsCmd(SketchExec, vertIdTArray, vertPointTArray, createSketchInterpolatingNurbsCommand.IntData, createSketchInterpolatingNurbsCommand.DoubleData);
                permanentControlNurbsCreation.Send();


                IwSketch sketch = new IwSketch();
                sketch.m_sketchPlane = SketchExec.Sketch.m_sketchPlane;
                // Both the executive and the sketch object are invalidated for every validation
                // type except MESH_OBTAINED.
                SketchExec.Invalidate(ValidationTypes.ALL & (~ValidationTypes.MESH_OBTAINED));
                SketchObject.Invalidate(ValidationTypes.ALL & (~ValidationTypes.MESH_OBTAINED));
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        public override void SendPermanentCommandIfNecessary()
        {
            // The curve counts as closing when there are more than two points and the last point
            // lies within 1e-12 of the first in world coordinates.
            bool closingCurve = false;
            if (m_selectedPoints.Size > 2)
            {
                IwVector3d firstPt = m_selectedPoints.FirstElement.point;
                IwVector3d lastPtLastRightClick = m_selectedPoints.LastElement.point;
                // For example, picks A, B, C and a final click back on A give four points with the
                // first equal to the last, so the spline is committed without dropping the final
                // point.
                if (firstPt.DistanceBetween(lastPtLastRightClick) < 1.0e-12) 
                {
                    closingCurve = true;
                }
            }

            int lastIndex;

            // A closed spline is committed at once and the selection is cut back to one point.
            // Otherwise the spline stays open and only gains a trailing point.
            if (closingCurve == true) 
            {                
                SendPermanentCommand(closingCurve);
                m_selectedPoints.SetSize(1);
                Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
                MouseIsDown = false;
            }
            else
            {
                // For example, selection [A, B] becomes [A, B, B'], where B' is a copy of B.
                lastIndex = m_selectedPoints.Size;
                // This duplicates the last point so the next mouse move has a trailing point to
                // drag; a copy is added, so moving it leaves the placed point where it is.
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[lastIndex - 1]));
                Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
                MouseIsDown = false;
            }
        }

        ////////////////////////////////////////////////////////////////////////////////
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            if (SketchExec != null)
            {
                IwSketch sketch = new IwSketch();
                sketch.m_sketchPlane = SketchExec.Sketch.m_sketchPlane;
                tempSketchExec = new SketchExecutive(this, sketch);
            }

            // The spline data arrays are rebuilt on every entry into the mode. The first IntData
            // entry is set to 3 and the second to 0.
            intData.ReSet();
            doubleData.ReSet();
            IwTArray<int> vertexIDs = new IwTArray<int>();
            IwTArray<IwVector3d> vertexPoints = new IwTArray<IwVector3d>();
            intData.Add(3); // Default is 3
            intData.Add(0);

            // A new command starts with one placeholder point at the origin with ID -1, which the
            // first preview replaces.
            if (CurrentCommand == null)
            {
                vertexIDs.Add(-1);
                vertexPoints.Add(new IwVector3d());
                CurrentCommand = new CreateSketchControlNurbsCmd(tempSketchExec, vertexIDs, vertexPoints, intData, doubleData);
            }

            GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
        }
        ////////////////////////////////////////////////////////////////////////////////
        public override void EndMode(bool cancelCommand = false)
        {
            // Finishing the mode without cancelling commits the open spline, after its trailing
            // cursor point is dropped. Cancelling skips the commit and goes straight to the base
            // EndMode.
            if (cancelCommand == false)
                SendPermanentCommand(false);
            base.EndMode(cancelCommand);
        }
    }
}
