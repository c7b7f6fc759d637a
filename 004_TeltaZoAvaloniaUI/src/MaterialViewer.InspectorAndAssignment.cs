/*
 * Finds which object and face sit under a material drop in the active viewport, builds the text
 * report shown in the material parameter inspector, and writes material assignments onto B-rep,
 * SubD and mesh topology. Picking clears the selection hits, lets each visible drop candidate pick
 * at the viewport point, then resolves the sorted hits through the drop filter. Assignment first
 * replaces a reference object with the object it references, then branches on B-rep, SubD or mesh.
 * The SubD and mesh branches find or create the object's material instance index, write it into
 * each chosen element's material ID, refresh the object's graphics and close a diagnostic record.
 * The inspector report combines the resolved PBR values, the legacy definition fields, the texture
 * file names and the parsed KeyShot XML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
/// Interaction logic for MaterialViewer.xaml
/// </summary>
    public partial class MaterialViewer : ToolWindow
    {
        /// <summary>
        /// Returns true only when a drop target was resolved. On every early rejection or deferral
        /// both outputs stay null, and a diagnostic line records why the preview was refused.
        /// </summary>
        private static bool TryPickDroppedMaterialObject(
            int viewportX,
            int viewportY,
            out AbsGeometricObject targetObject,
            out IIdentifiable targetFace)
        {
            // Outputs are cleared up front so each early return leaves them null without setting
            // them again.
            targetObject = null;
            targetFace = null;

            IwTArray<AbsGeometricObject> visibleObjects = GetVisibleMaterialDropObjects();
            if (visibleObjects == null || Global.ActiveViewport == null)
            {
                RecordMaterialDragDiagnostic("preview rejected: no active viewport");
                return false;
            }

            // While a raster frame is still pending, a repaint is requested if the device is not
            // recording or lost. If the frame is still pending after that, picking is not
            // attempted and the result is logged as deferred rather than rejected.
            VulkanBackend vulkan = Graphics.Vulkan;
            if (vulkan?.HasPendingRasterFrame == true)
            {
                if (!vulkan.IsFrameRecording && !vulkan.IsDeviceLost)
                    Global.RepaintAllViews();

                if (vulkan.HasPendingRasterFrame)
                {
                    RecordMaterialDragDiagnostic("preview deferred: GPU redraw pending");
                    return false;
                }
            }

            // Hits are cleared after the executive pick and before the per-object picks, so the
            // hit count checked below is taken after this loop has run.
            PickingExecutive.Instance.PerformPickingAt(viewportX, viewportY);
            Global.ClearSelectionHits();

            // Null entries in the visible list are skipped, and each object passes itself as the
            // owner of its hits.
            foreach (AbsGeometricObject visibleObject in visibleObjects)
                visibleObject?.Pick(viewportX, viewportY, visibleObject);

            if (Global.SelectionHitCount() == 0)
            {
                RecordMaterialDragDiagnostic(
                    $"preview rejected: no GPU hits; eligibleObjects={visibleObjects.Size}");
                return false;
            }

            using IwTArray<SelectionHit> hits = Global.GetSortedSelectionHits();
            // The sorted hit array is disposed at the end of the method through the using
            // declaration. The filter decides which hit, if any, becomes the target object and
            // face.
            bool found = TryResolveMaterialDropHit(hits, MaterialDropSelectionFilter, out targetObject, out targetFace);
            if (!found)
            {
                RecordMaterialDragDiagnostic(
                    $"preview rejected: filter={MaterialDropSelectionFilter} hits={hits.Size} eligibleObjects={visibleObjects.Size}");
            }

            return found;
        }

        /// <summary>
        /// Detaches both container handlers and drops the references. Because of the null checks, a
        /// second unload, or one that comes before any container was observed, does nothing extra.
        /// </summary>
        private void MaterialViewer_Unloaded(object sender, RoutedEventArgs e)
        {
            StopObservingMaterialDefinitions();
            if (observedMaterialContainer != null)
                observedMaterialContainer.ContainerChanged -= ContainerChanged;
            observedMaterialContainer = null;
            if (observedSceneContainer != null)
                observedSceneContainer.ContainerChanged -= SceneContainerChanged;
            observedSceneContainer = null;
            MaterialReferenceInteraction.ClearHover();
        }

        /// <summary>
        /// A null material becomes an empty sequence, which the overload below turns into an early
        /// return, so no window opens.
        /// </summary>
        internal static void OpenMaterialEditWindow(Teltazo.SolidsSharp.Core.IwMaterial material)
        {
            OpenMaterialEditWindow(material == null ? Enumerable.Empty<Teltazo.SolidsSharp.Core.IwMaterial>() : new[] { material });
        }

        internal static void OpenMaterialEditWindow(IEnumerable<Teltazo.SolidsSharp.Core.IwMaterial> materials)
        {
            // Keeps only live materials that have a definition, and Distinct removes repeated
            // references. A null sequence becomes an empty list, and an empty list means no window
            // is shown.
            List<Teltazo.SolidsSharp.Core.IwMaterial> materialList = materials?
                .Where(material => material?.MaterialDef != null && !material.IsDisposed)
                .Distinct()
                .ToList() ?? new List<Teltazo.SolidsSharp.Core.IwMaterial>();
            if (materialList.Count == 0)
                return;

            MaterialEditWindow materialEditWindow = new MaterialEditWindow(materialList);
            // The owner is the main window only when the callback returns a Window; otherwise the
            // owner is null. Show is followed by Activate so the editor comes to the front.
            materialEditWindow.Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            materialEditWindow.Show();
            materialEditWindow.Activate();
        }

        /// <summary>
        /// Does nothing when either text control is missing, so the placeholder text is written
        /// only once both exist.
        /// </summary>
        private void ClearMaterialParameterInspector()
        {
            if (selectedMaterialName == null || selectedMaterialParameters == null)
                return;

            selectedMaterialName.Text = "Material parameters";
            selectedMaterialParameters.Text = "Select a material to view its defining parameters.";
        }

        /// <summary>
        /// Assembles the whole report in a StringBuilder and assigns it to the text control once.
        /// Every path ends by trimming trailing blank lines and scrolling back to the top, and a
        /// null material falls back to the placeholder text.
        /// </summary>
        private void ShowMaterialParameters(Teltazo.SolidsSharp.Core.IwMaterial material)
        {
            if (material == null || selectedMaterialName == null || selectedMaterialParameters == null)
            {
                ClearMaterialParameterInspector();
                return;
            }

            selectedMaterialName.Text = GetMaterialName(material);

            StringBuilder text = new StringBuilder();
            text.AppendLine("Material name: " + GetMaterialName(material));

            // An ID of zero or below is treated as absent and gets no line.
            if (material.XMLMaterialNumberForKeyshot > 0)
                text.AppendLine("KeyShot material ID: " + material.XMLMaterialNumberForKeyshot);

            // A string that is empty or only whitespace counts as having no KeyShot definition.
            // This flag also decides further down whether XML parsing is attempted at all.
            bool hasDefinition = !String.IsNullOrWhiteSpace(material.XMLDefinitionForKeyshot);
            text.AppendLine("KeyShot metadata: " +
                (hasDefinition
                    ? "available (" + material.XMLDefinitionForKeyshot.Length + " XML characters)"
                    : "not stored on this material"));

            Teltazo.SolidsSharp.Core.IwMaterialDefinition definition = material.MaterialDef;
            if (definition != null)
            {
                text.AppendLine("Material type: " +
                    Teltazo.SolidsSharp.Core.IwMaterialPresets.GetDisplayName(definition.MaterialType));

                // The finish line appears only for material types that report finish support.
                if (Teltazo.SolidsSharp.Core.IwMaterialPresets.SupportsFinish(definition.MaterialType))
                    text.AppendLine("Finish: " +
                        Teltazo.SolidsSharp.Core.IwMaterialPresets.GetDisplayName(definition.MaterialFinish));

                Teltazo.SolidsSharp.Core.IwResolvedMaterialValues resolved = definition.ResolveValues();
                text.AppendLine();
                text.AppendLine("Effective PBR values:");
                // The 0.### format keeps up to three decimals and drops trailing zeros. For
                // example, 0.5 shows as "0.5", 0.12345 as "0.123", and 1 as "1".
                text.AppendLine($"Base color: {resolved.BaseColor.x:0.###}, {resolved.BaseColor.y:0.###}, {resolved.BaseColor.z:0.###}");
                text.AppendLine($"Opacity: {resolved.Opacity:0.###}");
                text.AppendLine($"Metallic: {resolved.Metallic:0.###}");
                text.AppendLine($"Roughness: {resolved.Roughness:0.###}");
                text.AppendLine($"Normal strength: {resolved.NormalScale:0.###}");
                text.AppendLine($"AO strength: {resolved.AmbientOcclusionStrength:0.###}");
                text.AppendLine($"Alpha mode: {resolved.AlphaMode}");
                text.AppendLine($"Double sided: {resolved.DoubleSided}");

                text.AppendLine();
                text.AppendLine("Legacy source values:");
                text.AppendLine("Illumination model: " + definition.IlluminationModel);
                // Each legacy field is nullable, and the helper skips null ones, so only the
                // values actually set on the definition are listed.
                AppendDefinitionValue(text, "Ambient color", definition.AmbientColor);
                AppendDefinitionValue(text, "Ambient multiplier", definition.AmbientMultiplier);
                AppendDefinitionValue(text, "Diffuse color", definition.DiffuseColor);
                AppendDefinitionValue(text, "Back-face color", definition.BackFaceColor);
                AppendDefinitionValue(text, "Specular color", definition.SpecularColor);
                AppendDefinitionValue(text, "Emissive color", definition.EmissiveColor);
                AppendDefinitionValue(text, "Transmission filter", definition.TransmissionFilter);
                AppendDefinitionValue(text, "Transparency", definition.TransparencyFactor);
                AppendDefinitionValue(text, "Specular exponent", definition.SpecularExponent);
                AppendDefinitionValue(text, "Sharpness", definition.Sharpness);
                AppendDefinitionValue(text, "Index of refraction", definition.IndexOfRefraction);
                AppendDefinitionValue(text, "Displacement distance", definition.DisplacementDistance);

                List<String> assignedTextures = new List<String>();
                // Only slots holding a texture with a non-blank file name are listed, each
                // labelled by the schema's display name for that slot. The section heading is
                // omitted when no slot qualifies.
                foreach (Teltazo.SolidsSharp.Core.IwMaterialTextureSlot slot
                         in Teltazo.SolidsSharp.Core.IwMaterialDefinition.AllTextureSlots)
                {
                    Teltazo.SolidsSharp.Core.IwTextureMap texture = definition.GetTexture(slot);
                    if (texture != null && !String.IsNullOrWhiteSpace(texture.FileName))
                        assignedTextures.Add(
                            Teltazo.SolidsSharp.Core.IwMaterialSchema
                                .GetTextureDefinition(slot).DisplayName + ": " + texture.FileName);
                }

                if (assignedTextures.Count > 0)
                {
                    text.AppendLine();
                    text.AppendLine("Textures (double-click or right-click > Edit to change):");
                    foreach (String textureLine in assignedTextures)
                        text.AppendLine("  " + textureLine);
                }
            }

            // Without a KeyShot definition the report ends here with a reload hint. The finishing
            // steps are repeated because of the early return.
            if (!hasDefinition)
            {
                text.AppendLine();
                text.AppendLine("This material has no KeyShot XML definition. Run Load KeyShot Materials again");
                text.AppendLine("to reload its metadata from the active KeyShot session.");
                selectedMaterialParameters.Text = text.ToString().TrimEnd();
                selectedMaterialParameters.ScrollToHome();
                return;
            }

            try
            {
                XmlDocument document = new XmlDocument();
                // LoadXml throws XmlException on malformed input. Text appended before that point
                // stays in the report, and the catch block adds the error after it.
                document.LoadXml(material.XMLDefinitionForKeyshot);

                // The root element must be material_info. Otherwise materialInfo is null, the
                // attribute and child sections stay empty, and the parameter query below finds
                // nothing.
                XmlNode materialInfo = document.SelectSingleNode("/material_info");
                text.AppendLine();
                text.AppendLine("KeyShot metadata:");
                if (materialInfo?.Attributes != null)
                    foreach (XmlAttribute attribute in materialInfo.Attributes)
                        text.AppendLine(attribute.Name + ": " + attribute.Value);

                if (materialInfo != null)
                {
                    foreach (XmlNode child in materialInfo.ChildNodes)
                    {
                        // The parameters child is skipped because its entries are listed
                        // separately below, and children with blank text add no line.
                        if (child.Name == "parameters" || String.IsNullOrWhiteSpace(child.InnerText))
                            continue;

                        text.AppendLine(child.Name + ": " + child.InnerText.Trim());
                    }
                }

                XmlNodeList parameterNodes = document.SelectNodes("/material_info/parameters/parameter");
                text.AppendLine();
                text.AppendLine("KeyShot parameters (" + parameterNodes.Count + "):");

                foreach (XmlNode parameter in parameterNodes)
                {
                    // A parameter prints its name, its type in brackets, then any other attributes
                    // and its trimmed text. For example, name="roughness" type="float" min="0"
                    // with text 0.2 gives "roughness [float]: min=0; value=0.2".
                    String name = parameter.Attributes?["name"]?.Value ?? "Unnamed parameter";
                    String type = parameter.Attributes?["type"]?.Value;
                    text.Append(name);
                    if (!String.IsNullOrWhiteSpace(type))
                        text.Append(" [").Append(type).Append(']');

                    List<String> information = new List<String>();
                    if (parameter.Attributes != null)
                    {
                        foreach (XmlAttribute attribute in parameter.Attributes)
                        {
                            if (attribute.Name == "name" || attribute.Name == "type")
                                continue;

                            information.Add(attribute.Name + "=" + attribute.Value);
                        }
                    }

                    if (!String.IsNullOrWhiteSpace(parameter.InnerText))
                        information.Add("value=" + parameter.InnerText.Trim());

                    if (information.Count > 0)
                        text.Append(": ").Append(String.Join("; ", information));
                    text.AppendLine();
                }

                text.AppendLine();
                text.AppendLine("Raw KeyShot XML:");
                using (StringWriter formattedXml = new StringWriter())
                {
                    // The parsed document is serialized again, so the raw section shows the
                    // XmlDocument's own rendering rather than the stored string.
                    document.Save(formattedXml);
                    text.AppendLine(formattedXml.ToString().TrimEnd());
                }
            }
            catch (XmlException exception)
            {
                // Only XmlException is handled here. After the parser message, the stored string
                // is shown exactly as kept on the material.
                text.AppendLine();
                text.AppendLine("Unable to parse the stored KeyShot XML:");
                text.AppendLine(exception.Message);
                text.AppendLine();
                text.AppendLine(material.XMLDefinitionForKeyshot);
            }

            selectedMaterialParameters.Text = text.ToString().TrimEnd();
            selectedMaterialParameters.ScrollToHome();
        }

        /// <summary>
        /// Works for any nullable struct and prints the value through its ToString. Null values add
        /// nothing, not even the label.
        /// </summary>
        private static void AppendDefinitionValue<T>(StringBuilder text, string label, T? value)
            where T : struct
        {
            if (value == null)
                return;

            text.AppendLine(label + ": " + value.Value);
        }

        private void Geom_MouseRightButtonUp(object sender, PointerEventArgs e)
        {
            // The direct cast requires the handler to be attached to a TreeViewItem; the node
            // lookup for that item is the work done here.
            TreeViewItem tvItem = (TreeViewItem)sender;
            var geomControl = sender as IInputElement;
            Point p = e.GetPosition(geomControl as Visual);
            GetNodeFromTVItem(tvItem);
        }

        // Handler for the "Set Selection" context menu click
        private void SetSelection_Click(object sender, RoutedEventArgs e)
        {
            // Walks from the menu item to its context menu, then to the tree item the menu was
            // opened on, and stops quietly at the first null link.
            MenuItem menuItem = (MenuItem)sender;
            if (menuItem == null)
                return;
            ContextMenu contextMenu = (ContextMenu)menuItem.Parent;
            if (contextMenu == null)
                return;
            TreeViewItem tvItem = (TreeViewItem)contextMenu.PlacementTarget;
            if (tvItem == null)
                return;
            GetNodeFromTVItem(tvItem);
        }

        private void tvItem_MouseLeftButtonUp(object sender, PointerEventArgs e)
        {
            // Releasing the left button performs the same node lookup as the Set Selection menu
            // command.
            TreeViewItem tvItem = (TreeViewItem)sender;
            if (tvItem == null)
                return;
            GetNodeFromTVItem(tvItem);
        }

        /// <summary>
        /// Returns false when the object, or the object it references, is not a B-rep, SubD or
        /// mesh, since the resolved null matches none of the type patterns.
        /// </summary>
        private static bool AssignMaterialToFaces(AbsGeometricObject selectedObject, IwMaterial material, bool selectedFacesOnly)
        {
            AbsGeometricObject targetObject = ResolveMaterialObject(selectedObject);

            if (targetObject is VPGABrepObject brepObject)
            {
                // The B-rep reads its own current face selection when only selected faces are asked for.
                return brepObject.AssignMaterialToFaces(material, selectedFacesOnly);
            }

            if (targetObject is VPGASubDObject subDObject)
                return AssignMaterialToSubDFaces(subDObject, material, selectedFacesOnly);

            return targetObject is VPGAMeshObject meshObject && AssignMaterialToMeshFaces(meshObject, material, selectedFacesOnly);
        }

        /// <summary>
        /// Handles edge and vertex assignment for B-rep and SubD objects only; a mesh target
        /// returns false. The B-rep selection is read from the executive of the object passed in,
        /// while the SubD path reads the selection of the resolved object's own executive.
        /// </summary>
        private static bool AssignMaterialToSelectedTopology(
            AbsGeometricObject selectedObject,
            IwMaterial material,
            MaterialTopologySelection selectionType)
        {
            AbsGeometricObject targetObject = ResolveMaterialObject(selectedObject);
            if (targetObject is VPGABrepObject brepObject)
            {
                return AssignMaterialToSelectedBrepTopology(
                    brepObject,
                    selectedObject.AbsExecutive?.CurrentSelection,
                    material,
                    selectionType);
            }

            return targetObject is VPGASubDObject subDObject &&
                   AssignMaterialToSelectedSubDTopology(subDObject, material, selectionType);
        }

        private static bool AssignMaterialToSelectedBrepTopology(
            VPGABrepObject brepObject,
            AbstractTopologySelection selection,
            IwMaterial material,
            MaterialTopologySelection selectionType)
        {
            // Needs a B-rep executive and a material; otherwise nothing changes.
            if (brepObject?.BrepExec == null || material == null)
                return false;

            // Edge reads an edge selection, and every other selection type takes the vertex path.
            // A selection of the wrong kind yields a null array, which is passed on to the B-rep
            // call.
            if (selectionType == MaterialTopologySelection.Edge)
            {
                using IwTArray<IwEdge> selectedEdges = (selection as EdgeSelection)?.GetSelectedEdges();
                return brepObject.AssignMaterialToEdges(material, selectedEdges);
            }

            using IwTArray<IwVertex> selectedVertices = (selection as VertexSelection)?.GetSelectedVertices();
            return brepObject.AssignMaterialToVertices(material, selectedVertices);
        }

        private static bool AssignMaterialToSelectedSubDTopology(
            VPGASubDObject subDObject,
            IwMaterial material,
            MaterialTopologySelection selectionType)
        {
            // Assignment needs a control mesh and a material. Without either it returns false
            // before any diagnostic record is started.
            if (subDObject?.SubDExec?.ControlMesh == null || material == null)
                return false;
            bool changedMaterial = false;

            if (selectionType == MaterialTopologySelection.Edge)
            {
                IwTArray<IwPolyEdge> selectedEdges = (subDObject.SubDExec.CurrentSelection as PolyEdgeSelection)?.GetSelectedEdges();
                if (selectedEdges == null || selectedEdges.Size == 0)
                    return false;

                // The diagnostic record lists the ids of the non-null edges before any change.
                // Complete is reached only after every material ID has been written.
                using var diagnostic = DiagnosticMaterialAssignment.Begin(
                    subDObject,
                    material,
                    "Edge",
                    selectedEdges
                        .Where(edge => edge != null)
                        .Select(edge => edge.UniqueId));
                // The index is looked up once and shared by all selected edges; it may append a
                // new material instance to the object.
                int materialIndex = FindOrAddMaterialIndex(subDObject, material);
                foreach (IwPolyEdge edge in selectedEdges)
                {
                    if (edge == null)
                        continue;
                    edge.MaterialID = materialIndex;
                    changedMaterial = true;
                }
                diagnostic?.Complete();
            }
            else
            {
                IwTArray<IwPolyVertex> selectedVertices = (subDObject.SubDExec.CurrentSelection as PolyVertexSelection)?.GetSelectedVertices();
                if (selectedVertices == null || selectedVertices.Size == 0)
                    return false;

                using var diagnostic = DiagnosticMaterialAssignment.Begin(
                    subDObject,
                    material,
                    "Vertex",
                    selectedVertices
                        .Where(vertex => vertex != null)
                        .Select(vertex => vertex.UniqueId));
                // The vertex branch mirrors the edge branch: one shared index, with null vertices
                // skipped.
                int materialIndex = FindOrAddMaterialIndex(subDObject, material);
                foreach (IwPolyVertex vertex in selectedVertices)
                {
                    if (vertex == null)
                        continue;
                    vertex.MaterialID = materialIndex;
                    changedMaterial = true;
                }
                diagnostic?.Complete();
            }

            // The graphics refresh runs only if at least one non-null element actually received
            // the index.
            if (changedMaterial)
                RefreshMaterialGraphics(subDObject);
            return changedMaterial;
        }

        private static bool AssignMaterialToSubDFaces(VPGASubDObject subDObject, IwMaterial material, bool selectedFacesOnly)
        {
            if (subDObject?.SubDExec?.ControlMesh == null || material == null)
                return false;

            // Selected-only mode takes the SubD's current face selection, and it is null when the
            // selection holds something other than faces. Otherwise every face of the control mesh
            // is used.
            IwTArray<IwPolyFace> faces = selectedFacesOnly
                ? (subDObject.SubDExec.CurrentSelection as PolyFaceSelection)?.GetSelectedFaces()
                : subDObject.SubDExec.ControlMesh.GetPolyFaces();

            return AssignMaterialToSubDFaces(subDObject, material, faces);
        }

        /// <summary>
        /// Returns false only for a null or empty array. Any non-empty array returns true and
        /// triggers a refresh, even when every entry is null.
        /// </summary>
        private static bool AssignMaterialToSubDFaces(VPGASubDObject subDObject, IwMaterial material, IwTArray<IwPolyFace> faces)
        {
            if (faces == null || faces.Size == 0)
                return false;

            using var diagnostic = DiagnosticMaterialAssignment.Begin(
                subDObject,
                material,
                "Face",
                faces
                    .Where(face => face != null)
                    .Select(face => face.UniqueId));

            // All faces share one material index, found or created before the loop.
            int materialIndex = FindOrAddMaterialIndex(subDObject, material);
            foreach (IwPolyFace face in faces)
            {
                if (face != null)
                    face.MaterialID = materialIndex;
            }

            // The refresh runs before the diagnostic is completed, so the record closes after the
            // graphics have been invalidated.
            RefreshMaterialGraphics(subDObject);
            diagnostic?.Complete();

            return true;
        }

        private static bool AssignMaterialToMeshFaces(VPGAMeshObject meshObject, IwMaterial material, bool selectedFacesOnly)
        {
            IwMesh mesh = meshObject?.Mesh;
            if (mesh == null || material == null || mesh.NumberOfFaces == 0)
                return false;

            // Selected faces are fetched only in selected-only mode and only when the mesh
            // executive's selection is a mesh face selection. In every other case the array is
            // null, which in whole-mesh mode is never read.
            IwTArray<IwMeshFace> selectedFaces = selectedFacesOnly
                ? (meshObject.MeshExec as AbstractExecutive)?.CurrentSelection is MeshFaceSelection meshSelection
                    ? meshSelection.GetMeshFaces()
                    : null
                : null;

            return AssignMaterialToMeshFaces(meshObject, material, selectedFaces, selectedFacesOnly);
        }

        private static bool AssignMaterialToMeshFaces(VPGAMeshObject meshObject, IwMaterial material, IwTArray<IwMeshFace> selectedFaces, bool selectedFacesOnly)
        {
            IwMesh mesh = meshObject?.Mesh;
            if (mesh == null || material == null || mesh.NumberOfFaces == 0)
                return false;

            // Selected-only mode with no usable selection leaves the mesh unchanged and returns
            // false.
            if (selectedFacesOnly && (selectedFaces == null || selectedFaces.Size == 0))
                return false;

            // The ids recorded are face indices. In whole-mesh mode with 3 faces that is 0, 1, 2.
            using var diagnostic = DiagnosticMaterialAssignment.Begin(
                meshObject,
                material,
                "Face",
                selectedFacesOnly
                    ? selectedFaces.Where(face => face != null).Select(face => face.Index)
                    : Enumerable.Range(0, mesh.NumberOfFaces));

            // When the per-face ID array is shorter than the face count it is resized first, so
            // the writes below stay in range. For example, 4 entries for 6 faces are grown to 6.
            IwTArray<int> faceMaterialIDs = mesh.FaceMaterialIDs;
            if (faceMaterialIDs.Size < mesh.NumberOfFaces)
                faceMaterialIDs.SetSize(mesh.NumberOfFaces);

            int materialIndex = FindOrAddMaterialIndex(meshObject, material);
            if (selectedFacesOnly)
            {
                foreach (IwMeshFace face in selectedFaces)
                {
                    // Selected faces whose index falls outside 0 to NumberOfFaces-1 are skipped
                    // instead of written.
                    if (face != null && face.Index >= 0 && face.Index < mesh.NumberOfFaces)
                        faceMaterialIDs[face.Index] = materialIndex;
                }
            }
            else
            {
                for (int i = 0; i < mesh.NumberOfFaces; i++)
                    faceMaterialIDs[i] = materialIndex;
            }

            RefreshMaterialGraphics(meshObject);
            diagnostic?.Complete();

            return true;
        }

        /// <summary>
        /// The lookup compares BaseMaterial by reference and returns the first match. With
        /// instances [A, B], B gives 1, while a new material C is appended and gives Children.Size
        /// - 1 = 2. The two indices agree only while every child of the container is a material
        /// instance.
        /// </summary>
        private static int FindOrAddMaterialIndex(AbsGeometricObject materialObject, IwMaterial material)
        {
            // The new container is discarded, so the next line depends on the constructor having
            // attached it to the object's MaterialInstances.
            if (materialObject.MaterialInstances == null)
                _ = new IwMaterialInstanceContainer(materialObject);

            IwTArray<IwMaterialInstance> materialInstances = materialObject.MaterialInstances.GetChildren<IwMaterialInstance>();
            for (int i = 0; i < materialInstances.Size; i++)
            {
                if (materialInstances[i]?.BaseMaterial == material)
                    return i;
            }

            _ = new IwMaterialInstance(materialObject.MaterialInstances, material);
            return materialObject.MaterialInstances.Children.Size - 1;
        }

        /// <summary>
        /// Turns material display on so the assignment becomes visible, invalidates the shader,
        /// graphics and all validation types, then rebuilds the graphic cache.
        /// </summary>
        private static void RefreshMaterialGraphics(AbsGeometricObject materialObject)
        {
            materialObject.DisplayMaterials = true;
            materialObject.Invalidate(ValidationTypes.Shader);
            materialObject.Invalidate(ValidationTypes.AllGraphics);
            materialObject.Invalidate(ValidationTypes.All);
            materialObject.UpdateGraphicCache();
        }

        /// <summary>
        /// A reference object is replaced by the object it references, one level deep. Anything
        /// that is not then a B-rep, SubD or mesh object becomes null.
        /// </summary>
        private static AbsGeometricObject ResolveMaterialObject(AbsGeometricObject geometricObject)
        {
            if (geometricObject is VPGAReferenceObject referenceObject)
                geometricObject = referenceObject.ObjectBeingReferenced;

            return geometricObject is VPGABrepObject or VPGASubDObject or VPGAMeshObject ? geometricObject : null;
        }

        /// <summary>
        /// True for the face types of B-rep, polygon and mesh topology; any other sub-object, or
        /// null, gives false.
        /// </summary>
        private static bool IsMaterialFace(IIdentifiable subObject) =>
            subObject is IwFace or IwPolyFace or IwMeshFace;
    }
}
