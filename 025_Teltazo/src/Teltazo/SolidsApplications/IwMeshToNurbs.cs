using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
  /// <summary>
  /// A class to create a surface, curve, or solid body from a given polygonal mesh
  /// </summary>
  [Serializable]
  public partial class IwMeshToNurbs : IwAObject
  {
    /// <summary>
    /// An angle in degrees, beyond which we do not attempt to fix.  If the angle between 2 surfaces is this small, or if the minimum angle between a set of matching faces is this small, we should not attempt to fix the tangency.
    /// </summary>
    public const double zeroAngleDeg = 0.1;
    [NonSerialized]
    private ParallelOptions threadingOptions;
    /// <summary>
    /// The PolyEdges on the original polygonal mesh are the keys to the IwTArray of IwPolyEdgeMTNAttributes. 
    /// </summary>
    internal IwTArray<IwPolyEdgeMTNAttributes> m_polyEdgeAttributes = new IwTArray<IwPolyEdgeMTNAttributes>();
    /// <summary>
    /// The PolyVertices on the original polygonal mesh are the keys to the IwTArray of IwPolyVertexMTNAttributes.
    /// </summary>
    internal IwTArray<IwPolyVertexMTNAttributes> m_polyVertexAttributes = new IwTArray<IwPolyVertexMTNAttributes>();
    /// <summary>
    /// The PolyFaces on the original polygonal mesh are the keys to the IwTArray of IwPolyFaceMTNAttributes.
    /// </summary>
    internal IwTArray<IwPolyFaceMTNAttributes> m_polyFaceAttributes = new IwTArray<IwPolyFaceMTNAttributes>();
    /// <summary>
    /// A dictionary to keep track of PolyFace's and IwMTNCompositeFace's.
    /// </summary>
    public Dictionary<IwPolyFace, IwMTNCompositeFace> FaceToCompositeMap = new Dictionary<IwPolyFace, IwMTNCompositeFace>();
    /// <summary>
    /// Relation type between edgeuse and original polyedge.
    /// </summary>
    internal IwRelation<IwEdgeuse, IwPolyEdge> m_edgeuseToOrigPolyEdge = new IwRelation<IwEdgeuse, IwPolyEdge>(IwRelationCardinalityType.OneToOne);
    /// <summary>
    /// Object for progress tracker.
    /// </summary>
    [NonSerialized]
    public IwProgressTracker m_progressTracker;
    /// <summary>
    /// The subdivision level.
    /// </summary>
    public int SubdivisionLevel;
    /// <summary>
    /// The default constructor.  This is the only constructor that may be called
    /// by external code.
    /// </summary>
    public IwMeshToNurbs()
    {
      Initialize();
    }

    #region Properties
    /// <summary>
    /// Use the OrigMesh property instead.
    /// </summary>
    public IwPolyBrep OriginalInputPolyBrep { get; set; }
    /// <summary>
    /// A polyhedral body containing the original mesh that serves as input.
    /// </summary>
    public IwPolyBrep OrigMesh { get; set; }
    /// <summary>
    /// A B-Rep body containing the final result of the conversion process.
    /// </summary>
    public IwBrep FinalBrep { get; set; }

    /// <summary>
    /// Set this flag to true to enable symmetry checking in face orientation.
    /// </summary>
    public bool UsingSymmetry { get; set; }

    /// <summary>
    /// get and set the axis of symmetry, where the z-axis defines the plane of symmetry
    /// </summary>
    public IwAxis2Placement SymmetryPlane { get; set; }

    /// <summary>
    /// The smallest angle in degrees between 2 faces such that the 2 faces are in the same handedness group.
    /// </summary>
    public double MaxAngleDeg
    {
      get;
      set;
    }
    /// <summary>
    /// The angle in degrees between 2 edges where we expect sharp feature or not.
    /// Default value is 30 degrees.
    /// </summary>
    public double MaxEdgeAngleDeg { get; set; }
    /// <summary>
    /// The max angle of a quad to consider extending. If it is bigger than this value, we will cut it.
    /// Default value is 30 degrees.
    /// </summary>
    public double MaxQuadExtensionAngleDeg { get; set; }
    /// <summary>
    /// If surfaces are this close together or less, they are considered the same and are NOT candidates for self-intersection testing.
    /// </summary>
    public double MaxDistance { get; set; }
    /// <summary>
    /// The quad size, in terms of the number of the quad edges, that our QuadPatch should has.
    /// </summary>
    public double QuadSize { get; set; }
    /// <summary>
    /// The quad size, in terms of the percentage of the quad edges, that our QuadPatch should has.
    /// </summary>
    public double QuadSizePercentage { get; set; }
    /// <summary>
    /// The angle in degrees under which our generated edges are forced to tangent with their neighboring surfaces.
    /// </summary>
    public double TangentEdgeAngleToleranceDeg { get; set; }
    /// <summary>
    /// The angle in degrees under which our generated surfaces are forced to tangent with their neighboring surfaces.
    /// </summary>
    public double TangentSurfaceAngleToleranceDeg { get; set; }
    /// <summary>
    /// A tolerance quantity used to judge the quality of result.
    /// Default is 0.
    /// </summary>
    public double QualityTolerance { get; set; }
    /// <summary>
    /// The max face count for an object that we would like to treat as a low poly object.
    /// Default value is 500.
    /// </summary>
    public int LowPolyFaceCount { get; set; }
    /// <summary>
    /// The max quad face count for an object that we would like to stop processing as we think the result is good enough.
    /// Default value is 20.
    /// </summary>
    public int GoodEnoughFaceCount { get; set; }
    /// <summary>
    /// the dimension of the input object, could just be a radius of a sphere.
    /// </summary>
    public double ObjectSize
    {
      get;
      set;
    }
    /// <summary>
    /// The blend radius.
    /// </summary>
    public double BlendRadius
    {
      get;
      set;
    }
    /// <summary>
    /// If the length of an edge is under this value, then we will not create new QuadPatch starting at it.
    /// </summary>
    public int MinEdgeLengthToStartNewSquare { get; set; }
    /// <summary>
    /// The angle in degrees applied to our quality square maximum face angle to determine when we should re-create a blend surface in special areas.
    /// </summary>
    public double QualitySquareMaxFaceAngle { get; set; }
    /// <summary>
    /// The angle in degrees that a QuadPatch can at most deviate from its base surface.
    /// </summary>
    public double QualitySquareMaxSurfaceAngle { get; set; }
    /// <summary>
    /// The angle in degrees that the average turning angle of a polyline edge can reach.
    /// </summary>
    public double QualitySquareMaxEdgeTurningAngle { get; set; }
    /// <summary>
    /// The knot extraction tolerance divisor (1/divisor = percentage of the size of the input object), default is 10000.
    /// </summary>
    public double KnotRemovalDivisor
    {
      get;
      set;
    }
    /// <summary>
    /// Min blend section count, the default is 4.
    /// </summary>
    public int MinBlendSectionCount
    {
      get;
      set;
    }
    /// <summary>
    /// The angle threshold for surface end constraint check when cleaning up the end of the blend strip, default is 60 degrees.
    /// </summary>
    public double CleanUpAngle
    {
      get;
      set;
    }
    /// <summary>
    /// flag to control whether we force approximation on all surfaces created for quadpatches, or use the points on faces directly as the control net with reasonable good result.
    /// </summary>
    public bool AlwaysApproximateSurface
    {
      get;
      set;
    }
    /// <summary>
    /// flag to control whether we should just use the edges from the faces, or use approximation on edge curves for quadpatches
    /// </summary>
    public bool AlwaysApproximateEdges
    {
      get;
      set;
    }
    /// <summary>
    /// set the number of control points to use for the Hermite curve built from the point list on each edge.
    /// </summary>
    public int EdgeApproximationVertexCount
    {
      get;
      set;
    }
    /// <summary>
    /// set the number of rings to expand on each face when trying to decide whether we should re-create the blend surface.
    /// </summary>
    public int NumFaceExpansionRings
    {
      get;
      set;
    }
    /// <summary>
    /// Flag to indicate whether the input polybody has been triangulated.
    /// </summary>
    public bool ProcessingTriangles
    {
      get;
      set;
    }
    /// <summary>
    /// Brep geometry tolerance.
    /// </summary>
    public double BrepGeometryTolerance { get; set; }
    /// <summary>
    /// The distance to step back from edge construction points to avoid invalid geometry, default is 1.0e-4.
    /// </summary>
    public double TrimStepBack { get; set; }
    /// <summary>
    /// Scale factor for tolerance, default is 1.0e-6.
    /// </summary>
    public double ToleranceScaleFactor { get; set; }

    /// <summary>
    /// The build phase of the conversion process.
    /// </summary>
    public IwMTNBuildPhase BuildPhase { get; set; }
    /// <summary>
    /// get and set the Parallel options for how we process the surface and curve building.
    /// </summary>
    public ParallelOptions ParallelOptions { get { return threadingOptions; } set { threadingOptions = value; } }
    /// <summary>
    /// use knot removal for Hermite curves for edges and Hermite surfaces for quad-patches.
    /// </summary>
    public bool KnotRemovalForHermite { get; set; }
    /// <summary>
    /// The minimum face count of a good QuadPatch when considering to freeze its surface. Default is 1.
    /// </summary>
    public int MinFacesToFreezeQuadPatch { get; set; }
    /// <summary>
    /// The refinement level used when fixing the tangency between surfaces.
    /// </summary>
    public int FixedTangenciesRefinementLevel { get; set; }
    /// <summary>
    /// The maximum ratio of transition edges length change allowed when building SubD transition surface. Default is 40. 
    /// </summary>
    public double MaxSubDTransitionEdgeRatio { get; set; }
    /// <summary>
    /// Set this flag to true to enable force fixing the tangency between surfaces if angle between them are small.
    /// </summary>
    public bool FixSecondarySurfaceTangencies { get; set; }
    /// <summary>
    /// The number of shells processed.
    /// </summary>
    public int NumberShellsProcessed { get; set; }
    /// <summary>
    /// Set the number of faces if we would like to remove high valence face.
    /// </summary>
    public int NumberHighValenceVertices { get; set; }
    /// <summary>
    /// Maximum of processors used.
    /// </summary>
    public int MaximumNumberThreads { get; set; }
    /// <summary>
    /// min edge count of a high valance vertex
    /// </summary>
    public int HighValenceVertexRemovalMinEdgeCount { get; set; }
    /// <summary>
    /// How many rings of expansion when remove the high valence vertices.
    /// </summary>
    public int HighValenceVertexRemovalExpansionRings { get; set; }
    /// <summary>
    /// Do we need to fix tangency.
    /// </summary>
    public bool ShouldFixTangencies { get; set; }
    /// <summary>
    /// Do we need to do sewing.
    /// </summary>
    public bool ShouldDoSewing { get; set; }
    /// <summary>
    /// Progress tracker, use to track the progress of the conversion process.
    /// </summary>
    public IwProgressTracker ProgressTracker { get { return m_progressTracker; } set { m_progressTracker = value; } }
    /// <summary>
    /// flag to control whether we should smooth the normal at mesh polyvertices.
    /// </summary>
    public bool SmoothNormalField { get; set; }
    /// <summary>
    /// Skip self-intersection test of surfaces after surface creation. 
    /// </summary>
    public bool SkipSelfIntersectSurfaceTest { get; set; }
    /// <summary>
    /// Check if the created surface actually pass near original mesh points. If not, create NuBSpline. 
    /// </summary>
    public bool CheckPointAccuracyWhenCreateSurface { get; set; }
    /// <summary>
    /// Maximum distance of knot span, very important for re-construct the translate surface.
    /// </summary>
    public double MaxSurfaceKnotSpacing { get; set; }
    /// <summary>
    /// Do we need to smooth the normal field of the input mesh?
    /// </summary>
    public bool SmoothSpikyNormalField { get; set; }
    /// <summary>
    /// Special penalty scale for special case.
    /// </summary>
    public double SpecialPenaltyScale { get; set; }
    /// <summary>
    /// Average result patch angle threshold.
    /// </summary>
    public double AverageResultPathchAngle { get; set; }
    /// <summary>
    /// Face collect number for normal field smoothing.
    /// </summary>
    public int SmoothNormalFieldFaceCollectNumber { get; set; }
    /// <summary>
    /// Face angle threshold for sharp edge detection.
    /// </summary>
    public double EdgeDetectionFaceAngle { get; set; }
    /// <summary>
    /// Do we need to use triangle face to replace degened squares.
    /// </summary>
    public bool ShouldTriangulateInvalidQuads { get; set; }
    /// <summary>
    /// Do we need to split the original mesh into different shells.
    /// </summary>
    public bool ShouldSplitMeshAtHardEdges { get; set; }
    /// <summary>
    /// Center distance weighting value used for fixing edge deviation (to rebalance the generated edges).
    /// </summary>
    public double ClusteringDistanceWeighting { get; set; }
    /// <summary>
    /// Curve penalty scale factor used for fixing curve deviation.
    /// </summary>
    public double CurvePenaltyScale { get; set; }
    /// <summary>
    /// Point penalty scale factor used for fixing point deviation.
    /// </summary>
    public double PointPenaltyScale { get; set; }
    /// <summary>
    /// A scale factor applied to our tolerance for PointApproximationTolerance.
    /// </summary>
    public double PointApproximationScaleFactor { get; set; }
    /// <summary>
    /// The absolute tolerance for point approximation.
    /// </summary>
    public double PointApproximationTolerance { get; set; }
    /// <summary>
    /// Maximum number of subdivision level when extracting knots for surface which uses point and knot constraints.
    /// </summary>
    public int MaxKnotSubdivisionLevel { get; set; }
    /// <summary>
    /// Maximum curve deviation at certain edge, for debug purpose, this value is set when we create edge. Calculated in scale of model.
    /// </summary>
    public double MaxCurveDeviation { get; set; }
    /// <summary>
    /// Is it a quad only model.
    /// </summary>
    public bool UsingQuadWrapMesh { get; set; }
    #endregion

    #region Fields
    /// <summary>
    /// The edge point dictionary.
    /// </summary>
    public Dictionary<IwPolyEdge, IwTArray<IwVector3d>> EdgePointMap { get; set; }
    #endregion

    /// <summary>
    /// Map from vertices of the original mesh to vertices of the finer mesh.
    /// </summary>
    public Dictionary<IwPolyVertex, IwPolyVertex> FinerVertexMap { get; set; }
    /// <summary>
    /// The mesh generated using subdivision.
    /// </summary>
    public IwPolyBrep FinerPolyBrep { get; set; }
    /// <summary>
    /// The level of subdivision used to build the finer mesh.
    /// </summary>
    public int FinerSubdivisionLevel { get; set; }
    /// <summary>
    /// Accumulating brep edge tags during the algorithm, currently, only the vertical tags from quad pacth have been accumulated. 
    /// </summary>
    public IwBrepTags BrepTags { get; set; }
    /// <summary>
    /// The instance of the IwMeshToNurbs object currently used.  This static instance is used by extension methods
    /// on certain objects in the polygon library to obtain attributes for IwPolyFace's, IwPolyVertex's and IwPolyEdge's
    /// that are part of the original mesh.
    /// </summary>
    static IwMeshToNurbs activeInstance = null;
    /// <summary>
    /// This is a static instance of IwMeshToNurbs.
    /// </summary>
    public static IwMeshToNurbs Instance
    {
      get
      {
        return activeInstance;
      }
      set
      {
        activeInstance = value;
      }
    }
    /// <summary>
    /// Initialize segment constructor state.
    /// </summary>
    public override void Initialize()
    {
      // Initialize disposes any earlier input mesh, so a mesh given to OrigMesh is owned by this
      // object from then on.
      if (OrigMesh != null)
      {
        OrigMesh.Dispose();
        OrigMesh = null;
      }

      m_polyEdgeAttributes.ReSet();
      m_polyVertexAttributes.ReSet();
      m_polyFaceAttributes.ReSet();
      m_edgeuseToOrigPolyEdge.Clear();
      ShouldFixTangencies = true;
      FixedTangenciesRefinementLevel = 2;
      FixSecondarySurfaceTangencies = false;
      ShouldDoSewing = true;
      UsingQuadWrapMesh = false;
      CleanUpAngle = 60.0;
      MinBlendSectionCount = 4;
      KnotRemovalDivisor = 10000.0;
      QualitySquareMaxFaceAngle = 90.0;
      QualitySquareMaxSurfaceAngle = 65.0;
      QualitySquareMaxEdgeTurningAngle = 110.0;
      MinEdgeLengthToStartNewSquare = 4;
      LowPolyFaceCount = 500;
      GoodEnoughFaceCount = 20;
      QualityTolerance = 0.0;
      MaxEdgeAngleDeg = 30.0;
      MaxQuadExtensionAngleDeg = 30.0;
      AlwaysApproximateSurface = false;
      AlwaysApproximateEdges = false;
      EdgeApproximationVertexCount = 5;
      NumFaceExpansionRings = 8;
      ToleranceScaleFactor = 1.0e-5;
      TrimStepBack = 1.0e-4;
      BuildPhase = IwMTNBuildPhase.BuildSurfacesForFaces;
      KnotRemovalForHermite = false;
      MinFacesToFreezeQuadPatch = 1;
      MaxSubDTransitionEdgeRatio = 40;
      HighValenceVertexRemovalExpansionRings = 1;
      HighValenceVertexRemovalMinEdgeCount = 8;
      MaximumNumberThreads = 64;
      // The thread count is capped at MaximumNumberThreads, which must be set first; on a 96-core
      // machine with the cap of 64, MaxDegreeOfParallelism becomes 64.
      int numProcess = System.Environment.ProcessorCount;
      numProcess = System.Math.Min(numProcess, MaximumNumberThreads);

      ParallelOptions = new ParallelOptions()
      {
        MaxDegreeOfParallelism = numProcess
      };

      if (activeInstance != null)
      {
        if (activeInstance != this)
        {
          activeInstance = null;
        }
      }
      // Every call makes this object the instance that the static Instance property returns; a
      // different earlier instance is simply replaced and is not disposed.
      activeInstance = this;

      SmoothNormalField = false;
      SmoothSpikyNormalField = false;
      SkipSelfIntersectSurfaceTest = false;
      PointApproximationScaleFactor = 1.0e-5;
      PointPenaltyScale = 1.0e-5;
      ClusteringDistanceWeighting = zeroAngleDeg;
      CurvePenaltyScale = 10;
      MaxKnotSubdivisionLevel = 6;
      // This later assignment overrides the 1.0e-5 set above, so 1.0e-6 is the value that holds
      // after Initialize.
      ToleranceScaleFactor = 1.0e-6;
      MaxCurveDeviation = 2;
      CheckPointAccuracyWhenCreateSurface = true;
      // This is one tenth of double.MaxValue, large enough that knot spacing is in effect
      // unlimited by default.
      MaxSurfaceKnotSpacing = 1.7976931348623158e+307;
      SpecialPenaltyScale = zeroAngleDeg;
      AverageResultPathchAngle = 50;
      SmoothNormalFieldFaceCollectNumber = 0;
      EdgeDetectionFaceAngle = 145.0;
      ShouldTriangulateInvalidQuads = false;
      ShouldSplitMeshAtHardEdges = false;

      base.Initialize();
    }

    /// <summary>
    /// Dispose this object.  This must be never be called by external code.  It is called only by IwObject.CleanUp methods.
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
      try
      {
        if (!IsDisposed)
        {
          //dispose any managed resources.
          if (disposing)
          {
            // Clear the static instance only if it points to this object, so disposing an old
            // converter does not detach a newer active one.
            if (activeInstance == this)
            {
              activeInstance = null;
            }
            //The PolyEdges on the original polygonal mesh are the keys to the IwTArray of IwPolyEdgeMTNAttributes. 
            if (m_polyEdgeAttributes != null)
            {
              m_polyEdgeAttributes.Dispose();
              m_polyEdgeAttributes = null;
            }
            //The PolyFaces on the original polygonal mesh are the keys to the IwTArray of IwPolyFaceMTNAttributes.
            if (m_polyFaceAttributes != null)
            {
              m_polyFaceAttributes.Dispose();
              m_polyFaceAttributes = null;
            }
            //The PolyVertices on the original polygonal mesh are the keys to the IwTArray of IwPolyVertexMTNAttributes.
            if (m_polyVertexAttributes != null)
            {
              m_polyVertexAttributes.Dispose();
              m_polyVertexAttributes = null;
            }
            if (EdgePointMap != null)
            {
              foreach (var pair in EdgePointMap)
              {
                // The arrays held in the map are disposed here, so they must not be shared with
                // other owners.
                pair.Value.Dispose();
              }
              EdgePointMap.Clear();
            }

            if (FinerPolyBrep != null)
            {
              FinerPolyBrep.Dispose();
            }
            FinerPolyBrep = null;
          }//end of 'if disposing'
        }
      }
      finally 
      {
        base.Dispose(disposing);
      }
      // IsDisposed is set only after base.Dispose returns; if the base call throws, the flag stays
      // false.
      IsDisposed = true;
    }
    /// <summary>
    /// Reset all intermediate antry modification states.
    /// </summary>
    public void ReSet()
    {
      if (m_polyEdgeAttributes != null)
        m_polyEdgeAttributes.ReSet();
      if (m_polyFaceAttributes != null)
        m_polyFaceAttributes.ReSet();
      if(m_polyVertexAttributes != null)
        m_polyVertexAttributes.ReSet();

      // FinerPolyBrep is derived from the mesh and is dropped on ReSet, while OrigMesh and the
      // settings are kept.
      if(FinerPolyBrep != null)
      {
        FinerPolyBrep.Dispose();
        FinerPolyBrep = null;
      }
    }
    /////////////////////////////////////////////////////////////////////////////
    // static methods
    /////////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Get a PolyEdge rotating counterclockwise, about the startpoint, about curve, around a quad.
    /// </summary>
    /// <param name="currentEdge"></param>
    /// <returns></returns>
    public static IwPolyEdge GetCCWConnectorOnCurve(IwPolyEdge currentEdge)
    {
      // traverse polygon edges in the counterclockwise direction, pivoting around the startpoint of currentedge.  
      //              |
      //              |next
      //           current
      //              |
      //              |
      //      ---------------------

      IwPolyEdge nextPolyEdge = currentEdge.CCWPolyEdge.Radial;
      // A null radial means the CCW edge lies on an open border, so there is no face across it to
      // step into.
      if (nextPolyEdge == null)
        return null;

      IwPolyEdge veryNextPolyEdge = nextPolyEdge.CCWPolyEdge;

      /// if PolyEdge is degenerate, our traversal might come right back at it.
      if (veryNextPolyEdge == currentEdge || veryNextPolyEdge == currentEdge.Radial)
      {
        return null;
      }

      return veryNextPolyEdge;
    }

    /// <summary>
    /// Get a PolyEdge rotating clockwise. about the endpoint, about curve, around a quad in a face.
    /// </summary>
    /// <param name="currentEdge"></param>
    /// <returns></returns>
    public static IwPolyEdge GetCWConnectorOnCurve(IwPolyEdge currentEdge)
    {
      //   CW about endpoint 
      //                                             
      //      current   next                   /  
      //       <------| /                    /
      //               /   pedge -----------/ 
      //              /                    /
      //             /pedge                |
      //            / current              |
    
      IwPolyEdge nextPolyEdge = currentEdge.CWPolyEdge.Radial;

      /// in this case, we don't want to go CW along the outside polygon
      if (nextPolyEdge == null || nextPolyEdge.IsLamina())
        return null;

      IwPolyEdge pedge = nextPolyEdge.CWPolyEdge;

      /// if PolyEdge is degenerate, our traversal might come right back at it.
      if (pedge == currentEdge || pedge == currentEdge.Radial)
      {
        return null;
      }

      return pedge;
    }

    /// <summary>
    /// given a starting polyedge, get all polyedges connected CCW and CW around it, with respect to the radial structure 
    /// defined in the poledge data structures.  certain isolated vertices will cause the traversal to stop.
    /// </summary>
    /// <param name="edgeToStart">if you only specify this, you get an open curve</param>
    /// <param name="backwardTraverseOnly"></param>
    /// <param name="markedObjects">This hashset may contain a lookup for faces, or a combination of lookups for vertices and edges</param>
    /// <param name="cornerVertices"></param>
    /// <param name="connectedEdgeList"></param>
    public virtual void GetConnectedEdgeSet(IwPolyEdge edgeToStart, bool backwardTraverseOnly, HashSet<object> markedObjects, HashSet<IwPolyVertex> cornerVertices, IwTArray<IwPolyEdge> connectedEdgeList)
    {
      // The list is cleared first, so it always starts with edgeToStart alone; the forward pass
      // appends at the end and the backward pass inserts at the front.
      connectedEdgeList.ReSet();
      connectedEdgeList.Add(edgeToStart);

      bool bIsOpenCurve = false;

      if (backwardTraverseOnly == false)
      {
        while (bIsOpenCurve == false)
        {
          //get next CCW PolyEdge 
          IwPolyEdge currentPolyEdge = connectedEdgeList.LastElement;
          IwPolyVertex onVertex = currentPolyEdge.EndVertex;

          //if the vertex is a high valence vertex or a corner vertex, stop.
          if ((onVertex.Attr().valence == 3 && onVertex.Attr().isTVertex == false) ||
            (onVertex.Attr().valence > 4) || 
            cornerVertices.Contains(onVertex))
          {
            break;//normal exit
          }

          IwPolyEdge nextPolyEdge = GetCCWConnectorOnCurve(currentPolyEdge);
          // Only edges found in markedObjects may join the chain, which limits the walk to the
          // region the caller marked.
          if (nextPolyEdge == null || (markedObjects.Contains(nextPolyEdge) == false))
          {
            break;//abnormal exit
          }

          ///We add this check to detect closed curve
          if (nextPolyEdge == edgeToStart)
          {
            return;//return closed curve
          }

          // A step that stays in the same face as the last edge would turn along that face rather
          // than cross it, so the chain ends there.
          if ((nextPolyEdge.PolyFace == null) ||
            (nextPolyEdge.PolyFace == connectedEdgeList.LastElement.PolyFace))
          {
            break;//abnormal exit
          }

          connectedEdgeList.Add(nextPolyEdge);
        }
      }


      while (bIsOpenCurve == false)
      {
        //get next CW PolyEdge 
        IwPolyEdge currentPolyEdge = connectedEdgeList.FirstElement;
        IwPolyVertex onVertex = currentPolyEdge.StartVertex;

        //if the vertex is a high valence vertex or a corner vertex, stop.
        if ((onVertex.Attr().valence == 3 && onVertex.Attr().isTVertex == false) ||
          (onVertex.Attr().valence > 4) ||
          cornerVertices.Contains(onVertex))
        {
          break;//normal exit
        }

        IwPolyEdge prevPolyEdge = GetCWConnectorOnCurve(currentPolyEdge);

        if (prevPolyEdge == null ||
          (markedObjects.Contains(prevPolyEdge) == false) ||
          prevPolyEdge == connectedEdgeList.FirstElement ||
          prevPolyEdge.PolyFace == null ||
          (prevPolyEdge.PolyFace == connectedEdgeList.FirstElement.PolyFace))
        {
          break;//normal exit
        }


        ///We add this check to detect closed curve
        if (prevPolyEdge == edgeToStart)
        {
          return;//normal exit for closed curve
        }

        // Inserting at index 0 keeps the list ordered from start vertex to end vertex along the
        // chain.
        connectedEdgeList.InsertAt(0, prevPolyEdge);
      }
    }


    /// <summary>
    /// Use this to calculate the unit normal at a PolyVertex
    /// using the surface accross the edge to traverse to the next normal vector.
    /// </summary>
    /// <param name="vert"></param>
    /// <returns></returns>
    public static IwVector3d ComputeAverageNormalAtVertex(IwPolyVertex vert)
    {
      IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
      vert.GetStartingPolyEdges(startingPolyEdges);

      IwVector3d normal = new IwVector3d(0.0, 0.0, 0.0);

      // Each face normal is counted once, with no weighting by area or angle; if the normals
      // cancel, the sum is the zero vector before Unitize.
      foreach (IwPolyEdge pe in startingPolyEdges)
      {
        // Every starting edge must have a face here; a border edge without one would throw.
        IwVector3d normalExists = pe.PolyFace.GetNormal();
        normal += normalExists;
      }

      normal.Unitize();
      return normal;
    }

    /// <summary>
    /// Make a uniform curve from a set of PolyEdges.  Curve times are assumed to be uniform for all edges.  This is important!
    /// </summary>
    /// <param name="origPolyEdges"></param>
    /// <param name="reverseOrientation"></param>
    /// <param name="makeOffsetAlso"></param>
    /// <param name="offsetCurve"></param>
    /// <returns></returns>
    public IwCurve MakeUniformCurveFromPolyEdges(IwTArray<IwPolyEdge> origPolyEdges, bool reverseOrientation, bool makeOffsetAlso, out IwBSplineCurve offsetCurve)
    {
      offsetCurve = null;

      IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
      IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();

      foreach (IwPolyEdge pe in origPolyEdges)
      {
        // Each edge adds only its start point, and the final end point is added after the loop, so
        // n edges give n + 1 points and n + 1 normals.
        points.Add(pe.StartPoint);
        IwPolyVertAuxData auxData = pe.AuxillaryEdgeData as IwPolyVertAuxData;
        if (auxData != null)
        {
          normals.Add(((IwPolyVertNormal)auxData).m_vNormal);
        }
        else
        {
          normals.Add(ComputeAverageNormalAtVertex(pe.StartVertex));
        }
      }

      points.Add(origPolyEdges.LastElement.EndPoint);
      // The normal at the chain's last vertex is read from the CCW next edge, because that edge
      // starts at this edge's end vertex.
      IwPolyVertAuxData auxData2 = origPolyEdges.LastElement.CCWPolyEdge.AuxillaryEdgeData as IwPolyVertAuxData;

      if (auxData2 != null)
      {
        normals.Add(((IwPolyVertNormal)auxData2).m_vNormal);
      }
      else
      {
        normals.Add(ComputeAverageNormalAtVertex(origPolyEdges.LastElement.EndVertex));
      }

      IwCurve curve = MakeCurveFromPolyEdgesPointsNormals(origPolyEdges, points, normals, IwCurveParameterizationType.ArcLength, makeOffsetAlso, out offsetCurve);
      if (curve == null)
      {
        return null;
      }

      if (reverseOrientation == true)
      {
        curve.ReverseParameterization();
        // The offset curve is reversed together with the main curve only when one was asked for.
        if (makeOffsetAlso)
        {
          offsetCurve.ReverseParameterization();
        }
      }

      return curve;
    }
    /// <summary>
    /// Make a uniform curve from a set of PolyEdges.  Curve times are assumed to be uniform for all edges.  This is important!
    /// </summary>
    /// <param name="quadWrapLevel"></param>
    /// <param name="polyEdges"></param>
    /// <returns></returns>
    public IwCurve GetBestCurveFromPolyEdges(int quadWrapLevel, IwTArray<IwPolyEdge> polyEdges)
    {
      IwCurve curve = null;
      IwExtent1d crossInterval;
      crossInterval = new IwExtent1d();
      IwOrientationType curveOrientation = IwOrientationType.IW_OT_POSITIVE;

      IwBSplineCurve offsetCurve;
      for (int i = 0; i < polyEdges.Size; i++)
      {
        IwPolyEdge edge = polyEdges[i];
        // The first edge fixes the shared base curve and its orientation; every later edge must
        // lie on that same curve, or the walk falls back to sampling the chain.
        if (i == 0)
        {
          curve = edge.Attr().baseCurve;
          if (curve == null)
          {
            break;
          }
          crossInterval.SetMinMax(edge.Attr().startParameter, edge.Attr().startParameter);
          crossInterval.AddValue(edge.Attr().endParameter);

          // A falling parameter on the first edge means the chain runs against the base curve, so
          // the result is reversed later.
          if (edge.Attr().endParameter < edge.Attr().startParameter)
          {
            curveOrientation = IwOrientationType.IW_OT_NEGATIVE;
          }
        }
        else
        {
          if (edge.Attr().baseCurve != curve)
          {
            curve = null;
            break;
          }
          crossInterval.AddValue(edge.Attr().startParameter);
          crossInterval.AddValue(edge.Attr().endParameter);
        }
      }

      bool makeOffsetAlso = false;
      int hermiteLevel = 0;
      if (UsingQuadWrapMesh)
      {
        // Quad-wrap meshes use Hermite level 2; all other meshes use level 0.
        hermiteLevel = 2;
      }

      if (curve != null)
      {
        if (curve.IsPeriodic())
        {
          if (curveOrientation == IwOrientationType.IW_OT_POSITIVE)
          {
            // On a periodic curve the span can be cut out directly only when the parameters keep
            // rising across the chain, that is, the chain does not cross the seam.
            if (polyEdges[0].Attr().startParameter < polyEdges.LastElement.Attr().endParameter)
            {
              IwExtent1d pEdgesInterval = new IwExtent1d(polyEdges[0].Attr().startParameter, polyEdges.LastElement.Attr().endParameter);
              IwBSplineCurve curveCreated = curve.CreateHermiteWithUniformKnots(pEdgesInterval, hermiteLevel);
              IwExtent1d curveInterval = curveCreated.NaturalInterval;
              // Results are always moved to start at parameter 0 with their length unchanged; an
              // interval of 2.5 to 4 becomes 0 to 1.5.
              curveInterval.SetMinMax(0, curveInterval.Max - curveInterval.Min);
              curveCreated.EditParameterization(curveInterval);
              return curveCreated;
            }
          }


          if (curveOrientation == IwOrientationType.IW_OT_NEGATIVE)
          {
            if (polyEdges[0].Attr().startParameter > polyEdges.LastElement.Attr().endParameter)
            {
              IwExtent1d pEdgesInterval = new IwExtent1d(polyEdges.LastElement.Attr().endParameter, polyEdges[0].Attr().startParameter);
              IwBSplineCurve curveCreated = curve.CreateHermiteWithUniformKnots(pEdgesInterval, hermiteLevel);
              curveCreated.ReverseParameterization();
              IwExtent1d curveInterval = curveCreated.NaturalInterval;
              curveInterval.SetMinMax(0, curveInterval.Max - curveInterval.Min);
              curveCreated.EditParameterization(curveInterval);
              return curveCreated;
            }
          }

          // For a chain that crosses the seam, a curve through the mesh points gives the end
          // positions and tangents, which are then found again on the base curve.
          IwCurve uniformCurve = MakeUniformCurveFromPolyEdges(polyEdges, false, makeOffsetAlso, out offsetCurve);

          if (uniformCurve == null)
            return null;

          IwExtent1d curveInterval2 = uniformCurve.NaturalInterval;
          try
          {
            IwCurve crossCurve;
            curve.Copy(out crossCurve);
            IwBSplineCurve curveCopy = crossCurve as IwBSplineCurve;
            IwCurve splitCurve = null;
            // The closed copy is split and rejoined at the chain's start parameter, so the seam
            // moves to the chain start and the span becomes continuous.
            curveCopy.CreateBySplitAndJoinClosed(polyEdges[0].Attr().startParameter, ref splitCurve);
            curveCopy.Dispose();

            crossCurve = splitCurve;

            IwVector3d pos = default(IwVector3d), tan = default(IwVector3d);
            uniformCurve.Evaluate1st(curveInterval2.Min, true, ref pos, ref tan);
            if (curveOrientation == IwOrientationType.IW_OT_NEGATIVE)
            {
              crossCurve.ReverseParameterization();
            }
            bool bSucceed1 = false, bSucceed2 = false;
            double dPos1 = 0.0, dPos2 = 0.0;
            double dist = 0.0;
            crossCurve.DropPoint(crossCurve.NaturalInterval, pos, tan,
              BrepGeometryTolerance * 50.0,
              null,
              ref bSucceed1, ref dPos1, ref dist);

            uniformCurve.Evaluate1st(curveInterval2.Max, true, ref pos, ref tan);
            // The end tangent is flipped so that it points back into the curve, matching the
            // direction used for the start point.
            tan = -tan;
            crossCurve.DropPoint(crossCurve.NaturalInterval, pos, tan, BrepGeometryTolerance * 50.0,
              null,
              ref bSucceed2, ref dPos2, ref dist);

            if (bSucceed1 && bSucceed2)
            {
              bool bReverse = false;
              // When the dropped parameters come out in reverse order, they are swapped to form a
              // valid interval, and the result is reversed again after it is built.
              if (dPos1 >= dPos2)
              {
                IwAssert.Message(StringTable.EmbeddedResourceLoader.gt(13450));
                bReverse = true;
                IwMath.Swap(ref dPos1, ref dPos2);
              }

              IwExtent1d newDUInterval = new IwExtent1d(dPos1, dPos2);
              IwBSplineCurve c1Band = crossCurve.CreateHermiteWithUniformKnots(newDUInterval, hermiteLevel);

              IwExtent1d c1interval = c1Band.NaturalInterval;
              c1interval.SetMinMax(0, c1interval.Max - c1interval.Min);
              c1Band.EditParameterization(c1interval);

              if (bReverse == true)
              {
                c1Band.ReverseParameterization();
              }

              crossCurve.Dispose();

              return c1Band;
            }
            else
            {
              crossCurve.Dispose();
              // If either end fails to drop onto the base curve within 50 times the geometry
              // tolerance, the sampled curve is used instead.
              return uniformCurve.CreateHermiteWithUniformKnots(uniformCurve.NaturalInterval, hermiteLevel);
            }
          }
          finally
          {
            // The sampled curve is only temporary and is disposed on every path; the results are
            // new curves built from it.
            uniformCurve.Dispose();
          }
        }
        else
        {
          // For a non-periodic curve the crossing interval spans every edge's parameters, from the
          // smallest to the largest.
          curve = curve.CreateHermiteWithUniformKnots(crossInterval, hermiteLevel);
          curve.Trim(ref crossInterval);
          if (curveOrientation == IwOrientationType.IW_OT_NEGATIVE)
          {
            curve.ReverseParameterization();
          }
          IwExtent1d curveInterval = curve.NaturalInterval;
          curveInterval.SetMinMax(0, curveInterval.Max - curveInterval.Min);
          curve.EditParameterization(curveInterval);
          return curve;
        }
      }

      // This covers an empty base curve on the first edge, or edges on different base curves: the
      // chain's own points are fitted instead.
      curve = MakeUniformCurveFromPolyEdges(polyEdges, false, makeOffsetAlso, out offsetCurve);
      if (curve != null)
      {
        // The sampled curve is swapped for its Hermite form and disposed, so only the new curve
        // goes back to the caller.
        IwCurve resultCurve = curve.CreateHermiteWithUniformKnots(curve.NaturalInterval, hermiteLevel);
        curve.Dispose();
        return resultCurve;
      }

      return null;
    }

    /// <summary>
    /// Get the knots from the polyedges, the dominant direction is determined for a quad, along with which polyedges connect,
    /// and the angle test to decide whether to make them C1 or not.  If we don't have a curve to use, we set a bool to 
    /// indicate for this for quad, we should make a surface without using the params in the action map
    /// </summary>
    /// <param name="quadWrapLevel"></param>
    /// <param name="polyEdges"></param>
    /// <param name="reverseOrientation"></param>
    /// <param name="curve"></param>
    /// <param name="crossKnots"></param>
    public static void GetCrossingKnotsOfPolyEdges(int quadWrapLevel, IwTArray<IwPolyEdge> polyEdges, bool reverseOrientation, IwCurve curve, IwTArray<double> crossKnots)
    {
      // The caller's array is reversed in place while the knots are built; the finally block
      // always restores it.
      if (reverseOrientation == true)
      {
        polyEdges.ReverseArray();
      }

      try
      {
        // The first knot is always 0; one knot follows for each edge, so n edges give n + 1 knots.
        crossKnots.ReSet();
        crossKnots.Add(0.0);

        double interval = 0.0;

        for (int i = 0; i < polyEdges.Size; i++)
        {
          if (polyEdges[i].Attr().baseCurve == null)
          {
            // Any edge without a base curve drops the per-edge spacing: the knots of the given
            // curve are read into crossKnots instead, so the caller must pass a non-null curve for
            // this case.
            curve.GetKnots(crossKnots);
            return;
          }
          // Each edge adds the absolute length of its own parameter span, so knots climb from 0
          // whichever way the base curve runs; spans of 0→0.25 and 0.5→0.25 give knots 0, 0.25,
          // 0.5.
          interval += System.Math.Abs(polyEdges[i].Attr().endParameter - polyEdges[i].Attr().startParameter);
          crossKnots.Add(crossKnots.LastElement + interval);
          interval = 0.0;
        }
      }
      finally
      {
        // Undo the reversal done at entry so the caller's array comes back in its original order,
        // even if GetKnots throws.
        if (reverseOrientation == true)
        {
          polyEdges.ReverseArray();
        }
      }
    }

  }
}
