/*
 * Keeps a registry of material templates keyed by name. The constructor registers the built-in
 * HighlightedTextured template. Each template is created with the container itself as its node
 * argument. The two indexers read templates back by string name or by built-in enum value, so both
 * lookups use the same keys.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Metadata.Ecma335;

namespace Teltazo.SolidsSharp.Core
{
    public class IwMaterialTemplateContainer : GraphNode
    {
        Dictionary<string, IwMaterialTemplate> m_registry = new();

        public IwMaterialTemplateContainer(GraphNode context) : base(context)
        {
            this.m_registry = new Dictionary<string, IwMaterialTemplate>();
            this.AddMaterialTemplate(context, BuiltinMaterialType.HighlightedTextured);
        }

        public void AddMaterialTemplate(GraphNode context, string templateName)
        {
            var material = new IwMaterialTemplate(this, templateName);
            // Dictionary.Add throws ArgumentException if the name is already registered, so each
            // template name can be added only once, including the built-in name added by the
            // constructor.
            this.m_registry.Add(templateName, material);
        }

        private void AddMaterialTemplate(GraphNode context, BuiltinMaterialType material)
        {
            string templateName = material.ToString();
            this.AddMaterialTemplate(context, templateName);
        }

        public IwMaterialTemplate this[string templateName]
        {
            get
            {
                if (templateName == null) { throw new ArgumentNullException("materialName"); }
                if (!m_registry.ContainsKey(templateName)) { throw new KeyNotFoundException("Unknown material name " + templateName); }
                return this.m_registry[templateName];
            }
        }

        public IwMaterialTemplate this[BuiltinMaterialType template]
        {
            get
            {
                // A built-in template is stored under its enum name, so this lookup and the
                // private registration overload resolve to the same dictionary key.
                string templateName = template.ToString();
                return this[templateName];
            }
        }
    }
}
