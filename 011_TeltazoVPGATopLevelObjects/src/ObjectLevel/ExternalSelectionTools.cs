/*
 * Converts a command's external selections into geometry, and builds those selections from what
 * the user picks. A selection list holds groups; each group names a top-level object by GUID and
 * carries tags whose parameters locate a point on it. The readers find that object and branch on
 * its type: construction plane, construction line, brep, mesh or sketch. They return a point, two
 * direction vectors, world-space curves and points, one curve, or an axis placement. The writers
 * turn a picked point, or the hit under the mouse, into a fresh group in the command's lists. A
 * writer that stores a group then asks the command to refresh its selection lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

/// <summary>
/// Static helpers only, with no fields. The object lookups go through the shared Global open
/// context or through a graph node passed in.
/// </summary>
public class ExternalSelectionTools
{
  /// <summary>
  /// Reads only the first group and its first tag and returns true with a point when the named
  /// object is a plane, line, brep, mesh or sketch. The point is in world space for every type but
  /// the mesh. subObjects receives the vertices, edges, faces or primitives the point came from.
  /// geomObject is set to the top-level object except in the mesh branch.
  /// </summary>
  public static bool CanConvertExternalSelectionToPoint(ExternalSelectionsList extSel, out IwVector3d point, out AbsGeometricObject geomObject, IwTArray<IIdentifiable> subObjects)
  {
    geomObject = null;
    // Runs before any early return, so the caller's list is reset even when the method returns
    // false.
    subObjects.ReSet();

    point = IwVector3d.Zero;
    // There must be at least one group, and the first group must have at least one tag. Otherwise
    // the result is false and point stays zero.
    if (extSel == null || extSel.SelectionGroups.Size == 0 || extSel.SelectionGroups.FirstElement.SelectionTags.Size == 0)
      return false;
    IwSelectionGroup selgrp = extSel.SelectionGroups.FirstElement;
    IwSelectionTag tag = selgrp.SelectionTags.FirstElement;
    // A GUID with no matching node gives null, which matches none of the type tests below, so the
    // method ends at the final false.
    GraphNode node = Global.OpenContext.GraphicObjContainer.GetChildByGuid(selgrp.TopLevelObjectUniqueGUID);
    if (node is VPGAConstructionPlane plane)
    {
      geomObject = plane;
      // The tag's parameters are the point's coordinates in the plane's placement.
      // AddSelectedPointForPointVectorToExternalSelections stores them with InvertPoint3d, and
      // EvaluatePoint3d maps them back to world.
      point = plane.NodePlacement.EvaluatePoint3d(tag.Parameters);
      return true;
    }
    if (node is VPGAConstructionLine line)
    {
      geomObject = line;
      // Only the x parameter is used, as a distance along the line's Z axis from its origin. For
      // example, origin (1,0,0), Z axis (0,0,1) and x = 3 give (1,0,3).
      point = line.NodePlacement.Origin + tag.Parameters.x * line.NodePlacement.ZAxis;
      return true;
    }
    if (node is VPGARealBrepObject brepObj)
    {
      geomObject = brepObj;
      // All three kinds are queried, but the branches below prefer vertices. Edges and faces are
      // looked at only when no vertex array came back.
      IwTArray<Tuple<IwFace, IwSelectionTag>> faces = brepObj.Brep.GetFacesInSelectionGroup(selgrp);
      IwTArray<Tuple<IwEdge, IwSelectionTag>> edges = brepObj.Brep.GetEdgesInSelectionGroup(selgrp);
      IwTArray<Tuple<IwVertex, IwSelectionTag>> vertices = brepObj.Brep.GetVerticesInSelectionGroup(selgrp);
      IwVector3d pnt2 = IwVector3d.Zero;
      double u, v;
      IwVector3d pnt4 = IwVector3d.Zero;
      IwVector3d pnt52;
      if (vertices != null)
      {
        // With a single vertex, its brep-local point is moved into world space by the object's
        // node placement.
        if (vertices.Size == 1)
        {
          subObjects.Add(vertices.FirstElement.Item1);
          point = vertices.FirstElement.Item1.Point;
          point = brepObj.NodePlacement.TransformPoint(point);
          vertices.Dispose();
          return true;
        }
        // With several vertices, the result is their centroid, taken in brep space and then
        // transformed. For example, (0,0,0) and (2,0,0) average to (1,0,0) before the placement is
        // applied.
        if (vertices.Size > 1)
        {
          pnt2 = IwVector3d.Zero;
          foreach (Tuple<IwVertex, IwSelectionTag> tuple in vertices)
          {
            subObjects.Add(tuple.Item1);
            pnt2 = pnt2 + tuple.Item1.Point;
          }
          point = pnt2 / vertices.Size;
          point = brepObj.NodePlacement.TransformPoint(point);
          vertices.Dispose();
          return true;
        }
      }
      else
      {
        // Each edge tag's x goes through the edge's Interval before the curve is evaluated. The
        // resulting points are averaged, so two picked edges give the midpoint of their two
        // points.
        if (edges != null)
        {
          pnt52 = IwVector3d.Zero;
          foreach (Tuple<IwEdge, IwSelectionTag> tuple in edges)
          {
            subObjects.Add(tuple.Item1);
            u = tuple.Item2.Parameters.x;
            tuple.Item1.Curve.EvaluatePoint(tuple.Item1.Interval.Evaluate(u), out pnt4);
            pnt52 = pnt52 + pnt4;
          }
          point = pnt52 / edges.Size;
          point = brepObj.NodePlacement.TransformPoint(point);
          edges.Dispose();
          return true;
        }
        // For faces, the tag's x and y are passed straight to the surface as (u,v), with no
        // interval mapping. The surface points are then averaged like the edge points.
        if (faces != null)
        {
          pnt52 = IwVector3d.Zero;
          foreach (Tuple<IwFace, IwSelectionTag> tuple in faces)
          {
            subObjects.Add(tuple.Item1);
            IwVector2d pnt;
            u = tuple.Item2.Parameters.x;
            v = tuple.Item2.Parameters.y;
            pnt = new IwVector2d(u, v);
            tuple.Item1.Surface.EvaluatePoint(pnt, out pnt2);
            pnt52 = pnt52 + pnt2;
          }
          point = pnt52 / faces.Size;
          point = brepObj.NodePlacement.TransformPoint(point);
          faces.Dispose();
          return true;
        }
      }
    }
    // For a mesh face, the first tag's stored parameters are returned as the point, with no
    // placement transform. geomObject and subObjects are left untouched in this branch.
    if (node is VPGAMeshObject meshObj1 && selgrp.SelectionTags.Size > 0)
    {
      IwMeshFace mf = meshObj1.Mesh.GetMeshFaceInSelectionGroup(selgrp);
      if (mf != null)
      {
        point = selgrp.SelectionTags[0].Parameters;
        mf.Dispose();
        return true;
      }
    }
    // A sketch uses only the first element of the first non-null array, in the order vertices,
    // edges, faces, primitives. Each result is mapped into 3D by the sketch plane; the sketch
    // object's node placement is not applied here.
    if (node is VPGASketchObject sketchObj && selgrp.SelectionTags.Size > 0)
    {
      geomObject = sketchObj;
      IwTArray<Tuple<IwSketchVertex, IwSelectionTag>> vertices = sketchObj.Sketch.GetSketchVerticesInSelectionGroup(selgrp);
      IwTArray<Tuple<IwSketchEdge, IwSelectionTag>> edges = sketchObj.Sketch.GetSketchEdgesInSelectionGroup(selgrp);
      IwTArray<Tuple<IwSketchFace, IwSelectionTag>> faces = sketchObj.Sketch.GetSketchFacesInSelectionGroup(selgrp);
      IwTArray<Tuple<IwSketchPrimitive, IwSelectionTag>> primitives = sketchObj.Sketch.GetSketchPrimitivesInSelectionGroup(selgrp);
      if (vertices != null)
      {
        Tuple<IwSketchVertex, IwSelectionTag> t = vertices.FirstElement;
        subObjects.Add(t.Item1);
        point = sketchObj.Sketch.SketchPlane.EvaluatePoint3d(t.Item1.Point);
        vertices.Dispose();
        return true;
      }
      else if (edges != null)
      {
        IwSketchEdge e = edges.FirstElement.Item1;
        subObjects.Add(e);
        IwVector3d parameters = edges.FirstElement.Item2.Parameters;
        IwVector3d pnt2 = IwVector3d.Zero;
        // Unlike the brep edge branch, the tag's x is used directly as the curve parameter.
        e.Curve.EvaluatePoint(parameters.x, out pnt2);
        point = sketchObj.Sketch.SketchPlane.EvaluatePoint3d(pnt2);
        edges.Dispose();
        return true;
      }
      else if (faces != null)
      {
        IwSketchFace f = faces.FirstElement.Item1;
        subObjects.Add(f);
        IwVector3d parameters = faces.FirstElement.Item2.Parameters;
        IwVector2d uv = new IwVector2d(parameters.x, parameters.y);
        IwVector3d pnt52 = IwVector3d.Zero;
        f.Surface.EvaluatePoint(uv, out pnt52);
        point = sketchObj.Sketch.SketchPlane.EvaluatePoint3d(pnt52);
        faces.Dispose();
        return true;
      }
      else if (primitives != null)
      {
        IwSketchPrimitive p = primitives.FirstElement.Item1;
        subObjects.Add(primitives.FirstElement.Item1);
        IwVector3d parameters = primitives.FirstElement.Item2.Parameters;
        // For a primitive, x is truncated to an index into the primitive's curve copies and y is
        // the parameter on that curve. For example, (1.0, 0.25) evaluates the second curve at
        // 0.25.
        int tmp = (int)parameters.x;
        double s = parameters.y;
        IwTArray<IwCurve> curves = p.GetCopiesOfCurves();
        try
        {
          // An index past the end asserts and returns false. The finally block still disposes the
          // curve copies and the primitives array on every exit from the try.
          if (tmp >= curves.Size)
          {
            IwAssert.Fails();
            return false;
          }
          IwVector3d pnt54 = IwVector3d.Zero;
          curves[tmp].EvaluatePoint(s, out pnt54);
          point = sketchObj.Sketch.SketchPlane.EvaluatePoint3d(pnt54);
          return true;
        }
        finally
        {
          curves.DisposeContents();
          curves.Dispose();
          primitives.Dispose();
        }
      }
    }
    
    return false;
  }
  /// <summary>
  /// Same as the overload below, without the validation message, which is discarded.
  /// </summary>
  public static bool CanConvertExternalSelectionToVectors(ExternalSelectionsList extSel, out IwVector3d axis, out IwVector3d xaxis)
  {
    string ignored;
    return CanConvertExternalSelectionToVectors(extSel, out axis, out xaxis, out ignored);
  }
  /// <summary>
  /// Returns a main direction (axis) and a reference direction (xaxis) in world space from the
  /// first group. validationMessage is set only by the brep vertex branch, and only when the chosen
  /// vertices cannot define directions; every other false result leaves it null.
  /// </summary>
  public static bool CanConvertExternalSelectionToVectors(ExternalSelectionsList extSel, out IwVector3d axis, out IwVector3d xaxis, out string validationMessage)
  {
    axis = IwVector3d.Zero;
    xaxis = IwVector3d.Zero;
    validationMessage = null;
    if (extSel == null || extSel.SelectionGroups.Size == 0 || extSel.SelectionGroups.FirstElement.SelectionTags.Size == 0)
      return false;
    IwSelectionGroup selgrp = extSel.SelectionGroups.FirstElement;
    IwSelectionTag tag = selgrp.SelectionTags.FirstElement;
    GraphNode node = Global.OpenContext.GraphicObjContainer.GetChildByGuid(selgrp.TopLevelObjectUniqueGUID);
    if (node is VPGAConstructionPlane plane)
    {
      // A plane or a line gives its own placement's Z as the axis and its X as the reference.
      IwAxis2Placement place = plane.NodePlacement;
      axis = place.ZAxis;
      place = plane.NodePlacement;
      xaxis = place.XAxis;
      return true;
    }
    else if (node is VPGAConstructionLine line)
    {
      IwAxis2Placement place = line.NodePlacement;
      axis = place.ZAxis;
      place = line.NodePlacement;
      xaxis = place.XAxis;
      return true;
    }
    else if (node is VPGARealBrepObject brepObj)
    {
      IwTArray<Tuple<IwFace, IwSelectionTag>> faces = brepObj.Brep.GetFacesInSelectionGroup(selgrp);
      IwTArray<Tuple<IwEdge, IwSelectionTag>> edges = brepObj.Brep.GetEdgesInSelectionGroup(selgrp);
      IwTArray<Tuple<IwVertex, IwSelectionTag>> vertices = brepObj.Brep.GetVerticesInSelectionGroup(selgrp);
      if (vertices != null)
      {
        try
        {
          // Only two or three vertices can define directions; any other count returns false
          // without a message. The finally block disposes the vertex array on every return, so
          // this branch never falls through to edges or faces.
          if (vertices.Size != 2 && vertices.Size != 3)
          {
            return false;
          }
          // A null vertex in a stored tag means the selection refers to a vertex that no longer
          // resolves, and the user is asked to select again.
          if (vertices.Any(v => v.Item1 == null))
          {
            validationMessage = "A selected vertex is no longer available. Select the vertices again.";
            return false;
          }
          IwVector3d pnt1 = vertices[0].Item1.Point;
          IwVector3d pnt2 = vertices[1].Item1.Point;
          // A third point is passed only when exactly three vertices are selected. It then fixes
          // the orientation of the reference direction.
          IwVector3d? pnt3 = vertices.Size == 3 ? vertices[2].Item1.Point : null;
          IwVector3d localAxis;
          IwVector3d localXAxis;
          if (!TryCreateVertexDirections(pnt1, pnt2, pnt3, out localAxis, out localXAxis, out validationMessage))
          {
            return false;
          }
          // The directions are built from brep-local vertex points, so they are moved into world
          // space with the object's node placement.
          IwAxis2Placement place = brepObj.NodePlacement;
          xaxis = place.TransformVector(localXAxis);
          place = brepObj.NodePlacement;
          axis = place.TransformVector(localAxis);
          return true;
        }
        finally
        {
          vertices.Dispose();
        }
      }
      // For edges, the first derivatives at every tag point are summed for the axis and the second
      // derivatives for the reference. Each parameter goes through the edge's Interval first, and
      // both sums are unitized before the frame is built.
      if (edges != null)
      {
        IwVector3d unnormalizedAxis = IwVector3d.Zero;
        IwVector3d unnormalizedXAxis = IwVector3d.Zero;
        foreach (Tuple<IwEdge, IwSelectionTag> entry in edges)
        {
          double parameter = entry.Item2.Parameters.x;
          double edgeParameter = entry.Item1.Interval.Evaluate(parameter);
          IwVector3d pnt = IwVector3d.Zero, dPdU = IwVector3d.Zero, d2PdU2 = IwVector3d.Zero;
          entry.Item1.Curve.Evaluate2nd(edgeParameter, true, out pnt, out dPdU, out d2PdU2);
          unnormalizedAxis += dPdU;
          unnormalizedXAxis += d2PdU2;
        }
        unnormalizedAxis.Unitize();
        unnormalizedXAxis.Unitize();
        IwVector3d localXAxis = IwVector3d.Zero;
        IwVector3d ignored = IwVector3d.Zero;
        IwVector3d localAxis = IwVector3d.Zero;
        // The receiver gives the Z output, which becomes the axis. The argument steers the X
        // output, which becomes the reference. The Y output is discarded.
        unnormalizedAxis.MakeUnitOrthoVectorsFromZ(unnormalizedXAxis, out localXAxis, out ignored, out localAxis);
        IwAxis2Placement place = brepObj.NodePlacement;
        axis = place.TransformVector(localAxis);
        place = brepObj.NodePlacement;
        xaxis = place.TransformVector(localXAxis);
        edges.Dispose();
        return true;
      }
      else if (faces != null)
      {
        // For faces, the surface normals at every tag's (u,v) are summed for the axis and the
        // u-derivatives for the reference. As with edges, the result is then made orthonormal and
        // moved into world space.
        IwVector3d unnormalizedAxis = IwVector3d.Zero;
        IwVector3d unnormalizedXAxis = IwVector3d.Zero;
        foreach (Tuple<IwFace, IwSelectionTag> entry in faces)
        {
          double u = entry.Item2.Parameters.x;
          double v = entry.Item2.Parameters.y;
          IwVector2d uv = new IwVector2d(u, v);
          IwVector3d pnt = IwVector3d.Zero, dPdU = IwVector3d.Zero, dPdV = IwVector3d.Zero, normal = IwVector3d.Zero;
          entry.Item1.Surface.Evaluate1stDerivatives(uv, true, true, out pnt, out dPdU, out dPdV);
          entry.Item1.Surface.EvaluateNormal(uv, true, true, out normal);
          unnormalizedAxis += normal;
          unnormalizedXAxis += dPdU;
        }
        unnormalizedAxis.Unitize();
        unnormalizedXAxis.Unitize();
        IwVector3d localXAxis = IwVector3d.Zero;
        IwVector3d ignored = IwVector3d.Zero;
        IwVector3d localAxis = IwVector3d.Zero;
        unnormalizedAxis.MakeUnitOrthoVectorsFromZ(unnormalizedXAxis, out localXAxis, out ignored, out localAxis);
        IwAxis2Placement place = brepObj.NodePlacement;
        axis = place.TransformVector(localAxis);
        place = brepObj.NodePlacement;
        xaxis = place.TransformVector(localXAxis);
        faces.Dispose();
        return true;
      }
      
    }
    else if (node is VPGAMeshObject meshObj1 && selgrp.SelectionTags.Size > 0)
    {
      IwMeshFace mf = meshObj1.Mesh.GetMeshFaceInSelectionGroup(selgrp);
      if (mf != null)
      {
        IwVector3d normal = meshObj1.Mesh.ComputeFaceNormal(mf.Index);
        IwVector3d xax = IwVector3d.Zero, yax = IwVector3d.Zero, zax = IwVector3d.Zero;
        normal.MakeUnitOrthoVectorsFromZ(IwVector3d.UnitX, out xax, out yax, out zax);
        axis = zax;
        xaxis = xax;
        return true;
      }
    }
    
    if (node is VPGASketchObject sketchObj && selgrp.SelectionTags.Size > 0)
    {

      IwTArray<Tuple<IwSketchVertex, IwSelectionTag>> vertices = sketchObj.Sketch.GetSketchVerticesInSelectionGroup(selgrp);
      IwTArray<Tuple<IwSketchEdge, IwSelectionTag>> edges = sketchObj.Sketch.GetSketchEdgesInSelectionGroup(selgrp);
      IwTArray<Tuple<IwSketchFace, IwSelectionTag>> faces = sketchObj.Sketch.GetSketchFacesInSelectionGroup(selgrp);
      IwTArray<Tuple<IwSketchPrimitive, IwSelectionTag>> primitives = sketchObj.Sketch.GetSketchPrimitivesInSelectionGroup(selgrp);
      if (vertices != null)
      {
        // With two or more sketch vertices, the axis runs from the first vertex to the second and
        // the reference is world UnitX. A third vertex replaces the reference with the direction
        // from the first vertex to the third. Results are mapped by the sketch plane.
        if (vertices.Size > 1)
        {
          Tuple<IwSketchVertex, IwSelectionTag> t = vertices.FirstElement;
          IwVector3d p = vertices[1].Item1.Point - t.Item1.Point;
          IwVector3d xax = IwVector3d.Zero, yax = IwVector3d.Zero, zax = IwVector3d.Zero;
          p.MakeUnitOrthoVectorsFromZ(IwVector3d.UnitX, out xax, out yax, out zax);
          if (vertices.Size > 2)
          {
            IwVector3d p2 = vertices[2].Item1.Point - t.Item1.Point;
            p.MakeUnitOrthoVectorsFromZ(p2, out xax, out yax, out zax);
          }
          IwAxis2Placement place = sketchObj.Sketch.SketchPlane;
          axis = place.TransformVector(zax);
          place = sketchObj.Sketch.SketchPlane;
          xaxis = place.TransformVector(xax);
          vertices.Dispose();
          return true;
        }
        else
        {
          // A single vertex carries no direction, so the sketch plane's own Z and X are returned.
          IwAxis2Placement place = sketchObj.Sketch.SketchPlane;
          axis = place.ZAxis;
          place = sketchObj.Sketch.SketchPlane;
          xaxis = place.XAxis;
          vertices.Dispose();
          return true;
        }
      }
      else if (edges != null)
      {
         IwSketchEdge e = edges.FirstElement.Item1;
         IwVector3d parameters = edges.FirstElement.Item2.Parameters;
         IwVector3d pnt = IwVector3d.Zero, firstDerivative = IwVector3d.Zero, secondDerivative = IwVector3d.Zero;
         // The tag's x is the curve parameter. The tangent becomes the axis and the second
         // derivative steers the reference, both in sketch-plane coordinates.
         e.Curve.Evaluate2nd(parameters.x, true, out pnt, out firstDerivative, out secondDerivative);
         IwVector3d xax = IwVector3d.Zero, yax = IwVector3d.Zero, zax = IwVector3d.Zero;
         firstDerivative.MakeUnitOrthoVectorsFromZ(secondDerivative, out xax, out yax, out zax);
         IwAxis2Placement place = sketchObj.Sketch.SketchPlane;
         axis = place.TransformVector(zax);
         place = sketchObj.Sketch.SketchPlane;
         xaxis = place.TransformVector(xax);
         edges.Dispose();
         return true;
      }
      else if (faces != null)
      {
        IwSketchFace f = faces.FirstElement.Item1;
        IwVector3d parameters = faces.FirstElement.Item2.Parameters;
        IwVector2d uv = new IwVector2d(parameters.x, parameters.y);
        IwVector3d pnt = IwVector3d.Zero, dPdU = IwVector3d.Zero, dPdV = IwVector3d.Zero, normal = IwVector3d.Zero;
        // At the tag's (u,v), the face normal is the axis and the u-derivative steers the
        // reference.
        f.Surface.Evaluate1stDerivatives(uv, true, true, out pnt, out dPdU, out dPdV);
        f.Surface.EvaluateNormal(uv, true, true, out normal);
        IwVector3d xax = IwVector3d.Zero, yax = IwVector3d.Zero, zax = IwVector3d.Zero;
        normal.MakeUnitOrthoVectorsFromZ(dPdU, out xax, out yax, out zax);
        IwAxis2Placement place = sketchObj.Sketch.SketchPlane;
        axis = place.TransformVector(zax);
        place = sketchObj.Sketch.SketchPlane;
        xaxis = place.TransformVector(xax);
        faces.Dispose();
        return true;
      }
      else if (primitives != null)
      {
        IwSketchPrimitive p = primitives.FirstElement.Item1;
        IwVector3d parameters = primitives.FirstElement.Item2.Parameters;
        // Uses the same index-and-parameter reading as the point converter. An index past the end
        // asserts and returns false, and finally disposes the copies and the primitives array.
        int tmp = (int)parameters.x;
        double s = parameters.y;
        IwTArray<IwCurve> tmpData = p.GetCopiesOfCurves();
        try
        {
          if (tmp >= tmpData.Size)
          {
            IwAssert.Fails();
            return false;
          }

          IwVector3d pnt = IwVector3d.Zero, firstDerivative = IwVector3d.Zero, secondDerivative = IwVector3d.Zero;
          tmpData[tmp].Evaluate2nd(s, true, out pnt, out firstDerivative, out secondDerivative);
          IwVector3d xax = IwVector3d.Zero, yax = IwVector3d.Zero, zax = IwVector3d.Zero;
          firstDerivative.MakeUnitOrthoVectorsFromZ(secondDerivative, out xax, out yax, out zax);
          IwAxis2Placement place = sketchObj.Sketch.SketchPlane;
          axis = place.TransformVector(zax);
          place = sketchObj.Sketch.SketchPlane;
          xaxis = place.TransformVector(xax);
          return true;
        }
        finally
        {
          tmpData.DisposeContents();
          tmpData.Dispose();
          primitives.Dispose();
        }
      }
    }
  
    return false;
  }

  /// <summary>
  /// Builds the two vertex directions. The line from pnt1 to pnt2 becomes the returned axis. The
  /// reference comes from pnt3, or from world UnitX when there is no third point. For example, pnt1
  /// (0,0,0) and pnt2 (0,0,5) give axis (0,0,1), with the reference steered by UnitX.
  /// </summary>
  private static bool TryCreateVertexDirections(IwVector3d pnt1, IwVector3d pnt2, IwVector3d? pnt3, out IwVector3d axis, out IwVector3d xaxis, out string validationMessage)
  {
    axis = IwVector3d.Zero;
    xaxis = IwVector3d.Zero;
    validationMessage = null;

    IwVector3d xAxis = pnt2 - pnt1;
    // Fails when the two points coincide within the normalize threshold.
    if (!TryNormalizeDirection(ref xAxis))
    {
      validationMessage = "Select two distinct vertices to define the direction.";
      return false;
    }

    IwVector3d? orientationDir = null;
    if (pnt3.HasValue)
    {
      // The third point must differ from pnt1. The vector product of the two unit directions must
      // also be non-zero, which rejects a third point lying on the line through the first two.
      IwVector3d candidate = pnt3.Value - pnt1;
      if (TryNormalizeDirection(ref candidate))
      {
        IwVector3d scratchXAxis = xAxis * candidate;
        if (!scratchXAxis.IsZeroVector())
        {
          orientationDir = candidate;
        }
      }

      // A third point that fails either test sets the collinear message and returns false, rather
      // than falling back to UnitX.
      if (!orientationDir.HasValue)
      {
        validationMessage = "Select three distinct, non-collinear vertices to define the orientation.";
        return false;
      }
    }

    IwVector3d yAxis = IwVector3d.Zero;
    // The direction from pnt1 to pnt2 is the receiver, so it comes back as the axis. The
    // orientation direction, or UnitX, steers the X output.
    xAxis.MakeUnitOrthoVectorsFromZ(orientationDir ?? IwVector3d.UnitX, out xaxis, out yAxis, out axis);
    return true;
  }

  /// <summary>
  /// Unitizes the vector in place and returns true. It returns false and leaves the vector
  /// unchanged when the squared length is not finite or below 1e-24, that is a length below 1e-12.
  /// Two points 1e-13 apart are therefore rejected.
  /// </summary>
  private static bool TryNormalizeDirection(ref IwVector3d direction)
  {
    double lengthSquared = direction.LengthSquared();
    // double.IsFinite rejects both NaN and infinity, so bad coordinates cannot reach Unitize.
    if (!double.IsFinite(lengthSquared) || lengthSquared < 1e-24)
    {
      return false;
    }

    direction.Unitize();
    return true;
  }
  /// <summary>
  /// Unlike the converters above, this walks every group and gathers selected faces, curves and
  /// points from sketches and real breps; other node types are skipped. Each sketch or brep that
  /// contributes is added once as a "ReferenceGeometry" input of the command. The three output
  /// arrays are always new, even when extSel is null. facesSelected is created but nothing is added
  /// to it here.
  /// </summary>
  public static void GetWorldSpaceCurvesAndPointsFromExternalsSelection(ExternalSelectionsList extSel, GraphNode command, out IwTArray<Tuple<IwFace, IwSelectionAuxData, Guid>> facesSelected, out IwTArray<Tuple<IwCurve, IwSelectionAuxData, Guid>> curves, out IwTArray<Tuple<IwVector3d, IwSelectionAuxData, Guid>> points)
  {
    facesSelected = new IwTArray<Tuple<IwFace, IwSelectionAuxData, Guid>>();
    curves = new IwTArray<Tuple<IwCurve, IwSelectionAuxData, Guid>>();
    points = new IwTArray<Tuple<IwVector3d, IwSelectionAuxData, Guid>>();
    if (extSel == null) return;

    foreach (IwSelectionGroup group in extSel.SelectionGroups)
    {
      GraphNode node = Global.OpenContext.GetChildByGuid(group.TopLevelObjectUniqueGUID);
      switch (node)
      {
        case VPGASketchObject vpgaSketch:
          {
            IwSketch sketch = vpgaSketch.Sketch;
            var tempCurves = new IwTArray<Tuple<IwCurve, IwSelectionAuxData, Guid>>();
            var tempPoints = new IwTArray<Tuple<IwVector3d, IwSelectionAuxData, Guid>>();

            // The node's scale is saved in sc before the node placement's scale is set to unit.
            // The sketch plane then transforms the curves with sc.
            IwAxis2Placement du = vpgaSketch.NodePlacement;
            IwVector3d sc = vpgaSketch.NodeScale;
            du.Scale = new IwVector3d(1, 1, 1);
            IwAxis2Placement place = sketch.SketchPlane;

            IwTArray<Tuple<IwSketchVertex, IwSelectionTag>> vertices = sketch.GetSketchVerticesInSelectionGroup(group);
            IwTArray<Tuple<IwSketchEdge, IwSelectionTag>> edges = sketch.GetSketchEdgesInSelectionGroup(group);
            IwTArray<Tuple<IwSketchFace, IwSelectionTag>> sketchFaces = sketch.GetSketchFacesInSelectionGroup(group);

            // Vertices give a point each, plus copies of the curves they are attached to, all
            // carrying that vertex tag's data and GUID.
            if (vertices != null)
            {
              command.AddNamedInputUnique(vpgaSketch, "ReferenceGeometry");
              foreach (Tuple<IwSketchVertex, IwSelectionTag> vertex in vertices)
              {
                tempPoints.Add(new(vertex.Item1.Point, vertex.Item2.AuxillaryData, vertex.Item2.SelectionTagGuid));
                IwTArray<IwCurve> curveCopies = vertex.Item1.GetCopiesOfCurves();
                vertex.Item2.AddToCurveArrayWithGuids(curveCopies, vertex.Item2.AuxillaryData, tempCurves);
              }
            }
            if (edges != null)
            {
              command.AddNamedInputUnique(vpgaSketch, "ReferenceGeometry");
              foreach (Tuple<IwSketchEdge, IwSelectionTag> edge in edges)
              {
                // The first curve copy is added with the tag's GUID directly, and any remaining
                // copies go through AddToCurveArrayWithGuids. An edge with no curves adds nothing.
                IwTArray<IwCurve> curveCopies = edge.Item1.GetCopiesOfCurves();
                if (curveCopies.Size > 0)
                {
                  IwCurve firstCurve = curveCopies.FirstElement;
                  curveCopies.RemoveFirst();
                  tempCurves.Add(new(firstCurve, edge.Item2.AuxillaryData, edge.Item2.SelectionTagGuid));
                  edge.Item2.AddToCurveArrayWithGuids(curveCopies, edge.Item2.AuxillaryData, tempCurves);
                }                
              }
            }
            if (sketchFaces != null)
            {
              command.AddNamedInputUnique(vpgaSketch, "ReferenceGeometry");
              foreach (Tuple<IwSketchFace, IwSelectionTag> face in sketchFaces)
              {                
                IwTArray<IwCurve> curveCopies = face.Item1.GetCopiesOfCurves();
                if (curveCopies.Size > 0)
                {
                  IwCurve firstCurve = curveCopies.FirstElement;
                  curveCopies.RemoveFirst();
                  tempCurves.Add(new(firstCurve, face.Item2.AuxillaryData, face.Item2.SelectionTagGuid));
                  face.Item2.AddToCurveArrayWithGuids(curveCopies, face.Item2.AuxillaryData, tempCurves);
                }
              }
            }
            // Only this group's curves are in tempCurves, so curves from earlier groups are never
            // transformed twice.
            foreach (var c in tempCurves)
            {
              c.Item1.Transform(place, sc);
            }
            curves.Append(tempCurves);
            
            // Restore scale
            place.Scale = sc;

            // Transform all points into WCS
            for (int i = 0; i < tempPoints.Size; ++i)
            {
              IwVector3d wcsPnt = place.TransformPoint(tempPoints[i].Item1);
              tempPoints[i] = new(wcsPnt, tempPoints[i].Item2, tempPoints[i].Item3);
            }
            points.Append(tempPoints);
          }
          break;
        case VPGARealBrepObject vpgaBrepObj:
          {
            IwBrep brep = vpgaBrepObj.Brep;
            IwAxis2Placement du = vpgaBrepObj.NodePlacement;
            IwVector3d sc = vpgaBrepObj.NodeScale;
            // The saved node scale goes with the placement to each curve's Transform call, the
            // same way as in the sketch branch.
            du.Scale = new IwVector3d(1, 1, 1);
            IwAxis2Placement place = vpgaBrepObj.NodePlacement;

            IwTArray<Tuple<IwVertex, IwSelectionTag>> vertices = brep.GetVerticesInSelectionGroup(group);
            IwTArray<Tuple<IwEdge, IwSelectionTag>> edges = brep.GetEdgesInSelectionGroup(group);
            IwTArray<Tuple<IwFace, IwSelectionTag>> brepFaces = brep.GetFacesInSelectionGroup(group);
            // Earlier groups' curves and points are already in world space, so only what this group
            // adds from here on is moved below.
            int firstCurve = curves.Size;
            int firstPoint = points.Size;

            if (brepFaces != null)
            {
              command.AddNamedInputUnique(vpgaBrepObj, "ReferenceGeometry");
              // Shared across all selected faces in this group, so an edge bounding two selected
              // faces yields only one curve.
              HashSet<IwEdge> gatheredEdges = new() { };
              foreach (Tuple<IwFace, IwSelectionTag> face in brepFaces)
              {
                // NEED TO CONSISTENTLY GATHER CURVES AND SELECTED SUB-OBJECTS WITHOUT ANY DUPLICATES
                IwTArray<IwLoopuse> loopUses = face.Item1.GetUpwardLoopuses();
                IwTArray<IwCurve> tempCurves = new();
                foreach (IwLoopuse lu in loopUses)
                {
                  // Need to go from smallest y-z and move right to the next point in a circular fashion.
                  // That could be the 3D equivalent of lower left going around the parameter domain.

                  IwTArray<IwEdgeuse> edgeUses = lu.GetEdgeuses();
                  // Picks the edgeuse whose vertex has the smallest x, breaking ties within
                  // PointEpsilon by smaller y and then by z. For example, vertices (0,1,0),
                  // (0,0,0), (1,0,0) give index 1: the x tie is broken by y. The array is then
                  // rotated by that index.
                  int firstInd = 0;
                  IwVector3d firstVec = new(double.MaxValue, double.MaxValue, double.MaxValue);
                  for (int i = 0; i < edgeUses.Size; ++i)
                  {
                    IwVector3d curPoint = edgeUses[i].Vertexuse.Vertex.Point;
                    if (Math.Abs(curPoint.x - firstVec.x) < IwConstants.Tolerances.PointEpsilon)
                    {
                      if (Math.Abs(curPoint.y - firstVec.y) < IwConstants.Tolerances.PointEpsilon)
                      {
                        if (Math.Abs(curPoint.z - firstVec.z) > IwConstants.Tolerances.PointEpsilon && curPoint.z < firstVec.z)
                        {
                          firstVec = curPoint;
                          firstInd = i;
                        }                        
                      }
                      else
                      {
                        if (curPoint.y < firstVec.y)
                        {
                          firstVec = curPoint;
                          firstInd = i;
                        }
                      }
                    }
                    // This check runs even after a tie within epsilon, so a slightly smaller x
                    // still replaces the current pick.
                    if (curPoint.x < firstVec.x)
                    {
                      firstVec = curPoint;
                      firstInd = i;
                    }
                  }
                  edgeUses.RotateArray(firstInd);
                  foreach (IwEdgeuse eu in edgeUses)
                  {
                    IwEdge e = eu.Edge;
                    if (!gatheredEdges.Contains(e))
                    {
                      gatheredEdges.Add(e);
                      // Each new edge's curve is copied and trimmed to the edge's interval, so the
                      // face's outputs never share curve objects with the brep.
                      e.Curve.Copy(out IwCurve temp);
                      IwExtent1d interval = e.Interval;
                      temp.Trim(ref interval);
                      tempCurves.Add(temp);
                    }
                  }
                }
                // All curves gathered for this face share its tag's data and GUID.
                face.Item2.AddToCurveArrayWithGuids(tempCurves, face.Item2.AuxillaryData, curves);
              }
            }
            if (vertices != null)
            {
              command.AddNamedInputUnique(vpgaBrepObj, "ReferenceGeometry");
              foreach (Tuple<IwVertex, IwSelectionTag> vert in vertices)
              {
                // Vertex points are still brep-local here; the loop at the end of this branch
                // moves them into world space.
                points.Add(new(vert.Item1.Point, vert.Item2.AuxillaryData, vert.Item2.SelectionTagGuid));
              }
            }
            if (edges != null)
            {
              command.AddNamedInputUnique(vpgaBrepObj, "ReferenceGeometry");
              
              foreach (Tuple<IwEdge, IwSelectionTag> edge in edges)
              {
                // Each selected edge gives one copied curve, trimmed to the edge interval.
                edge.Item1.Curve.Copy(out IwCurve temp);
                IwExtent1d interval = edge.Item1.Interval;
                temp.Trim(ref interval);
                curves.Add(new(temp, edge.Item2.AuxillaryData, edge.Item2.SelectionTagGuid));
              }
            }
            

            // This loop transforms the curves this group added with this brep's placement and scale.
            for (int i = firstCurve; i < curves.Size; ++i)
            {
              curves[i].Item1.Transform(place, sc);
            }

            // Restore scale
            place.Scale = sc;

            // Transform this group's points into WCS
            for (int i = firstPoint; i < points.Size; ++i)
            {
              IwVector3d wcsPnt = place.TransformPoint(points[i].Item1);
              points[i] = new(wcsPnt, points[i].Item2, points[i].Item3);
            }
          }
          break;
      }
    }
  }

  /// <summary>
  /// Turns a picked point into a selection group in the command's ExternalSelection. When
  /// ExternalSelection2 exists, a second group goes there too, for the same object or, for brep
  /// edges and vertices, for the nearest face. success is true only when a group was stored; the
  /// finally block then refreshes the command's selection lists.
  /// </summary>
  public static void AddSelectedPointForPointVectorToExternalSelections(GraphNode currentCommand, IwSelectedPoint selPnt, out bool success)
  {
    success = false;
    CommandWithParameters command = currentCommand;
    try
    {

    // A command without an ExternalSelection asserts and returns with success still false.
    if (command.ExternalSelection == null)
    {
      IwAssert.Fails();
      return;
    }
    // A null hit object fails the pattern, so the method returns quietly.
    if (selPnt.ObjectHit is not object selObj)
    {
      return;
    }
    if (selObj is VPGAConstructionLine cLine)
    {
      currentCommand.AddInputUnique(cLine);
      IwAxis2Placement place = cLine.NodePlacement;
      // The hit is taken into the line's local coordinates and only x is stored. For example,
      // local (2.5, 0.1, 0) is stored as (2.5, 0, 0).
      IwVector3d point = place.InvertPoint3d(selPnt.Placement.Origin);
      var selgrp = new IwSelectionGroup(cLine.UniqueGUID);
      cLine.AddTopLevelObjectToSelectionGroup(selgrp);
      selgrp.SelectionTags.FirstElement.Parameters = new(point.x, 0, 0);
      command.ExternalSelection.Clear();
      command.ExternalSelection.AddOrReplaceGroup(selgrp);
      if (command.ExternalSelection2 != null)
      {
        var selgrp2 = new IwSelectionGroup(cLine.UniqueGUID);
        cLine.AddTopLevelObjectToSelectionGroup(selgrp2);
        selgrp2.SelectionTags.FirstElement.Parameters = new(point.x, 0, 0);
        command.ExternalSelection2.Clear();
        command.ExternalSelection2.AddOrReplaceGroup(selgrp2);
      }
      success = true;
      return;
    }
    else if (selObj is VPGAConstructionPlane cPlane)
    {
      currentCommand.AddInputUnique(cPlane);
      var selgrp = new IwSelectionGroup(cPlane.UniqueGUID);
      cPlane.AddTopLevelObjectToSelectionGroup(selgrp);
      IwAxis2Placement place = cPlane.NodePlacement;
      // The whole local point is stored, and the point converter maps it back with
      // EvaluatePoint3d.
      IwVector3d point = place.InvertPoint3d(selPnt.Placement.Origin);
      selgrp.SelectionTags.FirstElement.Parameters = point;
      command.ExternalSelection.Clear();
      command.ExternalSelection.AddOrReplaceGroup(selgrp);
      if (command.ExternalSelection2 != null)
      {
        var selgrp2 = new IwSelectionGroup(cPlane.UniqueGUID);
        cPlane.AddTopLevelObjectToSelectionGroup(selgrp2);
        selgrp2.SelectionTags.FirstElement.Parameters = point;
        command.ExternalSelection2.Clear();
        command.ExternalSelection2.AddOrReplaceGroup(selgrp2);
      }
      success = true;
      return;
    }
    else if (selObj is VPGABrepObject brepObj)
    {
      // Brep groups are built from the hit origin and appended with SelectionGroups.Add after the
      // list is cleared, rather than with AddOrReplaceGroup.
      if (selPnt.SubObjectHit is IwFace face)
      {
        var selgrp = brepObj.CreateSelectionGroupFromFace(face, selPnt.Placement.Origin);
        command.ExternalSelection.Clear();
        command.ExternalSelection.SelectionGroups.Add(selgrp);
        if (command.ExternalSelection2 != null)
        {
          var selgrp2 = brepObj.CreateSelectionGroupFromFace(face, selPnt.Placement.Origin);
          command.ExternalSelection2.Clear();
          command.ExternalSelection2.SelectionGroups.Add(selgrp2);
        }
        success = true;
        return;
      }
      else if (selPnt.SubObjectHit is IwEdge edge)
      {        
        // The edge goes to the main list. The secondary list is cleared and refilled only when the
        // closest sub-object is a face; otherwise it is left as it was.
        IwSelectionGroup selgrp = brepObj.CreateSelectionGroupFromEdge(edge, selPnt.Placement.Origin);
        command.ExternalSelection.Clear();
        command.ExternalSelection.SelectionGroups.Add(selgrp);
        if (command.ExternalSelection2 != null && selPnt.ClosestSubObjectHit != null) // sometimes this is empty but it is still okay
        {
          if (selPnt.ClosestSubObjectHit is IwFace face2)
          {

            command.ExternalSelection2.Clear();
            var selgrp2 = brepObj.CreateSelectionGroupFromFace(face2, selPnt.Placement.Origin);
            command.ExternalSelection2.SelectionGroups.Add(selgrp2);
          }
        }
        success = true;
        return;
      }
      else if (selPnt.SubObjectHit is IwVertex vertex)
      {        
        IwSelectionGroup selgrp = brepObj.CreateSelectionGroupFromVertex(vertex, selPnt.Placement.Origin);
        command.ExternalSelection.Clear();
        command.ExternalSelection.SelectionGroups.Add(selgrp);
        if (command.ExternalSelection2 != null && selPnt.ClosestSubObjectHit != null)
        {
          if (selPnt.ClosestSubObjectHit is IwFace face2)
          {
            command.ExternalSelection2.Clear();
            // Besides storing the closest face, this also makes it the brep's only selected
            // sub-object.
            brepObj.BrepExec.SelectSubObject(face2, SelectAction.ClearSelectionListFirst);
            var selgrp2 = brepObj.CreateSelectionGroupFromFace(face2, selPnt.Placement.Origin);
            command.ExternalSelection2.SelectionGroups.Add(selgrp2);
          }          
        }
        success = true;
        return;
      }      
    }
    else if (selObj is VPGAMeshObject meshObj)
    {
      if (selPnt.SubObjectHit is IwMeshFace mf)
      {
        // The mesh face and the hit origin build one group per list.
        var selgrp = meshObj.CreateSelectionGroupFromMeshFace(mf, selPnt.Placement.Origin);
        command.ExternalSelection.Clear();
        command.ExternalSelection.SelectionGroups.Add(selgrp);
        if (command.ExternalSelection2 != null)
        {
          var selgrp2 = meshObj.CreateSelectionGroupFromMeshFace(mf, selPnt.Placement.Origin);
          command.ExternalSelection2.Clear();
          command.ExternalSelection2.SelectionGroups.Add(selgrp2);
        }
        success = true;
        return;
      }
    }
    else if (selObj is VPGASketchObject sketchObj)
    {
      if (selPnt.SubObjectHit is IwSketchEdge)
      {
        // The copy is taken before the first group is built, so the second list's group is built
        // from its own instance of the same picked point.
        IwSelectedPoint tmp = new(selPnt);
        var selgrp = sketchObj.CreateSelectionGroupFromSelectedPoint(selPnt);
        command.ExternalSelection.Clear();
        command.ExternalSelection.SelectionGroups.Add(selgrp);
        if (command.ExternalSelection2 != null)
        {
          var selgrp2 = sketchObj.CreateSelectionGroupFromSelectedPoint(tmp);
          command.ExternalSelection2.Clear();
          command.ExternalSelection2.SelectionGroups.Add(selgrp2);
        }
        success = true;
        return;
      }
      else if (selPnt.SubObjectHit is IwSketchVertex)
      {
        IwSelectedPoint tmp = new(selPnt);
        var selgrp = sketchObj.CreateSelectionGroupFromSelectedPoint(selPnt);
        command.ExternalSelection.Clear();
        command.ExternalSelection.SelectionGroups.Add(selgrp);
        if (command.ExternalSelection2 != null)
        {
          var selgrp2 = sketchObj.CreateSelectionGroupFromSelectedPoint(tmp);
          command.ExternalSelection2.Clear();
          command.ExternalSelection2.SelectionGroups.Add(selgrp2);
        }
        success = true;
        return;
      }
    }
    }
    finally
    {
      if (success)
      {
        command.UpdateAllCommandSelectionLists();
      }
    }
  }
  
  /// <summary>
  /// Turns the current mouse hit into a group in externalSelection and mirrors it in the
  /// application's selection. Each branch clears that selection first. Nothing happens when there
  /// is no hit. Construction lines and planes clear externalSelection before adding. Mesh, brep and
  /// sketch groups go through AddOrReplaceGroup and leave other groups in place.
  /// </summary>
  public static void AddHitUnderMouseToSelectionGroup(ExternalSelectionsList externalSelection, GraphNode currentCommand, out bool didSomething)
  {
    didSomething = false;
    if (!Global.HitUnderMouse.HasValue)
    {
      return;
    }
    SelectionHit hit = Global.HitUnderMouse.Value;
    if (Global.ObjectUnderMouse is VPGAConstructionLine line)
    {
      Global.OpenContext.ObjectExec.Select(line, SelectAction.ClearSelectionListFirst);
      // The line or plane becomes a command input through AddInput, not the AddInputUnique used by
      // AddSelectedPointForPointVectorToExternalSelections.
      currentCommand.AddInput(line);
      var selgrp = new IwSelectionGroup(line.UniqueGUID);
      line.AddTopLevelObjectToSelectionGroup(selgrp);
      externalSelection.Clear();
      externalSelection.AddOrReplaceGroup(selgrp);
      didSomething = true;
    }

    if (Global.ObjectUnderMouse is VPGAConstructionPlane plane)
    {
      Global.OpenContext.ObjectExec.Select(plane, SelectAction.ClearSelectionListFirst);
      currentCommand.AddInput(plane);
      var selgrp = new IwSelectionGroup(plane.UniqueGUID);
      plane.AddTopLevelObjectToSelectionGroup(selgrp);
      externalSelection.Clear();
      externalSelection.AddOrReplaceGroup(selgrp);
      didSomething = true;
    }

    if (Global.ObjectUnderMouse is VPGAMeshObject meshObj1)
    {
      if (hit.hitSubObject is IwMeshFace mf)
      {
        // The mesh face is selected on its object and a group is built at the hit origin.
        meshObj1.MeshExec.SelectSubObject(mf, SelectAction.ClearSelectionListFirst);
        var selgrp = meshObj1.CreateSelectionGroupFromMeshFace(mf, hit.placement.Origin);
        externalSelection.AddOrReplaceGroup(selgrp);
      }
    }
    if (Global.ObjectUnderMouse is VPGARealBrepObject brepObj)
    {
      // These checks are independent if statements, but each tests the same hit sub-object, so at
      // most one of them can match.
      if (hit.hitSubObject is IwEdge edge)
      {
        brepObj.BrepExec.SelectSubObject(edge, SelectAction.ClearSelectionListFirst);
        var selgrp = brepObj.CreateSelectionGroupFromEdge(edge, hit.placement.Origin);
        externalSelection.AddOrReplaceGroup(selgrp);
        didSomething = true;
      }
      if (hit.hitSubObject is IwVertex vertex)
      {
        brepObj.BrepExec.SelectSubObject(vertex, SelectAction.ClearSelectionListFirst);
        var selgrp = brepObj.CreateSelectionGroupFromVertex(vertex, hit.placement.Origin);
        externalSelection.AddOrReplaceGroup(selgrp);
        didSomething = true;
      }
      if (hit.hitSubObject is IwFace face)
      {
        brepObj.BrepExec.SelectSubObject(face, SelectAction.ClearSelectionListFirst);
        var selgrp = brepObj.CreateSelectionGroupFromFace(face, hit.placement.Origin);
        externalSelection.AddOrReplaceGroup(selgrp);
        didSomething = true;
      }
    }
    
    if (Global.ObjectUnderMouse is VPGASketchObject sketchObj)
    {
      if (hit.hitSubObject is IwSketchEdge edge)
      {
        sketchObj.SketchExec.SelectSubObject(edge, SelectAction.ClearSelectionListFirst);
        // The sketch group is built from the sketch's current sub-object selection, which the line
        // above has just reduced to this edge.
        var selgrp = sketchObj.CreateSelectionGroupFromSubObjectSelection();
        externalSelection.AddOrReplaceGroup(selgrp);
        didSomething = true;
      }
      if (hit.hitSubObject is IwSketchVertex vertex)
      {
        sketchObj.SketchExec.SelectSubObject(vertex, SelectAction.ClearSelectionListFirst);
        var selgrp = sketchObj.CreateSelectionGroupFromSubObjectSelection();
        externalSelection.AddOrReplaceGroup(selgrp);
        didSomething = true;
      }
    }
    // The command's lists are refreshed only when a flag-setting branch ran.
    if (didSomething)
    {
            currentCommand.UpdateAllCommandSelectionLists();
    }
  }

  /// <summary>
  /// Needs exactly one selected edge; any other count asserts and returns false. A brep edge comes
  /// back as a trimmed copy in the brep's own coordinates, without the node placement. A sketch
  /// edge is copied and mapped by the sketch plane. The object is found through the given node's
  /// GetGraphNodeByGuid.
  /// </summary>
  public static bool CanGetCurveFromSelectionGroup(GraphNode node, IwSelectionGroup selGrp, out IwCurve curve)
  {
    curve = null;
    Guid objGuid = selGrp.TopLevelObjectUniqueGUID;
    GraphNode tlo = node.GetGraphNodeByGuid(objGuid);
    if (tlo is VPGARealBrepObject brepObj)
    {
      IwTArray<Tuple<IwEdge, IwSelectionTag>> edges = brepObj.Brep.GetEdgesInSelectionGroup(selGrp);
      if (edges.Size != 1)
      {
        IwAssert.Fails();
        return false;
      }
      IwEdge e = edges.FirstElement.Item1;
      e.Curve.Copy(out IwCurve copyCurve);
      IwExtent1d interval = e.Interval;
      copyCurve.Trim(ref interval);
      curve = copyCurve;
      return true;
    }
    if (tlo is VPGASketchObject sketchObj)
    {
      IwTArray<Tuple<IwSketchEdge, IwSelectionTag>> edges = sketchObj.Sketch.GetSketchEdgesInSelectionGroup(selGrp);
      if (edges.Size != 1)
      {
        IwAssert.Fails();
        return false;
      }
      edges.FirstElement.Item1.Curve.Copy(out IwCurve copyCurve);
      curve = copyCurve;
      IwAxis2Placement place = sketchObj.Sketch.SketchPlane;
      curve.Transform(place);
      return true;
    }
    return false;
  }
  /// <summary>
  /// Returns a placement for the group's object. Planes and lines give their node placement, brep
  /// and sketch sub-objects a placement built at the selected spot. axis starts as a new default
  /// placement, so a false result still leaves a valid object.
  /// </summary>
  public static bool CanGetAxisFromSelectionGoup(GraphNode node, IwSelectionGroup selGrp, out IwAxis2Placement axis)
  {
    axis = new();
    
    Guid objGuid = selGrp.TopLevelObjectUniqueGUID;
    GraphNode tlo = node.GetGraphNodeByGuid(objGuid);
    if (tlo is VPGAConstructionPlane cplane)
    {
      axis = cplane.NodePlacement;
      return true;
    }
    if (tlo is VPGAConstructionLine cline)
    {
      axis = cline.NodePlacement;
      return true;
    }
    if (tlo is VPGARealBrepObject brepObj)
    {
      IwTArray<Tuple<IwEdge, IwSelectionTag>> edges = brepObj.Brep.GetEdgesInSelectionGroup(selGrp);
      IwTArray<Tuple<IwFace, IwSelectionTag>> faces = brepObj.Brep.GetFacesInSelectionGroup(selGrp);
      IwTArray<Tuple<IwVertex, IwSelectionTag>> vertices = brepObj.Brep.GetVerticesInSelectionGroup(selGrp);
      // Edges are tried before faces and vertices. Only the first edge is used, and its tag's x
      // goes straight to the curve with no Interval mapping, unlike the point and vector
      // converters. The brep's node placement is not applied to the result.
      if (edges != null && edges.Size > 0)
      {
        IwEdge edge = edges.FirstElement.Item1;
        double edgePar = edges.FirstElement.Item2.Parameters.x;
        IwVector3d pnt = IwVector3d.Zero, vec = IwVector3d.Zero;
        edge.Curve.Evaluate1st(edgePar, true, out pnt, out vec);
        axis = new(pnt, vec);
        return true;
      }
      else if (faces != null && faces.Size > 0)
      {
        IwFace face = faces.FirstElement.Item1;
        IwVector2d uv = new (faces.FirstElement.Item2.Parameters);
        // A (u,v) outside the surface's natural domain returns false before any evaluation.
        if (!face.Surface.NaturalUVDomain.ContainsPoint2d(uv))
        {
          return false;
        }
        IwVector3d pnt = IwVector3d.Zero, dPdU = IwVector3d.Zero, dPdV = IwVector3d.Zero, normal = IwVector3d.Zero;
        face.Surface.Evaluate1stDerivatives(uv, true, true, out pnt, out dPdU, out dPdV);
        face.Surface.EvaluateNormal(uv, true, true, out normal);
        IwVector3d xax = IwVector3d.Zero, yax = IwVector3d.Zero, zax = IwVector3d.Zero;
        // The normal becomes Z and the u-derivative steers X, and the placement is built from the
        // point and the resulting X and Y.
        normal.MakeUnitOrthoVectorsFromZ(dPdU, out xax, out yax, out zax);
        axis = new IwAxis2Placement(pnt, xax, yax);
        return true;
      }
      else if (vertices != null && vertices.Size > 0)
      {
        IwVertex vert = vertices.FirstElement.Item1;
        // A vertex gives a placement at its point, with no direction information.
        axis = new IwAxis2Placement(vert.Point);
        return true;
      }
    }
    else if (tlo is VPGASketchObject sketchObj)
    {
      IwTArray<Tuple<IwSketchEdge, IwSelectionTag>> edges = sketchObj.Sketch.GetSketchEdgesInSelectionGroup(selGrp);
      IwTArray<Tuple<IwSketchVertex, IwSelectionTag>> vertices = sketchObj.Sketch.GetSketchVerticesInSelectionGroup(selGrp);
      if (edges != null && edges.Size > 0)
      {
        IwCurve crv = edges.FirstElement.Item1.Curve;
        double edgePar = edges.FirstElement.Item2.Parameters.x;
        IwVector3d pnt2 = IwVector3d.Zero, vec = IwVector3d.Zero;
        crv.Evaluate1st(edgePar, true, out pnt2, out vec);

        // The sketch-plane point and tangent are mapped into 3D before the placement is built.
        IwVector3d pnt = sketchObj.Sketch.SketchPlane.TransformPoint(pnt2);
        IwVector3d vec2 = sketchObj.Sketch.SketchPlane.TransformVector(vec);
        axis = new(pnt, vec2);
        return true;
      }
      else if (vertices != null && vertices.Size > 0)
      {
        IwSketchVertex vert = vertices.FirstElement.Item1;
        // Get3DPoint supplies the vertex position in 3D for the placement.
        axis = new IwAxis2Placement(vert.Get3DPoint());
        return true;
      }
    }
    return false;

  }
}
