using System;
using Teltazo.SolidsSharp.Core.Persistence;
namespace Teltazo.SolidsSharp.Core;

/// <summary>
/// Attribute holding a reference to another object. The reference is not persisted: it only
/// lives for the operation that sets it.
/// </summary>
[Serializable]
public class IwPointerAttribute : IwAttribute
{
    [NonSerialized]
    private IwAObject m_pPointer;

    public IwPointerAttribute(int attributeId, IwAObject pPointer, IwAttributeBehaviorType behavior)
        : base(attributeId, behavior)
    {
        m_pPointer = pPointer;
    }

    public IwPointerAttribute(IwPointerAttribute original)
        : base(original)
    {
        m_pPointer = original.m_pPointer;
    }

    public override IwAttribute MakeCopy()
    {
        return new IwPointerAttribute(this);
    }

    public IwAObject GetPointer()
    {
        return m_pPointer;
    }

    public void SetPointer(IwAObject pPointer)
    {
        m_pPointer = pPointer;
    }
}
