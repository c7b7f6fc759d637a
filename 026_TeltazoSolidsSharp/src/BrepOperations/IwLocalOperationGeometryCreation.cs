using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Used for executing local operations (for example, <see cref="Teltazo.SolidsSharp.BrepOperations.IwBrepModify.PatternAlongCurve"/>)
    /// You create a custom class derived from this one and override the <see cref="FaceuseOffset"/> method.
    ///
    /// </summary>
    public class IwLocalOperationGeometryCreation : IwOffsetGeometryCreation
    {
        private IwTArray<IwFace> m_rFaces = new IwTArray<IwFace>();
        private IwTArray<IwSurface> m_rSurfaces = new IwTArray<IwSurface>();

        /// <summary>Constructor
        /// </summary>
        /// <param name="dOffsetDistance">
        ///    Distance to offset each generated surface from the original. This value can
        ///    be negative, which offsets the surfaces to the opposite side of the surface than the positive values.
        /// </param>
        /// <param name="dApproximationTol">A surface approximation tolerance. You set this value 
        ///    with a call to <see cref="Teltazo.SolidsSharp.BrepOperations.IwGeometryCreation.SetApproximationTol"/>.
        /// </param>
        /// <param name="rFaces">
        ///   An array of faces on a single <see cref="Teltazo.SolidsSharp.Brep.IwBrepModel"/> object.
        ///   Typically these faces were created by an operation with the modify mode, usually in an operation like
        ///   <see cref="Teltazo.SolidsSharp.BrepOperations.IwBrepModify.PatternAlongCurve"/>.
        /// </param>
        /// <param name="rSurfaces">
        ///   An array of surfaces that correspond to the face array.
        /// </param>
        public IwLocalOperationGeometryCreation(double dOffsetDistance, double dApproximationTol, IwTArray<IwFace> rFaces, IwTArray<IwSurface> rSurfaces)
            : base(dOffsetDistance, dApproximationTol) 
        {
             // Analytic conversion is turned off here, so the block guarded by m_bMakeAnalytics in
             // FaceuseOffset is skipped unless a derived class sets the flag back to true.
             m_bMakeAnalytics=false;
             // The return values of Append are not checked; the arrays are appended into fresh
             // lists, so each instance holds only the faces and surfaces it was constructed with.
             int ires = m_rFaces.Append(rFaces);
             ires = m_rSurfaces.Append(rSurfaces);
        }

        /// <summary>
        /// Override to control surface creation in an offset local operation
        /// </summary>
        /// <param name="pOriginalFaceuse">
        ///   The input face. This faceuse's creation is controlled by this call.
        /// </param>
        /// <param name="bSkipSelfIntersection">
        ///   If true, the faces no longer have to be placed such that the caller
        ///   can know that they do not overlap one another.  The caller is expected
        ///   to deal with such issues.</param>
        /// <param name="rNewSurfaces">
        ///   Output surfaces that result from local operations
        /// </param>
        /// <param name="rSelfIntersections">
        ///   Output self-intersection curves... if any are found. You can return
        ///   curves in rSelfIntersections that need to be handled.</param>
        public override void FaceuseOffset(IwFaceuse pOriginalFaceuse,
                                  bool bSkipSelfIntersection,
                                  IwTArray<IwSurface> rNewSurfaces,
                                  IwSSIData rSelfIntersections)
        {
           // Output arrays are cleared first so that entries left from an earlier call are not
           // returned with this face's result.
           rNewSurfaces.ReSet();
           //override for ssi logic
           rSelfIntersections.m_v3DCurves.ReSet();
           // All parallel arrays of the self-intersection data are cleared together so their
           // lengths stay matched; this override reports no self-intersections.
           rSelfIntersections.m_vUVCurves1.ReSet();
           rSelfIntersections.m_vUVCurves2.ReSet();
           rSelfIntersections.m_vCurveTypes.ReSet();
           rSelfIntersections.m_vDeviations.ReSet();

           IwFace pFace = pOriginalFaceuse.Face;
           IwSurface pSourceSurface = pFace.Surface;

           //normal offsetting approach
           int iloc=0;
           // The face must be one passed to the constructor; FindElement compares against the
           // stored face list, so a face not supplied there trips the assertion and iloc is then
           // not a valid match.
           if(!m_rFaces.FindElement( pFace, out iloc ) )
           {
              IwAssert.Fails();
           }

           // The replacement surface is taken by the face's position, so rFaces and rSurfaces must
           // stay in the same order and rSurfaces must have at least as many entries as rFaces.
           // Face 3 in the constructor array gets surface 3.
           rNewSurfaces.Add(m_rSurfaces[iloc]);

           if(m_bMakeAnalytics)
           {
                for(int i=0;i<rNewSurfaces.Size;i++)
                {
                   IwSurface pSurface = rNewSurfaces[i];
                   IwSurface pCopySurface;
                   // The replacement is reparameterized to the source surface's natural UV domain
                   // so that parameter values from the original face carry over to the new
                   // surface.
                   IwExtent2d uvDomain = pSourceSurface.NaturalUVDomain;
                   pSurface.Reparameterize(uvDomain);
                   // The analytic copy replaces the surface in the output array, so the stored
                   // replacement in m_rSurfaces is not itself handed out when this branch runs.
                   pSurface.CopyAndAddAnalytics(out pCopySurface);
                   IwOffsetSurface pOffsetSurface = pCopySurface as IwOffsetSurface;
                   if(pOffsetSurface!=null)
                   {
                      //too many immediate problems are caused by the extended surfaces
                      pOffsetSurface.SetAllowExtension(false );
                   }
                   rNewSurfaces[i] = pCopySurface;
                }
           }
        }
    }

    /// <summary>
    /// Receives the output of polygon mesh generation. The Output<i>*</i>() methods that you override are the
    /// APIs that process the output of the mesh generation.
    /// </summary>
    public partial class IwPolygonOutputCallback
    {
       /// <summary>
       /// Running totals only ever grow; nothing in this class resets them, so reuse of one
       /// instance accumulates across runs.
       /// </summary>
       public long m_lNumVerticesOutput;
       public long m_lPolygonsOutputCount;
       public bool m_bPerspective;
       public bool m_bFlatShading;
       public bool m_bHiddenLine;
       public int m_smoothFlag;

       public IwPolygonOutputType m_eOutputType = IwPolygonOutputType.Triangles;
       /// <summary>
       /// Default minimum number of triangles for fan output is 2.
       /// </summary>
       public int m_lMinFanTriangles = 2;
       public bool m_generateNormalsFlag = true;
       public bool m_bShadedMode = true;
       /// <summary>
       /// Holds a direction or an eye point depending on m_bPerspective; the zero vector means
       /// neither has been set yet.
       /// </summary>
       public IwVector3d m_vViewDirectionOrEye = new IwVector3d(0,0,0);
       public double m_dHCRShrinkFactor = .05;
       public double m_dHCRBackFacingDot = .2;
       public double m_dHCRWireOffset = .05;
       public int m_materialID=1;

       public IwPolygonOutputCallback()
       {}

       public virtual void OutputPolygon(
         int lPolygonType,
         int lNumPoints,
         IwVector3d[] aPolygonPoints,
         IwVector3d[] aPolygonNormals,
         IwVector2d[] aPolygonUVPoints,
         IwSurface pSurface )
       {}

       public virtual void OutputMesh(
         IwTArray<int> rPolygonVertexCounts,
         IwTArray<int> rPolygonVertexIndices,
         IwTArray<int> rPolygonNormalIndices,
         IwTArray<int> rPolygonTextureIndices,
         IwTArray<IwVector3d> rPolygon3DPoints,
         IwTArray<IwVector3d> rSurfaceNormals,
         IwTArray<IwVector2d> rTexturePoints,
         IwFace pFace,
         IwTArray<bool> rEdgeVisibility,
         IwTArray<IwEdgeuse> rEdgeuses = null,
         IwTArray<IwFace> optPolyFaces = null)
       {
          // The count grows by the number of polygons in this mesh call, since
          // rPolygonVertexCounts holds one entry per polygon. Two calls with 10 and 6 polygons
          // give 16. Overrides must call this base method or the counters stay at zero.
          m_lPolygonsOutputCount+=rPolygonVertexCounts.Size;
          // Counts 3D points, not vertex indices, so shared vertices are counted once per mesh
          // call.
          m_lNumVerticesOutput+=rPolygon3DPoints.Size;
       }

       public virtual void OutputFaceWireframe(
         IwFace pFace,
         IwTArray<int> crEdgeVertexIndicies,
         IwTArray<IwVector3d> cr3DPoints)
       {}

       public virtual void StartFace(IwFace pFace)
       {}

       public virtual void EndFace()
       {}

       public virtual void CompletedPolygonOutput()
       {}

       public bool GenerateNormalsFlag
       {
          set{ m_generateNormalsFlag = value; }
          get{ return m_generateNormalsFlag;}
       }

       /// <summary>
       /// When m_bPerspective is true, the direction from the stored eye point to the argument is
       /// returned; otherwise the stored direction is returned as is.
       /// </summary>
       public IwVector3d GetViewDirection(IwVector3d crPointToLookAt)
       {
          if(m_bPerspective)
          {
             return crPointToLookAt - m_vViewDirectionOrEye;
          }
          return m_vViewDirectionOrEye;
       }

       /// <summary>Gets/sets the current smoothing flag</summary>
       public int SmoothFlag
       { 
          set{ m_smoothFlag = value; }
          get{ return m_smoothFlag; }
       }

       /// <summary>Gets/sets the current material ID</summary>
       public int MaterialID
       { 
          set{ m_materialID = value; }
          get{ return m_materialID; }
       }

       /// <summary>
       /// The arguments are not stored; the HCR fields keep their initial values of .05, .2 and
       /// .05.
       /// </summary>
       public void SetHCRTolerances(
         double dHCRShrinkFactor,
         double dHCRBackFacingDot,
         double dHCRWireOffset)
       {}

       public void SetGraphicsFlags(
         bool bShadedMode,
         bool bFlatShading,
         bool bHiddenLine)
       {
          m_bShadedMode = bShadedMode;
          m_bFlatShading = bFlatShading;
          m_bHiddenLine = bHiddenLine;
       }

       /// <summary>Sets the current view direction    </summary> 
       /// <param name="crViewDirection">Value of view direction vector </param>
       /// <remarks>
       /// The use of this method is highly dependent on the use-case at hand.
       /// 
       /// If you use this method, you are likely overriding a method on this 
       /// class and then calling this method from within your override
       /// implementation of the method(s).  The SetGraphicsFlags() method must also
       /// be called to specify the rendering mode. The combination of the two calls 
       /// defines the information flow to the derived method.
       /// </remarks> 
       public void SetViewDirection(
         IwVector3d  crViewDirection) 
       {
          // Clearing the perspective flag marks m_vViewDirectionOrEye as a direction; SetEyePoint
          // sets it and stores a point in the same field, so the last of the two calls wins.
          m_bPerspective = false;
          m_vViewDirectionOrEye = crViewDirection;
       }

       /// <summary>Sets the current eye point for this polygon output callback</summary>
       /// <param name="crEyePoint">what eye point to use</param>
       /// <remarks>
       /// The use of this method is highly dependent on the use-case at hand.
       /// 
       /// If you use this method, you are likely overriding a method on this 
       /// class and then calling this method from within your override
       /// implementation of the method(s).  The SetGraphicsFlags() method must also
       /// be called to specify the rendering mode. The combination of the two calls 
       /// defines the information flow to the derived method.
       /// </remarks> 
       public void SetEyePoint(IwVector3d crEyePoint)
       {
          m_bPerspective = true;
          m_vViewDirectionOrEye = crEyePoint;
       }

       public int GetMinFanTriangles()
       {
          return m_lMinFanTriangles;
       }

       public void SetMinFanTriangles(int lMinFanTriangles)
       {
          m_lMinFanTriangles = lMinFanTriangles;
       }

       public IwPolygonOutputType GetOutputType()
       {
          return m_eOutputType;
       }

       public void SetOutputType(IwPolygonOutputType eOutputType)
       {
          m_eOutputType = eOutputType;
       }

       public long GetPolygonsOutputCount()
       {
          return m_lPolygonsOutputCount;
       }

       public long GetNumVerticesOutput()
       {
          return m_lNumVerticesOutput;
       }
   }
}
