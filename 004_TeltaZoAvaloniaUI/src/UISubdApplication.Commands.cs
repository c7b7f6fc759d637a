/*
 * Maps KeyShot material names and types to category path strings, and defines ribbon commands that
 * send scene data and camera to KeyShot, read its camera back, send meshes and camera updates to
 * LuxCore, and start or configure renders. Each command is a lazily built UiCommand kept in a
 * static field, and each handler hands its work to KeyshotHighlevelInterface, LuxCoreInterface or
 * the render helpers, loading render settings from BlenderRenderSettingsStore on every call.
 * Render results appear in WpfRenderResultWindow instances. KeyShot and LuxCore each keep their
 * own reusable window field and their own "last displayed" sequence counter, so a reused window is
 * never overwritten by an older render that finishes late. The LuxCore render runner ties together
 * a numbered run, a progress window whose cancel action cancels the render token, progress
 * callbacks posted to the UI thread, and the result window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using ActiproSoftware.UI.Avalonia.Themes;
using Teltazo.AvaloniaUI;
using Teltazo.VPGATopLevelObjects;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia.Threading;
using ActiproSoftware.UI.Avalonia;
using static Teltazo.SolidsSharp.Core.GlobalCore;
using Teltazo.VPGATopLevelObjects;
using TinyEXR;

#pragma warning disable AVP1200

namespace Teltazo.AvaloniaUI
{
    public partial class UISubdApplicationCommands
    {
        #region Keyshot

        /// <summary>
        /// Tests keyword rules in a fixed order and returns the path of the first rule that
        /// matches, so order decides overlaps. For example, the type "Glass Window" is caught by
        /// the architectural rule and gives "Architectural/Window" before the glass rule is
        /// reached. A type containing "Plastic PET" goes to packaging, and one containing "Plastic
        /// Rug" goes to the fuzz group, before the plastic rule can see either.
        /// </summary>
        private static string GetKeyShotMaterialCategoryPath(string materialName, string materialType)
        {
            // Null inputs become empty strings so the keyword tests below never call Contains on
            // null. An empty string contains none of the keywords.
            string name = materialName ?? string.Empty;
            string type = materialType ?? string.Empty;

            // Name tests ignore case, but type tests are ordinal and case-sensitive. A type
            // containing "leather" therefore does not match "Leather". Some keywords end in a
            // space or underscore, such as "Paint " or "Stripe_", so they match only when more
            // text follows. A type "Metal Paint" matches "Metal " but not "Paint ".
            bool NameHas(params string[] values) => values.Any(v => name.Contains(v, StringComparison.OrdinalIgnoreCase));
            bool TypeHas(params string[] values) => values.Any(v => type.Contains(v, StringComparison.Ordinal));

            if (NameHas("dupont", "axalta") || TypeHas("Hot Hues") || IsKeyShotAxaltaHotHue(name))
            {
                return "Axalta Paint/Hot Hues";
            }

            if (TypeHas("Leather"))
            {
                // Perforated leather is the only leather subfolder. Every other leather type falls
                // back to Basic.
                return TypeHas("Perforated") ? "Cloth and Leather/Leather/Perforated" : "Cloth and Leather/Leather/Basic";
            }

            if (NameHas("twinbru") || TypeHas("Jacquard", "Stripe_", "Leaves_", "Ornamental_", "Graphical_"))
            {
                // Tri-planar is checked before UV. Because "UV" is a plain substring test, any
                // fabric type containing those capitals and no tri-planar marker lands in UV
                // Mapping.
                if (TypeHas("Tri-Planar", "Tri Planar"))
                {
                    return "Twinbru Fabrics/Tri-Planar Mapping";
                }

                if (TypeHas("UV Mapping", "UV"))
                {
                    return "Twinbru Fabrics/UV Mapping";
                }

                return "Twinbru Fabrics";
            }

            if (NameHas("realcloth") || TypeHas("RealCloth"))
            {
                // The 3D Ply prefix is chosen first and then shared by every weave subfolder. For
                // example, "RealCloth 3D Ply Satin" gives "RealCloth/3D Ply/Satin".
                string realClothPath = TypeHas("3D Ply") ? "RealCloth/3D Ply" : "RealCloth";

                if (TypeHas("Mesh", "Plain Weave"))
                {
                    return realClothPath + "/Mesh";
                }

                if (TypeHas("Satin"))
                {
                    return realClothPath + "/Satin";
                }

                if (TypeHas("Twill", "Basket", "Herringbone", "Diamond", "Icelandic"))
                {
                    return realClothPath + "/Twill";
                }

                return realClothPath;
            }

            // The type only enters this rule with a trailing space after "Vizoo", but the inner
            // test has no space. A name containing "measured" whose type has neither "Vizoo" nor
            // "Fabric" becomes "Measured/Car Paint".
            if (NameHas("measured") || TypeHas("Vizoo "))
            {
                if (TypeHas("Vizoo", "Fabric"))
                {
                    return TypeHas("Displace") ? "Measured/Fabric/Displace" : "Measured/Fabric";
                }

                return "Measured/Car Paint";
            }

            if (TypeHas("Nylon"))
            {
                return "Cloth and Leather/Nylon";
            }

            if (TypeHas("Velvet"))
            {
                return "Cloth and Leather/Velvet";
            }

            // Reached only when the nylon and velvet type tests failed. "Cloth" is case-sensitive
            // in the type but matches any case in the name.
            if (TypeHas("Cloth") || NameHas("cloth"))
            {
                return "Cloth and Leather/Cloth";
            }

            // A name containing "velvet" lands here only when the type lacks "Velvet", because the
            // type test at the velvet rule already returned for those.
            if (NameHas("fuzz", "weave", "velvet") || TypeHas("Lawn Grass", "Tall Dry Grass", "Tall Grass", "Plastic Rug", "Plastic Suede", "Plastic Towel", "Makeup Pomade", "Makeup Powder Brush"))
            {
                if (TypeHas("Makeup Pomade", "Makeup Powder Brush"))
                {
                    return "Fuzz/Brush";
                }

                // "Grass" covers all three grass keywords that admit a type to this rule.
                if (TypeHas("Grass"))
                {
                    return "Fuzz/Natural";
                }

                return "Fuzz/Fabrics";
            }

            if (NameHas("lux_gem") || TypeHas("Gem Stone"))
            {
                return "Gem Stones";
            }

            // Checked before the glass rule so that window glass counts as architecture and not as
            // glass.
            if (NameHas("architectural") || TypeHas("Urban Concrete", "Asphalt", "Terrazzo", "Brick", "Drywall", "Floor Tiles", "Gravel", "Interior Diffuse", "Rock Face", "Tiles Hexagon", "Glass Window"))
            {
                if (TypeHas("Urban Concrete"))
                {
                    return "Architectural/Concrete";
                }

                if (TypeHas("Glass Window"))
                {
                    return "Architectural/Window";
                }

                return "Architectural/Surface";
            }

            // The first texture keyword wins, in the order written. "Light" also selects the
            // bright frosted folder, so "Light Frosted" gives "Glass/Frosted/Bright". A glass name
            // with no type keyword gives "Glass/Basic".
            if (NameHas("glass") || TypeHas("Glass"))
            {
                if (TypeHas("Droplet"))
                {
                    return "Glass/Textured/Droplets";
                }

                if (TypeHas("Ridge"))
                {
                    return "Glass/Textured/Ridges";
                }

                if (TypeHas("Scratch"))
                {
                    return "Glass/Textured/Scratched";
                }

                if (TypeHas("Wavy"))
                {
                    return "Glass/Textured/Wavy";
                }

                if (TypeHas("Solid"))
                {
                    return "Glass/Solid Glass";
                }

                if (TypeHas("Smokey", "Smoky"))
                {
                    return "Glass/Frosted/Smokey";
                }

                if (TypeHas("Heavy", "Light", "Frosted", "Bright"))
                {
                    return "Glass/Frosted/Bright";
                }

                return "Glass/Basic";
            }

            // The name test matches "light" anywhere and in any case. Inside the rule, Flakes and
            // Curve Fade are tested before plain Area Light, so "Area Light Curve Fade" gives the
            // Curve Fade folder.
            if (NameHas("light") || TypeHas("Area Light", "Emissive", "Point Light", "Spotlight", "LED", "Downlight", "Wall lighting"))
            {
                if (TypeHas("Flakes"))
                {
                    return "Light/Advanced/Flakes";
                }

                if (TypeHas("Curve Fade"))
                {
                    return "Light/Area Light/Curve Fade";
                }

                if (TypeHas("Area Light"))
                {
                    return "Light/Area Light";
                }

                if (TypeHas("Emissive"))
                {
                    return "Light/Emissive";
                }

                if (TypeHas("Point Light"))
                {
                    return "Light/Point Light";
                }

                if (TypeHas("Spotlight"))
                {
                    return TypeHas("Textured") ? "Light/Spotlight/Textured" : "Light/Spotlight/Basic";
                }

                if (TypeHas("Accent"))
                {
                    return "Light/IES Light/Modular Lighting Instruments/Accent lighting";
                }

                // A type admitted through "Wall lighting" contains "Wall" and lands in the ambient
                // wall folder unless an earlier test matched. Anything left over goes to general
                // lighting.
                if (TypeHas("Ambient", "Wall"))
                {
                    return "Light/IES Light/Modular Lighting Instruments/Ambient wall lighting";
                }

                return "Light/IES Light/Modular Lighting Instruments/General lighting";
            }

            // Only names containing "translucent2" come here. Other translucent names fall through
            // to the generic translucent rule further down.
            if (NameHas("liquid", "translucent2") || TypeHas("Liquid ", "Cloudy ", "Translucent Milk", "Translucent Orange"))
            {
                if (TypeHas("Bubble"))
                {
                    return "Liquids/Bubbles";
                }

                if (TypeHas("Displace"))
                {
                    return "Liquids/Displace";
                }

                if (TypeHas("Textured"))
                {
                    return "Liquids/Textured";
                }

                return "Liquids/Basic";
            }

            if (NameHas("_paint") || TypeHas("Paint "))
            {
                // The metallic path joins a finish folder and a coating folder. For example,
                // "Paint Metallic Candy Orange Peel" gives "Paint/Metallic/Candy Coat/Orange
                // peel", and a type with neither finish nor coating keyword gives
                // "Paint/Metallic/Standard/Basic".
                if (TypeHas("Paint Metallic"))
                {
                    string paintMetallicPath = "Standard";
                    if (TypeHas("Candy"))
                    {
                        paintMetallicPath = "Candy Coat";
                    }
                    else if (TypeHas("Classic", "Cream", "Slate"))
                    {
                        paintMetallicPath = "Classic";
                    }
                    else if (TypeHas("Traditional", "Amber", "Rustic", "Sienna"))
                    {
                        paintMetallicPath = "Traditional";
                    }

                    string coating = TypeHas("Orange peel", "Orange Peel") ? "Orange peel" : "Basic";

                    return "Paint/Metallic/" + paintMetallicPath + "/" + coating;
                }

                if (TypeHas("Rough"))
                {
                    return "Paint/Rough";
                }

                if (TypeHas("Textured"))
                {
                    return "Paint/Textured";
                }

                return "Paint/Shiny";
            }

            // Metal is tested after paint, so a type such as "Paint Metallic Silver" never reaches
            // this rule.
            if (NameHas("_metal") || TypeHas("Aluminum", "Anodized", "Brass", "Chrome", "Copper", "Iron", "Magnesium", "Nickel", "Niobium",
                "Gold", "Platinum", "Silver", "Stainless Steel", "Steel", "Titanium", "Zinc", "Metal "))
            {
                // Wear keywords override the metal kind. "Copper Worn" gives "Metal/Old" and not a
                // copper folder.
                if (TypeHas("Rust", "Finger", "Worn", "Chipped", "Scratched", "Tarnished"))
                {
                    return "Metal/Old";
                }

                string metalPath;

                // The first match in this chain picks the metal. "Stainless Steel" is tested
                // before "Steel" so it is not caught by the generic steel test. "Gold" is tested
                // before "Silver", so a type naming both maps to gold.
                if (TypeHas("Stainless Steel"))
                {
                    metalPath = "Metal/Stainless Steel";
                }
                else if (TypeHas("Aluminum"))
                {
                    metalPath = "Metal/Aluminum";
                }
                else if (TypeHas("Anodized"))
                {
                    metalPath = "Metal/Anodized";
                }
                else if (TypeHas("Brass"))
                {
                    metalPath = "Metal/Brass";
                }
                else if (TypeHas("Chrome"))
                {
                    metalPath = "Metal/Chrome";
                }
                else if (TypeHas("Copper"))
                {
                    metalPath = "Metal/Copper";
                }
                else if (TypeHas("Iron"))
                {
                    metalPath = "Metal/Iron";
                }
                else if (TypeHas("Magnesium"))
                {
                    metalPath = "Metal/Magnesium";
                }
                else if (TypeHas("Nickel"))
                {
                    metalPath = "Metal/Nickel";
                }
                else if (TypeHas("Niobium"))
                {
                    metalPath = "Metal/Niobium";
                }
                else if (TypeHas("Gold"))
                {
                    metalPath = "Metal/Precious/Gold";
                }
                else if (TypeHas("Platinum"))
                {
                    metalPath = "Metal/Precious/Platinum";
                }
                else if (TypeHas("Silver"))
                {
                    metalPath = "Metal/Precious/Silver";
                }
                else if (TypeHas("Steel"))
                {
                    metalPath = "Metal/Steel";
                }
                else if (TypeHas("Titanium"))
                {
                    metalPath = "Metal/Titanium";
                }
                else if (TypeHas("Zinc"))
                {
                    metalPath = "Metal/Zinc";
                }
                else
                {
                    metalPath = "Metal/Basic";
                }

                // The second stage adds a finish subfolder, and the allowed finishes depend on
                // which metal was picked. Anodized metal defaults to Brushed.
                if (metalPath == "Metal/Anodized")
                {
                    if (TypeHas("Polished"))
                    {
                        return metalPath + "/Polished";
                    }

                    if (TypeHas("Rough"))
                    {
                        return metalPath + "/Rough";
                    }

                    return metalPath + "/Brushed";
                }

                // Stainless steel has no Basic subfolder. It returns the bare path unless the type
                // contains "3D Ply".
                if (metalPath == "Metal/Stainless Steel")
                {
                    return TypeHas("3D Ply") ? metalPath + "/3D Ply" : metalPath;
                }

                // Basic metal is reached through the "_metal" name or the "Metal " type keyword.
                // It keeps the bare path when no finish keyword matches.
                if (metalPath == "Metal/Basic")
                {
                    if (TypeHas("Mesh"))
                    {
                        return metalPath + "/Mesh";
                    }

                    if (TypeHas("Polished"))
                    {
                        return metalPath + "/Polished";
                    }

                    if (TypeHas("Rough"))
                    {
                        return metalPath + "/Rough";
                    }

                    if (TypeHas("Textured"))
                    {
                        return metalPath + "/Textured";
                    }

                    return metalPath;
                }

                // Displace is tested first for these two metals. For example, "Aluminum Displace
                // Mesh" gives "Metal/Aluminum/Displace".
                if (metalPath == "Metal/Aluminum" || metalPath == "Metal/Steel")
                {
                    if (TypeHas("Displace"))
                    {
                        return metalPath + "/Displace";
                    }

                    if (TypeHas("Mesh"))
                    {
                        return metalPath + "/Mesh";
                    }

                    if (TypeHas("Textured"))
                    {
                        return metalPath + "/Textured";
                    }

                    return metalPath + "/Basic";
                }

                if (metalPath == "Metal/Chrome")
                {
                    if (TypeHas("3D Ply"))
                    {
                        return metalPath + "/3D Ply";
                    }

                    if (TypeHas("Mesh"))
                    {
                        return metalPath + "/Mesh";
                    }

                    if (TypeHas("Textured"))
                    {
                        return metalPath + "/Textured";
                    }

                    return metalPath + "/Basic";
                }

                if (metalPath == "Metal/Precious/Gold")
                {
                    if (TypeHas("Flakes"))
                    {
                        return metalPath + "/Flakes";
                    }

                    if (TypeHas("Textured"))
                    {
                        return metalPath + "/Textured";
                    }

                    return metalPath + "/Basic";
                }

                // Every metal without its own finish rules shares this Mesh, Textured, Basic
                // fallback.
                if (TypeHas("Mesh"))
                {
                    return metalPath + "/Mesh";
                }

                if (TypeHas("Textured"))
                {
                    return metalPath + "/Textured";
                }

                return metalPath + "/Basic";
            }

            if (NameHas("moldtech") || TypeHas("Mold-Tech"))
            {
                // "Spr" is a prefix test, so it already covers "Spray".
                return TypeHas("Spr", "Spray") ? "Mold-Tech/Spray Dot" : "Mold-Tech/Bump";
            }

            if (NameHas("multilayer", "thinfilm") || TypeHas("Multi-Layer Optics", "Single-Layer Optics"))
            {
                return "Multi-Layer Optics";
            }

            if (NameHas("packaging") || TypeHas("Gift Wrapping", "Expanded Poly", "Plastic PET"))
            {
                return TypeHas("Displace") ? "Packaging/Displace" : "Packaging";
            }

            if (NameHas("plastic") || TypeHas("Plastic", "Rubber", "Carbon Fiber"))
            {
                string plasticPath;

                // The first matching keyword decides the plastic kind, and a type with no kind
                // keyword defaults to Hard.
                if (TypeHas("Clear"))
                {
                    plasticPath = "Plastic/Clear";
                }
                else if (TypeHas("Cloudy"))
                {
                    plasticPath = "Plastic/Cloudy";
                }
                else if (TypeHas("Carbon Fiber", "Composite"))
                {
                    plasticPath = "Plastic/Composites";
                }
                else if (TypeHas("Hard"))
                {
                    plasticPath = "Plastic/Hard";
                }
                else if (TypeHas("Optical"))
                {
                    plasticPath = "Plastic/Optical";
                }
                else if (TypeHas("Rubber", "Tire", "Silicone"))
                {
                    plasticPath = "Plastic/Rubber";
                }
                else if (TypeHas("Soft"))
                {
                    plasticPath = "Plastic/Soft";
                }
                else
                {
                    plasticPath = "Plastic/Hard";
                }

                // Rubber takes only a Bubbles subfolder. Composites and optical plastics get no
                // finish subfolder.
                if (plasticPath == "Plastic/Rubber")
                {
                    return TypeHas("Bubble") ? plasticPath + "/Bubbles" : plasticPath;
                }

                if (plasticPath == "Plastic/Composites" || plasticPath == "Plastic/Optical")
                {
                    return plasticPath;
                }

                // The remaining kinds take Textured, then Shiny, else Rough. For example, "Plastic
                // Cloudy" gives "Plastic/Cloudy/Rough".
                if (TypeHas("Textured"))
                {
                    return plasticPath + "/Textured";
                }

                if (TypeHas("Shiny"))
                {
                    return plasticPath + "/Shiny";
                }

                return plasticPath + "/Rough";
            }

            // The name tests are loose substrings in any case, so any name containing "fog" or
            // "foam" enters this rule, provided no earlier rule matched.
            if (NameHas("scattering", "volume", "fog", "foam") || TypeHas("Scattering Medium"))
            {
                if (TypeHas("Foam"))
                {
                    return "Scattering Medium/Foam";
                }

                if (TypeHas("Fog"))
                {
                    return "Scattering Medium/Fog";
                }

                if (TypeHas("OpenVDB"))
                {
                    return "Scattering Medium/OpenVDB";
                }

                return "Scattering Medium";
            }

            // Stone rules test only the type, so the name never routes a material to stone.
            if (TypeHas("Granite"))
            {
                return "Stone/Granite";
            }

            if (TypeHas("Marble"))
            {
                return "Stone/Marble";
            }

            if (TypeHas("Ceramic", "Porcelain", "Stone Solid"))
            {
                return "Stone/Solid";
            }

            // The first matching style wins. "Sketched" and "Textured" share one folder.
            if (NameHas("toon") || TypeHas("Toon "))
            {
                if (TypeHas("Fill"))
                {
                    return "Toon/Fill";
                }

                if (TypeHas("Outline"))
                {
                    return "Toon/Outline";
                }

                if (TypeHas("Shaded"))
                {
                    return "Toon/Shaded";
                }

                if (TypeHas("Sketched", "Textured"))
                {
                    return "Toon/Textured";
                }

                if (TypeHas("Transparent"))
                {
                    return "Toon/Transparent";
                }

                return "Toon";
            }

            // Translucent names that were not already taken by the liquids rule end here.
            if (NameHas("translucent") || TypeHas("Human Skin", "Translucent "))
            {
                return TypeHas("Human Skin") ? "Translucent/Human Skin Tones" : "Translucent";
            }

            if (NameHas("contour") || TypeHas("Contour "))
            {
                return TypeHas("Emissive") ? "Contour/Emissive" : "Contour/Flat";
            }

            if (NameHas("cutaway") || TypeHas("Cutaway "))
            {
                return "Cutaway";
            }

            // "Herringbone" in a cloth type was already claimed by the cloth weave rule. "Ash" is
            // a case-sensitive substring test on the type.
            if (NameHas("wood") || TypeHas("Wood", "Oak", "Mahogany", "Walnut", "Ash"))
            {
                return TypeHas("WoodFloor", "Plank", "Herringbone", "Fine Grain") ? "Wood/Traditional" : "Wood/Procedural";
            }

            if (TypeHas("Flakes", "Soap Bubble Flakes"))
            {
                return "Miscellaneous/Flakes";
            }

            // Final fallback when no rule matched.
            return "Miscellaneous";
        }

        /// <summary>
        /// Builds the command on first access and caches it in a static field, so every later get
        /// returns the same instance. The arguments are the command name, owner type, label, two
        /// icon URIs and the tooltip text.
        /// </summary>
        public static UiCommand KeyShotUpdateCommand
        {
            get
            {
                if (keyShotUpdateCommand == null)
                {
                    keyShotUpdateCommand = new UiCommand("KeyShotUpdateCommand", 
                        typeof(Ribbon), "Update KeyShot", 
                        "avares://PowerSurfacingStudio/Resources/S_UpdateKeyshot_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_UpdateKeyshot_32.png", 
                        // Explain that all current visible object graphics and materials are transferred to KeyShot
                        // (no selection is required for this command).
                        "Open or update KeyShot and send all current visible objects, materials, and textures for rendering. [Object command: no selection required.]");
                }
                return UISubdApplicationCommands.keyShotUpdateCommand;
            }
        }

        public static void KeyShotUpdate(object? sender, ExecutedRoutedEventArgs e)
        {
            // Passes true, while the no-textures handler passes false for the same parameter; the
            // two tooltips describe this as sending textures or not. Settings are reloaded from
            // the store on each invocation.
            KeyshotHighlevelInterface.UpdateKeyshot(true, BlenderRenderSettingsStore.Load());
        }

        /// <summary>
        /// Shows a KeyShot result either in one shared, reused window or in a fresh window per
        /// render. Returns null when the result is stale.
        /// </summary>
        private static WpfRenderResultWindow? ShowKeyShotRenderResult(string? imageFilePath, bool openInNewWindow,
            long renderSequence, string presetName)
        {
            // Only the reused window is protected from stale results. If render 4 has already been
            // shown and render 3 finishes later, 3 is less than 4, so null is returned and render
            // 4's image stays. A sequence equal to the latest one is still shown.
            if (!openInNewWindow)
            {
                long latest = System.Threading.Interlocked.Read(ref lastDisplayedKeyShotRenderSequence);
                if (renderSequence < latest)
                {
                    return null;
                }
                System.Threading.Interlocked.Exchange(ref lastDisplayedKeyShotRenderSequence, renderSequence);
            }

            // Reuses the shared window: swaps the image and title, restores the window if
            // minimized and brings it to the front.
            if (!openInNewWindow && keyShotRenderResultWindow != null)
            {
                keyShotRenderResultWindow.UpdateImage(imageFilePath, "KeyShot — " + presetName);
                if (keyShotRenderResultWindow.WindowState == WindowState.Minimized)
                {
                    keyShotRenderResultWindow.WindowState = WindowState.Normal;
                }
                keyShotRenderResultWindow.Activate();
                return keyShotRenderResultWindow;
            }

            // In new-window mode the window is not stored anywhere, so later renders never update
            // it.
            WpfRenderResultWindow resultWindow = new WpfRenderResultWindow(imageFilePath, "KeyShot — " + presetName);
            if (!openInNewWindow)
            {
                // Clears the shared field only if it still points at this window, so closing an
                // older window does not forget a newer one.
                resultWindow.Closed += (_, _) =>
                {
                    if (keyShotRenderResultWindow == resultWindow)
                    {
                        keyShotRenderResultWindow = null;
                    }
                };
                keyShotRenderResultWindow = resultWindow;
            }
            resultWindow.Show();
            return resultWindow;
        }

        // KeyShot Update command w/o Textures
        public static UiCommand KeyShotUpdateNoTexturesCommand
        {
            get
            {
                if (keyShotUpdateNoTexturesCommand == null)
                {
                    keyShotUpdateNoTexturesCommand = new UiCommand("KeyShotUpdateNoTexturesCommand",
                        typeof(Ribbon), "Update KeyShot (No Textures)",
                        "avares://PowerSurfacingStudio/Resources/S_UpdateKeyshot_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_UpdateKeyshot_32.png",
                        // Explain that only visible object graphics are sent, and textures are not transferred.
                        "Send current visible objects graphics to KeyShot for rendering without resending textures. [Object command: no selection required.]");
                }
                return UISubdApplicationCommands.keyShotUpdateNoTexturesCommand;
            }
        }

        // KeyShot 'Update Object Graphics (No Textures)' command
        public static void KeyShotUpdateNoTextures(object? sender, ExecutedRoutedEventArgs e)
        {
            KeyshotHighlevelInterface.UpdateKeyshot(false, BlenderRenderSettingsStore.Load());
        }

        #region Keyshot Update View Command
        public static UiCommand KeyShotUpdateViewCommand
        {
            get
            {
                if (keyShotUpdateViewCommand == null)
                {
                    keyShotUpdateViewCommand = new UiCommand("KeyShotUpdateViewCommand",
                        typeof(Ribbon),
                        "Update KeyShot Camera and HDRI",
                        "avares://PowerSurfacingStudio/Resources/S_CameraViewMode_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_CameraViewMode_24.png",
                        "Send the current viewport camera and HDRI lighting image to KeyShot. " +
                        "This intentionally replaces the KeyShot view. [Object command: no selection required.]");
                }
                return UISubdApplicationCommands.keyShotUpdateViewCommand;
            }
        }

        public static void KeyShotUpdateView(object? sender, ExecutedRoutedEventArgs e)
        {
            // Sends the current viewport camera and HDRI image to KeyShot, which replaces
            // KeyShot's view.
            KeyshotHighlevelInterface.PushCameraToKeyShot();
        }

        #endregion //Keyshot View Commands

        #region Keyshot Get Camera Commands
        public static UiCommand KeyShotGetViewCommand
        {
            get
            {
                if (keyShotGetViewCommand == null)
                {
                    keyShotGetViewCommand = new UiCommand("KeyShotGetViewCommand",
                        typeof(Ribbon),
                        "Get KeyShot Camera",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_LoadFromCamera_32.png",
                        "avares://PowerSurfacingStudio/Resources/SubD/S_LoadFromCamera_24.png",
                        // Explain that this pulls camera state from KeyShot into the app to match KeyShot's view
                        // (no selection is required for this command).
                        "Match the Power Surface viewport camera to the current KeyShot camera. [Object command: no selection required.]");
                }
                return UISubdApplicationCommands.keyShotGetViewCommand;
            }
        }

        public static void KeyShotGetView(object? sender, ExecutedRoutedEventArgs e)
        {
            // Sets the application's viewport camera from KeyShot's current camera, the reverse
            // direction of the update-view command.
            KeyshotHighlevelInterface.PullCameraFromKeyShot();
        }

        #endregion //Keyshot Get Camera Commands
        #endregion //Keyshot Commands

        #region LuxCore

        public static UiCommand LuxCoreUpdateViewCommand
        {
            get
            {
                if (luxCoreUpdateViewCommand == null)
                {
                    luxCoreUpdateViewCommand = new UiCommand("LuxCoreUpdateViewCommand",
                        typeof(Ribbon), "Update LuxCore Viewing",
                        "avares://PowerSurfacingStudio/Resources/S_UpdateKeyshot_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_UpdateKeyshot_32.png",
                        "Update the Viewing Information and then update the LuxCore render. [Object command: no selection required.]");
                }
                return UISubdApplicationCommands.luxCoreUpdateViewCommand;
            }
        }

        public static void LuxCoreUpdateView(object? sender, ExecutedRoutedEventArgs e)
        {
            // Sends only the camera and viewing data to LuxCore. Meshes are sent by the
            // LuxCoreUpdate handler.
            Teltazo.VPGATopLevelObjects.LuxCoreInterface.SendCameraUpdate();
        }

        public static UiCommand LuxCoreUpdateCommand
        {
            get
            {
                if (luxCoreUpdateCommand == null)
                {
                    luxCoreUpdateCommand = new UiCommand("LuxCoreUpdateCommand",
                        typeof(Ribbon), "Update LuxCore Rendering",
                        "avares://PowerSurfacingStudio/Resources/S_UpdateKeyshot_32.png",
                        "avares://PowerSurfacingStudio/Resources/S_UpdateKeyshot_32.png",
                        "Send current visible objects graphics to LuxCore for rendering. [Object command: no selection required.]");
                }
                return UISubdApplicationCommands.luxCoreUpdateCommand;
            }
        }

        public static void LuxCoreUpdate(object? sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Sends the visible meshes with fixed positional arguments. Any exception is
                // caught and discarded, so the command ends without showing an error.
                LuxCoreInterface.SendMeshesToLuxCore(8765, true, true, 0d, 0d, null, null, false, null);
            }
            catch
            {
            }
        }

        public static UiCommand LuxCoreRenderCommand
        {
            get
            {
                if (luxCoreRenderCommand == null)
                {
                    luxCoreRenderCommand = new UiCommand("LuxCoreRenderCommand",
                        typeof(Ribbon), "LuxCore Render",
                        "avares://PowerSurfacingStudio/Resources/Render_32.Dark.png",
                        "avares://PowerSurfacingStudio/Resources/Render_32.Dark.png",
                        "Render the currently visible scene and materials with LuxCore in headless mode. [Object command: no selection required.]");
                }
                return UISubdApplicationCommands.luxCoreRenderCommand;
            }
        }

        public static UiCommand LuxCoreRenderSettingsCommand
        {
            get
            {
                if (luxCoreRenderSettingsCommand == null)
                {
                    luxCoreRenderSettingsCommand = new UiCommand("LuxCoreRenderSettingsCommand",
                        typeof(Ribbon), "LuxCore Render Settings",
                        "avares://PowerSurfacingStudio/Resources/Render_Settings_32.Dark.png",
                        "avares://PowerSurfacingStudio/Resources/Render_Settings_32.Dark.png",
                        "Set LuxCore render quality, image size, background, and ground plane. The settings dialog can start a render immediately.");
                }
                return UISubdApplicationCommands.luxCoreRenderSettingsCommand;
            }
        }

        /// <summary>
        /// Marks the routed query as handled, and enables the command only while Global.OpenContext
        /// is set.
        /// </summary>
        private static void LuxCoreRender_CanExecute(object? sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = Global.OpenContext != null;
        }

        public static async void LuxCoreRender(object? sender, ExecutedRoutedEventArgs e)
        {
            BlenderRenderSettings settings = BlenderRenderSettingsStore.Load();
            // Forces the headless LuxCore engine on this loaded settings object, whatever engine
            // the stored settings name, before handing it to the shared render runner.
            settings.RenderEngineId = "LUXCORE_HEADLESS";
            await RunRenderAsync(settings);
        }

        public static async void LuxCoreRenderSettings(object? sender, ExecutedRoutedEventArgs e)
        {
            // The handler is async void, so any exception after the await propagates on the UI
            // context instead of to a caller.
            await ShowRenderSettingsAsync(true);
        }

        private static async Task RunLuxCoreRenderAsync(BlenderRenderSettings settings)
        {
            // Each run takes a unique, increasing number. It is used in the progress title and in
            // the stale-result checks that keep an older run from replacing a newer image.
            long renderSequence = System.Threading.Interlocked.Increment(ref nextLuxCoreRenderSequence);
            var renderCancellation = new System.Threading.CancellationTokenSource();
            WpfProgressBar? progressWindow = null;
            WpfRenderResultWindow? previewWindow = null;
            try
            {
                // The progress window receives the Cancel delegate, so closing or cancelling it
                // cancels the token passed to the renderer.
                progressWindow = new WpfProgressBar(renderCancellation.Cancel)
                {
                    Title = "LuxCore Render Engine Render " + renderSequence + " Progress"
                };
                progressWindow.Show();

                // Progress callbacks are posted to the UI thread and may arrive out of order. The
                // lock and the increasing-only check keep the bar from moving backwards. For
                // example, a 40 that arrives after 55 is ignored, though its message still updates
                // the title.
                int lastProgress = -1;
                var progressLock = new object();
                LuxCoreRenderResult result = await LuxCoreHeadlessRenderer.RenderAsync(settings, (progress, message) => Dispatcher.UIThread.Post(() =>
                {
                    lock (progressLock)
                    {
                        if (progress > lastProgress)
                        {
                            lastProgress = progress;
                            progressWindow?.SetPercentage(progress, message);
                        }
                        if (progressWindow != null)
                            progressWindow.Title = "LuxCore Render Engine — " + message;
                    }
                }), (phase, progress) => Dispatcher.UIThread.Post(() =>
                {
                    if (progressWindow != null)
                        progressWindow.Title = "LuxCore Render Engine — " + phase;
                }), renderCancellation.Token);

                WpfRenderResultWindow? resultWindow;
                // In new-window mode a still-visible preview window is reused. Otherwise the
                // shared display path decides between the reused window and a new one.
                if (settings.OpenEachRenderInNewWindow && previewWindow != null &&
                    previewWindow.IsVisible)
                {
                    previewWindow.UpdateImage(result.ImageFilePath,
                        RenderEngineChoices.ResultLabel("LUXCORE_HEADLESS"));
                    resultWindow = previewWindow;
                }
                else
                {
                    resultWindow = ShowLuxCoreRenderResult(result.ImageFilePath,
                        settings.OpenEachRenderInNewWindow, renderSequence);
                    // ShowLuxCoreRenderResult returns null for a stale result, and in that case
                    // the previous preview window reference is kept.
                    previewWindow = resultWindow ?? previewWindow;
                }
                resultWindow?.SetRenderingComplete();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                UICallback.DisplayError("Unable to render with LuxCore: " + e.Message);
            }
            finally
            {
                // Marks the preview complete only in new-window mode or when this run is not older
                // than the last one displayed, so a stale run cannot change a window that now
                // shows a newer render.
                if (previewWindow != null &&
                    (settings.OpenEachRenderInNewWindow ||
                     renderSequence >= System.Threading.Interlocked.Read(ref lastDisplayedLuxCoreRenderSequence)))
                {
                    previewWindow.SetRenderingComplete();
                }
                // Runs on every exit path: closes the progress window and disposes the
                // cancellation source after the render has finished with its token.
                progressWindow?.CloseAfterOperation();
                renderCancellation.Dispose();
            }
        }

        /// <summary>
        /// Same display logic as the KeyShot version, but with its own sequence counter and window
        /// field, so KeyShot and LuxCore results never overwrite each other. The title defaults to
        /// the LuxCore engine label.
        /// </summary>
        private static WpfRenderResultWindow? ShowLuxCoreRenderResult(string imageFilePath, bool openInNewWindow,
            long renderSequence, string rendererName = "LuxCore Render Engine")
        {
            if (!openInNewWindow)
            {
                long latest = System.Threading.Interlocked.Read(ref lastDisplayedLuxCoreRenderSequence);
                if (renderSequence < latest)
                {
                    return null;
                }
                System.Threading.Interlocked.Exchange(ref lastDisplayedLuxCoreRenderSequence, renderSequence);
            }

            if (!openInNewWindow && luxCoreRenderResultWindow != null)
            {
                luxCoreRenderResultWindow.UpdateImage(imageFilePath, rendererName);
                if (luxCoreRenderResultWindow.WindowState == WindowState.Minimized)
                {
                    luxCoreRenderResultWindow.WindowState = WindowState.Normal;
                }
                luxCoreRenderResultWindow.Activate();
                return luxCoreRenderResultWindow;
            }

            WpfRenderResultWindow resultWindow = new WpfRenderResultWindow(imageFilePath, rendererName);
            if (!openInNewWindow)
            {
                resultWindow.Closed += (_, _) =>
                {
                    if (luxCoreRenderResultWindow == resultWindow)
                    {
                        luxCoreRenderResultWindow = null;
                    }
                };
                luxCoreRenderResultWindow = resultWindow;
            }
            resultWindow.Show();
            return resultWindow;
        }

        #endregion //LuxCore Commands

        #region Blender Render

        public static UiCommand BlenderRenderCommand
        {
            get
            {
                if (blenderRenderCommand == null)
                {
                    // Same lazy single-instance pattern as the other commands. The engine used is
                    // whichever one the render settings select.
                    blenderRenderCommand = new UiCommand("BlenderRenderCommand",
                        typeof(Ribbon), "Render",
                        "avares://PowerSurfacingStudio/Resources/Render_32.Dark.png",
                        "avares://PowerSurfacingStudio/Resources/Render_32.Dark.png",
                        "Render the currently visible scene using the engine selected in Render Settings. [Object command: no selection required.]");
                }
                return UISubdApplicationCommands.blenderRenderCommand;
            }
        }

        public static UiCommand BlenderRenderSettingsCommand
        {
            get
            {
                if (blenderRenderSettingsCommand == null)
                {
                    blenderRenderSettingsCommand = new UiCommand("BlenderRenderSettingsCommand",
                        typeof(Ribbon), "Render Settings",
                        "avares://PowerSurfacingStudio/Resources/Render_Settings_32.Dark.png",
                        "avares://PowerSurfacingStudio/Resources/Render_Settings_32.Dark.png",
                        "Choose Cycles Render Engine, LuxCore Render Engine, or a Blender engine, quality, image size, background, and ground plane. The settings dialog can start a render immediately.");
                }
                return UISubdApplicationCommands.blenderRenderSettingsCommand;
            }
        }

        /// <summary>
        /// Same enablement rule as the LuxCore render: the command is available only while a
        /// context is open.
        /// </summary>
        private static void BlenderRender_CanExecute(object? sender, CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
            e.CanExecute = Global.OpenContext != null;
        }
        #endregion //Blender Render
    }
}
