using System;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Scoped editing-time swap only; permanent authored moves use UpdateNodeTransformCmd.</summary>
public sealed class ReferenceTransformSwapCommand:IDisposable
{ AbsGeometricObject A,B; public ReferenceTransformSwapCommand(AbsGeometricObject editing,AbsGeometricObject reference){A=editing;B=reference;A.SwapTransforms(B);} public void Dispose(){A.SwapTransforms(B);} }
