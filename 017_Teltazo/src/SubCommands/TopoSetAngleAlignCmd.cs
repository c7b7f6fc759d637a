/*
 * Rotates one of two adjacent selected faces about their shared edge until the angle between them
 * matches a user-set value. The constructor measures the current angle, which becomes both the
 * persisted baseline and the dialog's starting value. ExecuteInternal rotates the moving face by
 * the difference between that baseline and the desired angle, then applies the result as one
 * move-vertices command. The static measuring helper reports failure unless exactly two faces with
 * a pair of shared edge entries are selected.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Command sets the dihedral angle between two selected faces to the specified value by rotating
  /// about a line that is parallel to the shared edge and contains the first vertex of that edge
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.toposetanglealigncmd", 1)]
  public class TopoSetAngleAlignCmd : InteractiveSubDCommand
  {
    /// <summary>
    /// Editable in degrees from 5 to 355 in steps of 3; the constructor starts it at the measured
    /// angle.
    /// </summary>
    [AngleParam(AngleUnits.Degrees, Title = "Rotation Angle", Default = 0.0, Min = 5.0, Max = 355.0, Inc = 3.0)]
    [DialogDefaultable]
    public Angle DesiredAngle
    {
      get => GetValue<Angle>(nameof(DesiredAngle));
      set => SetValue(nameof(DesiredAngle), value, true);
    }

    /// <summary>
    /// Angle measured at construction. The applied rotation is always relative to this value, not
    /// to the mesh's angle at execution time.
    /// </summary>
    [PersistedField(2)]
    private double m_currentAngle;

    [field: PersistedField(1)]
    protected IwMoveVerticesPMO m_moveVerticesCMD { get; set; }

    public TopoSetAngleAlignCmd(SubDExecutive executive)
    : base(executive)
    {
      // Constructing without two faces that share an edge trips the assertion, and the baseline
      // stays 0.
      if (!GetAngleDegBetweenSelectedFacesWithSharedEdge(SubDExec, out m_currentAngle))
        IwAssert.Fails();

      DesiredAngle = new Angle(AngleUnits.Degrees, m_currentAngle);
    }

    public override string GetTypeName()
    {
      return "Make Equal Angle";
    }

    public override Uri GetURI()
    {
      return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_SetAngle_32.png");
    }

    protected override void Dispose(bool disposing)
    {
      if (!IsDisposed)
      {
        if (disposing)
        {
          if (m_moveVerticesCMD != null)
            m_moveVerticesCMD.Dispose();
        }
        base.Dispose(disposing);
      }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      SubDExec.Invalidate(ValidationTypes.None);
      SubDExec.Invalidate(ValidationTypes.None);

      var moveToOffsetMap = new Dictionary<IwPolyVertex, IwVector3d>();

      // NOTE: Using set axis for rotation & not DesiredAngle or m_currentAngle allows multi-valued cases like 90 & 270, 89 & 269, etc. to behave properly!
      PolyFaceSelection currentSelection = SubDExec.CurrentSelection as PolyFaceSelection;
      if (currentSelection != null && currentSelection.GetSelectionCount() == 2)
      {
        if (currentSelection.FirstObjectSelected > 0)
        {
          IwTArray<IwPolyFace> faces = currentSelection.GetSelectedFaces();
          // The first-selected face stays fixed and the other one rotates, so selection order, not
          // array order, decides which is which.
          IwPolyFace fixedFace = faces[0];
          IwPolyFace moveFace = faces[1];
          if (faces[1].UniqueId == currentSelection.FirstObjectSelected)
          {
            fixedFace = faces[1];
            moveFace = faces[0];
          }
          else if (fixedFace.UniqueId != currentSelection.FirstObjectSelected)
            IwAssert.Fails(); // One of the faces should be the first face selected, which dictates the fixed axis

          IwTArray<IwPolyEdge> sharedEdges = currentSelection.GetEdgesBetweenSelectedFaces();
          // The two shared edge entries are told apart by their owning face; the one on the fixed
          // face supplies the axis direction.
          IwPolyEdge sharedEdge = sharedEdges[0];
          if (sharedEdges[1].PolyFace == fixedFace)
            sharedEdge = sharedEdges[1];

          // NOTE: Using positive axis makes the rotation angle match the combined angle value of both faces from GetAngleDegBetweenSelectedFacesWithSharedEdge!
          IwVector3d rotationAxis = sharedEdge.CCWVector;
          rotationAxis.Unitize();

          // An identity frame at the origin, rotated, becomes the rigid transform applied to each
          // vertex. For example, a measured 120 and a desired 90 give a 30 degree rotation about
          // the axis through the shared edge's start point.
          IwAxis2Placement rotationPlane = new IwAxis2Placement(IwVector3d.Zero, IwVector3d.UnitX, IwVector3d.UnitY);
          double angleDelta = m_currentAngle - DesiredAngle.AngleInUnits;
          rotationPlane.RotateAboutAxisAtPointDegrees(angleDelta, sharedEdges[0].StartPoint, rotationAxis);


          IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
          HashSet<IwPolyVertex> allVerts = new HashSet<IwPolyVertex>();
          moveFace.GetPolyVertices(verts);
          foreach (IwPolyVertex curVert in verts)
          {
            if (!allVerts.Contains(curVert))
              allVerts.Add(curVert);
          }

          // The shared edge's vertices lie on the axis and belong to both faces, so only the
          // moving face's other vertices get offsets.
          allVerts.Remove(sharedEdge.StartVertex);
          allVerts.Remove(sharedEdge.EndVertex);
          foreach (IwPolyVertex curVert in allVerts)
          {
            IwVector3d newPoint = rotationPlane.TransformPoint(curVert.Point);

            moveToOffsetMap.Add(curVert, newPoint - curVert.Point);
          }
        }
      }

      // Code end

      m_moveVerticesCMD = new IwMoveVerticesPMO(moveToOffsetMap);

      m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

      SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveToOffsetMap);

      return new GeomCommandExecutionResult(GeomOperationTypes.All);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      m_moveVerticesCMD.Undo(SubDExec.ControlMesh);

      return GeomOperationTypes.All;
    }


    /// <summary>
    /// Reports 360 minus the first shared edge's binormal angle, so 200 becomes 160. For any
    /// selection other than two faces with exactly two shared edge entries, it returns false with
    /// an angle of 0.
    /// </summary>
    public static bool GetAngleDegBetweenSelectedFacesWithSharedEdge(SubDExecutive subDExec, out double angle)
    {
      angle = 0.0;

      var selection = subDExec.CurrentSelection as PolyFaceSelection;
      if (selection == null || selection.GetSelectionCount() != 2)
        return false;

      IwTArray<IwPolyEdge> sharedEdges = selection.GetEdgesBetweenSelectedFaces();
      if (sharedEdges.Size != 2)
        return false;

      angle = 360.0 - sharedEdges.FirstElement.CalculateBinormalAngleInDegrees();

      return true;
    }

    public override string GetName()
    {
      return ("Set Angle");
    }
  }
}
