using System;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.core.iwmaterial", 1)]
    public class IwMaterial : GraphNode
    {
        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
        public IwMaterialDefinition MaterialDef;

        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(2)]
        private string TemplateName { get; set; }

        /// <summary>
        /// This member stores the original XML Definition for KeyShot.
        /// This used when saving to KeyShot format, and for updating the KeyShot XMLDefinition to the modified material
        /// XML name/value pair contents
        /// </summary>
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(3)]
        public string XMLDefinitionForKeyshot { get; set; }

        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(4)]
        public int XMLMaterialNumberForKeyshot { get; set; }
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(5)]
        public string KeyShotLinkedMaterialName { get; set; }
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(6)]
        public string KeyShotLinkedMaterialFile { get; set; }



        /// <summary>
        /// Builds a material under the given node with no definition; MaterialDef stays null until
        /// assigned.
        /// </summary>
        public IwMaterial(GraphNode node) : base(node)
        {
        }



        /// <summary>
        /// The definition is named from the template, for example "Steel" gives "Steel_Material".
        /// </summary>
        public IwMaterial(string templateName, GraphNode context) : base(context)
        {
            this.TemplateName = templateName;
            this.MaterialDef = new IwMaterialDefinition(templateName + "_Material");
        }

        /// <summary>
        /// Copies start with no parent and take a new definition built from the source's
        /// definition; the name and KeyShot fields are carried over.
        /// </summary>
        public IwMaterial(IwMaterial other) : base(null)
        {
            // Throws if the source has no definition, for example after it has been disposed.
            this.MaterialDef = new IwMaterialDefinition(other.MaterialDef);
            this.TemplateName = other.TemplateName;

            this.Name = other.Name;
            this.XMLDefinitionForKeyshot = other.XMLDefinitionForKeyshot;
            this.XMLMaterialNumberForKeyshot = other.XMLMaterialNumberForKeyshot;
            this.KeyShotLinkedMaterialName = other.KeyShotLinkedMaterialName;
            this.KeyShotLinkedMaterialFile = other.KeyShotLinkedMaterialFile;
        }

        /// <summary>
        /// Virtual method that let's the material classes make copies of themselves as needed
        /// </summary>
        public virtual IwMaterial Copy()
        {
            return new IwMaterial(this);
        }

        /// <summary>
        /// The definition is released only once and only on an explicit dispose, then cleared so
        /// later access sees null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.IsDisposed && disposing)
            {
                this.MaterialDef?.Dispose();
                this.MaterialDef = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Create a new material of the desired type
        /// </summary>
        public static IwMaterial CreateMaterial(string templateName, GraphNode parent)
        {
            // Same as calling the template constructor directly.
            return new IwMaterial(templateName, parent);
        }
    }
}
