/*
 * Indexes database objects by GUID and gives each a 1-based integer ID, which is written back into
 * the object's UniqueId and kept in a second map from ID to object. GenerateUniqueIDs rebuilds
 * every ID in the GUID dictionary's enumeration order. AddObject, RemoveObject and
 * GenerateFromObjectList all call it, so an object's ID can change whenever the set changes.
 * AddObjectFast skips renumbering, which leaves the ID lookup stale until GenerateUniqueIDs runs.
 * Both indexers return null for an unknown key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core;

[PersistedValueContract("psiw.solidsharp.core.iwuniqueguidmapper-t1", 1)]
public class IwUniqueGuidMapper<T> : IwAObject where T : IwDataBaseObject
{
	private Dictionary<Guid, T> m_guidMapper = new Dictionary<Guid, T>();

	private Dictionary<int, T> m_idMapper = new Dictionary<int, T>();

	public IwUniqueGuidMapper()
	{
	}

	protected override void Dispose(bool disposing)
	{
		if (!base.IsDisposed)
		{
			if (disposing)
			{
				m_guidMapper = null;
			}
			base.Dispose(disposing);
		}
	}

	public IwUniqueGuidMapper(IwTArray<T> objectList)
	{
		GenerateFromObjectList(objectList);
	}

	public IwTArray<T> GetObjectList()
	{
		IwTArray<T> objects = new IwTArray<T>();
		foreach (KeyValuePair<Guid, T> guidEntry in m_guidMapper)
		{
			objects.Add(guidEntry.Value);
		}
		return objects;
	}

	/// <summary>
	/// Equals the highest ID only while IDs are current; after AddObjectFast it also counts objects
	/// that have no ID yet.
	/// </summary>
	public int GetMaxUniqueID()
	{
		return m_guidMapper.Count;
	}

	public void GenerateFromObjectList(IwTArray<T> objectList)
	{
		m_guidMapper.Clear();
		// When a GUID repeats in the list, the later object is kept.
		foreach (T @object in objectList)
		{
			if (m_guidMapper.ContainsKey(@object.UniqueGUID))
			{
				m_guidMapper.Remove(@object.UniqueGUID);
			}
			m_guidMapper.Add(@object.UniqueGUID, @object);
		}
		GenerateUniqueIDs();
	}

	/// <summary>
	/// Example: three objects get IDs 1, 2 and 3; after one is removed, the other two are
	/// renumbered 1 and 2.
	/// </summary>
	public void GenerateUniqueIDs()
	{
		m_idMapper.Clear();
		int lNextId = 1;
		foreach (KeyValuePair<Guid, T> guidEntry in m_guidMapper)
		{
			m_idMapper.Add(lNextId, guidEntry.Value);
			guidEntry.Value.UniqueId = lNextId;
			lNextId++;
		}
	}

	public bool ContainsObject(T obj)
	{
		return m_guidMapper.ContainsKey(obj.UniqueGUID);
	}

	public void AddObject(T obj)
	{
		AddObjectFast(obj);
		GenerateUniqueIDs();
	}

	public void AddObjectFast(T obj)
	{
		// A duplicate GUID raises an assertion, and the object already stored is kept.
		if (m_guidMapper.ContainsKey(obj.UniqueGUID))
		{
			IwAssert.Fails();
		}
		else
		{
			m_guidMapper.Add(obj.UniqueGUID, obj);
		}
	}

	public void RemoveObject(T obj)
	{
		if (m_guidMapper.ContainsKey(obj.UniqueGUID))
		{
			m_guidMapper.Remove(obj.UniqueGUID);
			GenerateUniqueIDs();
		}
		else
		{
			IwAssert.Fails();
		}
	}

	public T this[Guid id]
	{
		get
		{
			if (m_guidMapper.ContainsKey(id))
			{
				return m_guidMapper[id];
			}
			return null;
		}
	}

	public T this[int id]
	{
		get
		{
			if (m_idMapper.ContainsKey(id))
			{
				return m_idMapper[id];
			}
			return null;
		}
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendLine();
		stringBuilder.AppendFormat("UniqueGuidMapper - size = {0}", m_guidMapper.Count);
		stringBuilder.AppendLine();
		foreach (KeyValuePair<Guid, T> item in m_guidMapper)
		{
			stringBuilder.AppendFormat("[{0}] - {1}", item.Key, item.Value.UniqueId);
			stringBuilder.AppendLine();
		}
		return stringBuilder.ToString();
	}
}
