/*
 * String constants naming relations such as referenced or consumed objects, node placement
 * transfer, reference geometry and brep patterning; each value equals its field name.
 */
namespace Teltazo.SolidsSharp.Core;

public static class RelationNames
{
    public const string ReferencedObject = "ReferencedObject";
    public const string ConsumedObject = "ConsumedObject";
    public const string NodePlacementTransfer = "NodePlacementTransfer";
    public const string ReferenceGeometry = "ReferenceGeometry";
    public const string ReferenceBrepGeometry = "ReferenceBrepGeometry";
    public const string BrepToPattern = "BrepToPattern";
}
