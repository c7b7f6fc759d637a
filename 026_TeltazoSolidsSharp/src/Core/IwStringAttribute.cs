/*
 * Attribute that stores a string as a character array, so generic attribute code can read it as
 * character elements with a count. SetString and GetString convert between the two forms. Copies
 * go through the string form of the original.
 */
using System;
using System.Text;
using Teltazo.SolidsSharp.Core.Persistence;
namespace Teltazo.SolidsSharp.Core;

[Serializable]
[PersistedContract("psiw.solidsharp.core.iwstringattribute", 1)]
public class IwStringAttribute : IwAttribute
{
    [PersistedField(1)]
    private IwTArray<char> m_characterElements;

    public IwStringAttribute(int attributeId, string lValue, IwAttributeBehaviorType behavior)
        : base(attributeId, behavior)
    {
        m_characterElements = new IwTArray<char>();
        SetString(lValue);
    }

    public IwStringAttribute(IwStringAttribute original)
        : base(original)
    {
        // The copy gets its own array filled from the original's string, so later edits to either
        // attribute do not affect the other.
        m_characterElements = new IwTArray<char>();
        SetString(original.GetString());
    }

    public override IwAttribute MakeCopy()
    {
        return new IwStringAttribute(this);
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
            return 0;
        }
    }

    public override int NumberOfCharacterElements
    {
        get
        {
            return m_characterElements.Size;
        }
    }

    public override int[] LongElementsAddress
    {
        get
        {
            return null;
        }
    }

    public override double[] DoubleElementsAddress
    {
        get
        {
            return null;
        }
    }

    public override char[] CharacterElementsAddress
    {
        get
        {
            // Paired with NumberOfCharacterElements, which gives the stored length.
            return m_characterElements.DataArray;
        }
    }

    public void SetString(string stringToSet)
    {
        // A null string is stored as an empty array.
        if (stringToSet == null)
        {
            m_characterElements.SetSize(0);
        }
        else
        {
            int len = stringToSet.Length;
            m_characterElements.SetSize(len);
            for (int ii = 0; ii < len; ii++)
            {
                m_characterElements[ii] = stringToSet[ii];
            }
        }
    }

    public static string ConvertCharArrayToString(IwTArray<char> chars)
    {
        // An empty array yields null, so both null and an empty string read back as null; "ab" is
        // stored as two characters and reads back as "ab".
        string str = null;
        int charsSize = chars.Size;
        if (charsSize > 0)
        {
            char[] charData = chars.DataArray;
            if (charsSize > 0)
            {
                StringBuilder sb = new StringBuilder();
                for (int ii = 0; ii < charsSize; ii++)
                {
                    sb.AppendFormat("{0}", charData[ii]);
                }
                str = sb.ToString();
            }
        }
        return str;
    }

    public string GetString()
    {
        string str = ConvertCharArrayToString(m_characterElements);
        return str;
    }

    /// <summary>
    /// SetValue and GetValue are thin aliases for SetString and GetString, matching the accessor
    /// names of the other attribute types.
    /// </summary>
    public void SetValue(string lNewValue)
    {
        SetString(lNewValue);
    }

    public string GetValue()
    {
        return GetString();
    }

    public override void Dump()
    {
        Console.WriteLine("IwStringAttribute = {0}", GetString());
    }
}
