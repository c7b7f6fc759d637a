/*
 * Helpers for building and tidying B-spline blend surfaces, each working only on its arguments
 * with no shared state. One static method makes a ruled surface between a generator curve and a
 * copy of it that is scaled, moved and rotated to match base-surface u-derivatives at the ends of
 * a uv curve, with their sign set by the rail curve's tangent. An instance method snaps edge
 * control points of a non-rational surface onto lines through neighbouring points and writes the
 * grid back. A static routine measures the widest angle between spine-to-curve vectors of two
 * curves and sorts it into a quad type from 1 to 4.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public partial class IwBlendSurface : IwAdvancedSurfacing, System.IDisposable
    {
        public static void my_create_derivative_surface(
            IwBSplineCurve cpGenCurve,
            IwBSplineCurve cpUVCurve,
            IwSurface cpBaseSurface,
            IwBSplineCurve cpRailCurve,
            bool bAtStart,
            IwBSplineSurface rpDerivSurf)
        {
            // The rail is evaluated with one derivative at its start or end parameter, so
            // railDerivs[0] is the point and railDerivs[1] is the tangent used only for the sign
            // test below.
            IwExtent1d railInterval = cpRailCurve.NaturalInterval;
            IwVector3d[] railDerivs = new IwVector3d[2]; // 宣告一個大小為 2 的 IwVector3d 陣列，用於存放點與切線向量。
            if (bAtStart)
            {
                cpRailCurve.Evaluate(railInterval.Min, 1, true, railDerivs); // 取導軌曲線的起始點
            }
            else
            {
                cpRailCurve.Evaluate(railInterval.Max, 1, true, railDerivs); // 取導軌曲線的終止點
            }
            IwVector3d railTangent = railDerivs[1]; // 取得切線向量
            IwExtent1d uvInterval = cpUVCurve.NaturalInterval; // 取得曲線 cpUVCurve 的參數區間
            IwVector3d point;
            point = default(IwVector3d);
            cpUVCurve.EvaluatePoint(uvInterval.Min, out point); // 取得 cpUVCurve 起始參數值上的點
            // Only the x and y of a uv-curve point are kept, as the (u, v) parameters on
            // cpBaseSurface; the z value is dropped.
            IwVector2d uvStart = new IwVector2d(point.x, point.y); // 對應於底層曲面的 uv 點
            cpUVCurve.EvaluatePoint(uvInterval.Max, out point); // 取得 cpUVCurve 終止參數值上的點
            IwVector2d uvEnd = new IwVector2d(point.x, point.y); // 對應於底層曲面的 uv 點
            IwVector3d derivU;
            derivU = default(IwVector3d);
            IwVector3d derivV;
            derivV = default(IwVector3d);
            cpBaseSurface.Evaluate1stDerivatives(uvStart, true, true, out point, out derivU, out derivV); // 求底層曲面 cpBaseSurface 在起點的一階導數
            // Only the u derivative is kept from each evaluation; the v derivative is read and
            // then ignored.
            IwVector3d startDeriv = derivU;
            cpBaseSurface.Evaluate1stDerivatives(uvEnd, true, true, out point, out derivU, out derivV); // 求底層曲面 cpBaseSurface 在終點的一階導數
            IwVector3d endDeriv = derivU;
            // Both derivatives are flipped together so the start derivative points along the rail
            // and the end one keeps the same relation to it; for example, a dot product of -3
            // negates both, while 0 or more leaves them unchanged.
            if (startDeriv.Dot(railTangent) < 0)
            {
                startDeriv = -startDeriv;
                endDeriv = -endDeriv;
            }
            IwBSplineCurve scaledCurve = null;
            // Here point holds the base-surface point at uvEnd, because the second
            // Evaluate1stDerivatives call overwrote the one taken at uvStart.
            cpGenCurve.CreateByScaleTransRot(startDeriv, endDeriv, point, startDeriv, 0.0, true, out scaledCurve); // 放大、平移、旋轉縮放原始曲線 cpGenCurve 產生新曲線
            IwBSplineSurface ruledSurface = null;
            // The ruled surface runs between the original generator and its transformed copy, with
            // the two curves placed along the u direction.
            IwBSplineSurface.CreateRuledSurface(cpGenCurve, scaledCurve, IwSrfParamType.UDirection, out ruledSurface); // 跟據兩曲線產生直紋面
            IwExtent1d genInterval = cpGenCurve.NaturalInterval; // 取得原始曲線的自然區間
            IwVector2d uvMin = new IwVector2d(genInterval.Min, 0.0);
            IwVector2d uvMax = new IwVector2d(genInterval.Max, 1.0);
            // For example, a generator interval of [0, 2] gives a domain of u in [0, 2] and v in
            // [0, 1], so u matches the generator's own parameters.
            ruledSurface.AdjustSTEPUVDomain(new IwExtent2d(uvMin, uvMax)); // 更改直紋面的 UV 域為原始曲線區間 * (0,1)
            rpDerivSurf = ruledSurface; // 設定輸出的衍生曲面為直紋面
        }

        public void my_fix_control_points_alignment(IwBSplineSurface pBlendingSurface, double dTolerance)
        {
            int uDegree,vDegree;
            IwTArray<IwVector3d> controlPoints = new IwTArray<IwVector3d>();
            IwTArray<double> uKnots = new IwTArray<double>();
            IwTArray<double> vKnots = new IwTArray<double>(); 
            IwTArray<double> weights = new IwTArray<double>(); 
            IwTArray<int> uMultiplicities = new IwTArray<int>(); 
            IwTArray<int> vMultiplicities = new IwTArray<int>(); 
            IwKnotType knotType;
            IwBSplineSurfaceForm form;
            // The canonical data is read before the rational check, but for a rational surface it
            // is not used and nothing is written back.
            pBlendingSurface.GetCanonical(out uDegree,out vDegree,controlPoints,out form,uMultiplicities,vMultiplicities,uKnots,vKnots,out knotType,weights); // 取得 blending 面的 canonical 資料
            if (pBlendingSurface.IsRational() == true){ // 檢查 blending 面是否為有理 B 樣曲面 
              return;
            }
            int uCount = pBlendingSurface.GetNumberControlPoints(IwSrfParamType.UDirection); // 檢查曲面有多少 U 方向的控制點
            int vCount = pBlendingSurface.GetNumberControlPoints(IwSrfParamType.VDirection); // 檢查曲面有多少 V 方向的控制點
            // Points are stored row by row, at uIndex*vCount + v; the first and last u rows are
            // never moved.
            for (int uIndex = 1; uIndex < (uCount - 1); uIndex++) {
              int neighborOffset = -1;
              // Rows where uIndex is a multiple of uDegree are skipped. With uDegree 3, row 1 uses
              // row 0 as its neighbour, row 2 uses row 3, and row 3 is skipped. With uDegree 1 no
              // row is changed.
              if (uIndex % uDegree != 0) {
                if (uIndex % uDegree == (uDegree - 1)) {
                  neighborOffset = 1;
                }
                IwVector3d adjacentPoint, edgePoint, firstInner, secondInner;
                // Side 0 handles the v = 0 edge, using inner points v = 1 and 2; side 1 handles v
                // = vCount-1, using vCount-2 and vCount-3. This needs vCount of at least 3.
                for (int side = 0; side < 2; side++) {
                  int index;
                  if (side == 0){
                    index = uIndex*vCount;
                    adjacentPoint = controlPoints[index + (neighborOffset*vCount)];
                    edgePoint = controlPoints[index];
                    firstInner = controlPoints[index + 1];
                    secondInner = controlPoints[index + 2];
                  }
                  else{
                    index = ((uIndex + 1)*vCount) - 1;
                    adjacentPoint = controlPoints[index + (neighborOffset*vCount)];
                    edgePoint = controlPoints[index];
                    firstInner = controlPoints[index - 1];
                    secondInner = controlPoints[index - 2];
                  }
                  IwVector3d innerDirection = firstInner - secondInner; // 內側兩控制點連線的方向
                  innerDirection.Unitize(); // 單位化
                  IwVector3d edgeDirection = edgePoint - adjacentPoint; // 相鄰控制點到邊緣控制點的向量
                  edgeDirection.Unitize(); // 做為單位向量
                  double innerParam,edgeParam;
                  // This finds the closest points between the line through the two inner points
                  // and the line from the neighbour-row point through the edge point. edgeParam is
                  // the distance along the second, unit-length line.
                  bool found = IwGeometryUtilities.LineLineClosestPoint(secondInner,innerDirection,adjacentPoint,edgeDirection,out innerParam, out edgeParam); // 求兩直線最接近點的參數
                  IwVector3d alignedPoint = (adjacentPoint + (edgeDirection*edgeParam)); // 設定實際的點
                  // Points already within dTolerance of the aligned position are left as they are,
                  // so small deviations survive.
                  if (alignedPoint.DistanceBetween(edgePoint) > dTolerance){ // 測試新點和原來的控制點的距離是否大於 dTolerance
                    controlPoints[index] = alignedPoint;
                  }
                }
              }
            }
            // The edited grid is written back with the degrees, form, knots and multiplicities
            // read earlier.
            pBlendingSurface.SetCanonical(uDegree,vDegree,controlPoints,form,uMultiplicities,vMultiplicities,uKnots,vKnots,knotType,null); 
        }

        /// <summary>
        /// quadType starts at 99999999 and is classified only on the Success path, so every Error
        /// return leaves that value in place.
        /// </summary>
        static IwStatus ComputeQuadType(IwBSplineCurve curveA,IwBSplineCurve curveB,IwBSplineCurve spine,bool reverse,double tolerance, out int quadType)
        {
            quadType = 99999999;
            IwTArray<double> knots = new IwTArray<double>();
            curveA.GetKnots(knots); // 把 curveA 曲線的節點放置於陣列 knots
            double maxAngle = 0;
            int knotCount;
            double maxAngleDegrees;
            {
                knotCount = knots.Size; // 計算出曲線 curveA 的節點數目
                // Each knot span of curveA is sampled at its two ends, since interiorSamples is 0
                // and the loop runs for sample 0 and 1.
                for (int knotIndex = 1; knotIndex < knotCount; knotIndex++) // 從第二個節點測試到最後一個節點
                {
                    IwVector3d[] spineDerivs = new IwVector3d[2]; // [0] 為點，[1] 為切線
                    {
                      int interiorSamples = 0;
                      IwVector3d pointA;
                      IwVector3d pointB;
                      for (int sample = 0; sample <= (interiorSamples + 1); sample++){
                        double param = knots[knotIndex - 1] + sample * (knots[knotIndex] - knots[knotIndex - 1]) / (interiorSamples + 1);
                        // The two ends are set to the knot values themselves, so they do not
                        // depend on the rounding of the interpolation above.
                        if (sample == 0){
                          param = knots[knotIndex - 1]; // 設定取值區間的左端點
                        }
                        if (sample == (interiorSamples + 1)){
                          param = knots[knotIndex]; // 設定取值區間的右端點
                        }
                        // A span's left end is evaluated only for the first span, because it
                        // equals the right end of the span before it.
                        if (sample != 0 || (knotIndex == 1)){
                          spine.Evaluate(param,1,true,spineDerivs); // 估算出脊線上的點與切線
                          curveA.EvaluatePoint(param,out pointA); 
                          curveB.EvaluatePoint(param,out pointB); 
                          IwVector3d vectorA = pointA - spineDerivs[0];
                          IwVector3d vectorB = pointB - spineDerivs[0];
                          // Pairs whose curve points are closer than tolerance are skipped and add
                          // no angle.
                          if (!(pointA.DistanceBetween(pointB) < tolerance)) {
                              double lengthA = vectorA.Length();
                              double lengthB = vectorB.Length();
                              if ((lengthA < 1e-12) || (lengthB < 1e-12)){ // 若有一個向量小於非常小的數，則出錯 
                                if(knotIndex > 0) {
                                  return IwStatus.Error;
                                }
                                return IwStatus.Error;
                              }
                              // Only pairs at nearly equal distance from the spine count, meaning
                              // the difference is at most a tenth of lengthA. With lengthA 10, a
                              // lengthB of 10.8 counts but 11.5 is skipped.
                              if(Math.Abs((lengthA - lengthB)) <= (lengthA / 10)) {
                                vectorA.Unitize();
                                vectorB.Unitize();
                                double angle;
                                // The product of the two unit vectors is the axis about which the
                                // counter-clockwise angle is measured.
                                IwVector3d normal = (vectorA * vectorB);
                                normal.Unitize();
                                normal.CCWAngleBetweenInRadians(vectorA,vectorB,out angle); 
                                if(Math.Abs(angle) < 1e-6){ // 若兩向量夾角非常小，則出錯
                                  return IwStatus.Error;
                                }
                                if (Math.Abs(angle) > 3.141591653589793) { // 兩向量夾角超過 180 度時，則出錯
                                  return IwStatus.Error;
                                }
                                // A negative angle means the axis faces the other way, so it is
                                // negated and the angle measured again to get a positive value.
                                if(angle < 0) {
                                  normal = -normal; // 取反向量
                                }
                                normal.CCWAngleBetweenInRadians(vectorA,vectorB,out angle);  // 再測一次兩向量的角度
                                if (angle < 1e-12){
                                  return IwStatus.Error;
                                }
                                // For example, 60 degrees becomes 300 degrees when reverse is set.
                                if(reverse) {
                                  angle= ((2 * Math.PI) - angle); // 若 reverse 為真則取優角
                                }
                                if(angle > maxAngle) {
                                  maxAngle = angle; // 記錄最大角度
                                }
                              }
                          }
                        }
                      }
                    }
                }
            }
            // For example, a largest angle of 100 degrees gives type 2 and 270 degrees gives type
            // 4. If no pair qualified, maxAngle stays 0 and the type is 1.
            maxAngleDegrees = ((maxAngle * 180)/ Math.PI); // 弧度變角度
            if(maxAngleDegrees <= 90) {
              quadType = 1; // quad_type
            }
            else if (maxAngleDegrees <= 180) {
              quadType = 2;
            }
            else if (maxAngleDegrees < 270) {
              quadType = 3;
            }
            else {
              quadType = 4;
            }
            return IwStatus.Success;
        }
    }
}
