/*
 * Meshes the swept B-spline surface pSweep into a quad grid, either a closed box form with holes
 * filled or an open cylinder form snapped to the SubD reference geometry. The mesh is built in a
 * fresh IwPolyBrep. The brep passed to execution is only snapshotted to the undo stream first.
 * Each builder flips the new mesh if its face nearest viewPoint points along viewVector, sews
 * coincident edges, records the faces and moves them into subd.ControlMesh.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SubCommands
{
  [Serializable]
  [PersistedContract("psiw.subcommands.iwwraparoundpmo", 1)]
  public class IwWrapAroundPMO : IwPolyModelingOperation
  {

    /// <summary>
    /// Chooses CreateBoxGrid when true and CreateCylinderGrid when false.
    /// </summary>
    [PersistedField(1)]
    public bool createSolids;
    /// <summary>
    /// Grid density, defaulting to ten by ten; the box form passes only the row count.
    /// </summary>
    [PersistedField(2)]
    public int numberRows;
    [PersistedField(3)]
    public int numberCols;
    /// <summary>
    /// Used only by ValidateBrepOrientation to decide whether the new mesh is flipped.
    /// </summary>
    [PersistedField(4)]
    public IwVector3d viewPoint;
    [PersistedField(5)]
    public IwVector3d viewVector;
    [PersistedField(6)]
    public SubDExecutive subd;
    [PersistedField(7)]
    public IwBSplineSurface pSweep;
    [PersistedField(8)]
    public IwTArray<IwVector2d> uvParamsOfRails;
    [PersistedField(9)]
    public IwTArray<IwBSplineCurve> openCurves;
    [PersistedField(10)]
    public IwTArray<IwBSplineCurve> closedCurves;
    /// <summary>
    /// Faces from the latest build, not persisted; Undo deletes these.
    /// </summary>
    [NonSerialized]
    IwTArray<IwPolyFace> createdFaces;

    public IwWrapAroundPMO()
    {
      createSolids = false;
      numberCols = 10;
      numberRows = 10;
      createdFaces = new IwTArray<IwPolyFace>();
    }
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
      // The snapshot is taken before building, although neither builder touches polyBrep.
      WritePolyBrepToUndoStream(polyBrep);
      if (createSolids)
        CreateBoxGrid(pSweep);
      else
        CreateCylinderGrid(pSweep);

      return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Requires a non-empty array, since faces[0] supplies the brep to flip.
    /// </summary>
    public void ValidateBrepOrientation(IwTArray<IwPolyFace> faces)
    {
      IwPolyBrep brep = faces[0].PolyBrep;
      double dist = 1.7976931348623158e+307;
      IwPolyFace foundFace = null;
      for (int i = 0; i < faces.Size; i++)
      {
        // The face nearest viewPoint, measured from its GetPoint, stands in for the visible side.
        double faceDist = faces[i].GetPoint().DistanceBetween(viewPoint);
        if (faceDist < dist)
        {
          dist = faceDist;
          foundFace = faces[i];
        }
      }
      IwVector3d normal = foundFace.GetNormal();
      // viewVector is the view ray's direction.
      IwVector3d viewNormal = viewVector;
      viewNormal.Unitize();
      // A non-negative dot product means the normal points along the view ray, away from the
      // viewer or sideways, so the whole brep is reversed. For example, a view vector (0,0,-1)
      // with a normal (0,0,-1) gives 1 and flips the brep.
      if (normal.Dot(viewNormal) >= 0)
        brep.ReverseOrientation();
    }
    private void CreateSurfaceAndSew(IwBSplineSurface pSweep)
    {
      createdFaces.ReSet();
      IwPolyBrep polyBrep = new IwPolyBrep(1e-12);
      IwTArray<IwPointGrid> pointGrids = new IwTArray<IwPointGrid>();
      IwTArray<IwPolyVertexGrid> polyGrids = new IwTArray<IwPolyVertexGrid>();
      //calculate pointGrids
      for (int i = 0; i < uvParamsOfRails.Size; ++i)
      {
        double start = uvParamsOfRails[i].x;
        double end;
        if (i == uvParamsOfRails.Size)
          end = uvParamsOfRails[0].x;
        else
          end = uvParamsOfRails[i].x;
        IwPointGrid grid = new IwPointGrid((int)(end - start) * numberRows, numberCols);
        pointGrids.Add(grid);
      }
      int ptGridCount = pointGrids.Size;
      for (int i = 0; i < pointGrids.Size; i++)
      {
        IwPolyVertexGrid grid = new IwPolyVertexGrid(polyBrep, pointGrids[0]);
        polyGrids.Add(grid);
      }
    }

    private void CreateBoxGrid(IwBSplineSurface pSweep)
    {
      createdFaces.ReSet();
      IwPolyBrep polyBrep = new IwPolyBrep(1e-12);
      // Orientation is fixed before sewing, so sewing works on consistently facing faces.
      IwPolyVertexGrid grid = new IwPolyVertexGrid(polyBrep, pSweep, numberRows);
      grid.CreatePolyVertices();
      IwPolyShell shell = polyBrep.CreateEmptyShell();
      grid.CreateFacesFromVertexGrid(shell);

      IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
      polyBrep.GetPolyFaces(faceArray);
      ValidateBrepOrientation(faceArray);

      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      polyBrep.GetPolyEdges(edges);
      bool success;
      int numberOfBreaks;
      // Joins coincident edges by topology within the brep tolerance, making the grid one
      // connected mesh.
      polyBrep.SewWithTopologyOnly(edges, polyBrep.Tolerance, true, true, 0, out success, out numberOfBreaks);

      // Caps the open boundaries to close the box form.
      polyBrep.FillLaminaHoles(10,null,null,false,false);
      // Faces are read again after hole filling, so the cap faces are also recorded and moved.
      polyBrep.GetPolyFaces(faceArray);
      foreach (IwPolyFace face in faceArray)
        createdFaces.Add(face);

      IwPolyBrep subdMesh = subd.ControlMesh;
      polyBrep.MoveFaces(faceArray, subdMesh);

    }

    private void CreateCylinderGrid(IwBSplineSurface pSweep)
    {
      createdFaces.ReSet();
      IwPolyBrep polyBrep = new IwPolyBrep(1e-12);
      // Uses both row and column counts, unlike the box form.
      IwPolyVertexGrid grid = new IwPolyVertexGrid(polyBrep, pSweep, numberRows, numberCols, 0);
      grid.CreatePolyVertices();
      IwPolyShell shell = polyBrep.CreateEmptyShell();
      grid.CreateFacesFromVertexGrid(shell);
      IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
      polyBrep.GetPolyFaces(faceArray);
      // Faces are recorded before any flip; the reversal keeps the same face objects.
      foreach (IwPolyFace face in faceArray)
        createdFaces.Add(face);
      ValidateBrepOrientation(faceArray);




      IwTArray<IwPolyVertex> vertexArray = new IwTArray<IwPolyVertex>();
      polyBrep.GetPolyVertices(vertexArray);
      IwTArray<IwPolyFace> combinedArray = new IwTArray<IwPolyFace>();
      // Each vertex is constrained to the reference and snapped to the closest point on
      // subd.ReferenceGeometry within 1e-6. If no closest point is found, the vertex keeps its
      // grid position.
      for (int i = 0; i < vertexArray.Size; i++)
      {
        IwVector3d point = vertexArray[i].Point;
        vertexArray[i].IsConstrainedToReference = true;
        double u;
        IwVector3d point2;
        int index;
        bool closestPoint = subd.ReferenceGeometry.ClosestPoint(point, 1e-6, out u, out point2, out index);
        if (!closestPoint)
          continue;
        else
          vertexArray[i].Point = point2;

      }
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      polyBrep.GetPolyEdges(edges);
      bool success;
      int numberOfBreaks;
      polyBrep.SewWithTopologyOnly(edges, polyBrep.Tolerance, true, true, 0, out success, out numberOfBreaks);

      
      IwPolyBrep subdMesh = subd.ControlMesh;
      polyBrep.MoveFaces(faceArray, subdMesh);
     // Runs on the control mesh after the move, so the open cylinder's boundary edges are
     // included.
     subdMesh.CreateWireEdgesOnLaminas();
    }



    /// <summary>
    /// Undoes the command by deleting the faces it created.
    /// </summary>
    /// <param name="polyBrep">The PolyBrep that was modified by the command.</param>
    /// <returns>Indicates success / failure in restoring the PolyBrep to its previous state.</returns>
    public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
    {
      IwModelerErrorCodes error = IwModelerErrorCodes.Success;

      // Deletes faces from the brep passed in, not from subd.ControlMesh.
      foreach (IwPolyFace face in createdFaces)
      {
        polyBrep.DeletePolyFace(face, false, true, true);
      }

      return error;
    }


    /// <summary>
    /// Does nothing and reports success.
    /// </summary>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
      return IwModelerErrorCodes.Success;
    }
  }
}
