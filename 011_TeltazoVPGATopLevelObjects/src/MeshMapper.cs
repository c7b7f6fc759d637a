/*
 * Keeps a many-to-one map from mesh ids to unique ids and answers the reverse question of which
 * mesh ids belong to a unique id. The forward map is an array indexed by mesh id, where 0 means
 * unmapped. CompleteMapping rebuilds the reverse map lazily as a chain of contiguous mesh-id
 * ranges for each unique id. Edits to the forward array clear IsLookupValid, and the reverse
 * lookups and GetAllUniqueIds rebuild first when it is clear. GetAllMeshIds and
 * GetCorrespondingUniqueID read only the forward array.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;

namespace Teltazo.VPGATopLevelObjects;

public class MeshMapper : IDisposable
{
	#region Nested types
	/// <summary>
	/// One run of consecutive mesh ids, StartMeshId to EndMeshId inclusive, sharing a unique id;
	/// NextMapRange is the RangeTable index of that id's next run, or -1 at the chain end.
	/// </summary>
	internal struct MapRange
	{
		internal MapRange(int start, int end, int next)
		{
			StartMeshId = start;
			EndMeshId = end;
			NextMapRange = next;
		}
		internal int StartMeshId;
		internal int EndMeshId;
		internal int NextMapRange;
	}
	#endregion

	#region Private variables and properties
	/// <summary>
	/// Set false by forward edits and Invalidate, so the reverse tables are rebuilt only when
	/// something changed since the last rebuild.
	/// </summary>
	private bool IsLookupValid { get; set; }
	#endregion

	#region Protected properties
	#endregion

	#region Public Properties
	public void Invalidate() => IsLookupValid = false;

	public IwTArray<int> MeshIdToUniqueId { get; set; }
	/// <summary>
	/// Indexed by unique id; holds the RangeTable index of that id's first run, with 0 meaning the
	/// id has no runs.
	/// </summary>
	private IwTArray<int> UniqueIdToMeshIdRangeIndex { get; set; }
	private IwTArray<MapRange> RangeTable { get; set; }
	#endregion

	#region Constructors 
	public MeshMapper()
	{
		MeshIdToUniqueId = new IwTArray<int>();  
		UniqueIdToMeshIdRangeIndex = new IwTArray<int>();
		RangeTable = new IwTArray<MapRange>();
		// Slot 0 is a placeholder so that a zero range index can mean absent; Clear and
		// CompleteMapping re-add it after resetting.
		RangeTable.Add(new MapRange(-1, -1, -1));
		IsLookupValid = true;
	}

	#endregion

	#region Destructors
	public void Dispose()
	{
		MeshIdToUniqueId?.Dispose();
		MeshIdToUniqueId = null;
		UniqueIdToMeshIdRangeIndex?.Dispose();
		UniqueIdToMeshIdRangeIndex = null;
		RangeTable?.Dispose();
		RangeTable = null;
		GC.SuppressFinalize(this);
	}
	#endregion

	#region Virtual Methods
	#endregion

	#region Protected methods
	#endregion

	#region Public methods
	public void Clear()
	{
		MeshIdToUniqueId.ReSet();
		UniqueIdToMeshIdRangeIndex.ReSet();
		RangeTable.ReSet();

		RangeTable.Add(new MapRange(-1, -1, -1));
		IsLookupValid = true;
	}
	public IwTArray<int> GetAllUniqueIds()
	{
		if (!IsLookupValid)
		{
			CompleteMapping();
		}

		IwTArray<int> result = [];
		for(int ii = 1; ii < UniqueIdToMeshIdRangeIndex.Size; ii++)
		{
			if (UniqueIdToMeshIdRangeIndex[ii] != 0)
			{
				result.Add(ii);
			}
		}

		return result;
	}

	public IwTArray<int> GetAllMeshIds()
	{
		IwTArray<int> result = [];
		int size = MeshIdToUniqueId.Size;
		int[] uniqueIds = MeshIdToUniqueId.DataArray;

		result.SetSize(size);
		int[] resultArray = result.DataArray;

		int count = 0;
		for (int ii = 0; ii < size; ii++)
		{
			if (uniqueIds[ii] != 0)
			{
				resultArray[count++] = ii;
			}
		}

		// Shrinks the result to the number of mapped mesh ids, which are listed in ascending
		// order.
		result.SetSize(count);

		return result;
	}

	public void SetMaxMeshId(int maxMeshID)
	{
		// SetMapping does not grow the array, so this must cover every mesh id it will be given.
		MeshIdToUniqueId.SetSize(maxMeshID + 1);
	}

	/// <summary>
	/// Trims trailing zero entries, e.g. [4,0,6,0,0] becomes [4,0,6]; interior zeros stay so mesh
	/// ids keep their positions.
	/// </summary>
	public void CompactMappping()
	{
		int lastEntry = MeshIdToUniqueId.Size;
		while (lastEntry > 0 && MeshIdToUniqueId[lastEntry - 1] == 0)
		{
			lastEntry--;
		}

		MeshIdToUniqueId.SetSizeExact(lastEntry);
	}

	public void SetMapping(int uniqueID, int meshID)
	{
		MeshIdToUniqueId[meshID] = uniqueID;
		IsLookupValid = false;
	}

	public void AddMapping(int uniqueID, int meshID)
	{
		if (MeshIdToUniqueId.Size <= meshID)
		{
			MeshIdToUniqueId.SetSize(meshID + 1);
		}
		MeshIdToUniqueId[meshID] = uniqueID;
		IsLookupValid = false;
	}

	/// <summary>
	/// Groups each run of equal unique ids into one range. For [0,5,5,7,5] it adds 0..0 for id 0,
	/// 1..2 for id 5, 3..3 for id 7, then 4..4 chained after 1..2, so id 5 yields 1, 2, 4. Unmapped
	/// runs are filed under id 0, which the lookups skip.
	/// </summary>
	public void CompleteMapping()
	{
		UniqueIdToMeshIdRangeIndex.ReSet();
		RangeTable.ReSet();
		RangeTable.Add(new MapRange(-1, -1, -1));
		int size = MeshIdToUniqueId.Size;
		for(int ii = 0; ii < size; ii++)
		{
			int uniqueID = MeshIdToUniqueId[ii];
			int endIndex;
			// endIndex counts how many following entries repeat uniqueID, stopping at the array
			// end.
			for (endIndex = 0; ii + endIndex + 1 < size; endIndex++)
			{
				if(MeshIdToUniqueId[ii + endIndex + 1] != uniqueID)
				{
					break;
				}
			}

			AddRange(uniqueID, ii, endIndex);
			// Skips the entries the run covered; the loop increment then moves past its last one.
			ii += endIndex;
		}
		IsLookupValid = true;
	}

	/// <summary>
	/// Appends a range to the end of uniqueId's chain. CompleteMapping resets the range table
	/// before it adds the ranges again.
	/// </summary>
	public void AddRange(int uniqueId, int startIndex, int numDuplicates)
	{
		if (uniqueId >= UniqueIdToMeshIdRangeIndex.Size)
		{
			UniqueIdToMeshIdRangeIndex.SetSize(uniqueId + 1);
		}

		if (UniqueIdToMeshIdRangeIndex[uniqueId] == 0)
		{
			UniqueIdToMeshIdRangeIndex[uniqueId] = RangeTable.Size;
			RangeTable.Add(new MapRange(startIndex, startIndex + numDuplicates, -1));
		}
		else
		{
			int rangeTableIndex = UniqueIdToMeshIdRangeIndex[uniqueId];
			int nextRangeIndex = RangeTable[rangeTableIndex].NextMapRange;
			while (nextRangeIndex != -1)
			{
				rangeTableIndex = nextRangeIndex;
				nextRangeIndex = RangeTable[rangeTableIndex].NextMapRange;
			}

			// MapRange is a struct, so the tail entry is copied, linked to the index the new range
			// will get, and written back.
			MapRange persistedValue = RangeTable[rangeTableIndex];
			persistedValue.NextMapRange = RangeTable.Size;
			RangeTable[rangeTableIndex] = persistedValue;

			RangeTable.Add(new MapRange(startIndex, startIndex + numDuplicates, -1));
		}
	}

	/// <summary>
	/// The new mapper holds only the listed mesh ids with their current unique ids and builds its
	/// reverse tables on first lookup.
	/// </summary>
	public MeshMapper Copy(IEnumerable<int> meshIds)
	{
		MeshMapper result = new();
		foreach (int meshId in meshIds)
		{
			result.AddMapping(MeshIdToUniqueId[meshId], meshId);
		}
		return result;
	}

	/// <summary>
	/// Concatenates each requested id's mesh ids in chain order; ids outside 1..max or without runs
	/// are skipped, and a repeated unique id adds its mesh ids again.
	/// </summary>
	public virtual IwTArray<int> GetCorrespondingMeshIDs(IwTArray<int> uniqueIds)
	{
		if(!IsLookupValid)
		{
			CompleteMapping();
		}
		IwTArray<int> platformIds = new ();
		int count = uniqueIds.Size;
		int[] uniqueIdDataArray = uniqueIds.DataArray;
		int maxUniqueIdIndex = UniqueIdToMeshIdRangeIndex.Size - 1;
		for (int ii = 0; ii < count; ii++)
		{
			int uniqueID = uniqueIdDataArray[ii];
			if (uniqueID < 1 || uniqueID > maxUniqueIdIndex)  // zero is invalid
			{
				continue;
			}
			
			int rangeID = UniqueIdToMeshIdRangeIndex[uniqueID];
			if (rangeID < 1) // zero is invalid
			{
				continue;
			}

			while (rangeID != -1)
			{
				for (int jj = RangeTable[rangeID].StartMeshId; jj <= RangeTable[rangeID].EndMeshId; jj++)
				{
					platformIds.Add(jj);
				}
		
				rangeID = RangeTable[rangeID].NextMapRange;
			}
		}
		return platformIds;
	}

	/// <summary>
	/// Same walk as the array overload, but the set drops duplicates and order.
	/// </summary>
	public HashSet<int> GetCorrespondingMeshIDsHashSet(IwTArray<int> uniqueIds)
	{
		if (!IsLookupValid)
		{
			CompleteMapping();
		}
		HashSet<int> platformIds = new();
		int count = uniqueIds.Size;
		int[] uniqueIdDataArray = uniqueIds.DataArray;
		int maxUniqueIdIndex = UniqueIdToMeshIdRangeIndex.Size - 1;
		for (int ii = 0; ii < count; ii++)
		{
			int uniqueID = uniqueIdDataArray[ii];
			if (uniqueID < 1 || uniqueID > maxUniqueIdIndex)  // zero is invalid
			{
				continue;
			}

			int rangeID = UniqueIdToMeshIdRangeIndex[uniqueID];
			if (rangeID < 1) // zero is invalid
			{
				continue;
			}

			while (rangeID != -1)
			{
				for (int jj = RangeTable[rangeID].StartMeshId; jj <= RangeTable[rangeID].EndMeshId; jj++)
				{
					platformIds.Add(jj);
				}

				rangeID = RangeTable[rangeID].NextMapRange;
			}
		}
		return platformIds;
	}

	public IwTArray<int> GetCorrespondingMeshIDs(int uniqueID)
	{
		IwTArray<int> meshIds = new ();
		GetCorrespondingMeshIDs(uniqueID, meshIds);

		return meshIds;
	}

	/// <summary>
	/// Appends to result rather than replacing its contents.
	/// </summary>
	public virtual void GetCorrespondingMeshIDs(int uniqueID, IwTArray<int> result)
	{
		if (!IsLookupValid)
		{
			CompleteMapping();
		}
		if(uniqueID >= UniqueIdToMeshIdRangeIndex.Size)
		{
			return;
		}

		int chainedRangeIndex = UniqueIdToMeshIdRangeIndex[uniqueID];
		if (chainedRangeIndex < 1)
		{
			return;
		}

		while(chainedRangeIndex != -1)
		{
			for(int jj = RangeTable[chainedRangeIndex].StartMeshId; jj <= RangeTable[chainedRangeIndex].EndMeshId; jj++)
			{
				result.Add(jj);
			}
		
			chainedRangeIndex = RangeTable[chainedRangeIndex].NextMapRange;
		}
	}

	/// <summary>
	/// Out-of-range mesh ids and non-positive entries both give 0.
	/// </summary>
	public int GetCorrespondingUniqueID(int platformID)
	{
		if (platformID >= MeshIdToUniqueId.Size)
		{
			return 0;
		}

		int uniqueID = MeshIdToUniqueId[platformID];
		if(uniqueID > 0)
		{
			return uniqueID;
		}

		return 0;
	}
	#endregion 
}
