/*
 * Attribute wrapping one Guid, created with copy behaviour and exposed to generic attribute code
 * as a single Guid element.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedContract("psiw.solidsharp.core.iwguidattribute", 1)]
public class IwGuidAttribute : IwAttribute
{
    [PersistedField(1)]
    private Guid m_value;

    public IwGuidAttribute(Guid lValue) : base(113, IwAttributeBehaviorType.Copy)
    {
        m_value = lValue;
    }

    public IwGuidAttribute(IwGuidAttribute original) : base(original)
    {
        m_value = original.m_value;
    }

    /// <summary>
    /// Copies go through the copy constructor, so the copy carries the same Guid.
    /// </summary>
    public override IwAttribute MakeCopy()
    {
        return new IwGuidAttribute(this);
    }

    public override int NumberOfGuidElements
    {
        get
        {
            return 1;
        }
    }

    public override Guid[] GuidElementsAddress
    {
        get
        {
            // A new array is built on each read, so writing into it does not change the stored
            // value.
            return new Guid[1] { m_value };
        }
    }

    public void SetValue(Guid lNewValue)
    {
        m_value = lNewValue;
    }

    public Guid GetValue()
    {
        return m_value;
    }

    public override void Dump()
    {
        Console.WriteLine("IwGuidAttribute = {0}", m_value);
    }
}
