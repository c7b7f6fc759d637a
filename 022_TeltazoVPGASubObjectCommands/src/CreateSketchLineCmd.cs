/*
 * A command that adds a line to the sketch between two vertex IDs and two points. The constructor
 * sets the endpoints and turns on all snapping kinds. ExecuteInternal builds an
 * IwCreateSketchLineSKO and runs it on the sketch held by SketchExec. The operation object is kept
 * so UndoInternal can reverse it. It also registers a LineLength parameter with a default and a
 * minimum that can be set from a dialog.
 */
using System;


using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
   [Serializable]
   public class CreateSketchLineCmd : AbstractSketchingCmd
   {
      /// <summary>
      /// Both start at -1, but the constructor always overwrites them.
      /// </summary>
      private int m_startVertexID = -1;
      private int m_endVertexID = -1;
      private SolidsSharp.Core.IwVector3d m_startPoint = new SolidsSharp.Core.IwVector3d();
      private SolidsSharp.Core.IwVector3d m_endPoint = new SolidsSharp.Core.IwVector3d();
      /// <summary>
      /// A plain property here, not tied to the operation object.
      /// </summary>
      public SolidsSharp.Curve.IwSKCClassType EdgeClassType { get; set; }

      /// <summary>
      /// Set by ExecuteInternal and cleared by UndoInternal.
      /// </summary>
      private IwCreateSketchLineSKO m_createSketchLineSKO;
      #region Public Properties
      public int StartVertexID
      {
         get { return this.m_startVertexID; }
         set { this.m_startVertexID = value; }
      }

      public int EndVertexID
      {
         get { return this.m_endVertexID; }
         set { this.m_endVertexID = value; }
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
      /// The setter sends the value through SnapAndTruncate before it is stored, so a read can
      /// return something other than what was set.
      /// </summary>
      [DialogDefaultable]
      public Distance LineLength { get { return GetValue(LineLengthTemplate); } set { SetValue(LineLengthTemplate, GlobalFramework.UICallback.SnapAndTruncate(value)); } }
      /// <summary>
      /// Registered once for the type: default 1 inch, minimum 0.00001 inch, and default(Distance)
      /// for the maximum and the last argument.
      /// </summary>
      public static readonly ParameterTemplate<Distance> LineLengthTemplate = ParameterTemplate.Register<Distance>(
            "LineLength",
            typeof(CreateSketchLineCmd),
            1.Inches(), // default;
            0.00001.Inches(), // min
            default(Distance), // max;
            default(Distance));

      /// <summary>
      /// Writes the fields directly; the snap flags match those of the construction line command.
      /// </summary>
      public CreateSketchLineCmd(SketchExecutive executive,
         int startVertexID, int endVertexID,
         SolidsSharp.Core.IwVector3d startPoint, SolidsSharp.Core.IwVector3d endPoint)
         : base(executive)
      {
         this.m_startVertexID = startVertexID;
         this.m_endVertexID = endVertexID;
         this.m_startPoint = startPoint;
         this.m_endPoint = endPoint;
         this.AxisSnapping = true;
         this.ViewportVertexAlignmentSnapping = true;
         this.VertexSnapping = true;
         this.EdgeSnapping = true;
         this.FaceSnapping = true;
         this.SketchInViewPlane = false;
         this.SketchInConstructionPlane = true;
      }

      /// <summary>
      /// The copy is made from the same IDs and point references; EdgeClassType and LineLength
      /// aren't passed on here, and CopyTo is then given the new command.
      /// </summary>
      public override AbstractSubObjectCommand Copy()
      {
         CreateSketchLineCmd newCommand = new CreateSketchLineCmd(SketchExec, this.m_startVertexID, this.m_endVertexID, this.m_startPoint, this.m_endPoint);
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
      /// A new operation object is made on each run from the stored IDs and points.
      /// </summary>
      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         SolidsSharp.Curve.IwSketch sketch = SketchExec.Sketch;
         this.m_createSketchLineSKO = new IwCreateSketchLineSKO(this.m_startVertexID, this.m_endVertexID, this.m_startPoint, this.m_endPoint);
         m_createSketchLineSKO.ExecuteCommand(sketch);
         return new GeomCommandExecutionResult(GeomOperationTypes.All);
      }

      /// <summary>
      /// There is no null check, so this must follow a successful ExecuteInternal; a second call
      /// after clearing would fail.
      /// </summary>
      protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
      {
         this.m_createSketchLineSKO.Undo(SketchExec.Sketch);
         this.m_createSketchLineSKO = null;
         // Reports geometry and topology changes, while ExecuteInternal reports All.
         return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
      }

   }
}
