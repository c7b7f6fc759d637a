/*
 * Holds display settings for a command: subdivision level, three hide flags and a display mode. It
 * writes them to an IwDatabaseIO stream and reads them back in one fixed order: an int level, the
 * edge, face and vertex flags, then the mode as an int. Both directions reject a mode that is not
 * defined in InternalDisplayMode with InvalidDataException, and reading also rejects any flag
 * value other than 0 or 1. The IPersistedDatabaseValue members pass version 1 to these methods.
 */
using System;
using System.IO;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
	[Serializable]
	[PersistedValueContract("psiw.subcommands.displaystate", 1)]
	[CLSCompliant(true)]
	public class DisplayState : IPersistedDatabaseValue
	{
		public int SubdivisionLevel
		{
			get;
			set;
		}

		public bool HideEdges
		{
			get;
			set;
		}

		public bool HideFaces
		{
			get;
			set;
		}

		public bool HideVertices
		{
			get;
			set;
		}

		public InternalDisplayMode DisplayType
		{
			get;
			set;
		}

		public void WriteDisplayStateToDB(IwDatabaseIO db, int versionNumber)
		{
			// The mode is checked before anything reaches db, so a bad value throws instead of
			// leaving a partly written record.
			if (!Enum.IsDefined(typeof(InternalDisplayMode), DisplayType))
			{
				throw new InvalidDataException("Invalid command display mode.");
			}

			// This order is the stored layout, and ReadDisplayStateFromDB reads the same five
			// values in the same order, so changing one side alone breaks the other.
			db.WriteInt(SubdivisionLevel);
			db.WriteBoolean(HideEdges);
			db.WriteBoolean(HideFaces);
			db.WriteBoolean(HideVertices);
			db.WriteInt((int)DisplayType);
		}

		public static DisplayState ReadDisplayStateFromDB(IwDatabaseIO db, int versionNumber)
		{
			DisplayState results = new DisplayState();

			int subDivLevel;
			db.ReadInt(out subDivLevel);
			results.SubdivisionLevel = subDivLevel;

			// Flags are read in the order they were written: edges, faces, vertices.
			results.HideEdges = ReadDisplayFlag(db);
			results.HideFaces = ReadDisplayFlag(db);
			results.HideVertices = ReadDisplayFlag(db);

			int displayType;
			db.ReadInt(out displayType);
			// The raw int is checked against the enum's defined values before the cast, so
			// DisplayType never takes an undefined value from storage.
			if (!Enum.IsDefined(typeof(InternalDisplayMode), displayType))
			{
				throw new InvalidDataException("Invalid command display mode.");
			}
			results.DisplayType = (InternalDisplayMode)displayType;

			return results;
		}

		/// <summary>
		/// Strict decoding: 0 gives false, 1 gives true, and any other value, for example 2 or -1,
		/// throws rather than counting as true.
		/// </summary>
		private static bool ReadDisplayFlag(IwDatabaseIO db)
		{
			int rawFlag;
			db.ReadInt(out rawFlag);
			var results = false;
			switch (rawFlag)
			{
				case 0:
					results = false;
					break;
				case 1:
					results = true;
					break;
				default:
					throw new InvalidDataException("Invalid command display visibility flag.");
			}
			return results;
		}
		#region IPersistedDatabaseValue Members

		void IPersistedDatabaseValue.WriteSchemaValue(IwDatabaseIO db)
		{
			WriteDisplayStateToDB(db, 1);
		}

		void IPersistedDatabaseValue.ReadSchemaValue(IwDatabaseIO db)
		{
			// The values are read into a temporary object first, so if the read throws, this
			// instance keeps all its previous values.
			DisplayState results = ReadDisplayStateFromDB(db, 1);
			this.SubdivisionLevel = results.SubdivisionLevel;
			this.HideEdges = results.HideEdges;
			this.HideFaces = results.HideFaces;
			this.HideVertices = results.HideVertices;
			this.DisplayType = results.DisplayType;
		}

		#endregion
	}
}
