/*
 * Edits tangency override attributes on the selected faces or edges of the subdivision control
 * mesh. The constructor seeds the four parameters from attributes already on the selection, and
 * falls back to TypeUnconstrained when their constraint types differ. ExecuteInternal attaches a
 * fresh attribute built from the parameters through set-attribute operations and snaps the
 * selection's vertices, keeping each operation in a field. UpdateInPlace instead rewrites the
 * attributes already present. UndoInternal undoes whichever stored operations exist and clears
 * them.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;




namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.overrideconstraintcmd", 1)]
    public class OverrideConstraintCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Operations from the last ExecuteInternal; UndoInternal undoes and clears each one that
        /// is non-null.
        /// </summary>
        [PersistedField(1)] protected IwSetFacesAttributePMO? m_setFacesAttribute = null;
        [PersistedField(2)] protected IwSetEdgesAttributePMO? m_setEdgesAttribute = null;
        [PersistedField(3)] protected IwSetVerticesAttributePMO? m_setVerticesAttribute = null;
        /// <summary>
        /// Vertex move produced by snapping to the reference; UpdateInPlace undoes and replaces it
        /// for face selections.
        /// </summary>
        [PersistedField(4)] protected IwMoveVerticesPMO? m_moveVertsPMO = null;

        /// <summary>
        /// rotation angle of the constraint
        /// </summary>
        [AngleParam(AngleUnits.Degrees, Title = "Rotation Angle", Default = 0d, Min = -360d, Max = 360d, Inc = 3d)]
        [DialogDefaultable]
        public Angle RotationAngle
        {
            // Parameter is declared in degrees; attributes receive AngleInUnits, and the
            // constructor reads an attribute's rotation back as degrees.
            get { return GetValue<Angle>("RotationAngle"); }
            set { SetValue("RotationAngle", value, true); }
        }

        /// <summary>
        /// tangency strength of the constraint
        /// </summary>
        [Param(Title = "Tangent Strength", Min = 0.01, Max = 100d, Default = 1d, Inc = 0.05)]
        [DialogDefaultable]
        public double TangencyStrength
        {
            get { return GetValue<double>("TangencyStrength"); }
            set { SetValue("TangencyStrength", value, true); }
        }

        /// <summary>
        /// type of the constraint
        /// </summary>
        [Param(Title = "Tangency Type", Default = OneOffConstraintType.TypeStandard)]
        [DialogDefaultable]
        public OneOffConstraintType TangencyType
        {
            // TypeUnconstrained also marks a selection with mixed types, and ExecuteInternal then
            // applies nothing.
            get { return GetValue<OneOffConstraintType>("TangencyType"); }
            set { SetValue("TangencyType", value, true); }
        }

        /// <summary>
        /// offset of the constraint
        /// </summary>
        [DistanceParam(DistanceUnits.Millimeters, Title = "Constraint Offset", Default = 0d, Inc = 1d)]
        [DialogDefaultable]
        public Distance ConstraintOffset
        {
            // Attributes store this offset as DistanceInUnits.
            get { return GetValue<Distance>("ConstraintOffset"); }
            set { SetValue("ConstraintOffset", value, true); }
        }

        /// <summary>
        /// command name for display
        /// </summary>
        /// <returns>command name</returns>
        public static string GetCommandName()
        {
            return "Edit Constraints";
        }

        /// <summary>
        /// tool tip
        /// </summary>
        /// <returns>tool tip text</returns>
        public static string GetToolTip()
        {
            return "Edits constraint cacheAttributes on edges and faces. [SubD command: requires selected edges or faces]";
        }

        /// <summary>
        /// 24 pixel icon resource
        /// </summary>
        /// <returns>resource uri</returns>
        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Tangency_24.png");
        }

        /// <summary>
        /// 32 pixel icon resource
        /// </summary>
        /// <returns>resource uri</returns>
        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Tangency_24.png");
        }

        /// <summary>
        /// type name
        /// </summary>
        /// <returns>command name</returns>
        public override string GetTypeName()
        {
            return GetCommandName();
        }

        /// <summary>
        /// icon resource
        /// </summary>
        /// <returns>resource uri</returns>
        public override Uri GetURI()
        {
            return GetURI32Resource();
        }

        /// <summary>
        /// push command
        /// </summary>
        /// <param name="executive">executive</param>
        public OverrideConstraintCmd(SubDExecutive executive)
            : base(executive)
        {
            // sharedType holds the type of the first attribute found, and first stays true until
            // one is found.
            OneOffConstraintType sharedType = OneOffConstraintType.TypeStandard;
            bool first = true;
            // A face selection is examined first; the edge branch runs only when the current
            // selection is not a face selection.
            PolyFaceSelection? fsel = SubDExec.CurrentSelection as PolyFaceSelection;
            if (fsel != null)
            {
                IwTArray<IwPolyFace> faces = fsel.GetSelectedFaces();
                foreach (IwPolyFace face in faces)
                {
                    // Each attribute found overwrites all four parameters, so the values come from
                    // the last attribute read before the loop ends or breaks; faces without the
                    // attribute change nothing, and if none has one the declared defaults stay.
                    BrepTangencyOverrideAttribute? toa = face.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;
                    if (toa != null)
                    {
                        // initialize with first tangency
                        RotationAngle = new Angle(AngleUnits.Degrees, toa.RotationAngle);
                        TangencyStrength = toa.TangencyStrength;
                        TangencyType = toa.TypeOfOneOffConstraint;
                        ConstraintOffset = new Distance(toa.ConstraintOffset);

                        // Example: faces with types A, A, B; the third differs, so TangencyType
                        // becomes TypeUnconstrained while angle, strength and offset keep the
                        // third face's values.
                        if (first)
                        {
                            sharedType = TangencyType;
                            first = false;
                        }
                        else if (sharedType != TangencyType)
                        {
                            // different among chain, break out of loop
                            TangencyType = OneOffConstraintType.TypeUnconstrained;
                            // The face loop stops at the first mismatch so TypeUnconstrained
                            // stays; the edge loop below does the same.
                            break;
                        }
                    }
                }
            }
            else
            {
                PolyEdgeSelection? esel = SubDExec.CurrentSelection as PolyEdgeSelection;

                if (esel != null)
                {
                    IwTArray<IwPolyEdge> edges = esel.GetSelectedEdges(false);
                    foreach (IwPolyEdge edge in edges)
                    {
                        // Same rules as the face loop: the last attribute read sets the
                        // parameters, and a type mismatch stops the loop with TypeUnconstrained.
                        BrepTangencyOverrideAttribute? toa = edge.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;

                        if (toa != null)
                        {
                            RotationAngle = new Angle(AngleUnits.Degrees, toa.RotationAngle);
                            TangencyStrength = toa.TangencyStrength;
                            TangencyType = toa.TypeOfOneOffConstraint;
                            ConstraintOffset = new Distance(toa.ConstraintOffset);

                            if (first)
                            {
                                sharedType = TangencyType;
                                first = false;
                            }
                            else if (sharedType != TangencyType)
                            {
                                // Stop at the first mismatch so TypeUnconstrained stays.
                                TangencyType = OneOffConstraintType.TypeUnconstrained;
                                break;
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// dispose
        /// </summary>
        /// <param name="disposing">true from Dispose, false from finalizer</param>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // Edge and face attribute operations are disposed whenever the command is not yet
                // disposed, whatever the value of disposing.
                m_setEdgesAttribute?.Dispose();
                m_setFacesAttribute?.Dispose();
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// previews current values for constraints
        /// </summary>
        /// <returns>operation result type</returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Mixed types from the constructor, or TypeUnconstrained chosen by the user, make
            // execution a no-op that still reports Geometry, with no operations stored for undo.
            if (TangencyType == OneOffConstraintType.TypeUnconstrained)
                return new GeomCommandExecutionResult(GeomOperationTypes.Geometry);

            #region VALIDATE SELECTED EDGES
            // Both casts apply to the same selection object; the edge block handles edge
            // selections and the face block handles face selections.
            PolyEdgeSelection? edgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
            PolyFaceSelection? faceSelection = SubDExec.CurrentSelection as PolyFaceSelection;
            if (edgeSelection is not null)
            {
                IwTArray<IwPolyEdge> selectedEdges = edgeSelection.GetSelectedEdges(false);
                IwTArray<IwPolyVertex> selectedVertices = edgeSelection.GetPolyVertices();

                // One new attribute built from the current parameters goes to both operations
                // below; m_setFacesAttribute is cleared so that UndoInternal skips a face
                // operation from an earlier run.
                BrepTangencyOverrideAttribute toa = new(TangencyType, RotationAngle.AngleInUnits, TangencyStrength, ConstraintOffset.DistanceInUnits);
                m_setFacesAttribute = null;
                m_setEdgesAttribute = new IwSetEdgesAttributePMO(selectedEdges, toa, false);
                m_setEdgesAttribute.ExecuteCommand(SubDExec.ControlMesh!);

                // Vertices of the selected edges receive the same attribute, and UpdateInPlace
                // later edits them through those vertices.
                m_setVerticesAttribute = new IwSetVerticesAttributePMO(selectedVertices, toa, false);
                m_setVerticesAttribute.ExecuteCommand(SubDExec.ControlMesh!);

            }
            #endregion

            if (faceSelection is not null)
            {
                IwTArray<IwPolyFace> f = faceSelection.GetSelectedFaces();

                // For faces, the attribute goes on the selected faces and on the edges lying
                // between them, but not on their vertices.
                IwTArray<IwPolyEdge> edges = faceSelection.GetEdgesBetweenSelectedFaces();
                BrepTangencyOverrideAttribute toa = new(TangencyType, RotationAngle.AngleInUnits, TangencyStrength, ConstraintOffset.DistanceInUnits);
                m_setFacesAttribute = new IwSetFacesAttributePMO(f, toa);
                m_setFacesAttribute.ExecuteCommand(SubDExec.ControlMesh!);

                m_setEdgesAttribute = new IwSetEdgesAttributePMO(edges, toa, false);
                m_setEdgesAttribute.ExecuteCommand(SubDExec.ControlMesh!);
            }


            // Vertices of the current selection are snapped to the reference, so CurrentSelection
            // must be non-null here; the resulting move operation is kept so that undo can reverse
            // it.
            TopoConstrainToFace.SnapVerticesToReference(SubDExec.CurrentSelection!.GetPolyVertices(), SubDExec, out IwMoveVerticesPMO? moveverts);
            m_moveVertsPMO = moveverts;

            return new GeomCommandExecutionResult(GeomOperationTypes.Geometry);
        }

        /// <summary>
        /// are we updating the control mesh
        /// </summary>
        /// <returns>true if this cmd can update the control mesh</returns>
        protected override bool CanUpdateInPlace()
        {
            // Pairs with UpdateInPlace below, which edits existing attributes directly.
            return true;
        }

        /// <summary>
        /// update the control mesh IN PLACE
        /// </summary>
        /// <returns>flags of operation types</returns>
        protected override GeomOperationTypes UpdateInPlace()
        {
            #region UPDATE SELECTED EDGES

            // Attribute objects already attached to the selected elements are edited in place
            // without new operations; elements lacking the attribute are skipped.
            BrepTangencyOverrideAttribute? toa = null;
            PolyEdgeSelection? edgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
            if (edgeSelection is not null)
            {
                foreach (IwPolyEdge edge in edgeSelection.GetSelectedEdges(false))
                {
                    toa = edge.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;

                    if (toa != null)
                    {
                        toa.TangencyStrength = TangencyStrength;
                        toa.TypeOfOneOffConstraint = TangencyType;
                        toa.RotationAngle = RotationAngle.AngleInUnits;
                        toa.ConstraintOffset = ConstraintOffset.DistanceInUnits;
                    }
                }

                // Vertices of edge selections are updated too, matching the vertex attribute added
                // in ExecuteInternal.
                foreach (IwPolyVertex v in edgeSelection.GetPolyVertices())
                {
                    toa = v.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;

                    if (toa != null)
                    {
                        toa.TangencyStrength = TangencyStrength;
                        toa.TypeOfOneOffConstraint = TangencyType;
                        toa.RotationAngle = RotationAngle.AngleInUnits;
                        toa.ConstraintOffset = ConstraintOffset.DistanceInUnits;
                    }
                }
            }
            #endregion

            PolyFaceSelection? faceSelection = SubDExec.CurrentSelection as PolyFaceSelection;
            if (faceSelection is not null)
            {
                foreach (IwPolyFace face in faceSelection.GetSelectedFaces())
                {
                    toa = face.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;

                    if (toa != null)
                    {
                        toa.TangencyStrength = TangencyStrength;
                        toa.TypeOfOneOffConstraint = TangencyType;
                        toa.RotationAngle = RotationAngle.AngleInUnits;
                        toa.ConstraintOffset = ConstraintOffset.DistanceInUnits;
                    }
                }

                // For face selections the previous snap move is undone and disposed before
                // snapping again, so moves do not stack; edge selections are not re-snapped here.
                m_moveVertsPMO?.Undo(SubDExec.ControlMesh!);
                m_moveVertsPMO?.Dispose();
                TopoConstrainToFace.SnapVerticesToReference(SubDExec.CurrentSelection!.GetPolyVertices(), SubDExec, out IwMoveVerticesPMO? move);
                m_moveVertsPMO = move;
            }
            return GeomOperationTypes.All;
        }

        /// <summary>
        /// undo the edit constraints execution change (documented on ancestor)
        /// </summary>
        /// <param name="change">undo type</param>
        /// <returns>a flags of operation types</returns>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Each stored operation is undone on the current control mesh and then set to null, so
            // a later undo does not reverse it twice; the order is faces, edges, vertices, then
            // the snap move.
            if (m_setFacesAttribute is not null)
            {
                m_setFacesAttribute.Undo(SubDExec.ControlMesh);
                m_setFacesAttribute = null;
            }

            if (m_setEdgesAttribute is not null)
            {
                m_setEdgesAttribute.Undo(SubDExec.ControlMesh);
                m_setEdgesAttribute = null;
            }

            if (m_setVerticesAttribute is not null)
            {
                m_setVerticesAttribute.Undo(SubDExec.ControlMesh);
                m_setVerticesAttribute = null;
            }

            if (m_moveVertsPMO is not null)
            {
                m_moveVertsPMO.Undo(SubDExec.ControlMesh);
                m_moveVertsPMO = null;
            }

            return GeomOperationTypes.Geometry | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// command name
        /// </summary>
        /// <returns>command name</returns>
        public override string GetName()
        {
            // Differs from the "Edit Constraints" name returned by GetTypeName.
            return "Tangency";
        }
    }
}
