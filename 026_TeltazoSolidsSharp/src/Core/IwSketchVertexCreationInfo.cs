/*
 * Records where a sketch vertex was placed: the point, the owning object's GUID, and a sub-object
 * with its topology type and two parameter values. The sub-object is named either by GUID or by
 * integer unique ID. The record is written to and read back from an IwDatabaseIO.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedValueContract("psiw.solidsharp.core.iwsketchvertexcreationinfo", 1)]
public struct IwSketchVertexCreationInfo
{
	public const int VersionNumber = 1;

	public Guid ObjectGuid { get; set; }

	public IwVector3d Point { get; set; }

	public Guid SubObjectGuid { get; set; }

	public int SubObjectUniqueID { get; set; }

	public TopologyType SubObjectType { get; set; }

	public double FirstParameter { get; set; }

	public double SecondParameter { get; set; }

	/// <summary>
	/// Identifies the sub-object by GUID, so ObjectGuid stays empty and SubObjectUniqueID stays 0.
	/// The other constructor does the reverse, and both leave the two parameters at 0 for callers
	/// to set.
	/// </summary>
	public IwSketchVertexCreationInfo(IwVector3d point, Guid subObjID, TopologyType subObjType = TopologyType.Unknown)
	{
		ObjectGuid = Guid.Empty;
		FirstParameter = 0.0;
		SecondParameter = 0.0;
		SubObjectType = subObjType;
		Point = point;
		SubObjectGuid = subObjID;
		SubObjectUniqueID = 0;
	}

	public IwSketchVertexCreationInfo(Guid objectGuid, IwVector3d point, int subObjID, TopologyType subObjType = TopologyType.Unknown)
	{
		ObjectGuid = objectGuid;
		FirstParameter = 0.0;
		SecondParameter = 0.0;
		SubObjectType = subObjType;
		Point = point;
		SubObjectGuid = Guid.Empty;
		SubObjectUniqueID = subObjID;
	}

	/// <summary>
	/// The field order here must match ReadFromDB exactly: version, object GUID, point, sub-object
	/// GUID, ID, type as int, then the two doubles.
	/// </summary>
	public void WriteToDB(IwDatabaseIO db)
	{
		db.SavePosition();
		db.WriteInt(1);
		db.WriteGuid(ObjectGuid);
		db.WriteIwVector3d(Point);
		db.WriteGuid(SubObjectGuid);
		db.WriteInt(SubObjectUniqueID);
		db.WriteInt((int)SubObjectType);
		db.WriteDouble(FirstParameter);
		db.WriteDouble(SecondParameter);
		db.SavePosition();
	}

	public void ReadFromDB(IwDatabaseIO db)
	{
		db.ValidatePosition();
		// The version is read so the stream advances past it, but it does not change how the rest
		// is read.
		db.ReadInt(out var version);
		db.ReadGuid(out var guid);
		ObjectGuid = guid;
		db.ReadIwVector3d(out var vec);
		Point = vec;
		db.ReadGuid(out guid);
		SubObjectGuid = guid;
		db.ReadInt(out var uniqueId);
		SubObjectUniqueID = uniqueId;
		db.ReadInt(out var type);
		SubObjectType = (TopologyType)type;
		db.ReadDouble(out var val);
		FirstParameter = val;
		db.ReadDouble(out val);
		SecondParameter = val;
		_ = version;
		db.ValidatePosition();
	}
}
