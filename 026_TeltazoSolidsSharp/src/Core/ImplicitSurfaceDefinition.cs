/*
 * Base for the implicit shapes: it keeps the fit statistics, an optional ExplicitSurface and
 * default virtual members that subclasses override. ExplicitSurface is excluded from field
 * serialization. WriteToDB writes it instead as a presence flag followed by the surface data, and
 * ReadFromDB reads these back in the same order.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
namespace Teltazo.SolidsSharp.Core;

[Serializable, PersistedCustomData(1), PersistedContract("psiw.solidsharp.core.implicitsurfacedefinition", 1)]
public class ImplicitSurfaceDefinition : IwAObject
{
    [field: PersistedField(1)]
    public double MaximumDistanceToSurface { get; set; }
    [field: PersistedField(2)]
    public double AverageDistanceToSurface { get; set; }
    [field: PersistedField(3)]
    public bool Bounded { get; set; } = false;
    [field: NonSerialized]
    public IwSurface ExplicitSurface { get; set; }

    /// <summary>
    /// Subclasses must override this; the base version asserts.
    /// </summary>
    public virtual void CreateExplicitSurface()
    {
        IwAssert.Fails();
    }

    /// <summary>
    /// The default Origin and Axis are fixed values and their setters discard assignments, so
    /// shapes without these overrides cannot be positioned through them.
    /// </summary>
    public virtual IwVector3d Origin
    {
        get
        {
            return IwVector3d.Zero;
        }
        set
        {
        }
    }

    public virtual IwVector3d Axis
    {
        get
        {
            return IwVector3d.UnitZ;
        }
        set
        {
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                // The explicit surface is released only when disposing is true, so a call with
                // disposing false leaves it alone.
                ExplicitSurface?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public override void WriteToDB(IwDatabaseIO db)
    {
        base.WriteToDB(db);
        if (ExplicitSurface == null)
        {
            db.WriteBoolean(false);
        }
        else
        {
            db.WriteBoolean(true);
            IwBrepData.WriteSurfaceToDB(ExplicitSurface, IwBrepData.CurrentVersion, db);
        }
    }

    public override void ReadFromDB(IwDatabaseIO db, object topObj, object relationIndicesDictionary, IwTArray<IwAttribute> attributeIndexArray)
    {
        base.ReadFromDB(db, topObj, relationIndicesDictionary, attributeIndexArray);
        bool isSurface;
        // The flag must be read before the surface because WriteToDB writes it first; both sides
        // use IwBrepData.CurrentVersion.
        db.ReadBoolean(out isSurface);
        if (!isSurface)
        {
            ExplicitSurface = null;
        }
        else
        {
            IwSurface surface;
            IwBrepData.ReadSurfaceFromDB(IwBrepData.CurrentVersion, null, out surface, db);
            ExplicitSurface = surface;
        }
    }

    public virtual IwVector3d UnboundedNormalAt(IwVector3d point)
    {
        return IwVector3d.Zero;
    }

    public virtual double UnboundedPointDistance(IwVector3d point)
    {
        return 0.0;
    }

    public virtual IwVector3d ComputeShiftAndParameters(IwTArray<IwVector3d> points, out double averageRadiusDiff, out double maxRadiusDiff, out double minParam, out double maxParam)
    {
        averageRadiusDiff = 0.0;
        maxRadiusDiff = 0.0;
        minParam = 0.0;
        maxParam = 0.0;
        return IwVector3d.Zero;
    }
}
