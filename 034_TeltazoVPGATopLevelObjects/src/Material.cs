/*
 * Defines three things: a material node wrapping an IwMaterialDefinition, a textured variant that
 * owns a memory stream and a graphics texture id, and a per-use instance that pairs a base
 * material with an array of flags. LoadGraphicsTextures passes the diffuse texture map to
 * LoadTexture. LoadTexture registers the in-memory image with GlobalFramework.UICallback once and
 * caches the returned id and size on the map. Copies are made through copy constructors, and
 * BasicTexturedMaterial.Dispose releases its stream and any nonzero texture id.
 */
using System;
using System.IO;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using System.Drawing;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    public class Material : Node
    {
        #region properties

        /// <summary>
        /// This is a public field, so MaterialContainer replaces it directly after instantiating
        /// from a template. HasTexture and LoadGraphicsTextures treat null as having no texture.
        /// </summary>
        public IwMaterialDefinition MaterialInformation;

        string TemplateName
        {
            get;
            set;
        }

        public string XMLDefinition { get; set; }

        public int XMLMaterialNumber { get; set; }

        /// <summary>
        /// Because this is NonSerialized, SmallBitmap is null after deserialization until it is set
        /// again, unlike LargeBitmap, which is serialized with the node.
        /// </summary>
        [NonSerialized]
        private System.Drawing.Bitmap m_smallBitmap;
        public System.Drawing.Bitmap SmallBitmap { get { return m_smallBitmap; } set { m_smallBitmap = value; } }

        public System.Drawing.Bitmap LargeBitmap { get; set; }

        #endregion

        #region constructors
        public Material(string templateName, PlatformContext context)
            : base(null)
        {
            TemplateName = templateName;
            // The definition is named after the template; for example, template "Plastic" gives
            // "Plastic_Material".
            MaterialInformation = new IwMaterialDefinition(templateName + "_Material");
        }

        /// <summary>
        /// Builds a new IwMaterialDefinition from the other's and copies the template name and
        /// Name. XMLDefinition, XMLMaterialNumber and both bitmaps are left at their defaults.
        /// </summary>
        public Material(Material other)
            : base(other.Parent)
        {
            MaterialInformation = new IwMaterialDefinition(other.MaterialInformation);
            TemplateName = other.TemplateName;
            Name = other.Name;
        }
        #endregion constructors

        #region public methods
        public virtual Material Copy()
        {
            return new Material(this);
        }
        #endregion public methods

        #region private methods

        public bool HasTexture()
        {
            if (MaterialInformation != null )
            {
                if (MaterialInformation.DiffuseTexture != null)
                {
                    return true;
                }
            }
            return false;
        }

        public void LoadGraphicsTextures()
        {
            if (MaterialInformation != null)
            {
                if (MaterialInformation.DiffuseTexture != null)
                {
                    LoadTexture(MaterialInformation.DiffuseTexture);
                }
            }
        }

        public static void LoadTexture(IwTextureMap texMap)
        {
            // A textureID of zero or less means the map has not been registered yet. Once it holds
            // a positive id, later calls return without uploading again.
            if (texMap.textureID <= 0)
            {
                if (texMap.MemStreamOfFile != null)
                {
                    int wd, ht;
                     // Registers the stream's image with the UI layer, which reports the pixel
                     // width and height through the out parameters; both are cached on the map
                     // along with the id.
                     int textureID = GlobalFramework.UICallback.AddTextureFromStream(texMap.MemStreamOfFile, out wd, out ht);
                    texMap.textureID = textureID;
                    texMap.width = wd;
                    texMap.height = ht;
                }
            }
        }

        public static Material CreateMaterial(string templateName, PlatformContext context)
        {
            return new Material(templateName, context);
        }
        #endregion private methods
    }

    [Serializable]
    public class BasicTexturedMaterial : Material
    {
        public string TextureFileWithPath
        {
            get; set; 
        }
        public MemoryStream MemStreamOfFile
        {
            get; set;
        }
        /// <summary>
        /// Not serialized, so a deserialized material starts at 0, which Dispose reads as no
        /// texture to delete.
        /// </summary>
        [NonSerialized]
        private int m_textureID;
        public int TextureID
        {
            get { return m_textureID; }
            set { m_textureID = value; }
        }

        public BasicTexturedMaterial(string templateName, PlatformContext context, string texturePath, System.IO.MemoryStream memStreamOfFile)
             : base(templateName, context)
        {
            TextureFileWithPath = texturePath;
            MemStreamOfFile = memStreamOfFile;
        }

        /// <summary>
        /// TextureID is not copied, so the copy starts at 0 and its Dispose never deletes a texture
        /// the source still holds.
        /// </summary>
        public BasicTexturedMaterial(BasicTexturedMaterial other)
            : base(other)
        {
            TextureFileWithPath = other.TextureFileWithPath;
            // Copy the memory stream
            MemStreamOfFile = new MemoryStream();
            if (other.MemStreamOfFile != null)
            {
                // WriteTo copies the whole source buffer regardless of its current position.
                other.MemStreamOfFile.WriteTo(MemStreamOfFile);
                // Rewinds the copy so readers start at the first byte instead of at the end where
                // WriteTo left it.
                MemStreamOfFile.Position = 0;
            }
        }

        /// <summary>
        /// Runs only on explicit disposal: it closes the image stream, asks the UI layer to delete
        /// the texture when an id is stored, and then lets Node release its own resources.
        /// </summary>
        protected override void Dispose (bool disposing)
        {
            if (disposing)
            {
                if (MemStreamOfFile != null)
                {
                    MemStreamOfFile.Dispose();
                }
                if (TextureID != 0)
                {
                    GlobalFramework.UICallback.DeleteTexture(TextureID);
                }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// An instantiation of a material, which may include different sub materials for highlighting.
    /// </summary>
    [Serializable]
    public class MaterialInstance : Node
    {
        #region properties

        public Material BaseMaterial
        {
            get;
            set;
        }

        /// <summary>
        /// Holds one flag per slot, with the length fixed at construction; for example, numColors 4
        /// gives four entries, all false.
        /// </summary>
        public bool[] SubMaterialVisibility
        {
            get;
            set;
        }
        #endregion properties

        #region constructors
        public MaterialInstance(MaterialInstance source)
            : base (null)
        {
            BaseMaterial = source.BaseMaterial;
            // Takes the same base material reference and array length, but the new flags all start
            // false rather than copying the source's values.
            SubMaterialVisibility = new bool[source.SubMaterialVisibility.Length];
        }

        public MaterialInstance(Material baseMaterial, int numColors)
            : base(null)
        {
            BaseMaterial = baseMaterial;
            SubMaterialVisibility = new bool[numColors];
        }
        #endregion constructors

        #region public methods

        public void ClearSubMaterialVisibility()
        {
            for (int loop = 0; loop < SubMaterialVisibility.Length; loop++)
            {
                SubMaterialVisibility[loop] = false;
            }
        }

        /// <summary>
        /// Stops at the first true flag; an empty array returns false.
        /// </summary>
        public bool HasAnySubMaterialsVisible()
        {
            for (int loop = 0; loop < SubMaterialVisibility.Length; loop++)
            {
                if (SubMaterialVisibility[loop])
                {
                    return true; // From loop.
                }
            }
            return false;
        }

        #endregion public methods
    }
}
