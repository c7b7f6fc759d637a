/*
 * Keeps a named material as a prototype. Instantiate hands out copies of it, and Dispose releases
 * the prototype itself.
 */
using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Application-authored material prototype. Instantiation deliberately returns an independent material
    /// so disposing an instance cannot invalidate the template or existing consumers.
    /// </summary>
    [Serializable]
    public class IwMaterialTemplate : IDisposable
    {
        public string Name { get; private set; }
        public IwMaterial DefaultMaterialInstance { get; set; }

        public IwMaterialTemplate(GraphNode parent, string templateName)
        {
            Name = templateName;
            // Creates a new material named after the template, under the given parent.
            DefaultMaterialInstance = IwMaterial.CreateMaterial(templateName, parent);
        }

        public IwMaterialTemplate(string templateName, IwMaterial material)
        {
            Name = templateName;
            DefaultMaterialInstance = material;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A false flag does nothing, so only the explicit Dispose path releases the material.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DefaultMaterialInstance.Dispose();
                DefaultMaterialInstance = null;
                Name = null;
            }
        }

        /// <summary>
        /// Needs the prototype to be present, so it must not be called after Dispose has set it to
        /// null.
        /// </summary>
        public IwMaterial Instantiate()
        {
            return DefaultMaterialInstance.Copy();
        }
    }
}
