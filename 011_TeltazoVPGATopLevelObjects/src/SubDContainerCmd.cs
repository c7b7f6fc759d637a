using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;
using System.ComponentModel;
using System.Linq;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Command to create a VPGASubDObject inside it and then render it.  This
    /// top level object contains a command that allows SubDContainerCmd to create result
    /// polyhedron objects inside itself and then render them.
    /// </summary>
    [Serializable()]
    [PersistedContract("psiw.vpgatoplevelobjects.subdcontainercmd", 1)]
    public class SubDContainerCmd : SubDToBrepCmd
    {
        #region Commmand Management
        /// <summary>
        /// Creates a vertexless one of these.
        /// </summary>
        public SubDContainerCmd () : base (null) {}

        /// <summary>
        /// Creates a one of these with the given parent node.
        /// </summary>
        /// <param name="parent"></param>
        public SubDContainerCmd(PartHistoryContainer parent) : base(parent)
        {
            // Creating the sub-D with this as its owner makes it the single child that SubDObject
            // returns.
            new VPGASubDObject(this);
        }

        /// <summary>
        /// Creates a one of these with the given parent node.
        /// </summary>
        /// <param name="parent"></param>
        public SubDContainerCmd(PartHistoryContainer parent, VPGASubDObject subD) : base (parent)
        {
            // The given sub-D becomes the single child that SubDObject looks up.
            AddChild(subD);
        }
        #endregion

        #region Overrides
        public override string GetTypeName()
        {
            return "Sub-D";
        }

        /// <summary>
        /// Returns the uri of the image for this node.
        /// </summary>
        /// <returns>The uri of the image for this node.</returns>
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_CreateBox_24.png");
        }

        public override bool IsSelfEditingCommand()
        {
            return true;
        }
        #endregion

        public VPGASubDObject SubDObject
        {
            // Expects exactly one sub-D child; the parameterless constructor creates none.
            get { return GetSingleChild<VPGASubDObject>(); }
        }

        /// <summary>
        /// Does not validate SubD.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public override void OnPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            // The geometry is flagged as edited and the build invalidated, but nothing is rebuilt
            // here; the rebuild happens on the next Evaluate.
            AbstractExecutive subDExec = SubDObject.SubDExec;

            subDExec.GeometryModifiedDuringEdit = true;
            Invalidate(ValidationTypes.Geometry);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Gets called when a command that returns true for an IsSelfEditingCommand 
        /// is right-clicked and 'Edit' selected.
        /// </summary>
        public override bool ShouldEditOnSelection()
        {
            return true;
        }

        /// <summary>
        /// Gets or sets whether or not this node is visible in the Solid History view
        /// and Object view.
        /// </summary>
        public override bool IsNodeVisible
        {
            get
            {
                return base.IsNodeVisible;
            }
            set
            {
                base.IsNodeVisible = value;
                // While the sub-D itself is being edited, its visibility follows this node and the
                // result stays hidden so only one of the two draws; otherwise the result follows
                // this node.
                if (Global.CurrentEditingObject != null && Global.CurrentEditingObject == SubDObject)
                {
                    SubDObject.IsNodeVisible = value;
                    if (value && ResultingGraphicObject != null) 
                        ResultingGraphicObject.IsNodeVisible = false;
                }
                else if (ResultingGraphicObject != null)
                {
                    ResultingGraphicObject.IsNodeVisible = value;

                    // We hide our subD as well as our resulting object for convenience
                    if (!value) SubDObject.IsNodeVisible = false;    
                }
            }
        }
        
        public override void Evaluate()
        {
            UpdateCommandIfInvalid();
        }

        public override void Render(Viewport viewport)
        {
            base.Render(viewport);
            // The sub-D is drawn on top of whatever the base draws, and only while it is marked
            // visible.
            if (SubDObject != null && SubDObject.IsNodeVisible) SubDObject.Render(viewport);
        }
        
        /// <summary>
        /// Updates the external references of this command based on the segmentation of the 
        /// cage mesh.
        /// </summary>
        public void UpdateExternalReferences(out bool areIdenticalBreps)
        {
            // This function was changed to return true if the breps are identical.  This is to 
            // keep us from invalidating the sub-d if the result really hasn't changed.  This
            // is particularly important for persisting purposes when we don't want to invalidate
            // the sub-D when its result hasn't changed.  This also works at edit time because we're
            // defensive about regenerating the sub-D even when a number of unchanged backward invalidations
            // occur.
            areIdenticalBreps = true;

            // Record the placement and separate out the scale and the rotation.
            IwAxis2Placement placement = SubDObject.NodePlacement;
            // The inverse is taken before anything is extracted, so the final step can bring the
            // whole gathered brep from global space back into the sub-D's local space in one
            // transform, with unit scale.
            IwAxis2Placement placement_inverted = placement.Invert();
            
            // Create a new brep...
            IwBrep brep = new IwBrep();

            // Use that same percent in calculating an absolute tolerance.  For brep
            // boolean operations to work, the brep needs knowledge of the tolerance.
            double resabs = SubDObject.LocalBoundingBox.DiagonalVector.Length() * 0.000001;
            brep.SetTolerance(resabs, false);

            ExternalSelectionsList points = GetExternalSelection(0);
            if (points != null)
            {
                // Get all the points attached to this command and largely considered to be 
                // the points sensitive to the shape of our result.
                foreach (IwSelectionGroup group in points.SelectionGroups)
                {
                    IwTArray<Tuple<IwCurve, IwSelectionAuxData, Guid>> extractedCurves = new IwTArray<Tuple<IwCurve, IwSelectionAuxData, Guid>>();
                    IwTArray<Tuple<IwVector3d, IwSelectionAuxData, Guid>> extractedPoints = new IwTArray<Tuple<IwVector3d, IwSelectionAuxData, Guid>>();
                    IwTArray<Tuple<IwFace, IwSelectionAuxData, Guid>> extractedFaces = new IwTArray<Tuple<IwFace, IwSelectionAuxData, Guid>>();
                    GraphNode groupOwner = Global.OpenContext.GetChildByGuid(group.TopLevelObjectUniqueGUID);
                    VPGASketchObject sketch = groupOwner as VPGASketchObject;
                    VPGABrepObject solid = groupOwner as VPGABrepObject;
                    if (sketch != null)
                    {
                        // We can take it as it is because it is a point.  
                        IwAxis2Placement sketchPlacement = sketch.NodePlacement;
                        IwVector3d sketchScale = sketch.NodeScale;
                        // Scale is forced to one here and restored after the curves are
                        // transformed, because the curves take the scale as a separate argument
                        // while the points pick it up from the placement in TransformPoint. If
                        // scale were left on the placement, the curves would be scaled twice.
                        sketchPlacement.Scale = new IwVector3d(1.0, 1.0, 1.0);

                        // However, the curves we extract it below.  The curves are current
                        // expressed in the domain of their parent.  So we express the points
                        // in global space so that we can have accurate locations (if we expressed
                        // them in global space before moving them to global space, we'd get a bad
                        // answer.
                        IwTArray<Tuple<IwSketchVertex, IwSelectionTag>> vertices = sketch.Sketch.GetSketchVerticesInSelectionGroup(group);
                        IwTArray<Tuple<IwSketchEdge, IwSelectionTag>> edges = sketch.Sketch.GetSketchEdgesInSelectionGroup(group);
                        IwTArray<Tuple<IwSketchFace, IwSelectionTag>> faces = sketch.Sketch.GetSketchFacesInSelectionGroup(group);

                        // Let's get all the objects that are in the selection.
                        if (vertices != null)
                        {
                            foreach (Tuple<IwSketchVertex, IwSelectionTag> tuple in vertices)
                            {
                                // Notice that the vertex is reported in the domain of the sketch.
                                // we must move that point to global space.
                                extractedPoints.Add(new Tuple<IwVector3d, IwSelectionAuxData, Guid>(tuple.Item1.Point, tuple.Item2.AuxillaryData, tuple.Item2.SelectionTagGuid));

                                // Let's take any curve owners attached to this vertex, and move them into global
                                // space.

                                // They should just be the first curve owner...
                                IwTArray<IwCurve> curves = tuple.Item1.GetCopiesOfCurves();
                                tuple.Item2.AddToCurveArrayWithGuids(curves, tuple.Item2.AuxillaryData, extractedCurves);
                            }
                        }
                        if (edges != null)
                        {
                            foreach (Tuple<IwSketchEdge, IwSelectionTag> tuple in edges)
                            {
                                // Edges can be composed of one curve, or many...
                                IwTArray<IwCurve> curves = tuple.Item1.GetCopiesOfCurves();
                                if (curves.Size > 0)
                                {
                                    IwCurve curve = curves.FirstElement;
                                    // The first curve carries the tag's own aux data and guid; the
                                    // rest go through AddToCurveArrayWithGuids. Edges that yield
                                    // no curves are skipped.
                                    curves.RemoveFirst();
                                    extractedCurves.Add(new Tuple<IwCurve, IwSelectionAuxData, Guid>(curve, tuple.Item2.AuxillaryData, tuple.Item2.SelectionTagGuid));

                                    // Let's take any curve owners attached to this point, and move them into global
                                    // space.
                                    tuple.Item2.AddToCurveArrayWithGuids(curves, tuple.Item2.AuxillaryData, extractedCurves);
                                }
                            }
                        }
                        if (faces != null)
                        {
                            foreach (Tuple<IwSketchFace, IwSelectionTag> tuple in faces)
                            {
                                IwTArray<IwCurve> curves = tuple.Item1.GetCopiesOfCurves();
                                if (curves.Size > 0)
                                {
                                    IwCurve curve = curves.FirstElement;
                                    curves.RemoveFirst();
                                    extractedCurves.Add(new Tuple<IwCurve, IwSelectionAuxData, Guid>(curve, tuple.Item2.AuxillaryData, tuple.Item2.SelectionTagGuid));

                                    // Let's take any curve owners attached to this point, and move them into global
                                    // space.
                                    tuple.Item2.AddToCurveArrayWithGuids(curves, tuple.Item2.AuxillaryData, extractedCurves);
                                }
                            }
                        }

                        // Now we move our extracted curves into place.
                        foreach (Tuple<IwCurve, IwSelectionAuxData, Guid> tuple in extractedCurves)  
                            tuple.Item1.Transform(sketchPlacement, sketchScale);

                        // We must set the scale back so that the sketchscale doesn't impact
                        // our polycore in local space.
                        sketchPlacement.Scale = sketchScale;

                        // And now we move our extract points into place.
                        for (int i = 0; i < extractedPoints.Size; i++)
                        {
                            IwVector3d newPoint = sketchPlacement.TransformPoint(extractedPoints[i].Item1);
                            extractedPoints[i] = new Tuple<IwVector3d, IwSelectionAuxData, Guid>(newPoint, extractedPoints[i].Item2, extractedPoints[i].Item3);
                        }

                        // Now we need to create brep shell vertices that are coincident in space.
                        IwShell shell;
                        IwVertex vertex;
                        // Every point becomes an isolated vertex in the infinite region; any point
                        // at all marks the brep as changed.
                        foreach (Tuple<IwVector3d, IwSelectionAuxData, Guid> tuple in extractedPoints)
                        {
                            brep.MakeShellVertex(brep.InfiniteRegion, tuple.Item1, out shell, out vertex);
                            areIdenticalBreps = false;
                        }
                        
                        // And then we place brep wire edges back there near those points.
                        IwEdge edge;
                        foreach (Tuple<IwCurve, IwSelectionAuxData, Guid> tuple in extractedCurves)
                        {
                            brep.CreateWireEdgeFromCurve(tuple.Item1, tuple.Item1.NaturalInterval, out edge);
                            areIdenticalBreps = false;
                        }
                    }
                    
                    // Solids
                    if (solid != null)
                    {
                        // We use the placement of the solid
                        IwAxis2Placement solidPlacement = solid.NodePlacement;
                        IwVector3d solidScale = solid.NodeScale;
                        // Same scale handling as for sketches: the curves get scale separately,
                        // the points get it through the restored placement.
                        solidPlacement.Scale = new IwVector3d(1.0, 1.0, 1.0);

                        IwTArray<Tuple<IwVertex, IwSelectionTag>> vertices = solid.Brep.GetVerticesInSelectionGroup(group);
                        IwTArray<Tuple<IwEdge, IwSelectionTag>> edges = solid.Brep.GetEdgesInSelectionGroup(group);
                        IwTArray<Tuple<IwFace, IwSelectionTag>> faces = solid.Brep.GetFacesInSelectionGroup(group);

                        // Let's get all the objects that are in the selection.
                        if (vertices != null)
                        {
                            foreach (Tuple<IwVertex, IwSelectionTag> tuple in vertices)
                            {
                                // Notice that the vertex is reported in the domain of the solid.
                                // we must move that point to global space.
                                extractedPoints.Add(new Tuple<IwVector3d, IwSelectionAuxData, Guid>(tuple.Item1.Point, tuple.Item2.AuxillaryData, tuple.Item2.SelectionTagGuid));
                            }
                        }

                        // For now, I don't really have an option but to make a wire edge out of a brep edge.
                        if (edges != null)
                        {
                            foreach (Tuple<IwEdge, IwSelectionTag> tuple in edges)
                            {
                                // brep edges each have 1 curve.
                                IwCurve curve;
                                tuple.Item1.Curve.Copy(out curve);
                                IwExtent1d edgeInterval = tuple.Item1.Interval;
                                // The copied curve is cut back to the edge's interval so the wire
                                // edge covers only the used part of the underlying curve.
                                curve.Trim(ref edgeInterval);
                                extractedCurves.Add(new Tuple<IwCurve, IwSelectionAuxData, Guid>(curve, tuple.Item2.AuxillaryData, tuple.Item2.SelectionTagGuid));
                            }
                        }

                        // Now we move our extracted curves into place.
                        foreach (Tuple<IwCurve, IwSelectionAuxData, Guid> tuple in extractedCurves)
                            tuple.Item1.Transform(solidPlacement, solidScale);

                        // We must set the scale back so that the sketchscale doesn't impact
                        // our polycore in local space.
                        solidPlacement.Scale = solidScale;

                        // And now we move our extract points into place.
                        for (int i = 0; i < extractedPoints.Size; i++)
                        {
                            IwVector3d newPoint = solidPlacement.TransformPoint(extractedPoints[i].Item1);
                            extractedPoints[i] = new Tuple<IwVector3d, IwSelectionAuxData, Guid>(newPoint, extractedPoints[i].Item2, extractedPoints[i].Item3);
                        }

                        // If faces are selected, we copy them into our brep before the vertices and wire edges.
                        if (faces != null)
                        {
                            // First we're going to put in a set of faces...
                            IwBrep faceBrep = new IwBrep();
                            IwBrep brepSource = solid.Brep;
                            // The face brep gets the same absolute tolerance, one millionth of the
                            // sub-D's local bounding-box diagonal; a diagonal of 100 gives 0.0001.
                            faceBrep.SetTolerance(resabs, false);
                            IwTArray<IwFace> facesToCopy = new IwTArray<IwFace>();

                            foreach (Tuple<IwFace, IwSelectionTag> tuple in faces)
                            {
                                IwFace f = tuple.Item1;
                                facesToCopy.Add(f);
                            }

                            // An empty face selection leaves the brep and the identical flag
                            // unchanged.
                            if (facesToCopy.Size > 0)
                            {
                                brepSource.CopyFaces(facesToCopy, faceBrep, null);
                                // Faces are copied out in the solid's own space and then moved to
                                // global space with the full scale before merging.
                                faceBrep.Transform(solidPlacement, solidScale);
                                brep.MergeBrep(faceBrep, IwMergeOperationType.CombineOnly, 0, false);
                                faceBrep.Dispose();
                                areIdenticalBreps = false;
                            }
                        }

                        // Now we need to create brep shell vertices that are coincident in space.
                        IwShell shell;
                        IwVertex vertex;
                        // Only this group's vertices and curves are added; earlier groups added
                        // their own.
                        foreach (Tuple<IwVector3d, IwSelectionAuxData, Guid> tuple in extractedPoints)
                        {
                            brep.MakeShellVertex(brep.InfiniteRegion, tuple.Item1, out shell, out vertex);
                            areIdenticalBreps = false;
                        }

                        // And then we leave in wire edges.
                        IwEdge edge;
                        foreach (Tuple<IwCurve, IwSelectionAuxData, Guid> tuple in extractedCurves)
                        {
                            brep.CreateWireEdgeFromCurve(tuple.Item1, tuple.Item1.NaturalInterval, out edge);
                            areIdenticalBreps = false;
                        }
                    }
            
                }
            }

            ExternalSelectionsList curves2 = GetExternalSelection(1);
            if (curves2 != null)
            {
                // If we have points in the selection group, we create a special point that
                // is hooked to us.
                foreach (IwSelectionGroup group in curves2.SelectionGroups)
                {
                    // The cast result is used with no null check, so each group in selection 1 has
                    // to resolve to an AbsGeometricObject.
                    AbsGeometricObject owner = Global.OpenContext.GetChildByGuid(group.TopLevelObjectUniqueGUID) as AbsGeometricObject;
                    IwAxis2Placement sketchPlacement = owner.NodePlacement;
                    IwVector3d sketchScale = owner.NodeScale;
                    sketchPlacement.Scale = new IwVector3d(1.0, 1.0, 1.0);
                    
                    VPGABrepObject solid = owner as VPGABrepObject;
                    VPGASketchObject sketch = owner as VPGASketchObject;
                    if (solid != null)
                    {
                        // We use Brep.
                        IwBrep solidBrep = new IwBrep(solid.Brep);
                        solidBrep.Transform(sketchPlacement, sketchScale);
                        brep.MergeBrep(solidBrep, IwMergeOperationType.CombineOnly, 0, false);
                        solidBrep.Dispose();
                        areIdenticalBreps = false;
                    }

                    // AND WE USE A WIRE EDGE FOR THE SKETCH AND THE CURVES OBJECT
                    if (sketch != null)
                    {
                        // Only the visible curves of the sketch become wire edges; each is moved
                        // into global space before its edge is made.
                        IwTArray<IwCurve> curvesTransformed = sketch.Sketch.GetVisibleCurves();
                        foreach (IwCurve curve in curvesTransformed)
                            curve.Transform(sketchPlacement, sketchScale);

                        IwEdge edge;
                        foreach (IwCurve curve in curvesTransformed)
                        {
                            brep.CreateWireEdgeFromCurve(curve, curve.NaturalInterval, out edge);
                            areIdenticalBreps = false;
                        }
                    }
                }
            }

            // Now we move our brep back into our local space
            brep.Transform(placement_inverted, new IwVector3d(1.0, 1.0, 1.0));

            VPGABrepObject brobj = SubDObject.ConstraintBrepObject;
            // When the freshly built brep matches the existing constraint it is dropped and the
            // method reports identical, even if vertices or edges were added above; this keeps
            // repeated backward invalidations from regenerating the sub-D.
            if (brobj != null && brobj.Brep != null && brobj.Brep.AreIdenticalBreps(brep))
            {
                brep.Dispose();
                areIdenticalBreps = true;
            }

            // A brep matching the current constraint is never re-sent, so an unchanged result
            // leaves the sub-D untouched; only a changed brep replaces the constraint, and one
            // with no vertices clears it by passing null.
            if (!areIdenticalBreps)
            {
                // If the brep has no geometry, we assume there is no constraint
                if (brep.GetVertices().Size == 0)
                {
                    brep.Dispose();
                    brep = null; 
                }
                SubDObject.SetConstraintBrep(brep);
            }
        }

        /// <summary>
        /// Determines, based on the command parameter set, whether or not this
        /// command should be updated.  If one of the parameters has changed
        /// and this command has not been updated in the meantime, then it
        /// should be.
        /// </summary>
        public override void UpdateCommandIfInvalid()
        {
            // If the solid we're constraining to is modified, we must expect
            // our subD to change.  If our subD changes, our constraint must 
            // change.  So we invalidate.  We also invalidate when our point
            // group changes, or our sketch group changes.

            // If our subD has actual solid geometry, we need the transfer placement
            // from that node to incoporate in our init placement and thus placements
            // will be continuous between the faces of the two objects.
            AbsGeometricObject ago = GetNamedInput("NodePlacementTransfer") as AbsGeometricObject;
            // The placement is copied from the transfer input before the constraint is built, so
            // the inverse placement used for it is current.
            if (ago != null)
                SubDObject.NodePlacement = ago.NodePlacement;

            bool areIdenticalBreps;
            // Building the constraint brep comes before the build-validity check, so a changed
            // constraint can invalidate the custom data even when the build is already valid.
            UpdateExternalReferences(out areIdenticalBreps);

            // Custom Data Validity Types
            if (!areIdenticalBreps) Invalidate(ValidationTypes.None | ValidationTypes.None);

            if (!IsValid(ValidationTypes.Geometry))
            {
                // With updates disabled the command stays invalid and is not validated, so it will
                // try again on the next evaluation.
                if (DisableCommandUpdateMethod) return; // We will not update our parameters.

                // We must propagate our invalidation forward.  After we do that, we explicitly
                // invalidate our SubDObject.  We then evaluate it and validate it (because we're
                // just going to rely on it to persist it's own data and we don't want to bust the
                // Global.FileVersion every time we open a Solid.)
                InvalidateForward(ValidationTypes.Geometry);
                // Invalidate, evaluate, then validate: the sub-D is rebuilt now and marked valid,
                // so it persists its own data and does not need rebuilding on every open.
                SubDObject.Invalidate(ValidationTypes.Geometry);
                SubDObject.Evaluate();
                SubDObject.Validate(ValidationTypes.Geometry);

                // We only call this if we've got a valid SubD control mesh.
                if (SubDObject.SubDExec.ControlMesh.GetNumberPolyFaces() > 0)
                    PublicExecuteInternal();

                Validate(ValidationTypes.Geometry);
            }
        }
    }
}
