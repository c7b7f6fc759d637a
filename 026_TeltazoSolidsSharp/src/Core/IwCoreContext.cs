using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// The root node of an open model: it owns the model's relation container and its graphic
    /// object container, and holds the model units, snap truncation and modified flag.
    /// </summary>
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.core.iwcorecontext", 1)]
    public class IwCoreContext : GraphNode
    {
        [PersistedField(1)]
        private IwUnits m_eModelUnits = IwUnits.Millimeters;
        [PersistedField(2)]
        private double m_dSnapTruncation = 0.001;
        [PersistedField(3)]
        private IwRelationContainer m_relationContainer = new IwRelationContainer();
        [NonSerialized]
        private bool m_bIsContextModified;

        public IwCoreContext(GraphNode parent) : base(parent)
        {
        }

        /// <summary>
        /// Units of the model's lengths.
        /// </summary>
        public IwUnits ModelUnits { get => m_eModelUnits; set => m_eModelUnits = value; }

        /// <summary>
        /// Step that snapped values are truncated to.
        /// </summary>
        public double SnapTruncation { get => m_dSnapTruncation; set => m_dSnapTruncation = value; }

        /// <summary>
        /// Set when the model changes; cleared by whoever saves it.
        /// </summary>
        public bool IsContextModified { get => m_bIsContextModified; set => m_bIsContextModified = value; }

        /// <summary>
        /// All relations between the nodes of this model.
        /// </summary>
        public IwRelationContainer RelationContainer { get => m_relationContainer; set => m_relationContainer = value; }

        /// <summary>
        /// The child that holds the model's graphic objects; null before one is made.
        /// </summary>
        public GraphNode CoreGraphicObjContainer => GetSingleChild<IwCoreGraphicObjContainer>();

        /// <summary>
        /// The child that hands out unique names; reading it creates the child if there is none.
        /// </summary>
        public IwUniqueNameManager UniqueNameManager => GetSingleChild<IwUniqueNameManager>() ?? new IwUniqueNameManager(this);
    }

    /// <summary>
    /// Container node, child of the context, for the model's graphic objects.
    /// </summary>
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.core.iwcoregraphicobjcontainer", 1)]
    public class IwCoreGraphicObjContainer : GraphNode
    {
        public IwCoreGraphicObjContainer(GraphNode context) : base(context)
        {
        }
    }
}
