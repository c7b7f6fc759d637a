/*
 * Reads and writes a region's shell range and void flag to a database stream, as ASCII text tokens
 * or binary values depending on the file type. The writer and both readers first handle the flag
 * bits and user indices held by IwTopologyData, then the three region fields, then indexed
 * attributes when the version is above 30.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Teltazo.SolidsSharp.Brep {
  internal class IwRegionData : IwTopologyData
  {
    /// <summary>
    /// m_startShell and m_numShells hold a range of shells as a start and a count; both are written
    /// count first.
    /// </summary>
    internal int m_startShell;
    internal int m_numShells;
    internal bool m_isVoidFlag;

    /// <summary>
    /// The database methods below never write or read this reference.
    /// </summary>
    internal IwRegion m_region;

    internal IwRegionData()
      : base()
    {
      m_startShell = 0;
      m_numShells = 0;
      m_isVoidFlag = false;
      m_region = null;
    }

    internal override void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
      base.WriteToDB(lDBVersionNumber, dataBase);

      // ASCII writes all three fields on one line, with the void flag as 1 or 0, so a void region
      // with 2 shells starting at 5 gives "2 5 1".
      if (dataBase.FileType == IwFileType.ASCIIFileType)
      {
        StreamWriter outStreamPtr = dataBase.OutStreamPtr;
        IwAssert.NotNull(outStreamPtr);

        int localIsVoidFlag = 0;
        if (m_isVoidFlag)
          localIsVoidFlag = 1;

        try
        {
          outStreamPtr.WriteLine("{0} {1} {2}", m_numShells, m_startShell, localIsVoidFlag);
        }
        catch
        {
          IwAssert.Fails();
        }
      }
      else
      {
        dataBase.WriteInt(m_numShells);
        dataBase.WriteInt(m_startShell);
        dataBase.WriteBoolean(m_isVoidFlag);
      }

      // Attributes are written only for versions above 30, which matches the check in both
      // readers.
      if (lDBVersionNumber > 30)
        IwAttribute.WriteIndexedAttributesToDB(m_attributes, dataBase);
    }

    internal void ReadFromDBSMS(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
      if (dataBase.FileType == IwFileType.ASCIIFileType)
      {
        // In ASCII this reader reads and drops one leading token before the base fields, whereas
        // ReadFromDB drops it after them.
        Convert.ToInt32(dataBase.ReadNextTextToken());
        base.ReadFromDBSMS(lDBVersionNumber, dataBase);

        m_numShells = Convert.ToInt32(dataBase.ReadNextTextToken());
        m_startShell = Convert.ToInt32(dataBase.ReadNextTextToken());

        int localIsVoidFlag = Convert.ToInt32(dataBase.ReadNextTextToken());

        // Only a token of exactly 1 sets the void flag; 0 or any other number clears it.
        if (localIsVoidFlag == 1)
          m_isVoidFlag = true;
        else
          m_isVoidFlag = false;
      }
      else
      {
        base.ReadFromDBSMS(lDBVersionNumber, dataBase);
        dataBase.ReadInt(out m_numShells);
        dataBase.ReadInt(out m_startShell);
        dataBase.ReadBoolean(out m_isVoidFlag);
      }

      if (lDBVersionNumber > 30)
        IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
    }

    internal void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO dataBase)
    {
      base.ReadFromDB(lDBVersionNumber, dataBase);

      if (dataBase.FileType == IwFileType.ASCIIFileType)
      {
        Convert.ToInt32(dataBase.ReadNextTextToken());

        m_numShells = Convert.ToInt32(dataBase.ReadNextTextToken());
        m_startShell = Convert.ToInt32(dataBase.ReadNextTextToken());

        int localIsVoidFlag = Convert.ToInt32(dataBase.ReadNextTextToken());

        if (localIsVoidFlag == 1)
          m_isVoidFlag = true;
        else
          m_isVoidFlag = false;
      }
      else
      {
        dataBase.ReadInt(out m_numShells);
        dataBase.ReadInt(out m_startShell);
        dataBase.ReadBoolean(out m_isVoidFlag);
      }

      if (lDBVersionNumber > 30)
        IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out m_attributes, dataBase);
    }
  }
}
