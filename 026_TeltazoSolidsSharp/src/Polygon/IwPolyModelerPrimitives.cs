using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Polygon
{
  /// <summary>
  /// This class is used to build polygon primitives in an IPolyBrep.
  /// </summary>
  public class IwPolyModelerPrimitives
  {
    IwPolyBrep brep;

    /// <summary>
    /// Constructor for IPolyModelerPrimitives object.
    /// </summary>
    /// <param name="polyBrep">
    /// The IPolyBrep object to add primitives to.
    /// </param>
    public IwPolyModelerPrimitives(IwPolyBrep polyBrep)
    {
      brep = polyBrep;
    }

    /// <summary>
    /// Creates a Rectangle in the IPolyBrep.
    /// </summary>
    /// <param name="dXLength">XDirection length of the rectangle.</param>
    /// <param name="dYWidth">YDirection width of the rectangle.</param>
    /// <param name="numXLengthSegments">Number of Segments in the XDirection.</param>
    /// <param name="numYWidthSegments">Number of Segments in the YDirection.</param>
    /// <param name="place">IAxis2Placement</param>    
    public void CreateRectangle(double dXLength,
      double dYWidth,
      int numXLengthSegments,
      int numYWidthSegments,
      IwAxis2Placement place)
    {
      //Open shell to add faces.
      IwPolyShell newShell = brep.CreateEmptyShell();

      //Create point grid.
      IwPointGrid rectPlanarPointGrid = IwPointGrid.CreatePlanarPointGrid(place,
        dXLength,
        numXLengthSegments + 1,
        dYWidth,
        numYWidthSegments + 1);

      IwPolyVertexGrid rectVertexGrid = new IwPolyVertexGrid(brep, rectPlanarPointGrid);

      //Populate UVs on PointGrid. The UV extent is arbitrary.
      IwVector2d uvMin = new IwVector2d(0.0, 0.0);
      // Every planar grid is mapped onto the unit UV square, whatever its size.
      IwVector2d uvMax = new IwVector2d(1.0, 1.0);
      IwExtent2d newUV = new IwExtent2d(uvMin, uvMax);
      rectPlanarPointGrid.PopulateUVArray(newUV);

      //Create polygon PolyVertices from the grid.
      rectVertexGrid.CreatePolyVertices();

      //If length times width is negative, flip.
      if (dXLength * dYWidth < 0.0)
      {
        rectVertexGrid.FlipOrientation();
      }

      //Create PolyFaces from the PolyVertexGrid.
      IwTArray<IwPolyFace> faces = rectVertexGrid.CreateFacesFromVertexGrid(newShell);

      //Sew topology, as we have all the cards in place.

      //Create a list of new edges and sew them.
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      brep.GetPolyEdges(edges);
      bool success;
      int numShells;

      //Sew topology on original polyfaces. Then clean lone vertices.
      brep.SewWithTopologyOnly(edges, brep.Tolerance, true, true, 0.0, out success, out numShells);

      // The rectangle is the only open sheet built here. Its boundary edges have one face each,
      // and this step adds wire edges along them.
      brep.CreateWireEdgesOnLaminas();
    }

    /// <summary>
    /// Creates a Box in the IPolyBrep.
    /// </summary>
    /// <param name="dXLength">XDirection length of the Box.</param>
    /// <param name="dYWidth">YDirection width of the Box.</param>
    /// <param name="dZHeight">ZDirection height of the Box.</param>
    /// <param name="numXLengthSegments">Number of Segments in the XDirection.</param>
    /// <param name="numYWidthSegments">Number of Segments in the YDirection.</param>
    /// <param name="numZHeightSegments">Number of Segments in the ZDirection.</param>
    /// <param name="place">IAxis2Placement</param>
    public void CreateBox(
      double dXLength,
      double dYWidth,
      double dZHeight,
      int numXLengthSegments,
      int numYWidthSegments,
      int numZHeightSegments,
      IwAxis2Placement place)
    {
      //Open shell to add faces.
      IwPolyShell newShell = brep.CreateEmptyShell();

      // The top face is the base placement lifted by the height along its Z axis.
      IwAxis2Placement placeTop = new IwAxis2Placement(place);
      placeTop.Translate(dZHeight * place.ZAxis);

      // Rotating 90 degrees about X stands the plane up so it spans X and Z. The right face is
      // this same plane shifted across by the width along Y.
      IwAxis2Placement placeXZ = new IwAxis2Placement(place);
      placeXZ.RotateAboutAxisAtPointDegrees(90.0, place.Origin, place.XAxis);

      IwAxis2Placement placeRight = new IwAxis2Placement(placeXZ);
      placeRight.Translate(dYWidth * place.YAxis);

      // A further 90-degree turn about Z gives a plane spanning Y and Z for the front. The rear is
      // this plane shifted by the length along X.
      IwAxis2Placement placeYZ = new IwAxis2Placement(placeXZ);
      placeYZ.RotateAboutAxisAtPointDegrees(90.0, place.Origin, place.ZAxis);

      IwAxis2Placement placeRear = new IwAxis2Placement(placeYZ);
      placeRear.Translate(dXLength * place.XAxis);

      //Create point grid.
      IwPointGrid myPlanarPointGrid = IwPointGrid.CreatePlanarPointGrid(place,
        dXLength,
        numXLengthSegments + 1,
        dYWidth,
        numYWidthSegments + 1);

      //Create top point grid.
      IwPointGrid myTopPlanarPointGrid = IwPointGrid.CreatePlanarPointGrid(placeTop,
        dXLength,
        numXLengthSegments + 1,
        dYWidth,
        numYWidthSegments + 1);

      //Create Left point grid.
      IwPointGrid myLeftPlanarPointGrid = IwPointGrid.CreatePlanarPointGrid(placeXZ,
        dXLength,
        numXLengthSegments + 1,
        dZHeight,
        numZHeightSegments + 1);

      //Create Right point grid.
      IwPointGrid myRightPlanarPointGrid = IwPointGrid.CreatePlanarPointGrid(placeRight,
        dXLength,
        numXLengthSegments + 1,
        dZHeight,
        numZHeightSegments + 1);

      //Create Front point grid.
      IwPointGrid myFrontPlanarPointGrid = IwPointGrid.CreatePlanarPointGrid(placeYZ,
        dYWidth,
        numYWidthSegments + 1,
        dZHeight,
        numZHeightSegments + 1);

      //Create Rear point grid.
      IwPointGrid myRearPlanarPointGrid = IwPointGrid.CreatePlanarPointGrid(placeRear,
        dYWidth,
        numYWidthSegments + 1,
        dZHeight,
        numZHeightSegments + 1);

      //Create polygon PolyVertexGrid from the grid.
      IwPolyVertexGrid topVertexGrid = new IwPolyVertexGrid(brep, myTopPlanarPointGrid);
      IwPolyVertexGrid bottomVertexGrid = new IwPolyVertexGrid(brep, myPlanarPointGrid);
      IwPolyVertexGrid leftVertexGrid = new IwPolyVertexGrid(brep, myLeftPlanarPointGrid);
      IwPolyVertexGrid rearVertexGrid = new IwPolyVertexGrid(brep, myRearPlanarPointGrid);
      IwPolyVertexGrid rightVertexGrid = new IwPolyVertexGrid(brep, myRightPlanarPointGrid);
      IwPolyVertexGrid frontVertexGrid = new IwPolyVertexGrid(brep, myFrontPlanarPointGrid);

      //Populate UVs on PointGrid. The UV extent is arbitrary.
      IwVector2d uvMin = new IwVector2d(0.0, 0.0);
      IwVector2d uvMax = new IwVector2d(1.0, 1.0);
      IwExtent2d newUV = new IwExtent2d(uvMin, uvMax);
      // The same unit UV extent is applied to all six grids, so every side is mapped onto 0..1.
      myTopPlanarPointGrid.PopulateUVArray(newUV);
      myPlanarPointGrid.PopulateUVArray(newUV);
      myLeftPlanarPointGrid.PopulateUVArray(newUV);
      myRightPlanarPointGrid.PopulateUVArray(newUV);
      myFrontPlanarPointGrid.PopulateUVArray(newUV);
      myRearPlanarPointGrid.PopulateUVArray(newUV);

      //Create polygon PolyVertices from the grid.
      topVertexGrid.CreatePolyVertices();
      // Top and bottom are created first because every side grid takes vertices from them.
      bottomVertexGrid.CreatePolyVertices();

      IwPolyVertex[] vtopBottom = topVertexGrid.GetSidePolyVertices(IwSelectGridSideType.BottomSide, false);
      IwPolyVertex[] vbot = bottomVertexGrid.GetSidePolyVertices(IwSelectGridSideType.BottomSide, false);

      //Insert shared topology on left side. The others will follow.
      IwPolyVertex[,] sharedLeftVertices = leftVertexGrid.InsertSharedVertices(
        vtopBottom, vbot, null, null);

      leftVertexGrid.CreatePolyVertices();

      IwPolyVertex[] vleftRight = topVertexGrid.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);
      IwPolyVertex[] vbotRight = bottomVertexGrid.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);
      IwPolyVertex[] vleftRearLeft = leftVertexGrid.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);

      IwPolyVertex[,] sharedRearVertices = rearVertexGrid.InsertSharedVertices(
        vleftRight, vbotRight, vleftRearLeft, null);

      rearVertexGrid.CreatePolyVertices();

      IwPolyVertex[] vtop = topVertexGrid.GetSidePolyVertices(IwSelectGridSideType.TopSide, false);
      IwPolyVertex[] vbotTop = bottomVertexGrid.GetSidePolyVertices(IwSelectGridSideType.TopSide, false);
      IwPolyVertex[] vleftRearRight = rearVertexGrid.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);

      IwPolyVertex[,] sharedRightVertices = rightVertexGrid.InsertSharedVertices(
        vtop, vbotTop, null, vleftRearRight);

      rightVertexGrid.CreatePolyVertices();

      IwPolyVertex[] vtopLeft = topVertexGrid.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);
      IwPolyVertex[] vbotLeft = bottomVertexGrid.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);
      IwPolyVertex[] vlefttopRight = rightVertexGrid.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);

      // Front is last, so all four of its sides come from grids that already exist. This closes
      // the box without any duplicate corner vertices.
      IwPolyVertex[] vlefttop = leftVertexGrid.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);

      IwPolyVertex[,] sharedFrontVertices = frontVertexGrid.InsertSharedVertices(
        vtopLeft, vbotLeft, vlefttop, vlefttopRight);

      frontVertexGrid.CreatePolyVertices();

      //If the length*width*height (volume) is negative, inside out!
      if (dXLength * dYWidth * dZHeight < 0.0)
      {
        bottomVertexGrid.FlipOrientation();
        rightVertexGrid.FlipOrientation();
        frontVertexGrid.FlipOrientation();
        topVertexGrid.FlipOrientation();
        leftVertexGrid.FlipOrientation();
        rearVertexGrid.FlipOrientation();
      }

      // These three sides are always flipped. When the volume is negative, all six were already
      // flipped just above, so these three end up back at their original winding and top, left and
      // rear stay flipped.
      bottomVertexGrid.FlipOrientation();
      rightVertexGrid.FlipOrientation();
      frontVertexGrid.FlipOrientation();

      //Create PolyFaces from the PolyVertexGrid.

      IwTArray<IwPolyFace> facesTop = topVertexGrid.CreateFacesFromVertexGrid(newShell);
      IwTArray<IwPolyFace> facesBottom = bottomVertexGrid.CreateFacesFromVertexGrid(newShell);
      IwTArray<IwPolyFace> facesLeft = leftVertexGrid.CreateFacesFromVertexGrid(newShell);
      IwTArray<IwPolyFace> facesRight = rightVertexGrid.CreateFacesFromVertexGrid(newShell);
      IwTArray<IwPolyFace> facesFront = frontVertexGrid.CreateFacesFromVertexGrid(newShell);
      IwTArray<IwPolyFace> facesRear = rearVertexGrid.CreateFacesFromVertexGrid(newShell);

      //Create a list of new edges and sew them.
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      brep.GetPolyEdges(edges);
      bool success;
      int numShells;

      //Sew topology on original polyfaces. Then clean lone vertices.
      brep.SewWithTopologyOnly(edges, brep.Tolerance, true, true, 0.0, out success, out numShells);
    }

    /// <summary>
    /// Creates a Cylinder in the IPolyBrep.
    /// </summary>
    /// <param name="radius">Outer Radius of the cylinder.</param>
    /// <param name="innerRadius">Radius of the hole.</param>
    /// <param name="dZHeight">Height of Cylinder in the ZDirection.</param>
    /// <param name="numSides">Number of Sides in the Cylinder.</param>
    /// <param name="numConcentricSegments">Number of concentric segments.</param>
    /// <param name="numZHeightSegments">
    /// Number of Segments in the ZDirection.
    /// </param>
    /// <param name="startAngle">
    /// Starting angle of cylinder in the Zplane from the placement XAxis.
    /// </param>
    /// <param name="endAngle">
    /// Ending angle of cylinder in the Zplane from the placement XAxis.
    /// </param>
    /// <param name="place">IAxis2Placement</param>
    public void CreateCylinder(double radius,
      double innerRadius,
      double dZHeight,
      int numSides,
      int numConcentricSegments,
      int numZHeightSegments,
      double startAngle,
      double endAngle,
      IwAxis2Placement place)
    {
      // A temporary face is created only to obtain a shell from it; the face is then removed and
      // disposed, and every cylinder face below goes into that shell.
      IwPolyFace hackFace = new IwPolyFace(1e-12, brep, null, null);
      IwPolyShell shell = hackFace.PolyShell;
      shell.Remove(hackFace);
      hackFace.Dispose();

      int localConSegs;
      // Zero concentric segments still builds the disk grids with one ring so that edges can be
      // shared. Top and bottom are then rebuilt as single polygons in the pinched-face branch
      // further down.
      if (numConcentricSegments == 0)
      {
        localConSegs = 1;
      }
      else
      {
        localConSegs = numConcentricSegments;
      }
      //global info.
      IwVector2d uvMin = new IwVector2d(0.0, 0.0);
      IwVector2d uvMax = new IwVector2d(1.0, 1.0);
      IwExtent2d newUV = new IwExtent2d(uvMin, uvMax);

      //Placement of the top disk.
      IwAxis2Placement placeRadius = new IwAxis2Placement(place);

      //Placement of the start radius face.
      IwAxis2Placement placeInnerRadius = new IwAxis2Placement(place);

      //Placement of the end radius face.
      IwAxis2Placement placeInnerRadiusEnd = new IwAxis2Placement(place);

      // The top disk sits at the height along the placement Z axis; the bottom disk uses the
      // placement unchanged.
      placeRadius.Translate(dZHeight * place.ZAxis);

      // Each radius face is stood upright, turned to its angle, and then pushed out to the inner
      // radius. Its grid therefore spans from innerRadius to radius. For example, radius 5 and
      // inner radius 2 gives a 3-unit-wide face.
      placeInnerRadius.RotateAboutAxisDegrees(90.0, place.XAxis);
      placeInnerRadius.RotateAboutAxisDegrees(startAngle, place.ZAxis);
      placeInnerRadius.Translate(innerRadius * placeInnerRadius.XAxis);

      placeInnerRadiusEnd.RotateAboutAxisDegrees(90.0, place.XAxis);
      placeInnerRadiusEnd.RotateAboutAxisDegrees(endAngle, place.ZAxis);
      placeInnerRadiusEnd.Translate(innerRadius * placeInnerRadiusEnd.XAxis);

      //Create top point grid.
      IwPointGrid myTopPlanarPointGrid = IwPointGrid.CreateDiskSurface(radius, innerRadius,
        numSides, localConSegs, startAngle, endAngle, placeRadius, false, 0.0);

      //Create cylinder body point grid.
      IwPointGrid mySurfacePointGrid = IwPointGrid.CreateCylinderSurface(radius,
        dZHeight, numSides, numZHeightSegments, startAngle, endAngle, place, true);

      //Create bottom point grid.
      IwPointGrid myBottomPlanarPointGrid = IwPointGrid.CreateDiskSurface(radius, innerRadius,
        numSides, localConSegs, startAngle, endAngle, place, true, 0.0);


      //Create radius point grid.
      IwPointGrid myRadiusPointGrid = IwPointGrid.CreatePlanarPointGrid(placeInnerRadiusEnd,
        radius - innerRadius,
        (localConSegs + 1),
        dZHeight,
        (numZHeightSegments + 1));

      //Create radius point grid.
      IwPointGrid myRadiusPointGridStart = IwPointGrid.CreatePlanarPointGrid(placeInnerRadius,
        radius - innerRadius,
        (localConSegs + 1),
        dZHeight,
        (numZHeightSegments + 1));

      //Create inner point grid.
      IwPointGrid myInnerPointGrid = IwPointGrid.CreateCylinderSurface(innerRadius,
        dZHeight, numSides, numZHeightSegments, startAngle, endAngle, place, false);

      // Only the two planar radius grids get the unit UV extent here.
      myRadiusPointGrid.PopulateUVArray(newUV);
      myRadiusPointGridStart.PopulateUVArray(newUV);

      //Create polygon PolyVertexGrid from the grid.
      IwPolyVertexGrid topVertexGrid = new IwPolyVertexGrid(brep, myTopPlanarPointGrid);
      IwPolyVertexGrid cylinderBodyVertexGrid = new IwPolyVertexGrid(brep, mySurfacePointGrid);
      IwPolyVertexGrid bottomVertexGrid = new IwPolyVertexGrid(brep, myBottomPlanarPointGrid);
      //Create polygon PolyVertexGrid from the grid.
      IwPolyVertexGrid radiusVertexGridStart = new IwPolyVertexGrid(brep, myRadiusPointGridStart);
      IwPolyVertexGrid radiusVertexGridEnd = new IwPolyVertexGrid(brep, myRadiusPointGrid);
      IwPolyVertexGrid innerVertexGrid = new IwPolyVertexGrid(brep, myInnerPointGrid);

      //Flip top.
      topVertexGrid.CreatePolyVertices();
      // The top disk is created and flipped before the body takes its edge. Shared vertices only
      // carry positions, so winding can be set per grid independently.
      topVertexGrid.FlipOrientation();

      //Insert shared topology on Cylinder Body Grid from top. The others will follow. From top.
      IwPolyVertex[] vtop = topVertexGrid.GetSidePolyVertices(IwSelectGridSideType.TopSide, true);
      // Ordering rule used throughout: a grid first receives the boundary vertices it shares with
      // grids that already have their vertices, and only then calls CreatePolyVertices. Reversing
      // this would create duplicate vertices along the seam.
      IwPolyVertex[,] sharedCylinderBodyVertices = cylinderBodyVertexGrid.InsertSharedVertices(
       vtop, null, null, null);

      cylinderBodyVertexGrid.CreatePolyVertices();

      IwPolyVertex[] vbot = cylinderBodyVertexGrid.GetSidePolyVertices(IwSelectGridSideType.BottomSide, false);

      IwPolyVertex[,] sharedBottomVertices = bottomVertexGrid.InsertSharedVertices(
       vbot, null, null, null);

      bottomVertexGrid.CreatePolyVertices();

      //Shared Radius grids exist only if you have a nonclosed circle.
      if (endAngle - startAngle < 360.0 && startAngle - endAngle < 360)
      {
        IwPolyVertex[] vRight = topVertexGrid.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);
        IwPolyVertex[] vleftCyl = cylinderBodyVertexGrid.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);
        IwPolyVertex[] vleftBottom = bottomVertexGrid.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);

        IwPolyVertex[,] sharedRadiusVerticesStart = radiusVertexGridStart.InsertSharedVertices(
          vRight, vleftBottom, null, vleftCyl);

        radiusVertexGridStart.CreatePolyVertices();

        IwPolyVertex[] vleft = topVertexGrid.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);
        IwPolyVertex[] vRightCyl = cylinderBodyVertexGrid.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);
        IwPolyVertex[] vRightBottom = bottomVertexGrid.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);

        // With no hole, the start and end radius faces meet along the axis. The end grid therefore
        // also shares the start grid's left column there, instead of creating a second set of axis
        // vertices.
        if (innerRadius == 0)
        {
          IwPolyVertex[] vleftRadius = radiusVertexGridStart.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);

          IwPolyVertex[,] sharedRadiusVerticesEnd = radiusVertexGridEnd.InsertSharedVertices(
            vleft, vRightBottom, vleftRadius, vRightCyl);
        }
        else
        {
          IwPolyVertex[,] sharedRadiusVerticesEnd = radiusVertexGridEnd.InsertSharedVertices(
            vleft, vRightBottom, null, vRightCyl);
        }

        radiusVertexGridEnd.CreatePolyVertices();
        // The end radius grid is built in the same orientation as the start grid. It is flipped so
        // that the two end faces point in opposite directions.
        radiusVertexGridEnd.FlipOrientation();
      }

      //Shared Inner radius
      if (innerRadius != 0)
      {
        IwPolyVertex[] vbottomTop = topVertexGrid.GetSidePolyVertices(IwSelectGridSideType.BottomSide, true);
        IwPolyVertex[] vInnerBottom = bottomVertexGrid.GetSidePolyVertices(IwSelectGridSideType.BottomSide, false);

        // For a full ring, the inner wall closes on itself and there are no radius faces to share
        // its sides with, so only top and bottom are shared.
        if (endAngle - startAngle == 360 || startAngle - endAngle == 360)
        {
          IwPolyVertex[,] sharedInnerVertices = innerVertexGrid.InsertSharedVertices(
            vbottomTop, vInnerBottom, null, null);
        }
        else
        {
          IwPolyVertex[] vbackRadius = radiusVertexGridEnd.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);
          IwPolyVertex[] vfrontRadius = radiusVertexGridStart.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);

          IwPolyVertex[,] sharedInnerVertices = innerVertexGrid.InsertSharedVertices(
            vbottomTop, vInnerBottom, vfrontRadius, vbackRadius);
        }
        innerVertexGrid.CreatePolyVertices();
      }

      // This flip and the next one toggle the same six grids. When both conditions hold they
      // cancel out, so the net orientation is unchanged.
      if (innerRadius >= radius)  //the inner radius is not smaller than the outer radius.
      {
        topVertexGrid.FlipOrientation();
        bottomVertexGrid.FlipOrientation();
        cylinderBodyVertexGrid.FlipOrientation();
        innerVertexGrid.FlipOrientation();
        radiusVertexGridEnd.FlipOrientation();
        radiusVertexGridStart.FlipOrientation();
      }

      // Uses <= so a zero radius or zero height also flips. A negative radius with a negative
      // height gives a positive product and no flip.
      if (radius * dZHeight <= 0)
      {
        topVertexGrid.FlipOrientation();
        bottomVertexGrid.FlipOrientation();
        cylinderBodyVertexGrid.FlipOrientation();
        innerVertexGrid.FlipOrientation();
        radiusVertexGridEnd.FlipOrientation();
        radiusVertexGridStart.FlipOrientation();
      }

      // With zero concentric segments the top and bottom disks do not get grid faces. Each becomes
      // one polygon built from the outer ring (and the inner ring when hollow), reusing the
      // vertices the body grid already shares.
      if (numConcentricSegments == 0) //Readjust for pinched face. The Bottom and top don't join in.
      {
        IwTArray <IwVector3d> points = new IwTArray<IwVector3d>();
        IwTArray <IwVector3d > pointsBottom = new IwTArray<IwVector3d >();
        IwTArray <IwPolyVertex> cylTop = new IwTArray<IwPolyVertex>();
        IwTArray <IwPolyVertex> cylBottom = new IwTArray<IwPolyVertex>();
        if (innerRadius == 0)
        {
          if (endAngle - startAngle == 360)
          {
            // A solid full circle has no center vertex in its single polygon. The unused center
            // vertices are deleted so no isolated vertex is left behind.
            brep.DeleteStandalonePolyVertex(topVertexGrid.Vertices[0, 0]);
            brep.DeleteStandalonePolyVertex(bottomVertexGrid.Vertices[0, 0]);

            // A full circle uses numSides points, not numSides+1, because the last column repeats
            // the first on the closed seam.
            for (int i = 0; i < numSides; i++)
            {
              points.Add(myTopPlanarPointGrid.Points[i, 1]);
              // The bottom ring is walked in the reverse index order (numSides-1-i) from the top
              // point order, so the two caps wind in opposite directions.
              pointsBottom.Add(myBottomPlanarPointGrid.Points[numSides - 1 - i, 1]);
              cylTop.Add(topVertexGrid.Vertices[numSides - 1 - i, 1]);
              cylBottom.Add(bottomVertexGrid.Vertices[numSides - 1 - i, 1]);
            }
          }
          else
          {
            // An open solid sector starts its polygon at the center vertex, then walks the arc
            // from index numSides down to 0. That gives numSides+2 vertices, for example 10 for 8
            // sides.
            cylTop.Add(topVertexGrid.Vertices[0, 0]);
            cylBottom.Add(bottomVertexGrid.Vertices[0, 0]);
            points.Add(myTopPlanarPointGrid.Points[0, 0]);
            pointsBottom.Add(myBottomPlanarPointGrid.Points[0, 0]);
            for (int i = 0; i < (numSides + 1); i++)
            {
              points.Add(myTopPlanarPointGrid.Points[i, 1]);
              pointsBottom.Add(myBottomPlanarPointGrid.Points[numSides - i, 1]);
              cylTop.Add(topVertexGrid.Vertices[numSides - i, 1]);
              cylBottom.Add(bottomVertexGrid.Vertices[numSides - i, 1]);
            }
          }
          IwPolyFace topFace;
          IwPolyFace bottomFace;
          brep.CreatePoly(shell, points, cylTop, out topFace);
          brep.CreatePoly(shell, pointsBottom, cylBottom, out bottomFace);
        }
        if (innerRadius != 0)
        {
          if (endAngle - startAngle != 360)
          {
            // For an open annulus sector, the loop runs along the outer ring (row 1) and then back
            // along the inner ring (row 0). This gives one boundary of 2*(numSides+1) vertices.
            for (int i = 0; i < (numSides + 1); i++)
            {
              points.Add(myTopPlanarPointGrid.Points[i, 1]);
              pointsBottom.Add(myBottomPlanarPointGrid.Points[numSides - i, 1]);
              cylTop.Add(topVertexGrid.Vertices[numSides - i, 1]);
              cylBottom.Add(bottomVertexGrid.Vertices[numSides - i, 1]);
            }
            for (int i = 0; i < (numSides + 1); i++)
            {
              points.Add(myTopPlanarPointGrid.Points[numSides - i, 0]);
              pointsBottom.Add(myBottomPlanarPointGrid.Points[i, 0]);
              cylTop.Add(topVertexGrid.Vertices[i, 0]);
              cylBottom.Add(bottomVertexGrid.Vertices[i, 0]);
            }
            IwPolyFace topFace;
            IwPolyFace bottomFace;
            brep.CreatePoly(shell, points, cylTop, out topFace);
            brep.CreatePoly(shell, pointsBottom, cylBottom, out bottomFace);
          }
          // A full annulus cannot be one simple loop. The outer ring forms the face and the inner
          // ring is added as an inner loop (a hole) in that face.
          if (endAngle - startAngle == 360)
          {
            IwTArray<IwVector3d> pointsInner = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pointsBottomInner = new IwTArray<IwVector3d>();
            IwTArray<IwPolyVertex> cylInnerTop = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> cylInnerBottom = new IwTArray<IwPolyVertex>();
            for (int i = 0; i < numSides; i++)
            {
              points.Add(myTopPlanarPointGrid.Points[i, 1]);
              pointsBottom.Add(myBottomPlanarPointGrid.Points[numSides - 1 - i, 1]);
              cylTop.Add(topVertexGrid.Vertices[numSides - 1 - i, 1]);
              cylBottom.Add(bottomVertexGrid.Vertices[numSides - 1 - i, 1]);
            }
            for (int i = 0; i < (numSides); i++)
            {
              // The inner ring pairs each point with its own vertex and winds opposite to the outer
              // loop, so it forms the hole.
              pointsInner.Add(myTopPlanarPointGrid.Points[numSides - 1 - i, 0]);
              pointsBottomInner.Add(myBottomPlanarPointGrid.Points[i, 0]);
              cylInnerTop.Add(topVertexGrid.Vertices[i, 0]);
              cylInnerBottom.Add(bottomVertexGrid.Vertices[i, 0]);
            }
            IwPolyFace topFace;
            IwPolyFace bottomFace;
            brep.CreatePoly(shell, points, cylTop, out topFace);
            brep.CreatePoly(shell, pointsBottom, cylBottom, out bottomFace);
            brep.CreatePolyInnerLoop(pointsInner, cylInnerTop, topFace);
            brep.CreatePolyInnerLoop(pointsBottomInner, cylInnerBottom, bottomFace);
          }
        }
      }
      else
      {
        IwTArray<IwPolyFace> facesCylinderTop = topVertexGrid.CreateFacesFromVertexGrid(shell);
        IwTArray<IwPolyFace> facesCylinderBottom = bottomVertexGrid.CreateFacesFromVertexGrid(shell);
      }

      // The body faces are always built. The caps above come either from grid faces or from single
      // polygons.
      IwTArray<IwPolyFace> facesCylinderBody = cylinderBodyVertexGrid.CreateFacesFromVertexGrid(shell);

      // This is the same open-sector test used when creating the radius vertices. The two tests
      // must agree, or faces would be built on grids that have no vertices.
      if (endAngle - startAngle < 360 && startAngle - endAngle < 360)
      {
        IwTArray<IwPolyFace> facesLeft = radiusVertexGridStart.CreateFacesFromVertexGrid(shell);
        IwTArray<IwPolyFace> facesRight = radiusVertexGridEnd.CreateFacesFromVertexGrid(shell);
      }

      // The inner wall exists only with a nonzero hole, which matches the test that created its
      // vertices.
      if (innerRadius != 0)
      {
        // The inner wall is flipped once more just before its faces are built, so its final
        // winding is opposite to the one it had after the radius-sign flips above.
        innerVertexGrid.FlipOrientation();
        IwTArray<IwPolyFace> facesInner = innerVertexGrid.CreateFacesFromVertexGrid(shell);
      }
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      brep.GetPolyEdges(edges);
      bool success;
      int numShells;

      //Sew topology on original polyfaces. Then clean lone vertices.
      brep.SewWithTopologyOnly(edges, brep.Tolerance, true, true, 0.0, out success, out numShells);
    }

    /// <summary>
    /// Creates a Shaded Sphere in the IPolyBrep.
    /// </summary>
    /// <param name="radius">Radius of the sphere.</param>
    /// <param name="horizontalSegments">Number of Horizontal Segments.</param>
    /// <param name="verticalSegments">Number of Vertical Segments.</param>
    /// <param name="place">IAxis2Placement</param>
    public void CreateSphere(double radius, 
      int horizontalSegments, 
      int verticalSegments, 
      IwAxis2Placement place)
    {
      //Open shell to add faces.
      IwPolyShell newShell = brep.CreateEmptyShell();

      //Create sphere surface.
      IwPeriodicUVDomain uvMap = new IwPeriodicUVDomain(new IwVector2d(0.0, -90.0), new IwVector2d(360.0, 90.0));
      IwSphere mySphereSurface = new IwSphere(
        place.Origin,
        place.XAxis,
        place.YAxis,
        uvMap,
        radius,
        false,
        false);

      // The grid has segments+1 points per direction. On the full 360-degree turn, the last column
      // repeats the first, and the sewing step joins them.
      IwPointGrid myPointGrid = new IwPointGrid(horizontalSegments + 1, verticalSegments + 1);
      IwExtent2d surfaceUVDom = mySphereSurface.NaturalUVDomain;

      double offset = 0.0;

      //Create sphere PointGrid.
      for (int i = 0; i <= horizontalSegments; i++)
      {
        for (int j = 0; j <= verticalSegments; j++)
        {
          // i*1.0 forces floating-point division so u and v run from 0 to 1. horizontalSegments or
          // verticalSegments equal to zero gives NaN here.
          double u = i * 1.0 / horizontalSegments;
          double v = j * 1.0 / verticalSegments;

          IwVector2d uv = surfaceUVDom.Evaluate(u, v);
          uv.y = uv.y + offset;

          IwVector3d point;
          mySphereSurface.EvaluatePoint(uv, out point);
          myPointGrid.Points[i, j] = point;

          IwVector3d normal;
          mySphereSurface.EvaluateNormal(uv, true, true, out normal);
          myPointGrid.Normals[i, j] = normal;

          myPointGrid.UVs[i, j] = new IwVector2d(u, v);
        }
      }      

      //Create polygon PolyVertices from the grid.
      IwPolyVertexGrid mySpherePolyVertexGrid = new IwPolyVertexGrid(brep, myPointGrid);

      //Create Vertices on PolyBrep side.
      mySpherePolyVertexGrid.CreatePolyVertices();

      //Create PolyFaces from the PolyVertexGrid.
      IwTArray<IwPolyFace> facesBottom = mySpherePolyVertexGrid.CreateFacesFromVertexGrid(newShell);

      //Sew topology, as we have all the cards in place.
      //Create a list of new edges and sew them.
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      brep.GetPolyEdges(edges);
      bool success;
      int numShells;

      //Sew topology on original polyfaces. Then clean lone vertices.
      brep.SewWithTopologyOnly(edges, brep.Tolerance, true, true, 0.0, out success, out numShells);
      // When sewing by topology alone reports failure, this falls back to a full sew using the
      // brep tolerance.
      if (success == false) //Fall back to a full sew.
      {
        int inumEdgedSewn, inumFacesMerged;
        brep.Sew(brep.Tolerance, true, false, false, out inumEdgedSewn, out inumFacesMerged, false, false);
      }
    }

    /// <summary>
    /// Creates a Torus in the IwPolyBrep.
    /// 
    /// </summary>
    /// <param name="outerRadius">Outer radius of the Torus.</param>
    /// <param name="innerRadius">Inner radius of the Torus.</param>
    /// <param name="startAngle">Start angle of the Torus in degrees.</param>
    /// <param name="endAngle">End angle of the Torus in degrees.</param>
    /// <param name="startAngleCrossSection">Start angle of the Torus cross section in degrees.</param>
    /// <param name="endAngleCrossSection">End angle of the Torus cross section in degrees.</param>
    /// <param name="smallRadiusSegments">
    /// Number of Segments in the small radius.
    /// </param>
    /// <param name="largeRadiusSegments">
    /// Number of Segments in the large radius.
    /// </param>
    /// <param name="concentricSegments">
    /// Number of concentric segments in the flower grids.
    /// </param>
    /// <param name="place">IAxis2Placement</param>
    public void CreateTorus(double outerRadius, double innerRadius, double startAngle, double endAngle, double startAngleCrossSection, double endAngleCrossSection, int smallRadiusSegments, int largeRadiusSegments, int concentricSegments, IwAxis2Placement place)
    {
      // Create a regular torus. Create the natural UV domain.
      IwPolyShell newShell = brep.CreateEmptyShell();

      // The UV domain spans exactly the requested angles, so sampling 0..1 below covers only the
      // swept part of the torus.
      IwPeriodicUVDomain uvMap = new IwPeriodicUVDomain(new IwVector2d(startAngle, startAngleCrossSection),
        new IwVector2d(endAngle, endAngleCrossSection));

      // Create torus surface.
      IwTorus myTorusSurface = new IwTorus(
        place.Origin,
        place.XAxis,
        place.YAxis,
        uvMap,
        outerRadius,
        innerRadius,
        true);

      //Create a natural point grid.
      IwPointGrid myPointGrid = new IwPointGrid(largeRadiusSegments + 1, smallRadiusSegments + 1);

      //Get the Natural UVDomain.
      IwExtent2d surfaceUVDom = myTorusSurface.NaturalUVDomain;

      //making sure the conical grids don't come out shifted.
      double offset = 0.0;

      // Turns the cross-section by half a segment for a closed section. With 4 segments, 360/4/2 =
      // 45; with 6, 360/6/2 = 30. Any other count keeps offset 0.
      if (smallRadiusSegments == 4)
      {
        if (Math.Abs(startAngleCrossSection - endAngleCrossSection) == 360)
        {
          offset = 45.0;
        }
      }

      if (smallRadiusSegments == 6)
      {
        if (Math.Abs(startAngleCrossSection - endAngleCrossSection) == 360)
        {
          offset = 30.0;
        }
      }

      //Create Torus side PointGrid with offset.
      for (int i = 0; i <= largeRadiusSegments; i++)
      {
        for (int j = 0; j <= smallRadiusSegments; j++)
        {
          double u = i * 1.0 / largeRadiusSegments;
          double v = j * 1.0 / smallRadiusSegments;

          IwVector2d uv = surfaceUVDom.Evaluate(u, v);
          // The half-segment offset moves every cross-section sample. The end caps get the same
          // turn so their rims stay aligned with these points.
          uv.y = uv.y + offset;

          IwVector3d point;
          myTorusSurface.EvaluatePoint(uv, out point);
          myPointGrid.Points[i, j] = point;

          IwVector3d normal;
          myTorusSurface.EvaluateNormal(uv, true, true, out normal);
          myPointGrid.Normals[i, j] = normal;

          myPointGrid.UVs[i, j] = new IwVector2d(u, v);
        }
      }

      // This is an exact comparison, so only an angle span of exactly +360 or -360 marks the ring
      // around the main axis as closed.
      if (Math.Abs(startAngle - endAngle) != 360.0)
      {
        myPointGrid.LeftRightClosedSeam = false;
      }
      else
      {
        myPointGrid.LeftRightClosedSeam = true;
      }

      // Same rule for the cross-section: only an exact 360-degree span closes the tube.
      if (Math.Abs(startAngleCrossSection - endAngleCrossSection) != 360.0)
      {
        myPointGrid.TopBottomClosedSeam = false;
      }
      else
      {
        myPointGrid.TopBottomClosedSeam = true;
      }

      //Create polygon PolyVertices from the grid.
      IwPolyVertexGrid myTorusPolyVertexGrid = new IwPolyVertexGrid(brep, myPointGrid);
      // The torus grid is created before any cap or annulus, because all of them share edges with
      // it.
      myTorusPolyVertexGrid.CreatePolyVertices();

      //disk grids
      IwPointGrid myDiskPointGridLeft = null;
      IwPointGrid myDiskPointGridRight = null;
      IwPointGrid myDiskPointGridBot = null;
      IwPointGrid myDiskPointGridTop = null;

      IwPolyVertexGrid myDiskVertexGridLeft = null;
      IwPolyVertexGrid myDiskVertexGridRight = null;
      IwPolyVertexGrid myDiskVertexGridBot = null;
      IwPolyVertexGrid myDiskVertexGridTop = null;

      // An open sweep needs flat end caps. Each cap is a disk of the tube radius, with a 0.0 hole,
      // stood upright at the tube center and turned to the sweep angle.
      if (Math.Abs(startAngle - endAngle) != 360.0)
      {
        IwAxis2Placement diskPlacementLeft = new IwAxis2Placement(place);
        diskPlacementLeft.RotateAboutAxisAtPointDegrees(90.0, diskPlacementLeft.Origin, diskPlacementLeft.XAxis);
        diskPlacementLeft.Translate(outerRadius * diskPlacementLeft.XAxis);
        diskPlacementLeft.RotateAboutAxisAtPointDegrees(startAngle, place.Origin, place.ZAxis);

        // Applies the same cross-section offset to the end disk so that its rim ring lines up with
        // the offset torus columns it shares vertices with.
        diskPlacementLeft.RotateAboutAxisAtPointDegrees(offset, diskPlacementLeft.Origin, diskPlacementLeft.ZAxis);

        //Create left side point grid.
        myDiskPointGridLeft = IwPointGrid.CreateDiskSurface(innerRadius, 0.0,
          smallRadiusSegments, concentricSegments,
          startAngleCrossSection, endAngleCrossSection,
          diskPlacementLeft, false, 0.0);

        //Create left polygon PolyVertexGrid from the grid.
        myDiskVertexGridLeft = new IwPolyVertexGrid(brep, myDiskPointGridLeft);

        // The left cap shares its rim with the torus left column, so cap and tube meet without new
        // vertices.
        IwPolyVertex[] vfrontLeftRight = myTorusPolyVertexGrid.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);
        IwPolyVertex[,] sharedLeftVertices = myDiskVertexGridLeft.InsertSharedVertices(
          vfrontLeftRight, null, null, null);

        myDiskVertexGridLeft.CreatePolyVertices();

        // The left cap is flipped and the right cap is not, because the two caps face opposite
        // ways along the sweep.
        myDiskVertexGridLeft.FlipOrientation();

        //Create PolyFaces.
        IwTArray<IwPolyFace> faces3 = myDiskVertexGridLeft.CreateFacesFromVertexGrid(newShell);

        IwAxis2Placement diskPlacementRight = new IwAxis2Placement(place);
        diskPlacementRight.RotateAboutAxisAtPointDegrees(90.0, diskPlacementRight.Origin, diskPlacementRight.XAxis);
        diskPlacementRight.Translate(outerRadius * diskPlacementRight.XAxis);
        diskPlacementRight.RotateAboutAxisAtPointDegrees(endAngle, place.Origin, place.ZAxis);
        // Same offset rotation as the left disk, so the right disk's rim lines up with the torus
        // right column.
        diskPlacementRight.RotateAboutAxisAtPointDegrees(offset, diskPlacementRight.Origin, diskPlacementRight.ZAxis);

        //Create right side point grid.
        myDiskPointGridRight = IwPointGrid.CreateDiskSurface(innerRadius, 0.0,
          smallRadiusSegments,
          concentricSegments,
          startAngleCrossSection,
          endAngleCrossSection,
          diskPlacementRight, true, 0.0);

        //Create right polygon PolyVertexGrid from the grid.
        myDiskVertexGridRight = new IwPolyVertexGrid(brep, myDiskPointGridRight);

        IwPolyVertex[] vbackLeftRight = myTorusPolyVertexGrid.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);
        IwPolyVertex[,] sharedRightVertices = myDiskVertexGridRight.InsertSharedVertices(
          vbackLeftRight, null, null, null);

        myDiskVertexGridRight.CreatePolyVertices();

        //Create PolyFaces.
        IwTArray<IwPolyFace> faces2 = myDiskVertexGridRight.CreateFacesFromVertexGrid(newShell);
      }

      // An open cross-section leaves a gap that is closed by two annular faces. These run from
      // outerRadius to outerRadius+innerRadius at the start and end section angles. For example,
      // 10 and 2 give an annulus spanning from radius 10 to radius 12.
      if (Math.Abs(startAngleCrossSection - endAngleCrossSection) != 360.0)
      {
        myDiskPointGridBot = IwPointGrid.CreateDiskSurface(
          outerRadius + innerRadius,
          outerRadius,
          largeRadiusSegments,
          concentricSegments,
          startAngle,
          endAngle,
          place, true, startAngleCrossSection);

        //Create bottom polygon PolyVertexGrid from the grid.
        myDiskVertexGridBot = new IwPolyVertexGrid(brep, myDiskPointGridBot);

        //Share from Toroidal Top.
        IwPolyVertex[] vBigFrontToro = myTorusPolyVertexGrid.GetSidePolyVertices(IwSelectGridSideType.BottomSide, false);

        // The bottom annulus takes its outer rim from the torus bottom row.
        IwPolyVertex[,] sharedNotTopMiddleVertices = myDiskVertexGridBot.InsertSharedVertices(
          vBigFrontToro, null, null, null);

        //Share from smaller ends if the torus isn't closed.
        if (Math.Abs(startAngle - endAngle) != 360.0)
        {
          // When the sweep is also open, the annulus sides are shared with the end caps. These
          // caps exist only in that case, so this must stay inside the same open-sweep test.
          IwPolyVertex[] vSmallEndLeft = myDiskVertexGridLeft.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);
          IwPolyVertex[] vSmallEndRight = myDiskVertexGridRight.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);

          IwPolyVertex[,] sharedLeftRightVertices = myDiskVertexGridBot.InsertSharedVertices(
            null, null, vSmallEndLeft, vSmallEndRight);
        }

        myDiskVertexGridBot.CreatePolyVertices();

        //Create top point grid.
        myDiskPointGridTop = IwPointGrid.CreateDiskSurface(outerRadius + innerRadius,
          outerRadius,
          largeRadiusSegments,
          concentricSegments,
          startAngle,
          endAngle,
          place, false, endAngleCrossSection);

        //Create top polygon PolyVertexGrid from the grid.
        myDiskVertexGridTop = new IwPolyVertexGrid(brep, myDiskPointGridTop);

        //Share from Toroidal Bottom.
        IwPolyVertex[] vTopRearToro = myTorusPolyVertexGrid.GetSidePolyVertices(IwSelectGridSideType.TopSide, false);
        // The top annulus takes its outer rim from the torus and its inner edge from the bottom
        // annulus, so the two annuli meet on shared vertices.
        IwPolyVertex[] vTopMiddleBot = myDiskVertexGridBot.GetSidePolyVertices(IwSelectGridSideType.BottomSide, false);

        IwPolyVertex[,] sharedTopMiddleVertices = myDiskVertexGridTop.InsertSharedVertices(
          vTopRearToro, vTopMiddleBot, null, null);

        //Share from smaller ends if the torus isn't closed.
        if (Math.Abs(startAngle - endAngle) != 360.0)
        {
          IwPolyVertex[] vSmallEndLeft = myDiskVertexGridLeft.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);
          IwPolyVertex[] vSmallEndRight = myDiskVertexGridRight.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);

          IwPolyVertex[,] sharedTopLeftRightVertices = myDiskVertexGridTop.InsertSharedVertices(
            null, null, vSmallEndLeft, vSmallEndRight);
        }

        myDiskVertexGridTop.CreatePolyVertices();
        // The top annulus is flipped after its vertices are created, so it faces opposite to the
        // bottom annulus.
        myDiskVertexGridTop.FlipOrientation();

        //Create PolyFaces.
        IwTArray<IwPolyFace> facesNotTopMiddle = myDiskVertexGridBot.CreateFacesFromVertexGrid(newShell);
        IwTArray<IwPolyFace> facesTopMiddle = myDiskVertexGridTop.CreateFacesFromVertexGrid(newShell);
      }

      //Create PolyFaces.
      IwTArray<IwPolyFace> facesBigSide = myTorusPolyVertexGrid.CreateFacesFromVertexGrid(newShell);

      //Shiny faces.
      if (Math.Abs(startAngle - endAngle) == 360.0)
      {
        if (Math.Abs(startAngleCrossSection - endAngleCrossSection) == 360.0)
        {
          // Only a fully closed torus gets this. The first half of the side faces, counted in
          // creation order, get material 2. For example, 24 by 12 segments gives 288 faces, so
          // faces 0 to 143 are marked. The bound is compared as a double, so an odd product rounds
          // the count up.
          for (int i = 0; i < ((largeRadiusSegments * smallRadiusSegments) / 2.0); i++)
          {
            facesBigSide[i].MaterialID = 2;
          }
        }
      }

      //Sew topology, as we have all the cards in place.
      //Create a list of new edges and sew them.
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      brep.GetPolyEdges(edges);
      bool success;
      int numShells;

      //Sew topology on original polyfaces. Then clean lone vertices.
      brep.SewWithTopologyOnly(edges, brep.Tolerance, true, true, 0.0, out success, out numShells);
      // Same fallback as for the sphere: if topological sewing fails, a full sew is run.
      if (success == false) //Fall back to a full sew.
      {
        int inumEdgedSewn, inumFacesMerged;
        brep.Sew(brep.Tolerance, true, false, false, out inumEdgedSewn, out inumFacesMerged, false, false);
      }
    }

    /// <summary>
    /// Creates a cone or truncated cone in the IPolyBrep.
    /// </summary>        
    /// <param name="topRadius">Outer cone radius top.</param>
    /// <param name="bottomRadius">Outer cone radius bottom.</param>
    /// <param name="dZHeight">Height of Cone in the ZDirection.</param>
    /// <param name="numSides">Number of Sides in the Cone.</param>
    /// <param name="numConcentricSegments">Number of concentric segments.</param>
    /// <param name="numZHeightSegments">
    /// Number of Segments in the ZDirection.
    /// </param>
    /// <param name="startAngle">
    /// Starting angle of cone in the Zplane from the placement XAxis.
    /// </param>
    /// <param name="endAngle">
    /// Ending angle of cone in the Zplane from the placement XAxis.
    /// </param>
    /// <param name="place">IAxis2Placement</param>
    public void CreateCone(double topRadius, double bottomRadius, double dZHeight,
      int numSides, int numConcentricSegments, int numZHeightSegments,
      double startAngle, double endAngle, IwAxis2Placement place)
    {
      IwPolyShell newShell = brep.CreateEmptyShell();

      // The cone surface is built from the bottom radius and top radius over the given angles and
      // height. Its natural UV domain is sampled evenly below.
      IwCone myConeSurface = new IwCone(place.Origin, place.XAxis, place.YAxis, bottomRadius, topRadius,
        startAngle, endAngle, dZHeight, true, false);

      // The grid has one more point than segments in each direction. For example, 8 sides by 2
      // height segments gives 9 by 3 points.
      IwPointGrid myPointGrid = new IwPointGrid(numSides + 1, numZHeightSegments + 1);
      IwExtent2d surfaceUV = myConeSurface.NaturalUVDomain;

      //Create cone surface PointGrid.
      for (int i = 0; i <= numSides; i++)
      {
        for (int j = 0; j <= numZHeightSegments; j++)
        {
          // The counts must be positive. Zero gives 0.0/0, which is NaN, so no valid point is
          // produced.
          double u = i * 1.0 / numSides;
          double v = j * 1.0 / numZHeightSegments;

          IwVector2d uv = surfaceUV.Evaluate(u, v);

          IwVector3d point;
          myConeSurface.EvaluatePoint(uv, out point);
          myPointGrid.Points[i, j] = point;

          IwVector3d normal;
          myConeSurface.EvaluateNormal(uv, true, true, out normal);
          myPointGrid.Normals[i, j] = normal;

          myPointGrid.UVs[i, j] = new IwVector2d(u, v);
        }
      }

      // The seam flag decides whether the first and last columns, which lie at the same angle on a
      // full turn, are treated as one edge.
      if (Math.Abs(startAngle - endAngle) != 360.0)
      {
        myPointGrid.LeftRightClosedSeam = false;
      }
      else
      {
        myPointGrid.LeftRightClosedSeam = true;
      }

      // An apex has no defined surface normal. The degenerate top row copies the normals of the
      // bottom row for each column, so the apex vertices do not carry an undefined normal.
      if (topRadius == 0.0)
      {
        myPointGrid.TopIsDegenerate = true;
        for (int i = 0; i <= numSides; i++)
        {
          IwVector3d norm = myPointGrid.Normals[i, 0];
          myPointGrid.Normals[i, numZHeightSegments] = norm;
        }
      }

      // The same rule applies when the apex is at the bottom: row 0 takes the top row's normals.
      if (bottomRadius == 0.0)
      {
        myPointGrid.BottomIsDegenerate = true;
        for (int i = 0; i <= numSides; i++)
        {
          IwVector3d norm = myPointGrid.Normals[i, numZHeightSegments];
          myPointGrid.Normals[i, 0] = norm;
        }
      }

      //Create polygon PolyVertices from the grid.
      IwPolyVertexGrid myConePolyVertexGrid = new IwPolyVertexGrid(brep, myPointGrid);
      // The cone surface vertices are created first because every cap and end face takes its
      // shared edges from them.
      myConePolyVertexGrid.CreatePolyVertices();

      //disk grids
      IwPointGrid myDiskPointGridTop = null;
      IwPointGrid myDiskPointGridBottom = null;
      IwPointGrid myDiskPointGridLeft = null;
      IwPointGrid myDiskPointGridRight = null;

      IwPolyVertexGrid myDiskVertexGridTop = null;
      IwPolyVertexGrid myDiskVertexGridBottom = null;
      IwPolyVertexGrid myDiskVertexGridLeft = null;
      IwPolyVertexGrid myDiskVertexGridRight = null;

      // A cap disk is built only for a nonzero radius. A pointed end has no cap; its row is a
      // single apex point.
      if (topRadius != 0.0)
      {
        IwAxis2Placement diskPlacementTop = new IwAxis2Placement(place);
        diskPlacementTop.Translate(dZHeight * place.ZAxis);

        //Create top side point grid.
        myDiskPointGridTop = IwPointGrid.CreateDiskSurface(topRadius, 0.0,
          numSides, numConcentricSegments,
          startAngle, endAngle,
          diskPlacementTop, false, 0.0);

        //Create top polygon PolyVertexGrid from the grid.
        myDiskVertexGridTop = new IwPolyVertexGrid(brep, myDiskPointGridTop);

        IwPolyVertex[] vTopTop = myConePolyVertexGrid.GetSidePolyVertices(IwSelectGridSideType.TopSide, false);
        IwPolyVertex[,] sharedTopMiddleVertices = myDiskVertexGridTop.InsertSharedVertices(
          vTopTop, null, null, null);

        myDiskVertexGridTop.CreatePolyVertices();
        myDiskVertexGridTop.FlipOrientation();

        //Create top PolyFaces.
        IwTArray<IwPolyFace> faces8 = myDiskVertexGridTop.CreateFacesFromVertexGrid(newShell);
      }

      // The bottom cap is built with the flag set to true and is not flipped, while the top cap is
      // flipped after its vertices are created.
      if (bottomRadius != 0)
      {
        //Create bottom point grid.
        myDiskPointGridBottom = IwPointGrid.CreateDiskSurface(bottomRadius, 0.0,
          numSides, numConcentricSegments,
          startAngle, endAngle,
          place, true, 0.0);

        //Create bottom polygon PolyVertexGrid from the grid.
        myDiskVertexGridBottom = new IwPolyVertexGrid(brep, myDiskPointGridBottom);

        IwPolyVertex[] vBottomBottom = myConePolyVertexGrid.GetSidePolyVertices(IwSelectGridSideType.BottomSide, false);
        IwPolyVertex[,] sharedBottomMiddleVertices = myDiskVertexGridBottom.InsertSharedVertices(
          vBottomBottom, null, null, null);

        myDiskVertexGridBottom.CreatePolyVertices();

        //Create PolyFaces.
        IwTArray<IwPolyFace> faces7 = myDiskVertexGridBottom.CreateFacesFromVertexGrid(newShell);
      }

      // Both radii at or below 1e-12, with both cap grids present, are replaced by 1e-11 before the
      // end-face code. This changes which branches the <= 1e-12 tests below take.
      if (Math.Abs(topRadius) <= 1e-12)
      {
        if (Math.Abs(bottomRadius) <= 1e-12 && myDiskPointGridTop != null && myDiskPointGridBottom != null)
        {
          topRadius = 1e-11;
          bottomRadius = 1e-11;
        }
      }

      // End faces are needed only for a sector that is not a full turn. A full turn relies on the
      // closed left/right seam.
      if (Math.Abs(endAngle - startAngle) != 360.0)
      {
        //global info.
        IwVector2d uvMin = new IwVector2d(0.0, 0.0);
        IwVector2d uvMax = new IwVector2d(1.0, 1.0);
        IwExtent2d newUV = new IwExtent2d(uvMin, uvMax);

        IwTArray<IwVector3d> diskLeftPointsTop = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> diskLeftPointsBottom = new IwTArray<IwVector3d>();

        if (Math.Abs(topRadius) <= 1e-12)
        {
          // At an apex, the side face's top edge collapses to one point. That point is repeated
          // numConcentricSegments+1 times so the side grid still has a full row.
          IwVector3d point = myPointGrid.Points[0, numZHeightSegments];
          int size = numConcentricSegments + 1;
          diskLeftPointsTop.SetSize(size);
          for (int k = 0; k < size; k++)
          {
            diskLeftPointsTop[k] = point;
          }
        }
        else
        {
          // With a real top cap, the end face's top edge comes from that cap's side points, so the
          // end face and cap meet.
          myDiskPointGridTop.GetSidePoints(IwSelectGridSideType.LeftSide, out diskLeftPointsTop);
        }

        if (Math.Abs(bottomRadius) <= 1e-12)
        {
          IwVector3d point = myPointGrid.Points[0, 0];
          int size = numConcentricSegments + 1;
          diskLeftPointsBottom.SetSize(size);
          for (int k = 0; k < size; k++)
          {
            diskLeftPointsBottom[k] = point;
          }
        }
        else
        {
          myDiskPointGridBottom.GetSidePoints(IwSelectGridSideType.LeftSide, out diskLeftPointsBottom);
        }

        //Create left side point grid.
        myDiskPointGridLeft = IwPointGrid.CreatePlanarPointGrid2(
          diskLeftPointsTop, diskLeftPointsBottom,
          numConcentricSegments, numZHeightSegments, false);

        //Create left polygon PolyVertexGrid from the grid.
        myDiskVertexGridLeft = new IwPolyVertexGrid(brep, myDiskPointGridLeft);

        if (Math.Abs(bottomRadius) <= 1e-12)
        {
          // The repeated apex vertex makes every column of the side grid end on the single cone
          // apex vertex, so no duplicate apex is created.
          IwPolyVertex[] v = new IwPolyVertex[numConcentricSegments + 1];
          IwPolyVertex point = myConePolyVertexGrid.Vertices[0, 0];
          for (int k = 0; k <= numConcentricSegments; k++)
          {
            v[k] = point;
          }

          // The bottom edge is inserted by itself first. The top edge and then the side columns
          // are added by later calls on the same grid before its vertices are created.
          IwPolyVertex[,] sharedLeftVerticesBottom = myDiskVertexGridLeft.InsertSharedVertices(v, null, null, null);
        }
        else
        {
          IwPolyVertex[] vfrontLeftBottom = myDiskVertexGridBottom.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);
          IwPolyVertex[,] sharedLeftVerticesBottom = myDiskVertexGridLeft.InsertSharedVertices(vfrontLeftBottom, null, null, null);
        }

        if (Math.Abs(topRadius) <= 1e-12)
        {
          IwPolyVertex[] v1 = new IwPolyVertex[numConcentricSegments + 1];
          IwPolyVertex point1 = myConePolyVertexGrid.Vertices[0, numZHeightSegments];
          for (int k = 0; k <= numConcentricSegments; k++)
          {
            v1[k] = point1;
          }

          IwPolyVertex[,] sharedLeftVerticesTop = myDiskVertexGridLeft.InsertSharedVertices(null, v1, null, null);
        }
        else
        {
          // The left end face takes the top disk's RightSide but the bottom disk's LeftSide. The
          // right end face below does the opposite. This mirroring is needed for the shared
          // vertices to land on the correct corners.
          IwPolyVertex[] vfrontLeftTop = myDiskVertexGridTop.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);
          IwPolyVertex[,] sharedLeftVerticesTop = myDiskVertexGridLeft.InsertSharedVertices(null, vfrontLeftTop, null, null);
        }

        // The side face's far edge is shared from the cone surface's own column, so the surface
        // and end face meet on the same vertices.
        IwPolyVertex[] vfrontLeftRight = myConePolyVertexGrid.GetSidePolyVertices(IwSelectGridSideType.LeftSide, true);

        IwPolyVertex[,] sharedLeftVertices = myDiskVertexGridLeft.InsertSharedVertices(
          null, null, null, vfrontLeftRight);

        // UVs are filled in before the vertices are created, and after the shared vertices have
        // been inserted.
        myDiskPointGridLeft.PopulateUVArray(newUV);
        myDiskVertexGridLeft.CreatePolyVertices();
        myDiskVertexGridLeft.FlipOrientation();

        IwTArray<IwVector3d> diskRightPointsTop = new IwTArray<IwVector3d>();
        IwTArray<IwVector3d> diskRightPointsBottom = new IwTArray<IwVector3d>();

        if (Math.Abs(topRadius) <= 1e-12)
        {
          IwVector3d point = myPointGrid.Points[0, numZHeightSegments];
          int size = numConcentricSegments + 1;
          diskRightPointsTop.SetSize(size);
          for (int k = 0; k < size; k++)
          {
            diskRightPointsTop[k] = point;
          }
        }
        else
        {
          myDiskPointGridTop.GetSidePoints(IwSelectGridSideType.RightSide, out diskRightPointsTop);
        }

        if (Math.Abs(bottomRadius) <= 1e-12)
        {
          IwVector3d point = myPointGrid.Points[0, 0];
          int size = numConcentricSegments + 1;
          diskRightPointsBottom.SetSize(size);
          for (int k = 0; k < size; k++)
          {
            diskRightPointsBottom[k] = point;
          }
        }
        else
        {
          myDiskPointGridBottom.GetSidePoints(IwSelectGridSideType.RightSide, out diskRightPointsBottom);
        }

        //Create right side point grid.
        myDiskPointGridRight = IwPointGrid.CreatePlanarPointGrid2(
          diskRightPointsTop, diskRightPointsBottom,
          numConcentricSegments, numZHeightSegments, true);

        //Create right polygon PolyVertexGrid from the grid.
        myDiskVertexGridRight = new IwPolyVertexGrid(brep, myDiskPointGridRight);

        if (Math.Abs(bottomRadius) <= 1e-12)
        {
          IwPolyVertex[] v = new IwPolyVertex[numConcentricSegments + 1];
          IwPolyVertex point = myConePolyVertexGrid.Vertices[0, 0];
          for (int k = 0; k <= numConcentricSegments; k++)
          {
            v[k] = point;
          }

          IwPolyVertex[,] sharedRightVerticesBottom = myDiskVertexGridRight.InsertSharedVertices(v, null, null, null);
        }
        else
        {
          IwPolyVertex[] vRearRightBottom = myDiskVertexGridBottom.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);
          IwPolyVertex[,] sharedRightVerticesBottom = myDiskVertexGridRight.InsertSharedVertices(vRearRightBottom, null, null, null);
        }

        if (Math.Abs(topRadius) <= 1e-12)
        {
          IwPolyVertex[] v1 = new IwPolyVertex[numConcentricSegments + 1];
          IwPolyVertex point1 = myConePolyVertexGrid.Vertices[0, numZHeightSegments];
          for (int k = 0; k <= numConcentricSegments; k++)
          {
            v1[k] = point1;
          }

          IwPolyVertex[,] sharedRightVerticesTop = myDiskVertexGridRight.InsertSharedVertices(null, v1, null, null);
        }
        else
        {
          IwPolyVertex[] vRearRightTop = myDiskVertexGridTop.GetSidePolyVertices(IwSelectGridSideType.LeftSide, false);
          IwPolyVertex[,] sharedRightVerticesTop = myDiskVertexGridRight.InsertSharedVertices(
            null, vRearRightTop, null, null);
        }

        IwPolyVertex[] vfrontRightRight = myConePolyVertexGrid.GetSidePolyVertices(IwSelectGridSideType.RightSide, true);

        // The right end face also takes the left end face's right column. At the axis the two end
        // faces meet, so they share those vertices.
        IwPolyVertex[] vfrontRightLeft = myDiskVertexGridLeft.GetSidePolyVertices(IwSelectGridSideType.RightSide, false);

        IwPolyVertex[,] sharedRightVertices = myDiskVertexGridRight.InsertSharedVertices(
          null, null, vfrontRightLeft, vfrontRightRight);

        myDiskPointGridRight.PopulateUVArray(newUV);

        myDiskVertexGridRight.CreatePolyVertices();

        //Create PolyFaces for left and right.
        IwTArray<IwPolyFace> faces10 = myDiskVertexGridLeft.CreateFacesFromVertexGrid(newShell);
        // Both end faces are built together after both grids have their vertices, since the right
        // grid shares a column with the left.
        IwTArray<IwPolyFace> faces9 = myDiskVertexGridRight.CreateFacesFromVertexGrid(newShell);
      }

      //Create PolyFaces.
      IwTArray<IwPolyFace> facesSurface = myConePolyVertexGrid.CreateFacesFromVertexGrid(newShell);

      //Sew topology, as we have all the cards in place.
      //Create a list of new edges and sew them.
      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      brep.GetPolyEdges(edges);
      bool success;
      int numShells;

      //Sew topology on original polyfaces. Then clean lone vertices.
      brep.SewWithTopologyOnly(edges, brep.Tolerance, true, true, 0.0, out success, out numShells);
    }
  }
}
