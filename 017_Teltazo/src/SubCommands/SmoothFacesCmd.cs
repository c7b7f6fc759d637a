/*
 * Moves a selected region of the SubD control mesh onto a reference surface fitted around it,
 * keeping the moves in an undoable IwMoveVerticesPMO. The constructor stores the average selection
 * position in SelectionCenterPoint. On execution, a face selection is split into adjacent
 * non-crease groups. For each group, the ring-expanded vertices and the group's own vertices fit
 * one surface, the group's faces are smoothed, and the smoothed positions are projected onto that
 * surface. A vertex selection is instead projected directly onto a surface fitted to NumberOfRings
 * + 1 surrounding rings. The collected offsets, keyed by each vertex's first edge, are snapped and
 * applied, and UndoInternal reverses them.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.smoothfacescmd", 1)]
    [Serializable]
    public class SmoothFacesCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// The value is read and written through the base parameter store by name, with a minimum
        /// and default of 1. It sets how far each face group is expanded for fitting, and it is one
        /// less than the ring count used in vertex mode.
        /// </summary>
        [Param(Default = 1, Title = "Number of Rings", Min = 1, Inc = 1)]
        [DialogDefaultable]
        public int NumberOfRings
        {
            get { return GetValue<int>("NumberOfRings"); }
            set { SetValue("NumberOfRings", value); }
        }

        /// <summary>
        /// Persisted in slot 1; only the constructor sets it.
        /// </summary>
        [field: PersistedField(1)]
        public IwVector3d SelectionCenterPoint { get; set; }

        /// <summary>
        /// Transient and rebuilt on every execution. Assigning the field itself, rather than
        /// CreatedSurface, leaves the previous surface undisposed.
        /// </summary>
        [NonSerialized]
        public IwSurface m_createdSurface;

        [NonSerialized]
        private IwTArray<IwVector3d> m_ringPoints;

        /// <summary>
        /// Persisted in slot 2. It is created by ExecuteInternal and needed by UndoInternal.
        /// </summary>
        [PersistedField(2)]
        private IwMoveVerticesPMO m_moveVertices;

        /// <summary>
        /// Disposing the old surface in the setter means each face group's surface is released when
        /// the next group assigns its own; only the last one survives execution.
        /// </summary>
        public IwSurface CreatedSurface
        {
            get
            {
                return m_createdSurface;
            }

            set
            {
                m_createdSurface?.Dispose();
                m_createdSurface = value;
            }
        }

        /// <summary>
        /// SelectionCenterPoint is the sum of the selected face points or vertex positions divided
        /// by their count. For example, two vertices at (0,0,0) and (2,4,0) give (1,2,0).
        /// </summary>
        public SmoothFacesCmd(SubDExecutive executive)
            : base(executive)
        {
            var fSelection = SubDExec.CurrentSelection as PolyFaceSelection;

            // update the selection center
            if (fSelection is not null)
            {
                var centerPoint = IwVector3d.Zero;
                var selectedFaces = fSelection.GetSelectedFaces();
                for (int i = 0; i < selectedFaces.Size; i++)
                {
                    var face = selectedFaces[i];
                    centerPoint += face.GetPoint();
                }

                SelectionCenterPoint = centerPoint / selectedFaces.Size;
            }
            else
            {
                var vSelectionSelection = SubDExec.CurrentSelection as PolyVertexSelection;
                if (vSelectionSelection is not null)
                {
                    var centerPoint = IwVector3d.Zero;
                    var selectedVertices = vSelectionSelection.GetSelectedVertices();
                    for (int i = 0; i < selectedVertices.Size; i++)
                    {
                        centerPoint += selectedVertices[i].Point;
                    }

                    SelectionCenterPoint = centerPoint / selectedVertices.Size;
                }
            }
        }

        /// <summary>
        /// Clean up
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Repeated calls are ignored once IsDisposed is set. The move object is released only
            // when disposing is true.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    m_moveVertices?.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Lazily creates its list, so callers always get an instance.
        /// </summary>
        public IwTArray<IwVector3d> RingPoints
        {
            get
            {
                m_ringPoints ??= new IwTArray<IwVector3d>();
                return m_ringPoints;
            }
            set
            {
                m_ringPoints = value;
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            var fSelection = SubDExec.CurrentSelection as PolyFaceSelection;
            Dictionary<IwPolyEdge, IwVector3d> directionPointMap = new Dictionary<IwPolyEdge, IwVector3d>();

            // Runs before any points are appended, so RingPoints reflects only this execution.
            RingPoints.ReSet();

            if (fSelection is not null)
            {
                // lamina faces will result in an error in creating the surface as the back side will mirror the front
                // so, build the faces the NurbsSurface and remove the lamina faces to avoid an error
                var selectedFaces = fSelection.GetSelectedFaces();
                // Stepping i back after RemoveAt makes the next iteration test the face that moved
                // into the removed slot. The break ends the edge scan for the face that was
                // removed.
                for (int i = 0; i < selectedFaces.Size; i++)
                {
                    foreach (var pedge in selectedFaces[i].GetPolyEdges())
                    {
                        if (pedge.IsLamina())
                        {
                            selectedFaces.RemoveAt(i);
                            i--;     // adjust rover since we removed this element
                            break;
                        }
                    }
                }

                var faceGroups = new IwTGroups<IwPolyFace>();
                var vertices = new IwTArray<IwPolyVertex>();

                // create the faces groups for curving with inclusion of symmetry and rendering weld connectivity
                // NB - we only want to create the surface for the whole group being curved. Not for each separate face
                IwPolyModelerFunctions.GetAdjacentFaceGroups(selectedFaces, IwPolyFaceGroupingType.NonCreaseGrouping, faceGroups);

                var currentFaces = new IwTArray<IwPolyFace>();
                for (int i = 0; i < faceGroups.Size; i++)
                {
                    faceGroups.GetObjectsInGroup(i, currentFaces);
                    // The expanded faces reach NumberOfRings rings beyond the group and are used
                    // only to collect fitting vertices.
                    var addFaces = IwPolyBrep.RingExpandFaceGroup(SubDExec.ControlMesh,
                                                                                    currentFaces,
                                                                                    NumberOfRings);

                    var vertexArray = new IwTArray<IwPolyVertex>();
                    // AddUnique writes into vertexArray, which backs this hash array, so a vertex
                    // shared by several faces appears once in the array handed to the fit.
                    IwHashArray<IwPolyVertex> vertexHashArray = new(vertexArray);
                    // walk all the faces and gather up the verts
                    foreach (var face in addFaces)
                    {
                        face.GetPolyVertices(vertices);
                        foreach (var vert in vertices)
                        {
                            vertexHashArray.AddUnique(vert);
                        }
                    }

                    // Adds vertices of this group's selected faces, so each group's surface is
                    // fitted only to its own vertices.
                    foreach (var face in currentFaces)
                    {
                        face.GetPolyVertices(vertices);
                        foreach (var vert in vertices)
                        {
                            vertexHashArray.AddUnique(vert);
                        }
                    }

                    // The vertex list alone is passed here. Positions are added to RingPoints
                    // whether or not the fit returns a surface.
                    var createdSurface = IwPolyBrep.CreateReferenceSurfaceFromVertices(vertexArray);
                    foreach (var vertex in vertexArray)
                    {
                        RingPoints.Add(vertex.Point);
                    }
                    if (createdSurface is not null)
                    {
                        CreatedSurface = createdSurface;
                        var controlMesh = SubDExec.ControlMesh;
                        var refMesh = new IwSurfaceReferenceGeometryContainer(createdSurface, controlMesh.Tolerance);

                        // The group's faces are smoothed against the wrapped surface with the
                        // arguments 20 and 0.2, giving a map from vertex to offset.
                        var smoothMap = controlMesh.SmoothPolygons(currentFaces, 20, 0.2, refMesh);
                        // remove ref surface offsets before applying smoothing
                        foreach (var verts in smoothMap)
                        {
                            // Afterwards, Point + offset is the position reported by the
                            // smoothing. A vertex at (0,1,0) with offset (0,0.5,0) becomes
                            // (0,0.5,0) here, and (0,1,0) is what gets projected below.
                            verts.Key.Point -= verts.Value;
                        }

                        // Makes each vertex of the group count once, even when it borders several
                        // of the group's faces.
                        var processedVertices = new IwHashArray<IwPolyVertex>(new IwTArray<IwPolyVertex>());
                        foreach (var face in currentFaces)
                        {
                            face.GetPolyVertices(vertices);
                            foreach (var vertex in vertices)
                            {
                                if(!processedVertices.Contains(vertex))
                                {
                                    processedVertices.AddUnique(vertex);
                                    // check for a smoothing reposition, projecting that first to the ref surface
                                    if(smoothMap.ContainsKey(vertex))
                                    {
                                        var newPoint = smoothMap[vertex];
                                        // The projected point is the smoothed position. The stored
                                        // offset runs from the vertex's current point to the
                                        // surface point found.
                                        createdSurface.ClosestPoint(vertex.Point + newPoint, out bool onsurface, out double distance, out IwVector2d uv);
                                        if (onsurface)
                                        {
                                            createdSurface.EvaluatePoint(uv, out IwVector3d surfacePoint);

                                            var newDir = surfacePoint - vertex.Point;
                                            // Checking ContainsKey before Add keeps the first
                                            // offset found for a first-edge key, so a vertex
                                            // already reached through an earlier group keeps that
                                            // offset.
                                            if (!directionPointMap.ContainsKey(vertex.FirstPolyEdge))
                                            {
                                                directionPointMap.Add(vertex.FirstPolyEdge, newDir);
                                            }
                                        }

                                    }
                                }                          
                            }
                        }
                    }
                }
            }
            else
            {
                // assume only part of the selection includes a vertex selection
                var vSelectionSelection = SubDExec.CurrentSelection as PolyVertexSelection;
                if (vSelectionSelection is not null)
                {
                    var vertices = vSelectionSelection.GetSelectedVertices();
                    // rather gather the selected vertices with distance from the selection and create a ref surface from them
                    // in this case the rings value determines the distance from the original selected vertices and the new
                    // set
                    //
                    var additionalVertices = new IwTArray<IwPolyVertex>();
                    // Gathers NumberOfRings + 1 rings of vertices around the selection, so the
                    // default of 1 uses 2 rings. RingPoints is filled from these only after a
                    // successful fit.
                    IwPolyBrep.GetAdjacentVertexRings(vertices, NumberOfRings + 1, additionalVertices);
                    var createdSurface = IwPolyBrep.CreateReferenceSurfaceFromVertices(additionalVertices);
                    if (createdSurface is not null)
                    {
                        foreach (var vertex in additionalVertices)
                        {
                            RingPoints.Add(vertex.Point);
                        }
                        CreatedSurface = createdSurface;
                        foreach (var vertex in vertices)
                        {
                            // Selected vertices are projected as they stand. Any whose closest
                            // point is off the surface gets no offset.
                            createdSurface.ClosestPoint(vertex.Point, out bool onSurface, out double distance, out IwVector2d uv);
                            if (onSurface)
                            {
                                createdSurface.EvaluatePoint(uv, out IwVector3d surfacePoint);

                                var newDir = surfacePoint - vertex.Point;
                                directionPointMap.Add(vertex.FirstPolyEdge, newDir);
                            }
                        }
                    }
                }
            }
            // The move object receives the same map that is passed to the snap call.
            // ExecuteCommand then changes the control mesh, and the object stays stored for undo.
            m_moveVertices = new IwMoveVerticesPMO(directionPointMap);
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(directionPointMap);
            m_moveVertices.ExecuteCommand(SubDExec.ControlMesh);

            // invalidation
            SubDExec.Invalidate(ValidationTypes.Geometry);
            SubDExec.Invalidate(ValidationTypes.Geometry);

            var result = new GeomCommandExecutionResult(GeomOperationTypes.None |
                                                        GeomOperationTypes.Topology |
                                                        GeomOperationTypes.Topology |
                                                        GeomOperationTypes.Topology |
                                                        GeomOperationTypes.ControlAndSubD |
                                                        GeomOperationTypes.GraphicalChangeOnly);

            return result;
        }

        /// <summary>
        /// Relies on m_moveVertices having been assigned by ExecuteInternal, and reverses those
        /// moves on the control mesh.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_moveVertices.Undo(SubDExec.ControlMesh);

            var result = GeomOperationTypes.None |
                         GeomOperationTypes.Topology |
                         GeomOperationTypes.GraphicalChangeOnly;

            return result;
        }

        public override string GetName()
        {
            return "Curve";
        }


    }
}
