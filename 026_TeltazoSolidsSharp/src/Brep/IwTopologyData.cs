/*
 * Holds the flag bits and two user indices that region and shell records save ahead of their own
 * fields, and reads or writes them in ASCII or binary form. WriteToDB and ReadFromDB handle them
 * only for versions above 31, while ReadFromDBSMS accepts versions from 30 on. For older versions
 * both readers reset the fields to NoBits and zero.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Teltazo.SolidsSharp.Brep {
  // Flags and user indices shared by the topology data classes, with their database io
  internal class IwTopologyData : IwAttributeData
  { 

    /// <summary>
    /// The flags are stored and read back as a plain int through casts.
    /// </summary>
    internal ListNodeBitFlags m_flags;
    internal int m_userIndex1, m_userIndex2;

    // constructor
    internal IwTopologyData()
    {
      m_flags = ListNodeBitFlags.NoBits;
      m_userIndex1 = m_userIndex2 = 0;
    }
    
    // database io
    internal virtual void WriteToDB(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
        // The ASCII form uses Write rather than WriteLine and ends with a space, so a subclass's
        // line continues it: flags 4 and indices 2 and 7, followed by a region line, give "4 2 7 3
        // 0 1".
        if (lDBVersionNumber > 31)
            if (dataBase.FileType == IwFileType.ASCIIFileType)
                dataBase.OutStreamPtr.Write("{0} {1} {2} ", (int)m_flags, m_userIndex1, m_userIndex2);
            else
            {
                dataBase.WriteInt((int)m_flags);
                dataBase.WriteInt(m_userIndex1);
                dataBase.WriteInt(m_userIndex2);
            }        
    }
    internal virtual void ReadFromDBSMS(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
        // The threshold here is 30 inclusive, unlike the check above 31 in WriteToDB and
        // ReadFromDB.
        if (lDBVersionNumber >= 30)
        {
            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
              // Parse or read errors are caught and reported through IwAssert.Fails, and any
              // fields already read keep their new values.
              try
              {
                m_flags = (ListNodeBitFlags)Convert.ToInt32(dataBase.ReadNextTextToken());

                m_userIndex1 = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_userIndex2 = Convert.ToInt32(dataBase.ReadNextTextToken());
              }
              catch
              {
                IwAssert.Fails();
              }
            }
            else
            {
              try
              {
                dataBase.ReadInt(out int buffer);
                m_flags = (ListNodeBitFlags)buffer;
                dataBase.ReadInt(out m_userIndex1);
                dataBase.ReadInt(out m_userIndex2);
              }
              catch
              {
                IwAssert.Fails();
              }
            }
        }
        else
        {
            // For older versions nothing is consumed from the stream and the fields return to
            // their defaults.
            m_flags = ListNodeBitFlags.NoBits;
            m_userIndex1 = m_userIndex2 = 0;
        }
    }
    internal virtual void ReadFromDB(int lDBVersionNumber, IwDatabaseIO dataBase)
    {
        // The first else below pairs with the file type test and the last one with this version
        // test.
        if (lDBVersionNumber > 31)
            if (dataBase.FileType == IwFileType.ASCIIFileType)
            {
              try
              {
                m_flags = (ListNodeBitFlags)Convert.ToInt32(dataBase.ReadNextTextToken());

                m_userIndex1 = Convert.ToInt32(dataBase.ReadNextTextToken());
                m_userIndex2 = Convert.ToInt32(dataBase.ReadNextTextToken());
              }
              catch
              {
                IwAssert.Fails();
              }
            }
            else
            {
              try
              {
                dataBase.ReadInt(out int buffer);
                m_flags = (ListNodeBitFlags)buffer;
                dataBase.ReadInt( out m_userIndex1);
                dataBase.ReadInt(out m_userIndex2);
              }
              catch
              {
                IwAssert.Fails();
              }
            }
        else
        {
            m_flags = ListNodeBitFlags.NoBits;
            m_userIndex1 = m_userIndex2 = 0;
        }
    }
  }
}
