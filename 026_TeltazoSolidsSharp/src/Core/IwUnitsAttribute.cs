/*
 * Long attribute that stores an IwUnits value as its integer and casts it back in GetValue.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedContract("psiw.solidsharp.core.iwunitsattribute", 1)]
public class IwUnitsAttribute : IwLongAttribute
{
    public IwUnitsAttribute(IwUnits units, IwAttributeBehaviorType behavior)
        : base(115, (int)units, behavior)
    {
    }

    public IwUnitsAttribute(IwLongAttribute original)
        : base(original)
    {
        this.SetValue(original.GetValue());
    }

    public override IwAttribute MakeCopy()
    {
        return new IwUnitsAttribute(this);
    }

    /// <summary>
    /// This hides the base GetValue instead of overriding it, so a caller holding an
    /// IwLongAttribute reference gets the raw integer.
    /// </summary>
    public IwUnits GetValue()
    {
        return (IwUnits)base.GetValue();
    }
}
