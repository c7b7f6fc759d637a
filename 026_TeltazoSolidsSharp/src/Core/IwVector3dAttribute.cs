using System;
using Teltazo.SolidsSharp.Core.Persistence;
namespace Teltazo.SolidsSharp.Core;

/// <summary>
/// A vector under an attribute id (colours, normals, decimation errors); it keeps its value as
/// <see cref="IwNamedColorAttribute"/> does, whose Dump already prints this name.
/// </summary>
[Serializable]
[PersistedContract("psiw.solidsharp.core.iwvector3dattribute", 1)]
public class IwVector3dAttribute : IwNamedColorAttribute
{
    public IwVector3dAttribute(int attributeId, IwVector3d rValue, IwAttributeBehaviorType behavior = IwAttributeBehaviorType.Copy) : base(attributeId, rValue, behavior)
    {
    }

    public IwVector3dAttribute(IwVector3dAttribute original) : base(original)
    {
    }

    public override IwAttribute MakeCopy()
    {
        return new IwVector3dAttribute(this);
    }
}
