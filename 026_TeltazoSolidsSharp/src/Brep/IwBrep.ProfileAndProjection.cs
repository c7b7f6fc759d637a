using System;
using System.Drawing;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Brep
{
  public partial class IwBrep : IwTopology
  {
    #region 2D profile experts

    /// <summary>
    ///  	This function is used to process a 2D profile.
    /// </summary>
    /// 
    /// <param name="crPlanePnt">
    ///  crPlanePnt is the plane point.
    ///</param>
    /// 
    /// <param name="crPlaneVec">
    ///  crPlaneVec is the plane normal.
    ///</param>
    /// 
    /// <param name="bCapEnds">
    ///  bCapEnds is a bool.
    ///</param>
    ///  
    /// <param name="fOffsetDist">
    ///  fOffsetDist is a double.
    ///</param>
    /// 
    /// <param name="lTypeRadio">
    ///  lTypeRadio is an int.
    ///</param>
    /// 
    /// <param name="bExtendCorners">
    ///  bExtendCorners is a bool.
    ///</param>
    /// 
    /// <param name="bHollowResult">
    ///  bHollowResult is a bool.
    ///</param>
    /// 
    /// <param name="dToleranceRatio">
    /// dToleranceRatio is a double.
    /// </param>
    /// 
    /// <param name="sShapeCurves">
    ///   sShapeCurves is the array of curves Output.
    /// </param>
    /// 
    /// <param name="rBBox">
    /// rBBox is the IwExtent3d output.
    /// </param>
    ///
    /// <include file="OpenNURBS/DocTags.xml" path="SolidsSharpHelpCpp/API/Omni[@name='Process2DProfile']/*"/>
    public void Process2DProfile(IwVector3d crPlanePnt, 
                                 IwVector3d crPlaneVec,
                                 bool bCapEnds,
                                 double fOffsetDist,
                                 int lTypeRadio,
                                 bool bExtendCorners,
                                 bool bHollowResult,
                                 double dToleranceRatio,
                                 IwTArray<IwCurve> sShapeCurves,
                                 out IwExtent3d rBBox)
    {
      IwBrep enclosing_brep = this;

      // Reset first so the array holds only this call's curves; every later path overwrites its
      // entries in place or refills it.
      sShapeCurves.ReSet();
      IwTArray<IwSurface> psides = new IwTArray<IwSurface>();
      enclosing_brep.GetSurfaces(psides);

      // The code specialises for Sheet bodies - where the curves are trimmed curves in the surface
      // For solids the curve may transcend the model and so little or no trimming may be needed
      // For now let's treat all models as sheets

      {
        // The capacity of 64 is only an initial size; GetEdges adds every edge of the body
        // whatever the count.
        IwTArray<IwEdge> sEdges = new IwTArray<IwEdge>(64);
        enclosing_brep.GetEdges(sEdges);
        for (int lLoop = 0; lLoop < sEdges.Size; lLoop++)
        {
          IwEdge pEdge = sEdges[lLoop];
          // A body with no surfaces has only wire edges, so they are all kept; otherwise wire
          // edges are skipped so they do not appear inside a planar profile.
          if (psides.Size <= 0 || !pEdge.IsWire())         // Do not output the wire edges (edges with no faces),
          {
            // because if it was a plane profile it will mess up because in the middle will be the
            // wire edges that exist within the plane profile.
            IwCurve pCurve = pEdge.CreateNURBSTrimmedCurve();
            sShapeCurves.Add(pCurve);
          }
        }
      }

      // The caller's plane is used only when the body has no surfaces; otherwise the plane is
      // sampled from the first surface.
      IwVector3d pnt = crPlanePnt;
      IwVector3d norm = crPlaneVec;
      if (psides.Size > 0)
      {
        IwSurface p_surf = psides[0];
        IwExtent2d domain = p_surf.NaturalUVDomain;
        // The plane point and normal are taken at the centre of the first surface's natural UV
        // domain, parameters (0.5, 0.5).
        p_surf.EvaluatePoint(domain.Evaluate(0.5, 0.5), out pnt);
        p_surf.EvaluateNormal(domain.Evaluate(0.5, 0.5), true, true, out norm);
      }
      else
        bCapEnds = false;

      rBBox = new IwExtent3d();
      enclosing_brep.CalculateBoundingBox(ref rBBox);

      // Each entry is replaced by a new curve, so the edge curves added above are not kept in the
      // output.
      for (int lLoop = 0; lLoop < sShapeCurves.Size; lLoop++)
      {
        IwCurve pCopiedCurve;
        if (bCapEnds)
        {
          // The extract curves from a 3D model orientation may not match a UFD
          // So we project the 3D model curves onto the plane.
          sShapeCurves[lLoop].CreatePlaneProjection(IwProjectionType.Parallel, pnt, norm, norm, out pCopiedCurve);
        }
        else
        {
          sShapeCurves[lLoop].Copy(out pCopiedCurve);
        }

        // Only B-spline results are tested for straightness; other curve types pass through as
        // they are.
        IwBSplineCurve p3DBSplineCurve = pCopiedCurve as IwBSplineCurve;         // Presumption that projected planar curves are NURBS (and wires)
        if (p3DBSplineCurve != null)
        {
          IwVector3d point;
          IwVector3d param_vec;

          // A B-spline that is straight within Tolerance, tested at 20 samples, is replaced by an
          // exact line segment from point to point + param_vec.
          if (p3DBSplineCurve.IsLine(20, Tolerance, out point, out param_vec))
          {
            IwVector3d end_point;
            end_point = point + param_vec;
            IwCurve pLine;
            IwCurve.CreateLineSegment(3, false, point, end_point, out pLine);
            // The copied curve is disposed before its reference is replaced, since it is no longer
            // stored anywhere.
            pCopiedCurve.Dispose();
            pCopiedCurve = pLine;
          }
        }

        sShapeCurves[lLoop] = pCopiedCurve;
      }

      // extend_curves is the inverse of bExtendCorners and is passed to OffsetProfile in that
      // inverted form.
      bool extend_curves = true;
      if (bExtendCorners)
      {
        extend_curves = false;
      }

      IwBrep pProfile;
      // The tolerance scales with the body size: a ratio of 0.001 on a box diagonal of 200 gives
      // 0.2.
      double dTolerance = dToleranceRatio * rBBox.DiagonalVector.Length();
      // A zero ratio falls back to 0.001 of the diagonal; a zero diagonal still leaves a tolerance
      // of zero.
      if (dTolerance == 0)
        dTolerance = ((0.001) * (rBBox.DiagonalVector.Length()));

      try
      {
        IwPrimitiveCreation.OffsetProfile(sShapeCurves, dTolerance, fOffsetDist, lTypeRadio, extend_curves, bHollowResult, out pProfile, norm);

        // On success the output is replaced by the offset profile's curves, copied so they survive
        // the disposal of pProfile below.
        pProfile.GetCurves(sShapeCurves);
        for (int lLoop = 0; lLoop < sShapeCurves.Size; lLoop++)
        {
          IwCurve pCurve;
          sShapeCurves[lLoop].Copy(out pCurve);
          sShapeCurves[lLoop] = pCurve;         // The offset ones have the same geo as the original 
        }

        // The box is recalculated from the offset profile, because offsetting can grow or shrink
        // the extent.
        pProfile.CalculateBoundingBox(ref rBBox, true);
        pProfile.Dispose();
      }
      catch
      {
        enclosing_brep.GetCurves(sShapeCurves);
        for (int lLoop = 0; lLoop < sShapeCurves.Size; lLoop++)
        {
          IwCurve pCurve;
          sShapeCurves[lLoop].Copy(out pCurve);
          sShapeCurves[lLoop] = pCurve;         // The offset ones have the same geo as the original 
        }

        enclosing_brep.CalculateBoundingBox(ref rBBox, true);
      }
    }

    /// <summary>
    ///  	Do my find side of curve.
    ///
    /// </summary>
    /// 
    /// <param name="crCurve">
    /// crCurve is an IwCurve input.
    ///</param>
    /// 
    /// <param name="crPoint">
    /// crPoint is the IwVector3d input.
    ///</param>
    /// 
    /// <param name="crProjectionDirection">
    /// crProjectionDirection is an IwVector3d input.
    /// </param>
    /// 
    /// <param name="dTol">
    /// dTol is a double input.
    /// </param>
    /// 
    /// <param name="rbRightHandSide">
    /// rbRightHandSide is a bool Output.
    /// </param>
    /// 
    /// <include file="OpenNURBS/DocTags.xml" path="SolidsSharpHelpCpp/API/Omni[@name='my_find_side_of_curve']/*"/>
    public static void my_find_side_of_curve(IwCurve crCurve,
                                             IwVector3d crPoint, 
                                             IwVector3d crProjectionDirection,
                                             double dTol,
                                             out bool rbRightHandSide)
    {
      // The solution array comes from a pool and is returned in finally, including when an assert
      // throws.
      IwSolutionArray psolutions = IwSolutionArray.RecycleSolution();

      try
      {
        // Finds the single curve point closest to crPoint when measured along the projection
        // direction.
        crCurve.GlobalPointSolve(crCurve.NaturalInterval,
                                          IwSolverOperationType.ProjectedMinimize,
                                          crPoint,
                                          .000001,
                                          null,
                                          crProjectionDirection,
                                          IwSolutionRequestedType.Single,
                                          psolutions);

        // Exactly one solution is required; any other count fails through the assert.
        if (psolutions.Size != 1)
          IwAssert.Fails();

	      IwSolution psolution = psolutions[0];

        IwVector3d pcurve_point;				// pcurve point
        IwVector3d pcurve_derivative;			// derv
        crCurve.Evaluate1st(psolution.m_vStart[0], true, out pcurve_point, out pcurve_derivative);

        IwVector3d dist_vec;
        dist_vec = crPoint - pcurve_point;
        // The double cross product d × v × d keeps only the part of the offset that is
        // perpendicular to d, so the height along the projection does not count.
        dist_vec = crProjectionDirection * dist_vec * crProjectionDirection;

        // A point lying on the projected curve within dTol has no side and fails.
        if (dist_vec.Length() < dTol)
          IwAssert.Fails();

        dist_vec.Unitize();

        // The tangent is flattened the same way; a tangent parallel to the projection direction
        // gives no side and fails.
        IwVector3d vec2 = crProjectionDirection * pcurve_derivative * crProjectionDirection;
        if (vec2.Length() < dTol)
          IwAssert.Fails();

        vec2.Unitize();

        // The cross product of the flat tangent and the flat offset points along plus or minus d;
        // its sign gives the side.
        IwVector3d side_vec = vec2 * dist_vec;
        if (side_vec.Length() < 1.0e-12)
          IwAssert.Fails();

        rbRightHandSide = true;       // True is right hand side presumption
                                      // Convention is that inside circles the normal is in the same direction of the curve.
        if (side_vec.Dot(crProjectionDirection) > 0.0)
          rbRightHandSide = false;
      }
      finally
      {
        IwSolutionArray.RecycleSolution(psolutions);
      }
    }

    /// <summary>
    /// Do my get point from sol.
    /// </summary>
    /// 
    /// <param name="crSolution">
    /// crSolution is an IwSolutiton input.
    /// </param>
    /// 
    /// <param name="lIndex">
    /// lIndex is an int input.
    /// </param>
    /// 
    /// <include file="OpenNURBS/DocTags.xml" path="SolidsSharpHelpCpp/API/Omni[@name='my_get_point_from_sol']/*"/>
    public static IwVector3d my_get_point_from_sol(IwSolution crSolution,
                                                   int lIndex)
    {
      // Counts the parameter slots taken by the objects before lIndex: one for a curve or edge,
      // two for a face (u, v), none for a vertex.
      int count = 0;
      for (int i = 0; i <= lIndex; i++)
      {
        object obj_in = crSolution.m_apObjects[i];

        if( i != lIndex )
        {
          if (obj_in is IwCurve)
            count++;
          if (obj_in is IwEdge)
            count++;
          if (obj_in is IwFace)
            count += 2;
        }
        else
        {
          // A vertex needs no parameter, so its stored point is returned directly.
          if (obj_in is IwVertex) 
          {
            IwVertex vertex = (IwVertex) obj_in;
            return vertex.Point;
          }

          if (obj_in is IwEdge) 
          {
            IwEdge edge = (IwEdge)obj_in;
            IwCurve curve;
            curve = edge.Curve;
            IwVector3d curve_point;
            curve_point = new IwVector3d();
            curve.EvaluatePoint(crSolution.m_vStart[count],out curve_point);
            return curve_point;
          }

          if (obj_in is IwCurve) 
          {
            IwCurve curve = (IwCurve)obj_in;
            IwVector3d curve_point;
            curve_point = new IwVector3d();
            curve.EvaluatePoint(crSolution.m_vStart[count],out curve_point);
            return curve_point;
          }

          if (obj_in is IwFace) 
          {
            IwFace face = (IwFace)obj_in;
            IwSurface surface;
            surface = face.Surface;
            IwVector2d evaluation_point;
            // A face uses two consecutive parameters as its (u, v) point.
            evaluation_point = new IwVector2d(crSolution.m_vStart[count],crSolution.m_vStart[count+1]);
	          IwVector3d dir0;
	          dir0 = new IwVector3d();
            surface.EvaluatePoint(evaluation_point,out dir0);
            return dir0;
          }
          
        }
      }

      // Reached only when the object at lIndex is none of the handled types; the zero vector is
      // then returned.
      IwAssert.Message(A.ac.ij(1922));

      return new IwVector3d(0,0,0);
    }

    /// <summary>
    ///  	Projects and trim.
    /// </summary>
    /// 
    /// <param name="crCurveToProject">
    /// crCurveToProject is an IwBSplineCurve input.
    /// </param>
    /// 
    /// <param name="crProjectionDirection">
    /// crProjectionDirection is an IwVector3d input.
    /// </param>
    /// 
    /// <param name="crReferencePoint">
    /// crReferencePoint is an IwVector3d input.
    /// </param>
    /// 
    /// <param name="eTrimType">
    /// eTrimType is of the type IwTrimType.
    /// </param>
    /// 
    /// <param name="cpdOpt3DApproximationTol">
    /// cpdOpt3DApproximationTol is a nullable double input.
    /// </param>
    /// 
    /// <param name="cpdOptAngleTolRadians">
    /// cpdOptAngleTolRadians is a nullable double input.
    /// </param>
    ///
    /// <include file="OpenNURBS/DocTags.xml" path="SolidsSharpHelpCpp/API/Omni[@name='ProjectAndTrim']/*"/>
    public void ProjectAndTrim(IwBSplineCurve crCurveToProject,
                               IwVector3d crProjectionDirection,
                               IwVector3d crReferencePoint,
                               IwTrimType eTrimType,
                               double? cpdOpt3DApproximationTol,
                               double? cpdOptAngleTolRadians)
    {
      IwTArray<IwCurve> projected_curve_3d = new IwTArray<IwCurve>();
      IwTArray<IwCurve> projected_curve_2d = new IwTArray<IwCurve>();
      IwTArray<IwFace> face_array = new IwTArray<IwFace>();

      // A quarter of the body tolerance is the starting tolerance; it only grows inside the loop
      // below.
      double tol = this.Tolerance / 4.0;

      IwTArray<IwFace> faces = new IwTArray<IwFace>();
      GetFaces(faces);

      CreateParallelProjectionCurves(crCurveToProject,
                                     crProjectionDirection,
                                     faces,
                                     null,
                                     tol,
                                     cpdOptAngleTolRadians,
                                     projected_curve_3d,
                                     projected_curve_2d,
                                     face_array);

      IwTArray<IwCurve> curve_3d_array = new IwTArray<IwCurve>();
      IwTArray<IwCurve> curve_2d_array = new IwTArray<IwCurve>();

      EditingEnabled = true;
      MakeComposites = true;

      IwTArray<IwEdge> new_edge_array = new IwTArray<IwEdge>();

      // face_array and the two projected curve arrays are indexed together, one projected curve
      // pair per face.
      for (int llop = 0; llop < face_array.Size; llop++)
      {
        curve_3d_array.ReSet();
        curve_3d_array.Add(projected_curve_3d[llop]);
        curve_2d_array.ReSet();
        curve_2d_array.Add(projected_curve_2d[llop]);

        IwSurface pInSurf = face_array[llop].Surface;
        IwTArray<IwFace> new_face_array = new IwTArray<IwFace>();

        // The tolerance is never reduced, so a loose face raises the tolerance for every face
        // after it.
        if(face_array[llop].Tolerance > tol)
        {
          tol = face_array[llop].Tolerance; // tolerance of face has changed so we update the local tolerance to match
        }

        if (cpdOpt3DApproximationTol.HasValue)
        {
         if(cpdOpt3DApproximationTol.Value > tol)
         {
           tol = cpdOpt3DApproximationTol.Value; // Update to larger value 
         }
        }

        // Version that makes use of 3D approximation tolerance
        MergeCurvesOnSurface(pInSurf,
                             tol,
                             curve_3d_array,
                             curve_2d_array,
                             new_face_array,
                             new_edge_array,
                             false,
                             false,
                             false);

      }

      if (eTrimType == IwTrimType.Split)
      {
        // Split only cuts the faces; nothing is deleted and editing stays enabled.
        return;
      }

      IwTArray<IwFace> mfaces_to_delete = new IwTArray<IwFace>();

      // Editing is turned off during the side tests and always turned on again in finally.
      EditingEnabled = false;
      IwVector3d[] dir_pt_estimate = IwVector3d.GetLittleVector3dArray();

      try
      {
        IwExtent3d face_test_ex = new IwExtent3d();
        CalculateBoundingBox(ref face_test_ex, false);
        IwVector3d pt; 
        pt = new IwVector3d();
        double radius;
        face_test_ex.ComputeSphereBound(out pt, out radius);
        double param_out;

        // The ray line is moved to pass closest to the centre of the bounding sphere, through the
        // reference point along the projection direction.
        IwGeometryUtilities.LineClosestPoint(crReferencePoint, crProjectionDirection, pt, out param_out);

        IwVector3d ptsol;     // PTSOL OUT
        ptsol = crReferencePoint + param_out * crProjectionDirection;
        IwVector3d ptbegin;
        // Starting and ending two radii away along the line puts both ends outside the body's
        // bounding sphere.
        ptbegin = ptsol - 2.0 * radius * crProjectionDirection;
        IwVector3d ptend;
        ptend = ptsol + 2.0 * radius * crProjectionDirection;

        Teltazo.SolidsSharp.Core.IwPointClass point_found;
        point_found = new Teltazo.SolidsSharp.Core.IwPointClass();

        IwRegion pDummyRegion;
        IwCurve pTempLine;
        IwCurve.CreateLineSegment(3, true, ptbegin, ptend, out pTempLine);

        IwTArray<IwFace> face_array2 = new IwTArray<IwFace>();
        GetFaces(face_array2);

        IwFace delete_face_only=null;
        try
        {
          RayFire(ptbegin, crProjectionDirection, out pDummyRegion, ref point_found);

          // A hit on a face, or on an edge or vertex with exactly one face, picks that single
          // face; any other hit leaves the side test below to decide.
          if(point_found.PointClass == IwPointClassType.Face)
          {
            delete_face_only = (IwFace)point_found.ObjectUsed;
          }
          else if( point_found.PointClass == IwPointClassType.Edge )
          {
            IwEdge pEdge = (IwEdge)point_found.ObjectUsed;
            IwTArray<IwFace> pEdgesFaces = new IwTArray<IwFace>();
            pEdge.GetFaces(pEdgesFaces);
            if (pEdgesFaces.Size == 1)
            {
              delete_face_only = pEdgesFaces[0];
            }
          }
          else if( point_found.PointClass == IwPointClassType.Vertex )
          {
            IwVertex pVertex = (IwVertex)point_found.ObjectUsed;
            IwTArray<IwFace> pVertFaces = new IwTArray<IwFace>();
            pVertex.GetFaces(pVertFaces);
            if (pVertFaces.Size == 1)
            {
              delete_face_only = pVertFaces[0];
            }
          }
        }
        catch
        {
          // A failed ray fire is treated as no hit, so the per-face side test is used instead.
          delete_face_only = null;
        }
        int found_index;

        if( delete_face_only != null )
        {
          if (eTrimType == IwTrimType.DeletePoint)
          {
            mfaces_to_delete.Add(delete_face_only);
          }
          else if (eTrimType == IwTrimType.KeepPoint)
          {

            // KeepPoint keeps only the face hit by the ray and deletes all the others.
            mfaces_to_delete.Append(face_array2);
            mfaces_to_delete.FindElement(delete_face_only, out found_index);
            mfaces_to_delete.RemoveAt(found_index);
          }
        }
        else
        {
          IwTArray<IwEdge> edges_array = new IwTArray<IwEdge>();
          IwTArray<IwVertex> vertex_array = new IwTArray<IwVertex>();
          IwTArray<IwFace> single_pface = new IwTArray<IwFace>();
          IwTArray<IwBrep> pBreps = new IwTArray<IwBrep>();

            bool reference_side;
            // The side of the reference point is the baseline; it throws if the point lies on the
            // curve or cannot be projected.
            my_find_side_of_curve(crCurveToProject, crReferencePoint, crProjectionDirection, tol, out reference_side);

            for (int i = 0; i < face_array2.Size; i++)
            {
              face_array2[i].GetVertices(vertex_array);
              int means_in = 0;
              int means_out = 0;

              bool is_in;
              for (int j = 0; j < vertex_array.Size; j++)
              {
                IwVector3d pos;
                pos = vertex_array[j].Point;
                double test_tol;
                // Vertices are tested with a looser tolerance of five times their own plus the
                // working one.
                test_tol = 5.0 * (vertex_array[j].Tolerance + tol);

                try
                {
                  my_find_side_of_curve(crCurveToProject, pos, crProjectionDirection, test_tol, out is_in);

                  if (is_in == true)
                    means_in++;
                  else
                    means_out++;
                }
                catch
                { ; }
              }

              // Edge midpoints are tested only when no vertex gave a side.
              if( (means_out == 0) && ( means_in == 0) )
              {
                face_array2[i].GetEdges(edges_array);
                for (int j = 0; j < edges_array.Size; j++)
                {
                  IwCurve pCurve;
                  pCurve = edges_array[j].Curve;
                  IwAssert.NotNull(pCurve);

                  IwVector3d dumdum; 
                  dumdum = new IwVector3d();
                  IwExtent1d domain;
                  domain = edges_array[j].Interval;
                  double test_tol;
                  test_tol = 5.0 * (edges_array[j].Tolerance + tol);
                  pCurve.EvaluatePoint(domain.Evaluate(0.5), out dumdum);

                  try
                  {
                    my_find_side_of_curve(crCurveToProject, dumdum, crProjectionDirection, test_tol, out is_in);

                    if (is_in == true)
                      means_in++;
                    else
                      means_out++;
                  }
                  catch
                  { ; }
                }
              }
              // means out assumed in

              is_in = true;
              // Ties go to the inside.
              if (means_in < means_out)
              {
                is_in = false;
              }

              // A tie, including no votes at all, is settled by the closest point of the face to
              // the ray line.
              if (means_out == means_in)
              {
                // Are inside and outside

                single_pface.ReSet();
                single_pface.Add(face_array2[i]);
                edges_array.ReSet();
                face_array2[i].GetEdges(edges_array);
                IwShape pShape = new IwShape(pBreps, single_pface, edges_array, vertex_array);

                IwSolutionArray psolutions;       // psolutions
                psolutions = IwSolutionArray.RecycleSolution();

                try
                {
                  IwTopologySolver.ShapeCurveSolve(
                    pShape,
                    pTempLine,
                    pTempLine.NaturalInterval,
                    IwSolverOperationType.Minimize,
                    IwSolutionRequestedType.Single,
                    this.Tolerance,
                    1.7976931348623158e+307,
                    dir_pt_estimate,
                    psolutions);

                  if (psolutions.Size > 0)
                  {
                    IwSolution pSol;
                    IwVector3d curve_point;       // curve point
                    pSol = psolutions[0];
                    // Index 1 is the face in the solution; the ray line at index 0 takes one
                    // parameter slot.
                    curve_point = IwBrep.my_get_point_from_sol(pSol, 1);
                    double find_tol;
                    find_tol = 5.0 * (face_array2[i].Tolerance + tol);
                    my_find_side_of_curve(crCurveToProject, curve_point, crProjectionDirection, find_tol, out is_in);
                  }
                  else
                  {
                    // A face the ray line cannot reach is skipped and neither kept nor deleted.
                    continue;
                  }
                }
                catch
                {
                  // If the tie-break throws, the face is taken to be on the side opposite the
                  // reference point.
                  is_in = !reference_side;
                }
                finally
                {
                  IwSolutionArray.RecycleSolution(psolutions);
                }
              }

              if (eTrimType == IwTrimType.KeepPoint) // Delete Portion of model on side opposite of projection direction
              {
                if (reference_side != is_in)
                    mfaces_to_delete.Add(face_array2[i]);
              }

              if (eTrimType == IwTrimType.DeletePoint) // Delete Portion of model on side opposite of curve
              {
                if (reference_side == is_in)
                  mfaces_to_delete.Add(face_array2[i]);
              }
            }
          }


      }
      finally
      {
        EditingEnabled = true;

        IwVector3d.RecycleLittleVector3dArray(dir_pt_estimate);
      }

      // Faces are deleted only after editing is turned on again.
      DeleteFacesAndSurroundingWireEdgesVertices(mfaces_to_delete, false, true);
    }

    /// <summary>
    /// The member function associates a topology item with a region.
    /// </summary>
    /// <param name="crRayStartPoint">
    ///	 crRayStartPoint is the starting point of a ray.
    /// </param>
    /// 
    /// <param name="crRayVector">
    /// crRayVector is the direction of the ray.
    /// </param>
    /// 
    /// <param name="rpRegionOfPoint">
    /// rpRegionOfPoint is the region of the starting point.
    /// </param>
    /// 
    /// <param name="rRayIntersection">
    ///	 rRayIntersection is the intersection.
    /// </param>
    /// 
    /// <include file="OpenNURBS/DocTags.xml" path="SolidsSharpHelpCpp/API/Omni[@name='RayFire']/*"/> 
    public void RayFire(/*IN*/IwVector3d crRayStartPoint,
                        /*IN*/IwVector3d crRayVector,
                        /*OUT*/out IwRegion rpRegionOfPoint,
                        /*IN_OUT*/ref IwPointClass rRayIntersection)
    {
      IwExtent3d bbox = new IwExtent3d();
      CalculateBoundingBox(ref bbox, false);
      IwVector3d center;
      center = new IwVector3d();
      double radius;
      bbox.ComputeSphereBound(out center, out radius);
      // Twice the bounding sphere radius makes the ray reach past the whole body from any start
      // point inside the sphere.
      IwVector3d ray_end_point = crRayStartPoint + 2.0 * radius * crRayVector;

      IwVector3d[] direction_pt_estimate = IwVector3d.GetLittleVector3dArray();
      IwSolutionArray psolutions = IwSolutionArray.RecycleSolution();

      try
      {
        direction_pt_estimate[0] = ray_end_point - crRayStartPoint;
        direction_pt_estimate[0].Unitize();

        IwTopologySolver.BrepPointSolve(
          this,
          crRayStartPoint,
          IwSolverOperationType.RayFire,
          IwSolutionRequestedType.All,
          this.Tolerance,
          1.7976931348623158e+307,
          direction_pt_estimate,
          psolutions);

        if (psolutions.Size == 0)
        {
          rpRegionOfPoint = InfiniteRegion;
          rRayIntersection.PointClass = IwPointClassType.Unknown;
          return;
        }

        IwSolution psolution = psolutions[0];

        // Find the closest solution (with fewest vertices if vertices are involved)
        for (int i = 1; i < psolutions.Size; i++)
        {
          IwSolution ptest = psolutions[i];
          // Hits whose ray parameters differ by less than about 1e-4, scaled by the body size,
          // count as the same distance.
          double dTol = 9.999999999999999e-05 * (1.0 + radius);

          if (Math.Abs(ptest.m_vStart.m_dSolutionValue - psolution.m_vStart.m_dSolutionValue) <
              dTol)
          {
            // Among hits at the same distance, the one with fewer solver variables wins, so a
            // vertex beats an edge and an edge beats a face.
            if (ptest.m_lNumVariables < psolution.m_lNumVariables)
            {
              psolution = ptest;
              continue;
            }
            if (ptest.m_lNumVariables > psolution.m_lNumVariables)
            {
              continue;
            }
          }
          // Otherwise the hit with the smaller first parameter is kept.
          if (ptest.m_vStart[0] < psolution.m_vStart[0])
          {
            psolution = ptest;
          }
        }

        // A hit behind the start point marks the point as outside and ends the search.
        if (psolution.m_vStart.m_dSolutionValue < -0.00000000001)
        {
          rpRegionOfPoint = InfiniteRegion;
          rRayIntersection.PointClass = IwPointClassType.Unknown;
          return;
        }

        double dTolerance = 0.000000000001 * (1.0 + crRayStartPoint.MaxDimension);
        // A hit at the start point itself, within 1e-12 scaled by the point's largest coordinate,
        // fails because the point lies on the boundary.
        if (psolution.m_vStart.m_dSolutionValue < dTolerance)
        {
          IwAssert.Fails();
        }

        rRayIntersection.LoadFromIntersection(psolution.m_apObjects[0], psolution.m_vStart, 0);

        // Make a line segment from the start of the ray to the ray hit in the
        // solved direction.  This can be used later to test out the neighborhood
        // of the hit to find the region mapped to this point.

        IwVector3d hitpoint;
        hitpoint = crRayStartPoint + psolution.m_vStart.m_dSolutionValue * direction_pt_estimate[0];

        IwCurve pLocalCurve;
        IwCurve.CreateLineSegment(3, true, crRayStartPoint, hitpoint, out pLocalCurve);
        IwAssert.NotNull(pLocalCurve);

        IwExtent1d local_interval;
        local_interval = pLocalCurve.NaturalInterval;


        // The region is found from the side of the hit facing back toward the start point, hence
        // the opposite orientation.
        this.LocalCurveSector(pLocalCurve,
                              local_interval,
                              IwOrientationType.OppositeOrientation,
                              ref rRayIntersection,
                              out rpRegionOfPoint);

      }
      finally
      {
        IwVector3d.RecycleLittleVector3dArray(direction_pt_estimate);
        IwSolutionArray.RecycleSolution(psolutions);
      }


    }

    #endregion
  }
}
