/*
 * Hidden, unselectable document graph node that persists a scene file path, empty by default, and
 * its last save time in UTC as fields 1 and 2 of a versioned persisted contract.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
    [PersistedContract("psiw.vpgatoplevelobjects.documentkeyshotscenestate", 1)]
    [Serializable]
    public sealed class DocumentKeyShotSceneState : GraphNode
    {
        public DocumentKeyShotSceneState()
        {
            ConfigureNode();
        }

        public DocumentKeyShotSceneState(GraphNode parent) : base(parent)
        {
            ConfigureNode();
        }

        /// <summary>
        /// Both constructors call this, so nodes made with or without a parent get the same name
        /// and stay invisible and unselectable.
        /// </summary>
        private void ConfigureNode()
        {
            Name = "KeyShot Scene";
            IsNodeVisible = false;
            IsNodeSelectable = false;
        }

        [field: PersistedField(1)]
        public string SceneFilePath { get; set; } = String.Empty;

        [field: PersistedField(2)]
        public DateTime LastSavedUtc { get; set; }
    }
}
