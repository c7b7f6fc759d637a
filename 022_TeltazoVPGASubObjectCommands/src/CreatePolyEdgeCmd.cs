/*
 * A command that adds one edge to the sub-division control mesh. It stores a start and an end
 * point, each tied to a mesh vertex, edge or face by ID. ExecuteInternal resolves those IDs
 * against the control mesh and builds an IwCreatePolyEdgePMO from them. It runs that operation,
 * then may snap the endpoints of the new edges to reference geometry or a symmetry plane. The same
 * operation object is kept so that UndoInternal can reverse it.
 */
using System;


using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Operations;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;
using SolidsApplications.UI.Snapping;

namespace Teltazo.VPGASubObjectCommands {
   [Serializable]
   public class CreatePolyEdgeCmd : AbstractSketchingCmd {
      #region Edge Information

      // Every edge is essentially define by a start and end point and on the brep
      // how they both relate to vertices, edges and faces
      public IwVector3d StartPoint {
         get;
         set;
      }

      public IwVector3d EndPoint {
         get;
         set;
      }

      /// <summary>
      /// Mesh IDs for what each end of the edge touches; ExecuteInternal turns them into objects
      /// through the control mesh's IDMappers calls, and the edge and face pairs below are resolved
      /// the same way.
      /// </summary>
      public int StartVertex {
         get;
         set;
      }

      public int EndVertex {
         get;
         set;
      }

      public int StartEdge {
         get;
         set;
      }

      public int EndEdge {
         get;
         set;
      }

      public int StartFace {
         get;
         set;
      }

      public int EndFace {
         get;
         set;
      }

      #endregion

      // internal variables used for constructing and tracking the progress of the command
      private IwCreatePolyEdgePMO m_createWireEdgePMO;
      /// <summary>
      /// Set at the end of ExecuteInternal from the operation's endVertex; NonSerialized, so it is
      /// null after deserialization until the command runs again.
      /// </summary>
      [NonSerialized]
      public IwPolyVertex m_newEndVertex = null;

      #region Public Properties

      public IwPolyVertex NewStartVertex {
         get;
         set;
      }

      public IwPolyVertex NewEndVertex {
         get;
         set;
      }

      /// <summary>
      /// Passed into IwCreatePolyEdgePMO and copied by Copy.
      /// </summary>
      public IwVector3d ReferenceSurfaceNormal {
         get;
         set;
      }

      /// <summary>
      /// Passed to IwCreatePolyEdgePMO; defaults to true through the field initializer and
      /// SetMyDefaults.
      /// </summary>
      public bool MeshDrawing {
         get {
            return m_MeshDrawing;
         }
         set {
            m_MeshDrawing = value;
         }
      }

      #endregion

      private bool m_MeshDrawing = true;

      /// <summary>
      /// Turns on vertex, edge and face snapping and sketching in the construction plane rather
      /// than the view plane.
      /// </summary>
      public CreatePolyEdgeCmd(SubDExecutive executive)
         : base(executive) {
         VertexSnapping = true;
         EdgeSnapping = true;
         FaceSnapping = true;
         SketchInViewPlane = false;
         SketchInConstructionPlane = true;
      }

      /// <summary>
      /// Field initializers don't run when a serializer rebuilds the object, so this sets
      /// MeshDrawing to true before the stored fields are read; a stream without that field keeps
      /// the true default.
      /// </summary>
      [System.Runtime.Serialization.OnDeserializing]
      void SetMyDefaults(System.Runtime.Serialization.StreamingContext sc) {
         m_MeshDrawing = true;
      }

      /// <summary>
      /// Copies the endpoint data and reference normal but not the operation object, so the copy
      /// has to run ExecuteInternal on its own; CopyTo is then given the new command.
      /// </summary>
      public override AbstractSubObjectCommand Copy() {
         CreatePolyEdgeCmd newCommand = new CreatePolyEdgeCmd(SubDExec);

         newCommand.StartPoint = this.StartPoint;
         newCommand.EndPoint = this.EndPoint;
         newCommand.StartVertex = this.StartVertex;
         newCommand.EndVertex = this.EndVertex;
         newCommand.StartEdge = this.StartEdge;
         newCommand.EndEdge = this.EndEdge;
         newCommand.StartFace = this.StartFace;
         newCommand.EndFace = this.EndFace;
         newCommand.ReferenceSurfaceNormal = this.ReferenceSurfaceNormal;
         this.CopyTo(newCommand);
         return newCommand;
      }

      /// <summary>
      /// Emits one assignment statement per endpoint field between the shared script start and end.
      /// </summary>
      public override void WriteScript(ScriptBuilder sb) {
         this.WriteScriptStart(sb);

         sb.AppendFormat("newCommand.StartPoint = {0};", sb.GetScriptString(this.StartPoint));
         sb.AppendFormat("newCommand.EndPoint = {0};", sb.GetScriptString(this.EndPoint));
         sb.AppendFormat("newCommand.StartVertex = {0};", this.StartVertex);
         sb.AppendFormat("newCommand.EndVertex = {0};", this.EndVertex);
         sb.AppendFormat("newCommand.StartEdge = {0};", this.StartEdge);
         sb.AppendFormat("newCommand.EndEdge = {0};", this.EndEdge);
         sb.AppendFormat("newCommand.StartFace = {0};", this.StartFace);
         sb.AppendFormat("newCommand.EndFace = {0};", this.EndFace);

         this.WriteScriptEnd(sb);
      }

      protected override GeomCommandExecutionResult ExecuteInternal() {
         IwPolyBrep mesh = SubDExec.ControlMesh;

         // Build up the values to be used in the edge creation class
         IwPolyVertex sVertex = mesh.IDMappersGetPolyVertex(this.StartVertex);
         // IDs that don't map to anything are passed on as whatever the mapper returns, and
         // IwCreatePolyEdgePMO decides how to handle them.
         IwPolyVertex eVertex = mesh.IDMappersGetPolyVertex(this.EndVertex);
         IwPolyEdge sEdge = mesh.IDMappersGetPolyEdge(this.StartEdge);
         IwPolyEdge eEdge = mesh.IDMappersGetPolyEdge(this.EndEdge);
         IwPolyFace sFace = mesh.IDMappersGetPolyFace(this.StartFace);
         IwPolyFace eFace = mesh.IDMappersGetPolyFace(this.EndFace);

         // The three implicit-quad settings and MakeFaces come from the command itself and go in
         // next to the resolved endpoints.
         m_createWireEdgePMO = new IwCreatePolyEdgePMO(this.StartPoint, this.EndPoint, sVertex, eVertex, sEdge, eEdge,
                                                        sFace, eFace, MakeFaces, ImplicitQuadCreation, PropigateImplicitQuadCreation,
                                                         ImplicitQuadCreationAngleTolDeg, MeshDrawing, ReferenceSurfaceNormal);

         // The mesh is changed here; the snapping below works on the edges that this call creates.
         this.m_createWireEdgePMO.ExecuteCommand(mesh);

         // Snapping only happens when there is something to snap to, and then only if the mesh is
         // constrained to reference geometry, uses symmetry, or has a constraint brep.
         if (SubDExec.ReferenceGeometry != null || SubDExec.ConstraintBrep != null) {
            IwHashArray<IwPolyVertex> snappedVerts = new IwHashArray<IwPolyVertex>(new IwTArray<IwPolyVertex>(), 20);
            if (SubDExec.IsConstrainedToReferenceGeometry ||
                 SubDExec.UsingSymmetry || SubDExec.ConstraintBrep != null) {
               // Every entry gets this same zero vector.
               IwVector3d normal = new IwVector3d(0, 0, 0);
               var vtxRegulatingHash = new System.Collections.Generic.Dictionary<SolidsSharp.Polygon.IwPolyEdge, IwVector3d>();
               IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
               // Only the edges made by this operation are gathered, so vertices that were already
               // in the mesh and aren't endpoints of new edges stay where they are.
               m_createWireEdgePMO.GetNewEdgesCreatedByOperation(SubDExec.ControlMesh, newEdges);
               foreach (IwPolyEdge e in newEdges) {
                  var vert = e.StartVertex;
                  var vertB = e.EndVertex;
                  // snappedVerts makes sure each vertex is entered once even when it is shared by
                  // several new edges, for example the middle vertex of two consecutive new edges.
                  if (!snappedVerts.Contains(vert)) {
                     vtxRegulatingHash.Add(vert.EdgeList, normal);
                     snappedVerts.AddUnique(vert);
                  }
                  if (!snappedVerts.Contains(vertB)) {
                     vtxRegulatingHash.Add(vertB.EdgeList, normal);
                     snappedVerts.AddUnique(vertB);
                  }
               }

               // Runs after all endpoints are gathered so the executive sees the whole set in one
               // call.
               SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vtxRegulatingHash);
            }
         }

         m_newEndVertex = this.m_createWireEdgePMO.endVertex;

         return new GeomCommandExecutionResult(GeomOperationTypes.All);
      }

      protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
         // Undo at this level is all controlled via the PMO so we just need the
         // PMO to do it's job.
         if (this.m_createWireEdgePMO != null) {
            this.m_createWireEdgePMO.Undo(SubDExec.ControlMesh);
            // Clearing the operation makes a second undo call do nothing.
            this.m_createWireEdgePMO = null;
         }
         return GeomOperationTypes.All;
      }

      /// <summary>
      /// The label comes from the InsertEdges resource string.
      /// </summary>
      public override string GetName() {
         return Strings.CommandLabels.InsertEdges;
      }
   }
}
