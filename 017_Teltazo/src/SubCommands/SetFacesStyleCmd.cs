/*
 * Changes the subdivision style of the faces in the current face selection as an undoable command.
 * ExecuteInternal either runs a removal operation, when FaceStyle is QuadDominant, or runs a set
 * operation that carries a new FaceSubDAttr. The operation it builds is kept in a persisted field
 * so UndoInternal and Dispose can reach it later.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  [PersistedContract("psiw.subcommands.setfacesstylecmd", 1)]
  [Serializable]
  public class SetFacesStyleCmd : SubDCommand
  {
    [field: PersistedField(1)]
    public FaceSubDStyle FaceStyle { get; set; }
    /// <summary>
    /// Only one of these two is created per execution, chosen by FaceStyle, so each is null-checked
    /// before undo or disposal.
    /// </summary>
    [PersistedField(2)]
    IwSetFacesAttributePMO m_setFaceAttribute;
    [PersistedField(3)]
    IwRemoveFacesAttributePMO m_removeFaceAttrubute;

    public override bool IsGeometricOnly
    {
      get
      {
        return true;
      }
    }

    public SetFacesStyleCmd(SubDExecutive executive)
      : base(executive)
    {
    }

    protected override void Dispose(bool disposing)
    {
      if (!this.IsDisposed)
      {
        if (disposing)
        {
          if (m_setFaceAttribute != null)
            m_setFaceAttribute.Dispose();

          if (m_removeFaceAttrubute != null)
            m_removeFaceAttrubute.Dispose();
        }

        base.Dispose(disposing);
      }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
      PolyFaceSelection pfs = this.SubDExec.CurrentSelection as PolyFaceSelection;
      // A selection of any other kind makes the cast yield null and fails this assert.
      IwAssert.NotNull(pfs);

      IwTArray<IwPolyFace> selectedFaces = pfs.GetSelectedFaces();

      // QuadDominant is applied by removing the face attribute that the operation identifies by
      // 323, not by storing that style.
      if (FaceStyle == FaceSubDStyle.QuadDominant)
      {
        m_removeFaceAttrubute = new IwRemoveFacesAttributePMO(selectedFaces, 323);
        m_removeFaceAttrubute.ExecuteCommand(SubDExec.ControlMesh);
      }
      else
      {
        // Every other style gets a fresh attribute with fixed fillet settings.
        FaceSubDAttr attr = new FaceSubDAttr();
        attr.Style = FaceStyle;
        attr.FilletOffsetDistance = 7;
        attr.FilletMagnitudeType = IwMagnitudeType.Natural;
        m_setFaceAttribute = new IwSetFacesAttributePMO(selectedFaces, attr);
        m_setFaceAttribute.ExecuteCommand(SubDExec.ControlMesh);
      }

      GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.Topology);
      return result;
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
      if (m_setFaceAttribute != null)
        m_setFaceAttribute.Undo(SubDExec.ControlMesh);

      if (m_removeFaceAttrubute != null)
        m_removeFaceAttrubute.Undo(SubDExec.ControlMesh);

      return GeomOperationTypes.Topology;
    }

    public override string GetName()
    {
      return "Change Face Attribute";
    }
  }
}
