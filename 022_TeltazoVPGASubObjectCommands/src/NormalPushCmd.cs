/*
 * Pushes the selected faces of the control mesh along their normals as an undoable command and
 * makes the result the new control mesh. It first takes a stream copy of the untouched mesh. It
 * then runs a face-group, move-vector and IwThickenPMO pipeline like a thicken on the working
 * mesh. Every face not in the starting selection is deleted from the working mesh, and the
 * remaining faces are copied into the untouched copy. That copy's IDs are regenerated, and it
 * replaces ControlMesh with the copied faces selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

using DisplayStrings = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels;

namespace Teltazo.VPGASubObjectCommands
{
   /// <summary>
   /// Extrudes faces only in the normal direction, by creating copies of edges into individual faces, and then cutting the individual faces apart from eachother.
   /// </summary>
   [Serializable]
   public class NormalPushCmd : InteractiveCommand
   {
      /// <summary>
      /// Edge-connected groups of the chosen faces, rebuilt on each execution and disposed with the
      /// command.
      /// </summary>
      [NonSerialized]
      protected IwTGroups<IwPolyFace> m_faceGroups;
      /// <summary>
      /// The operation object from the latest execution. UndoInternal calls Undo on it, so undo
      /// requires an earlier execution.
      /// </summary>
      protected IwThickenPMO m_thicken;
      protected IwMoveVerticesPMO m_moveVerticesCMD;

      [DistanceParam(as_units_type: DistanceUnits.StaticDistanceUnits, Title = "Push Distance", Default = 1, Inc = .05)]
      [DialogDefaultable]
      public Distance PushDistance
      {
         get { return GetValue<Distance>("PushDistance"); }
         set { SetValue("PushDistance", value); }
      }
      
      [Param(Title = "Magnitude Type", Default = IwMagnitudeType.Default)]
      public IwMagnitudeType MagnitudeType
      {
         get { return GetValue<IwMagnitudeType>("MagnitudeType"); }
         set { SetValue("MagnitudeType", value); }
      }

      /// <summary>
      /// Holds a marker value meaning not yet set. The first execution stores the move distance
      /// actually used, and later ones store the push distance in universal units. Copy does not
      /// carry it over.
      /// </summary>
      [NonSerialized]
      public double InitialPushDistance = -1.7976931348623158e+307;
      #region construction and destruction

      public NormalPushCmd(SubDExecutive executive)
         : base(executive)
      {
      }

      protected override void Dispose(bool disposing)
      {
         if (!disposed)
         {
            if (disposing)
            {
               if (m_faceGroups != null)
               {
                  m_faceGroups.Dispose();
               }
               if (m_thicken != null)
               {
                  m_thicken.Dispose();
               }
            }
            base.Dispose(disposing);
         }
      }
      #endregion construction and destruction

      #region AbstractSubObjectCommand implementation

      public override AbstractSubObjectCommand Copy()
      {
         return new NormalPushCmd(SubDExec)
         {
            PushDistance = this.PushDistance,
            MagnitudeType = this.MagnitudeType,
         };
      }

      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         IwPolyBrep workingPolyBrep = SubDExec.ControlMesh;
         // Snapshot taken before any change. It receives the pushed faces later and becomes the
         // new control mesh.
         IwPolyBrep origPolyBrep = workingPolyBrep.CopyWithStream();
         SetupTweakUndo<IwPolyFace>();

         IwTArray<IwPolyFace> initialSelectedFaces = null;
         PolyFaceSelection faceSelection = SubDExec.CurrentSelection as PolyFaceSelection;
         // An empty face selection, or a selection of another type, falls back to all faces.
         if (faceSelection != null && faceSelection.GetSelectionCount() > 0)
         {
            initialSelectedFaces = faceSelection.GetSelectedFaces();
         }
         else
         {
            initialSelectedFaces = (workingPolyBrep as IwPolyBrep).GetPolyFaces();
         }

         IwTArray<IwPolyFace> extrudeFaceGroup = new IwTArray<IwPolyFace>();
         m_faceGroups = new IwTGroups<IwPolyFace>();
         IwPolyModelerFunctions.GetAdjacentFaceGroups(initialSelectedFaces, IwPolyFaceGroupingType.EdgeGrouping, m_faceGroups);
         

         IwVertexMovementDescription moveDescription = new IwVertexMovementDescription(IwMovementType.NormalPush);

         IwExtent3d bbox = new IwExtent3d();
         workingPolyBrep.CalculateBoundingBox(out bbox);
         // The diagonal divided by 20, whose 1% is the fallback distance. For example, a diagonal
         // of 40 gives 2 here and 0.02 below.
         double maxBoxLength = (bbox.DiagonalVector).Length();
         maxBoxLength /= 20.0;

         Dictionary<Polygon.IwPolyEdge, SolidsSharp.Core.IwVector3d> edgeChangedDirectionLengths = new Dictionary<IwPolyEdge, IwVector3d>();
         moveDescription.NormalType = IwNormalComputationType.EachVertexAllFaces;
         moveDescription.MagnitudeType = this.MagnitudeType;

         // Unlike the sign test further down, the move distance is taken in universal units.
         var tmp = PushDistance.InUniversal();

         moveDescription.FirstMovementDistance = tmp;
         if (this.MagnitudeType == IwMagnitudeType.AlongVertexNormal)
         {
            moveDescription.FirstMovementDistance = tmp;
         }
         // Set before the fallback, so a near-zero push keeps its second distance unchanged.
         moveDescription.OptionalSecondMovementDistance = moveDescription.FirstMovementDistance;
         moveDescription.EdgeLengthProportionalInsetAngle = false;
         if (System.Math.Abs(moveDescription.FirstMovementDistance) < 0.000001)
         {
            moveDescription.FirstMovementDistance = maxBoxLength * 0.01;
         }


         // set all vertices to move equally
         IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(m_faceGroups, moveDescription, edgeChangedDirectionLengths, SubDExec);


         IwTArray<IwPolyEdge> allEdgesToSelect = new IwTArray<IwPolyEdge>();


         foreach (KeyValuePair<Polygon.IwPolyEdge, SolidsSharp.Core.IwVector3d> pair in edgeChangedDirectionLengths)
         {
            var newPoint = pair.Key.StartPoint + pair.Value;
            double dist = ((pair.Value).Length());
            double closestParam = 0;
            IwPoint3d closestPoint;
            workingPolyBrep.ClosestPoint(newPoint, dist * 1.5, out closestParam, out closestPoint);
         }

         // Returns before the working mesh is changed when no edge moves were computed.
         if (edgeChangedDirectionLengths.Count == 0)
         {
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
         }


         bool isPull = false;
         if (this.PushDistance.DistanceInUnits < 0.0)
            isPull = true;

         if (this.InitialPushDistance == -1.7976931348623158e+307)
         {
             // Stores the distance after the fallback, so a zero push distance records the small
             // value based on the bounding box.
             this.InitialPushDistance = moveDescription.FirstMovementDistance;
         }

         else
         {
            this.InitialPushDistance = this.PushDistance.InUniversal();
         }


         // Vertices that exist before the push. Any vertex not in this set after ExecuteCommand is
         // new and gets snapped.
         HashSet<IwPolyVertex> oldVerts = new HashSet<IwPolyVertex>();
         foreach (IwPolyVertex pv in workingPolyBrep.GetPolyVertices())
         {
            oldVerts.Add(pv);
         }

         HashSet<IwPolyFace> oldFaces = new HashSet<IwPolyFace>();
         foreach (IwPolyFace pf in workingPolyBrep.GetPolyFaces())
         {
            oldFaces.Add(pf);
         }

         // Only the level-of-detail tweaker is updated afterwards; no reference-mesh tweaker step
         // follows.
         m_thicken = new IwThickenPMO(m_faceGroups, edgeChangedDirectionLengths, isPull, this.InitialPushDistance);
         m_thicken.ExecuteCommand(workingPolyBrep);


         IwTArray<IwPolyFace> otherFaces = new IwTArray<IwPolyFace>();
         if (m_thicken.CopiedFaces != null && SubDExec.LevelOfDetailTweaker != null)
         {
            // Updates the tweaker with the copied faces, then disposes the operation's split and
            // copied lists and clears them.
            SubDExec.LevelOfDetailTweaker.UpdateForOperation(SubDExec.ControlMesh, m_thicken.CopiedFaces, isPull);
            if (m_thicken.SplitVertices != null)
            {
               m_thicken.SplitVertices.Dispose();
               m_thicken.SplitVertices = null;
            }
            if (m_thicken.SplitEdges != null)
            {
               m_thicken.SplitEdges.Dispose();
               m_thicken.SplitEdges = null;
            }
            if (m_thicken.CopiedVertices != null)
            {
               m_thicken.CopiedVertices.Dispose();
               m_thicken.CopiedVertices = null;
            }
            if (m_thicken.CopiedEdges != null)
            {
               m_thicken.CopiedEdges.Dispose();
               m_thicken.CopiedEdges = null;
            }
            if (m_thicken.CopiedFaces != null)
            {
               foreach (Tuple<IwPolyFace, IwPolyFace> pair in m_thicken.CopiedFaces)
               {
                  otherFaces.Add(pair.Item2);
               }
               m_thicken.CopiedFaces.Dispose();
               m_thicken.CopiedFaces = null;
            }
         }

         Dictionary<IwPolyVertex, IwVector3d> unplacedVertices = new Dictionary<IwPolyVertex, IwVector3d>();
         foreach (IwPolyVertex pv in workingPolyBrep.GetPolyVertices())
         {
            if (!oldVerts.Contains(pv))
            {
               unplacedVertices.Add(pv, IwVector3d.Zero);
            }
         }
         this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(unplacedVertices);

         // Collects every face not in the starting selection, including faces created by the push.
         // With no face selection, all original faces are kept and only the created ones are
         // deleted.
         IwTArray<IwPolyFace> toDel = new IwTArray<IwPolyFace>();
         foreach(IwPolyFace pf in workingPolyBrep.GetPolyFaces())
         {
            if (!initialSelectedFaces.Contains(pf))
            {
               toDel.Add(pf);
            }
         }
         workingPolyBrep.DeletePolyFaces(toDel, false, true, true);

         Dictionary<object, object> ogObjMap = new Dictionary<object, object>();
         // Copies the surviving faces into the snapshot and fills ogObjMap from each source object
         // to its copy.
         origPolyBrep.CopyFacesFrom(workingPolyBrep, initialSelectedFaces, false, true, null, ogObjMap, false, false);
         
         origPolyBrep.IDMappersClear();
         // IDs are regenerated before the new selection reads UniqueId, so the selection uses the
         // copy's IDs.
         origPolyBrep.IDMappersGenerateUniqueIDs();
         IwTArray<IwPolyFace> newFacesSelected = new IwTArray<IwPolyFace>();
         foreach(IwPolyFace pf in initialSelectedFaces)
         {
            // The dictionary indexer throws if a selected face was not mapped by the copy. A
            // mapping that is not a face is skipped by the as-cast.
            IwPolyFace copied = ogObjMap[pf] as IwPolyFace;
            if (copied != null)
            {
               newFacesSelected.Add(copied);
            }
         }

         // From here on, the snapshot is the control mesh, not the mesh the thicken ran on.
         SubDExec.ControlMesh = origPolyBrep;
         this.SubDExec.ControlMesh.UpdateNormalInformation();

         base.SubDExec.Invalidate(ValidationTypes.Recompute);
         base.SubDExec.Invalidate(ValidationTypes.Draw);
         GeomCommandExecutionResult ret = new GeomCommandExecutionResult(GeomOperationTypes.All);
         // Selects the copied faces by their regenerated IDs.
         var vertexSelection = new PolyFaceSelection(SubDExec);
         foreach (IwPolyFace pf in newFacesSelected)
         {
            vertexSelection.Add(pf.UniqueId);
         }
         ret.NewSelection = vertexSelection;
         return ret;
      }

      protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
      {
         // Reverses the push through m_thicken on the current control mesh, then reverses the
         // recorded tweak-table edits.
         m_thicken.Undo(SubDExec.ControlMesh);
         UndoTweakTableEdits();

         return GeomOperationTypes.All;
      }

      public override string GetName()
      {
         return CommandLabels.Thicken;
      }

      #endregion
   }
}
