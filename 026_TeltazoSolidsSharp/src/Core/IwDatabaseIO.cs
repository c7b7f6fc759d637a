using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// The stream that SolidsSharp objects are written to and read from. A binary database holds
	/// little-endian values on <see cref="BinaryStream"/>; a text (ASCII) database writes through
	/// <see cref="OutStreamPtr"/> and reads whitespace-separated tokens and lines through
	/// <see cref="InStreamPtr"/>. The typed Read/Write members work on either kind: in a text
	/// database each value is one token on its own line. Write and read calls must come in the
	/// same order for the data to read back.
	/// </summary>
	public class IwDatabaseIO : IDisposable
	{
		#region private_class_members
		/// <summary>
		/// Written by <see cref="SavePosition"/> and checked by <see cref="ValidatePosition"/>.
		/// </summary>
		private const int m_lPositionMarker = 0x534F5049;
		private const string m_sPositionToken = "@IwPosition";
		private readonly IwFileType m_eFileType;
		private readonly IwIOType m_eIOType;
		private readonly string m_sFileName;
		private readonly bool m_bOwnsStreams;
		private Stream m_pBinaryStream;
		private StreamWriter m_pOutStream;
		private StreamReader m_pInStream;
		private readonly byte[] m_aBuffer = new byte[16];
		private bool m_bDisposed;
		#endregion private_class_members

		#region constructors
		/// <summary>
		/// A binary database on a stream the caller owns (read and write both work on it; the
		/// IO type only names the intent). The stream is left open by <see cref="Dispose()"/>.
		/// </summary>
		public IwDatabaseIO(IwIOType eIOType, Stream stream)
		{
			m_eIOType = eIOType;
			m_eFileType = IwFileType.BinaryFileType;
			m_pBinaryStream = stream ?? throw new ArgumentNullException(nameof(stream));
		}

		/// <summary>
		/// A text database writing to a writer the caller owns.
		/// </summary>
		public IwDatabaseIO(StreamWriter writer)
		{
			m_eIOType = IwIOType.WriteToDatabase;
			m_eFileType = IwFileType.ASCIIFileType;
			m_pOutStream = writer ?? throw new ArgumentNullException(nameof(writer));
		}

		/// <summary>
		/// Opens a file. Writing creates the file when bCreateNewFile is true and appends to it
		/// otherwise; reading ignores bCreateNewFile. The file is closed by <see cref="CloseFile"/>
		/// or <see cref="Dispose()"/>.
		/// </summary>
		public IwDatabaseIO(string sFileName, IwFileType eFileType, IwIOType eIOType, bool bCreateNewFile)
		{
			if (eFileType == IwFileType.NullFileType)
				throw new ArgumentException("A database file needs a file type.", nameof(eFileType));
			m_sFileName = sFileName;
			m_eFileType = eFileType;
			m_eIOType = eIOType;
			m_bOwnsStreams = true;
			bool writing = eIOType == IwIOType.WriteToDatabase;
			FileStream file = writing
				? new FileStream(sFileName, bCreateNewFile ? FileMode.Create : FileMode.Append, FileAccess.Write)
				: new FileStream(sFileName, FileMode.Open, FileAccess.Read);
			if (eFileType == IwFileType.BinaryFileType)
				m_pBinaryStream = file;
			else if (writing)
				// Some writers never close the database, so every write reaches the file at once.
				m_pOutStream = new StreamWriter(file) { AutoFlush = true };
			else
				m_pInStream = new StreamReader(file);
		}
		#endregion constructors

		#region public_properties
		/// <summary>
		/// Binary or ASCII; NullFileType once the database has been closed.
		/// </summary>
		public IwFileType FileType
		{
			get
			{
				if (m_pBinaryStream == null && m_pOutStream == null && m_pInStream == null)
					return IwFileType.NullFileType;
				return m_eFileType;
			}
		}

		public IwIOType IOType { get { return m_eIOType; } }

		/// <summary>
		/// The file name given to the file constructor, else null.
		/// </summary>
		public string FileName { get { return m_sFileName; } }

		/// <summary>
		/// The text writer of an ASCII database being written.
		/// </summary>
		public StreamWriter OutStreamPtr { get { return m_pOutStream; } }

		/// <summary>
		/// Set for a plain text file written through the database (polygon file outputs): the
		/// strings given to ABWriteStringNatural are then written as they are, with no length
		/// before them and no line end after them.
		/// </summary>
		public bool WritesPlainText { get; set; }

		/// <summary>
		/// The text reader of an ASCII database being read.
		/// </summary>
		public StreamReader InStreamPtr { get { return m_pInStream; } }

		/// <summary>
		/// The stream of a binary database. It can be swapped (a section of the stream, or null
		/// to detach the caller's stream before disposing).
		/// </summary>
		public Stream BinaryStream
		{
			get { return m_pBinaryStream; }
			set { m_pBinaryStream = value; }
		}

		/// <summary>
		/// The object that objects being read are constructed under (their parent), or null.
		/// </summary>
		public object BackPointer { get; set; }

		/// <summary>
		/// The persisted contracts objects are written with; null for the plain object layout.
		/// </summary>
		public PersistedContractRegistry SchemaRegistry { get; set; }

		/// <summary>
		/// Index of every attribute already written to this database.
		/// </summary>
		public Dictionary<IwAttribute, int> AttributeIndexDictionary { get; set; } = new Dictionary<IwAttribute, int>();

		/// <summary>
		/// When set, position checks and object reads are logged here.
		/// </summary>
		public StreamWriter DebugStreamOut { get; set; }

		private bool IsText { get { return m_eFileType == IwFileType.ASCIIFileType; } }
		#endregion public_properties

		#region open_close
		/// <summary>
		/// True when the database has somewhere to write to.
		/// </summary>
		public bool IsValidAndReadyForWriting()
		{
			if (IsText)
				return m_pOutStream != null && m_pOutStream.BaseStream != null && m_pOutStream.BaseStream.CanWrite;
			return m_pBinaryStream != null && m_pBinaryStream.CanWrite;
		}

		/// <summary>
		/// Flushes what was written and closes the streams this database opened; streams the
		/// caller passed in are flushed and left open.
		/// </summary>
		public void CloseFile()
		{
			if (m_pOutStream != null && m_pOutStream.BaseStream != null)
				m_pOutStream.Flush();
			if (m_pBinaryStream != null && m_pBinaryStream.CanWrite)
				m_pBinaryStream.Flush();
			if (m_bOwnsStreams)
			{
				m_pOutStream?.Dispose();
				m_pInStream?.Dispose();
				m_pBinaryStream?.Dispose();
			}
			m_pOutStream = null;
			m_pInStream = null;
			m_pBinaryStream = null;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (m_bDisposed)
				return;
			m_bDisposed = true;
			if (disposing)
				CloseFile();
		}
		#endregion open_close

		#region position_checks
		/// <summary>
		/// Writes a marker that <see cref="ValidatePosition"/> checks at the same point of the
		/// read, so a reader that took more or fewer values than were written fails there.
		/// </summary>
		public void SavePosition()
		{
			if (IsText)
				m_pOutStream.WriteLine(m_sPositionToken);
			else
				WriteInt(m_lPositionMarker);
		}

		public void ValidatePosition()
		{
			bool valid;
			if (IsText)
				valid = ReadNextTextToken() == m_sPositionToken;
			else
			{
				ReadInt(out int marker);
				valid = marker == m_lPositionMarker;
			}
			if (!valid)
				throw new InvalidDataException("The database is not at the position the writer saved.");
		}

		/// <summary>
		/// Logs the current position of the binary stream to <see cref="DebugStreamOut"/>.
		/// </summary>
		public void DebugWritePosition()
		{
			if (DebugStreamOut != null && m_pBinaryStream != null && m_pBinaryStream.CanSeek)
				DebugStreamOut.WriteLine("IwDatabaseIO position {0}", m_pBinaryStream.Position);
		}

		/// <summary>
		/// Called when an object has been read completely; logs it to <see cref="DebugStreamOut"/>.
		/// </summary>
		public void EndReadObject(object readObject, object topObject)
		{
			if (DebugStreamOut != null)
				DebugStreamOut.WriteLine("IwDatabaseIO read {0}{1}", readObject?.GetType().Name,
					topObject == null ? "" : " in " + topObject.GetType().Name);
		}
		#endregion position_checks

		#region text
		/// <summary>
		/// The next whitespace-separated token of a text database, leaving the character after it
		/// unread. A lone "#" (written before values as a marker) is skipped.
		/// </summary>
		public string ReadNextTextToken()
		{
			StreamReader reader = m_pInStream ?? throw new InvalidOperationException("The database is not open for text reading.");
			while (true)
			{
				int c;
				while ((c = reader.Peek()) >= 0 && char.IsWhiteSpace((char)c))
					reader.Read();
				if (c < 0)
					throw new EndOfStreamException("No more tokens in the database.");
				StringBuilder token = new StringBuilder();
				while ((c = reader.Peek()) >= 0 && !char.IsWhiteSpace((char)c))
					token.Append((char)reader.Read());
				if (token.Length != 1 || token[0] != '#')
					return token.ToString();
			}
		}

		/// <summary>
		/// The rest of the current line of a text database (without the line end), or null at the
		/// end of the data.
		/// </summary>
		public string ReadLine()
		{
			StreamReader reader = m_pInStream ?? throw new InvalidOperationException("The database is not open for text reading.");
			return reader.ReadLine();
		}

		private void WriteToken(string token)
		{
			StreamWriter writer = m_pOutStream ?? throw new InvalidOperationException("The database is not open for text writing.");
			writer.WriteLine(token);
		}

		private static string Text(double value)
		{
			return value.ToString("R", CultureInfo.InvariantCulture);
		}

		private double ReadTextDouble()
		{
			return double.Parse(ReadNextTextToken(), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		private long ReadTextLong()
		{
			return long.Parse(ReadNextTextToken(), NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		private bool ReadTextBoolean()
		{
			string token = ReadNextTextToken();
			if (token == "1") return true;
			if (token == "0") return false;
			return bool.Parse(token);
		}
		#endregion text

		#region binary_primitives
		private Stream Binary
		{
			get { return m_pBinaryStream ?? throw new InvalidOperationException("The database has no binary stream."); }
		}

		private Span<byte> Fill(int count)
		{
			Span<byte> span = m_aBuffer.AsSpan(0, count);
			Binary.ReadExactly(span);
			return span;
		}

		private void PutInt(int value) { BinaryPrimitives.WriteInt32LittleEndian(m_aBuffer, value); Binary.Write(m_aBuffer, 0, 4); }
		private void PutLong(long value) { BinaryPrimitives.WriteInt64LittleEndian(m_aBuffer, value); Binary.Write(m_aBuffer, 0, 8); }
		private void PutDouble(double value) { BinaryPrimitives.WriteDoubleLittleEndian(m_aBuffer, value); Binary.Write(m_aBuffer, 0, 8); }
		private int GetInt() { return BinaryPrimitives.ReadInt32LittleEndian(Fill(4)); }
		private long GetLong() { return BinaryPrimitives.ReadInt64LittleEndian(Fill(8)); }
		private double GetDouble() { return BinaryPrimitives.ReadDoubleLittleEndian(Fill(8)); }
		#endregion binary_primitives

		#region values
		public void WriteInt(int value)
		{
			if (IsText) WriteToken(value.ToString(CultureInfo.InvariantCulture));
			else PutInt(value);
		}

		public void ReadInt(out int value)
		{
			value = IsText ? checked((int)ReadTextLong()) : GetInt();
		}

		public void ReadInt2(out int value1, out int value2)
		{
			ReadInt(out value1); ReadInt(out value2);
		}

		public void ReadInt3(out int value1, out int value2, out int value3)
		{
			ReadInt(out value1); ReadInt(out value2); ReadInt(out value3);
		}

		public void ReadInt4(out int value1, out int value2, out int value3, out int value4)
		{
			ReadInt(out value1); ReadInt(out value2); ReadInt(out value3); ReadInt(out value4);
		}

		public void WriteLong(long value)
		{
			if (IsText) WriteToken(value.ToString(CultureInfo.InvariantCulture));
			else PutLong(value);
		}

		public void ReadLong(out long value)
		{
			value = IsText ? ReadTextLong() : GetLong();
		}

		public void WriteShort(short value)
		{
			if (IsText) WriteToken(value.ToString(CultureInfo.InvariantCulture));
			else { BinaryPrimitives.WriteInt16LittleEndian(m_aBuffer, value); Binary.Write(m_aBuffer, 0, 2); }
		}

		public void ReadShort(out short value)
		{
			value = IsText ? checked((short)ReadTextLong()) : BinaryPrimitives.ReadInt16LittleEndian(Fill(2));
		}

		public void WriteDouble(double value)
		{
			if (IsText) WriteToken(Text(value));
			else PutDouble(value);
		}

		public void ReadDouble(out double value)
		{
			value = IsText ? ReadTextDouble() : GetDouble();
		}

		public void WriteFloat(float value)
		{
			if (IsText) WriteToken(value.ToString("R", CultureInfo.InvariantCulture));
			else { BinaryPrimitives.WriteSingleLittleEndian(m_aBuffer, value); Binary.Write(m_aBuffer, 0, 4); }
		}

		public void ReadFloat(out float value)
		{
			value = IsText ? (float)ReadTextDouble() : BinaryPrimitives.ReadSingleLittleEndian(Fill(4));
		}

		/// <summary>
		/// Stored as an int (1 or 0).
		/// </summary>
		public void WriteBoolean(bool value)
		{
			WriteInt(value ? 1 : 0);
		}

		public void ReadBoolean(out bool value)
		{
			if (IsText) { value = ReadTextBoolean(); return; }
			ReadInt(out int stored);
			value = stored != 0;
		}

		public void WriteGuid(Guid value)
		{
			if (IsText) WriteToken(value.ToString("D"));
			else { value.TryWriteBytes(m_aBuffer); Binary.Write(m_aBuffer, 0, 16); }
		}

		public void ReadGuid(out Guid value)
		{
			value = IsText ? Guid.Parse(ReadNextTextToken()) : new Guid(Fill(16));
		}

		public void WriteIwVector2d(IwVector2d value)
		{
			WriteDouble(value.x); WriteDouble(value.y);
		}

		public void ReadIwVector2d(out IwVector2d value)
		{
			ReadDouble(out double x); ReadDouble(out double y);
			value = new IwVector2d(x, y);
		}

		public void WriteIwVector3d(IwVector3d value)
		{
			WriteDouble(value.x); WriteDouble(value.y); WriteDouble(value.z);
		}

		public void ReadIwVector3d(out IwVector3d value)
		{
			ReadDouble(out double x); ReadDouble(out double y); ReadDouble(out double z);
			value = new IwVector3d(x, y, z);
		}

		public void WriteIwVector3f(IwVector3f value)
		{
			WriteFloat(value.x); WriteFloat(value.y); WriteFloat(value.z);
		}

		public void ReadIwVector3f(out IwVector3f value)
		{
			value = new IwVector3f();
			ReadFloat(out value.x); ReadFloat(out value.y); ReadFloat(out value.z);
		}

		public void WriteIwVector4d(IwVector4d value)
		{
			WriteDouble(value.x); WriteDouble(value.y); WriteDouble(value.z); WriteDouble(value.w);
		}

		public void ReadIwVector4d(out IwVector4d value)
		{
			ReadDouble(out double x); ReadDouble(out double y); ReadDouble(out double z); ReadDouble(out double w);
			value = new IwVector4d(x, y, z, w);
		}

		/// <summary>
		/// Alpha, red, green and blue, one int each.
		/// </summary>
		public void WriteIwColor(IwColor value)
		{
			WriteInt(value.A); WriteInt(value.R); WriteInt(value.G); WriteInt(value.B);
		}

		public void ReadIwColor(out IwColor value)
		{
			ReadInt4(out int a, out int r, out int g, out int b);
			value = new IwColor(checked((byte)a), checked((byte)r), checked((byte)g), checked((byte)b));
		}
		#endregion values

		#region blocks
		public void WriteInts(int[] values, int count)
		{
			for (int i = 0; i < count; i++)
				WriteInt(values[i]);
		}

		public void ReadInts(int[] values, int count)
		{
			for (int i = 0; i < count; i++)
				ReadInt(out values[i]);
		}

		public void WriteDoubles(double[] values, int count)
		{
			for (int i = 0; i < count; i++)
				WriteDouble(values[i]);
		}

		public void ReadDoubles(double[] values, int count)
		{
			for (int i = 0; i < count; i++)
				ReadDouble(out values[i]);
		}

		/// <summary>
		/// Each character as a UTF-16 code unit (its number in a text database).
		/// </summary>
		public void WriteCharacters(char[] values, int count)
		{
			for (int i = 0; i < count; i++)
				WriteShort(unchecked((short)values[i]));
		}

		public void ReadCharacters(char[] values, int count)
		{
			for (int i = 0; i < count; i++)
			{
				ReadShort(out short value);
				values[i] = unchecked((char)value);
			}
		}
		#endregion blocks

		#region arrays
		/// <summary>
		/// An array is its count (-1 for null) and then its elements. Reading with bNullable
		/// false gives an empty array for a stored null.
		/// </summary>
		private void WriteArray<T>(IwTArray<T> values, Action<T> write)
		{
			WriteInt(values == null ? -1 : values.Size);
			if (values == null)
				return;
			for (int i = 0; i < values.Size; i++)
				write(values[i]);
		}

		private IwTArray<T> ReadArray<T>(bool bNullable, Func<T> read)
		{
			ReadInt(out int count);
			if (count < -1)
				throw new InvalidDataException("Invalid array size in the database.");
			if (count == -1)
				return bNullable ? null : new IwTArray<T>();
			IwTArray<T> values = new IwTArray<T>(Math.Max(count, 1));
			for (int i = 0; i < count; i++)
				values.Add(read());
			return values;
		}

		public void WriteIntArray(IwTArray<int> values) { WriteArray(values, WriteInt); }
		public IwTArray<int> ReadIntArray(bool bNullable = false) { return ReadArray(bNullable, () => { ReadInt(out int v); return v; }); }
		public void WriteBoolArray(IwTArray<bool> values) { WriteArray(values, WriteBoolean); }
		public IwTArray<bool> ReadBoolArray(bool bNullable = false) { return ReadArray(bNullable, () => { ReadBoolean(out bool v); return v; }); }
		public void WriteIwVector2dArray(IwTArray<IwVector2d> values) { WriteArray(values, WriteIwVector2d); }
		public IwTArray<IwVector2d> ReadIwVector2dArray(bool bNullable = false) { return ReadArray(bNullable, () => { ReadIwVector2d(out IwVector2d v); return v; }); }
		public void WriteIwVector3dArray(IwTArray<IwVector3d> values) { WriteArray(values, WriteIwVector3d); }
		public IwTArray<IwVector3d> ReadIwVector3dArray(bool bNullable = false) { return ReadArray(bNullable, () => { ReadIwVector3d(out IwVector3d v); return v; }); }
		public void WriteIwVector3fArray(IwTArray<IwVector3f> values) { WriteArray(values, WriteIwVector3f); }
		public IwTArray<IwVector3f> ReadIwVector3fArray(bool bNullable = false) { return ReadArray(bNullable, () => { ReadIwVector3f(out IwVector3f v); return v; }); }
		public void WriteStringArray(IwTArray<string> values) { WriteArray(values, ABWriteStringNatural); }
		public IwTArray<string> ReadStringArray(bool bNullable = false) { return ReadArray(bNullable, () => { ABReadString(out int _, out string v); return v; }); }
		#endregion arrays

		#region AB_values
		/// <summary>
		/// One byte (1 or 0) in a binary database.
		/// </summary>
		public void ABWriteBoolean(bool value)
		{
			if (IsText) WriteToken(value ? "1" : "0");
			else Binary.WriteByte(value ? (byte)1 : (byte)0);
		}

		public void ABReadBoolean(out bool value)
		{
			if (IsText) { value = ReadTextBoolean(); return; }
			byte stored = Fill(1)[0];
			if (stored > 1)
				throw new InvalidDataException("Invalid Boolean in the database.");
			value = stored == 1;
		}

		public void ABWriteInt(int value) { WriteInt(value); }
		public void ABReadInt(out int value) { ReadInt(out value); }
		public void ABWriteDouble(double value) { WriteDouble(value); }
		public void ABReadDouble(out double value) { ReadDouble(out value); }
		public void ABWriteVector2d(IwVector2d value) { WriteIwVector2d(value); }
		public void ABReadVector2d(out IwVector2d value) { ReadIwVector2d(out value); }
		public void ABWriteVector3d(IwVector3d value) { WriteIwVector3d(value); }
		public void ABReadVector3d(out IwVector3d value) { ReadIwVector3d(out value); }

		/// <summary>
		/// A string of lLength characters: the length (-1 for null) and then the characters as
		/// UTF-16 code units. A text database writes the length, one space and the characters
		/// on one line.
		/// </summary>
		public void ABWriteString(int lLength, string value)
		{
			if (value == null)
				lLength = -1;
			else if (lLength < 0 || lLength > value.Length)
				throw new ArgumentOutOfRangeException(nameof(lLength));
			if (IsText)
			{
				m_pOutStream.Write(lLength.ToString(CultureInfo.InvariantCulture));
				m_pOutStream.Write(' ');
				if (lLength > 0)
					m_pOutStream.Write(value.AsSpan(0, lLength));
				m_pOutStream.WriteLine();
				return;
			}
			PutInt(lLength);
			for (int i = 0; i < lLength; i++)
			{
				BinaryPrimitives.WriteUInt16LittleEndian(m_aBuffer, value[i]);
				Binary.Write(m_aBuffer, 0, 2);
			}
		}

		/// <summary>
		/// The whole string, as <see cref="ABWriteString"/> with its own length; in a plain text
		/// file (<see cref="WritesPlainText"/>) just its characters.
		/// </summary>
		public void ABWriteStringNatural(string value)
		{
			if (WritesPlainText && IsText)
			{
				m_pOutStream.Write(value);
				return;
			}
			ABWriteString(value == null ? -1 : value.Length, value);
		}

		public void ABReadString(out int lLength, out string value)
		{
			if (IsText)
			{
				lLength = checked((int)ReadTextLong());
				if (lLength < -1)
					throw new InvalidDataException("Invalid string length in the database.");
				// The one space between the length and the characters.
				m_pInStream.Read();
				if (lLength == -1)
				{
					value = null;
					m_pInStream.ReadLine();
					return;
				}
				char[] text = new char[lLength];
				m_pInStream.ReadBlock(text, 0, lLength);
				m_pInStream.ReadLine();
				value = new string(text);
				return;
			}
			lLength = GetInt();
			if (lLength == -1)
			{
				value = null;
				return;
			}
			if (lLength < 0 || (Binary.CanSeek && 2L * lLength > Binary.Length - Binary.Position))
				throw new InvalidDataException("Invalid string length in the database.");
			char[] chars = new char[lLength];
			for (int i = 0; i < lLength; i++)
				chars[i] = (char)BinaryPrimitives.ReadUInt16LittleEndian(Fill(2));
			value = new string(chars);
		}

		public void ABWriteExtent1d(IwExtent1d value)
		{
			WriteDouble(value.Min); WriteDouble(value.Max);
		}

		public void ABReadExtent1d(out IwExtent1d value)
		{
			ReadDouble(out double min); ReadDouble(out double max);
			value = new IwExtent1d(min, max);
		}

		public void ABWriteExtent2d(IwExtent2d value)
		{
			WriteIwVector2d(value.Min); WriteIwVector2d(value.Max);
		}

		public void ABReadExtent2d(out IwExtent2d value)
		{
			ReadIwVector2d(out IwVector2d min); ReadIwVector2d(out IwVector2d max);
			value = new IwExtent2d(min, max);
		}

		public void ABWriteExtent3d(IwExtent3d value)
		{
			WriteIwVector3d(value.Min); WriteIwVector3d(value.Max);
		}

		public void ABReadExtent3d(out IwExtent3d value)
		{
			ReadIwVector3d(out IwVector3d min); ReadIwVector3d(out IwVector3d max);
			value = new IwExtent3d(min, max);
		}

		/// <summary>
		/// Minimum, maximum, period and whether the interval is periodic.
		/// </summary>
		public void ABWritePeriodicExtent1d(IwPeriodicExtent1d value)
		{
			WriteDouble(value.Min); WriteDouble(value.Max); WriteDouble(value.Period);
			ABWriteBoolean(value.IsPeriodic);
		}

		public void ABReadPeriodicExtent1d(out IwPeriodicExtent1d value)
		{
			ReadDouble(out double min); ReadDouble(out double max); ReadDouble(out double period);
			ABReadBoolean(out bool periodic);
			value = periodic ? new IwPeriodicExtent1d(min, max, period) : new IwPeriodicExtent1d(min, max);
		}

		/// <summary>
		/// The U and then the V interval.
		/// </summary>
		public void ABWriteUVDomain(IwPeriodicUVDomain value)
		{
			ABWritePeriodicExtent1d(value.UInterval);
			ABWritePeriodicExtent1d(value.VInterval);
		}

		public void ABReadUVDoamin(out IwPeriodicUVDomain value)
		{
			ABReadPeriodicExtent1d(out IwPeriodicExtent1d u);
			ABReadPeriodicExtent1d(out IwPeriodicExtent1d v);
			value = new IwPeriodicUVDomain(u, v);
		}

		/// <summary>
		/// Origin, X axis and Y axis; reading rebuilds the right-handed frame from them.
		/// </summary>
		public void ABWriteAxis2Placement(IwAxis2Placement value)
		{
			WriteIwVector3d(value.Origin); WriteIwVector3d(value.XAxis); WriteIwVector3d(value.YAxis);
		}

		public void ABReadAxis2Placement(out IwAxis2Placement value)
		{
			ReadIwVector3d(out IwVector3d origin); ReadIwVector3d(out IwVector3d xAxis); ReadIwVector3d(out IwVector3d yAxis);
			value = new IwAxis2Placement(origin, xAxis, yAxis);
		}

		/// <summary>
		/// Origin, the three axes as they are (mirrored frames too) and the scale.
		/// </summary>
		public void ABWriteAxis2PlacementFull(IwAxis2Placement value)
		{
			WriteIwVector3d(value.Origin); WriteIwVector3d(value.XAxis); WriteIwVector3d(value.YAxis);
			WriteIwVector3d(value.ZAxis); WriteIwVector3d(value.Scale);
		}

		public void ABReadAxis2PlacementFull(out IwAxis2Placement value)
		{
			ReadIwVector3d(out IwVector3d origin); ReadIwVector3d(out IwVector3d xAxis); ReadIwVector3d(out IwVector3d yAxis);
			ReadIwVector3d(out IwVector3d zAxis); ReadIwVector3d(out IwVector3d scale);
			value = new IwAxis2Placement(origin, xAxis, yAxis, zAxis, true);
			value.Scale = scale;
		}
		#endregion AB_values
	}
}
