namespace Teltazo.SolidsSharp.BrepOperations
{
  using System;
  using System.Text;
  using Teltazo.SolidsSharp.Core;
  using Teltazo.SolidsSharp.Surface;

  /// <summary>
  ///   Class that will output triangles from a surface as a combination of "facets" in a Stl file.
  /// </summary>
  internal sealed partial class IwStlSolidPolygonOutput : IwFileBasedPolyOutput
  {
    private int                          m_iSolidsOutput;
    private IwSurface                    m_currentSurface;
    private int                          m_currentColor;
    private int                          m_surfaceOutputCount;
    

    /// <summary>
    /// Arguments
    ///    cFileName - Stl file name to write out to.
    ///    eOutputType - Type of polygons to be written.  This implementation only supports TriangleMesh.
    ///    iSolidsOutput - If 0, then all objects are lumped into one solid.
    ///                    If 1, then each surface gets its own solid with a color specified.
    ///                    If 2, then every polygon output starts a new solid.
    /// </summary>
    public IwStlSolidPolygonOutput(
      string                 cFileName, 
      IwPolygonOutputType    eOutputType,
      int                    iSolidsOutput,
      out bool               rbFailure )
      : base( cFileName, IwFileType.ASCIIFileType, true, out rbFailure ) 
    {
      // 0 keeps one solid for everything, 1 starts a solid per surface, and 2 starts a solid per
      // polygon.
      m_iSolidsOutput = iSolidsOutput;
      m_eOutputType = eOutputType;
      m_currentColor = 1;
      m_currentSurface = null;

      // The opening "solid 1" is written here, so every later endsolid closes a solid that is
      // already open.
      StringBuilder output = new StringBuilder();
      output.AppendFormat("solid {0}\n", m_currentColor);
      m_dataBase.ABWriteStringNatural(output.ToString());
    }

    /// <summary>
    /// Outputs the polygon as facets and starts a new solid if the multiple solids option is on
    /// and the surface differs from the previous one.
    /// </summary>
    public override void OutputPolygon( 
      int                              lPolygonType, 
      int                              lNumPoints,
      IwVector3d[]                     aPolygonPoints, 
      IwVector3d[]                     aPolygonNormals,
      IwVector2d[]                     aPolygonUVPoints,
      IwSurface                        pSurface )
    {      
      //if we are outputting in separate solids mode and this is a new surface, output a new solid containing the new surfaces.
      if(( m_iSolidsOutput == 2 )||( m_iSolidsOutput == 1 && pSurface != m_currentSurface ))
      {
        StringBuilder output = new StringBuilder();
        output.AppendFormat(IwUtil.CreateString("endsolid %d\n"), m_currentColor);
        m_dataBase.ABWriteStringNatural( output.ToString() );
        // Both counters advance before the new solid header is written, so the first new solid
        // uses number 2 and colour slot 1.
        m_currentColor++;
        m_surfaceOutputCount++;

        //Select a color of the rainbow for the solid
        IwVector3d solidColor = new IwVector3d( 0.8, 0.8, 0.8 );
        // Every non-negative count falls in one of the six slots, so the grey default is always
        // replaced. Slots 0 and 3 give the same red. For example, a count of 7 gives slot 1, blue
        // (0.3, 0.3, 1.0).
        if((m_surfaceOutputCount % 6) == 0) solidColor.Set(1.0,0.3,0.3);
        if((m_surfaceOutputCount % 6) == 1) solidColor.Set(0.3,0.3,1.0);
        if((m_surfaceOutputCount % 6) == 2) solidColor.Set(0.3,1.0,1.0);
        if((m_surfaceOutputCount % 6) == 3) solidColor.Set(1.0,0.3,0.3);
        if((m_surfaceOutputCount % 6) == 4) solidColor.Set(0.3,1.0,0.3);
        if((m_surfaceOutputCount % 6) == 5) solidColor.Set(1.0,1.0,0.3);
        output.Clear();

        output.AppendFormat("solid %d Permanent(%.2f %.2f %.2f) %d \"Automatic\" \"Faceted\" Solid\n",
          m_currentColor, solidColor.x, solidColor.y, solidColor.z );
        m_dataBase.ABWriteStringNatural( output.ToString() );
      }

      // Recorded after the check so that the next call compares against the surface of this
      // polygon.
      m_currentSurface = pSurface;

      if( lPolygonType == 0 )  // Single triangle
      {
        if( lNumPoints != 3 ) 
          IwAssert.Fails();

        // Normal Check
        IwVector3d tVec2 = aPolygonPoints[1] - aPolygonPoints[0];
        // The cross product of two consecutive edges gives the winding direction of the triangle.
        // A negative dot product with the first normal means the points wind against the supplied
        // normal.
        IwVector3d tVec3 = aPolygonPoints[2] - aPolygonPoints[1];
        if(( tVec2 * tVec3 ).Dot( aPolygonNormals[ 0 ] ) < -1.0e-6 )
        { 
          // Flipped point ordering... 
          IwAssert.Message( "Facet normals farther than 1df from cross product of points." );
        }
        // The facet is written even when the winding check fails; the check only reports it.
        OutputFacet( aPolygonPoints[0], aPolygonPoints[1], aPolygonPoints[2],
          aPolygonNormals[0], aPolygonNormals[1], aPolygonNormals[2] );
      }

      if( lPolygonType == 1 )  // Quadrilateral
      {
        if( lNumPoints != 4 ) 
          IwAssert.Fails();

        StringBuilder output = new StringBuilder();

        output.Clear();
        // Quads are written as a text block rather than as STL facets, with the normals first,
        // then the points, then an empty uv section.
        output.AppendFormat("quad\n{{");
        m_dataBase.ABWriteStringNatural( output.ToString() );

        for( int i=0; i<4; ++i )
        {
          output.Clear();
          output.AppendFormat(IwUtil.CreateString("St: (%lf %lf %lf)\n"), aPolygonNormals[i].x, aPolygonNormals[i].y, aPolygonNormals[i].z);
          m_dataBase.ABWriteStringNatural( output.ToString() );
        }

        output.Clear();
        output.AppendFormat("Pt:\n");
        m_dataBase.ABWriteStringNatural( output.ToString() );

        for( int i=0; i<4; ++i )
        {
          output.Clear();
          output.AppendFormat(IwUtil.CreateString("s_xyz: (%lf %lf %lf)\n"), aPolygonPoints[i].x, aPolygonPoints[i].y, aPolygonPoints[i].z);
          m_dataBase.ABWriteStringNatural( output.ToString() );
        }

        output.Clear();
        output.AppendFormat("uv:\n");
        m_dataBase.ABWriteStringNatural( output.ToString() );

        output.Clear();
        output.AppendFormat("}}\n");
        m_dataBase.ABWriteStringNatural( output.ToString() );
      }

      if( lPolygonType == 2 )  // Solid Mesh Triangles (flat arrays)
      {
        IwAssert.Fails();  // Currently unsupported
      }

      if( lPolygonType == 3 )  // Triangle fan, create multiple facet calls
      {
        // A fan shares point 0. For n points it writes n-2 facets (0, i-1, i); with fewer than 3
        // points it writes nothing.
        for (int i = 2; i < lNumPoints; i++)
        {
          OutputFacet( aPolygonPoints[0], aPolygonPoints[i-1], aPolygonPoints[i],
            aPolygonNormals[0], aPolygonNormals[i-1], aPolygonNormals[i]);
        }
      }

      if( lPolygonType == 4 )  // Triangle strip, create multiple facet calls
      {
        for (int i = 2; i < lNumPoints; i++)
        {
          // On odd steps the last two points are swapped so every triangle keeps the same winding.
          // For 5 points the facets are (0,1,2), (1,3,2) and (2,3,4).
          if( (i % 2) == 0 )
          {
            OutputFacet( aPolygonPoints[i-2], aPolygonPoints[i-1], aPolygonPoints[i],
              aPolygonNormals[i-2], aPolygonNormals[i-1], aPolygonNormals[i] );
          }
          else
          {
            OutputFacet( aPolygonPoints[i-2], aPolygonPoints[i], aPolygonPoints[i-1],
              aPolygonNormals[i-2], aPolygonNormals[i], aPolygonNormals[i-1] );
          }
        }
      }
    }
    
    /// <summary>
    /// Writes the closing end solid line.
    /// </summary>
    public override void CompletedPolygonOutput()
    {
      // The closing endsolid is written before the base completes, so it matches the last solid
      // that was opened.
      StringBuilder output = new StringBuilder();
      output.AppendFormat(IwUtil.CreateString("endsolid %d\n"), m_currentColor);
      m_dataBase.ABWriteStringNatural( output.ToString() );
      base.CompletedPolygonOutput();
    }

    /// <summary>
    /// Writes one STL facet. Its normal is the unitized sum of the three vertex normals; the
    /// points are written in the order given.
    /// </summary>
    private void OutputFacet( IwVector3d p0, IwVector3d p1, IwVector3d p2,
      IwVector3d n0, IwVector3d n1, IwVector3d n2 )
    {
      IwVector3d normal = n0 + n1 + n2;
      if( normal.Length() > 1.0e-12 )
        normal.Unitize();

      StringBuilder output = new StringBuilder();
      output.AppendFormat(IwUtil.CreateString("facet normal %f %f %f\n  outer loop\n"), normal.x, normal.y, normal.z);
      foreach( IwVector3d p in new[] { p0, p1, p2 } )
        output.AppendFormat(IwUtil.CreateString("    vertex %f %f %f\n"), p.x, p.y, p.z);
      output.Append("  endloop\nendfacet\n");
      m_dataBase.ABWriteStringNatural( output.ToString() );
      m_lPolygonsOutputCount++;
    }
  } // class IwStlSolidPolygonOutput
}  // namespace Teltazo.SolidsSharp.BrepOperations
