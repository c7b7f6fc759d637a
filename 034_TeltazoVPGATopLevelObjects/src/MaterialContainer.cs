/*
 * Builds and owns the stock solid-color materials, and finds or fabricates materials by color. The
 * constructor instantiates nine materials from the context's HighlightedTextured template, gives
 * each a color definition and a name, and adds them to a NodeContainer named Basic.
 * GetOrCreateMaterial scans the direct children for a matching diffuse color before building a new
 * material. GetContainerMaterials walks the container tree depth-first and flattens every material
 * into one array.
 */
using System;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    public class MaterialContainer : NodeContainer
    {
        /// <summary>
        /// BasicTexture and BasicWhite end up sharing the same white IwMaterialDefinition object,
        /// so a change made through one's definition shows on the other.
        /// </summary>
        public Material BasicTexture;
        public Material BasicWhite;
        public Material BasicGray;
        public Material BasicBlue;
        public Material BasicRed;
        public Material BasicGreen;
        public Material BasicPurple;
        public Material BasicCyan;
        public Material BasicYellow;
        public Material ZebraMaterial;

        public MaterialContainer(PlatformContext context)
            : base(context)
        {
            Name = "Material Container";
            NodeContainer basic = new NodeContainer(this);
            basic.Name = "Basic";

            // Every stock material comes from this one template, so they all share its structure
            // and differ only in the definition and name set below.
            MaterialTemplate   highlightedTextured = context.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured];

            // Colors are RGB components in the 0 to 1 range; for example, gray is 0.5 in each
            // channel.
            IwMaterialDefinition whiteMaterialInformation = new IwMaterialDefinition("White",  new IwVector3d(1, 1, 1));
            IwMaterialDefinition grayMaterialInformation  = new IwMaterialDefinition("Gray",   new IwVector3d(0.5, 0.5, 0.5));
            IwMaterialDefinition redMaterialInformation   = new IwMaterialDefinition("Red",    new IwVector3d(1, 0, 0));
            IwMaterialDefinition greenMaterialInformation = new IwMaterialDefinition("Green",  new IwVector3d(0, 1, 0));
            IwMaterialDefinition blueMaterialInformation  = new IwMaterialDefinition("Blue",   new IwVector3d(0, 0, 1));
            IwMaterialDefinition purpleMaterialInformation= new IwMaterialDefinition("Purple", new IwVector3d(1, 0, 1));
            IwMaterialDefinition cyanMaterialInformation  = new IwMaterialDefinition("Cyan",   new IwVector3d(0, 1, 1));
            IwMaterialDefinition yellowMaterialInformation = new IwMaterialDefinition("Yellow", new IwVector3d(1, 1, 0));

            // Basics:
            BasicTexture             = highlightedTextured.Instantiate();
            BasicWhite = highlightedTextured.Instantiate();
            BasicGray = highlightedTextured.Instantiate();
            BasicRed = highlightedTextured.Instantiate();
            BasicGreen = highlightedTextured.Instantiate();
            BasicBlue = highlightedTextured.Instantiate();
            BasicPurple = highlightedTextured.Instantiate();
            BasicCyan = highlightedTextured.Instantiate();
            BasicYellow = highlightedTextured.Instantiate();

            // Replaces the definition the template produced with the color definition built above.
            BasicTexture.MaterialInformation = whiteMaterialInformation;
            BasicWhite.MaterialInformation = whiteMaterialInformation;
            BasicGray.MaterialInformation = grayMaterialInformation;
            BasicRed.MaterialInformation = redMaterialInformation;
            BasicGreen.MaterialInformation = greenMaterialInformation;
            BasicBlue.MaterialInformation = blueMaterialInformation;
            BasicPurple.MaterialInformation = purpleMaterialInformation;
            BasicCyan.MaterialInformation = cyanMaterialInformation;
            BasicYellow.MaterialInformation = yellowMaterialInformation;

            BasicTexture.Name = whiteMaterialInformation.MaterialName;
            BasicWhite.Name = whiteMaterialInformation.MaterialName;
            BasicGray.Name = grayMaterialInformation.MaterialName;
            BasicRed.Name = redMaterialInformation.MaterialName;
            BasicGreen.Name = greenMaterialInformation.MaterialName;
            BasicBlue.Name = blueMaterialInformation.MaterialName;
            BasicPurple.Name = purpleMaterialInformation.MaterialName;
            BasicCyan.Name = cyanMaterialInformation.MaterialName;
            BasicYellow.Name = yellowMaterialInformation.MaterialName;

            basic.AddChild(BasicTexture);
            basic.AddChild(BasicWhite);
            basic.AddChild(BasicGray);
            basic.AddChild(BasicRed);
            basic.AddChild(BasicGreen);
            basic.AddChild(BasicBlue);
            basic.AddChild(BasicPurple);
            basic.AddChild(BasicCyan);
            basic.AddChild(BasicYellow);


            InitializeNonSerializedComponents();
        }

        #region members

        #endregion members

        /// <summary>
        /// Rebuilds the Basic group from the stored material fields only when Children is null;
        /// otherwise it returns without change.
        /// </summary>
        public void InitializeNonSerializedComponents()
        {
            if (Children == null)
            {
                NodeContainer basic = new NodeContainer(this);
                basic.Name = "Basic";
                basic.AddChild(BasicTexture);
                basic.AddChild(BasicWhite);
                basic.AddChild(BasicGray);
                basic.AddChild(BasicRed);
                basic.AddChild(BasicGreen);
                basic.AddChild(BasicBlue);
                basic.AddChild(BasicPurple);
                basic.AddChild(BasicCyan);
                basic.AddChild(BasicYellow);
            }
        }

        #region public methods

        /// <summary>
        /// Returns the first direct child whose diffuse color lies within 1e-12 of the requested
        /// color, which in practice is an exact match. Children with no diffuse color never match.
        /// </summary>
        public Material GetOrCreateMaterial(IwVector3d color)
        {
            var materials = Children;

            // First, search for a material with the given color.
            foreach (var mt in materials)
            {
                // Children that are not a Material, such as a nested NodeContainer, are skipped.
                Material material = mt as Material;
                if (material == null)
                {
                    continue;
                }
                if (material.MaterialInformation.DiffuseColor.HasValue)
                {
                    if (material.MaterialInformation.DiffuseColor.Value.DistanceBetween(color) < 1e-12)
                    {
                        return material;
                    }
                }
            }

            // if a match is not found:
            // Fabricate a material from the template...
            Material newMaterial = Global.OpenContext.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured].Instantiate();
            // Define the material... name it after the number of contained materials.
            int numContainedMaterials = materials.Count;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Material_{0:d}", numContainedMaterials);
            string mName = sb.ToString();
            IwMaterialDefinition materialDefinition = new IwMaterialDefinition(mName, color);
            newMaterial.MaterialInformation = materialDefinition;
            return newMaterial;
        }

        /// <summary>
        /// Recurses into nested containers so their materials appear in place, in child order. A
        /// null child list gives an empty array.
        /// </summary>
        public static IwTArray<Material> GetContainerMaterials(NodeContainer container)
        {
            IwTArray<Material> materials = new IwTArray<Material>();
            if (container.Children != null)
            {
                foreach (Node contents in container.Children)
                {
                    if (contents is NodeContainer)
                    {
                        IwTArray<Material> recurseMaterials = GetContainerMaterials(contents as NodeContainer);
                        materials.Append(recurseMaterials);
                    }
                    else if (contents  is Material)
                    {
                        materials.Add(contents as Material);
                    }
                    else
                    {
                        // Any child that is neither a container nor a material trips an assertion
                        // and is left out of the result.
                        IwAssert.Fails();
                    }
                }
            }
            return materials;
        }

        /// <summary>
        /// Flattens this container's whole tree, including materials held in any nested groups.
        /// </summary>
        public IwTArray<Material> GetAllMaterials()
        {
            return GetContainerMaterials(this);
        }


        #endregion public methods
    }
}
