/*
 * Reads and writes one shell record whose layout depends on m_shellType. Type 0 (loop) carries an
 * orientation, a faceuse count and a faceuse start, type 1 (wire) an edge index, and type 2
 * (isolated vertex) a vertex index. The writer and the two readers follow the same sequence as
 * IwRegionData: base topology fields, then the type-dependent fields in ASCII or binary form, then
 * indexed attributes for versions above 30. Each reader must use the writer's field order for the
 * file type, and that order differs between ASCII and binary.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Teltazo.SolidsSharp.Brep {
  internal class IwShellData : IwTopologyData
  {

    /// <summary>
    /// This value selects which of the following fields are stored; only types 0, 1 and 2 have
    /// fields of their own.
    /// </summary>
    internal int m_shellType;
    internal bool m_orientation;
    internal int m_vertex;
    internal int m_edge;
    internal int m_faceuseStart;
    internal int m_numFaceuses;

    /// <summary>
    /// The database methods never touch these; the constructor only clears them.
    /// </summary>
    internal IwShell m_shell1;
    internal IwShell m_shell2;

    internal IwShellData()
      : base()
    {
      m_shell1 = null;
      m_shell2 = null;
    }

    internal override void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
      base.WriteToDB(lDBVersionNumber, dataBase);

      if (dataBase.FileType == IwFileType.ASCIIFileType)
      {
        StreamWriter fp = dataBase.OutStreamPtr;
        int localOrientation = 0;
        if (m_orientation)
          localOrientation = 1;

        try
        {
          // ASCII puts the type first and the orientation second, so a loop with orientation true
          // and 6 faceuses starting at 12 writes "0 1 6 12".
          switch(m_shellType)
          {
            case 0:   // loop
              fp.WriteLine("{0} {1} {2} {3}", m_shellType, localOrientation, m_numFaceuses, m_faceuseStart);
              break;
            case 1:   // wire
              fp.WriteLine("{0} {1}", m_shellType, m_edge);
              break;
            case 2:   // isolated vertex
              fp.WriteLine("{0} {1}", m_shellType, m_vertex);
              break;
            // Any other type writes no line, so the record holds only the base fields and the
            // attributes.
            default:
              break;
          }
        }
        catch
        {
          IwAssert.Fails();
        }
      }
      else
      {
        // The binary order differs from ASCII: for a loop, the orientation comes last, after the
        // count and the start.
        switch(m_shellType)
        {
          case 0:   // loop
            dataBase.WriteInt(m_shellType);
            dataBase.WriteInt(m_numFaceuses);
            dataBase.WriteInt(m_faceuseStart);
            dataBase.WriteBoolean(m_orientation);
            break;
          case 1:   // wire
            dataBase.WriteInt(m_shellType);
            dataBase.WriteInt(m_edge);
            break;
          case 2:   // isolated vertex
            dataBase.WriteInt(m_shellType);
            dataBase.WriteInt(m_vertex);
            break;
          default:
            break;
        }
      }
      if (lDBVersionNumber > 30)
        IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
    }

    internal void ReadFromDBSMS(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
      if (dataBase.FileType == IwFileType.ASCIIFileType)
      {
        // One token is read and dropped before the base fields are parsed.
        Convert.ToInt32(dataBase.ReadNextTextToken());
        base.ReadFromDBSMS(lDBVersionNumber, dataBase);

        m_shellType = Convert.ToInt32(dataBase.ReadNextTextToken());
        // The type token decides how many more tokens are consumed: three for a loop, one for a
        // wire or a vertex, and none otherwise.
        switch (m_shellType)
        {
          case 0:   // loop
            // Any value other than 1 leaves the orientation false.
            int orientation = Convert.ToInt32(dataBase.ReadNextTextToken());
            if (orientation == 1)
              m_orientation = true;
            else
              m_orientation = false;
            m_numFaceuses = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_faceuseStart = Convert.ToInt32(dataBase.ReadNextTextToken());
            break;

          case 1:   // wire
            m_edge = Convert.ToInt32(dataBase.ReadNextTextToken());
            break;

          case 2:   // isolated vertex
            m_vertex = Convert.ToInt32(dataBase.ReadNextTextToken());
            break;

          default:
            break;
        }
      }
      else
      {
        base.ReadFromDBSMS(lDBVersionNumber, dataBase);
        // Binary loop fields are read as count, start, orientation, which is the order WriteToDB
        // uses for binary.
        dataBase.ReadInt(out m_shellType);

        switch(m_shellType)
        {
          case 0:   // loop
            dataBase.ReadInt(out m_numFaceuses);
            dataBase.ReadInt(out m_faceuseStart);
            dataBase.ReadBoolean(out m_orientation);

            break;
          case 1:   // wire
            dataBase.ReadInt(out m_edge);
            break;

          case 2:   // isolated vertex
            dataBase.ReadInt(out m_vertex);
            break;
          default:
            break;
        }
      }

      if (lDBVersionNumber > 30)
        IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
    }

    internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
      base.ReadFromDB(lDBVersionNumber, dataBase);

      if (dataBase.FileType == IwFileType.ASCIIFileType)
      {
        // As in IwRegionData.ReadFromDB, one token is read and dropped after the base fields and
        // before the shell type.
        Convert.ToInt32(dataBase.ReadNextTextToken());

        m_shellType = Convert.ToInt32(dataBase.ReadNextTextToken());
        switch (m_shellType)
        {
          case 0:   // loop
            int orientation = Convert.ToInt32(dataBase.ReadNextTextToken());
            if (orientation == 1)
              m_orientation = true;
            else
              m_orientation = false;
            m_numFaceuses = Convert.ToInt32(dataBase.ReadNextTextToken());
            m_faceuseStart = Convert.ToInt32(dataBase.ReadNextTextToken());
            break;

          case 1:   // wire
            m_edge = Convert.ToInt32(dataBase.ReadNextTextToken());
            break;

          case 2:   // isolated vertex
            m_vertex = Convert.ToInt32(dataBase.ReadNextTextToken());
            break;

          default:
            break;
        }
      }
      else
      {
        // This uses the same per-type binary layout as ReadFromDBSMS; only the base read differs,
        // with its version threshold above 31 instead of from 30.
        dataBase.ReadInt(out m_shellType);

        switch (m_shellType)
        {
          case 0:   // loop
            dataBase.ReadInt(out m_numFaceuses);
            dataBase.ReadInt(out m_faceuseStart);
            dataBase.ReadBoolean(out m_orientation);

            break;
          case 1:   // wire
            dataBase.ReadInt(out m_edge);
            break;

          case 2:   // isolated vertex
            dataBase.ReadInt(out m_vertex);
            break;
          default:
            break;
        }
      }
      if (lDBVersionNumber > 30)
        IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
    }
  }
}
