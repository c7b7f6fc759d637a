using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Base of the database records of topology and polygon elements. A record keeps the
	/// attributes of its element as indices into the list of all attributes written with the
	/// model.
	/// </summary>
	public class IwAttributeData
	{
		/// <summary>
		/// Indices of the element's attributes in the list of all attributes, or null if none.
		/// </summary>
		internal IwTArray<int> m_attributes;

		/// <summary>
		/// Builds the attribute index list of pObject: each attribute gets the index it already
		/// has in rAttributes (looked up in crAttributeIndexMap), or is appended to rAttributes
		/// and recorded in the map. rIndices is null when the object has no attributes.
		/// </summary>
		/// <param name="pObject">The object whose attributes are listed.</param>
		/// <param name="rIndices">The indices of its attributes, or null.</param>
		/// <param name="rAttributes">All attributes collected so far.</param>
		/// <param name="crAttributeIndexMap">Index in rAttributes of each attribute collected.</param>
		internal static void ComputeAttributeConnectionTable(IwAObject pObject, out IwTArray<int> rIndices,
			IwTArray<IwAttribute> rAttributes, Dictionary<IwAObject, int> crAttributeIndexMap)
		{
			rIndices = null;
			if (pObject == null || pObject.NumberOfAttributes == 0)
			{
				return;
			}
			IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
			pObject.GetAttributes(attributes);
			rIndices = new IwTArray<int>(attributes.Size);
			for (int i = 0; i < attributes.Size; i++)
			{
				IwAttribute pAttribute = attributes[i];
				if (!crAttributeIndexMap.TryGetValue(pAttribute, out int lIndex))
				{
					lIndex = rAttributes.Size;
					rAttributes.Add(pAttribute);
					crAttributeIndexMap[pAttribute] = lIndex;
				}
				rIndices.Add(lIndex);
			}
		}

		/// <summary>
		/// Writes an attribute index list: its count (0 when null), then each index.
		/// </summary>
		internal static void WriteAttributeIndices(IwTArray<int> aIndices, IwDatabaseIO rDB)
		{
			int lCount = aIndices == null ? 0 : aIndices.Size;
			rDB.WriteInt(lCount);
			for (int i = 0; i < lCount; i++)
			{
				rDB.WriteInt(aIndices[i]);
			}
		}

		/// <summary>
		/// Reads an attribute index list written by <see cref="WriteAttributeIndices(IwTArray{int}, IwDatabaseIO)"/>;
		/// the indices point into rAllAttributes. raIndices is null when the count is 0. The
		/// attributes themselves are written after the records, so an index past the end of
		/// rAllAttributes gets placeholders up to it; IwBrepData.ReadAllAttributesFromDB later
		/// moves their users to the attributes read.
		/// </summary>
		internal static void ReadAttributeIndices(IwTArray<IwAttribute> rAllAttributes, out IwTArray<int> raIndices, IwDatabaseIO rDB)
		{
			raIndices = null;
			rDB.ReadInt(out int lCount);
			if (lCount == 0)
			{
				return;
			}
			raIndices = new IwTArray<int>(lCount);
			for (int i = 0; i < lCount; i++)
			{
				rDB.ReadInt(out int lIndex);
				raIndices.Add(lIndex);
				while (rAllAttributes.Size <= lIndex)
				{
					rAllAttributes.Add(new IwAttribute(0));
				}
			}
		}
	}
}
