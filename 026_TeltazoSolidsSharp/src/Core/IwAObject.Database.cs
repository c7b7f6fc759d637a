using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Writing objects to and reading them from an <see cref="IwDatabaseIO"/>. An object record
	/// starts with the object's type (its persisted contract id when the database has a schema
	/// registry, else its type name); <see cref="CreateFromDB"/> reads the type and makes the
	/// object, and <see cref="ReadFromDB"/> reads the rest. Subclasses override
	/// <see cref="WriteToDB"/> and <see cref="ReadFromDB"/>, calling the base first.
	/// </summary>
	[PersistedCustomData(1)]
	[PersistedContract("psiw.solidsharp.core.iwaobject", 1)]
	public partial class IwAObject
	{
		/// <summary>
		/// Index of the last object written; savers reset it to -1 before writing a document.
		/// </summary>
		public static int LastSerializationIndex = -1;

		/// <summary>
		/// True when the class has a constructor taking the object it is read under (the
		/// database's BackPointer), which <see cref="CreateFromDB"/> then uses.
		/// </summary>
		public virtual bool HasBackPointerConstructor()
		{
			return false;
		}

		/// <summary>
		/// Writes the object's type and, with a schema registry, its custom data layout and
		/// persisted fields.
		/// </summary>
		public virtual void WriteToDB(IwDatabaseIO db)
		{
			LastSerializationIndex++;
			Type type = GetType();
			PersistedContractRegistry registry = db.SchemaRegistry;
			db.ABWriteStringNatural(registry != null ? registry.GetContractId(type) : TypeName(type));
			if (registry != null)
			{
				db.ABWriteStringNatural(registry.GetCustomLayout(type));
				PersistedDatabaseContracts.ReadWrite(this, db, true, field => ReadWriteField(field, db, true));
			}
		}

		/// <summary>
		/// Reads what <see cref="WriteToDB"/> wrote after the type, which
		/// <see cref="CreateFromDB"/> has already read.
		/// </summary>
		/// <param name="db">The database.</param>
		/// <param name="topObj">The object this one is read under.</param>
		/// <param name="relationIndicesDictionary">Collects the relations read, resolved once all objects exist.</param>
		/// <param name="attributeIndexArray">The attributes read so far.</param>
		public virtual void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
		{
			PersistedContractRegistry registry = db.SchemaRegistry;
			if (registry == null)
				return;
			db.ABReadString(out int _, out string layout);
			if (layout != registry.GetCustomLayout(GetType()))
				throw new InvalidDataException($"The custom data layout of {GetType()} changed; a migration is required.");
			PersistedDatabaseContracts.ReadWrite(this, db, false, field => ReadWriteField(field, db, false));
		}

		/// <summary>
		/// Writes an object record, or a null record for null.
		/// </summary>
		public static void WriteObjectToDB(IwAObject obj, IwDatabaseIO db)
		{
			if (obj == null)
				db.ABWriteStringNatural(null);
			else
				obj.WriteToDB(db);
		}

		/// <summary>
		/// Reads an object record written by <see cref="WriteObjectToDB"/>, under the database's
		/// BackPointer; null for a null record.
		/// </summary>
		public static IwAObject ReadObjectFromDB(IwDatabaseIO db)
		{
			IwAObject obj = CreateFromDB(db);
			if (obj == null)
				return null;
			try
			{
				obj.ReadFromDB(db, db.BackPointer, null, null);
			}
			catch
			{
				obj.Dispose();
				throw;
			}
			db.EndReadObject(obj, db.BackPointer);
			return obj;
		}

		/// <summary>
		/// Reads an object's type and makes the object: with the constructor taking the
		/// database's BackPointer when it has one, else with its parameterless constructor.
		/// Returns null for a null record.
		/// </summary>
		public static IwAObject CreateFromDB(IwDatabaseIO db)
		{
			db.ABReadString(out int _, out string typeId);
			if (typeId == null)
				return null;
			Type type = db.SchemaRegistry != null ? db.SchemaRegistry.ResolveContract(typeId) : Type.GetType(typeId, false);
			if (type == null || !typeof(IwAObject).IsAssignableFrom(type) || type.IsAbstract)
				throw new InvalidDataException($"Unknown object type {typeId} in the database.");
			const BindingFlags constructors = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			object backPointer = db.BackPointer;
			if (backPointer != null)
			{
				ConstructorInfo withParent = type.GetConstructors(constructors).FirstOrDefault(c =>
				{
					ParameterInfo[] parameters = c.GetParameters();
					return parameters.Length == 1 && parameters[0].ParameterType.IsInstanceOfType(backPointer);
				});
				if (withParent != null)
					return (IwAObject)withParent.Invoke(new[] { backPointer });
			}
			ConstructorInfo plain = type.GetConstructor(constructors, Type.EmptyTypes)
				?? throw new InvalidDataException($"{type} cannot be made while reading the database.");
			return (IwAObject)plain.Invoke(null);
		}

		/// <summary>
		/// The type name a record without a schema registry stores: full name and assembly name.
		/// </summary>
		private static string TypeName(Type type)
		{
			return type.FullName + ", " + type.Assembly.GetName().Name;
		}

		/// <summary>
		/// Writes or reads one persisted field that is not a collection.
		/// </summary>
		private void ReadWriteField(FieldInfo field, IwDatabaseIO db, bool writing)
		{
			Type type = field.FieldType;
			object value = writing ? field.GetValue(this) : null;
			if (PersistedDatabaseValueCodec.Supports(type))
				value = PersistedDatabaseValueCodec.ReadWrite(type, value, db, writing);
			else if (PersistedCollectionLeaves.Supports(type))
				value = PersistedCollectionLeaves.ReadWrite(type, value, db, writing);
			else
			{
				// Values with their own WriteToDB(db) and ReadFromDB(db), the reader either filling
				// a new value or (as IwBrep's) a static one returning it; a class value is preceded
				// by whether it is there, so one of a class without them can be saved only when empty.
				MethodInfo write = type.GetMethod("WriteToDB", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(IwDatabaseIO) }, null);
				MethodInfo read = type.GetMethod("ReadFromDB", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(IwDatabaseIO) }, null);
				bool present = type.IsValueType || value != null;
				if (!type.IsValueType)
				{
					if (writing)
						db.WriteBoolean(present);
					else
						db.ReadBoolean(out present);
				}
				if (present && (write == null || read == null))
					throw new NotSupportedException($"No database codec for {field.DeclaringType}.{field.Name}: {type}.");
				if (writing)
				{
					if (present)
						write.Invoke(value, new object[] { db });
				}
				else if (present && read.IsStatic)
					value = read.Invoke(null, new object[] { db });
				else if (present)
				{
					value = Activator.CreateInstance(type, true);
					read.Invoke(value, new object[] { db });
				}
			}
			if (!writing)
				field.SetValue(this, value);
		}
	}
}
