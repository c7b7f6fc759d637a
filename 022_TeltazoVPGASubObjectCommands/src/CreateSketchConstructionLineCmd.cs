/*
 * A command that adds a construction line to the sketch between two vertex IDs and two points. The
 * constructor sets the endpoints and turns on all snapping kinds. ExecuteInternal builds an
 * IwCreateSketchConstructionLineSKO and runs it on the sketch held by SketchExec. That operation
 * object is kept so UndoInternal can reverse it, and EdgeClassType reads and writes its class
 * type. A copy is rebuilt from the same IDs and points.
 */
using System;


using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
   [Serializable]
   public class CreateSketchConstructionLineCmd : AbstractSketchingCmd
   {
      /// <summary>
      /// The start and end vertex IDs go to the operation unchanged.
      /// </summary>
      private int m_startID;
      private int m_endID;
      private SolidsSharp.Core.IwVector3d m_startPoint = new SolidsSharp.Core.IwVector3d();
      private SolidsSharp.Core.IwVector3d m_endPoint = new SolidsSharp.Core.IwVector3d();
      /// <summary>
      /// Exists only between ExecuteInternal and UndoInternal.
      /// </summary>
      private IwCreateSketchConstructionLineSKO m_createSketchConstructionLineSKO;

      #region Public Properties
      public int StartVertexID
      {
         get { return this.m_startID; }
         set { this.m_startID = value; }
      }

      public int EndVertexID
      {
         get { return this.m_endID; }
         set { this.m_endID = value; }
      }

      public SolidsSharp.Core.IwVector3d StartPoint
      {
         get { return this.m_startPoint; }
         set { this.m_startPoint = value; }
      }

      public SolidsSharp.Core.IwVector3d EndPoint
      {
         get { return this.m_endPoint; }
         set { this.m_endPoint = value; }
      }
      #endregion

      /// <summary>
      /// Works on the operation object, so it can only be used after ExecuteInternal has created it
      /// and before UndoInternal clears it; until then the field is null.
      /// </summary>
      public SolidsSharp.Curve.IwSKCClassType EdgeClassType
      {
         get { return m_createSketchConstructionLineSKO.edgeClassType; }
         set { m_createSketchConstructionLineSKO.edgeClassType = value; }
      }

      /// <summary>
      /// Along with the vertex, edge and face snapping, turns on axis and viewport vertex alignment
      /// snapping, and sketches in the construction plane rather than the view plane.
      /// </summary>
      public CreateSketchConstructionLineCmd(SketchExecutive executive,
         int startID, int endID, SolidsSharp.Core.IwVector3d startPoint, SolidsSharp.Core.IwVector3d endPoint)
         : base(executive)
      {
         this.StartVertexID = startID;
         this.EndVertexID = endID;
         this.StartPoint = startPoint;
         this.EndPoint = endPoint;
         this.VertexSnapping = true;
         this.AxisSnapping = true;
         this.ViewportVertexAlignmentSnapping = true;
         this.EdgeSnapping = true;
         this.FaceSnapping = true;
         this.SketchInViewPlane = false;
         this.SketchInConstructionPlane = true;
      }

      public override AbstractSubObjectCommand Copy()
      {
         // The same point references are handed to the copy, so it starts with the same endpoints;
         // CopyTo is then given the new command.
         CreateSketchConstructionLineCmd newCommand = new CreateSketchConstructionLineCmd(SketchExec, this.StartVertexID, this.EndVertexID, this.StartPoint, this.EndPoint);
         this.CopyTo(newCommand);
         return newCommand;
      }

      /// <summary>
      /// Reports that the command can't be updated in place.
      /// </summary>
      protected override bool CanUpdateInPlace()
      {
         return false;
      }

      protected override GeomOperationTypes UpdateInPlace()
      {
         return GeomOperationTypes.Geometry;
      }

      /// <summary>
      /// A new operation object is made on each run, replacing any earlier one.
      /// </summary>
      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         SolidsSharp.Curve.IwSketch sketch = SketchExec.Sketch;
         this.m_createSketchConstructionLineSKO = new IwCreateSketchConstructionLineSKO(this.StartVertexID, this.EndVertexID, this.StartPoint, this.EndPoint);
         m_createSketchConstructionLineSKO.ExecuteCommand(sketch);
         return new GeomCommandExecutionResult(GeomOperationTypes.All);
      }

      /// <summary>
      /// There is no null check, so this must follow a successful ExecuteInternal; clearing the
      /// field afterwards means a second call would fail.
      /// </summary>
      protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
      {
         m_createSketchConstructionLineSKO.Undo(SketchExec.Sketch);
         m_createSketchConstructionLineSKO = null;
         // Reports geometry and topology changes, while ExecuteInternal reports All.
         return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
      }

   }
}
