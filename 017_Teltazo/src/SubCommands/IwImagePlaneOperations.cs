/*
 * Applies edits to a brep whose image-plane face has ID 1, either by moving its vertices or by
 * rescaling and transforming its planar surface. ExecuteCommand calls the subclass's
 * ExecuteCommandInternal and undoes it when an IwException is thrown. Vertex moves record each
 * vertex's prior position by unique ID so that they can be reversed, and Update rebuilds the
 * result after undoing the earlier one. Every path ends in UpdateImagePlane, which refits the
 * plane's UV domain, edge curves and trim curves to the current vertices.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

#endregion // Using Directives

namespace Teltazo.SubCommands
{

[Serializable]
public abstract class IwImagePlaneOperation: IDisposable
{
  public bool UndoDisabled { get; set; }
  protected internal IwTArray<KeyValuePair<int, IwVector3d>> MoveVerticesUndo { get; private set; }

  protected IwImagePlaneOperation() {
    this.MoveVerticesUndo = new IwTArray<KeyValuePair<int, IwVector3d>>();
  }
  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }
  protected void Dispose (bool disposing) {
    if (disposing) {
      this.MoveVerticesUndo.Dispose();
    }
  }
  public IwModelerErrorCodes ExecuteCommand(IwBrep brep) {    
    try {
      return this.ExecuteCommandInternal(brep);
    } catch(IwException) {
      // A failed execution is rolled back before it reports UnknownError, so recorded vertex moves
      // are reverted and the plane is rebuilt.
      this.Undo(brep);
      return IwModelerErrorCodes.UnknownError;
    }
  }
  protected abstract IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep);

  public virtual IwModelerErrorCodes UndoVertexMovement(IwBrep brep) {
    if (this.MoveVerticesUndo != null) {
      // Records are replayed newest first, so a vertex moved twice ends at its earliest recorded
      // position. Vertices no longer found by ID are skipped, and the plane is not rebuilt here.
      for (int i = this.MoveVerticesUndo.Size - 1; i >= 0; --i) {
        KeyValuePair<int, IwVector3d> movement = this.MoveVerticesUndo[i];
        IwVertex vertex = brep.GetVertexFromID(movement.Key);
        if (vertex != null) {
          vertex.Point = movement.Value;
        }
      }
      this.MoveVerticesUndo.ReSet();
    }
    return IwModelerErrorCodes.Success;
  }
  public virtual IwModelerErrorCodes Undo(IwBrep brep) {
    if (MoveVerticesUndo != null) {
      for (int i = MoveVerticesUndo.Size - 1; i >= 0; --i) {
        KeyValuePair<int, IwVector3d> kvp = MoveVerticesUndo[i];
        IwVertex vertex = brep.GetVertexFromID(kvp.Key);
        // Unlike UndoVertexMovement, each recorded vertex ID must still resolve, and the image
        // plane is rebuilt afterwards.
        vertex.Point = kvp.Value;
      }
      MoveVerticesUndo.ReSet();
    }
    UpdateImagePlane(brep);
    return IwModelerErrorCodes.Success;
  }
  public abstract IwModelerErrorCodes Update(IwBrep brep);
  
  // Overrideable interface to move vertices.  Sub classes can override these defaults if they want to.
  public IwModelerErrorCodes MoveVertices(Dictionary<IwVertex, IwVector3d> vertexMovements) {
    // Each value is a displacement added to the vertex, not a target position. A vertex at (1,0,0)
    // with value (0,2,0) ends at (1,2,0), and (1,0,0) is recorded for undo unless UndoDisabled is
    // set.
    foreach (KeyValuePair<IwVertex, IwVector3d> kvp in vertexMovements) {
      IwVertex vertex = kvp.Key;
      if (!this.UndoDisabled) {
        this.MoveVerticesUndo.Add(new KeyValuePair<int, IwVector3d>(vertex.UniqueId, vertex.Point));
      }
      vertex.Point = kvp.Value + vertex.Point;
  }
    return IwModelerErrorCodes.Success;
  }
  public static Dictionary<IwVertex, IwVector3d> ComputeVertexMovementsFromTransform(IwTArray<IwVertex> vertices,
    IwAxis2Placement transform) {
    Dictionary<IwVertex, IwVector3d> translationMap = new Dictionary<IwVertex, IwVector3d>(vertices.Size);
    foreach (IwVertex v in vertices) {
      IwVector3d point = v.Point;
      // The stored movement is the displacement the transform applies to the vertex. A duplicate
      // vertex in the array makes Dictionary.Add throw.
      IwVector3d movement = transform.TransformPoint(point) - point;
      translationMap.Add(v, movement);
    }
    return translationMap;
  }

  protected void UpdateImagePlane(IwBrep brep) {
    // All the image plane face ID's are 1
    IwFace face = brep.GetFaceFromID(1);
    IwBSPlane plane = face.Surface as IwBSPlane;
    plane.SetFromNurbs(null);
    IwTArray<IwVertex> vertices = face.GetVertices();
    face.RemoveParameterSpaceCurves();
    // The UV domain starts from the plane's natural domain and is grown to contain the projection
    // of every face vertex.
    IwExtent2d uvdomain = plane.NaturalUVDomain;
    IwVector2d uv = new IwVector2d();
    foreach (IwVertex vertex in vertices) {
      plane.ProjectPointToUVDomain(vertex.Point, out uv);
      uvdomain.AddPoint2d(uv);
    }
    plane.AdjustSTEPUVDomain(uvdomain);
    plane.MakeNurb();
    face.UVDomain = uvdomain;
    IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
    face.GetEdges(edges);
    IwBSplineCurve forwardCurve = default;
    IwBSplineCurve reverseCurve = default;
    // Each edge gets a new straight 3D curve between its end vertices, ordered from the primary
    // edgeuse's vertex to its mate's when the edgeuse is forward and the other way otherwise. The
    // UV trim curves are then rebuilt from these curves.
    foreach (IwEdge edge in edges) {
      IwEdgeuse edgeuse = edge.PrimaryEdgeuse;
      if (edgeuse.Orientation == IwOrientationType.Forward) {
        IwBSplineCurve.CreateLineSegment(3, edgeuse.Vertexuse.Vertex.Point, edgeuse.Mate.Vertexuse.Vertex.Point,
          out forwardCurve);
        edge.Replace3DCurve(forwardCurve);
      } else {
        IwBSplineCurve.CreateLineSegment(3, edgeuse.Mate.Vertexuse.Vertex.Point, edgeuse.Vertexuse.Vertex.Point,
          out reverseCurve);
        edge.Replace3DCurve(reverseCurve);
      }
    }
    IwTrimmingTools.CreateUVTrimCurves(brep);
  }
}

[Serializable]
[PersistedValueContract("psiw.subcommands.iwmoveverticesipo", 1)]
public class IwMoveVerticesIPO : IwImagePlaneOperation
{
  #region Constructors

  public IwMoveVerticesIPO(Dictionary<IwVertex, IwVector3d> vertexMovements)
  {
    // The movements are copied into a new dictionary, so later changes to the caller's dictionary
    // do not affect this operation.
    if (vertexMovements != null) {
      m_vertexMovements = new Dictionary<IwVertex,IwVector3d>(vertexMovements);
    }else
    {
      m_vertexMovements = null;
    }
  }

  #endregion
  [NonSerialized]
  public Dictionary<IwVertex, IwVector3d>  m_vertexMovements;

  protected override IwModelerErrorCodes ExecuteCommandInternal(IwBrep brep) {
    this.MoveVertices(this.m_vertexMovements);
    this.UpdateImagePlane(brep);
    return IwModelerErrorCodes.Success;
  }

  public override IwModelerErrorCodes Update(IwBrep brep) {
    // Recorded moves are reverted before the same displacements are applied again, so repeated
    // updates do not add up.
    this.UndoVertexMovement(brep);
    this.MoveVertices(this.m_vertexMovements);
    UpdateImagePlane(brep);
    return IwModelerErrorCodes.Success;
  }
}

[Serializable]
[PersistedValueContract("psiw.subcommands.iwmovefaceipo", 1)]
public class IwMoveFaceIPO : IwImagePlaneOperation {
  public IwMoveFaceIPO(IwAxis2Placement movement, IwVector3d scale) {
    this.m_movement = movement;
    this.m_scale = scale;
  }

  [NonSerialized]
  public IwAxis2Placement  m_movement;
  [NonSerialized]
  public IwVector3d      m_scale;

  protected override IwModelerErrorCodes  ExecuteCommandInternal(IwBrep brep) {
    IwBSPlane surf = brep.GetFaceFromID(1).Surface as IwBSPlane;
    // The surface is copied only on the first execution, so Undo and Update always return to the
    // plane as it was before any scaling or movement.
    if (this.originalPlane == null) {
      surf.Copy(out IwSurface srf);      
      this.originalPlane = srf as IwBSPlane;
    }

    IwAxis2Placement placement = default;
    IwExtent2d uvdomain = default;
    IwVector2d scale = default;
    // Each world-axis scale factor goes to whichever canonical plane axis mostly points along that
    // world axis. If the plane's X axis is (1,0,0) and the scale is (2,1,1), the canonical X scale
    // doubles. For a plane whose normal is along Z, neither axis has a Z component above 0.5, so a
    // Z factor has no effect.
    if (this.m_scale.x != 1.0 || this.m_scale.y != 1.0 || this.m_scale.z != 1) {
      surf.GetCanonical(out placement, out uvdomain, out scale);
      IwVector3d xaxis = placement.XAxis;
      IwVector3d yaxis = placement.YAxis;
      if (this.m_scale.x != 1.0) {
        if (Math.Abs(xaxis.x) > 0.5) {
          scale.x *= this.m_scale.x;
        } else if (Math.Abs(yaxis.x) > 0.5) {
          scale.y *= this.m_scale.x;
        }
      }
      if (this.m_scale.y != 1.0) {
        if (Math.Abs(xaxis.y) > 0.5) {
          scale.x *= this.m_scale.y;
        } else if (Math.Abs(yaxis.y) > 0.5) {
          scale.y *= this.m_scale.y;
        }
      }
      if (this.m_scale.z != 1.0) {
        if (Math.Abs(xaxis.z) > 0.5) {
          scale.x *= this.m_scale.z;
        } else if (Math.Abs(yaxis.z) > 0.5) {
          scale.y *= this.m_scale.z;
        }
      }
      surf.SetCanonical(placement, uvdomain, scale);
    }
    surf.Transform(this.m_movement, null);
    this.UpdateImagePlane(brep);
    return IwModelerErrorCodes.Success;
  }

  public override IwModelerErrorCodes Update(IwBrep brep) {
    // Restoring the original plane first keeps the scale and movement from compounding across
    // updates.
    this.Undo(brep);
    this.ExecuteCommandInternal(brep);
    return IwModelerErrorCodes.Success;
  }
   
  [NonSerialized]
  private IwBSPlane  originalPlane;
  public override IwModelerErrorCodes Undo(IwBrep brep) {
    IwBSPlane surf = brep.GetFaceFromID(1).Surface as IwBSPlane;
    IwAxis2Placement placement = default;
    IwExtent2d uvdomain = default;
    IwVector2d scale = default;
    // Restores the saved plane's placement, domain and scale; before any execution there is
    // nothing saved, and only the image-plane rebuild runs.
    if (originalPlane != null) {
      originalPlane.GetCanonical(out placement, out uvdomain, out scale);
      surf.SetCanonical(placement, uvdomain, scale);
    }
    this.UpdateImagePlane(brep); // Added this line to get topolgoy updates done in topology window, may have created new problems
    return IwModelerErrorCodes.Success;
  }
}


} // Namespace Teltazo.SubCommands
