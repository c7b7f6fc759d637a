/*
 * Defines the ribbon commands and their handlers for the Avalonia UI. Each command is a static
 * singleton built on first access. InitializeCommandBindings ties some of these commands to
 * handlers and to can-execute checks that read the global command-mode stack or the current
 * selection. Image plane creation runs through MakeSingleImagePlane: it decodes the texture into a
 * material, sizes a planar surface from the texture's pixel dimensions, builds a one-face brep and
 * adds it to the open context. The regression command runs two test routines that read files from
 * fixed paths and draw debug graphics.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ActiproSoftware.UI.Avalonia;
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Teltazo.CommandModes;
using Teltazo.Imaging;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Microsoft.Win32;
using SkiaSharp;
namespace Teltazo.AvaloniaUI
{
    public class UIPrimitiveCommands
    {
        /// <summary>
        /// Backing fields for the command properties; each stays null until its getter first runs,
        /// and that instance is then reused for the rest of the process.
        /// </summary>
        private static UiCommand createImagePlanesCommand;
        private static UiCommand volumeClippersCommand;
        private static UiCommand extractBrepCurvesCommand;
      
        
        private static UiCommand regressionTestScannedCommand;
        /// <summary>
        /// Initialization of the command bindings collection. 
        /// </summary>
        /// <param name="commandBindings"></param>
        public static void InitializeCommandBindings(CommandBindingCollection commandBindings)
        {
            // This binding passes no can-execute handler, unlike the two below.
            commandBindings.Add(new CommandBinding(RegressionTestScannedCommand, RegressionTestScanned, null));

            // Both commands share CanExecuteInObjectSelectionMode, so they are enabled only while
            // object selection is the current command mode.
            commandBindings.Add(new CommandBinding(CreateImagePlanesCommand, NewImagePlane, CanExecuteInObjectSelectionMode));
            commandBindings.Add(new CommandBinding(ExtractBrepCurvesCommand, ExtractBrepCurves, CanExecuteInObjectSelectionMode));
        }

        /// <summary>
        ///  Checks to see if the Object Selection Mode is the top mode on the Mode Stack.
        ///  If so, the command can execute.  Otherwise, the command cannot execute.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void CanExecuteInObjectSelectionMode(object sender, CanExecuteRoutedEventArgs e)
        {
            // Both flags are reset first so that every early return leaves the command disabled
            // and the event unhandled.
            e.Handled = false;
            e.CanExecute = false;

            if (Global.CommandModeController == null)
                return;

            if (Global.CommandModeController.CurrentCommandMode == null)
                return;

            // The type test also matches subclasses of ObjectSelectionCommandMode.
            if (Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode)
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
        }
        /// <summary>
        /// Enables a command when the current selection is a FaceSelection or a PolyFaceSelection
        /// with at least one item. It never sets CanExecute to false, so if there is no editing
        /// object, no selection or an empty selection, the event is left as it arrived.
        /// </summary>
        public static void CanExecuteSelectedFaceCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            AbsGeometricObject? theCurrentEditingObject = Global.CurrentEditingObject;
            if (theCurrentEditingObject == null)
                return;

            AbstractExecutive theAbsExecutive = theCurrentEditingObject.AbsExecutive;

            if (!theAbsExecutive.HasAnySelection)
                return;

            // The `as` cast yields null for any other selection type, so both checks can run
            // without throwing.
            FaceSelection? theFaceSelection = theAbsExecutive.CurrentSelection as FaceSelection;
            if (theFaceSelection != null)
            {
                if (theFaceSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }

            PolyFaceSelection? thePolyFaceSelection = theAbsExecutive.CurrentSelection as PolyFaceSelection;
            if (thePolyFaceSelection != null)
            {
                if (thePolyFaceSelection.GetSelectionCount() > 0)
                {
                    e.Handled = true;
                    e.CanExecute = true;
                }
            }
        }
        //
        // Create Image Planes
        //
        public static UiCommand CreateImagePlanesCommand
        {
            get
            {
                // Lazy construction. The arguments are the command name, the owner type, the
                // label, the 32 and 24 pixel icon URIs and the tooltip.
                if (createImagePlanesCommand == null)
                    createImagePlanesCommand = new UiCommand("CreateImagePlanesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Image Planes",
                       "avares://PowerSurfacingStudio/Resources/S_ImagePlanes_32.png",
                       "avares://PowerSurfacingStudio/Resources/S_ImagePlanes_24.png",
                       "Create New Image Planes with Bitmap Image Files");
                return createImagePlanesCommand;
            }
        }

        public static UiCommand VolumeClippersCommand
        {
            get
            {
                // The `??=` form has the same lazy behaviour as the explicit null checks in the
                // other getters.
                return volumeClippersCommand ??= new UiCommand("VolumeClippersCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Volume Clipper",
                    "avares://PowerSurfacingStudio/Resources/S_SectioningOptions_32.png",
                    "avares://PowerSurfacingStudio/Resources/S_SectioningOptions_24.png",
                    "Create and edit volume clippers that apply a spatial transparency mask to selected objects.");
            }
        }

        /// <summary>
        /// Hands off entirely to the launcher and marks the event handled so routing stops here.
        /// </summary>
        public static void OpenVolumeClippers(object? sender, ExecutedRoutedEventArgs e)
        {
            VolumeClipperCommandLauncher.Start();
            e.Handled = true;
        }

        public static void CanExecuteVolumeClippers(object sender, CanExecuteRoutedEventArgs e)
        {
            // Availability is re-read from the launcher on every query, and Handled is always set,
            // even when the command is disabled.
            e.CanExecute = VolumeClipperCommandLauncher.CanStart;
            e.Handled = true;
        }

        public static UiCommand ExtractBrepCurvesCommand
        {
            get
            {
                // The label, icon URIs and tooltip come from ExtractBrepCurvesCmd's own static
                // accessors, so the ribbon entry matches the command's metadata. The icon URIs are
                // converted to strings for UiCommand.
                if (extractBrepCurvesCommand == null)
                    extractBrepCurvesCommand = new UiCommand("ExtractBrepCurvesCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), ExtractBrepCurvesCmd.GetCommandName(),
                        ExtractBrepCurvesCmd.GetURI32Resource().ToString(), ExtractBrepCurvesCmd.GetURI24Resource().ToString(),
                        ExtractBrepCurvesCmd.GetToolTip());
                return extractBrepCurvesCommand;
            }
        }

        public static void ExtractBrepCurves(object? sender, ExecutedRoutedEventArgs e)
        {
            // The selection array is disposed when the using block ends, after each selected
            // object has been passed to the command and the mode has been pushed.
            using (IwTArray<AbsGeometricObject> selectedBreps = Global.OpenContext.ObjectExec.GetSelectedGeometryObjects())
            {
                ExtractBrepCurvesCmd extractCommand = new(Global.OpenContext.GetPartForGeometryCreation(null));

                foreach (AbsGeometricObject absGeometricObject in selectedBreps)
                    extractCommand.AddInitialBrepSelection(absGeometricObject);

                // The pushed mode becomes the current command mode on the controller's stack. From
                // then on, that mode drives interaction and this handler returns.
                Global.CommandModeController.PushCommandMode(
                    new ExtractBrepCurvesCmdMode(extractCommand));
            }
            // The object viewer and all views are refreshed once the mode is in place.
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
        }

        internal static IwBSPlane CreateImagePlaneSurface(
            IwVector3d center,
            IwVector3d size,
            ImagePlaneType planeType,
            int imageWidth,
            int imageHeight)
        {
            // All three size components must be finite and positive, even though each plane type
            // uses only two of them. For example, a front plane with size.y = 0 still throws.
            if (!double.IsFinite(size.x) || !double.IsFinite(size.y) || !double.IsFinite(size.z) ||
                size.x <= 0 || size.y <= 0 || size.z <= 0)
                throw new ArgumentOutOfRangeException(nameof(size), "Image plane sizes must be finite and greater than zero.");
            // The pixel dimensions must be positive because they are divisors in the aspect-fit
            // step below.
            if (imageWidth <= 0)
                throw new ArgumentOutOfRangeException(nameof(imageWidth));
            if (imageHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(imageHeight));

            IwVector3d xAxis;
            IwVector3d yAxis;
            double planeWidth;
            double planeHeight;

            // xAxis follows increasing U from left to right, and yAxis is positive V from top
            // to bottom of the image.
            switch (planeType)
            {
                // Front and back planes span size.x by size.z. Their vertical image axis is -Z, so
                // the top of the image is at the higher z.
                case ImagePlaneType.FrontPlane:
                    (xAxis, yAxis, planeWidth, planeHeight) = (IwVector3d.UnitX, -IwVector3d.UnitZ, size.x, size.z);
                    break;
                // Same span as the front plane, with the horizontal axis reversed.
                case ImagePlaneType.BackPlane:
                    (xAxis, yAxis, planeWidth, planeHeight) = (-IwVector3d.UnitX, -IwVector3d.UnitZ, size.x, size.z);
                    break;
                // Left and right planes span size.y by size.z and differ only in the sign of the
                // horizontal axis.
                case ImagePlaneType.LeftPlane:
                    (xAxis, yAxis, planeWidth, planeHeight) = (-IwVector3d.UnitY, -IwVector3d.UnitZ, size.y, size.z);
                    break;
                case ImagePlaneType.RightPlane:
                    (xAxis, yAxis, planeWidth, planeHeight) = (IwVector3d.UnitY, -IwVector3d.UnitZ, size.y, size.z);
                    break;
                // Top and bottom planes span size.x by size.y. Bottom flips the vertical image
                // axis relative to Top.
                case ImagePlaneType.TopPlane:
                    (xAxis, yAxis, planeWidth, planeHeight) = (IwVector3d.UnitX, -IwVector3d.UnitY, size.x, size.y);
                    break;
                case ImagePlaneType.BottomPlane:
                    (xAxis, yAxis, planeWidth, planeHeight) = (IwVector3d.UnitX, IwVector3d.UnitY, size.x, size.y);
                    break;
                default:
                    // Any enum value not listed above is rejected.
                    throw new ArgumentOutOfRangeException(nameof(planeType));
            }

            // Build the surface at the texture's pixel aspect ratio over a unit parametric domain,
            // so that the 0..1 parametric range maps to square texels and the image is not stretched.
            if (imageWidth > 0 && imageHeight > 0)
            {
                // Scales the image to fit inside the requested rectangle while keeping its aspect
                // ratio. Example: a 200 by 100 rectangle with a 400 by 100 pixel image gives fit =
                // min(0.5, 1.0) = 0.5, so the plane becomes 200 by 50.
                double fit = Math.Min(planeWidth / imageWidth, planeHeight / imageHeight);
                planeWidth = imageWidth * fit;
                planeHeight = imageHeight * fit;
            }

            // The origin is the image's bottom-left corner: half the width back along xAxis and
            // half the height down along yAxis. The second direction is -yAxis, so it runs up the
            // image. The parametric extent is fixed at 0..1 in both directions.
            IwBSPlane plane = new(center - planeWidth / 2 * xAxis + planeHeight / 2 * yAxis, xAxis, -yAxis, new IwVector2d(planeWidth, planeHeight),
                new IwExtent2d(new IwVector2d(0, 0), new IwVector2d(1, 1)));

            return plane;
        }

        internal static IwMaterial CreateImagePlaneMaterial(string textureFile, string name)
        {
            using SKBitmap image = ViewportBitmapCodec.Decode(textureFile);
            // Scans for any pixel whose fourth byte per pixel, the alpha byte the code reads, is
            // below 255. Rows are stepped by RowBytes to allow for row padding. The inner break
            // and the outer loop condition stop at the first translucent pixel; a fully opaque
            // image is scanned completely.
            bool hasAlpha = false;
            Span<byte> pixels = image.GetPixelSpan();
            for (int row = 0; row < image.Height && !hasAlpha; row++)
            {
                int rowOffset = row * image.RowBytes;
                for (int column = 0; column < image.Width; column++)
                {
                    if (pixels[rowOffset + (column * 4) + 3] < byte.MaxValue)
                    {
                        hasAlpha = true;
                        break;
                    }
                }
            }

            // The texture map loads the file again by path. Its width and height come from the
            // decoded bitmap, and CreateImagePlaneSurface later reads them for the aspect fit.
            IwTextureMap textureMap = new(textureFile)
            {
                clamp = true,
                width = image.Width,
                height = image.Height
            };
            // An invalid texture map is disposed before throwing. The decoded bitmap is released
            // by its using declaration on any exit.
            if (!textureMap.IsValid)
            {
                textureMap.Dispose();
                throw new InvalidDataException("Cannot load the image plane texture: " + textureFile);
            }

            // The name is written to the material and to its definition so both agree.
            IwMaterial material = new(name, null)
            {
                Name = name
            };
            IwMaterialDefinition definition = material.MaterialDef;
            definition.MaterialName = name;
            // Under the glTF base-colour rule, a white, fully opaque base colour factor multiplies
            // the texture by one. Zero metallic and specular with full roughness add no
            // highlights.
            definition.MaterialType = IwMaterialType.Color;
            definition.DiffuseColor = definition.BackFaceColor = new IwVector3d(1, 1, 1);
            definition.BaseColorFactor = new IwVector4d(1, 1, 1, 1);
            definition.MetallicFactor = 0;
            definition.RoughnessFactor = 1;
            definition.SpecularFactor = 0;
            definition.DiffuseTexture = textureMap;
            // Any translucent pixel switches the material to Mask. MakeSingleImagePlane reads this
            // back to set UseTransparency.
            definition.AlphaMode = hasAlpha
                ? IwGltfAlphaMode.Mask
                : IwGltfAlphaMode.Opaque;
            return material;
        }

        internal static void AssignImagePlaneMaterial(
            VPGAImagePlaneObject imagePlane,
            IwMaterial material)
        {
            // The new container's constructor result is discarded. The following lines rely on it
            // attaching itself as the plane's MaterialInstances.
            if (imagePlane.MaterialInstances == null)
                new IwMaterialInstanceContainer(imagePlane);
            using IwTArray<IwMaterialInstance> instances =
                imagePlane.MaterialInstances!.GetChildren<IwMaterialInstance>();
            // The first existing instance is reused, or one is created; any further instances are
            // left unchanged.
            IwMaterialInstance instance = instances.Size == 0
                ? new IwMaterialInstance(imagePlane.MaterialInstances!, material)
                : instances[0];
            instance.BaseMaterial = material;
            instance.Name = material.Name;
            // The texture is projected planar and clamped in both directions, so it is not
            // repeated.
            instance.TextureMapping = new TextureMapping
            {
                Projection = TextureProjection.Planar,
                WrapU = TextureWrapMode.ClampToEdge,
                WrapV = TextureWrapMode.ClampToEdge
            };
            imagePlane.AssignMaterialToFaces(material, false);
        }

        public static VPGAImagePlaneObject MakeSingleImagePlane(
            string textureFile,
            IwVector3d center,
            IwVector3d size,
            ImagePlaneType planeType,
            bool twoSided = false)
        {
            // The material name is made unique within the open context. For example, a texture
            // file car.png gives the requested name "Image car".
            string materialName = Global.OpenContext.GetUniqueName(
                "Image " + System.IO.Path.GetFileNameWithoutExtension(textureFile));
            IwMaterial material = CreateImagePlaneMaterial(textureFile, materialName);
            IwBSPlane surface;
            IwBrep? brep;
            IwFace? face;
            DisplayParameters displayParameters;
            VPGAImagePlaneObject planeObject;

            // Until the material is added to the container below, this method owns it, so a
            // failure while building the surface disposes it before rethrowing.
            try
            {
                // The null-forgiving operator is needed because CreateImagePlaneMaterial sets
                // DiffuseTexture on every path that returns.
                IwTextureMap textureMap = material.MaterialDef.DiffuseTexture!;
                surface = CreateImagePlaneSurface(center, size, planeType, textureMap.width, textureMap.height);
            }
            catch
            {
                material.Dispose();
                throw;
            }

            // The material is registered only after the surface was built successfully.
            Global.OpenContext.MaterialContainer.AddChild(material);

            brep = new IwBrep();
            // The plane is converted to a NURBS form before a face is built over its natural UV
            // domain, which is the 0..1 extent set when the surface was created.
            brep.SetTolerance(1.0e-6);
            surface.MakeNurb();
            brep.CreateFaceFromSurface(surface, surface.NaturalUVDomain, out face);
            // These tessellation settings control how the face is meshed for display.
            displayParameters = new DisplayParameters();
            displayParameters.m_angleTolDeg = 25.0;
            displayParameters.m_chordHeightPercent = 0.01;
            displayParameters.m_curveChordHeight = 0.0;

            planeObject = Global.OpenContext.AddImagePlane(brep, displayParameters);
            // Transparency is enabled only when the texture had a translucent pixel.
            planeObject.UseTransparency = material.MaterialDef.AlphaMode == IwGltfAlphaMode.Mask;
            planeObject.ObjectColor = Global.PlatformSettings.BrepDefaultColor;
            // The object is named with the file name including its extension, unlike the material
            // name.
            string imageFileName = new FileInfo(textureFile).Name;
            planeObject.Name = imageFileName;
            AssignImagePlaneMaterial(planeObject, material);
            planeObject.ZBufferEnabled = true;
            planeObject.HideEdges = false;
            planeObject.HideVertices = true;
            // A two-sided plane turns culling off so that it shows from both sides.
            if (twoSided)
                planeObject.CullMode = CullDirectionMode.None;
            else
                planeObject.CullMode = CullDirectionMode.Clockwise;

            planeObject.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
            // This turns on wireframe display for the whole active viewport, not just for the new
            // plane.
            Global.ActiveViewport.DisplayWireframe = true;
            // This replaces the default brep colour set earlier, so the plane ends up white.
            planeObject.ObjectColor = ConvertColors.IwColorFromWMColor(Colors.White);
            // The container is notified and the context marked modified. An open MaterialViewer is
            // asked to refresh so the new material appears.
            Global.OpenContext.GraphicObjContainer.NotifyContainerChange();
            Global.OpenContext.IsContextModified = true;
            if (GlobalCore.UICallback.MaterialViewerWindow is MaterialViewer materialViewer)
                materialViewer.RequestSceneMaterialRefresh();

            return planeObject;
        }

        public static void NewImagePlane(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // The build volume is shown and the view zoomed so it is visible while the dialog
                // is open; the previous setting is restored after the dialog returns.
                bool showBuildVolume = Global.ActiveViewport.ShowBuildVolume;
                Global.ActiveViewport.ShowBuildVolume = true;
                GlobalCore.UICallback.RepaintMainWindow();
                Global.ActiveViewport.Zoom(false, false);
                GlobalCore.UICallback.RepaintMainWindow();

                CreateImagePlanes win = new CreateImagePlanes();
                win.Owner = GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window;
                win.ShowDialog();
                Global.ActiveViewport.ShowBuildVolume = showBuildVolume;
            }
            catch
            {
                // Any exception produces the same generic message. The repaint below runs in
                // either case.
                MessageBox.Show("Unknown Problem", "Error Creating Image Planes", MessageBoxButton.OK, MessageBoxImage.None);
            }

            Global.RepaintAllViews();
        }        

        public static UiCommand RegressionTestScannedCommand
        {
            get
            {
                if (regressionTestScannedCommand == null)
                    regressionTestScannedCommand = new UiCommand("RegressionTestScannedCommand", typeof(ActiproSoftware.UI.Avalonia.Controls.Bars.Ribbon), "Regression Test Scanned", null, 
                        "avares://PowerSurfacingStudio/Resources/Write_Script_32.png");
                return regressionTestScannedCommand;
            }
        }


        //
        // Demonstrate sequence of constructs in IwGridMaker
        //
        private static void CreateGridOnBrep()
        {
            // Loads an ASCII brep from a fixed path and dumps it for inspection.
            IwBrep theBrep = new IwBrep();
            theBrep.ReadFromFile("C:/Temp/Cylinder_Clean.IWBREP", IwFileType.ASCIIFileType, false);
            theBrep.Dump();

            IwTArray<IwSurface> theSurfaces = new IwTArray<IwSurface>();
            theBrep.GetSurfaces(theSurfaces);

            // Takes the third surface, so the brep must have at least three surfaces.
            IwSurface theSurface = theSurfaces[2];
            IwVector3d thePoint, theNormal;
            // The normal is evaluated at the parametric centre of the surface's natural UV domain.
            theSurface.EvaluateNormal(theSurface.NaturalUVDomain.Evaluate(0.5, 0.5), true, true, out thePoint, out theNormal);
            theBrep.Draw();
            theNormal.Draw(thePoint);
            GfxShortcuts.Show();

            IwVector3d vSmallest, vIntermediate, vLargest;
            // Builds an orthonormal frame around the normal. The intermediate and largest vectors
            // span the grid plane.
            theNormal.MakeUnitOrthoVectors(null, out vSmallest, out vIntermediate, out vLargest);

            IwExtent3d theBox = new IwExtent3d();
            theBrep.CalculateBoundingBox(ref theBox);
            // The grid size scales with the brep. For example, a diagonal of 100 gives a cell area
            // 5 wide and 2.5 high, sampled by 9 by 15 points.
            double diag = theBox.DiagonalVector.Length();

            double width = diag / 20.0;
            double height = diag / 40.0;
            int nNumberWidthPoints = 9;
            int nNumberHeightPoints = 15;

            IwVector3d[,] vPoints = new IwVector3d[nNumberWidthPoints, nNumberHeightPoints];
            IwVector3d[,] vNormals = new IwVector3d[nNumberWidthPoints, nNumberHeightPoints];

            IwGridMaker theGridMaker = new IwGridMaker(nNumberWidthPoints, nNumberHeightPoints,
                width, height, vIntermediate, vLargest, theBrep);


            // Projects the grid onto the brep along the reversed normal, filling the point and
            // normal arrays in place. Each normal is then drawn at its point.
            theGridMaker.GetGridPointsAndNormalsFromProjectBrep(thePoint, -1.0*theNormal, vPoints, vNormals);
            for(int i=0; i<nNumberWidthPoints; i++)
                for(int j=0; j<nNumberHeightPoints; j++)
                {
                    vNormals[i,j].Draw(vPoints[i,j]);
                }

            GfxShortcuts.Show();
        }
        
        private static void TestProjectPolyToBrep()
        {
            IwBrep theBrep = new IwBrep();
            theBrep.ReadFromFile("C:/Temp/Cylinder_Clean.IWBREP", IwFileType.ASCIIFileType, false);

            IwPolyBrep? thePolyBrep;
            // Reads a polygon mesh from an OBJ file with a 1e-5 tolerance; the nullable result is
            // passed on unchecked.
            IwPolyBrep.ReadFromWavefrontObjFile("C:/Temp/ring.obj", 0.00001, out thePolyBrep);

            IwVector3d vBottom = new IwVector3d(0, 0, 0);
            IwVector3d vNorm = new IwVector3d(1, 0, 0);
            IwVector3d vUp = new IwVector3d(0, 1, 0);
            IwAxis2Placement thePlacement = new IwAxis2Placement();
            // The design placement sits at the origin with its normal along X and its up direction
            // along Y.
            thePlacement.SetCanonical(vBottom, vNorm, vUp);

            IwTArray<IwSurface> theSurfaces = new IwTArray<IwSurface>();
            theBrep.GetSurfaces(theSurfaces);

            IwSurface theSurface = theSurfaces[2];
            IwVector3d thePoint, theNormal;
            theSurface.EvaluateNormal(theSurface.NaturalUVDomain.Evaluate(0.5, 0.5), true, true, out thePoint, out theNormal);

            IwVector3d vSmallest, vIntermediate, vLargest;
            theNormal.MakeUnitOrthoVectors(null, out vSmallest, out vIntermediate, out vLargest);

            // Create a hole in the Brep to go through
            IwTArray<IwFace> theFaces = new IwTArray<IwFace>();
            theBrep.GetFaces(theFaces);
            // Editing is enabled only around the deletions. The face list was fetched beforehand,
            // so the indices refer to the original faces.
            theBrep.EditingEnabled = true;
            theBrep.DeleteFace(theFaces[0]);
            theBrep.DeleteFace(theFaces[1]);
            theBrep.EditingEnabled = false;

            int nNumberWidthPoints = 20;
            int nNumberHeightPoints = 20;
            IwPolyBrep thePrimaryFinalPolyBrep;
            IwVector3d vDesignPlaneBuildPoint = new IwVector3d(0.4, 0.5, 0.5);
            // Projects the mesh design onto the holed brep on a 20 by 20 grid from the given build
            // point, using the frame computed above.
            IwDesignPlaneGrid.ProjectPolyBrepDesignToBrep(thePolyBrep, thePlacement, nNumberWidthPoints, nNumberHeightPoints,
                vDesignPlaneBuildPoint, theBrep, thePoint, vSmallest, vIntermediate,
                vLargest, out thePrimaryFinalPolyBrep);
            
            // Clears the graphics, draws the surface's UV grid and the projected result, then
            // shows them.
            Gfx.Erase();
            theSurface.DrawUV(20, 20);
            thePrimaryFinalPolyBrep.Draw();
            Gfx.Show(false);
        }

        public static void RegressionTestScanned(object sender, ExecutedRoutedEventArgs e)
        {
            // Using an Acanthus Ring brep with no triangles with the same start and end vertex
            // and without the updated GridMaker, 
            //  0 1 16   48 353 350  70 1 16    1 0 17   54 69 70  1 266 265     7 294 295   75 7 294   350 353 54
            // with the bad triangle, the round Newton's method fails
            // The surface around point 0 1 15 converges, but the convergence point does not have the correct distance
            // to the build point
            //
            // When the Knappen alg is used, it works, but makes all of the false triangles Knappen, not zero area
            // 
            // The gap recogniition is critical.  In the Acanthus ring, the volume inside the ring is bigger than the interstice
            // with 16 prongs.  However, with 8 prongs, or fewer, the algorithm needs to recognize a gap

            //
            // Demonstrate Projection of Polybrep onto a Brep Using Single Hit/Miss and Consider the
            // actual BrepFace build from the point
            //
            TestProjectPolyToBrep();
            //
            // Demonstrate sequence of constructs in IwGridMaker
            //
            CreateGridOnBrep();

            // Views are repainted once, after both tests have drawn.
            Global.RepaintAllViews();
        }
    }
}
