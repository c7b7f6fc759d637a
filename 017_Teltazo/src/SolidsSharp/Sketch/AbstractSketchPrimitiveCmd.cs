/*
 * Defines sketch commands that act on a primitive found in the sketch by its stored PrimitiveID,
 * so PrimitiveID must be set before execute or undo can find anything. The primitive command base
 * can explode a primitive into standalone curves and return them as an edge selection. The edit
 * base writes the sketch to the undo stream and then pushes the command's parameters into the
 * primitive. Its undo restores from that stream or from a saved copy of the primitive's data. The
 * text commands add text parameters kept in a keyed value store. Create either updates an existing
 * text primitive with the recorded ID or builds a new one from two vertex infos and records its
 * ID.
 */
using System;
using System.Xml.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    /// <summary>
    /// Base for commands tied to one sketch primitive by ID; its three properties are persisted as
    /// fields 1 to 3 of this contract.
    /// </summary>
    [Serializable]
        [Teltazo.SolidsSharp.Core.Persistence.PersistedContractAttribute("psiw.solidsharp.sketch.abstractsketchprimitivecmd", 1)]
        public abstract class AbstractSketchPrimitiveCmd : AbstractSketchSubObjectCmd
        {
        /// <summary>
        /// Returns the ID of the primitive that created this command
        /// </summary>
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedFieldAttribute(1)]
        public int PrimitiveID { get; set; }

        /// <summary>
        /// Explode to curves property.  All Primitives are or can be exploded into separate curves.
        /// </summary>
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedFieldAttribute(2)]
        public virtual bool ExplodeToCurves { get; set; }


        /// <summary>
        /// Dependent Curves property.  This property allows the primitives to have separate curves as children curves.
        /// </summary>
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedFieldAttribute(3)]
        public virtual bool CreateDependentCurves { get; set; }


        public AbstractSketchPrimitiveCmd(SketchExecutive executive)
            : base(executive) { }
        /// <summary>
        /// The prim argument is not stored; derived constructors set PrimitiveID themselves, and
        /// until then it stays at the int default of zero.
        /// </summary>
        public AbstractSketchPrimitiveCmd(SketchExecutive executive, IwSketchPrimitive prim) : base(executive)
        {
        }

        /// <summary>
        /// Undo removes the primitive this command produced. If no primitive has the recorded ID,
        /// GetPrimitiveFromID gives null and undo does nothing but still returns None.
        /// </summary>
        protected override Teltazo.SolidsSharp.Core.GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            var prim = SketchExec.Sketch.GetPrimitiveFromID(PrimitiveID);
            prim?.Dispose();

            return Teltazo.SolidsSharp.Core.GeomOperationTypes.None;
        }

        /// <summary>
        /// Explode the primitive into separate curves.
        /// </summary>
        public virtual void ExplodeToCurvesNow(IwSketchPrimitive prim, IwTArray<IwSketchEdge> edgesCreated)
        {
                // Captured before the primitive is changed or disposed, because the offset branch
                // reads these reference edges' vertices after the primitive is gone.
                var originalEdges = new IwTArray<IwSketchEdge>(prim.InputReferenceEdges);

            // Cleared first so the caller's array ends up holding only the edges from this call.
            edgesCreated.ReSet();
            // Dependent curves are forced on and rebuilt so OutputDependentEdges is filled even
            // when the primitive was made without them.
            prim.CreateDependentCurves = true;
            prim.UpdateCurves();
            var edgesToReturn = prim.OutputDependentEdges;

            // With no dependent edges nothing is exploded: the primitive survives and edgesCreated
            // stays empty.
            if (edgesToReturn.Size > 0)
            {
                 // Absolute tolerance shared by the vertex-merge test and the tangency tests
                 // below.
                 var tol = 1.0e-12;
                 // For rectangles, and for triangles with more than two output edges, the first
                 // two output edges are disposed and the rest kept. For example, 6 output edges
                 // leave indices 2 to 5, so 4 edges are returned.
                 if (prim.PrimitiveType == IwSketchPrimitiveType.Rectangle || (prim.PrimitiveType == IwSketchPrimitiveType.Triangle && edgesToReturn.Size > 2))
                 {   
                     edgesToReturn[0].Dispose();
                     edgesToReturn[1].Dispose();

                     for (int j = 2; j < edgesToReturn.Size; j++)
                     {
                         // Each kept edge is unlinked from the primitive before the primitive is
                         // disposed, so it is no longer one of its output dependents at that
                         // point.
                         prim.UnlinkObjects(edgesToReturn[j], IwObjectRelationType.OutputDependent);
                         edgesCreated.Add(edgesToReturn[j]);
                     }

                     prim.Dispose();
                 }
                 else if (prim.PrimitiveType != IwSketchPrimitiveType.OffsetCurvePrimitive)
                 {
                     // Every primitive type other than rectangle,
                     // triangle-with-more-than-two-edges and offset curve keeps all of its output
                     // edges.
                     for (int j = 0; j < edgesToReturn.Size; j++)
                     {
                         prim.UnlinkObjects(edgesToReturn[j], IwObjectRelationType.OutputDependent);

                         edgesCreated.Add(edgesToReturn[j]);
                     }

                     prim.Dispose();
                 }
                 else
                 {
                     var primOffset = (prim as IwOffsetCurvePrimitive).OffsetDistance;

                     for (int j = 0; j < edgesToReturn.Size; j++)
                     {
                         prim.UnlinkObjects(edgesToReturn[j], IwObjectRelationType.OutputDependent);

                         edgesCreated.Add(edgesToReturn[j]);
                     }

                     prim.Dispose();

                     // Offset primitives need extra work after the detach: the new edges are
                     // joined to the vertices of the curves the offset was built from. Append adds
                     // each reference edge's whole vertex list.
                     var origVertices = new IwTArray<IwSketchVertex>();

                     foreach (var edge in originalEdges)
                     {
                         var vertices = edge.Vertices;
                         origVertices.Append(vertices);
                     }

                     var sketch = this.SketchExec.Sketch;

                     foreach (var edge in edgesCreated)
                     {
                         foreach (var vertex in edge.Vertices)
                         {
                             // A vertex may already be disposed by an earlier merge in this pass,
                             // so it is skipped.
                             if (!vertex.IsDisposed)
                             {
                                 foreach (var newVertex in origVertices)
                                 {
                                     // Skips the case where the new edge already shares this exact
                                     // vertex object with a reference edge.
                                     if (newVertex != vertex)
                                     {
                                         var p = vertex.Point;
                                         var dist = p.DistanceBetween(newVertex.Point);

                                         // Only the first original vertex within tolerance is
                                         // merged. The loop then breaks, because the current
                                         // vertex has been merged and must not be compared again.
                                         if (dist < tol)
                                         {
                                             var mergeVertex = new IwTArray<IwSketchVertex>();
                                             mergeVertex.Add(newVertex);
                                             mergeVertex.Add(vertex);

                                             sketch.MergeVertices(mergeVertex);
                                             break;
                                         }
                                     }
                                 }
                             }
                         }
                     }

                     // Second pass over the new edges: a vertex joining exactly two edges gets a
                     // tangent constraint when the geometry there is tangent within tol.
                     foreach (var edge in edgesCreated)
                     {
                         foreach (var vertex in edge.Vertices)
                         {
                             var edgeswithVertex = vertex.Edges;
                             var doCoincidentConstMake = false;

                             // End vertices with one edge and junctions with three or more are
                             // left without a constraint.
                             if (edgeswithVertex.Size == 2)
                             {
                                 // Of the two edges at the vertex, pick the one that is not the
                                 // current edge.
                                 var anotherEdge = edgeswithVertex.FirstElement;

                                 if (anotherEdge == edge)
                                     anotherEdge = edgeswithVertex.LastElement;

                                 // Two circles or arcs: v1 and v2 point from each centre to the
                                 // shared vertex. A negative dot product means the centres lie on
                                 // opposite sides of it, which is external tangency, so the centre
                                 // distance must equal the sum of the radii. Otherwise the centres
                                 // are on the same side, which is internal tangency, and the
                                 // centre distance must equal the difference. For example, radii 3
                                 // and 5: opposite sides with centres 8 apart is tangent; same
                                 // side with centres 2 apart is tangent.
                                 if (anotherEdge.IsCircleOrArc && edge.IsCircleOrArc)
                                 {
                                     var rad1 = Math.Abs(anotherEdge.RadiusOfCirOrArc - edge.RadiusOfCirOrArc);
                                     var cent2 = edge.CenterOfCircleOrArc;
                                     var v1 = vertex.Point - cent2;
                                     var cent1 = anotherEdge.CenterOfCircleOrArc;
                                     var v2 = vertex.Point - cent1;
                                     var centerDist = cent2.DistanceBetween(cent1);

                                     if (v1.Dot(v2) < 0.0)
                                     {
                                         var radSum = anotherEdge.RadiusOfCirOrArc + edge.RadiusOfCirOrArc;

                                         if (Math.Abs(centerDist - radSum) < tol)
                                             doCoincidentConstMake = true;
                                     }
                                     else if (Math.Abs(centerDist - rad1) < tol)
                                         doCoincidentConstMake = true;
                                 }
                                 else
                                 {
                                     // Line with circle or arc: tangent when the arc centre lies
                                     // one radius from the line. For example, the line through
                                     // (0,0) and (4,0) with centre (2,3) and radius 3 gives
                                     // closest point (2,0), distance 3, so it is tangent. Two
                                     // lines leave lineEdge null and get no constraint.
                                     IwSketchLineEdge lineEdge = null;
                                     IwSketchEdge circOrArc = null;

                                     if (anotherEdge.IsLine && edge.IsCircleOrArc)
                                     {
                                         lineEdge = anotherEdge as IwSketchLineEdge;
                                         circOrArc = edge;
                                     }
                                     else if (anotherEdge.IsCircleOrArc && edge.IsLine)
                                     {
                                         lineEdge = edge as IwSketchLineEdge;
                                         circOrArc = anotherEdge;
                                     }

                                     if (lineEdge != null)
                                     {
                                         var sp = lineEdge.StartPoint;
                                         var v = lineEdge.EndPoint - lineEdge.StartPoint;
                                         var cp = circOrArc.CenterOfCircleOrArc;
                                         // Closest point to the centre on the line given by the
                                         // start point and the start-to-end direction.
                                         var closestPoint = IwGeometryUtilities.LineClosestPoint(sp, v, cp);

                                         var dist = closestPoint.DistanceBetween(cp);
                                         var radius = circOrArc.RadiusOfCirOrArc;

                                         if (Math.Abs(dist - radius) < tol)
                                             doCoincidentConstMake = true;
                                     }
                                 }

                                 if (doCoincidentConstMake)
                                 {
                                     // The constraint is built from the sketch and the vertex, and
                                     // the new object is not kept here.
                                     new IwSketchConstraint(IwConstraintType.Tangent, sketch, vertex);
                                 }
                             }
                         }
                     }
                 }
            }
        }

        /// <summary>
        /// Explode the primitive and populate the GeomCommandExecutionResult.  Calling this function will set the results to be a Selection of the curves created.
        /// </summary>
        public GeomCommandExecutionResult ExplodeAndCreateResult(IwSketchPrimitive primitive)
        {
            // Runs the explode, then wraps every created edge in a new edge selection on a
            // Topology result. If nothing exploded, the selection is empty.
            IwTArray<IwSketchEdge> createdEdges = new IwTArray<IwSketchEdge>();

            ExplodeToCurvesNow(primitive, createdEdges);

            var toBeReturned = new GeomCommandExecutionResult(Teltazo.SolidsSharp.Core.GeomOperationTypes.Topology);

            // The created selection is cast with as, so its type from CreateSelection for the Edge
            // topology type is relied on.
            var edgeSelection = AbstractSketchSelection.CreateSelection(this.SketchExec, TopologyType.Edge) as SketchEdgeSelection;

            foreach (var edge in createdEdges)
                edgeSelection.Add(edge);

            toBeReturned.NewSelection = edgeSelection;

            return toBeReturned;
        }
    }
    /// <summary>
    /// Base for commands that edit a primitive that already exists. Undo prefers the recorded
    /// sketch stream and falls back to the saved primitive data.
    /// </summary>
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContractAttribute("psiw.solidsharp.sketch.abstracteditsketchcmd", 1)]
    public abstract class AbstractEditSketchCmd : AbstractSketchPrimitiveCmd
        {
            
        /// <summary>
        /// Copy of the primitive's data taken by a derived constructor; it is used by undo when no
        /// undo stream exists.
        /// </summary>
        [Teltazo.SolidsSharp.Core.Persistence.PersistedFieldAttribute(1)]
        protected Teltazo.SolidsSharp.Core.IwDataBaseObject SavedPrimitiveValues;


            public AbstractEditSketchCmd(SketchExecutive executive) : base(executive) { }
            /// <summary>
            /// As in the base, prim is not used here.
            /// </summary>
            public AbstractEditSketchCmd(SketchExecutive executive, IwSketchPrimitive prim) : base(executive) { }
        /// <summary>
        /// If the primitive is gone, execution stops with Error before anything is recorded. The
        /// sketch is written to the undo stream before UpdateCommandIfInvalid pushes the new
        /// values, so undo restores the state from before the edit.
        /// </summary>
        protected override Teltazo.SolidsSharp.Core.GeomCommandExecutionResult ExecuteInternal()
        {
            var prim = SketchExec.Sketch.GetPrimitiveFromID(PrimitiveID);

            if (prim == null)
                return new GeomCommandExecutionResult( Teltazo.SolidsSharp.Core.GeomOperationTypes.Error);


            WriteSketchToUndoStream(SketchExec.Sketch);

            UpdateCommandIfInvalid();

            return new GeomCommandExecutionResult( Teltazo.SolidsSharp.Core.GeomOperationTypes.Topology);
        }

        /// <summary>
        /// The undo stream, when present, restores the whole sketch and returns at once. Otherwise
        /// the saved values are copied back into the primitive.
        /// </summary>
        protected override Teltazo.SolidsSharp.Core.GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            var sk = SketchExec.Sketch;
            var prim = sk.GetPrimitiveFromID(PrimitiveID);

            if (UndoMemStream != null)
            {
                UpdateSketchFromUndoStream(sk);
                return Teltazo.SolidsSharp.Core.GeomOperationTypes.None;
            }
            else if (this.SavedPrimitiveValues != null)
            {
                prim.CopyDataFrom(this.SavedPrimitiveValues);
            }

            return Teltazo.SolidsSharp.Core.GeomOperationTypes.None;
        }
    }
    /// <summary>
    /// Edits a text-string primitive. Its parameters live in a keyed value store via GetValue and
    /// SetValue, not in backing fields.
    /// </summary>
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContractAttribute("psiw.solidsharp.sketch.editsketchtextcmd", 1)]
    public class EditSketchTextCmd : AbstractEditSketchCmd
    {

        
        /// <summary>
        /// The character string of the text
        /// </summary>
        [Teltazo.SolidsSharp.Core.ParamAttribute(Title = "TextString", Default = "Text")]
        [Teltazo.SolidsSharp.Core.DialogDefaultable]
        public string TextString { get { return GetValue<string>("TextString"); } set { SetValue("TextString", value, true); } }

        /// <summary>
        /// The font of the text
        /// </summary>
        [Teltazo.SolidsSharp.Core.ParamAttribute(Title = "TextFont", Default = "Ariel")]
        [Teltazo.SolidsSharp.Core.DialogDefaultable]
        public string TextFont { get { return GetValue<string>("TextFont"); } set { SetValue("TextFont", value, true); } }

        /// <summary>
        /// The style flags of the text
        /// </summary>
        [Teltazo.SolidsSharp.Core.ParamAttribute(Title = "TextStyleFlag", Default = 0)]
        [Teltazo.SolidsSharp.Core.DialogDefaultable]
        public int TextStyleFlag { get { return GetValue<int>("TextStyleFlag"); } set { SetValue("TextStyleFlag", value, true); } }

        /// <summary>
        /// This value will scale the primitive height as a percentage with respect to the height value setting
        /// scaleFactor = 1.0 means normal sized primitive
        /// scaleFactor = 0.5 means half sized primitive
        /// </summary>
        [Teltazo.SolidsSharp.Core.ParamAttribute(Title = "ScaleFactor", Default = 1.0, Min = 0.001, Inc = 0.1)]
        [Teltazo.SolidsSharp.Core.DialogDefaultable]
        public double ScaleFactor { get { return GetValue<double>("ScaleFactor"); } set { SetValue("ScaleFactor", value, true); } }

        /// <summary>
        /// The height property.  This will change the height at which the text is created.
        /// </summary>
        [DistanceParam(Teltazo.SolidsSharp.Core.DistanceUnits.Relative, Title = "TextHeight", Default = 10.0, Inc = 1.0)]
        [DialogDefaultable]
        public Distance TextHeight { get { return GetValue<Distance>("TextHeight"); } set { SetValue("TextHeight", value, true); } }

        /// <summary>
        /// This value will create the textstring primitive using dependent curves which will return as output
        /// </summary>
        [Teltazo.SolidsSharp.Core.ParamAttribute(Title = "Create Dependent Curves", Default = false)]
        [Teltazo.SolidsSharp.Core.DialogDefaultable]
        public override bool CreateDependentCurves { get { return GetValue<bool>("CreateDependentCurves"); } set { SetValue("CreateDependentCurves", value, true); } }


        /// <summary>
        /// This function will explode the primitive into a series of curves which will be selected once the command is complete.  
        /// Once a primitive is exploded into curves, the parent primitive is destroyed.  To cancel this function use undo.
        /// </summary>
        [Teltazo.SolidsSharp.Core.ParamAttribute(Title = "Explode To Curves", Default = false)]
        [Teltazo.SolidsSharp.Core.DialogDefaultable]
        public override bool ExplodeToCurves
        {
            // This override keeps ExplodeToCurves in the value store under its own key, so this
            // class does not use the base's persisted auto-property field.
            get
            {
                return GetValue<bool>("ExplodeToCurves");
            }
            set
            {
                SetValue("ExplodeToCurves", value, true);
            }
        }

            public EditSketchTextCmd(SketchExecutive executive) : base(executive) { }
            /// <summary>
            /// A null prim returns early, leaving PrimitiveID at zero and the parameters at their
            /// defaults. CreateSketchTextCmd always passes null here.
            /// </summary>
            public EditSketchTextCmd(SketchExecutive executive, IwTextStringPrimitive prim) : base(executive)
        {
                if (prim == null)
                    return;

                PrimitiveID = prim.UniqueId;
                // The full data copy serves undo; the property copies below seed the dialog
                // parameters from the current primitive.
                this.SavedPrimitiveValues = new IwDataBaseObject();

                this.SavedPrimitiveValues.CopyDataFrom(prim);

                this.TextString = prim.TextString;
                this.TextFont = prim.TextFont;
                this.TextStyleFlag = prim.TextStyleFlag;
                // The primitive's plain height is wrapped as a Relative distance;
                // UpdateRecordedSketchCommand converts it back with DistanceInUnits.
                this.TextHeight = new Distance(Teltazo.SolidsSharp.Core.DistanceUnits.Relative, prim.TextHeight);
                this.ScaleFactor = prim.TextScale;
                this.CreateDependentCurves = prim.CreateDependentCurves;
        }
        public override string GetTypeName()
        {
            return "Edit Text";
        }
        public override Uri GetURI()
        {
            return new Uri(CreateSketchTextCmd.GetURI24Resource());
        }
        /// <summary>
        /// Without a BeginOperation hook the update runs directly. Otherwise it is passed as a
        /// callback to SketchCommandDiagnostics.Update.
        /// </summary>
        public override void UpdateCommandIfInvalid()
        {
            if (SketchCommandDiagnostics.BeginOperation == null)
                UpdateRecordedSketchCommand();
            else
                SketchCommandDiagnostics.Update(this, UpdateRecordedSketchCommand);
        }

        /// <summary>
        /// Pushes every parameter into the primitive and rebuilds its curves. If the ID no longer
        /// names a text primitive, nothing happens.
        /// </summary>
        private void UpdateRecordedSketchCommand()
            {

                var prim = SketchExec.Sketch.GetPrimitiveFromID(PrimitiveID);

            if (prim is IwTextStringPrimitive primitive)
            {
                primitive.TextString = TextString;
                    primitive.TextFont = TextFont;
                    primitive.TextStyleFlag = TextStyleFlag;
                    primitive.TextHeight = TextHeight.DistanceInUnits;
                    primitive.TextScale = ScaleFactor;
                    primitive.CreateDependentCurves = this.CreateDependentCurves;
                    primitive.UpdateCurves();
                }
            }

        /// <summary>
        /// The base handles the missing-primitive error, the undo recording and the update.
        /// Exploding happens only when the primitive still exists as text, so an Error result from
        /// the base passes through unchanged.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            var result = base.ExecuteInternal();

            if (ExplodeToCurves && SketchExec.Sketch.GetPrimitiveFromID(PrimitiveID) is IwTextStringPrimitive textPrim)
                return ExplodeAndCreateResult(textPrim);

            return result;
        }
    }
    /// <summary>
    /// Creates a text primitive from two placed points, or updates the one it already created.
    /// </summary>
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContractAttribute("psiw.solidsharp.sketch.createsketchtextcmd", 1)]
    public class CreateSketchTextCmd : EditSketchTextCmd
    {


        /// <summary>
        /// The vertex info property.  This property is set internally and can not be adjusted by the user
        /// </summary>
        [Teltazo.SolidsSharp.Core.Persistence.PersistedFieldAttribute(1)]
        private IwTArray<IwSketchVertexCreationInfo> m_vertexInfos = new IwTArray<IwSketchVertexCreationInfo>();
        public IwTArray<IwSketchVertexCreationInfo> VertexInfos { get { return m_vertexInfos; } set { m_vertexInfos = value; } }


        public static string GetToolTip()
        {
            return "Insert text of a given font into the sketch";
        }
        public static string GetCommandName()
        {
            return "Text";
        }
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/insert_text_32.png";
        }
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/insert_text_32.png";
        }


        /// <summary>
        /// Passing null makes the edit constructor return at once, so no primitive snapshot is
        /// taken.
        /// </summary>
        public CreateSketchTextCmd(SketchExecutive executive) : base(executive, null) { }
        public CreateSketchTextCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> vertexInfos)
            : base(executive, null)
        {
            // Stored as a new array built from the caller's array.
            VertexInfos = new IwTArray<IwSketchVertexCreationInfo>(vertexInfos);
        }
        public override string GetTypeName()
        {
            return GetCommandName();
        }
        public override Uri GetURI()
        {
            return new Uri(GetURI32Resource());
        }


        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // A null string cannot make text, so execution asserts and returns Error before
            // touching the sketch.
            if (TextString == null)
            {
                    IwAssert.Fails();
                    return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                }

            var sketch = SketchExec.Sketch;
            var primOrig = sketch.GetPrimitiveFromID(PrimitiveID);

            // When a text primitive already has the recorded ID, it is updated in place instead of
            // a second one being created.
            if (primOrig != null && primOrig is IwTextStringPrimitive)
            {
                var prim = primOrig as IwTextStringPrimitive;
                prim.TextString = TextString;
                prim.TextFont = TextFont;
                prim.TextHeight = TextHeight.DistanceInUnits;
                prim.TextStyleFlag = TextStyleFlag;
                prim.TextScale = ScaleFactor;
                // Spacing is always reset to zero on this path, as it is in the constructor call
                // for new text.
                prim.TextSpacing = 0.0;
                prim.CreateDependentCurves = CreateDependentCurves;
                var dimensions = prim.OutputDependentDimensions;

                // The first output dimension is kept equal to the new height.
                if (dimensions.Size > 0)  //must always have one dimension - this is just a safety catch
                    dimensions[0].Value = prim.TextHeight;

                prim.UpdateCurves();

                if (this.ExplodeToCurves)
                {
                    return ExplodeAndCreateResult(prim);
                }

                return new GeomCommandExecutionResult(GeomOperationTypes.Topology);
            }
            else
            {
                // New text needs two distinct points. The tolerance scales with p0.MaxDimension:
                // for 1000 it is 1e-12 × 1001, about 1.0e-9.
                var p0 = VertexInfos[0].Point;
                var p1 = VertexInfos[1].Point;
                var tol =  1.0e-12 * (1.0 + p0.MaxDimension);

                if (p0.DistanceBetween(p1) < tol)
                    return new GeomCommandExecutionResult(GeomOperationTypes.Error);

                var text_prim = new IwTextStringPrimitive(sketch, p0, p1, VertexInfos[0].SubObjectGuid, VertexInfos[1].SubObjectGuid,
                    TextString, TextFont, TextHeight.DistanceInUnits, ScaleFactor, 0.0, TextStyleFlag );

                text_prim.CreateDependentCurves = CreateDependentCurves;

                // The ID is recorded so later undo, update and re-execution can find this
                // primitive.
                PrimitiveID = text_prim.UniqueId;

                if (ExplodeToCurves)
                {
                    return ExplodeAndCreateResult(text_prim);
                }

                // Without an explode, the result selects the new primitive itself rather than its
                // edges.
                GeomCommandExecutionResult toBeReturned = new GeomCommandExecutionResult(GeomOperationTypes.Topology);

                var primSelect = AbstractSketchSelection.CreateSelection(this.SketchExec, text_prim) as SketchPrimitiveSelection;
                toBeReturned.NewSelection = primSelect;
                    return toBeReturned;
                }
            }


        /// <summary>
        /// Undo of creation deletes the created primitive; a missing primitive makes it a no-op.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            var prim = SketchExec.Sketch.GetPrimitiveFromID(PrimitiveID);
            prim?.Dispose();

            return GeomOperationTypes.None;
        }


        /// <summary>
        /// Needed here because UpdateRecordedSketchCommand is private, so this override is how this
        /// class's own copy is reached.
        /// </summary>
        public override void UpdateCommandIfInvalid()
        {
            if (SketchCommandDiagnostics.BeginOperation == null)
                UpdateRecordedSketchCommand();
            else
                SketchCommandDiagnostics.Update(this, UpdateRecordedSketchCommand);
        }


        /// <summary>
        /// Same parameter push as in EditSketchTextCmd: no effect unless the ID names a text
        /// primitive.
        /// </summary>
        private void UpdateRecordedSketchCommand()
        {

                var prim = SketchExec.Sketch.GetPrimitiveFromID(PrimitiveID);

            if (prim is IwTextStringPrimitive primitive)
            {
                primitive.TextString = TextString;
                    primitive.TextFont = TextFont;
                    primitive.TextStyleFlag = TextStyleFlag;
                    primitive.TextHeight = TextHeight.DistanceInUnits;
                    primitive.TextScale = ScaleFactor;
                    primitive.CreateDependentCurves = this.CreateDependentCurves;
                    primitive.UpdateCurves();
                }
            }

    }
}
