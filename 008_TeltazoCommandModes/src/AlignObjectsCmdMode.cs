/*
 * Moves a set of picked objects so that a chosen point on their combined bounding box lands on a
 * chosen point of the reference objects' combined box, and can optionally scale them so one axis
 * matches the reference. Every alignment or match-size setter, and every added object, calls
 * UpdateMyCommandByForce. That method restores the objects' recorded placements, measures both
 * boxes and stores the scale and the X, Y and Z moves on the AlignObjectsCmd, sending it only
 * while previewing. Objects arrive through AddAlignObjects or a mouse pick, and each path appends
 * the id, the placement and the input in step. EndMode then either undoes the command or sends and
 * accepts it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes
{
    public class AlignObjectsCmdMode: ObjectSelectionCommandMode
    {
        /// <summary>
        /// Display strings for the reference objects, rebuilt by UpdateDialogBox. Ids that no
        /// longer resolve to a node are skipped, so the count can be below ReferenceObjectIds.Size.
        /// UpdateDialogBox calls Clear on both lists, so they must be non-null before any object is
        /// added.
        /// </summary>
        public ObservableCollection<string> ReferenceObjectList { get; set; }
        public ObservableCollection<string> AlignObjectList { get; set; }

        /// <summary>
        /// Each of the six alignment setters and the MatchSize setter recomputes the whole move at
        /// once, so the preview follows every change in the property grid.
        /// </summary>
        private AlignmentPositionType m_refXAlignment;
        public AlignmentPositionType RefXAlignment
        {
            get => m_refXAlignment;
            set
            {
                m_refXAlignment = value;
                UpdateMyCommandByForce();
            }
        }

        private AlignmentPositionType m_refYAlignment;
        public AlignmentPositionType RefYAlignment
        {
            get => m_refYAlignment;
            set
            {
                m_refYAlignment = value;
                UpdateMyCommandByForce();
            }
        }

        private AlignmentPositionType m_refZAlignment;
        public AlignmentPositionType RefZAlignment
        {
            get => m_refZAlignment;
            set
            {
                m_refZAlignment = value;
                UpdateMyCommandByForce();
            }
        }

        /// <summary>
        /// The alignment point on the moved objects' combined box for each axis, paired with the
        /// matching Ref value when the move offsets are computed.
        /// </summary>
        private AlignmentPositionType m_objXAlignment;
        public AlignmentPositionType ObjXAlignment
        {
            get => m_objXAlignment;
            set
            {
                m_objXAlignment = value;
                UpdateMyCommandByForce();
            }
        }

        private AlignmentPositionType m_objYAlignment;
        public AlignmentPositionType ObjYAlignment
        {
            get => m_objYAlignment;
            set
            {
                m_objYAlignment = value;
                UpdateMyCommandByForce();
            }
        }

        private AlignmentPositionType m_objZAlignment;
        public AlignmentPositionType ObjZAlignment
        {
            get => m_objZAlignment;
            set
            {
                m_objZAlignment = value;
                UpdateMyCommandByForce();
            }
        }
        /// <summary>
        /// Chooses which single axis, if any, the moved objects are scaled to match; see
        /// ComputeScaleFromMatchSize.
        /// </summary>
        private MatchSizeType m_matchSize;
        public MatchSizeType MatchSize
        {
            get => m_matchSize;
            set
            {
                m_matchSize = value;
                UpdateMyCommandByForce();
            }
        }

        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                string name = Global.PlatformSettings.DisplayCommandModeName;
            }

            // Drawing is left to the base mode for every viewport.
            base.Render(viewport);
        }

        /// <summary>
        /// Rebuilds both display lists from the command's id arrays, using each node's ToString as
        /// its label. It ends by recomputing the move, so adding an object refreshes both the
        /// dialog and the preview.
        /// </summary>
        private void UpdateDialogBox()
        {
            ReferenceObjectList.Clear();
            AlignObjectList.Clear();
            StringBuilder sb = new StringBuilder();
            GraphNode node;
            Guid uuid;
            for (int i=0; i<AlignObjects.ReferenceObjectIds.Size; ++i)
            {
                uuid = AlignObjects.ReferenceObjectIds[i];
                node = Global.OpenContext.GraphicObjContainer.GetNodeFromId(uuid);
                if(node != null)
                {
                    ReferenceObjectList.Add(node.ToString());
                }
                
            }
            for(int i=0; i<AlignObjects.AlignObjectIds.Size; ++i)
            {
                uuid = AlignObjects.AlignObjectIds[i];
                node = Global.OpenContext.GraphicObjContainer.GetNodeFromId(uuid);
                if (node != null)
                {
                    AlignObjectList.Add(node.ToString());
                }
            }

            UpdateMyCommandByForce();
        }

        /// <summary>
        /// based on an alignment, converts to a parameter value on the bounding box
        /// </summary>
        /// <param name="alignment"></param>
        /// <returns>0 to 1 value</returns>
        public double ComputeParameterFromAlignmentPositionType(AlignmentPositionType alignment)
        {
            double standardizedValue = 0;
            // Any value other than the three listed falls through and yields 0, the same result as
            // Minimum.
            switch (alignment)
            {
                case AlignmentPositionType.Center:
                    standardizedValue = 0.5;
                    break;
                case AlignmentPositionType.Minimum:
                    standardizedValue = 0;
                    break;
                case AlignmentPositionType.Maximum:
                    standardizedValue = 1.0;
                    break;
            }

            return standardizedValue;
        }

        public double ComputeScaleFromMatchSize(IwExtent3d refBBox, IwExtent3d alignBBox, MatchSizeType match)
        {
            // If no match is selected, return unit scale.
            if (match == MatchSizeType.MatchNone) return 1.0;
            IwVector3d refLengths = refBBox.DiagonalVector;
            IwVector3d alignLengths = alignBBox.DiagonalVector;
            double scale = 1.0;

            // The scale is the reference extent divided by the moved extent on one axis. For
            // example, a reference box 10 wide in x against moved objects 4 wide gives 2.5. A
            // moved extent of 1e-12 or less keeps 1.0 instead of dividing by zero. Any other enum
            // value also leaves 1.0.
            switch (match)
            {
                case MatchSizeType.MatchX:
                    if (alignLengths.x > 1e-12) scale = refLengths.x / alignLengths.x;
                    break;
                case MatchSizeType.MatchY:
                    if (alignLengths.y > 1e-12) scale = refLengths.y / alignLengths.y;
                    break;
                case MatchSizeType.MatchZ:
                    if (alignLengths.z > 1e-12) scale = refLengths.z / alignLengths.z;
                    break;
            }
            return scale;
        }


        /// <summary>
        /// Computes a point "on" a solid's bounding box
        /// </summary>
        /// <param name="bbox"></param>
        /// <param name="xAlign"></param>
        /// <param name="yAlign"></param>
        /// <param name="zAlign"></param>
        /// <returns></returns>
        public IwVector3d ComputePointFromBox(IwExtent3d bbox, AlignmentPositionType xAlign, AlignmentPositionType yAlign, AlignmentPositionType zAlign)
        {
            // Each alignment becomes a 0, 0.5 or 1 parameter per axis. For example, x Minimum, y
            // Center and z Maximum give (0, 0.5, 1), which is passed to the box's Evaluate.
            IwVector3d refParams = new IwVector3d(ComputeParameterFromAlignmentPositionType(xAlign),
                ComputeParameterFromAlignmentPositionType(yAlign),
                ComputeParameterFromAlignmentPositionType(zAlign));

            return (bbox.Evaluate(refParams.x, refParams.y, refParams.z));
        }

        /// <summary>
        /// Core updater. Computes alignment before and after move and modifies the command accordingly.
        /// </summary> 
        public override void UpdateMyCommandByForce()
        {

            // reset the align object to initial position to get correct WS bbox
            IwExtent3d objBBox = new IwExtent3d();
            // Init starts an empty extent, and each Union writes the growing result back into
            // objBBox through the ref argument.
            objBBox.Init();
            // originalPlacements is read by the same index as AlignObjectIds, so the two arrays
            // must stay the same length and order. Restoring placements first keeps repeated
            // recomputes from stacking one move on top of the last.
            for (int alignIndex = 0; alignIndex < AlignObjects.AlignObjectIds.Size; ++alignIndex)
            {
                // find the geom object
                Guid id = AlignObjects.AlignObjectIds[alignIndex];
                // The as cast gives null for a missing or non-geometric node. The ! operator only
                // silences the compiler, so such an id throws when NodePlacement is assigned.
                AbsGeometricObject geom = Global.OpenContext.GraphicObjContainer.GetNodeFromId(id) as AbsGeometricObject;

                // reset to beginning
                geom!.NodePlacement = AlignObjects.originalPlacements[alignIndex];

                // get the aggregate bounding box
                objBBox.Union(geom.WorldSpaceBoundingBox, ref objBBox);
            }

            IwExtent3d refBBox = new IwExtent3d();
            refBBox.Init();
            // Reference objects are only measured here and their placements are not restored. A
            // reference id that does not resolve gives a null geom, and reading its box then
            // throws.
            for (int refIndex = 0; refIndex < AlignObjects.ReferenceObjectIds.Size; ++refIndex)
            {
                Guid id = AlignObjects.ReferenceObjectIds[refIndex];
                AbsGeometricObject geom = Global.OpenContext.GraphicObjContainer.GetNodeFromId(id) as AbsGeometricObject;
                refBBox.Union(geom.WorldSpaceBoundingBox, ref refBBox);
            }

            // The scale is measured from the restored, unscaled boxes.
            AlignObjects.Scale = ComputeScaleFromMatchSize(refBBox, objBBox, MatchSize);

            IwVector3d refPoint = ComputePointFromBox(refBBox, RefXAlignment, RefYAlignment, RefZAlignment);
            IwVector3d alignPoint = ComputePointFromBox(objBBox, ObjXAlignment, ObjYAlignment, ObjZAlignment);

            // The move carries the object point onto the reference point. For example, a reference
            // x-range of 0..10 at Maximum gives 10, and objects spanning 2..4 at Minimum give 2,
            // so XMove is 8.
            AlignObjects.XMove = refPoint.x - alignPoint.x;
            AlignObjects.YMove = refPoint.y - alignPoint.y;
            AlignObjects.ZMove = refPoint.z - alignPoint.z;

            // Without preview the values are only stored on the command, and EndMode sends them on
            // accept.
            if (PreviewCommand)
            {
                AlignObjects.Send();
            }

            Global.RepaintAllViews();
        }
        /// <summary>
        /// Cancel or accept the command
        /// </summary>
        /// <param name="cancelCommand"></param>
        public override void EndMode(bool cancelCommand = false)
        {
            GlobalCore.UICallback.SetPropertyGridObject(null);

            if (cancelCommand)
            {
                // An existing command that was being edited is cancelled and then rolled forward,
                // so its previously accepted result is shown again.
                if (AlignObjects.AreEditingExistingCommand)
                {
                    AlignObjects.CancelEditing();
                    AlignObjects.RollForward();
                }
                else
                {
                    // A new command is rolled back. Its inputs, which were made unselectable when
                    // added, become selectable again and are reselected before the command is
                    // disposed.
                    AlignObjects.RollBack();

                    Global.OpenContext.ObjectExec.ClearSelection();

                    foreach (GraphNode node in AlignObjects.Inputs)
                    {
                        if (node is AbsGeometricObject inputGeom)
                        {
                            inputGeom.IsNodeSelectable = true;
                        }
                        Global.OpenContext.ObjectExec.Select(node as AbsGeometricObject, SelectAction.set);
                    }

                    AlignObjects.Dispose();
                }
            }
            else
            {
                // When preview is on, the command has already been sent by each update, so it is
                // only sent here when preview is off.
                if (!PreviewCommand)
                {
                    AlignObjects.Send();
                }

                // The forward notification comes before the edit is accepted.
                AlignObjects.NotifyForward();
                AlignObjects.AcceptEditing();

                SetInputObjectsSelection(true);
            }

            Global.RepaintAllViews();
        }


        /// <summary>
        /// A typed view of CurrentCommand. It is null when the current command is not an
        /// AlignObjectsCmd, and every member here dereferences it without a check.
        /// </summary>
        public virtual AlignObjectsCmd AlignObjects
        {
            get => CurrentCommand as AlignObjectsCmd;
            set => CurrentCommand = value;
        }

        /// <summary>
        /// Each object is made unselectable so a later mouse pick cannot add it again. Its id,
        /// current placement and input are then appended together, keeping the parallel arrays
        /// aligned. The same object passed twice in alignObjects is still appended twice.
        /// </summary>
        public void AddAlignObjects(IwTArray<AbsGeometricObject> alignObjects)
        {
            foreach (AbsGeometricObject obj in alignObjects)
            {
                obj.IsNodeSelectable = false;
                AlignObjects.AlignObjectIds.Add(obj.UniqueGUID);
                AlignObjects.originalPlacements.Add(obj.NodePlacement);
                AlignObjects.AddInput(obj);
            }
            UpdateDialogBox();
        }

        public override void MouseDownInternal(int x, int y, bool rightClick)
        {
            if(Global.OpenContext == null)
            {
                return;
            }
            Global.ClearSelectionHits();
            IwTArray<GraphNode> objects = Global.OpenContext.GraphicObjContainer.GetAllObjects();
            bool foundObject = false;

            // The objects already added are gathered so the pick loop below can exclude them.
            IwTArray<AbsGeometricObject> alignObjects = AlignObjects.GetInputGeometryObjects();
            foreach (GraphNode node in objects)
            {
                // Only geometric nodes that are not yet inputs and are still selectable are
                // hit-tested. Pick records its hits in the global hit list that was cleared above.
                if (node is AbsGeometricObject abs && !(alignObjects.FindElement(abs, out int dummy)))
                {
                    if (abs.IsNodeSelectable && abs.Pick(x, y, abs))
                        foundObject = true;
                }
            }

            if (foundObject)
            {
                // Of all recorded hits, only the closest one is added.
                AbsGeometricObject obj = Global.GetClosestSelectionHit().hitNode;
                obj.IsNodeSelectable = false;
                AlignObjects.AlignObjectIds.Add(obj.UniqueGUID);
                Teltazo.VPGATopLevelObjects.AbsGeometricObject abs = obj as Teltazo.VPGATopLevelObjects.AbsGeometricObject;
                if (abs != null)
                {
                    AlignObjects.originalPlacements.Add(abs.NodePlacement);
                }
                AlignObjects.AddInput(obj);
                UpdateDialogBox();

                // Preview is switched off and on again so that the shown result includes the newly
                // added object.
                if (PreviewCommand)
                {
                    PreviewCommandOff();
                    PreviewCommandOn();
                }
            }


            Global.RepaintAllViews();
            GlobalCore.UICallback.RepaintMainWindow();

        }
    }
}
