using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Core
{
	/**
	   @brief Create a one to many (or many to one) link between two types.
		
		This creates a one to many link between two types.  For example, the 
		TYPE1 could be IwBrep, and the TYPE2 could be IwFace.  The Relation
		will then map from each brep to a set of faces and from each face to
		a brep.

		IwRelation does not keep a copy of all the parts it added.  It simply keeps 
		the relation between the items.  Each side is stored in a Dictionary whose
		value is either a single related object or a HashSet of related objects.
	*/
	[System.Serializable]
	public class IwRelation<TYPE1, TYPE2>
		where TYPE1 : class
		where TYPE2 : class
	{
		// Fields
		private IwRelationCardinalityType m_eCardinality;

		/// <summary>
		/// Each value is either one related object, or a HashSet once a key has two or more
		/// partners. Readers must check for both forms.
		/// </summary>
		private Dictionary<TYPE1, Object> m_vFirstToSecond = new Dictionary<TYPE1, Object>();
		private Dictionary<TYPE2, Object> m_vSecondToFirst = new Dictionary<TYPE2, Object>();

		#region Lifecycle
		/**
		@brief Initialize IwRelation.
			@param eCardinality Indicates how the objects will be linked.
		*/
		public IwRelation(IwRelationCardinalityType eCardinality)
		{
			m_eCardinality = eCardinality;
		}
		#endregion

		#region Relation methods


		/**
			@brief Sets up the relationship between a first and second object.
		
			@param pFirst The first object to add into the relationship.
			@param pSecond The second object to add into the relationship.
		
			For example if this relationship is one to one then there can only be one
			entry for pFirst and one entry for pSecond.  If this relationship were 
			one to many then pFirst could have many pSecond objects.
		*/

		public void RelatePair(TYPE1 pFirst, TYPE2 pSecond)
		{
			IwStatus sts = IwStatus.Success;

			// A null on either side is rejected before any lookup, so neither dictionary ever gets
			// a null key.
			if (pFirst == null || pSecond == null)
			{
						IwAssert.Fails();
						return;
			}

			object vFirst2Second_PointerValue = null;
			if (m_vFirstToSecond.ContainsKey(pFirst))
			{
				vFirst2Second_PointerValue = this.m_vFirstToSecond[pFirst];
			}

			object vSecond2First_PointerValue = null;
			if (m_vSecondToFirst.ContainsKey(pSecond))
			{
				vSecond2First_PointerValue = this.m_vSecondToFirst[pSecond];
			}

			if (this.m_eCardinality == IwRelationCardinalityType.OneToOne)
			{
				// Neither pFirst nor pSecond may already be in the relation.
				if (vSecond2First_PointerValue != null || vFirst2Second_PointerValue != null)
				{
					// The sts value is unused on this path, because the method returns directly.
					IwAssert.Message(A.ac.ij(33730));
					sts = IwStatus.Error;
					return;
				}

				m_vFirstToSecond.Add(pFirst, pSecond);
				m_vSecondToFirst.Add(pSecond, pFirst);
				return;
			}

			// OneToMany and ManyToOne errors only set sts, which skips the linking step below.
			// ManyToMany and any other cardinality go straight to linking.
			if (m_eCardinality == IwRelationCardinalityType.OneToMany)
			{
				if (vSecond2First_PointerValue != null)
				{
					IwAssert.Message(A.ac.ij(33730));   
					sts = IwStatus.Error;
					
				}
			}

			if (m_eCardinality == IwRelationCardinalityType.ManyToOne)
			{
				if (vFirst2Second_PointerValue != null)
				{
					IwAssert.Message(A.ac.ij(33730));
					sts = IwStatus.Error;
					
				}
			}
		
			if(sts == IwStatus.Success)
			{
				if (vFirst2Second_PointerValue == null)
				{
					m_vFirstToSecond.Add(pFirst, pSecond);
				}
				else
				{
					Object o = vFirst2Second_PointerValue;
					if (o is HashSet<TYPE2>)
					{
						HashSet<TYPE2> set = (HashSet<TYPE2>)o;
						if (!set.Contains(pSecond))
						{
							set.Add(pSecond);
						}
					}
					else if (!Object.Equals(o, pSecond))
					{
						// A single stored value is promoted to a HashSet when a second partner
						// arrives. The key is removed first because Dictionary.Add throws on an
						// existing key.
						bool bResult = m_vFirstToSecond.Remove(pFirst);
						HashSet<TYPE2> set = new HashSet<TYPE2>();
						bool bOne = set.Add((TYPE2)vFirst2Second_PointerValue);
						if (!set.Contains(pSecond))
						{
							bool bTwo = set.Add(pSecond);
						}
						m_vFirstToSecond.Add(pFirst, set);
					}
				}
							
				if (vSecond2First_PointerValue == null)
				{
					m_vSecondToFirst.Add(pSecond, pFirst);
				}
				else
				{
					Object o = vSecond2First_PointerValue;
					if (o is HashSet<TYPE1>)
					{
						HashSet<TYPE1> set = (HashSet<TYPE1>)o;
						if (!set.Contains(pFirst))
						{

							set.Add (pFirst);
						}
					}
					else if (!Object.Equals(o, pFirst))
					{
						bool bResult = m_vSecondToFirst.Remove(pSecond);
						HashSet<TYPE1> set = new HashSet<TYPE1>();
						bool bOne = set.Add ((TYPE1)vSecond2First_PointerValue);
						if (!set.Contains (pFirst))
						{
							set.Add (pFirst);
						}
						m_vSecondToFirst.Add (pSecond, set);
					}
				}
			}
		}

		/// <summary>
		/// Needs at least two seconds. No cardinality check is made, and Dictionary.Add throws if
		/// any second is already related.
		/// </summary>
		public void RelateToMany(TYPE1 pFirst, IwTArray<TYPE2> crSeconds) 
		{
			IwAssert.NotNull(pFirst);
			IwAssert.IsTrue(crSeconds.Size > 1);
			
			foreach(TYPE2 pSecond in crSeconds)
			{
				this.m_vSecondToFirst.Add(pSecond, pFirst);
			}

			if (!this.m_vFirstToSecond.ContainsKey(pFirst))
			{
				HashSet<TYPE2> set = new HashSet<TYPE2>();
				foreach(TYPE2 pSecond in crSeconds)
				{
					if (!set.Contains(pSecond))
					{
						set.Add(pSecond);
					}
				}
				this.m_vFirstToSecond.Add (pFirst, set);
				return;
			}


			Object o = this.m_vFirstToSecond[pFirst];

			if (o is HashSet<TYPE2>)
			{
				HashSet<TYPE2> set = (HashSet<TYPE2>)o;
				foreach(TYPE2 pSecond in crSeconds)
				{
					if (!set.Contains(pSecond))
					{
						set.Add(pSecond);
					}
				}
			}
			else
			{
				bool foo = this.m_vFirstToSecond.Remove (pFirst);
				HashSet<TYPE2> set = new HashSet<TYPE2>();
				// Promotes the existing single second to a set before the new seconds are added.
				bool bOne = set.Add (o as TYPE2);
				foreach(TYPE2 pSecond in crSeconds)
				{
					if (!set.Contains(pSecond))
					{
						set.Add(pSecond);
					}
				}
				this.m_vFirstToSecond.Add (pFirst, set);
			}
		}


		/**
			@brief Moves the second objects in one first object over to a new first.
		
			@param source The first object being removed.
			@param destination The first object being added.
		
			If there are any pairs mapping to source, move them over to map to destination.
		*/
		public void MoveSeconds(TYPE1 source, TYPE1 destination)
		{
			if (!m_vFirstToSecond.ContainsKey(source))
			{
				return;
			}

			// The seconds are unlinked from source before being relinked, so RelateToMany and
			// RelatePair do not find them already mapped.
			Object o = m_vFirstToSecond[source];
			bool bResult = m_vFirstToSecond.Remove(source);
			if(o is HashSet<TYPE2>)
			{
				HashSet<TYPE2> set = (HashSet<TYPE2>)o;
				IwTArray<TYPE2> foo = new IwTArray<TYPE2>();
				foreach(TYPE2 t in set)
				{
					bool result = m_vSecondToFirst.Remove(t);
					foo.Add (t);
				}
				
				RelateToMany(destination, foo);
				// The old set is cleared after its members have been copied into a new array, so
				// any earlier reference to that set sees it empty.
				set.Clear();
				
			}
			else
			{
				bool result = m_vSecondToFirst.Remove (o as TYPE2);
				// RelatePair applies the cardinality rules, so on a ManyToOne relation this fails
				// if destination is already related.
				RelatePair(destination, o as TYPE2);
			}
		}
		
		/* Remove the reference to a second object.
	
			second  The object to remove from the relation.	
	
			Removes all pairs that reference second from the relation.
	 */
	public void RemoveSecond(TYPE2 second)
	{
			// The firsts are copied into an array first, because RemovePair changes the
			// dictionaries that would otherwise be iterated.
			IwTArray<TYPE1> firsts = new IwTArray<TYPE1>();
			GetFirsts(second, firsts);
			foreach(TYPE1 t in firsts)
			{
				RemovePair(t, second);
			}
	}

	/* Remove the reference to a first object.
	
	    first  The object to remove from the relation.	
	
	    Removes all pairs that reference first from the relation.
	 */
	public void RemoveFirst(TYPE1 first)
	{
			IwTArray<TYPE2> seconds = new IwTArray<TYPE2>();
			GetSeconds(first, seconds);
			foreach(TYPE2 t in seconds)
			{
				RemovePair(first, t);
			}
	}

	/**
		@brief Remove the relationship between two objects.
	
		@param pFirst The first object to remove from the relationship.
		@param pSecond The second object to remove from the relationship.
	
		Removes pSecond from the entry of pFirst and pFirst from the entry of pSecond.
		If the given first and second are not related, an assertion message is issued.
	*/
	public void RemovePair(TYPE1 pFirst, TYPE2 pSecond)
	{
		// The indexer throws KeyNotFoundException when either object is absent, so both objects
		// must already be in the relation before this is called.
		Object findFirst = this.m_vFirstToSecond[pFirst];
		Object findSecond = this.m_vSecondToFirst[pSecond];
		if (findFirst == null || findSecond == null)
		{
			IwAssert.Message(A.ac.ij(33730));
			IwAssert.Fails();
		}

		Object o = findFirst;
		Object p = findSecond;
		if (o is HashSet<TYPE2>)
		{
			HashSet<TYPE2> set = (HashSet<TYPE2>)o;
			if (!set.Contains(pSecond))
			{
				IwAssert.Message(A.ac.ij(33730));
			}
			else
			{
				bool t = set.Remove(pSecond);
				// A set shrunk to one member is turned back into a single stored value, which
				// keeps GetSecond working for that key.
				if (set.Count == 1)
				{
					bool f = m_vFirstToSecond.Remove(pFirst);
					foreach(TYPE2 t2 in set)
					{
						this.m_vFirstToSecond.Add(pFirst, t2);
						break;
					}
				}		
			}
		}
		else
		{
			if (o == pSecond)
			{
				bool f = m_vFirstToSecond.Remove(pFirst);
			}
			else
			{
				IwAssert.Message(A.ac.ij(33730));
			}
		}

		if (p is HashSet<TYPE1>)
		{
			HashSet<TYPE1> set = (HashSet<TYPE1>)p;
			if (!set.Contains(pFirst))
			{
				IwAssert.Message(A.ac.ij(33730));
				// This returns early, which skips nothing further, since this is the last step.
				return;
			}
			else
			{
				bool f = set.Remove(pFirst);
				if (set.Count == 1)
				{
					bool t = m_vSecondToFirst.Remove(pSecond);
					foreach(TYPE1 t2 in set)
					{
						this.m_vSecondToFirst.Add(pSecond, t2);
						break;
					}
				}
			}
		}
		else
		{
			if (p == pFirst)
			{
				bool f = m_vSecondToFirst.Remove(pSecond);
				return;
			}
			else
			{
				IwAssert.Message(A.ac.ij(33730));
			}
		}
	}

	/**
		@brief Remove all first - second Relations.
		
		This will delete all entries in the dictionaries, and also clear the HashSets
		that could have been allocated to map the TYPE1, TYPE2 relation.
	*/
	public void Clear()
	{
		// Clear empties only sets typed as HashSet<Object>. Sets created with TYPE1 or TYPE2 do
		// not match this cast and are simply dropped when the dictionaries are cleared.
		IwTArray<Object> foo = new IwTArray<Object>();

		if (this.m_eCardinality == IwRelationCardinalityType.OneToMany || m_eCardinality == IwRelationCardinalityType.ManyToMany)
		{
			this.GetAllFirstValues(foo);
			for (int i = 0; i < foo.Size; i++)
			{
				HashSet<Object> set = foo[i] as HashSet<Object>;
				if (set != null)
				{
					set.Clear();
				}

			}

		}
		if (this.m_eCardinality == IwRelationCardinalityType.ManyToOne || m_eCardinality == IwRelationCardinalityType.ManyToMany)
		{
			// foo is refilled here, because GetAllSecondValues resets it first.
			this.GetAllSecondValues(foo);
			for (int i = 0; i < foo.Size; i++)
			{
				HashSet<Object> set = foo[i] as HashSet<Object>;
				if (set != null)
				{
					set.Clear();
				}
			}
		}
		this.m_vFirstToSecond.Clear();
		this.m_vSecondToFirst.Clear();
	}

	/**
		@brief Obtain the second object given a first.

		@param pFirst The first object.
	
		This method obtains the single second object related to the first.
		Returns null if there is none or if the first maps to several seconds.
	*/
	public TYPE2 GetSecond(TYPE1 pFirst)
	{
		if (!m_vFirstToSecond.ContainsKey(pFirst))
		{
			return default(TYPE2);
		}

		Object vSecond = this.m_vFirstToSecond[pFirst];
		TYPE2 pSecond;
		if (vSecond == null)
		{
			return default(TYPE2);
		}
		else if (vSecond is HashSet<TYPE2>)
		{
			// Asking for a single second when several are related is an error, and it returns null
			// rather than picking one of them.
			IwAssert.Message(A.ac.ij(1922));
			return default(TYPE2);
		}
		else
		{
			pSecond = (TYPE2)vSecond;
			if (pSecond == null)
			{
				IwAssert.Message(A.ac.ij(1922));
			}
		}
		return pSecond;
	}

	/**
		@brief Obtain the first object given a second.

		@param pSecond The second object.
	
		This is the counterpart of the GetSecond function, and returns the first given a second.
	*/
	public TYPE1 GetFirst(TYPE2 pSecond)
	{

		if (!m_vSecondToFirst.ContainsKey(pSecond))
		{
			return default(TYPE1);
		}

		Object vFirst = this.m_vSecondToFirst[pSecond];

		TYPE1 pFirst;

		if (vFirst == null)
		{
			return default(TYPE1);
		}
		else if (vFirst is HashSet<TYPE1>)
		{
			IwAssert.Message(A.ac.ij(1922));
			return default(TYPE1);
		}
		else
		{
			pFirst = (TYPE1)vFirst;
			if (pFirst == null)
			{
				IwAssert.Message(A.ac.ij(1922));
			}
		}
		return pFirst;
	}

	/// <summary>Map-style read of the single second related to a first (null if none).</summary>
	public TYPE2 this[TYPE1 pFirst] => GetSecond(pFirst);

	/// <summary>True when the second is related to any first.</summary>
	public bool ContainsValue(TYPE2 pSecond) => m_vSecondToFirst.ContainsKey(pSecond);

	/// <summary>Map-style removal of every pair holding the second.</summary>
	public void RemoveValue(TYPE2 pSecond) => RemoveSecond(pSecond);

	/**
		@brief Obtain all the second objects from a given first.
		
		@param pFirst The first object that the seconds are mapped to.
		@param rSeconds The IwTArray that is to be filled with the returned seconds.
	 */
	public void GetSeconds(TYPE1 pFirst, IwTArray<TYPE2> rSeconds)
	{
		// The output array is always reset, so an unrelated first gives an empty array.
		rSeconds.ReSet();

		if (!m_vFirstToSecond.ContainsKey(pFirst))
		{
			return;
		}

		Object vSecond = this.m_vFirstToSecond[pFirst];
		if (vSecond != null && vSecond is HashSet<TYPE2>)
		{
			HashSet<TYPE2> set = (HashSet<TYPE2>)vSecond;
			foreach(TYPE2 t in set)
			{
				rSeconds.Add(t);
			}
		}
		else if (vSecond != null)
		{
			rSeconds.Add((TYPE2)vSecond);
		}
	}

	/**
		@brief Obtain the number of second objects from a given first.
		
		@param pFirst The first object that the seconds are mapped to.
		
		returns int, the count, or 0 if no seconds mapped to first.		
	 */
	public int GetSecondsCount(TYPE1 pFirst)
	{
		if (!m_vFirstToSecond.ContainsKey(pFirst))
		{
			return 0;
		}

		Object vSecond = this.m_vFirstToSecond[pFirst];
		if (vSecond != null && vSecond is HashSet<TYPE2>)
		{
			HashSet<TYPE2> set = (HashSet<TYPE2>)vSecond;
			return set.Count; 
		}
		else if (vSecond != null)
		{
			return 1;
		}
		return 0;
	}

	/**
		@brief Obtain the number of first objects from a given second.
		
		@param pSecond The second object that the firsts are mapped to.
		
		returns int, the count, or 0 if no firsts mapped to second.		
	 */
	public int GetFirstsCount(TYPE2 pSecond)
	{
		if (!m_vSecondToFirst.ContainsKey(pSecond))
		{
			return 0;
		}

		Object vFirst = m_vSecondToFirst[pSecond];
		if (vFirst != null && vFirst is HashSet<TYPE1>)
		{
			HashSet<TYPE1> set = (HashSet<TYPE1>)vFirst;
			return set.Count; 
		}
		else if (vFirst != null)
		{
			return 1;
		}
		return 0;
	}

	/**
		@brief Obtain all the first objects from a given second.
		
		@param pSecond The second object that the firsts are mapped to.
		@param rFirsts The IwTArray that is to be filled with the returned firsts.
	 */
	public void GetFirsts(TYPE2 pSecond, IwTArray<TYPE1> rFirsts)
	{
		rFirsts.ReSet();

		if (!m_vSecondToFirst.ContainsKey(pSecond))
		{
			return;
		}

		Object vFirst = m_vSecondToFirst[pSecond];
		if (vFirst != null && vFirst is HashSet<TYPE1>)
		{
			HashSet<TYPE1> set = (HashSet<TYPE1>)vFirst;
			foreach(TYPE1 t in set)
			{
				rFirsts.Add(t);
			}
		}
		else if (vFirst != null)
		{
			rFirsts.Add((TYPE1)vFirst);
		}
	}

	/**
		@brief Obtain all the TYPE1 objects stored by the IwRelation.
		
		@param rFirsts The IwTArray that is to contain all the TYPE1 objects.
	
		This function clears out the existing IwTArray in rFirsts and populates it with the TYPE1 objects 
		stored by the IwRelation.
	 */
	public void GetAllFirsts(IwTArray<TYPE1> rFirsts)
	{
		rFirsts.ReSet();
		foreach(KeyValuePair<TYPE1, Object> kvp in this.m_vFirstToSecond)
		{
			rFirsts.Add(kvp.Key);
		}
	}

	/**
		@brief Obtain all the TYPE2 objects stored by the IwRelation.
		
		@param rSeconds The IwTArray that is to contain all the TYPE2 objects.
	
		This function clears out the existing IwTArray in rSeconds and populates it with the TYPE2 objects 
		stored by the IwRelation.	
	 */
	public void GetAllSeconds(IwTArray<TYPE2> rSeconds)
	{
		rSeconds.ReSet();
		foreach(KeyValuePair<TYPE2, Object> kvp in this.m_vSecondToFirst)
		{
			rSeconds.Add(kvp.Key);
		}
	}	

	/**
		@brief Obtain all the values stored for the first objects.
				
		@param rFirstValues The values stored in the IwRelation
	
		This function clears out the existing IwTArray<Object> in rFirstValues and populates it with the
		values (single seconds or sets of seconds) mapped from the TYPE1 objects.
	 */

	public void GetAllFirstValues(IwTArray<Object> rFirstValues)
	{
		rFirstValues.ReSet();

		foreach (KeyValuePair<TYPE1, Object> kvp in this.m_vFirstToSecond)
		{
			rFirstValues.Add(kvp.Value);
		}

	}

	/**
		@brief Obtain all the values stored for the second objects.
				
		@param rSecondValues The values stored in the IwRelation
	
		This function clears out the existing IwTArray<Object> in rSecondValues and populates it with the
		values (single firsts or sets of firsts) mapped from the TYPE2 objects.
	 */

	public void GetAllSecondValues(IwTArray<Object> rSecondValues)
	{
		rSecondValues.ReSet();
		foreach (KeyValuePair<TYPE2, Object> kvp in this.m_vSecondToFirst)
		{
			rSecondValues.Add(kvp.Value);
		}
	}
	#endregion
	}
}
