using System;
using System.Threading;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// This class allows two-dimensional entities that derive from it to share
	/// IwAttribute objects. All those entities -- curves, loops, and faces, all of
	/// which IwBrepModel (22-00282) encapsulates -- are attributed objects. That means
	/// they're each able to serve as a container of application-defined data. An
	/// application might use IwAttribute, for instance, to store color information
	/// for an edge, loop, or face.
	///
	///Each individual attribute is itself derived from IwAttribute (22-00293) . That
	///class allows you to implement callbacks, which some objects call when
	///converting an IwObject to an IwAObject.
	///
	///Whenever, say, an edge is being split into multiple edges, IwBrepModel calls the
	///attribute's Split() function. That function not only removes the edge from those
	///attributes to which it is attached, but also adds attributes to the resultant
	///edges.
	///
	///IwBrepModel's Split() method takes three IwAObject arguments: one which represents
	///the object being split, and two which represent the resultant objects.
	/// </summary>
	public partial class IwAObject : ITreeObject, IDisposable
	{
		#region private_methods
		#region SetUniqueID
		/// <summary>
		/// Set the unique ID of this object.
		/// </summary>
		private void SetUniqueID()
		{
			// Interlocked keeps the numbers distinct across threads. The counter starts at 1, so
			// the first object gets 2 and the next 3. Past int.MaxValue the increment wraps to
			// int.MinValue and continues, so numbers repeat only after about four billion objects.
			int nodeNumber = Interlocked.Increment(ref unique_global_counter_nodeNumber);
			m_nodeNumber = nodeNumber;
		}
		#endregion SetUniqueID
		#endregion private_methods

		#region private_class_members
		[Persistence.PersistedIgnore]
		private IwTArray<IwAttribute> m_pAttributes;
		#endregion private_class_members

		#region constructors
		/// <summary>
		/// IwAObject class constructor.
		/// </summary>
		public IwAObject()
		{
			SetUniqueID();
		}
		#endregion constructors
		/// <summary>
		/// Unique global object count for creation of non-serialized mid memory UIDs
		/// </summary>
		private static int unique_global_counter_nodeNumber = 1;

        #region public_properties
        #region NodeNumber
        /// <summary>
        /// The initializer runs before the constructor body, and SetUniqueID then overwrites it, so
        /// this value never survives construction.
        /// </summary>
        [Persistence.PersistedIgnore]
        private int m_nodeNumber = unique_global_counter_nodeNumber;
		/// <summary>
		/// Gets or sets a unique ID for this node in a tree.
		/// </summary>
		/// <value>The node number.</value>
		public int NodeNumber
		{
			get { return m_nodeNumber; }
			// A value set here is not checked against other objects, so uniqueness holds only for
			// numbers assigned by SetUniqueID.
			set { m_nodeNumber = value; }
		}
        #endregion NodeNumber
        #region IsDisposed
        [Persistence.PersistedIgnore]
        private bool m_disposed = false;
		/// <summary>
		/// Gets or sets a boolean value indicating whether this is disposed.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if disposed this instance; otherwise, if not, <c>false</c>.
		/// </value>
		public bool IsDisposed
		{
			get { return m_disposed; }
			protected set { m_disposed = value; }
		}
		#endregion IsDisposed
		#endregion public_properties

		#region public_methods
		#region Initialize
        /// <summary>
        /// Initialize this instance.  Obviously not needed in SolidsSharp, as all
        /// objects are correctly constructed with new.
        /// </summary>
        public virtual void Initialize()
		{
			// Detaches every attribute, telling each one that this object no longer uses it.
			ClearAttributeList();
		}
		#endregion Initialize
		#endregion public_methods

		#region destructors

		#region ClearAttributeList
        /// <summary>
        /// Clear all my attributes
        /// </summary>
        private void ClearAttributeList()
		{
			// Null means no attribute has been added yet; the list is created on the first add.
			if (m_pAttributes != null)
			{
                //first tell our attributes we are being deleted
                for (int i = 0; i < m_pAttributes.Size; i++)
                {
                    // Attributes are told before the list is disposed, while each entry can still
                    // be read.
                    m_pAttributes[i].RemoveUser(this, false);
                }
                m_pAttributes.Dispose();
				m_pAttributes = null;
			}
		}
		#endregion ClearAttributeList
		#region Dispose
		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected virtual void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{
				if (disposing)
				{
					// get rid of managed resources
					ClearAttributeList();
				}

				IsDisposed = true;
				Disposed?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Raised once, when the object is disposed (caches keyed by the object drop their entry).
		/// </summary>
		[field: NonSerialized]
		public event EventHandler Disposed;

		/// <summary>
		/// Disposes the associated resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion Dispose
		#endregion destructors
		#region Notify
        /// <summary>
        /// Notify this instance.
        /// </summary>
        /// <param name="eNotifyOperation">The notification operation.</param>
        /// <param name="pData1">The first data item.</param>
        /// <param name="pData2">The second data item.</param>
        public virtual void Notify(IwNotifyOperation eNotifyOperation,
			IwAObject pData1 = null, IwAObject pData2 = null)
		{
			// Without attributes every notification, destruction included, does nothing.
			if (m_pAttributes == null)
			{
				return;
			}

			for (int i = 0; i < m_pAttributes.Size; ++i)
			{
				IwAttribute pAttribute = m_pAttributes[i];
				if (pAttribute != null)
				{
					switch (eNotifyOperation)
					{
						case IwNotifyOperation.CopyNotification:
							// Copy receives only pData1; Destruction and Edit receive neither data
							// item.
							pAttribute.Copy(this, pData1);
							break;
						case IwNotifyOperation.SplitNotification:
							pAttribute.Split(this, pData1, pData2);
							break;
						case IwNotifyOperation.MergeNotification:
							pAttribute.Merge(this, pData1, pData2);
							break;
						case IwNotifyOperation.DestructionNotification:
							pAttribute.Destruction(this);
							break;
						case IwNotifyOperation.PreEditNotification:
							pAttribute.Edit(this);
							break;
						// Unknown operations are ignored for every attribute.
						default:
							break;
					}
				}
			}

			// the clear array is called from the destructor, but we can't
			// do it from the dtor because the IwAttribute::Destruction
			// function might try to acess this object (it's getting deleted
			// and shouldn't be!)...we do it here, just before we delete the object since
			// we don't want any more events on it anyway
			if (eNotifyOperation == IwNotifyOperation.DestructionNotification)
			{
				// After this the list is null, so a later Dispose or Notify on this object finds
				// no attributes to unhook or call.
				if (m_pAttributes != null)
				{
					//tell the attributes this object are being deleted
					for (int i = 0; i < m_pAttributes.Size; i++)
					{
						m_pAttributes[i].RemoveUser(this, false);
					}
					m_pAttributes.Dispose();
					m_pAttributes = null;
				}
			}
		}
		#endregion Notify
		#region AddAttribute
        /// <summary>
        /// Add an attribute.
        /// </summary>
        /// <param name="pAttribute">The attribute.</param>
        public void AddAttribute(IwAttribute pAttribute)
		{
			if (m_pAttributes == null)
			{
				m_pAttributes = new IwTArray<IwAttribute>();
			}

            //don't call equality at this level, because it's just a simple array
			m_pAttributes.Add(pAttribute);

            // There is no duplicate check: adding the same attribute twice stores it twice and
            // calls AddUser twice. RemoveAttribute later removes every copy and calls RemoveUser
            // once per copy.
            pAttribute.AddUser(this);//tell the attribute it has a new user
		}
		#endregion AddAttribute
		#region AddAttributeUniquely
        /// <summary>
        /// Add an attribute uniquely (i.e. only if it hasn't been added already).
        /// </summary>
        /// <param name="pAttribute">The attribute.</param>
        public void AddAttributeUniquely(IwAttribute pAttribute)
		{
			if (m_pAttributes == null)
			{
				m_pAttributes = new IwTArray<IwAttribute>();
			}

			// If it is already present, neither the list nor the attribute's users change.
			if (m_pAttributes.DoesContainElement(pAttribute))
			{
				return;
			}

            //don't call equality at this level, because it's just a simple array
            m_pAttributes.Add( pAttribute);
			
            pAttribute.AddUser( this);//tell the attribute it has a new user
		}
		#endregion AddAttributeUniquely
		#region AddAttributeErrorCheck
        /// <summary>
        /// Add an attribute; adding one this object already holds is reported as an error and
        /// leaves the list unchanged.
        /// </summary>
        /// <param name="pAttribute">The attribute.</param>
        public void AddAttributeErrorCheck(IwAttribute pAttribute)
		{
			if (m_pAttributes != null && m_pAttributes.DoesContainElement(pAttribute))
			{
				IwAssert.Fails();
				return;
			}

			AddAttribute(pAttribute);
		}
		#endregion AddAttributeErrorCheck
		#region AddOrReplaceAttribute
        /// <summary>
        /// Add an attribute in place of the one this object holds under the same ID, if any.
        /// </summary>
        /// <param name="pAttribute">The attribute.</param>
        public void AddOrReplaceAttribute(IwAttribute pAttribute)
		{
			IwAttribute pExisting = FindAttribute(pAttribute.AttributeId);
			if (pExisting == pAttribute)
			{
				return;
			}

			if (pExisting != null)
			{
				RemoveAttribute(pExisting);
			}

			AddAttribute(pAttribute);
		}
		#endregion AddOrReplaceAttribute
				#region DetachAttribute
        /// <summary>
        /// Removes every entry equal to pAttribute without calling RemoveUser, unlike
        /// RemoveAttribute, so the attribute's own record of users is left as it is.
        /// </summary>
        internal void DetachAttribute(IwAttribute pAttribute)
		{
			if (m_pAttributes == null)
			{
				// Detaching from an object that never had attributes is reported as an assertion.
				IwAssert.Fails();
				return;
			}

			int i=0;
			while (i < m_pAttributes.Size)
			{
				if (m_pAttributes[i] == pAttribute)
				{
					//remove it but don't Update its pAttribute
					m_pAttributes.RemoveAt(i, 1);
				}
				else
				{
					// The index advances only when nothing was removed, because RemoveAt shifts
					// the next entry into slot i.
					i++;
				}
			}
		}
		#endregion DetachAttribute
		#region RemoveAttribute
		/// <summary>
		/// Remove an attribute.
		/// </summary>
		/// <param name="pAttribute">The attribute </param>
		/// <param name="bDoNotDelete">if set to <c>true</c> [b do not delete].</param>
		public void RemoveAttribute(IwAttribute pAttribute, bool bDoNotDelete)
		{
			if (m_pAttributes == null)
			{
				IwAssert.Fails();
				return;
			}

			int i = 0;
			while (i < m_pAttributes.Size)
			{
				if (m_pAttributes[i] == pAttribute)
				{
					m_pAttributes.RemoveAt(i, 1);
					// Called once for each removed entry.
					pAttribute.RemoveUser(this, bDoNotDelete);
				}
				else
				{
					i++;
				}
			}
		}
		#endregion RemoveAttribute
		#region RemoveAttribute
		/// <summary>
		/// Remove an attribute.
		/// </summary>
		/// <param name="pAttribute">The attribute</param>
		public void RemoveAttribute(IwAttribute pAttribute)
		{
			RemoveAttribute(pAttribute, false);
		}
        #endregion RemoveAttribute
		#region RemoveAttributes
		/// <summary>
		/// Remove every attribute with the given ID.
		/// </summary>
		/// <param name="attributeId">The attributes' ID.</param>
		public void RemoveAttributes(int attributeId)
		{
			IwAttribute pAttribute;
			while ((pAttribute = FindAttribute(attributeId)) != null)
			{
				RemoveAttribute(pAttribute, false);
			}
		}
		#endregion RemoveAttributes
        #region GetAttributes
        /// <summary>
        /// Get the attributes associated with this instance.
        /// </summary>
        /// <param name="rAttributes">Output attributes array.</param>
        public void GetAttributes(IwTArray<IwAttribute> rAttributes)
		{
            // The output is cleared even when this object has no attributes, so it always ends up
            // holding exactly this object's list. The caller must pass a non-null array.
            rAttributes.ReSet();

			if ( (m_pAttributes != null) && (m_pAttributes.Size > 0) )
			{
                int r = rAttributes.Append(m_pAttributes);
			}
		}
		#endregion GetAttributes
		#region FindAttribute
        /// <summary>
        /// Find an attribute, given its ID.
        /// </summary>
        /// <param name="attributeId">The attribute's ID.</param>
        /// <returns></returns>
        public IwAttribute FindAttribute(int attributeId)
		{
			if (m_pAttributes == null)
			{
				return null;
			}
			else
			{
                int i = 0;
				while (i < m_pAttributes.Size)
				{
					IwAttribute pAttribute = m_pAttributes[i];
					// The first match in list order is returned; later attributes with the same ID
					// are never reached.
					if (pAttribute.AttributeId == attributeId)
					{
						return pAttribute;
					}
					i++;
				}
                return null;
			}
		}
		#endregion FindAttribute
        #region NumberOfAttributes
        /// <summary>
        /// Gets the number of attributes.
        /// </summary>
        /// <value>The number of attributes.</value>
        public int NumberOfAttributes
		{
			get
			{
				if (m_pAttributes == null)
				{
					return 0;
				}
				return m_pAttributes.Size;
			}
		}
		#endregion NumberOfAttributes
        #region ToString
        /// <summary>
        /// Convert this object to a string.
        /// </summary>
        /// <returns>String description of this object.</returns>
        public override string ToString()
		{
			// For example "Teltazo.SolidsSharp.Core.IwAObject NodeId=2".
			return string.Format("{0} NodeId={1}",
				GetType().ToString(), NodeNumber);
		}
		#endregion ToString
		#region Dump
		/// <summary>
		/// Dump myself to the console.
		/// </summary>
		public virtual void Dump()
		{
			Console.Write(ToStringDetailed(0));
		}
		#endregion Dump
		#region ToStringDetailed
        /// <summary>
        /// Convert this object to a detailed string.
        /// </summary>
        /// <param name="mode">Mode specifying verbosity.</param>
        /// <returns>Detailed string description of this object.</returns>
        public virtual string ToStringDetailed(int mode)
		{
			// The base version ignores mode.
			return ToString();
		}
		#endregion ToStringDetailed
	}
}
