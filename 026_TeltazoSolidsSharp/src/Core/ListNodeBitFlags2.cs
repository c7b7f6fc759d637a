namespace Teltazo.SolidsSharp.Core;

// "Monostate enumeration to define the bit fields used in the IwTNode class.
//  ALL_BITS This is not a true bit.  This bit is used to reset all the bits on any particular node.
// This MUST be the last one.";
[Serializable]
[Flags]
[PersistedEnum("psiw.solidsharp.core.listnodebitflags2")]
public enum ListNodeBitFlags2 : long
{
    /// <summary>
    /// Stored as a long; it holds 21 single bits, 0 to 20.
    /// </summary>
    NoBits = 0,

    UseTransparency = 1L << 0,
    HideFaces = 1L << 1,
    HideEdges = 1L << 2,
    HideVertices = 1L << 3,
    HideTriangles = 1L << 4,
    HideDimensions = 1L << 5,
    HideConstraints = 1L << 6,
    HidePrimitives = 1L << 7,
    DisplayMaterials = 1L << 8,
    ZBufferEnabled = 1L << 9,
    AmbientOcclusionEnabled = 1L << 10,
    HideConstraintGeometry = 1L << 11,
    HideReferenceGeometry = 1L << 12,
    IsCollapsedInTree = 1L << 13,
    HideNodeBitFlag = 1L << 14,
    SuppressedNodeBitFlag = 1L << 15,
    NotSelectableNodeBitFlag = 1L << 16,
    EditableNameBitFlag = 1L << 17,
    HideCrossHatchBitFlag = 1L << 18,
    UsingViewBasedTessellation = 1L << 19,
    CreateMicroFillets = 1L << 20,
    /// <summary>
    /// AllBits is 2^21 - 1 = 2097151, every defined bit; a new bit must widen it, or AllBits will
    /// not clear the new bit.
    /// </summary>
    AllBits = (1L << 21) - 1
}
