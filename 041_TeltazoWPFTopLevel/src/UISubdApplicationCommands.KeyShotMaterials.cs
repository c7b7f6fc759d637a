/*
 * Links the model to an external rendering application whose install path comes from a
 * machine-wide registry value. One command imports that application's material library into a
 * folder tree under the open context's material container and caches preview images on disk.
 * Another sends every visible scene object as triangles, followed by the camera, inside one
 * begin/end session. The rest defines ribbon commands and their handlers, toggles material display
 * on the selection, saves the open context as a binary file, and asks before deleting a directory.
 * Both renderer commands read the same registry value and stop with an error when it cannot be
 * read.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using Teltazo.VPGASubDCmdModes;
using Teltazo.VPGAGraphics;
using System.Drawing.Imaging;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using ActiproSoftware.Windows.Controls.Docking;
using System.IO;
using System.Windows;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;


namespace Teltazo.WPFTopLevel
{
    public partial class UISubdApplicationCommands
    {

        /// <summary>
        /// Builds the material tree in a fixed order: find the renderer, fetch every material
        /// description, make sure the cache folders exist, create the category folders, then place
        /// one Material per description. Each run creates a new home folder under the material
        /// container.
        /// </summary>
        public static void KeyShotGetMaterials(object sender, ExecutedRoutedEventArgs e)
        {
            string appPath = null;
            // There are three ways to reach the error below: OpenSubKey returns null when the key
            // is missing, GetValue returns null when the value is missing, and the "as string"
            // cast yields null when the value is not a string.
            RegistryKey processKey = Registry.LocalMachine.OpenSubKey(@"Software\Luxion\KeyShot 6");
            if (processKey != null)
            {
                var installPath = processKey.GetValue("BinName");
                if (installPath != null)
                {
                    appPath = installPath as string;
                }
            }
            if (appPath == null)
            {
                UICallback.DisplayError("Luxion KeyShot version 6.0 is not installed.  Please install KeyShot Version 6 (www.luxion.com) and try again.");
                return;
            }

            IwTArray<String> materials = new IwTArray<string>();
            IwTArray<int> materialids = new IwTArray<int>();
            // On success the two arrays are parallel: materials[i] holds the XML text of one
            // material and materialids[i] holds its id, which is stored on the Material later.
            if (!IwgfxInterface.KeyShotCanGetMaterials(appPath, UICallback.GetExePath(), materials, materialids))
            {
                UICallback.DisplayError("Unable to get KeyShot Materials");
            }
            // The folder paths are joined by plain concatenation, so they are only well formed
            // when the returned path ends in a directory separator.
            String appData = UICallback.GetLocalUserAppDataPath(); //where user data will be stored
            String smallDir = (appData + "KeyShotMaterials\\");
            String largeDir = (appData + "KeyShotMaterials\\Larger\\");
            // The cache folders must exist before the loop below saves PNG files into them.
            if (!Directory.Exists(smallDir))
            {
                Directory.CreateDirectory(smallDir);
            }
            if (!Directory.Exists(largeDir))
            {
                Directory.CreateDirectory(largeDir);
            }

            MaterialContainer materialContainer = Global.OpenContext.MaterialContainer;
            // Folders created without a variable are still reached later, because the metal branch
            // walks metalMaterials.GetChildren() and matches each child's Name against the
            // material name.
            NodeContainer home = new NodeContainer(materialContainer) { Name = "KeyShotMaterials" };

            NodeContainer polyOneMaterials = new NodeContainer(home) { Name = "Axalata Paint" };
            NodeContainer clothAndLeatherMaterials = new NodeContainer(home) { Name = "Cloth and Leather" };
            NodeContainer gemStoneMaterials = new NodeContainer(home) { Name = "Gem Stones" };
            NodeContainer glassMaterials = new NodeContainer(home) { Name = "Glass" };
            NodeContainer lightMaterials = new NodeContainer(home) { Name = "Light" };
            NodeContainer liquidMaterials = new NodeContainer(home) { Name = "Liquids" };
            NodeContainer metalMaterials = new NodeContainer(home) { Name = "Metal" };
            // Metal subfolders are matched in this creation order and the first match wins. For
            // example, "Stainless Steel Brushed" contains both "Stainless Steel" and "Steel", but
            // it lands in "Stainless Steel" because that folder is created first. "Old" is also a
            // child folder, so a name containing "Old" that matches no earlier folder name ends up
            // there too.
            new NodeContainer(metalMaterials) { Name = "Aluminum" };
            new NodeContainer(metalMaterials) { Name = "Anodized" };
            new NodeContainer(metalMaterials) { Name = "Brass" };
            new NodeContainer(metalMaterials) { Name = "Chrome" };
            new NodeContainer(metalMaterials) { Name = "Copper" };
            new NodeContainer(metalMaterials) { Name = "Nickel" };
            NodeContainer oldMetalMaterials = new NodeContainer(metalMaterials) { Name = "Old" };
            new NodeContainer(metalMaterials) { Name = "Precious" };
            new NodeContainer(metalMaterials) { Name = "Stainless Steel" };
            new NodeContainer(metalMaterials) { Name = "Steel" };
            new NodeContainer(metalMaterials) { Name = "Titanium" };
            new NodeContainer(metalMaterials) { Name = "Zinc" };
            // The classification below never targets the Miscellaneous, Wood or Advanced folders,
            // so this method leaves them empty.
            new NodeContainer(home) { Name = "Miscellaneous" };
            NodeContainer moldMaterials = new NodeContainer(home) { Name = "Mold-Tech" };
            NodeContainer paintMaterials = new NodeContainer(home) { Name = "Paint" };
            NodeContainer plasticMaterials = new NodeContainer(home) { Name = "Plastic" };
            NodeContainer stoneMaterials = new NodeContainer(home) { Name = "Stone" };
            NodeContainer toonMaterials = new NodeContainer(home) { Name = "Toon" };
            NodeContainer translucentMaterials = new NodeContainer(home) { Name = "Translucent" };
            new NodeContainer(home) { Name = "Wood" };
            new NodeContainer(home) { Name = "Advanced" };

            // The loop index i is used for two things: it is part of every cache file name, and i
            // + 1 is passed when a bitmap is requested from the renderer.
            for (int i = 0; i < materials.Size; ++i)
            {
                int materialId = materialids[i];
                // The colour starts at zero. It takes the centre pixel colour only when the small
                // bitmap is fetched fresh in this run, and a "color" parameter found later
                // overrides both. So with a cached small bitmap and no colour parameter, d stays
                // (0,0,0).
                IwVector3d d = IwVector3d.Zero;

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(materials[i]);
                // The path "/material_info" matches only the document element, so the loop body
                // runs at most once per description.
                XmlNodeList matinfonodelist = doc.SelectNodes("/material_info");
                string matname = null, mattype = null;
                foreach (XmlNode matinfonode in matinfonodelist)
                {
                    // The string indexer returns the first child element with that name, so only
                    // the first name and type elements are read.
                    matname = matinfonode["name"].InnerText;
                    mattype = matinfonode["type"].InnerText;
                    // Only the first colon is removed. For example, "A:B:C" becomes "AB:C". The
                    // result is used both as the material name and inside the cache file names.
                    if(matname.Contains(":"))
                    {
                        int index = matname.IndexOf(":");
                        matname = matname.Remove(index, 1);
                    }
                    // For example, i = 3, type "lux_glass" and name "Clear Glass" give smallDir +
                    // "_3_lux_glass_Clear Glass.png". Including the index keeps files distinct
                    // when two materials share a type and a name.
                    String smallBitmapFileName = smallDir + "_" + i + "_" + mattype + "_" + matname + ".png";
                    if (!File.Exists(smallBitmapFileName))
                    {
                        // The bitmap is fetched only when no cached file exists. A null result
                        // means no file is written, so the file is retried on the next run.
                        Bitmap smallBitmap = IwgfxInterface.KeyShotGetBitmap(appPath, UICallback.GetExePath(), i + 1, 32);
                        if (smallBitmap != null)
                        {
                            // The centre pixel stands in for the material's colour. On a 32 by 32
                            // bitmap this is pixel (16,16).
                            System.Drawing.Color generalColor = smallBitmap.GetPixel(smallBitmap.Width / 2, smallBitmap.Height / 2);
                            //Set the color of the material button to the mid color to show material

                            IwColor midcolor = new IwColor(generalColor);
                            d = midcolor.ToVector3d();
                            smallBitmap.Save(smallBitmapFileName, ImageFormat.Png);
                        }
                    }
                    // The large preview is cached separately from the small one under the same
                    // name pattern, so either can be present without the other.
                    String largeBitmapFileName = largeDir + "_" + i + "_" + mattype + "_" + matname + ".png";
                    if (!File.Exists(largeBitmapFileName))
                    {
                        // A size of 128 is requested here, against 32 for the small preview.
                        Bitmap largeBitmap = IwgfxInterface.KeyShotGetBitmap(appPath, UICallback.GetExePath(), i + 1, 128);
                        if (largeBitmap != null)
                        {
                            largeBitmap.Save(largeBitmapFileName, ImageFormat.Png);
                        }
                    }
                }
                // Every parameter element is checked. If more than one colour parameter appears,
                // the last one sets d.
                XmlNodeList paramlist = doc.SelectSingleNode("/material_info/parameters").SelectNodes("parameter");
                foreach (XmlNode paramNode in paramlist)
                {
                    String paramName = paramNode.Attributes.GetNamedItem("name").Value;
                    String paramType = paramNode.Attributes.GetNamedItem("type").Value;
                    if (paramName == "color" && paramType == "luxCOLOR")
                    {
                        d.x = Convert.ToDouble(paramNode.Attributes.GetNamedItem("red").Value);
                        d.y = Convert.ToDouble(paramNode.Attributes.GetNamedItem("green").Value);
                        d.z = Convert.ToDouble(paramNode.Attributes.GetNamedItem("blue").Value);
                    }
                }


                // The definition pairs the cleaned name with the colour that was resolved above.
                IwMaterialDefinition materialDefintion = new IwMaterialDefinition(matname, d);
                // Every imported material is instantiated from the standard built-in template.
                // Only its definition, XML and id are set here.
                MaterialTemplate materialTemplate = Global.OpenContext.MaterialTemlateContainer[BuiltinMaterialType.IWMAT_STANDARD];
                Material material = materialTemplate.Instantiate();
                material.MaterialInformation = materialDefintion;
                // The raw XML and the id from the parallel array are kept on the material
                // unchanged.
                material.XMLDefinition = materials[i];
                material.XMLMaterialNumber = materialId;

                // These rebuild the same paths as the cache files above. A file that was never
                // written leaves the bitmap unset, and new Bitmap keeps the file open for as long
                // as the Bitmap lives.
                String smallPath = smallDir + "_" + i + "_" + mattype + "_" + matname + ".png";
                if (File.Exists(smallPath))
                    material.SmallBitmap = new Bitmap(smallPath);

                String bigPath = largeDir + "_" + i + "_" + mattype + "_" + matname + ".png";
                if (File.Exists(bigPath))
                    material.LargeBitmap = new Bitmap(bigPath);

                // The tests run in this order and the first match decides the folder, so order
                // matters. A type containing "translucent2" goes to Liquids because that test
                // comes before the plain "translucent" test. A name containing "Leather" goes to
                // Cloth and Leather whatever its type. A material that matches no test is created
                // but added to no folder.
                if (mattype.Contains("dupont"))
                {
                    polyOneMaterials.AddChild(material);

                }
                else if (matname.Contains("Leather") || matname.Contains("Cloth"))
                {
                    clothAndLeatherMaterials.AddChild(material);

                }
                else if (mattype.Contains("lux_gem"))
                {
                    gemStoneMaterials.AddChild(material);

                }
                else if (mattype.Contains("glass"))
                {
                    glassMaterials.AddChild(material);

                }
                else if (mattype.Contains("light"))
                {
                    lightMaterials.AddChild(material);

                }
                else if (mattype.Contains("liquid") || mattype.Contains("translucent2"))
                {
                    liquidMaterials.AddChild(material);

                }
                else if (mattype.Contains("_metal"))
                {
                    // Names describing wear or damage are checked before the metal-kind folders,
                    // so "Scratched Copper" goes to Old rather than Copper.
                    if (matname.Contains("Rust"))
                    {
                        oldMetalMaterials.AddChild(material);

                    }
                    else if (matname.Contains("Finger"))
                    {
                        oldMetalMaterials.AddChild(material);

                    }
                    else if (matname.Contains("Worn"))
                    {
                        oldMetalMaterials.AddChild(material);

                    }
                    else if (matname.Contains("Chipped"))
                    {
                        oldMetalMaterials.AddChild(material);

                    }
                    else if (matname.Contains("Scratched"))
                    {
                        oldMetalMaterials.AddChild(material);

                    }
                    else if (matname.Contains("Tarnished"))
                    {
                        oldMetalMaterials.AddChild(material);
                    }
                    else
                    {
                        // Children are scanned in creation order and the loop stops at the first
                        // folder whose name appears in the material name. If none matches, the
                        // material is added nowhere.
                        foreach (Node nodes in metalMaterials.GetChildren())
                        {
                            NodeContainer n = nodes as NodeContainer;
                            if (n != null)
                            {
                                if (matname.Contains(n.Name))
                                {
                                    n.AddChild(material);
                                    break;
                                }
                            }
                        }
                    }


                }
                else if (mattype.Contains("moldtech"))
                {
                    moldMaterials.AddChild(material);

                }
                else if (mattype.Contains("_paint"))
                {
                    paintMaterials.AddChild(material);

                }
                else if (matname.Contains("Concrete") || matname.Contains("Travertine") || matname.Contains("Tile") || matname.Contains("Marble") ||
                    matname.Contains("Porcelain") || matname.Contains("Ceramic") || matname.Contains("Brick") || matname.Contains("Cement") || matname.Contains("Granite"))
                {
                    stoneMaterials.AddChild(material);

                }
                else if (mattype.Contains("toon"))
                {
                    toonMaterials.AddChild(material);

                }
                else if (mattype.Contains("translucent"))
                {
                    translucentMaterials.AddChild(material);

                }
                else if (mattype.Contains("plastic"))
                {
                    plasticMaterials.AddChild(material);
                }
                else if (mattype.Contains("plastic"))
                {
                    plasticMaterials.AddChild(material);
                }
                else if (mattype.Contains("_plastic"))
                {
                    plasticMaterials.AddChild(material);
                }

            }
            // The viewer is created only after the whole tree is filled. Each run replaces the
            // window reference held in MaterialViewerWindow, and the window starts auto-hidden and
            // cannot be closed.
            UICallback.MaterialViewerWindow = new MaterialViewer(UICallback.GetDockSite() as DockSite, "materialViewer", "Material Viewer");
            (UICallback.MaterialViewerWindow as MaterialViewer).AutoHide();
            (UICallback.MaterialViewerWindow as MaterialViewer).CanClose = false;
        }
        /// <summary>
        /// Created lazily on first access. Every later access returns the same cached instance.
        /// </summary>
        public static RibbonCommand KeyShotUpdateCommand
        {
            get
            {
                if (keyShotUpdateCommand == null)
                {
                    keyShotUpdateCommand = new RibbonCommand("KeyShotUpdateCommand",
                        typeof(Ribbon),
                        CommandLabels.UpdateKeyShot,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_UpdateKeyshot_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_UpdateKeyshot_32.png",
                       CommandStrings.UISubDMod_Tip_UpdateKeyShot);
                }
                return keyShotUpdateCommand;
            }
        }
        /// <summary>
        /// Exports the scene in a strict call order: begin session, begin update, initialize, begin
        /// group, one begin/add/end sequence per object, set camera, end group, end update. The
        /// session is ended in every case once it has begun.
        /// </summary>
        public static void KeyShotUpdate(object sender, ExecutedRoutedEventArgs e)
        {
            string appPath = null;
            RegistryKey processKey = Registry.LocalMachine.OpenSubKey(@"Software\Luxion\KeyShot 6");
            if (processKey != null)
            {
                var installPath = processKey.GetValue("BinName");
                if (installPath != null)
                {
                    appPath = installPath as string;
                }
            }
            if (appPath == null)
            {
                UICallback.DisplayError("Luxion KeyShot version 6.0 is not installed.  Please install KeyShot Version 6 (www.luxion.com) and try again.");
                return;
            }
            
            String path = UICallback.GetExePath();
            

            // When the session cannot begin, the method returns without showing a message.
            if (IwgfxInterface.KeyShotCanBeginSession(appPath, path))
            {
                try
                {
                    if (IwgfxInterface.KeyShotCanBeginUpdate())
                    {
                        IwgfxInterface.KeyShotInitialize();


                        // All objects are exported inside this single named group, which is closed
                        // after the camera is set.
                        IwgfxInterface.KeyShotBeginGroup("Cyborg3D Model");

                        IwBox3d bbox = Global.OpenContext.GraphicObjContainer.GetSceneBBox();
                        IwTArray<GraphicObject> gos = Global.OpenContext.GraphicObjContainer.GetAllObjects();
                        int oindex = 0;

                        foreach (GraphicObject graphicObj in gos)
                        {
                            // Only scene objects are exported: top-level command objects are
                            // skipped, as are suppressed and hidden objects.
                            if (!(graphicObj is AbstractTopLevelCommand) && !graphicObj.IsSuppressed && graphicObj.IsVisible)
                            {
                                IwTArray<AbsGraphicsCacheMesh> gcMeshes = graphicObj.GraphicCache.MeshCaches;

                                IwTArray<int> indices = new IwTArray<int>();
                                IwTArray<IwVector3f> vertices = new IwTArray<IwVector3f>();
                                IwTArray<IwVector3f> vertexNormals = new IwTArray<IwVector3f>();
                                IwTArray<IwVector2f> vertexUVparms = new IwTArray<IwVector2f>();
                                
                                // Maps each face's unique id to an index into the object's
                                // material list. The list size is passed so the indices can stay
                                // in range.
                                var indexByMaterialIndex = graphicObj.GetUniqueIDToMaterialIndexMap(graphicObj.Materials.Size);
                                oindex += 1;
                                IwTArray<IwTArray<int>> indicesByMaterial = null;

                                // The first pass only finds the largest material index used by any
                                // visible shaded mesh. With no map, or when every face uses index
                                // 0, the buckets stay null and triangles go straight into indices.
                                int maxMatIndex = 0;
                                if(indexByMaterialIndex != null)
                                {
                                    foreach (AbsGraphicsCacheMesh abgcmesh in gcMeshes)
                                    {
                                        
                                        OglShadedGraphicsCacheMesh gcmesh = abgcmesh as OglShadedGraphicsCacheMesh;
                                        if (gcmesh == null || !gcmesh.Visible)
                                            continue;//Only add visible objects
                                        IwTArray<int> materialids = gcmesh.Mapper.GetAllUniqueIds();
                                        for (int i = 0; i < materialids.Size; ++i)
                                        {
                                            if (indexByMaterialIndex[materialids[i]] > maxMatIndex)
                                                maxMatIndex = indexByMaterialIndex[materialids[i]];
                                        }
                                    }
                                }
                                if(maxMatIndex > 0)
                                {
                                    if (indicesByMaterial == null)
                                        indicesByMaterial = new IwTArray<IwTArray<int>>();
                                    // One bucket is made for each index from 0 to the largest. For
                                    // example, a largest index of 2 gives three buckets: 0, 1 and
                                    // 2.
                                    indicesByMaterial.SetSize(maxMatIndex + 1);
                                    for(int i = 0; i < indicesByMaterial.Size; i++)
                                    {
                                        indicesByMaterial[i] = new IwTArray<int>();
                                    }
                                }

                                foreach (AbsGraphicsCacheMesh abgcmesh in gcMeshes)
                                {
                                    OglShadedGraphicsCacheMesh gcmesh = abgcmesh as OglShadedGraphicsCacheMesh;
                                    if (gcmesh == null || !gcmesh.Visible)
                                        continue;//Only add visible objects
                                    MeshMapper mapper = gcmesh.Mapper;
                                    IwTArray<int> materialids = mapper.GetAllUniqueIds();
                                    // There is one attribute per triangle and three entries in
                                    // meshindices per triangle, so triangle i uses
                                    // meshindices[3i], [3i+1] and [3i+2]. An attribute equal to
                                    // int.MaxValue drops that triangle.
                                    int[] attributes = gcmesh.GetAttributes();
                                    IwTArray<int> meshindices = gcmesh.GetIndices();
                                    IwTArray<IwVector3f> meshvertices = gcmesh.Mesh.GetVertices();

                                    IwTArray<IwVector3f> meshvertexnormals = gcmesh.Mesh.GetVertexNormals();
                                    
                                    for (int i = 0; i < attributes.Length; ++i)
                                    {
                                        if (attributes[i] != int.MaxValue)//Max value indicate to skip
                                        {
                                            if (indicesByMaterial == null)
                                            {
                                                // At this point vertices.Size counts only the
                                                // vertices of earlier meshes, because this mesh's
                                                // vertices are appended after the loop. For example,
                                                // if the first mesh has 100 vertices, local index 5
                                                // in the second mesh becomes 105.
                                                indices.Add(meshindices[i * 3] + vertices.Size);
                                                indices.Add(meshindices[i * 3 + 1] + vertices.Size);
                                                indices.Add(meshindices[i * 3 + 2] + vertices.Size);
                                            }
                                            else
                                            {
                                                // Each triangle's unique id selects its material
                                                // bucket, so triangles sharing a material are
                                                // collected together across all meshes of the
                                                // object.
                                                int globalID = mapper.GetCorrespondingUniqueID(i);
                                                int materialIndex = indexByMaterialIndex[globalID];
                                                IwTArray<int> ltarray = indicesByMaterial[materialIndex];
                                                ltarray.Add(meshindices[i * 3] + vertices.Size);
                                                ltarray.Add(meshindices[i * 3 + 1] + vertices.Size);
                                                ltarray.Add(meshindices[i * 3 + 2] + vertices.Size);
                                            }
                                        }
                                    }
                                    // The vertex and normal arrays are appended together so that
                                    // vertex k and normal k stay matched. Appending before the
                                    // triangle loop would shift every offset.
                                    vertices.Append(meshvertices);
                                    vertexNormals.Append(meshvertexnormals);
                                }
                                IwColor objectcolor = graphicObj.ObjectColor;
                                IwVector3f col = objectcolor.ToVector3f();
                                // The object is opened under "ToString_UniqueId". The same string
                                // is passed when it is closed below.
                                IwgfxInterface.KeyShotBeginObject(graphicObj.ToString() + "_" + graphicObj.UniqueId, col);

                                if (indicesByMaterial != null)
                                {
                                    // When buckets exist, indices is still empty at this point, so
                                    // the final list is the buckets concatenated in material-index
                                    // order, bucket 0 first.
                                    foreach (IwTArray<int> materialIndices in indicesByMaterial)
                                    {
                                        indices.Append(materialIndices);
                                    }
                                }

                                // Each object is sent in one call: all its triangles plus the
                                // combined vertex and normal arrays.
                                IwgfxInterface.KeyShotAddTriangles(indices, vertices, vertexNormals);
                                
                                IwgfxInterface.KeyShotEndObject(graphicObj.ToString() + "_" + graphicObj.UniqueId, graphicObj.NodePlacement);
                            }
                        }
                        //Set Camera

                        IwVector3d pos = Global.ActiveViewport.Camera.EyePoint;
                        IwVector3d at = Global.ActiveViewport.Camera.LookAtPoint;
                        IwVector3d up = Global.ActiveViewport.Camera.UpVector;

                        // The direction is passed as the difference of two points and is not
                        // normalized. For example, an eye at (0,0,10) looking at the origin gives
                        // (0,0,-10).
                        IwgfxInterface.KeyShotSetCamera(pos, at - pos, up);
                        IwgfxInterface.KeyShotEndGroup();
                        IwgfxInterface.EndKeyShotUpdate();
                    }
                    else
                    {
                        UICallback.DisplayError("Unable to Update KeyShot");
                    }
                }
                finally
                {
                    // Runs after a successful update, after a refused update, and when an
                    // exception escapes the try block.
                    IwgfxInterface.KeyShotEndSession();
                }
            }
        }

        /// <summary>
        /// Created lazily. The command's name string differs from the property name.
        /// </summary>
        public static RibbonCommand DisplayMaterialsCommand
        {
            get
            {
                if (displayMaterialsCommand == null)
                {
                    displayMaterialsCommand = new RibbonCommand("UseMaterialsCommand",
                        typeof(Ribbon),
                        CommandLabels.UseMaterials,
                        "pack://application:,,,/Cyborg3D;component/Resources/S_Material_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_Material_24.png",
                        CommandStrings.UISubDMod_Tip_UseMaterials);

                }
                return displayMaterialsCommand;
            }
        }
        /// <summary>
        /// Enabled only when at least one object is selected. When disabled, Handled is reset to
        /// false, so the event keeps routing to other handlers.
        /// </summary>
        public static void DisplayMaterials_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = true;
            IwTArray<GraphicObject> selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
            if (selectedObjects == null || selectedObjects.Size == 0)
            {
                e.Handled = false;
                e.CanExecute = false;
                return;
            }

        }
        /// <summary>
        /// Toggles the whole selection as a group. If any selected object shows materials, all are
        /// switched off; otherwise all are switched on. For example, with three objects of which
        /// one is on, all three end up off.
        /// </summary>
        public static void DisplayMaterials(object sender, ExecutedRoutedEventArgs e)
        {
            IwTArray<GraphicObject> selectedObjects = Global.OpenContext.ObjectExec.GetSelectedGraphicObjects();
            bool anyDispMats = false;
            foreach (GraphicObject go in selectedObjects)
            {
                if (go.DisplayMaterials)
                {
                    anyDispMats = true;
                }
            }
            bool newVal = true;
            if (anyDispMats)
                newVal = false;
            foreach (GraphicObject go in selectedObjects)
            {
                go.DisplayMaterials = newVal;
            }
        }
        /// <summary>
        /// Created lazily on first access and reused afterwards.
        /// </summary>
        public static RibbonCommand ViewportRedoCommand
        {

            get
            {
                if (viewportRedoCommand == null)
                {
                    viewportRedoCommand = new RibbonCommand("ViewportRedoCommand",
                        typeof(Ribbon),
                        CommandLabels.RedoViewport, "pack://application:,,,/Cyborg3D;component/Resources/S_RedoCamera_32.png",
                        "pack://application:,,,/Cyborg3D;component/Resources/S_RedoCamera_24.png",
                        CommandStrings.UISubDMod_Tip_RedoViewport);
                }
                return viewportRedoCommand;
            }
        }
        public static void ViewportRedo(object sender, ExecutedRoutedEventArgs e)
        {
            // Delegates to the active viewport, so the command acts only on the viewport that is
            // active when it runs.
            Global.ActiveViewport.RedoCamera();
        }


        /// <summary>
        /// The message has four parts: the caller's text, the exception's ToString() (type, message
        /// and stack trace), the message again, and the inner exception's message if there is one.
        /// It is shown through the Windows Forms MessageBox, whereas CanRemoveDirectory uses the
        /// WPF one.
        /// </summary>
        public static void displayStandardExceptionInfo(ref Exception anExceptionObject, string aStartText)
        {
            String exceptionText = "Error: " + anExceptionObject.ToString() + "\n";
            String messageText = "\nMessage: " + anExceptionObject.Message + "\n";
            String innerExceptionText = "";
            if (anExceptionObject.InnerException != null)
            {
                innerExceptionText = "Extra info: " + anExceptionObject.InnerException.Message + "\n";
            }
            System.Windows.Forms.MessageBox.Show(aStartText + "\n\n" + exceptionText + messageText + innerExceptionText);
        }

        /// <summary>
        /// A null name does nothing. The name must contain ".Cyborg3d" or ".cyborg3d" exactly:
        /// "model.cyborg3d" is saved, while "MODEL.CYBORG3D" is silently skipped.
        /// </summary>
        public static void SaveCyborgPart(string saveFileName)
        {

            if (saveFileName == null)
            {
                return;
            }
            if (saveFileName.Contains(".Cyborg3d") || saveFileName.Contains(".cyborg3d"))
            {
                PlatformContext context = Global.OpenContext;
                // The edit object is copied into the persistent slot only for the duration of the
                // save, and only when IsSerializable accepts it. The outer finally clears the slot
                // again.
                if (Global.OpenContext.GraphicObjContainer.EditObject != null && IsSerializable(Global.OpenContext.GraphicObjContainer.EditObject))
                {
                    Global.OpenContext.GraphicObjContainer.PersistentEditObject = Global.OpenContext.GraphicObjContainer.EditObject;
                }
                MemoryStream stream = new MemoryStream();
                try
                {
                    // File.Create overwrites any existing file. An exception here is outside the
                    // inner catch, so it reaches the caller after the outer finally has run.
                    Stream dotNetFile = File.Create(saveFileName, 1024, FileOptions.SequentialScan);
                    BinaryFormatter formatter = new BinaryFormatter();
                    try
                    {
                        // The save name is set before serialization, so it stays set even if
                        // serialization fails.
                        Global.SaveFileName = saveFileName;
                        stream.Position = 0;
                        // The file holds two objects in sequence, the version header and then the
                        // whole context, so a reader has to deserialize them in the same order.
                        CyborgVersionSaveWrapper VersionInfo = new CyborgVersionSaveWrapper();
                        VersionInfo.cyborgVersion = 1;
                        VersionInfo.timeSaved = DateTime.Now;
                        VersionInfo.productName = Global.PlatformSettings.ProductName;
                        formatter.Serialize(dotNetFile, VersionInfo);
                        formatter.Serialize(dotNetFile, context);
                    }
                    catch (Exception e)
                    {
                        // Serialization errors are shown to the user, not rethrown. The file
                        // created above stays on disk with whatever was written before the
                        // failure.
                        displayStandardExceptionInfo(ref e, "Could not save file ");
                    }
                    finally
                    {
                        dotNetFile.Close();
                    }
                }
                finally
                {
                    stream.Dispose();
                    Global.OpenContext.GraphicObjContainer.PersistentEditObject = null;
                }
            }
        }

        /// <summary>
        /// Returns true when the directory did not exist or was deleted. Returns false when the
        /// user cancels or when the directory is still present after the retries. Exceptions thrown
        /// by Directory.Delete are not caught here.
        /// </summary>
        public static bool CanRemoveDirectory(string directory)
        {
            if (Directory.Exists(directory))
            {
                StringBuilder messageText = new StringBuilder();
                messageText.AppendFormat("The Directory {0} already exists.  Should we overrite it?", directory);

                // The directory is deleted only when the user chooses OK.
                if (MessageBox.Show(messageText.ToString()
                    , "Warning File/Directory Exists",
                    MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                {
                    return false;
                }
                Directory.Delete(directory, true);
                int counter = 0;
                // Covers a directory that still exists right after Delete returns. Each retry
                // waits one second and deletes again, and the loop stops once counter exceeds 3,
                // which allows at most four retries.
                while (Directory.Exists(directory))
                {
                    Thread.Sleep(1000);
                    if (!Directory.Exists(directory))
                    {
                        break;
                    }
                    Directory.Delete(directory, true);
                    counter++;
                    if (counter > 3)
                    {
                        break;
                    }
                }
                // A last check decides the result, so a directory that is still present after the
                // retries is reported and gives false.
                if (Directory.Exists(directory))
                {
                    StringBuilder messageText2 = new StringBuilder();

                    messageText2.AppendFormat(
                        "The Directory {0} can not be removed.  Check permissions and try again or delete manually.",
                        directory);
                    MessageBox.Show(messageText2.ToString(),
                        "Unable to Remove Directory", MessageBoxButton.OK);

                    return false;
                }
            }
            return true;
        }


    }
}
