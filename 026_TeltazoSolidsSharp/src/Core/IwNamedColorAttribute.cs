/*
 * Attribute holding a three-component vector value, presented to generic attribute code as exactly
 * three doubles and no long or character elements.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedContract("psiw.solidsharp.core.iwnamedcolorattribute", 1)]
public class IwNamedColorAttribute : IwAttribute
{
    [PersistedField(1)]
    private IwVector3d m_value;

    /// <summary>
    /// The caller supplies both the attribute id and its copy behaviour.
    /// </summary>
    public IwNamedColorAttribute(int attributeId, IwVector3d rValue, IwAttributeBehaviorType behavior) : base(attributeId, behavior)
    {
        m_value = rValue;
    }

    public IwNamedColorAttribute(IwNamedColorAttribute original) : base(original)
    {
        m_value = original.m_value;
    }

    public override int NumberOfLongElements
    {
        get
        {
            return 0;
        }
    }

    public override int NumberOfDoubleElements
    {
        get
        {
            return 3;
        }
    }

    public override int NumberOfCharacterElements
    {
        get
        {
            return 0;
        }
    }

    public override int[] LongElementsAddress
    {
        get
        {
            // Null arrays go with the zero counts for long and character elements.
            return null;
        }
    }

    public override double[] DoubleElementsAddress
    {
        get
        {
            // Built fresh from x, y and z on each read, so changes to the returned array do not
            // reach m_value.
            return new double[]
            {
                m_value.x,
                m_value.y,
                m_value.z
            };
        }
    }

    public override char[] CharacterElementsAddress
    {
        get
        {
            return null;
        }
    }

    public override IwAttribute MakeCopy()
    {
        return new IwNamedColorAttribute(this);
    }

    public void SetValue(IwVector3d rNewValue)
    {
        m_value = rNewValue;
    }

    public IwVector3d GetValue()
    {
        return m_value;
    }

    /// <summary>
    /// Writes the vector's text form to the console.
    /// </summary>
    public override void Dump()
    {
        Console.WriteLine("IwVector3dAttribute - " + m_value.ToString());
    }
}
