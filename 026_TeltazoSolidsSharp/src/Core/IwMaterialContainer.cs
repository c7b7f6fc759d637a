/*
 * Keeps materials in a graph beneath this node and hands out a material for a given color, reusing
 * an existing one when it matches. GetOrCreateMaterial looks only at the direct children and at
 * their own children for an IwMaterial whose diffuse color, and roughness profile when one is
 * asked for, matches. When nothing matches, it instantiates the highlighted-textured template,
 * gives it a new definition and adds it under a child named "User Materials", creating that child
 * if needed. GetContainerMaterials walks the whole subtree recursively, so it can return materials
 * deeper than the search ever looks.
 */
using System;
using System.Linq;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.core.iwmaterialcontainer", 1)]
    public class IwMaterialContainer : GraphNode
    {
        public IwMaterialContainer(GraphNode context) : base(context)
        {
            this.Name = "Material Container";
        }

        /// <summary>
        /// The first match in child order is returned, so when two materials both match, the
        /// earlier one wins. Example: asking for roughness 0.3 on a color whose stored material has
        /// a null roughness does not match, so a second material with the same color is created.
        /// </summary>
        public IwMaterial GetOrCreateMaterial(IwMaterialTemplateContainer matTemplateContainer, string materialName, IwVector3d color,
            double? defaultRoughnessFactor = null)
        {
            IwTArray<GraphNode> materialCategories = this.Children;
            GraphNode pMatContainer = null;

            foreach (GraphNode materialCategory in materialCategories)
            {
                if (materialCategory.Name == "User Materials")
                {
                    // The assignment runs for every child with this name, so if several share it,
                    // the last one is used.
                    pMatContainer = materialCategory;
                }
                IwMaterial material = materialCategory as IwMaterial;
                // A direct child can itself be the match, before its own children are checked.
                if (material != null && MaterialMatches(material, color, defaultRoughnessFactor))
                    return material;

                IwTArray<GraphNode> materialContainerChildren = materialCategory.Children;
                if (materialContainerChildren != null)
                {
                    foreach (GraphNode child in materialContainerChildren)
                    {
                        IwMaterial reifiedChild = child as IwMaterial;
                        if (reifiedChild != null && MaterialMatches(reifiedChild, color, defaultRoughnessFactor))
                            return reifiedChild;
                    }
                }
            }

            // Create the user material category if it doesn't exist
            if (pMatContainer == null)
            {
                // Reached only when no direct child is named "User Materials"; a category of that
                // name found deeper down is not reused.
                pMatContainer = new GraphNode(this);
                pMatContainer.Name = "User Materials";
            }

            // Only the template's instance is kept; its MaterialDef is replaced a few lines below,
            // so the template's own definition is not the one the returned material uses.
            IwMaterial pMaterial = matTemplateContainer[BuiltinMaterialType.HighlightedTextured].Instantiate();

            IwMaterialDefinition definition = new IwMaterialDefinition(
                materialName,
                color);
            // With a roughness, the definition gets the same Color type, index 1.0 and roughness
            // that MaterialMatches compares against, so the new material fits the same test on a
            // later call.
            if (defaultRoughnessFactor.HasValue)
            {
                definition.MaterialType = IwMaterialType.Color;
                definition.IndexOfRefraction = 1.0;
                definition.RoughnessFactor = defaultRoughnessFactor;
            }
            pMaterial.MaterialDef = definition;

            pMaterial.Name = materialName;
            pMatContainer.AddChild(pMaterial);

            return pMaterial;
        }

        /// <summary>
        /// A null material, definition or diffuse color never matches, and the color must lie
        /// within 1e-12 of the request. Without a roughness, any color match is enough, whatever
        /// the type. With one, the type must be Color, the index within 1e-12 of 1.0 and the
        /// roughness within 1e-12 of the request.
        /// </summary>
        private static bool MaterialMatches(IwMaterial material, IwVector3d color, double? roughnessFactor)
        {
            IwMaterialDefinition definition = material?.MaterialDef;
            if (definition == null ||
                definition.DiffuseColor == null ||
                definition.DiffuseColor.Value.DistanceBetween(color) >= 1e-12)
            {
                return false;
            }

            if (roughnessFactor == null)
            {
                return true;
            }

            return definition.MaterialType == IwMaterialType.Color &&
                definition.IndexOfRefraction != null &&
                Math.Abs(definition.IndexOfRefraction.Value - 1.0) < 1e-12 &&
                definition.RoughnessFactor != null &&
                Math.Abs(definition.RoughnessFactor.Value - roughnessFactor.Value) < 1e-12;
        }

        /// <summary>
        /// Pre-order and depth-first: each IwMaterial is added before anything found beneath it,
        /// and recursion continues into every child, materials included. A null Children ends that
        /// branch.
        /// </summary>
        public static IwTArray<IwMaterial> GetContainerMaterials(GraphNode container)
        {
            IwTArray<IwMaterial> materialList = new IwTArray<IwMaterial>();

            if (container.Children != null)
            {
                foreach (GraphNode child in container.Children)
                {
                    if (child is IwMaterial)
                    {
                        materialList.Add(child as IwMaterial);
                    }

                    IwTArray<IwMaterial> childList = GetContainerMaterials(child);
                    materialList.Append(childList);
                }
            }

            return materialList;
        }

        /// <summary>
        /// Includes materials outside "User Materials" and at any depth.
        /// </summary>
        public IwTArray<IwMaterial> GetAllMaterials()
        {
            return GetContainerMaterials(this);
        }
    }
}
