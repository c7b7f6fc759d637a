/*
 * Persisted, serializable two-member enumeration; QuadGroup is 0 and so the default value.
 */
using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

[Serializable]
[PersistedEnum("psiw.solidsharp.applications.iwmtnfacegrouptype")]
enum IwMTNFaceGroupType
{
    QuadGroup,
    TriangleGroup
};
