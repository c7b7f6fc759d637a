/*
 * Base for persisted undoable operations, carrying a persisted flag that disables undo. Its own
 * Undo asserts and returns UnknownError, so subclasses are expected to override it.
 */
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Core;

[PersistedContract("psiw.solidsharp.core.iwundoableoperation", 1)]
public class IwUndoableOperation : IwAObject
{
	[field: PersistedField(1)]
	public bool UndoDisabled { get; set; }

	public virtual IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
	{
		IwAssert.Fails();
		return IwModelerErrorCodes.UnknownError;
	}
}
