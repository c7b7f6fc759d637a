/*
 * Runs an interactive mode that moves, and can scale, a set of picked objects so that an anchor
 * point on their combined bounding box meets an anchor point on the reference objects' combined
 * box. Each alignment or size property setter, the constructor and every added object rerun
 * UpdateMyCommandByForce. That method restores the objects' original transforms, unions both sets'
 * world-space boxes and writes the scale, placement and per-axis moves into the AlignObjectsCmd.
 * It sends the command while preview is on. Mouse clicks add objects that are not inputs and are
 * still selectable. EndMode then either undoes the command or accepts it.
 */
using System.Collections.ObjectModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes;

// align to another object
public class AlignObjectsCmdMode : ObjectSelectionCommandMode
{
    // anchoring point attributes for the reference and aligned objects
    AlignmentPositionType m_refXAlignment, m_refYAlignment, m_refZAlignment,
                 m_objXAlignment, m_objYAlignment, m_objZAlignment;

    // size matching of the aligned object
    private MatchSizeType m_matchSize;

    /// <summary>
    /// Display names of the reference and align objects, rebuilt from the command's id lists by
    /// UpdateDialogBox.
    /// </summary>
    public ObservableCollection<string> ReferenceObjectList { get; set; }
    public ObservableCollection<string> AlignObjectList { get; set; }

    /// <summary>
    /// With no existing align command a new one is made in the active part with the reference
    /// objects; an existing command is put back into edit state instead, keeping its own objects.
    /// The preview is on from the start, so each change re-aligns the objects at once.
    /// </summary>
    public AlignObjectsCmdMode(IwTArray<AbsGeometricObject> referenceObjects, AlignObjectsCmd optExistingAlignCommand)
        : base(false, null)
    {
        // Assigned before the null check so that an existing command is reused; the AlignObjects
        // getter yields null when no command was passed.
        AlignObjects = optExistingAlignCommand;
        ReferenceObjectList = new ObservableCollection<string>();
        AlignObjectList = new ObservableCollection<string>();
        if (AlignObjects is null)
            AlignObjects = new AlignObjectsCmd(Global.OpenContext.ActivePart, referenceObjects);
        else
            AlignObjects.StartEditing();
        // Preview is on before UpdateDialogBox runs, so the first alignment is already sent to the
        // model.
        PreviewCommand = true;
        // Input and output selection stays off while the mode runs; finishing in EndMode turns
        // input selection back on.
        SetInputObjectsSelection(false);
        SetOutputObjectsSelection(false);
        UpdateDialogBox();
    }

    /// <summary>
    /// Each anchor setter stores the value and re-aligns at once; the Obj setters apply the same
    /// pattern to the aligned set.
    /// </summary>
    public AlignmentPositionType RefXAlignment
    {
        get { return m_refXAlignment; }
        set
        {
            m_refXAlignment = value;
            UpdateMyCommandByForce();
        }
    }

    public AlignmentPositionType RefYAlignment
    {
        get { return m_refYAlignment; }
        set
        {
            m_refYAlignment = value;
            UpdateMyCommandByForce();
        }
    }

    public AlignmentPositionType RefZAlignment
    {
        get { return m_refZAlignment; }
        set
        {
            m_refZAlignment = value;
            UpdateMyCommandByForce();
        }
    }

    public AlignmentPositionType ObjXAlignment
    {
        get { return m_objXAlignment; }
        set
        {
            m_objXAlignment = value;
            UpdateMyCommandByForce();
        }
    }

    public AlignmentPositionType ObjYAlignment
    {
        get { return m_objYAlignment; }
        set
        {
            m_objYAlignment = value;
            UpdateMyCommandByForce();
        }
    }

    public AlignmentPositionType ObjZAlignment
    {
        get { return m_objZAlignment; }
        set
        {
            m_objZAlignment = value;
            UpdateMyCommandByForce();
        }
    }

    /// <summary>
    /// Setting this recomputes the scale through ComputeScaleFromMatchSize on the next forced
    /// update.
    /// </summary>
    public MatchSizeType MatchSize
    {
        get { return m_matchSize; }
        set
        {
            m_matchSize = value;
            UpdateMyCommandByForce();
        }
    }

    /// <summary>
    /// Hides the base member and casts CurrentCommand, so it is null whenever the current command
    /// is not an AlignObjectsCmd.
    /// </summary>
    public new virtual AlignObjectsCmd AlignObjects
    {
        get { return this.CurrentCommand as AlignObjectsCmd; }
        set { this.CurrentCommand = value; }
    }

    // add an align_with object
    // overall transform must transform all of the align_with objects together
    public void AddAlignObjects(IwTArray<AbsGeometricObject> alignObjects)
    {
        foreach (AbsGeometricObject obj in alignObjects)
        {
            // Marked unselectable so that MouseDownInternal, which skips unselectable nodes,
            // cannot pick the same object twice.
            obj.IsNodeSelectable = false;
            AlignObjects.AddAlignObject(obj);
        }

        UpdateDialogBox();
    }

    public override void Render(Viewport viewport)
    {
        base.Render(viewport); // let the base mode render it's objects too
    }

    /// <summary>
    /// Clears and refills both lists and skips ids that no longer resolve to a node. It then
    /// re-aligns, because the object sets may have changed.
    /// </summary>
    void UpdateDialogBox()
    {
        ReferenceObjectList.Clear();
        AlignObjectList.Clear();

        for (uint i = 0; i < AlignObjects.ReferenceObjectIds.Size; i++)
        {
            Guid uniqueid = AlignObjects.ReferenceObjectIds[i];
            AbsGeometricObject obj = Global.OpenContext.GraphicObjContainer.GetNodeFromId(uniqueid);

            if (obj != null)
            {
                ReferenceObjectList.Add(obj.ToString());
            }
        }

        for (uint i = 0; i < AlignObjects.AlignObjectIds.Size; i++)
        {
            Guid uniqueid = AlignObjects.AlignObjectIds[i];
            AbsGeometricObject obj = Global.OpenContext.GraphicObjContainer.GetNodeFromId(uniqueid);

            if (obj != null)
            {
                AlignObjectList.Add(obj.ToString());
            }
        }

        UpdateMyCommandByForce();
    }

    // compute the position parameter on an extent box (0-1) for a given alignment type
    public double ComputeParameterFromAlignmentPositionType(AlignmentPositionType alignment)
    {
        // Any alignment value other than the three handled ones falls through with 0, the same as
        // Minimum.
        double result = 0;

        switch (alignment)
        {
            case AlignmentPositionType.Center:
                result = 0.5;
                break;
            case AlignmentPositionType.Minimum:
                result = 0.0;
                break;
            case AlignmentPositionType.Maximum:
                result = 1.0;
                break;
        }

        return result;
    }

    // compute a scale to match the size (length) of a box based on a selected match type
    public double ComputeScaleFromMatchSize(IwExtent3d refBBox, IwExtent3d alignBBox, MatchSizeType match)
    {
        // Only one diagonal component is compared. For example, with MatchX, a reference width of
        // 10 and an align width of 4, the scale is 2.5.
        IwVector3d refSize = refBBox.DiagonalVector;
        IwVector3d alignSize = alignBBox.DiagonalVector;

        double scale = 1.0;

        switch (match)
        {
            case MatchSizeType.MatchNone:
                scale = 1.0;
                break;

            case MatchSizeType.MatchX:
                // A width at or below 1e-12 keeps the scale at 1.0 and so avoids a division by
                // zero or a huge factor.
                if (alignSize.x > 1e-12)
                {
                    scale = refSize.x / alignSize.x;
                }

                break;

            case MatchSizeType.MatchY:
                if (alignSize.y > 1e-12)
                {
                    scale = refSize.y / alignSize.y;
                }

                break;

            case MatchSizeType.MatchZ:
                if (alignSize.z > 1e-12)
                {
                    scale = refSize.z / alignSize.z;
                }

                break;
        }

        return scale;
    }

    // compute the alignment position on a reference box
    public IwVector3d ComputePointFromBox(IwExtent3d bbox, AlignmentPositionType xAlign, AlignmentPositionType yAlign, AlignmentPositionType zAlign)
    {
        // Example: Center, Minimum and Maximum give box parameters (0.5, 0, 1), which are then
        // evaluated on the box.
        IwVector3d param = new IwVector3d(ComputeParameterFromAlignmentPositionType(xAlign),
                                                ComputeParameterFromAlignmentPositionType(yAlign),
                                                ComputeParameterFromAlignmentPositionType(zAlign));

                return bbox.Evaluate(param.x, param.y, param.z);
    }

    public override void UpdateMyCommandByForce()
    {
        Global.OpenContext.GraphicObjContainer.UpdatePartExtent();

        // With no align objects or no references there is nothing to measure, so the command keeps
        // its previous values.
        if (AlignObjects.AlignObjectIds.Size == 0 || AlignObjects.ReferenceObjectIds.Size == 0)
        {
            return;
        }

        // align object set can have multiple objects, compute a bounding box for all of them
        IwExtent3d alignSet = new IwExtent3d();
        // Init is called before any Union, so each set's box is built only from the objects listed
        // in it.
        alignSet.Init();

        // restore the align objects back to their un-aligned state
        AlignObjects.RestoreOriginalTransforms();

        if (Global.OpenContext.ActivePart is not null)
        {
            // Recomputed after the restore so that extents reflect the un-aligned positions.
            // Otherwise the last move would be measured and compounded.
            Global.OpenContext.ActivePart.RecomputeExtent();
        }

        for (uint i = 0; i < AlignObjects.AlignObjectIds.Size; i++)
        {
            Guid uniqueid = AlignObjects.AlignObjectIds[i];

            AbsGeometricObject obj = Global.OpenContext.GraphicObjContainer.GetNodeFromId(uniqueid);

            if (obj == null)
            {
                // A missing node stops the update; transforms have already been restored, but no
                // new values are written.
                return;
            }
            alignSet.Union(obj.WorldSpaceBoundingBox, ref alignSet);
        }

        // reference set can have multiple objects, compute a bounding box for all of them
        IwExtent3d refSet = new IwExtent3d();
        refSet.Init();

        for (uint i = 0; i < AlignObjects.ReferenceObjectIds.Size; i++)
        {
            Guid uniqueid = AlignObjects.ReferenceObjectIds[i];

            AbsGeometricObject obj = Global.OpenContext.GraphicObjContainer.GetNodeFromId(uniqueid);

            if (obj == null)
            {
                return;
            }
            refSet.Union(obj.WorldSpaceBoundingBox, ref refSet);
        }

        // compute a scale factor to make the align object size to reference object size
        double scale = ComputeScaleFromMatchSize(refSet, alignSet, MatchSize);
        // The scale is computed from the un-scaled boxes, so repeated updates do not multiply it.
        AlignObjects.Scale = scale;

        // compute the point that the align object will be aligned to on the reference object
        IwVector3d refPoint = ComputePointFromBox(refSet, RefXAlignment, RefYAlignment, RefZAlignment);
        IwVector3d objPoint = ComputePointFromBox(alignSet, ObjXAlignment, ObjYAlignment, ObjZAlignment);
        // The placement origin sits at the aligned set's anchor, and the moves below carry that
        // anchor onto the reference anchor.
        AlignObjects.CurrentPlacement = new IwAxis2Placement(objPoint);
        // Example: a reference point (5,0,0) and an object point (1,1,1) give moves of 4, -1 and
        // -1.
        AlignObjects.XMove = refPoint.x - objPoint.x;
        AlignObjects.YMove = refPoint.y - objPoint.y;
        AlignObjects.ZMove = refPoint.z - objPoint.z;

        // redisplay with new align objects matrix
        if (PreviewCommand)
        {
            // Without preview the values are kept, and EndMode sends them once when finishing.
            AlignObjects.Send();
        }

        Global.RepaintAllViews();
    }

    public override void EndMode(bool cancelCommand = false)
    {
        GlobalCore.UICallback.SetPropertyGridObject(null);

        if (cancelCommand)
        {
            // An edited command discards its edits and is rolled forward to reapply its stored
            // state. A new command is rolled back, the inputs are reselected and the command is
            // disposed.
            if (AlignObjects.AreEditingExistingCommand)
            {
                AlignObjects.CancelEditing();
                AlignObjects.RollForward();
            }
            else
            {
                AlignObjects.RollBack();
                Global.OpenContext.ObjectExec.ClearSelection();
                foreach (var obj in AlignObjects.Inputs)
                {
                    Global.OpenContext.ObjectExec.Select(obj as AbsGeometricObject, SelectAction.ClearSelectionListFirst);
                }
                // The picked align objects are not inputs, so RollBack leaves them unselectable.
                foreach (Guid id in AlignObjects.AlignObjectIds)
                {
                    AbsGeometricObject picked = Global.OpenContext.GraphicObjContainer.GetNodeFromId(id);
                    if (picked != null)
                        picked.IsNodeSelectable = true;
                }
                this.AlignObjects.Dispose();
            }
        }
        else // finish command
        {
            // With preview on, the command was already sent by the last update, so it is not sent
            // twice.
            if (PreviewCommand == false)
            {
                AlignObjects.Send();
            }

            AlignObjects.NotifyForward(Notification.InvalidateAll);

            AlignObjects.AcceptEditing();

            // Restores the input selection that the constructor turned off.
            this.SetInputObjectsSelection(true);

            Global.RepaintAllViews();
        }
    }

    public override void MouseDownInternal(int x, int y, bool rightClick)
    {
        if (Global.OpenContext == null)
        {
            return;
        }

        Global.ClearSelectionHits();

        IwTArray< AbsGeometricObject> selectableobjs = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);

        bool hit = false;

        var inputObjects = this.AlignObjects.GetInputGeometryObjects();

        foreach (AbsGeometricObject geomobj in selectableobjs)
        {
            // Only visible, selectable nodes that are not command inputs are tested. Pick records
            // hits, and the closest one is taken below.
            if (geomobj != null
                && !inputObjects.FindElement(geomobj, out _)
                && geomobj.IsNodeSelectable 
                && geomobj.Pick(x, y, geomobj))
            {
                hit = true;
            }
        }

        if (hit)
        {
            AbsGeometricObject aligneeObj = Global.GetClosestSelectionHit().hitNode; // pick first one
            aligneeObj.IsNodeSelectable = false;

            AlignObjects.AddAlignObject(aligneeObj);
            UpdateDialogBox();

            if (PreviewCommand)
            {
                // The preview is switched off and back on after the new object is added, so that
                // the shown result includes it.
                this.PreviewCommandOff();
                this.PreviewCommandOn();
            }
        }

        Global.RepaintAllViews();
        GlobalCore.UICallback.RepaintMainWindow();
    }
}
