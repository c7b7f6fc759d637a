using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
namespace Teltazo.SolidsSharp.Fillet
{
   /// <summary>Base class for algorithms that handle self-intersections
   /// of fillet surfaces.</summary>
   public abstract class IwSelfIntersectionHandler : IwAObject
   {
      /// <summary>Constructor</summary>
      public IwSelfIntersectionHandler()
      {
      }

      /// <summary>Creates the blends between the original and the new fillet geometry.</summary>
      public abstract void CreateBlends(IwFilletGeom pOrigFilletGeom, IwFilletGeom pBlendFilletGeom, IwFilletGeom pNewFilletGeom, IwBSplineSurface pNewFilletSurface, IwCurve pCenterLine, IwCurve pRailCurve1, IwCurve pRailCurve2, IwCurve pUVCurve1, IwCurve pUVCurve2);

      /// <summary>Smooths out a self-intersection of the fillet geometry.</summary>
      public abstract void SmoothOutIntersection(IwFilletGeom pFilletGeom, IwTArray<IwBSplineCurve> r3DCurves, IwTArray<IwBSplineCurve> rUVCurves1, IwTArray<IwBSplineCurve> rUVCurves2);

      /// <summary>The type of the self-intersection handling algorithm.</summary>
      public abstract IwSeltIntersectionHandlingType AlgorithmType { get; }
   }
}
