using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Application data attached to SolidsSharp objects (topology, curves, surfaces, polygon
	/// elements). An attribute is identified by an integer id and keeps a list of the objects
	/// that use it. Its behaviour type decides what happens to it when a user is copied, split
	/// or merged: Copy attributes give each new object its own copy (MakeCopy), Reference
	/// attributes are shared with the new objects. The generic interface (numbers and
	/// addresses of long, double, character and guid elements) lets the database write any
	/// attribute without knowing its class.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.solidsharp.core.iwattribute", 1)]
	public partial class IwAttribute : IwAObject
	{
		#region Well known ids
		/// <summary>
		/// Id of the attribute holding a single GUID (<see cref="IwGuidAttribute"/>).
		/// </summary>
		public const int GuidID = 113;
		/// <summary>
		/// Id of the colour tag attribute.
		/// </summary>
		public const int ColorTag = 120;
		/// <summary>
		/// Id of the material tag attribute.
		/// </summary>
		public const int MaterialTag = 121;
		/// <summary>
		/// Ids of string attributes (<see cref="IwStringAttribute"/>).
		/// </summary>
		public static class StringId
		{
			/// <summary>
			/// Name of a part.
			/// </summary>
			public const int IwPartName = 114;
			/// <summary>
			/// Face id read from a STEP file.
			/// </summary>
			public const int IwStepFaceId = 122;
		}
		#endregion Well known ids

		#region Fields
		/// <summary>
		/// The attribute id.
		/// </summary>
		[PersistedField(1)]
		internal protected int m_lAttributeId;
		/// <summary>
		/// What happens to the attribute when its users are copied, split or merged.
		/// </summary>
		[PersistedField(2)]
		internal protected IwAttributeBehaviorType m_eBehavior;
		/// <summary>
		/// The objects using this attribute. Not kept for StandaloneReferenceNoBackpointers.
		/// </summary>
		[NonSerialized]
		private IwTArray<IwAObject> m_pUsers;
		#endregion Fields

		#region Constructors
		/// <summary>
		/// Constructs an attribute with the given id and behaviour.
		/// </summary>
		/// <param name="lAttributeId">The attribute id.</param>
		/// <param name="eBehavior">The behaviour on copy, split and merge.</param>
		public IwAttribute(int lAttributeId, IwAttributeBehaviorType eBehavior = IwAttributeBehaviorType.Copy)
		{
			m_lAttributeId = lAttributeId;
			m_eBehavior = eBehavior;
		}
		/// <summary>
		/// Copy constructor: takes id and behaviour, not the users.
		/// </summary>
		/// <param name="original">The attribute to copy.</param>
		public IwAttribute(IwAttribute original)
		{
			m_lAttributeId = original.m_lAttributeId;
			m_eBehavior = original.m_eBehavior;
		}
		#endregion Constructors

		#region Properties
		/// <summary>
		/// The attribute id.
		/// </summary>
		public int AttributeId
		{
			get
			{
				return m_lAttributeId;
			}
		}
		/// <summary>
		/// The behaviour on copy, split and merge.
		/// </summary>
		public IwAttributeBehaviorType Behavior
		{
			get
			{
				return m_eBehavior;
			}
		}
		#endregion Properties

		#region Generic element interface
		/// <summary>
		/// Makes a copy of this attribute (without users). Subclasses return their own type.
		/// </summary>
		/// <returns>The copy.</returns>
		public virtual IwAttribute MakeCopy()
		{
			return new IwAttribute(this);
		}
		/// <summary>
		/// Number of long (int) elements of the generic interface.
		/// </summary>
		public virtual int NumberOfLongElements
		{
			get
			{
				return 0;
			}
		}
		/// <summary>
		/// Number of double elements of the generic interface.
		/// </summary>
		public virtual int NumberOfDoubleElements
		{
			get
			{
				return 0;
			}
		}
		/// <summary>
		/// Number of character elements of the generic interface.
		/// </summary>
		public virtual int NumberOfCharacterElements
		{
			get
			{
				return 0;
			}
		}
		/// <summary>
		/// Number of guid elements of the generic interface.
		/// </summary>
		public virtual int NumberOfGuidElements
		{
			get
			{
				return 0;
			}
		}
		/// <summary>
		/// The long elements, or null if none.
		/// </summary>
		public virtual int[] LongElementsAddress
		{
			get
			{
				return null;
			}
		}
		/// <summary>
		/// The double elements, or null if none.
		/// </summary>
		public virtual double[] DoubleElementsAddress
		{
			get
			{
				return null;
			}
		}
		/// <summary>
		/// The character elements, or null if none.
		/// </summary>
		public virtual char[] CharacterElementsAddress
		{
			get
			{
				return null;
			}
		}
		/// <summary>
		/// The guid elements, or null if none.
		/// </summary>
		public virtual Guid[] GuidElementsAddress
		{
			get
			{
				return null;
			}
		}
		#endregion Generic element interface

		#region Users
		/// <summary>
		/// Records a new user of this attribute (called by IwAObject.AddAttribute).
		/// </summary>
		/// <param name="pUser">The object now using this attribute.</param>
		public void AddUser(IwAObject pUser)
		{
			if (m_eBehavior == IwAttributeBehaviorType.StandaloneReferenceNoBackpointers)
			{
				return;
			}
			if (m_pUsers == null)
			{
				m_pUsers = new IwTArray<IwAObject>();
			}
			m_pUsers.Add(pUser);
		}
		/// <summary>
		/// Forgets one use of this attribute by pUser. When the last user goes and bDoNotDelete
		/// is false, a non-standalone attribute disposes itself.
		/// </summary>
		/// <param name="pUser">The object no longer using this attribute.</param>
		/// <param name="bDoNotDelete">True to keep the attribute alive even without users.</param>
		public void RemoveUser(IwAObject pUser, bool bDoNotDelete)
		{
			if (m_pUsers != null)
			{
				for (int i = 0; i < m_pUsers.Size; i++)
				{
					if (m_pUsers[i] == pUser)
					{
						m_pUsers.RemoveAt(i, 1);
						break;
					}
				}
			}
			if (!bDoNotDelete && GetNumberUsers() == 0 && !IsStandalone)
			{
				Dispose();
			}
		}
		/// <summary>
		/// A disposed attribute of a reference behaviour, the one object its users share, is taken
		/// off the objects still using it. A copy attribute stays with its users: it is their own
		/// value, as a command that set it and is disposed with the history leaves it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed && disposing && m_pUsers != null &&
				m_eBehavior != IwAttributeBehaviorType.Copy && m_eBehavior != IwAttributeBehaviorType.StandaloneCopy)
			{
				for (int i = 0; i < m_pUsers.Size; i++)
				{
					m_pUsers[i].DetachAttribute(this);
				}
				m_pUsers = null;
			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Copies the users of this attribute into rUsers (which is reset first).
		/// </summary>
		/// <param name="rUsers">Receives the users.</param>
		public void GetUsers(IwTArray<IwAObject> rUsers)
		{
			rUsers.ReSet();
			if (m_pUsers != null)
			{
				for (int i = 0; i < m_pUsers.Size; i++)
				{
					rUsers.Add(m_pUsers[i]);
				}
			}
		}
		/// <summary>
		/// The number of users of this attribute.
		/// </summary>
		/// <returns>The number of users.</returns>
		public int GetNumberUsers()
		{
			return m_pUsers == null ? 0 : m_pUsers.Size;
		}
		/// <summary>
		/// Returns the first user of the given type, or null.
		/// </summary>
		/// <typeparam name="T">The user type wanted.</typeparam>
		/// <returns>The first user that is a T, or null.</returns>
		public T GetAnyUser<T>() where T : IwAObject
		{
			if (m_pUsers != null)
			{
				for (int i = 0; i < m_pUsers.Size; i++)
				{
					if (m_pUsers[i] is T pUser)
					{
						return pUser;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// True for the standalone behaviours: such attributes live on without users.
		/// </summary>
		private bool IsStandalone
		{
			get
			{
				return m_eBehavior == IwAttributeBehaviorType.StandaloneCopy ||
					m_eBehavior == IwAttributeBehaviorType.StandaloneReference ||
					m_eBehavior == IwAttributeBehaviorType.StandaloneReferenceNoBackpointers;
			}
		}
		/// <summary>
		/// Gives pNewObject this attribute (reference behaviours) or a copy of it (copy
		/// behaviours), unless it already has this attribute.
		/// </summary>
		private void PassOnTo(IwAObject pNewObject)
		{
			if (pNewObject == null)
			{
				return;
			}
			if (m_eBehavior == IwAttributeBehaviorType.Copy || m_eBehavior == IwAttributeBehaviorType.StandaloneCopy)
			{
				pNewObject.AddAttribute(MakeCopy());
			}
			else
			{
				pNewObject.AddAttributeUniquely(this);
			}
		}
		#endregion Users

		#region Notifications
		/// <summary>
		/// Called when a user of this attribute has been copied.
		/// </summary>
		/// <param name="pOriginal">The user copied.</param>
		/// <param name="pNewObject">The copy.</param>
		public virtual void Copy(IwAObject pOriginal, IwAObject pNewObject)
		{
			if (pNewObject != pOriginal)
			{
				PassOnTo(pNewObject);
			}
		}
		/// <summary>
		/// Called when a user of this attribute has been split in two. The object split is
		/// deleted afterwards; each new object that is not it receives the attribute.
		/// </summary>
		/// <param name="objectToSplit">The object being split.</param>
		/// <param name="newObject1">First object out of the split.</param>
		/// <param name="newObject2">Second object out of the split.</param>
		public virtual void Split(IwAObject objectToSplit, IwAObject newObject1, IwAObject newObject2)
		{
			if (newObject1 != objectToSplit)
			{
				PassOnTo(newObject1);
			}
			if (newObject2 != objectToSplit)
			{
				PassOnTo(newObject2);
			}
		}
		/// <summary>
		/// Called when a user of this attribute has been merged with another object into
		/// pMergedObject.
		/// </summary>
		/// <param name="pUser">The user of this attribute.</param>
		/// <param name="pOtherObject">The object merged with it.</param>
		/// <param name="pMergedObject">The result of the merge.</param>
		public virtual void Merge(IwAObject pUser, IwAObject pOtherObject, IwAObject pMergedObject)
		{
			if (pMergedObject != pUser)
			{
				PassOnTo(pMergedObject);
			}
		}
		/// <summary>
		/// Called when a user of this attribute is about to be deleted. Only needs overriding by
		/// attributes that hold references to their users.
		/// </summary>
		/// <param name="objectToBeDeleted">The user being deleted.</param>
		public virtual void Destruction(IwAObject objectToBeDeleted)
		{
		}
		/// <summary>
		/// Called before a user of this attribute is edited.
		/// </summary>
		/// <param name="objectToBeEdited">The user being edited.</param>
		public virtual void Edit(IwAObject objectToBeEdited)
		{
		}
		#endregion Notifications

		#region Construction from generic data
		/// <summary>
		/// Makes an attribute from the generic element data read from a database: an
		/// <see cref="IwGenericAttribute"/> holding the elements under the given id and behaviour.
		/// </summary>
		/// <param name="lAttributeId">The attribute id.</param>
		/// <param name="eBehavior">The behaviour.</param>
		/// <param name="crLongs">The long elements (may be null).</param>
		/// <param name="crDoubles">The double elements (may be null).</param>
		/// <param name="crChars">The character elements (may be null).</param>
		/// <returns>The attribute made.</returns>
		public static IwAttribute CreateAttribute(int lAttributeId, IwAttributeBehaviorType eBehavior,
			IwTArray<int> crLongs, IwTArray<double> crDoubles, IwTArray<char> crChars)
		{
			return new IwGenericAttribute(lAttributeId, eBehavior, crLongs, crDoubles, crChars);
		}
		#endregion Construction from generic data

		#region Direct writing
		/// <summary>
		/// Writes the attribute in its own record format (id and behaviour first). Attributes
		/// without one return false and are written through the generic element interface.
		/// </summary>
		/// <param name="rDB">The database to write to.</param>
		/// <returns>True if the attribute was written.</returns>
		public virtual bool DirectWrite(IwDatabaseIO rDB)
		{
			return false;
		}
		/// <summary>
		/// Writes pAttribute through its own record format when it has one.
		/// </summary>
		/// <returns>True if written; false when the generic format is to be used.</returns>
		public static bool DirectAttributeWriter(IwDatabaseIO rDB, IwAttribute pAttribute)
		{
			return pAttribute.DirectWrite(rDB);
		}
		#endregion Direct writing

		#region Database lists
		/// <summary>
		/// Writes the attribute index list of a database record: the count, then each index
		/// into the list of all attributes written with the model.
		/// </summary>
		/// <param name="crIndices">The indices (null writes an empty list).</param>
		/// <param name="rDB">The database to write to.</param>
		public static void WriteIndexedAttributesToDB(IwTArray<int> crIndices, IwDatabaseIO rDB)
		{
			IwAttributeData.WriteAttributeIndices(crIndices, rDB);
		}
		/// <summary>
		/// Reads an attribute index list written by <see cref="WriteIndexedAttributesToDB"/>;
		/// rAllAttributes gets placeholders up to the highest index until the attributes are read.
		/// </summary>
		/// <param name="rAllAttributes">All attributes of the model read so far.</param>
		/// <param name="raIndices">The indices read, or null when there are none.</param>
		/// <param name="rDB">The database to read from.</param>
		public static void ReadIndexedAttributesFromDB(IwTArray<IwAttribute> rAllAttributes, out IwTArray<int> raIndices, IwDatabaseIO rDB)
		{
			IwAttributeData.ReadAttributeIndices(rAllAttributes, out raIndices, rDB);
		}
		/// <summary>
		/// Writes the attributes collected in the database's AttributeIndexDictionary by the
		/// records written before, in index order, so that the indices match on reading.
		/// </summary>
		/// <param name="lDBVersionNumber">The database version written.</param>
		/// <param name="rDB">The database to write to.</param>
		public static void WriteAllAttributesToDB(int lDBVersionNumber, IwDatabaseIO rDB)
		{
			IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
			foreach (System.Collections.Generic.KeyValuePair<IwAttribute, int> entry in System.Linq.Enumerable.OrderBy(rDB.AttributeIndexDictionary, e => e.Value))
			{
				attributes.Add(entry.Key);
			}
			Teltazo.SolidsSharp.Brep.IwBrepData.WriteAllAttributesToDB(attributes, rDB);
		}
		/// <summary>
		/// Reads the attributes written by <see cref="WriteAllAttributesToDB"/> and moves the
		/// users of each placeholder in rAllAttributes to the attribute read in its place.
		/// </summary>
		/// <param name="rAllAttributes">The placeholders made while reading the records.</param>
		/// <param name="rDB">The database to read from.</param>
		/// <param name="lDBVersionNumber">The database version read.</param>
		public static void ReadAllAttributesFromDB(IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO rDB, int lDBVersionNumber)
		{
			Teltazo.SolidsSharp.Brep.IwBrepData.ReadAllAttributesFromDB(rAllAttributes, rDB);
		}
		#endregion Database lists

		/// <summary>
		/// Writes id, behaviour and user count to the console.
		/// </summary>
		public override void Dump()
		{
			Console.WriteLine("IwAttribute id = {0} behavior = {1} users = {2}", m_lAttributeId, m_eBehavior, GetNumberUsers());
		}
	}
}
