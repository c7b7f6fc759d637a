/*
 * Stores one double as an attribute, tagged as persisted field 1, and shows it to generic element
 * readers as a single double element. Copies go through the copy constructor, so the base
 * attribute data and the value travel together.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
namespace Teltazo.SolidsSharp.Core;

/// <summary>
/// Attribute storing one double, persisted through the generic double element interface.
/// </summary>
[Serializable]
[PersistedContract("psiw.solidsharp.core.iwdoubleattribute", 1)]
public class IwDoubleAttribute : IwAttribute
{
    [PersistedField(1)]
    private double m_dValue;

    public IwDoubleAttribute(int attributeId, double dValue, IwAttributeBehaviorType behavior)
        : base(attributeId, behavior)
    {
        m_dValue = dValue;
    }

    public IwDoubleAttribute(IwDoubleAttribute original)
        : base(original)
    {
        m_dValue = original.m_dValue;
    }

    public override IwAttribute MakeCopy()
    {
        return new IwDoubleAttribute(this);
    }

    public override int NumberOfDoubleElements
    {
        get
        {
            // Matches the length of the array that DoubleElementsAddress builds.
            return 1;
        }
    }

    /// <summary>
    /// A new one-element array on each call.
    /// </summary>
    public override double[] DoubleElementsAddress
    {
        get
        {
            // Writing into the returned array leaves m_dValue unchanged; use SetValue to change
            // it.
            return new double[] { m_dValue };
        }
    }

    public double GetValue()
    {
        return m_dValue;
    }

    public void SetValue(double dValue)
    {
        m_dValue = dValue;
    }
}
