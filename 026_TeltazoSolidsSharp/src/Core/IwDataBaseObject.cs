using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// An object that keeps its values in typed data arrays (integers, doubles, booleans,
	/// vectors, strings, guids and arrays of arrays), is related to other such objects (equal,
	/// input reference and output dependent relations) and writes all of it to a database. The
	/// sketch objects derive from it and sit on the sketch's lists. Relations are written as the other objects' save/restore
	/// indices and resolved by <see cref="AddObjectRelations"/> once every object is read.
	/// </summary>
	[PersistedContract("psiw.solidsharp.core.iwdatabaseobject", 1)]
	[PersistedCustomData(1)]
	[Serializable]
	public class IwDataBaseObject : IwListNode, IIdentifiable
	{
		/// <summary>
		/// Version of the record <see cref="WriteToDB"/> writes.
		/// </summary>
		private const int m_lDBVersion = 1;

		/// <summary>
		/// Arrays of arrays, for values whose count varies (knots, id lists...).
		/// </summary>
		[Serializable]
		public class DataArrayContainer
		{
			public IwTArray<bool>[] BooleanArrays = new IwTArray<bool>[0];
			public IwTArray<int>[] IntegerArrays = new IwTArray<int>[0];
			public IwTArray<double>[] DoubleArrays = new IwTArray<double>[0];
			public IwTArray<IwVector3d>[] VectorArrays = new IwTArray<IwVector3d>[0];
		}

		/// <summary>
		/// One side of a relation to another object.
		/// </summary>
		private struct Relation
		{
			public IwDataBaseObject m_pObject;
			public IwObjectRelationType m_eType;
		}

		#region private_class_members
		[PersistedIgnore] private Guid m_guid = Guid.NewGuid();
		[PersistedIgnore] private int m_lUniqueId;
		[PersistedIgnore] private int m_lSaveRestoreIndex = -1;
		[PersistedIgnore] private IwTArray<int> m_aIntegers = new IwTArray<int>();
		[PersistedIgnore] private IwTArray<double> m_aDoubles = new IwTArray<double>();
		[PersistedIgnore] private IwTArray<bool> m_aBooleans = new IwTArray<bool>();
		[PersistedIgnore] private IwTArray<IwVector3d> m_aVectors = new IwTArray<IwVector3d>();
		[PersistedIgnore] private IwTArray<string> m_aStrings = new IwTArray<string>();
		[PersistedIgnore] private IwTArray<Guid> m_aGuids = new IwTArray<Guid>();
		[PersistedIgnore] private DataArrayContainer m_pArrayContainer = new DataArrayContainer();
		[NonSerialized] private List<Relation> m_relations = new List<Relation>();
		#endregion private_class_members

		#region public_properties
		public Guid UniqueGUID
		{
			get { return m_guid; }
			set { m_guid = value; }
		}

		public int UniqueId
		{
			get { return m_lUniqueId; }
			set { m_lUniqueId = value; }
		}

		/// <summary>
		/// The object's index in the list being saved or restored; -1 when not being saved.
		/// </summary>
		public int SaveRestoreIndex
		{
			get { return m_lSaveRestoreIndex; }
			set { m_lSaveRestoreIndex = value; }
		}

		public IwTArray<int> Integers { get { return m_aIntegers; } set { m_aIntegers = value; } }
		public IwTArray<double> Doubles { get { return m_aDoubles; } set { m_aDoubles = value; } }
		public IwTArray<bool> Booleans { get { return m_aBooleans; } set { m_aBooleans = value; } }
		public IwTArray<IwVector3d> Vectors { get { return m_aVectors; } set { m_aVectors = value; } }
		public IwTArray<string> Strings { get { return m_aStrings; } set { m_aStrings = value; } }
		public IwTArray<Guid> Guids { get { return m_aGuids; } set { m_aGuids = value; } }
		public DataArrayContainer ArrayContainer { get { return m_pArrayContainer; } }
		#endregion public_properties

		#region data
		/// <summary>
		/// Sets the value arrays to the given sizes, their values to the defaults.
		/// </summary>
		public void AllocateDataArrays(int lIntegers, int lDoubles, int lBooleans, int lVectors, int lStrings)
		{
			m_aIntegers = Allocated<int>(lIntegers);
			m_aDoubles = Allocated<double>(lDoubles);
			m_aBooleans = Allocated<bool>(lBooleans);
			m_aVectors = Allocated<IwVector3d>(lVectors);
			m_aStrings = Allocated<string>(lStrings);
		}

		/// <summary>
		/// Makes the given numbers of empty boolean, integer, double and vector arrays.
		/// </summary>
		public void AllocateArrayContainer(int lBooleanArrays, int lIntegerArrays, int lDoubleArrays, int lVectorArrays)
		{
			m_pArrayContainer.BooleanArrays = AllocatedArrays<bool>(lBooleanArrays);
			m_pArrayContainer.IntegerArrays = AllocatedArrays<int>(lIntegerArrays);
			m_pArrayContainer.DoubleArrays = AllocatedArrays<double>(lDoubleArrays);
			m_pArrayContainer.VectorArrays = AllocatedArrays<IwVector3d>(lVectorArrays);
		}

		private static IwTArray<T> Allocated<T>(int size)
		{
			IwTArray<T> array = new IwTArray<T>(Math.Max(size, 1));
			array.SetSize(size);
			return array;
		}

		private static IwTArray<T>[] AllocatedArrays<T>(int count)
		{
			IwTArray<T>[] arrays = new IwTArray<T>[count];
			for (int i = 0; i < count; i++)
				arrays[i] = new IwTArray<T>();
			return arrays;
		}

		private static IwTArray<T> CopyOf<T>(IwTArray<T> source)
		{
			return source == null ? null : new IwTArray<T>(source);
		}

		private static IwTArray<T>[] CopyOf<T>(IwTArray<T>[] source)
		{
			IwTArray<T>[] arrays = new IwTArray<T>[source.Length];
			for (int i = 0; i < source.Length; i++)
				arrays[i] = CopyOf(source[i]);
			return arrays;
		}

		public IwTArray<int> GetIntegerArray(int lIndex) { return m_pArrayContainer.IntegerArrays[lIndex]; }
		public IwTArray<double> GetDoubleArray(int lIndex) { return m_pArrayContainer.DoubleArrays[lIndex]; }
		public void SetDoubleArray(int lIndex, IwTArray<double> values) { m_pArrayContainer.DoubleArrays[lIndex] = values; }

		/// <summary>
		/// Copies the values, arrays and flags of another object (not its guid, id or relations).
		/// </summary>
		public virtual void CopyDataFrom(IwDataBaseObject source)
		{
			m_aIntegers = CopyOf(source.m_aIntegers);
			m_aDoubles = CopyOf(source.m_aDoubles);
			m_aBooleans = CopyOf(source.m_aBooleans);
			m_aVectors = CopyOf(source.m_aVectors);
			m_aStrings = CopyOf(source.m_aStrings);
			m_aGuids = CopyOf(source.m_aGuids);
			m_pArrayContainer = new DataArrayContainer
			{
				BooleanArrays = CopyOf(source.m_pArrayContainer.BooleanArrays),
				IntegerArrays = CopyOf(source.m_pArrayContainer.IntegerArrays),
				DoubleArrays = CopyOf(source.m_pArrayContainer.DoubleArrays),
				VectorArrays = CopyOf(source.m_pArrayContainer.VectorArrays)
			};
			SetAllFlags(source.GetAllFlags());
		}
		#endregion data

		#region relations
		/// <summary>
		/// Relates this object and another one both ways: Equal on both sides; OutputDependent
		/// here with InputReference there, and the reverse.
		/// </summary>
		public void LinkToToOtherObject(IwDataBaseObject other, IwObjectRelationType eType = IwObjectRelationType.Equal)
		{
			if (other == null)
				return;
			AddRelation(other, eType);
			other.AddRelation(this, Reverse(eType));
		}

		/// <summary>
		/// This object is made from the other one.
		/// </summary>
		public void LinkInputReference(IwDataBaseObject other)
		{
			LinkToToOtherObject(other, IwObjectRelationType.InputReference);
		}

		/// <summary>
		/// The other object is made from this one.
		/// </summary>
		public void LinkOutputDependent(IwDataBaseObject other)
		{
			LinkToToOtherObject(other, IwObjectRelationType.OutputDependent);
		}

		/// <summary>
		/// Removes the relations of the given type (all of them for AnyRelationType) between this
		/// object and the other one, on both sides.
		/// </summary>
		public void UnlinkObjects(IwDataBaseObject other, IwObjectRelationType eType = IwObjectRelationType.AnyRelationType)
		{
			if (other == null)
				return;
			m_relations.RemoveAll(r => r.m_pObject == other && (eType == IwObjectRelationType.AnyRelationType || r.m_eType == eType));
			IwObjectRelationType reverse = Reverse(eType);
			other.m_relations.RemoveAll(r => r.m_pObject == this && (eType == IwObjectRelationType.AnyRelationType || r.m_eType == reverse));
		}

		private static IwObjectRelationType Reverse(IwObjectRelationType eType)
		{
			switch (eType)
			{
				case IwObjectRelationType.InputReference: return IwObjectRelationType.OutputDependent;
				case IwObjectRelationType.OutputDependent: return IwObjectRelationType.InputReference;
				case IwObjectRelationType.Child: return IwObjectRelationType.Parent;
				case IwObjectRelationType.Parent: return IwObjectRelationType.Child;
				default: return eType;
			}
		}

		private void AddRelation(IwDataBaseObject other, IwObjectRelationType eType)
		{
			foreach (Relation relation in m_relations)
				if (relation.m_pObject == other && relation.m_eType == eType)
					return;
			m_relations.Add(new Relation { m_pObject = other, m_eType = eType });
		}

		/// <summary>
		/// The related objects of type T, in the order they were related.
		/// </summary>
		private IwTArray<T> GetObjects<T>(IwObjectRelationType eType) where T : IwDataBaseObject
		{
			IwTArray<T> objects = new IwTArray<T>();
			foreach (Relation relation in m_relations)
				if ((eType == IwObjectRelationType.AnyRelationType || relation.m_eType == eType) && relation.m_pObject is T found)
					objects.Add(found);
			return objects;
		}

		/// <summary>
		/// The objects related to this one by Equal relations, in the order they were related.
		/// </summary>
		public IwTArray<IwDataBaseObject> RelatedObjects { get { return GetObjects<IwDataBaseObject>(IwObjectRelationType.Equal); } }

		/// <summary>
		/// Relates this object and another one both ways by Equal, the other object first among
		/// this object's relations (an edge's start vertex, for example).
		/// </summary>
		public void LinkToToOtherObjectBeginning(IwDataBaseObject other)
		{
			if (other == null)
				return;
			m_relations.RemoveAll(r => r.m_pObject == other && r.m_eType == IwObjectRelationType.Equal);
			m_relations.Insert(0, new Relation { m_pObject = other, m_eType = IwObjectRelationType.Equal });
			other.AddRelation(this, IwObjectRelationType.Equal);
		}

		/// <summary>
		/// Removes the other object from this object's input references (both sides).
		/// </summary>
		public void UnlinkInputReferenceObjects(IwDataBaseObject other)
		{
			UnlinkObjects(other, IwObjectRelationType.InputReference);
		}

		/// <summary>
		/// Gives this object the relations of the replaced one, each at the replaced object's
		/// place in the other object's relations, and leaves the replaced one unrelated.
		/// </summary>
		public void ReplaceObjectInRelations(IwDataBaseObject replaced)
		{
			if (replaced == null || replaced == this)
				return;
			foreach (Relation relation in replaced.m_relations.ToArray())
			{
				IwDataBaseObject other = relation.m_pObject;
				if (other == this)
				{
					m_relations.RemoveAll(r => r.m_pObject == replaced);
					continue;
				}
				List<Relation> list = other.m_relations;
				for (int i = 0; i < list.Count; i++)
				{
					if (list[i].m_pObject != replaced)
						continue;
					Relation moved = new Relation { m_pObject = this, m_eType = list[i].m_eType };
					if (list.FindIndex(r => r.m_pObject == this && r.m_eType == moved.m_eType) >= 0)
						list.RemoveAt(i--);
					else
						list[i] = moved;
				}
				AddRelation(other, relation.m_eType);
			}
			replaced.m_relations.Clear();
		}

		public IwTArray<T> GetRelatedObjects<T>() where T : IwDataBaseObject { return GetObjects<T>(IwObjectRelationType.Equal); }
		public IwTArray<T> GetInputReferenceObjects<T>() where T : IwDataBaseObject { return GetObjects<T>(IwObjectRelationType.InputReference); }
		public IwTArray<T> GetOutputDependentObjects<T>() where T : IwDataBaseObject { return GetObjects<T>(IwObjectRelationType.OutputDependent); }
		public IwTArray<IwDataBaseObject> GetAllInputReferenceObjects() { return GetObjects<IwDataBaseObject>(IwObjectRelationType.InputReference); }

		/// <summary>
		/// Adds the relations read from a database (this side only: every related object reads
		/// its own side), resolving their indices against the objects read.
		/// </summary>
		public void AddObjectRelations(IwTArray<IwDataBaseObject> allObjects, IwTArray<IwRelationIndexStruct> relations)
		{
			for (int i = 0; i < relations.Size; i++)
			{
				int index = relations[i].m_lObjectIndex;
				if (index < 0 || index >= allObjects.Size || allObjects[index] == null)
					throw new System.IO.InvalidDataException("A relation names an object that was not read.");
				AddRelation(allObjects[index], relations[i].m_eRelationType);
			}
		}
		#endregion relations

		#region database
		/// <summary>
		/// After the base record: version, guid, id, flags, the value arrays, the arrays of
		/// arrays and the relations to objects that have a save/restore index.
		/// </summary>
		public override void WriteToDB(IwDatabaseIO db)
		{
			base.WriteToDB(db);
			db.WriteInt(m_lDBVersion);
			db.WriteGuid(m_guid);
			db.WriteInt(m_lUniqueId);
			db.WriteLong((long)GetAllFlags());
			db.WriteIntArray(m_aIntegers);
			db.WriteIwVector3dArray(m_aVectors);
			db.WriteBoolArray(m_aBooleans);
			db.WriteStringArray(m_aStrings);
			db.WriteInt(m_aDoubles == null ? -1 : m_aDoubles.Size);
			if (m_aDoubles != null)
				db.WriteDoubles(m_aDoubles.DataArray, m_aDoubles.Size);
			db.WriteInt(m_aGuids == null ? -1 : m_aGuids.Size);
			for (int i = 0; m_aGuids != null && i < m_aGuids.Size; i++)
				db.WriteGuid(m_aGuids[i]);
			WriteArrays(db, m_pArrayContainer.BooleanArrays, db.WriteBoolArray);
			WriteArrays(db, m_pArrayContainer.IntegerArrays, db.WriteIntArray);
			WriteArrays(db, m_pArrayContainer.DoubleArrays, a => { db.WriteInt(a == null ? -1 : a.Size); if (a != null) db.WriteDoubles(a.DataArray, a.Size); });
			WriteArrays(db, m_pArrayContainer.VectorArrays, db.WriteIwVector3dArray);
			List<Relation> saved = m_relations.FindAll(r => r.m_pObject.m_lSaveRestoreIndex >= 0);
			db.WriteInt(saved.Count);
			foreach (Relation relation in saved)
			{
				db.WriteInt(relation.m_pObject.m_lSaveRestoreIndex);
				db.WriteInt((int)relation.m_eType);
			}
		}

		/// <summary>
		/// Reads what <see cref="WriteToDB"/> wrote. The relations go to
		/// relationIndicesDictionary (a Dictionary of IwDataBaseObject to IwTArray of
		/// IwRelationIndexStruct) under this object; without one they are dropped.
		/// </summary>
		public override void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
		{
			base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);
			db.ReadInt(out int version);
			if (version != m_lDBVersion)
				throw new System.IO.InvalidDataException($"Unknown {GetType().Name} record version {version}.");
			db.ReadGuid(out m_guid);
			db.ReadInt(out m_lUniqueId);
			db.ReadLong(out long lFlags);
			SetAllFlags((ListNodeBitFlags)lFlags);
			m_aIntegers = db.ReadIntArray(true);
			m_aVectors = db.ReadIwVector3dArray(true);
			m_aBooleans = db.ReadBoolArray(true);
			m_aStrings = db.ReadStringArray(true);
			m_aDoubles = ReadDoubleArray(db);
			db.ReadInt(out int guidCount);
			m_aGuids = guidCount < 0 ? null : new IwTArray<Guid>(Math.Max(guidCount, 1));
			for (int i = 0; i < guidCount; i++)
			{
				db.ReadGuid(out Guid guid);
				m_aGuids.Add(guid);
			}
			m_pArrayContainer.BooleanArrays = ReadArrays(db, () => db.ReadBoolArray(true));
			m_pArrayContainer.IntegerArrays = ReadArrays(db, () => db.ReadIntArray(true));
			m_pArrayContainer.DoubleArrays = ReadArrays(db, () => ReadDoubleArray(db));
			m_pArrayContainer.VectorArrays = ReadArrays(db, () => db.ReadIwVector3dArray(true));
			db.ReadInt(out int relationCount);
			if (relationCount < 0)
				throw new System.IO.InvalidDataException("Invalid relation count in the database.");
			IwTArray<IwRelationIndexStruct> relations = new IwTArray<IwRelationIndexStruct>(Math.Max(relationCount, 1));
			for (int i = 0; i < relationCount; i++)
			{
				db.ReadInt(out int index);
				db.ReadInt(out int type);
				relations.Add(new IwRelationIndexStruct(index, (IwObjectRelationType)type));
			}
			if (relationCount > 0 && relationIndicesDictionary is Dictionary<IwDataBaseObject, IwTArray<IwRelationIndexStruct>> pending)
				pending[this] = relations;
		}

		private static IwTArray<double> ReadDoubleArray(IwDatabaseIO db)
		{
			db.ReadInt(out int count);
			if (count < -1)
				throw new System.IO.InvalidDataException("Invalid array size in the database.");
			if (count == -1)
				return null;
			IwTArray<double> values = Allocated<double>(count);
			db.ReadDoubles(values.DataArray, count);
			return values;
		}

		private static void WriteArrays<T>(IwDatabaseIO db, IwTArray<T>[] arrays, Action<IwTArray<T>> write)
		{
			db.WriteInt(arrays.Length);
			foreach (IwTArray<T> array in arrays)
				write(array);
		}

		private static IwTArray<T>[] ReadArrays<T>(IwDatabaseIO db, Func<IwTArray<T>> read)
		{
			db.ReadInt(out int count);
			if (count < 0)
				throw new System.IO.InvalidDataException("Invalid array count in the database.");
			IwTArray<T>[] arrays = new IwTArray<T>[count];
			for (int i = 0; i < count; i++)
				arrays[i] = read();
			return arrays;
		}
		#endregion database

		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed && disposing)
			{
				// Relations are dropped on both sides so other objects no longer reach this one.
				foreach (Relation relation in m_relations.ToArray())
					UnlinkObjects(relation.m_pObject);
			}
			base.Dispose(disposing);
		}
	}
}
