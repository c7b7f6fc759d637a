/*
 * Writes polygon data as ASCII DXF text through a plain-text database stream that the constructor
 * opens. Each private writer emits a fixed run of DXF group-code and value lines, one line per
 * write call, for a POLYLINE header, coordinate VERTEX entries, face VERTEX entries with three or
 * four indices, and the SEQEND/ENDSEC/EOF trailer. All writers share m_dataBase, so they work only
 * after the constructor has succeeded. The entities nest, so callers must invoke the writers in
 * order: header, vertices, faces, then end of file.
 */
namespace Teltazo.SolidsSharp.BrepOperations
{
  using System.Text;
  using Teltazo.SolidsSharp.Core;
  using Teltazo.SolidsSharp.Surface;

  /// <summary>IwPolygonDXFOutput class
  /// This class provides format-specific output for DXF file output.</summary>
  /// \ingroup topology
  public class IwPolygonDXFOutput : IwFileBasedPolyOutput 
  {				// class IwPolygonDXFOutput
    // The current layer number
    private int m_iLayer;

    /// <summary> Constructor for DXF ASCII output file</summary>
    public IwPolygonDXFOutput( 
      string                            cOutputFileName,
      IwFileType                        eType,
      int                               lMode, 
      out bool                          rbFailure )
      :  base( cOutputFileName, eType, true, out rbFailure )
    {
      // The mode argument is stored as the layer number as given, with no range check.
      m_iLayer = lMode;
      m_eFileType = eType;
    
      rbFailure = false;

      m_eFileType = eType;
      // Replaces the database set up by the base constructor with one flagged for plain-text
      // writing, so every later write goes to this stream.
      m_dataBase = new IwDatabaseIO( cOutputFileName,
                                     eType,
                                     IwIOType.WriteToDatabase, true ) { WritesPlainText = true };

      // This class writes only triangle-mesh output, whatever the file type.
      m_eOutputType = IwPolygonOutputType.TriangleMesh;

      rbFailure = false;
      // On failure the constructor returns with rbFailure set to true; callers must check it
      // before using any writer, because each writer writes to m_dataBase without checking it.
      if (!m_dataBase.IsValidAndReadyForWriting())
      {
        rbFailure = true;
        return;
      }
    }

    /// <summary> "POINT" </summary>
    private void OutputDXFPointKeyword()
    {
      // Group code 0 introduces an entity, and its name goes on the following line; every writer
      // in this class uses this code/value pairing.
      StringBuilder cPCxData = new StringBuilder( );
      
      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      // The builder is cleared after each write so that the next line does not carry over earlier
      // text.
      cPCxData.Clear();

      cPCxData.Append( "POINT" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
    }

    /// <summary> "LINE" </summary>
    private void OutputDXFLineKeyword()
    {
      StringBuilder cPCxData = new StringBuilder( );

      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "LINE" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );

      cPCxData.Clear();
      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );

      cPCxData.Clear();
      cPCxData.Append( "SEQEND" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
    }

    /// <summary> "POLYLINE" </summary>
    private void OutputDXFPolyLineKeyword(
      int           iFirstValue,
      int           iSecondValue )
    {
      // Writes the header that opens a vertex sequence; the two arguments go out unchanged as the
      // values of codes 66 and 70.
      StringBuilder cPCxData = new StringBuilder( );
      
      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );

      cPCxData.Clear();
      cPCxData.Append( "POLYLINE\n" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      // Writes a nested "  0"/"POINT" pair immediately after the POLYLINE name and before its
      // layer code.
      OutputDXFPointKeyword();

      // Group code 8 names the layer, and the value written here is the literal "0".
      cPCxData.Append( "  8" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( " 66" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      // An integer with the default format is written with no padding, so 1 becomes "1".
      cPCxData.AppendFormat( "{0}", iFirstValue );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( " 70" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.AppendFormat( "{0}", iSecondValue );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();
    }

    /// <summary> "VERTEX" with coordinates </summary>
    private void OutputDXFPointCoordinates( 
      double        dXCoord,
      double        dYCoord,
      double        dZCoord )
    {
      // Writes one VERTEX entity with its position, using DXF codes 10, 20 and 30 for X, Y and Z
      // in that order.
      StringBuilder cPCxData = new StringBuilder( );

      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "VERTEX" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      OutputDXFPointKeyword();

      // Each coordinate line follows its group code directly, because a reader pairs every value
      // with the code on the line before it.
      cPCxData.Append( " 10" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      // F8 gives eight decimal places, so 1.5 is written as "1.50000000"; AppendFormat without a
      // provider uses the current culture's decimal separator.
      cPCxData.AppendFormat( "{0:F8}", dXCoord );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( " 20" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.AppendFormat( "{0:F8}", dYCoord );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( " 30" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.AppendFormat( "{0:F8}", dZCoord );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      // Each vertex is placed on layer "0" after its coordinates.
      cPCxData.Append( "  8" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();
    }

    /// <summary> "VERTEX" with three face indices </summary>
    private void OutputDXFFaceVertex(
      int           iFirstIndex,
      int           iSecondIndex,
      int           iThirdIndex )
    {
      // Writes a face VERTEX: its position codes are written with the value 0, then codes 71 and
      // 72 carry the face's vertex indices as given, with no bounds check.
      StringBuilder cPCxData = new StringBuilder( );

      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "VERTEX" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      OutputDXFPointKeyword();

      // The position codes 10, 20 and 30 each get the value "  0", so the face entry has zero
      // coordinates.
      cPCxData.Append( " 10" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( " 20" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( " 30" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "  8" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "     1\n" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      // Code 66 gets the first index and code 70 the second, so their order here sets how a reader
      // sees the face.
      cPCxData.Append( " 66" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.AppendFormat( "{0}", iFirstIndex );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( " 70" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.AppendFormat( "{0}", iSecondIndex );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      // Code 71 follows 70 so that the third index comes after the first two.
      cPCxData.Append( " 71" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.AppendFormat( "{0}", iThirdIndex );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();
    }

    /// <summary> "VERTEX" with four face indices </summary>
    private void OutputDXFFaceVertex(
      int           iFirstIndex,
      int           iSecondIndex,
      int           iThirdIndex,
      int           iFourthIndex )
    {
      // Writes the full three-index entry first so that code 72 follows code 71 and stays inside
      // the same VERTEX entity.
      OutputDXFFaceVertex( iFirstIndex, iSecondIndex, iThirdIndex );

      StringBuilder cPCxData = new StringBuilder( );

      // The fourth index is added as one more code/value pair, which makes a four-sided face.
      cPCxData.Append( " 72" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.AppendFormat( "{0}", iFourthIndex );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();
    }

    /// <summary> End of sequence, section and file </summary>
    private void OutputDXFEndOfFile()
    {
      // Writes the trailer in nesting order: SEQEND closes the vertex sequence, ENDSEC closes the
      // section, and EOF ends the file; no writer should run after this one.
      StringBuilder cPCxData = new StringBuilder( );

      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "SEQEND" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      // ENDSEC must follow SEQEND, because the sequence is nested inside the section.
      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "ENDSEC" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      // EOF is the final code/value pair, so nothing written after it is read as part of the
      // drawing.
      cPCxData.Append( "  0" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();

      cPCxData.Append( "EOF" );
      m_dataBase.ABWriteStringNatural( cPCxData.ToString() );
      cPCxData.Clear();
    }
  };				// class IwPolygonDXFOutput
} // namespace Teltazo.SolidsSharp.BrepOperations
