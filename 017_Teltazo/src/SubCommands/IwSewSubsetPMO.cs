using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Sews a chosen set of faces on their own with a tolerance scaled to the model size, then copies
  /// them back and reports them in m_selectedFaces.
  /// </summary>
  [Serializable]
  [PersistedContract("psiw.subcommands.iwsewsubsetpmo", 1)]
  public class IwSewSubsetPMO : IwPolyModelingOperation
  {
    [NonSerialized]
    protected IwTArray<IwPolyFace> m_facesToSew;

    [NonSerialized]
    public IwTArray<IwPolyFace> m_selectedFaces;

    /// <summary>
    /// Only this fraction is saved with the step; the face list is rebuilt by the caller.
    /// </summary>
    [PersistedField(1)]
    protected double m_sewingTolerancePercentage;


    /// <summary>
    /// Initializes a new instance of this operation class.
    /// </summary>
    public IwSewSubsetPMO() { }

    /// <summary>
    /// Initialzes a new instance of the IwSewSubsetPMO class,
    /// </summary>
    /// <param name="facesToDelete">
    /// Faces that are to be sewn.
    /// </param>
    /// <param name="sewTolPercent">Sew tolerance percentage
    /// </param>
    public IwSewSubsetPMO(IwTArray<IwPolyFace> facesToDelete,
      double sewTolPercent)
    {
      m_facesToSew = new IwTArray<IwPolyFace>(facesToDelete);
      m_sewingTolerancePercentage = sewTolPercent;
    }

    /// <summary>
    /// Method called EVERY TIME the command hast to update the model.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      WritePolyBrepToUndoStream(polyBrep);
      UndoDisabled = true;

      if (m_selectedFaces != null)
        m_selectedFaces.Dispose();
      // m_selectedFaces is renewed on every run, and stays empty when no faces were given.
      m_selectedFaces = new IwTArray<IwPolyFace>();
      UndoDisabled = true;

      var list = m_facesToSew;

      
      if (list != null && list.Size > 0)
      {
        IwPolyBrep extractedPolyBrep;

        var extent = new IwExtent3d();
        polyBrep.CalculateBoundingBox(ref extent);
        // The tolerance scales with the model's size; for example, a bounding-box diagonal of 200
        // and a fraction of 0.01 give a sewing tolerance of 2.
        var sewingTol = extent.DiagonalVector.Length() * m_sewingTolerancePercentage;
        CreateExtractedBrep(polyBrep, m_facesToSew, out extractedPolyBrep);

        int ndeletes;
        int nedgesdeleted;
        // Sewing happens in an extracted copy, so the wider tolerance only affects the chosen
        // faces.
        extractedPolyBrep.Sew(sewingTol, true, true, true, 
          out ndeletes, out nedgesdeleted);
        // The model's own tolerance is put back before the faces are copied back into the model.
        extractedPolyBrep.SetTolerance(polyBrep.Tolerance, true);
        var newFaces = extractedPolyBrep.GetPolyFaces();

        var faceMap = new Dictionary<object, object>();
        polyBrep.CopyFacesFrom(extractedPolyBrep, newFaces, false, true, null, faceMap, true, true);

        foreach (var newFace in newFaces)
        {
          // faceMap maps each extracted face to its copy in the model; a face missing from the map
          // would throw here.
          var newFace2 = faceMap[newFace] as IwPolyFace;
          m_selectedFaces.Add(newFace2);
        }

        // A second sew at the model tolerance joins the reinserted faces to their neighbours,
        // without the extra options used above.
        polyBrep.Sew(polyBrep.Tolerance, true, false, false,
          out ndeletes, out nedgesdeleted);
      }
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Method called when the command is created.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Call when the user wish to undo a command.
    /// </summary>
    /// <param name="polyBrep">Model to modify/update.</param>
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
      return UpdatePolyBrepFromUndoStream(polyBrep);
    }
  }
}
