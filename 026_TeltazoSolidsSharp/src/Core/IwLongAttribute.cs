/*
 * Stores one integer attribute value, persisted as field 1, readable through GetValue and SetValue
 * or as a one-element array through the long-element interface, and duplicated by MakeCopy through
 * the copy constructor.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
namespace Teltazo.SolidsSharp.Core;

/// <summary>
/// Attribute storing one integer, persisted through the generic long element interface.
/// </summary>
[Serializable]
[PersistedContract("psiw.solidsharp.core.iwlongattribute", 1)]
public class IwLongAttribute : IwAttribute
{
    [PersistedField(1)]
    private int m_lValue;

    public IwLongAttribute(int attributeId, int lValue, IwAttributeBehaviorType behavior)
        : base(attributeId, behavior)
    {
        m_lValue = lValue;
    }

    public IwLongAttribute(IwLongAttribute original)
        : base(original)
    {
        m_lValue = original.m_lValue;
    }

    public override IwAttribute MakeCopy()
    {
        return new IwLongAttribute(this);
    }

    public override int NumberOfLongElements
    {
        get
        {
            // Matches the length of the array LongElementsAddress returns.
            return 1;
        }
    }

    /// <summary>
    /// A new one-element array on each call.
    /// </summary>
    public override int[] LongElementsAddress
    {
        get
        {
            // Writing into the returned array leaves m_lValue unchanged; use SetValue to change
            // it.
            return new int[] { m_lValue };
        }
    }

    public int GetValue()
    {
        return m_lValue;
    }

    public void SetValue(int lValue)
    {
        m_lValue = lValue;
    }
}
