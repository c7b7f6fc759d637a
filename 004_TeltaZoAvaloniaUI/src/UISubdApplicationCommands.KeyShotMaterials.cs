/*
 * Imports the KeyShot material library as Power Surfacing materials and files them in a category
 * tree inside the open context's material container. The command handler fetches every library
 * material under a wait cursor and stops with an error when none come back. Otherwise it builds a
 * fixed tree of category nodes, registers each node under a slash-separated path in a
 * case-insensitive dictionary, and extends that tree with further sub-category calls. Each
 * material that yields a definition is then instantiated from the highlighted-textured template,
 * given a thumbnail when it carries icon bytes, and attached to the node for its category path.
 * The material viewer is then reopened and a count summary is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubdApplicationCommands
    {
        /// <summary>
        /// Command handler for the KeyShot material import. Errors from the library fetch propagate
        /// to the caller once the cursor has been restored, and an empty result ends the command
        /// before anything is added to the material container.
        /// </summary>
        public static void KeyShotGetMaterials(object sender, ExecutedRoutedEventArgs e)
        {
            // The current cursor is saved so that the finally block can put back whatever was
            // showing before, rather than a fixed default.
            Cursor previousCursor = AvaloniaDialogs.Owner.Cursor;
            AvaloniaDialogs.Owner.Cursor = Cursors.Wait;

            List<Teltazo.VPGATopLevelObjects.KeyshotHighlevelInterface.KeyShotPythonMaterial> materials;
            string importMessage;

            // The try/finally covers only the library fetch, so the wait cursor is cleared even
            // when that call throws. Everything after it runs with the normal cursor.
            try
            {
                materials = Teltazo.VPGATopLevelObjects.KeyshotHighlevelInterface.GetAllKeyShotMaterialsFromLibrary(out importMessage);
            }
            finally
            {
                AvaloniaDialogs.Owner.Cursor = previousCursor;
            }

            // An empty list stops the command here, so no empty KeyShotMaterials node is left in
            // the container.
            if (materials.Count == 0)
            {
                // When the library fetch returned a non-blank message, it replaces the generic
                // text, so the user sees why nothing was found.
                GlobalCore.UICallback.DisplayError(string.IsNullOrWhiteSpace(importMessage) ? "The KeyShot material library did not contain any materials." : importMessage);
                return;
            }

            // Both the container that receives the new tree and the template used for every
            // imported material come from the currently open context.
            IwMaterialContainer materialContainer = Global.OpenContext.MaterialContainer;
            var materialTemplate = Global.OpenContext.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured];

            // Each GraphNode is constructed with the node it sits under. A second run of this
            // command builds another tree with the same root name; nothing here looks for an
            // existing one.
            GraphNode keyshotMaterials = new GraphNode(materialContainer);
            keyshotMaterials.Name = "KeyShotMaterials";

            // The top-level categories are all created under the KeyShotMaterials root before any
            // lookup happens, so each of them is present in the dictionary below.
            GraphNode architectural = new GraphNode(keyshotMaterials); architectural.Name = "Architectural";
            GraphNode axaltaPaint = new GraphNode(keyshotMaterials); axaltaPaint.Name = "Axalta Paint";
            GraphNode clothAndLeather = new GraphNode(keyshotMaterials); clothAndLeather.Name = "Cloth and Leather";
            GraphNode contour = new GraphNode(keyshotMaterials); contour.Name = "Contour";
            GraphNode cutaway = new GraphNode(keyshotMaterials); cutaway.Name = "Cutaway";
            GraphNode fuzz = new GraphNode(keyshotMaterials); fuzz.Name = "Fuzz";
            GraphNode gems = new GraphNode(keyshotMaterials); gems.Name = "Gem Stones";
            GraphNode glass = new GraphNode(keyshotMaterials); glass.Name = "Glass";
            GraphNode light = new GraphNode(keyshotMaterials); light.Name = "Light";
            GraphNode liquids = new GraphNode(keyshotMaterials); liquids.Name = "Liquids";
            GraphNode measured = new GraphNode(keyshotMaterials); measured.Name = "Measured";

            // Metal is the one top-level category whose sub-categories are built by hand here.
            // Precious adds a third level, giving Metal/Precious/Gold and its siblings.
            GraphNode metal = new GraphNode(keyshotMaterials); metal.Name = "Metal";
            GraphNode metalAluminum = new GraphNode(metal); metalAluminum.Name = "Aluminum";
            GraphNode metalAnodized = new GraphNode(metal); metalAnodized.Name = "Anodized";
            GraphNode metalBasic = new GraphNode(metal); metalBasic.Name = "Basic";
            GraphNode metalBrass = new GraphNode(metal); metalBrass.Name = "Brass";
            GraphNode metalChrome = new GraphNode(metal); metalChrome.Name = "Chrome";
            GraphNode metalCopper = new GraphNode(metal); metalCopper.Name = "Copper";
            GraphNode metalIron = new GraphNode(metal); metalIron.Name = "Iron";
            GraphNode metalMagnesium = new GraphNode(metal); metalMagnesium.Name = "Magnesium";
            GraphNode metalNickel = new GraphNode(metal); metalNickel.Name = "Nickel";
            GraphNode metalNiobium = new GraphNode(metal); metalNiobium.Name = "Niobium";
            GraphNode metalOld = new GraphNode(metal); metalOld.Name = "Old";
            GraphNode metalPrecious = new GraphNode(metal); metalPrecious.Name = "Precious";
            GraphNode metalGold = new GraphNode(metalPrecious); metalGold.Name = "Gold";
            GraphNode metalPlatinum = new GraphNode(metalPrecious); metalPlatinum.Name = "Platinum";
            GraphNode metalSilver = new GraphNode(metalPrecious); metalSilver.Name = "Silver";
            GraphNode metalStainless = new GraphNode(metal); metalStainless.Name = "Stainless Steel";
            GraphNode metalSteel = new GraphNode(metal); metalSteel.Name = "Steel";
            GraphNode metalTitanium = new GraphNode(metal); metalTitanium.Name = "Titanium";
            GraphNode metalZinc = new GraphNode(metal); metalZinc.Name = "Zinc";

            GraphNode misc = new GraphNode(keyshotMaterials); misc.Name = "Miscellaneous";
            GraphNode moldTech = new GraphNode(keyshotMaterials); moldTech.Name = "Mold-Tech";
            GraphNode multiLayer = new GraphNode(keyshotMaterials); multiLayer.Name = "Multi-Layer Optics";
            GraphNode packaging = new GraphNode(keyshotMaterials); packaging.Name = "Packaging";
            GraphNode paint = new GraphNode(keyshotMaterials); paint.Name = "Paint";
            GraphNode plastic = new GraphNode(keyshotMaterials); plastic.Name = "Plastic";
            GraphNode realCloth = new GraphNode(keyshotMaterials); realCloth.Name = "RealCloth";
            GraphNode scattering = new GraphNode(keyshotMaterials); scattering.Name = "Scattering Medium";
            GraphNode stone = new GraphNode(keyshotMaterials); stone.Name = "Stone";
            GraphNode toon = new GraphNode(keyshotMaterials); toon.Name = "Toon";
            GraphNode translucent = new GraphNode(keyshotMaterials); translucent.Name = "Translucent";
            GraphNode twinbru = new GraphNode(keyshotMaterials); twinbru.Name = "Twinbru Fabrics";
            GraphNode wood = new GraphNode(keyshotMaterials); wood.Name = "Wood";

            // The keys mirror the node nesting as slash-joined names. Because the comparer is
            // OrdinalIgnoreCase, a path such as "metal/precious/gold" finds the same node as
            // "Metal/Precious/Gold". The indexer initializer would let a repeated key overwrite an
            // earlier one instead of throwing.
            Dictionary<string, GraphNode> categoryNodes = new Dictionary<string, GraphNode>(StringComparer.OrdinalIgnoreCase)
            {
                ["Architectural"] = architectural,
                ["Axalta Paint"] = axaltaPaint,
                ["Cloth and Leather"] = clothAndLeather,
                ["Contour"] = contour,
                ["Cutaway"] = cutaway,
                ["Fuzz"] = fuzz,
                ["Gem Stones"] = gems,
                ["Glass"] = glass,
                ["Light"] = light,
                ["Liquids"] = liquids,
                ["Measured"] = measured,
                ["Metal"] = metal,
                ["Metal/Aluminum"] = metalAluminum,
                ["Metal/Anodized"] = metalAnodized,
                ["Metal/Basic"] = metalBasic,
                ["Metal/Brass"] = metalBrass,
                ["Metal/Chrome"] = metalChrome,
                ["Metal/Copper"] = metalCopper,
                ["Metal/Iron"] = metalIron,
                ["Metal/Magnesium"] = metalMagnesium,
                ["Metal/Nickel"] = metalNickel,
                ["Metal/Niobium"] = metalNiobium,
                ["Metal/Old"] = metalOld,
                ["Metal/Precious"] = metalPrecious,
                ["Metal/Precious/Gold"] = metalGold,
                ["Metal/Precious/Platinum"] = metalPlatinum,
                ["Metal/Precious/Silver"] = metalSilver,
                ["Metal/Stainless Steel"] = metalStainless,
                ["Metal/Steel"] = metalSteel,
                ["Metal/Titanium"] = metalTitanium,
                ["Metal/Zinc"] = metalZinc,
                ["Miscellaneous"] = misc,
                ["Mold-Tech"] = moldTech,
                ["Multi-Layer Optics"] = multiLayer,
                ["Packaging"] = packaging,
                ["Paint"] = paint,
                ["Plastic"] = plastic,
                ["RealCloth"] = realCloth,
                ["Scattering Medium"] = scattering,
                ["Stone"] = stone,
                ["Toon"] = toon,
                ["Translucent"] = translucent,
                ["Twinbru Fabrics"] = twinbru,
                ["Wood"] = wood,
            };

            // These calls pass a parent path, child names, the shared dictionary and the root
            // node. The single-name form is used where a category has only one child.
            AddLibraryCategoryChildren("Architectural", new[] { "Concrete", "Surface", "Window" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChild("Axalta Paint", "Hot Hues", categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Cloth and Leather", new[] { "Cloth", "Leather", "Nylon", "Velvet" }, categoryNodes, keyshotMaterials);
            // Nested parents such as "Cloth and Leather/Leather" or "Paint/Metallic/Candy Coat"
            // are not among the initial dictionary keys. Each one appears only after an earlier
            // call that lists it as a child, so reordering these lines can change what they find.
            AddLibraryCategoryChildren("Cloth and Leather/Leather", new[] { "Basic", "Perforated" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Contour", new[] { "Emissive", "Flat" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Fuzz", new[] { "Brush", "Fabrics", "Natural" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Glass", new[] { "Basic", "Frosted", "Solid Glass", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Glass/Frosted", new[] { "Bright", "Smokey" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Glass/Textured", new[] { "Droplets", "Ridges", "Scratched", "Wavy" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Light", new[] { "Advanced", "Area Light", "Emissive", "IES Light", "Point Light", "Spotlight" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChild("Light/Advanced", "Flakes", categoryNodes, keyshotMaterials);
            AddLibraryCategoryChild("Light/Area Light", "Curve Fade", categoryNodes, keyshotMaterials);
            AddLibraryCategoryChild("Light/IES Light", "Modular Lighting Instruments", categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Light/IES Light/Modular Lighting Instruments", new[] { "Accent lighting", "Ambient wall lighting", "General lighting" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Light/Spotlight", new[] { "Basic", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Liquids", new[] { "Basic", "Bubbles", "Displace", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Measured", new[] { "Car Paint", "Fabric" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChild("Measured/Fabric", "Displace", categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Aluminum", new[] { "Basic", "Displace", "Mesh", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Anodized", new[] { "Brushed", "Polished", "Rough" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Basic", new[] { "Mesh", "Polished", "Rough", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Brass", new[] { "Basic", "Mesh", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Chrome", new[] { "3D Ply", "Basic", "Mesh", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Copper", new[] { "Basic", "Mesh", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Iron", new[] { "Basic", "Mesh", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Magnesium", new[] { "Basic", "Mesh", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Nickel", new[] { "Basic", "Mesh", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Niobium", new[] { "Basic", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Precious/Gold", new[] { "Basic", "Flakes", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Precious/Platinum", new[] { "Basic", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Precious/Silver", new[] { "Basic", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChild("Metal/Stainless Steel", "3D Ply", categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Steel", new[] { "Basic", "Displace", "Mesh", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Titanium", new[] { "Basic", "Mesh", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Metal/Zinc", new[] { "Basic", "Mesh", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChild("Miscellaneous", "Flakes", categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Mold-Tech", new[] { "Bump", "Spray Dot" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChild("Packaging", "Displace", categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Paint", new[] { "Metallic", "Rough", "Shiny", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Paint/Metallic", new[] { "Candy Coat", "Classic", "Standard", "Traditional" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Paint/Metallic/Candy Coat", new[] { "Basic", "Orange peel" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Paint/Metallic/Classic", new[] { "Basic", "Orange peel" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Paint/Metallic/Standard", new[] { "Basic", "Orange peel" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Paint/Metallic/Traditional", new[] { "Basic", "Orange peel" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Plastic", new[] { "Clear", "Cloudy", "Composites", "Hard", "Optical", "Rubber", "Soft" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Plastic/Clear", new[] { "Rough", "Shiny", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Plastic/Cloudy", new[] { "Rough", "Shiny", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Plastic/Hard", new[] { "Rough", "Shiny", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChild("Plastic/Rubber", "Bubbles", categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Plastic/Soft", new[] { "Rough", "Shiny", "Textured" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("RealCloth", new[] { "3D Ply", "Mesh", "Satin", "Twill" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("RealCloth/3D Ply", new[] { "Mesh", "Satin", "Twill" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Scattering Medium", new[] { "Foam", "Fog", "OpenVDB" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Stone", new[] { "Granite", "Marble", "Solid" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Toon", new[] { "Fill", "Outline", "Shaded", "Textured", "Transparent" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChild("Translucent", "Human Skin Tones", categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Twinbru Fabrics", new[] { "Tri-Planar Mapping", "UV Mapping" }, categoryNodes, keyshotMaterials);
            AddLibraryCategoryChildren("Wood", new[] { "Procedural", "Traditional" }, categoryNodes, keyshotMaterials);

            // The count covers only materials that produced a definition, so it can be lower than
            // materials.Count. A failed thumbnail does not reduce it.
            int importedCount = 0;
            foreach (var material in materials)
            {
                // A null definition skips that material silently. It gets no node and is not
                // counted in the summary.
                IwMaterialDefinition? definition = Teltazo.VPGATopLevelObjects.KeyshotHighlevelInterface.CreateMaterialDefinition(material);
                if (definition == null)
                {
                    continue;
                }

                // Every imported material is a fresh instance of the HighlightedTextured template.
                // The definition supplies both the material data and the display name.
                IwMaterial powerSurfacingMaterial = materialTemplate.Instantiate();
                powerSurfacingMaterial.MaterialDef = definition;
                powerSurfacingMaterial.Name = definition.MaterialName;
                // The KeyShot name and library file are stored on the material alongside its
                // definition, keeping a link back to the library entry it came from.
                powerSurfacingMaterial.KeyShotLinkedMaterialName = material.name;
                powerSurfacingMaterial.KeyShotLinkedMaterialFile = material.libraryFile;

                // The property pattern skips both null and zero-length icon data. For example, a
                // material with an empty byte array keeps no preview image.
                if (material.iconData is { Length: > 0 })
                {
                    try
                    {
                        using MemoryStream iconStream = new(material.iconData, writable: false);
                        using var sourceBitmap = Teltazo.Imaging.ViewportBitmapCodec.Decode(iconStream);
                        // The decoded icon is scaled to a 160 by 160 thumbnail whatever its source
                        // size. The source bitmap is disposed at the end of the block, while the
                        // thumbnail is kept by MaterialPreviewImages. Any decode or resize
                        // exception is swallowed, so a bad icon costs only the preview and the
                        // material is still imported.
                        var thumbnail = Teltazo.Imaging.ViewportBitmapCodec.Resize(sourceBitmap, 160, 160);
                        MaterialPreviewImages.Set(powerSurfacingMaterial, thumbnail);
                    }
                    catch (Exception)
                    {
                    }
                }

                // A non-blank library category from the material wins. Only when it is null or
                // whitespace is a path derived from the material's name and shader type.
                string categoryPath = string.IsNullOrWhiteSpace(material.libraryCategory)
                    ? GetKeyShotMaterialCategoryPath(material.name, material.shaderType)
                    : material.libraryCategory;
                // The resolver receives the path, the shared dictionary, the root and the
                // Miscellaneous node. Because the dictionary is shared across the loop, nodes
                // registered for one material's path can be found by later materials.
                GraphNode categoryNode = EnsureLibraryCategoryNode(categoryPath, categoryNodes, keyshotMaterials, misc);
                // Materials are added in the order the library returned them, under whichever
                // category node was resolved.
                categoryNode.AddChild(powerSurfacingMaterial);
                importedCount++;
            }

            // The viewer window is ensured before the type check. It is reset, opened and
            // activated only when the callback's window really is a MaterialViewer; otherwise the
            // import still completes and the summary is shown.
            EnsureMaterialViewerWindow();
            if (Teltazo.SolidsSharp.Core.GlobalCore.UICallback.MaterialViewerWindow is MaterialViewer materialManager)
            {
                materialManager.ResetContainer();
                materialManager.Open();
                materialManager.Activate(true);
            }

            // With three materials imported the text reads "Created 3 Power Surfacing material(s)
            // from the KeyShot material library." Any non-blank message from the fetch is then
            // appended after a space.
            string summaryMessage = $"Created {importedCount} Power Surfacing material(s) " +
                "from the KeyShot material library.";
            if (!string.IsNullOrWhiteSpace(importMessage))
            {
                summaryMessage += " " + importMessage;
            }

            GlobalCore.UICallback.DisplayMessage("KeyShot Materials Imported", summaryMessage);
        }

        /// <summary>
        /// Tests whether a KeyShot material name belongs to the KeyShotAxaltaHotHueNames set,
        /// ignoring a trailing numeric suffix. Null, empty and whitespace-only names return false
        /// before any parsing.
        /// </summary>
        private static bool IsKeyShotAxaltaHotHue(string? materialName)
        {
            if (string.IsNullOrWhiteSpace(materialName))
            {
                return false;
            }

            // Trimming first means surrounding spaces do not affect either the suffix test or the
            // set lookup.
            string normalized = materialName.Trim();
            // Only the last underscore is considered. "A_B_7" becomes "A_B", while "A_7_B" is left
            // unchanged because "B" is not a number.
            int separatorIndex = normalized.LastIndexOf('_');
            // The suffix is removed only when the underscore is not the first character and the
            // text after it parses as a long. "_12" is kept whole, and "Name_" keeps its
            // underscore because an empty string does not parse. long.TryParse with default styles
            // also accepts a leading sign, so "Name_-3" is cut to "Name".
            if (separatorIndex > 0 &&
                long.TryParse(normalized[(separatorIndex + 1)..], out _))
            {
                normalized = normalized[..separatorIndex].Trim();
            }

            // The lookup uses whatever comparer the set was created with. The result depends only
            // on the trimmed name after any numeric suffix has been removed.
            return KeyShotAxaltaHotHueNames.Contains(normalized);
        }
    }
}
