using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Enumeration of all of the possible IwOccTreeNode classifications.
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.iwocctreenodeclassification")]
enum IwOccTreeNodeClassification
{
    /// <summary>
    /// None is another word for undefined.
    /// </summary>
    None,

    /// <summary>
    /// A boundary node
    /// </summary>
    Boundary,

    /// <summary>
    /// An outside object node
    /// </summary>
    OutsideObject,

    /// <summary>
    /// And inside object node.
    /// </summary>
    InsideObject,

    /// <summary>
    /// A node that contains B-Rep faces
    /// </summary>
    ContainsFaces
};
