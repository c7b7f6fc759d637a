/*
 * Base for commands that tie selected control-mesh edges to a reference shape. The two static
 * helpers build reference geometry in a brep seeded from the executive's constraint brep. They
 * hand back the new faces or edges, whose UniqueId a caller stores in a constraint attribute.
 * AddAttributesToEdgesAndVertices then applies that attribute to the mesh and records each
 * operation it runs. UndoInternal and Dispose work over those recorded lists.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.VPGASubObjectCommands {

   [Serializable]
   public abstract class SetEdgesStyleAbstract : SubDCommand {
      public SetEdgesStyleAbstract(SubDExecutive executive) : base(executive) { }

      /// <summary>
      /// The disposed flag makes this run once. On explicit disposal, each recorded operation is
      /// disposed before the list that holds it, and then the base class finishes.
      /// </summary>
      protected override void Dispose(bool disposing) {
         if (!disposed) {
            if (disposing) {
               if (m_setEdgeShapeAttributes != null) {
                  m_setEdgeShapeAttributes.DisposeContents();
                  m_setEdgeShapeAttributes.Dispose();
               }
               if (m_setVertexShapeAttributes != null) {
                  m_setVertexShapeAttributes.DisposeContents();
                  m_setVertexShapeAttributes.Dispose();
               }
            }
            base.Dispose(disposing);
         }
      }

      /// <summary>
      /// Puts each surface in its own single-face brep and merges it into mergedResult, using a
      /// 10-degree angle converted to radians. mergedResult starts from the executive's constraint
      /// brep, or from an empty brep with tolerance 1e-6 when there is none. At most one face is
      /// appended per surface, so faces can end up shorter than surfaces. A null surfaces array
      /// adds nothing.
      /// </summary>
      public static void MergeReferenceSurfaces(SubDExecutive subDExec, IwTArray<IwSurface> surfaces, IwTArray<IwFace> faces) {
         var constraintBrep = subDExec.ConstraintBrep;
         if (constraintBrep == null) {
            constraintBrep = new IwBrep();
            constraintBrep.SetTolerance(1.0e-6);
         }

         IwBrep mergedResult = new IwBrep(constraintBrep);
         if (surfaces != null) {
            foreach (var surface in surfaces) {
               var brep = new IwBrep();
               brep.SetTolerance(constraintBrep.Tolerance);
               IwFace face = null;
               brep.CreateFaceFromSurface(surface, surface.NaturalUVDomain, ref face);

               var facesArray = new IwTArray<IwFace>();
               mergedResult.GetFaces(facesArray);

               using (var merge = new IwMerge(mergedResult, brep, mergedResult.Tolerance, IwMath.DegreesToRadians(10))) {
                  merge.ManifoldBoolean(IwBooleanOperationType.IwBoolean_Merge, ref mergedResult);
               }
               mergedResult.GetFaces(facesArray);

               foreach (var f in facesArray) {
                  // Ids are assigned by IDMappersGenerateUniqueIDs after each merge, so a zero id
                  // marks a face from this merge. Only the first such face is taken for each
                  // surface.
                  if (f.UniqueId == 0) {
                     faces.Add(f);
                     break;
                  }
               }
               mergedResult.IDMappersGenerateUniqueIDs();
            }
         }
         mergedResult.IDMappersGenerateUniqueIDs();
      }

      /// <summary>
      /// Adds each surface as a face and each curve as a wire edge straight into mergedResult, with
      /// no merge step. Results are appended in input order, so with one curve, edges[0] is its
      /// wire edge. A null array is skipped, and faces or edges may be null only when the matching
      /// input is null.
      /// </summary>
      public static void CreateOrAddReferenceCurvesAndSurfaces(SubDExecutive subDExec, IwTArray<IwCurve> curves, IwTArray<IwSurface> surfaces, IwTArray<IwEdge> edges, IwTArray<IwFace> faces) {
         var constraintBrep = subDExec.ConstraintBrep;
         if (constraintBrep == null) {
            constraintBrep = new IwBrep();
            constraintBrep.SetTolerance(1.0e-6);
         }

         IwBrep mergedResult = new IwBrep(constraintBrep);
         if (surfaces != null) {
            IwFace face = null;
            foreach (var surface in surfaces) {
               mergedResult.CreateFaceFromSurface(surface, surface.NaturalUVDomain, ref face);
               faces.Add(face);
            }
         }
         IwEdge edge = null;
         if (curves != null) {
            foreach (var curve in curves) {
               mergedResult.CreateWireEdgeFromCurve(curve, curve.NaturalInterval, ref edge);
               edges.Add(edge);
            }
         }

         // Ids are assigned before returning, so callers can read UniqueId from the edges and
         // faces they get back.
         mergedResult.IDMappersGenerateUniqueIDs();
      }

      /// <summary>
      /// Applies attribute to the selected edges plus each one's Radial, and then to every distinct
      /// end vertex of that set. It uses one edge operation and one vertex operation. Each
      /// operation runs on SubDExec.ControlMesh at once and is recorded, so a caller that runs this
      /// once per edge group records one pair of operations per group.
      /// </summary>
      protected void AddAttributesToEdgesAndVertices(IwTArray<IwPolyEdge> selectedPolyEdges, IwAttribute attribute) {
         var linearEdges = new IwTArray<IwPolyEdge>(selectedPolyEdges);

         foreach (var edge in selectedPolyEdges) {
            if (edge.Radial != null) {
               linearEdges.AddUnique(edge.Radial);
            }
         }
         var linearVertices = new IwTArray<IwPolyVertex>();
         foreach (var edge in linearEdges) {
            // AddUnique keeps shared vertices once, so a closed loop of four edges yields four
            // vertices rather than eight.
            linearVertices.AddUnique(edge.StartVertex);
            linearVertices.AddUnique(edge.EndVertex);
         }

         var edgeShapePMO = new IwSetEdgesAttributePMO(linearEdges, attribute, false);
         edgeShapePMO.ExecuteCommand(SubDExec.ControlMesh);
         m_setEdgeShapeAttributes.Add(edgeShapePMO);

         var vertexShapePMO = new IwSetVerticesAttributePMO(linearVertices, attribute, false);
         vertexShapePMO.ExecuteCommand(SubDExec.ControlMesh);
         m_setVertexShapeAttributes.Add(vertexShapePMO);
      }

      /// <summary>
      /// Undo runs edges before vertices, each from the last operation back to the first, and always reports
      /// every operation type as changed.
      /// </summary>
      protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
         if (m_setEdgeShapeAttributes != null) {
            // Enumerating a Stack follows pop order, so pushing the list and then iterating it
            // yields the last recorded operation first.
            var edgeUndoOrder = new Stack<IwSetEdgesAttributePMO>();
            foreach (var edgeShapePMO in m_setEdgeShapeAttributes)
               edgeUndoOrder.Push(edgeShapePMO);
            foreach (var edgeShapePMO in edgeUndoOrder)
               edgeShapePMO.Undo(SubDExec.ControlMesh);
         }
         if (m_setVertexShapeAttributes != null) {
            var vertexUndoOrder = new Stack<IwSetVerticesAttributePMO>();
            foreach (var vertexShapePMO in m_setVertexShapeAttributes)
               vertexUndoOrder.Push(vertexShapePMO);
            foreach (var vertexShapePMO in vertexUndoOrder)
               vertexShapePMO.Undo(SubDExec.ControlMesh);
         }
         return GeomOperationTypes.All;
      }

      //===================================================================================
      // Properties
      //===================================================================================
      public override bool IsGeometricOnly => true;

      //===================================================================================
      // Protected Variables
      //
      protected IwTArray<IwSetEdgesAttributePMO> m_setEdgeShapeAttributes = new IwTArray<IwSetEdgesAttributePMO>();
      /// <summary>
      /// These hold operations that have already run on the control mesh, in the order they were
      /// applied.
      /// </summary>
      protected IwTArray<IwSetVerticesAttributePMO> m_setVertexShapeAttributes = new IwTArray<IwSetVerticesAttributePMO>();
   }
}
