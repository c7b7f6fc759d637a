/*
 * Builds the on-screen geometry for sketch constraints and dimensions: line segments, arrowheads,
 * constraint symbols and text outlines, all appended to this object's graphic collections.
 * DrawDimension and DrawExtendedDimension first empty those collections through ClearGraphics.
 * They then build an offset dimension line, witness lines, two arrowheads and a leader, and
 * finally hand the label to DrawString. DrawString sets a temporary text placement, draws each
 * character, measures the text outlines into GraphicTextBBox and then replaces the placement.
 * OffsetVector and OffsetAlongCurveParameter are shared state: OffsetVector is read and rewritten
 * by the drawing methods and read by GetDimensionGraphicLine. GetDimensionGraphicLine derives the
 * dimension line's end points for each constraint type.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

public partial class IwConstraintOrDimensionAbstract : IwSketchSubObject
{
    /// <summary>
    /// Lays characters out left to right along local X from point, advancing a fixed scale/1.75 per
    /// character; for example, scale 1.75 places a three-character string at x offsets 0, 1 and 2.
    /// Nothing is cleared first, so each DrawCharacter call adds to the existing text geometry.
    /// </summary>
    public void DrawString(string str, IwVector3d point,double scale)
       {
		  IwVector3d charPosition = point;

          foreach (char c in str)
          {
             DrawCharacter(c,charPosition,scale);
             charPosition += new IwVector3d(scale/1.75, 0.0, 0.0);
          }
       }

       /// <summary>
       /// Only the origin of textPlace is used; the axes come from viewportOrientation, so the text
       /// lies in the view plane. The text is drawn at local zero under that placement, which
       /// therefore has to be set before drawing.
       /// </summary>
       public void DrawString(string str, IwAxis2Placement textPlace,  double scale, IwAxis2Placement viewportOrientation)
       {
	    
          IwAxis2Placement change = new IwAxis2Placement(textPlace.Origin , viewportOrientation.XAxis, viewportOrientation.YAxis) ;
          SetTextPlacement(change);
		   DrawString(str,IwVector3d.Zero,scale);
           // The box is reset and then grown over every polyline in GraphicTextPolyLines, not just
           // this string's, so it covers all text added since the last ClearGraphics.
           GraphicTextBBox .Init();
	   foreach (IwTArray<IwVector3d> polyLine in GraphicTextPolyLines)
	   {				
		   foreach (IwVector3d pnt in polyLine)
		   {
			   GraphicTextBBox .AddPoint3d(pnt);		
		   }
	   }
          // Replaces the placement set above with one from the boolean constructor, so this
          // string's frame does not carry over to later drawing.
          var change2 = new IwAxis2Placement(false) ;
          SetTextPlacement(change2);
     }

     /// <summary>
     /// Draws two short strokes that meet at endPoint and lean back toward startPoint. Sizes are in
     /// pixels: 8 back along the line and 4 to each side, so pixelSize 0.5 gives a head 4 long and
     /// 2 wide per side. Nearly coincident points (distance below 1e-12) draw nothing, because
     /// there would be no direction to unitize.
     /// </summary>
     protected void CreateArrow( IwVector3d startPoint,  IwVector3d endPoint,  double pixelSize)
     {
	   double ArrowLength = 8.0 * pixelSize;
	   IwVector3d arrowDirection = endPoint - startPoint;
	   if ( (arrowDirection.Length()) < 1.0e-12)
		   return;
	   arrowDirection.Unitize();
	   IwVector3d arrowCrossDirection ;
	   // Crossing Z with the direction keeps the side offset in the XY plane, perpendicular to the
	   // arrow.
	   IwVector3d.UnitZ.CrossProduct(arrowDirection, out arrowCrossDirection) ;
	   
       IwVector3d arrowPointDelta1 = 4.0 * pixelSize* arrowCrossDirection + ArrowLength * arrowDirection;
       IwVector3d arrowPointDelta2 = 4.0 * pixelSize * arrowCrossDirection - ArrowLength * arrowDirection;
       
       // endPoint + delta2 works out to endPoint + 4p·cross − 8p·dir, and endPoint − delta1 to
       // endPoint − 4p·cross − 8p·dir. Both tails therefore sit 8 pixels behind the tip, on
       // opposite sides.
       IwLine.CreateLineSegment(3, endPoint + arrowPointDelta2, endPoint, out IwLine arrowHead1);
       IwLine.CreateLineSegment(3, endPoint - arrowPointDelta1,endPoint, out IwLine arrowHead2) ;
       
       AddGraphicCurve(arrowHead1);
       AddGraphicCurve(arrowHead2);
     }

     /// <summary>
     /// Curves and text polylines are disposed before their collections are reset, and the scales
     /// list and bounding box are reset too. After this call no earlier graphics remain.
     /// </summary>
     public void ClearGraphics()
     {
	   GraphicCurves.DisposeContents();
	   GraphicCurves.ReSet() ;

	   GraphicTextPolyLines.DisposeContents() ;
	   GraphicTextPolyLines.ReSet() ;

	   GraphicTextPolyLinesScales.ReSet() ;

	   GraphicTextBBox.Init() ;
     }

     /// <summary>
     /// Draws a linear dimension between two points: an offset dimension line, a witness line from
     /// each point, arrowheads at both ends, a leader and a label. Earlier graphics are cleared
     /// first. OffsetVector may be overwritten here and keeps its new value afterwards.
     /// </summary>
     public void DrawDimension(string prePend,double value,  IwVector3d point1,  IwVector3d point2, double pixelSize, double textSize, IwAxis2Placement viewportOrientation)
     {
	  ClearGraphics();

	  
	  IwVector3d lineDir = point2 - point1;
	  IwVector3d midPoint = (point1 + point2) / 2.0;

      point1.DistanceBetween(point2);

	  // IwVector3d is a value type (it is used as IwVector3d?), so this copy keeps the full-length
	  // point1→point2 vector. OffsetAlongCurveParameter scales that length, so 0.5 would put the
	  // text anchor at the midpoint.
	  IwVector3d normalizedLinedir = lineDir;
	  lineDir.Unitize() ;
	   
	  // With no stored offset, a default of 10 pixels is built from the line direction and Z. For
	  // example, pixelSize 0.2 gives an offset of length 2.
	  if (OffsetVector.Length() < 1.0e-12)
	  {
		  OffsetVector = lineDir * IwVector3d.UnitZ * lineDir;
		  OffsetVector.Unitize();
		  OffsetVector = OffsetVector * 10.0 * pixelSize;
	  }
	  
	  // Re-aims OffsetVector along a direction derived from the line and the current offset,
	  // keeping its length. If that direction is degenerate (squared length at most 1e-24),
	  // OffsetVector is left unchanged.
	  IwVector3d OffsetDirection = lineDir * OffsetVector * lineDir;
	  if (OffsetDirection.LengthSquared() > 1.0e-24)
	  {
		  OffsetDirection.Unitize();
		  OffsetVector = OffsetDirection * OffsetVector.Length();
	  }
	  
      IwLine.CreateLineSegment(3, point1 + OffsetVector, point2 + OffsetVector, out IwLine l1);
      AddGraphicCurve(l1);
      
      // Witness lines run from each measured point out to the offset dimension line.
      IwLine.CreateLineSegment(3, point1, point1 + OffsetVector, out IwLine ArrowLine1);
      AddGraphicCurve(ArrowLine1);
      
      IwLine.CreateLineSegment(3,point2, point2 + OffsetVector, out IwLine ArrowLine2) ;
      AddGraphicCurve(ArrowLine2);

      // CreateArrow puts the tip at its second argument, so these two calls place heads at point2
      // and point1 on the offset line.
      CreateArrow(point1 + OffsetVector, point2 + OffsetVector, pixelSize);
      CreateArrow(point2 + OffsetVector, point1 + OffsetVector, pixelSize);

	  IwVector3d CenterOfText = point1 + OffsetVector + OffsetAlongCurveParameter * normalizedLinedir;
	  IwVector3d TextViewDirection = OffsetVector;
	  TextViewDirection.Unitize();

	  // An offset that is mostly along X (|y| below 0.25 once unitized) forces the text direction
	  // to +Y and selects the front layout below.
	  bool lookingAtFront = false;
	  if (Math.Abs(TextViewDirection.y) < 0.25)
	  {
		  TextViewDirection = IwVector3d.UnitY;
		  lookingAtFront = true;
	  }
	  
	  // Normalises the sign: when X dominates, the direction is made to point toward −X; otherwise
	  // it is made to point toward +Y. For example, (0.6, −0.8) becomes (−0.6, 0.8).
	  if (Math.Abs(TextViewDirection.x) > Math.Abs(TextViewDirection.y))
	  {
		  if (TextViewDirection.x > 0)
		     TextViewDirection = -TextViewDirection;
	  }
	  else if (TextViewDirection.y < 0)
	     TextViewDirection = -TextViewDirection ;
	  	     
	  IwVector3d TextUp = TextViewDirection * IwVector3d.UnitZ;

	  double offSetSize = 10.0 * pixelSize;
	  
	  string str_ = GetAnnotations();
	  // The label is the prefix, the value formatted with the current culture, then " REF" for
	  // reference constraints.
	  str_ = prePend + value.ToString() + str_;
	  // halfSize is half the character count and is used to shift the text back by half its
	  // length, in steps of offSetSize. A nine-character label gives 4.5, a shift of 45 pixels
	  // along −TextUp.
	  double halfSize = str_.Length * 0.5;
	  // The unshifted anchor is kept as the end of the leader line drawn below.
	  IwVector3d origCenter = CenterOfText;
	 	 	 
	  if (lookingAtFront)
	  {
      	 CenterOfText = CenterOfText - offSetSize * TextViewDirection + offSetSize * TextUp;
	  }
	  else if (TextUp.x < 0)
	  {
		  TextViewDirection = -TextViewDirection;
		  TextUp = TextViewDirection * IwVector3d.UnitZ;
		  
		  CenterOfText = CenterOfText + offSetSize * TextViewDirection -halfSize * offSetSize * TextUp;
	  }
	  else
	  {
		  CenterOfText = CenterOfText + offSetSize * TextViewDirection -halfSize * offSetSize * TextUp;      	  
	  }

	  // DrawString uses only this frame's origin; its axes are taken from viewportOrientation.
	  IwAxis2Placement textAxes = new IwAxis2Placement(CenterOfText, TextUp, TextViewDirection);
	   
      // The leader joins the middle of the dimension line to the text anchor before the layout
      // shift.
      IwLine.CreateLineSegment(3, midPoint + OffsetVector, origCenter, out IwLine l3);
      AddGraphicCurve(l3);
   	  
	  DrawString(str_, textAxes, textSize, viewportOrientation);
	}
    
	/// <summary>
	/// Builds an H-shaped glyph: a bar of length 2·segmentLength centred on the point, with a tick
	/// of length segmentLength across each end. With centre (0,0) and length 1, the ticks sit at x
	/// = ±1 and span y from −0.5 to 0.5. Graphics are appended without clearing.
	/// </summary>
	public void DrawHorizontalConstraintAt(IwVector3d centerOfConstraint, double segmentLength)
	{
      IwVector3d endPoint1 = centerOfConstraint - IwVector3d.UnitX * segmentLength;
      IwLine.CreateLineSegment(3, endPoint1 - 0.5 * segmentLength * IwVector3d.UnitY, endPoint1 + 0.5 * segmentLength * IwVector3d.UnitY, out IwLine LineSegment1);
	  
      IwVector3d endPoint2 = endPoint1 + IwVector3d.UnitX * segmentLength * 2.0;
      IwLine.CreateLineSegment(3, endPoint1, endPoint2, out IwLine LineSegment2);
      IwLine.CreateLineSegment(3, endPoint2 - 0.5 * segmentLength * IwVector3d.UnitY, endPoint2 + 0.5 * segmentLength * IwVector3d.UnitY, out IwLine LineSegment3);
       
      AddGraphicCurve(LineSegment1);
      AddGraphicCurve(LineSegment2);
      AddGraphicCurve(LineSegment3);
	}
	/// <summary>
	/// Same glyph as the horizontal one, with X and Y swapped.
	/// </summary>
	public void DrawVerticalConstraintAt(IwVector3d centerOfConstraint, double segmentLength)
	{
      IwVector3d endPoint1 = centerOfConstraint - IwVector3d.UnitY * segmentLength;
      IwLine.CreateLineSegment(3, endPoint1 - 0.5 * segmentLength * IwVector3d.UnitX, endPoint1 + 0.5 * segmentLength * IwVector3d.UnitX, out IwLine LineSegment1);
	  
      IwVector3d endPoint2 = endPoint1 + IwVector3d.UnitY * segmentLength * 2.0;
      IwLine.CreateLineSegment(3, endPoint1, endPoint2, out IwLine LineSegment2);
      IwLine.CreateLineSegment(3, endPoint2 - 0.5 * segmentLength * IwVector3d.UnitX, endPoint2 + 0.5 * segmentLength * IwVector3d.UnitX, out IwLine LineSegment3);
       
      AddGraphicCurve(LineSegment1);
      AddGraphicCurve(LineSegment2);
      AddGraphicCurve(LineSegment3);
	}
	
	/// <summary>
	/// Draws a circle next to a vertical line. The length is first scaled by 1.2, so an input of 1
	/// gives a circle of radius 0.9 and a line at x + 1.2 spanning y ± 1.2. Graphics are appended
	/// without clearing.
	/// </summary>
	public void DrawTangentConstraint(IwVector3d centerOfConstraint, double segmentLength)
	{
	  segmentLength *= 1.2;
      IwAxis2Placement axis = new IwAxis2Placement(centerOfConstraint);
      IwBSplineCurve.CreateCircleSegment(3, axis, 0.75 * segmentLength, 0.0, 360.0, IwNurbCircleParam.Quadric, out IwBSplineCurve circle);
      

	  IwVector3d endPoint2 = centerOfConstraint + IwVector3d.UnitX * segmentLength;
	  IwLine.CreateLineSegment(3, endPoint2 - segmentLength * IwVector3d.UnitY, endPoint2 + segmentLength * IwVector3d.UnitY, out IwLine LineSegment1);


      AddGraphicCurve(circle);
      AddGraphicCurve(LineSegment1);      
	}
    
    /// <summary>
    /// Same layout as DrawDimension, with these differences. A zero OffsetVector is used as stored;
    /// no default is made. Each witness line starts from its extended point when one is supplied.
    /// The front layout is chosen only when |y| &lt; 0.05. There is no separate TextUp.x &lt; 0
    /// branch.
    /// </summary>
    public void DrawExtendedDimension(string prePend, double value, IwVector3d originalPointBeforeOffset1, IwVector3d originalPointBeforeOffset2, IwVector3d? extendedPoint1, IwVector3d? extendedPoint2, double pixelSize, double textSize, IwAxis2Placement viewportOrientation)
    {
	  ClearGraphics() ;

      IwVector3d lineDir = originalPointBeforeOffset2 - originalPointBeforeOffset1;

      IwVector3d midPoint = (originalPointBeforeOffset1 + originalPointBeforeOffset2) / 2.0;

      originalPointBeforeOffset1.DistanceBetween(originalPointBeforeOffset2);
      
      IwVector3d normalizedLinedir = lineDir;
      lineDir.Unitize();
	  
	  IwVector3d OffsetDirection = lineDir * OffsetVector * lineDir;
	  if (OffsetDirection.LengthSquared() > 1.0e-24)
	  {
		  OffsetDirection.Unitize();
		  OffsetVector = OffsetDirection * OffsetVector.Length();
	  }
	  
	  // A null extended point falls back to a witness line from the original point.
	  if(extendedPoint1 != null)
	  {
		  IwLine.CreateLineSegment(3, extendedPoint1.Value, originalPointBeforeOffset1 + OffsetVector, out IwLine extensionLine1) ;
		  AddGraphicCurve(extensionLine1);
	  }
	  else
	  {
		  IwLine.CreateLineSegment(3, originalPointBeforeOffset1, originalPointBeforeOffset1 + OffsetVector, out IwLine extensionLine3) ;
		  AddGraphicCurve(extensionLine3);
	  }
	  
	  if(extendedPoint2 != null)
	  {
		  IwLine.CreateLineSegment(3, extendedPoint2.Value, originalPointBeforeOffset2 + OffsetVector, out IwLine extensionLine2) ;
		  AddGraphicCurve(extensionLine2);
	  }
	  else
	  {
		  IwLine.CreateLineSegment(3, originalPointBeforeOffset2, originalPointBeforeOffset2 + OffsetVector, out IwLine extensionLine4) ;
		  AddGraphicCurve(extensionLine4);
	  }

      IwLine.CreateLineSegment(3,originalPointBeforeOffset1 + OffsetVector, originalPointBeforeOffset2 + OffsetVector, out IwLine l1) ;
      AddGraphicCurve(l1);
      
      CreateArrow(originalPointBeforeOffset1 + OffsetVector, originalPointBeforeOffset2 + OffsetVector, pixelSize);
      CreateArrow(originalPointBeforeOffset2 + OffsetVector, originalPointBeforeOffset1 + OffsetVector, pixelSize);

	  IwVector3d CenterOfText = originalPointBeforeOffset1 + OffsetVector + OffsetAlongCurveParameter * normalizedLinedir;
	  IwVector3d TextViewDirection = OffsetVector;
	  TextViewDirection.Unitize();

	  bool lookingAtFront = false;
	  if (Math.Abs(TextViewDirection.y) < 0.05)
	  {
		  TextViewDirection = IwVector3d.UnitY;
		  lookingAtFront = true;
	  }
	  
	  if (Math.Abs(TextViewDirection.x) > Math.Abs(TextViewDirection.y))
	  {
		  if (TextViewDirection.x > 0)
		     TextViewDirection = -TextViewDirection;
	  }
	  else if (TextViewDirection.y < 0)
	     TextViewDirection = -TextViewDirection ;
	  	     
	  IwVector3d TextUp = TextViewDirection * IwVector3d.UnitZ;

	  double offSetSize = 10.0 * pixelSize;
	  
	  string str_ = GetAnnotations();
	  str_ = prePend + value.ToString() + str_;
	  double halfSize = str_.Length * 0.5;
	  IwVector3d origCenter = CenterOfText;
	 	 	 
	  if (lookingAtFront)
	  {
      	 CenterOfText = CenterOfText - offSetSize * TextViewDirection + offSetSize * TextUp;
	  }
	  else
	  {
      	 CenterOfText = CenterOfText + offSetSize * TextViewDirection -halfSize * offSetSize * TextUp;
	  }

	  IwAxis2Placement textAxes = new IwAxis2Placement(CenterOfText, TextUp, TextViewDirection);
	   
      IwLine.CreateLineSegment(3, midPoint + OffsetVector, origCenter, out IwLine l2) ;
      AddGraphicCurve(l2);
   	  
	  DrawString(str_, textAxes, textSize, viewportOrientation);
       
	}

    
    /// <summary>
    /// Fills startPoint and endPoint with the dimension line for the current ConstraintType. Both
    /// stay at zero for symbol-only types, for unlisted types, and for a radial or diameter edge
    /// that is neither circle nor arc. The horizontal, vertical, edge-length and point-circle cases
    /// also clear the current graphics.
    /// </summary>
    public void GetDimensionGraphicLine(out IwVector3d startPoint,  out IwVector3d endPoint)
    {       
        startPoint = IwVector3d.Zero;
        endPoint =  IwVector3d.Zero;
        switch(ConstraintType){
	  // A circle's centre is read from StartPoint and an arc's from Vertices[1]. The line runs
	  // from centre + OffsetVector to the rim point in the offset direction. Centre at origin,
	  // radius 5 and offset (0,8,0) give start (0,8,0) and end (0,5,0).
	  case IwConstraintType.RadialDimension:
          if(Edges[0].IsCircle)
          {
        	  var circleMidPoint = Edges[0].StartPoint;
        	  var circleRadius = Edges[0].Radius;
        	  var normalDir = OffsetVector;
        	  var dirLength = OffsetVector.Length();
        	  double lengthToDistanceRatio = 1.0;
        	  normalDir.Unitize();
        	  var endpoint = circleMidPoint + circleRadius * normalDir; 
        	  startPoint = circleMidPoint + lengthToDistanceRatio * OffsetVector;
        	  endPoint = endpoint;
          }
          else if(Edges[0].IsArc)
          {
        	  var circleMidPoint = Edges[0].Vertices[1].Point;
        	  var circleRadius = Edges[0].Radius;
        	  var normalDir = OffsetVector;
        	  var dirLength = OffsetVector.Length();
        	  double lengthToDistanceRatio = 1.0;
        	  normalDir.Unitize();
        	  var endpoint = circleMidPoint + circleRadius * normalDir; 
        	  startPoint = circleMidPoint + lengthToDistanceRatio * OffsetVector;
        	  endPoint = endpoint;
          	
          }
          break;
	  // Computed exactly as the radial case.
	  case IwConstraintType.DiameterDimension:
          if(Edges[0].IsCircle)
          {
        	  var circleMidPoint = Edges[0].StartPoint;
        	  var circleRadius = Edges[0].Radius;
        	  var normalDir = OffsetVector;
        	  var dirLength = OffsetVector.Length();
        	  double lengthToDistanceRatio = 1.0;
        	  normalDir.Unitize();
        	  var endpoint = circleMidPoint + circleRadius * normalDir; 
        	  startPoint = circleMidPoint + lengthToDistanceRatio * OffsetVector;
        	  endPoint = endpoint;
          }
          else if(Edges[0].IsArc)
          {
        	  var circleMidPoint = Edges[0].Vertices[1].Point;
        	  var circleRadius = Edges[0].Radius;
        	  var normalDir = OffsetVector;
        	  var dirLength = OffsetVector.Length();
        	  double lengthToDistanceRatio = 1.0;
        	  normalDir.Unitize();
        	  var endpoint = circleMidPoint + circleRadius * normalDir; 
        	  startPoint = circleMidPoint + lengthToDistanceRatio * OffsetVector;
        	  endPoint = endpoint;
          }        
          break;
	  case IwConstraintType.CirclesDistanceDimension:
          IwVector3d arc1center;
          double radius1;
          IwVector3d arc2center;
          double radius2;
    	  
	      if (Edges[0].IsCircle){
    		  arc1center = Edges[0].StartPoint;
    		  radius1 = Edges[0].RadiusOfCirOrArc;
    	  }
          else
          {
    		  // An arc's radius is measured as the distance from its centre to its end point.
    		  arc1center = Edges[0].Vertices[1].Point;
    		  var pt = Edges[0].EndPoint;
    		  radius1 = pt.DistanceBetween(arc1center);
    	  }
	      if(Edges[1].IsCircle)
	      {
	    	  arc2center = Edges[1].StartPoint;
	    	  radius2 = Edges[1].RadiusOfCirOrArc;
	      }
	      else{
	    	  arc2center = Edges[1].Vertices[1].Point;
	    	  var pt = Edges[1].EndPoint;
	    	  radius2 = pt.DistanceBetween(arc2center);	    	  
	      }
	      
	      var directionVector = arc2center - arc1center;
	      IwVector3d arc1Center, arc2Center; 
	      double arc1Radius, arc2Radius ;
	      // Orders the circles so arc1 is the larger; on equal radii the second edge becomes arc1.
	      if (radius1 > radius2)
	      {
	    	  arc1Center = arc1center;
	    	  arc2Center = arc2center;
	    	  arc1Radius = radius1;
	    	  arc2Radius = radius2;
	      }
	      else
	      {
	    	  arc1Center = arc2center;
	    	  arc2Center = arc1center;
	    	  arc1Radius = radius2;
	    	  arc2Radius = radius1;	    	  
	      }
	      
	      // Both circles are cut by the line through the larger centre toward the smaller one,
	      // with hits stored as distances along it. pts holds the larger circle's hits at indexes
	      // 0–1 and the smaller's at 2–3, so the indexing below relies on two hits per circle.
	      var normalDirection = arc2Center - arc1Center;
	      normalDirection.Unitize();

		  // The tolerance scales with the larger radius; radius 10 gives 1e-5.
		  double tol = arc1Radius * 1.0e-6;
          var arc1dist = new double[2];
		  Teltazo.SolidsSharp.Core.IwGeometryUtilities.LineCoPlanarCircleIntersect(arc1Center, normalDirection, arc1Center, new IwVector3d(0,0,1), arc1Radius, tol, out var arc1NumIntersections, arc1dist) ;
          var arc2dist = new double[2];
		  Teltazo.SolidsSharp.Core.IwGeometryUtilities.LineCoPlanarCircleIntersect(arc1Center, normalDirection, arc2Center, new IwVector3d(0,0,1), arc2Radius, tol, out var arc2NumIntersections, arc2dist) ;
	      var pts = new IwTArray<IwVector3d>();	      
    	  for (int i = 0; i < arc1NumIntersections; i++)
    	  {
	    	  pts.Add(arc1Center + normalDirection * arc1dist[i]);
    	  }
    	  for (int i = 0; i < arc2NumIntersections; i++)
    	  {
	    	  pts.Add(arc1Center + normalDirection * arc2dist[i]);
    	  }

    	  var best1 = pts[0];
    	  var best2 = pts[2];
    	  double bestDist = pts[0].DistanceBetween(pts[2]);
    	  
    	  //check if circle 2 lies inside circle 1
    	  if (arc1Radius > arc1Center.DistanceBetween(arc2Center) + arc2Radius)
    	  {
	    	  // Nested circles: the closest of the four cross pairs is taken as the gap.
	    	  for (int i = 0; i < 2; i++)
	    	  {
	    		  for (int j = 2; j < 4; ++j)
		    	  {
		    		  double dist = pts[i].DistanceBetween(pts[j]);
		    		  if(dist < bestDist)
		    		  {
		    			  best1 = pts[i];
		    			  best2 = pts[j];
		    			  bestDist = dist;
		    		  }
		    	  }
	    	  }
    	  }
    	  else
    	  {
    		  //closest to circle 2
    		  if (pts[0].DistanceBetween(arc2Center) < pts[1].DistanceBetween(arc2Center))
    		  {
    			  best1 = pts[0];
    		  }
    		  else
    		  {
    			  best1 = pts[1];
    		  }
    		  //closest to circle 1
    		  if(pts[2].DistanceBetween(arc1Center) < pts[3].DistanceBetween(arc1Center))
    		  {
    			  best2 = pts[2];
    		  }
    		  else
    		  {
    			  best2 = pts[3];
    		  }
    	  }
	      // The ends are shifted by the offset and swapped if needed, so start→end follows the
	      // first edge→second edge direction taken before the size ordering.
	      startPoint = best1 + OffsetVector;
	      endPoint = best2 + OffsetVector;
    	  var directionVector_ = endPoint - startPoint;
    	  if (directionVector_.Dot(directionVector) < 0.0)
    	  {
        	  var temp = startPoint;
        	  startPoint = endPoint;
        	  endPoint = temp;
    	  }

    	  break;
	    	  
      // The ends come from two vertices or else from one edge's end points. Both Y values are set
      // to the midpoint Y plus the offset Y. Points (0,0) and (4,2) with offset (0,3) give start
      // (0,4) and end (4,4).
      case IwConstraintType.HorizontalDimension:
    	  ClearGraphics();
    	  
    	  IwVector3d minPoint = IwVector3d.Zero;
    	  IwVector3d maxPoint = IwVector3d.Zero;
    	  
    	  if (Vertices.Size == 2)
    	  {    	  
    		  minPoint = Vertices[0].Point;
    		  maxPoint = Vertices[1].Point;
    	  }
    	  else if (Edges.Size == 1)
    	  { 
    		  minPoint = Edges.FirstElement.StartPoint;
    		  maxPoint = Edges.FirstElement.EndPoint;
    	  }
    	  
    	  IwVector3d directionPoint = (minPoint + maxPoint) / 2.0 + OffsetVector;
    	  minPoint.y = directionPoint.y;
    	  maxPoint.y = directionPoint.y;
    	  startPoint = minPoint;
    	  endPoint = maxPoint;
    	  break;
      // Same as the horizontal case, with X in place of Y.
      case IwConstraintType.VerticalDimension:
    	  ClearGraphics();
    	  
    	  IwVector3d minPoint1 = IwVector3d.Zero;
    	  IwVector3d maxPoint1 = IwVector3d.Zero;
    	  
    	  if (Vertices.Size == 2)
    	  {    	  
    		  minPoint1 = Vertices[0].Point;
    		  maxPoint1 = Vertices[1].Point;
    	  }
    	  else if (Edges.Size == 1)
    	  { 
    		  minPoint1 = Edges.FirstElement.StartPoint;
    		  maxPoint1 = Edges.FirstElement.EndPoint;
    	  }
    	  
    	  IwVector3d directionPoint1 = (minPoint1 + maxPoint1) / 2.0 + OffsetVector;
    	  minPoint1.x = directionPoint1.x;
    	  maxPoint1.x = directionPoint1.x;
    	  startPoint = minPoint1;
    	  endPoint = maxPoint1;    	  
    	  break;
      case IwConstraintType.EdgeLengthDimension:
    	  ClearGraphics();
    	  var line = Edges.FirstElement;
    	  startPoint = line.StartPoint + OffsetVector;
    	  endPoint = line.EndPoint + OffsetVector;
    	  break;
      // Whichever edge is a line is taken as the line; the other edge is treated as the circle.
      case IwConstraintType.LineCircleDistanceDimension:
    	  IwSketchEdge lineElement, circleElement;
    	  
    	  if(Edges[0].IsLine)
    	  {
    		  lineElement = Edges[0];
    		  circleElement = Edges[1];
    	  }
    	  else
    	  {
    		  circleElement = Edges[0];
    		  lineElement = Edges[1];
    	  }
    	  
		  // The circle centre is read from StartPoint for full circles and from Vertices[1] for arcs, as above.
		  IwVector3d circleCenter = circleElement.IsArc ? circleElement.Vertices[1].Point : circleElement.StartPoint;
		  var lineCircleRadius = circleElement.RadiusOfCirOrArc;
		  
		  IwVector3d lineDirection = lineElement.EndPoint - lineElement.StartPoint;
		  lineDirection.Unitize();
		  // The foot of the perpendicular from the centre onto the line, and the circle point
		  // facing it, form the gap. Centre (0,0), radius 2 and line y = 5 give (0,2) and (0,5).
		  var lineClosestPoint =  IwGeometryUtilities.LineClosestPoint(lineElement.StartPoint, lineDirection, circleCenter);
		  var vectorToLineClosestPoint = lineClosestPoint - circleCenter;
		  vectorToLineClosestPoint.Unitize();
		  var pointOnCircleClosestToLine = circleCenter + vectorToLineClosestPoint * lineCircleRadius;
		  
		  startPoint = pointOnCircleClosestToLine + OffsetVector;
		  endPoint = lineClosestPoint + OffsetVector;
    	  break;
      case IwConstraintType.PointLineDistanceDimension:
    	  var pointContstraint = IwVector3d.Zero;
    	  // With two edges the point is the second edge's start; otherwise it is the first vertex.
    	  // Edges[0] is always the line.
    	  if(Edges.Size == 2)
    	  {
    		  pointContstraint = Edges[1].StartPoint;
    	  }
    	  else
    	  {
    		  pointContstraint = Vertices[0].Point;
    	  }

		  IwVector3d lineDirection1 = Edges[0].StartPoint;
		  IwVector3d lineDir2 = Edges[0].EndPoint - lineDirection1;
		  lineDir2.Unitize();
    	  var closestPoint = IwGeometryUtilities.LineClosestPoint(lineDirection1, lineDir2, pointContstraint);
    	  
		  startPoint = pointContstraint + OffsetVector;
		  endPoint = closestPoint + OffsetVector;	    	  
    	  break;
          
      // The nearest circle point lies on the ray from centre to point; a point at the centre has
      // no ray and triggers the assertion.
      case IwConstraintType.PointCircleDistanceDimension:
    	  ClearGraphics();
    	  var pointLocation = Vertices[0].Point;
    	  
    	  IwVector3d circCenter = Edges[0].IsArc ? Edges[0].Vertices[1].Point : Edges[0].StartPoint;
    	  var circRadius = Edges[0].RadiusOfCirOrArc;
    	  var circleDirVec = pointLocation - circCenter;
    	  
    	  if (circleDirVec.Length() < 1.0e-12)
    	  {
    		  IwAssert.Fails();
    	  }
    	  circleDirVec.Unitize();
    	  
    	  var closestPntOnCircle = circCenter + circleDirVec * circRadius;
    	  
    	  startPoint = pointLocation + OffsetVector;
    	  endPoint = closestPntOnCircle + OffsetVector; 
          break;
          
      // Measures between the first and last vertex, ignoring any in between.
      case IwConstraintType.PointsDistanceDimension:
    	  var lineStart = Vertices.FirstElement.Point;
    	  var lineEnd = Vertices.LastElement.Point;
    	  
    	  startPoint = lineStart + OffsetVector;
    	  endPoint = lineEnd + OffsetVector;
    	  break;
      // Symbol-only constraints have no dimension line, so both outputs stay zero.
      case IwConstraintType.Parallel:
      case IwConstraintType.Tangent:
      case IwConstraintType.Perpendicular:
      case IwConstraintType.PointsCoincident:
      case IwConstraintType.PointOn:
      case IwConstraintType.FixPoint:
    	  break;
        }
    }

  /// <summary>
  /// Directions run from each end point to its start point and are unitized only when non-zero. The
  /// result is pointA plus the first closest-point parameter along line1Dir. If the closest-point
  /// call fails, the assertion runs and pointA is returned.
  /// </summary>
  public IwVector3d ComputeLineLineIntersection(IwSketchEdge line1,  IwSketchEdge line2)
  {
	  var pointA= line1.StartPoint;
	  var pointB = line1.EndPoint;
	  var pointC = line2.StartPoint;
	  var pointD = line2.EndPoint;
      var line1Dir = pointA - pointB;
      var line2Dir = pointC - pointD;
      
      if (line1Dir.Length() > 1.0e-12)
         line1Dir.Unitize();
      
      if (line2Dir.Length() > 1.0e-12)
         line2Dir.Unitize();
      
         
      if (!IwGeometryUtilities.LineLineClosestPoint(pointA, line1Dir, pointC, line2Dir, out var lineLineParam1, out var lineLineParam2))
      {
         IwAssert.Fails();
         return pointA;
      }
      
      return pointA + line1Dir * lineLineParam1;
  }

  /// <summary>
  /// Returns " REF", with a leading space so it can be appended to the value, for reference
  /// constraints; otherwise an empty string.
  /// </summary>
  public string GetAnnotations()
  {
	  string str = "";
	  if(ConstraintClass == IwConstraintClass.ReferenceConstraint)
	  {
		  str = " REF";
	  }
	  return str;
  }
  
}
