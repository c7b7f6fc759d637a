/*
 * Holds a selection qualifier, two user longs, two user doubles and a 3D point, and stores them as
 * a fixed sequence of database fields. Writing and reading use the same field order, and both run
 * a check that rejects NaN or infinite doubles.
 */
using Teltazo.SolidsSharp.Core.Persistence;
using System;

namespace Teltazo.SolidsSharp.Core

{
    [Serializable]
	[PersistedValueContract("psiw.solidsharp.core.iwselectionauxdata", 1)]
	public class IwSelectionAuxData : IPersistedDatabaseValue
	{
		public long UserLong1 = 0;
		public long UserLong2 = 0;
		public double UserDouble1 = 0.0;
		public double UserDouble2 = 0.0;
		public IwVector3d Point3d = new IwVector3d(0, 0, 0);

		public IwSelectionAuxData()
		{ }
		/// <summary>
		/// Copies every field from source; a null source throws a NullReferenceException on the
		/// first access.
		/// </summary>
		public IwSelectionAuxData(IwSelectionAuxData source)
		{
			this.SelectionQualifier = source.SelectionQualifier;
			this.UserLong1 = source.UserLong1;
			this.UserLong2 = source.UserLong2;
			this.UserDouble1 = source.UserDouble1;
			this.UserDouble2 = source.UserDouble2;
			this.Point3d = source.Point3d;
		}
		public long SelectionQualifier { get; set; } = 0;

		/// <summary>
		/// Validation runs first, so a NaN or infinite value throws before anything is written.
		/// </summary>
		public void WriteSchemaValue(IwDatabaseIO database)
		{
			ValidateSchemaValue();
			database.WriteLong(SelectionQualifier);
			database.WriteLong(UserLong1);
			database.WriteLong(UserLong2);
			database.WriteDouble(UserDouble1);
			database.WriteDouble(UserDouble2);
			database.WriteIwVector3d(Point3d);
		}

		public void ReadSchemaValue(IwDatabaseIO database)
		{
			// SelectionQualifier is a property and cannot be passed as an out argument, so it is
			// read into a local first.
			database.ReadLong(out long selectionQualifier);
			this.SelectionQualifier = selectionQualifier;
			database.ReadLong(out UserLong1);
			database.ReadLong(out UserLong2);
			database.ReadDouble(out UserDouble1);
			database.ReadDouble(out UserDouble2);
			database.ReadIwVector3d(out Point3d);
			// This check runs after the fields are already overwritten, so a failed read leaves
			// the object holding the bad values.
			ValidateSchemaValue();
		}

		private void ValidateSchemaValue()
		{
			// For example, UserDouble1 = 1.0/0.0 gives positive infinity, which fails here.
			if (!double.IsFinite(UserDouble1) || !double.IsFinite(UserDouble2) ||
				!double.IsFinite(Point3d.x) || !double.IsFinite(Point3d.y) || !double.IsFinite(Point3d.z))
			{
				throw new System.IO.InvalidDataException("Non-finite selection auxiliary data.");
			}
		}
	}
}
