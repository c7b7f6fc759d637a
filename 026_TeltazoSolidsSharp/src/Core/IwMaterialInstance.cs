using System;
using System.Linq;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.core.iwmaterialinstance", 1)]
    public class IwMaterialInstance : GraphNode
    {
        [Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
        public string BaseMaterialName;
        /// <summary>
        /// The texture mapping is held as the single child of this type, not as a field.
        /// </summary>
        public TextureMapping TextureMapping { get => this.GetSingleChild<TextureMapping>();
            set
            {
                TextureMapping singleChild = this.GetSingleChild<TextureMapping>();
                // Assigning the current mapping again does nothing.
                if (singleChild == value)
                    return;
                if (singleChild != null)
                    this.RemoveChild(singleChild);
                // Assigning null just removes the old mapping.
                if (value == null)
                    return;
                // A mapping that already has a parent is rejected rather than moved, so one
                // mapping never hangs under two nodes.
                if (value.Parent == null)
                    this.AddChild(value);
                else
                    IwAssert.Throw(IwThrowExceptions.InvalidData);
            } }
      
        /// <summary>
        /// The base material is the single graph input of type IwMaterial, or null if there is
        /// none.
        /// </summary>
        public IwMaterial BaseMaterial { get
            {
                IwMaterial singleInput = this.GetSingleInput<IwMaterial>();
                return singleInput == null ? null : singleInput;
            }
            // Replaces any existing input; a null value throws when its Name is read.
            set
            {
                IwMaterial singleInput = this.GetSingleInput<IwMaterial>();
                if (singleInput != null)
                    this.RemoveInput(singleInput);
                this.AddInput(value);
                // The name is kept in a persisted field next to the graph link.
                this.BaseMaterialName = value.Name;
            }
        }
        
        public IwMaterialInstance(GraphNode container) : base(container)
        {

        }


        public override bool ShouldShowChildrenInViewer()
        {
            return true;
        }

        /// <summary>
        /// Construct a material instance by linking with an existing material
        /// </summary>
        /// <param name="existingMaterials">container that holds materials we can choose from</param>
        public IwMaterialInstance(IwMaterialInstanceContainer container, GraphNode existingMaterials, string colorName) : base(container)
        {
            // When we link to an existing color, we use the name of the material that we link to, not some generated name like "GeneratedColor1")
            this.Name = colorName;

            // Searches top-level entries and one level of their children, ignoring case; the first
            // match wins.
            foreach(GraphNode colorContainerChild in existingMaterials.Children)
            {
                if (colorContainerChild.Name != null && colorContainerChild.Name.ToLower() == colorName.ToLower() && colorContainerChild is IwMaterial)
                {
                    // A matching node that is not an IwMaterial is not linked; its children are searched instead.
                    this.BaseMaterial = colorContainerChild as IwMaterial;
                    break;
                }
                else if (colorContainerChild.Children != null)
                {
                    foreach (GraphNode materialChild in colorContainerChild.Children)
                    {
                        if (materialChild.Name != null && materialChild.Name.ToLower() == colorName.ToLower() && materialChild is IwMaterial)
                        {
                            this.BaseMaterial = materialChild as IwMaterial;
                            // This break leaves only the inner loop, so the outer search goes on
                            // and a later match replaces this one.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies an instance; the texture mapping is cloned, but the base material is shared, not
        /// copied.
        /// </summary>
        public IwMaterialInstance(GraphNode container, IwMaterialInstance origMaterial) : base(container)
        {
            this.Name = origMaterial.Name;
            if (origMaterial.TextureMapping != null)
            {
                this.TextureMapping = new TextureMapping(origMaterial.TextureMapping);
            }
            if (origMaterial.BaseMaterial != null)
            {
                this.BaseMaterial = origMaterial.BaseMaterial;
            }
        }

        /// <summary>
        /// Construct a material instance that uses the given base material
        /// </summary>
        /// <param name="container"></param>
        /// <param name="baseMaterial"></param>
        public IwMaterialInstance(GraphNode container, IwMaterial baseMaterial) : base(container)
        {
            // Throws if baseMaterial is null, since its name is read first.
            this.Name = baseMaterial.Name;
            this.BaseMaterial = baseMaterial;
        }

        public override string ToString()
        {
            // Only the name is shown when there is no base material.
            if(this.BaseMaterial != null && this.BaseMaterial.MaterialDef.DiffuseColor != null)
                return "MaterialInstance " + Name + this.BaseMaterial.MaterialDef.DiffuseColor.Value.ToString();
            else
                return "MaterialInstance " + Name;
        }
    }
}
