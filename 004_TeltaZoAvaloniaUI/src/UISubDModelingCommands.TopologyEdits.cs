/*
 * Static ribbon command handlers and the command definitions that go with them, all working on the
 * currently active subdivision or boundary-representation object. Most handlers follow one
 * pattern: return early when there is no active object, build a command against the shared
 * subdivision executive, call Send, invalidate the object and repaint every view.
 * CoPlanarEdgeRemoval is different: it edits the control mesh directly and forces a full update
 * instead of sending a command. Each UiCommand property creates its command on the first get,
 * stores it in a backing field, and returns that same instance on every later get.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class UISubDModelingCommands
    {
        // The command fields and the object/executive accessors are in UISubDModelingCommands.cs.

        #region Public Static Sub-D Command Handler Methods

        public static void SubDSmartFillLaminaLoops(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // ForceIgnoreMesh is explicitly set to false. Triangulate is left at its default
            // unless the triangle count below turns it on.
            var cmd = new TopoQuadFillLaminaLoopsCmd(SubdExecutive);
            cmd.ForceIgnoreMesh = false;

            //check to see too many triangles in the object
            //if its more than 50% still triangles go to quadrilateral conversion first
            var polyFaces = SubdObject.SubDExec.ControlMesh.GetPolyFaces();
            // Despite its name, this counter holds the number of three-sided faces, not a count of
            // edges.
            int polyEdgeCount = 0;
            for (int i = 0; i < polyFaces.Size; i++)
            {
                if (polyFaces[i].GetNumberOfPolyEdges() == 3) polyEdgeCount++;
            }
            // The comparison uses integer division, so the threshold is strict. With 10 faces, 6
            // triangles gives 6 > 5 and sets Triangulate, but 5 triangles does not. With 7 faces
            // the threshold is 3, so 4 triangles are needed. An empty mesh gives 0 > 0, so the
            // flag is not set.
            if (polyEdgeCount > polyFaces.Size / 2)
            {
                cmd.Triangulate = true;
            }

            // The command is sent only after Triangulate has been decided, so the choice applies
            // to this run.
            cmd.Send();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static void SubDFaceFromLaminaLoops(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // Builds the same command type as SubDFaceFillLaminaLoops and sends it with its
            // default settings.
            var cmd = new TopoFaceFillLaminaLoopsCmd(SubdExecutive);
            var polyFaces = SubdObject.SubDExec.ControlMesh.GetPolyFaces();

            cmd.Send();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static void SubDFaceFillLaminaLoops(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // Same command and default settings as SubDFaceFromLaminaLoops, so the two handlers
            // behave the same way.
            var cmd = new TopoFaceFillLaminaLoopsCmd(SubdExecutive);
            var polyFaces = SubdObject.SubDExec.ControlMesh.GetPolyFaces();

            cmd.Send();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static void SubDUnSewSelected(object sender, ExecutedRoutedEventArgs e)
        {
            // Proceeds only when a subdivision executive exists to run the command; after the
            // command, only the current geometric object is invalidated, and only when it is
            // non-null.
            if (SubdExecutive == null) return;

            var cmd = new TopoUnSewSelectedCmd(SubdExecutive);

            cmd.Send();
            if (GeomObject != null)
            {
                GeomObject.Invalidate(ValidationTypes.All);
            }
            Global.RepaintAllViews();
        }

        public static void SubdivideAroundHole(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // The null-forgiving operator relies on SubdExecutive being available whenever
            // SubdObject is non-null. The guard above tests only SubdObject.
            var cmd = new SubdivideAroundHoleCmd(SubdExecutive!);

            cmd.Send();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static UiCommand SubdivideAroundHoleCommand
        {
            get
            {
                // The ??= creates the command only the first time it is read. Every later read
                // returns the cached instance, so the name, label and icons are fixed after the
                // first access.
                subdivideAroundHoleCommand ??= new UiCommand("SubdivideAroundHoleCommand",
                                                                 typeof(Ribbon),
                                                                 "Subdivide Around Hole",
                                                                 "avares://PowerSurfacingStudio/Resources/SubD/S_SmartFill_32.png",
                                                                 "avares://PowerSurfacingStudio/Resources/SubD/S_SmartFill_24.png",
                                                                 "Subdivide the quads around a hole in the mesh");
                return subdivideAroundHoleCommand;
            }
        }

        public static void SubDLaminaQuadFill(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // Sends the plain quad-fill command with no triangle check, unlike
            // SubDSmartFillLaminaLoops.
            var cmd = new TopoQuadFillCmd(SubdExecutive);

            cmd.Send();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static UiCommand SubDSmartFillCommand
        {
            get
            {
                // The instance is cached in the subDQuadFillCommand field, so this property and
                // any other reader of that field share one object.
                subDQuadFillCommand ??= new UiCommand("SubDSmartFillCommand",
                                                          typeof(Ribbon),
                                                          "Smart Fill",
                                                          "avares://PowerSurfacingStudio/Resources/SubD/S_SmartFill_32.png",
                                                          "avares://PowerSurfacingStudio/Resources/SubD/S_SmartFill_24.png",
                                                          "Fills an n-sided empty shape on a reverse engineering mesh");
                return subDQuadFillCommand;
            }
        }

        public static void ResizeObject(object? sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;
            // Only opens a window bound to the current object. This handler does not invalidate or
            // repaint; any change and refresh are left to the window.
            ResizeObjectControl win = new ResizeObjectControl(SubdObject);
            win.Show();
        }

        public static void RepositionObject(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;
            // Like ResizeObject, this handler only shows the window and triggers no invalidation
            // or repaint itself.
            RepositionObjectControl win = new RepositionObjectControl(SubdObject);
            win.Show();
        }

        public static UiCommand ResizeObjectCommand
        {
            get
            {
                resizeObjectCommand ??= new UiCommand("ResizeObjectCommand",
                                                          typeof(Ribbon),
                                                          "Resize",
                                                          "avares://PowerSurfacingStudio/Resources/S_Resize_32.png",
                                                          "avares://PowerSurfacingStudio/Resources/S_Resize_24.png",
                                                          "Resize the selected object");
                return resizeObjectCommand;
            }
        }

        public static UiCommand CoPlanarEdgeRemovalCommand
        {
            get
            {
                // Uses the five-argument constructor and passes null and an empty string for the
                // two images.
                coPlanarEdgeRemovalCommand ??= new UiCommand("CoplanarEdgeRemovalCommand",
                                                           typeof(Ribbon),
                                                           "Co-Planar Edge Removal",
                                                           null,
                                                           "");
                return coPlanarEdgeRemovalCommand;
            }
        }
        public static void CoPlanarEdgeRemoval(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;
            var subD = SubdObject;
            // Works on the control mesh directly rather than through a command sent to the
            // executive. The order is: remove coplanar edges, regenerate unique IDs on the edited
            // mesh, then force a full update of the object.
            var mesh = SubdObject.SubDExec.ControlMesh;
            mesh.RemoveCoPlanarEdges(null);
            mesh.IDMappersGenerateUniqueIDs();
            // A forced full update takes the place of the Invalidate call used by the
            // command-based handlers.
            subD.ForceFullUpdate(true);

            Global.RepaintAllViews();
            return;
        }

        public static void DefineFaceGroup(object? sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            var mesh = SubdObject.ReferenceGeometry as VPGAMeshObject;
            // Stays 0 when the reference geometry is not a VPGAMeshObject or has no face material
            // IDs. For IDs {2, 7, 4} the loop leaves 7, which is passed to the command as
            // MaxReferenceMeshID.
            int maxID = 0;
            if (mesh != null)
            {
                var ids = mesh.Mesh.FaceMaterialIDs;
                for (int i = 0; i < ids.Size; i++)
                {
                    if (ids[i] > maxID)
                        maxID = ids[i];
                }
            }
            // ClearBoundaries is set to false before sending, so this run defines a boundary and
            // does not clear existing ones.
            var cmd = new SurfaceBoundaryCmd(SubdExecutive!) { MaxReferenceMeshID = maxID };

            var selection = SubdExecutive!.CurrentSelection as PolyFaceSelection;
            selection.GetSelectedFaces();

            cmd.ClearBoundaries = false;
            cmd.Send();
            // Edges are made visible again after a boundary is defined if they were hidden.
            if (SubdObject.HideEdges)
                SubdObject.HideEdges = false;
            // Adds to the boundary update list only after the command has been sent.
            GlobalCore.UICallback.AddBoundaryUpdateList();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }
        public static void ClearAllFaceGroups(object? sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // Clears every boundary, because ClearSelectedBoundaries is false. It is paired with
            // DeleteBoundaryUpdateList(true), while ClearFaceGroups pairs selected-only clearing
            // with false.
            var cmd = new SurfaceBoundaryCmd(SubdExecutive!) { ClearBoundaries = true, ClearSelectedBoundaries = false };
            cmd.Send();
            GlobalCore.UICallback.DeleteBoundaryUpdateList(true);
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static void ClearFaceGroups(object? sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;
            // Clears only the selected boundaries. The matching update-list deletion below passes
            // false.
            var cmd = new SurfaceBoundaryCmd(SubdExecutive!) { ClearBoundaries = true, ClearSelectedBoundaries = true };
            cmd.Send();
            GlobalCore.UICallback.DeleteBoundaryUpdateList(false);
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static void SubDTopoCleanup(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            // The command's tooltip text says it needs selected faces. This handler does not check
            // the selection before sending.
            var cmd = new TopoCleanupCmd(SubdExecutive);

            cmd.Send();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static UiCommand SubDTopoCleanupCommand
        {
            get
            {
                subDTopoCleanupCommand ??= new UiCommand("SubDTopoCleanupCommand",
                                                          typeof(Ribbon),
                                                          "Topo Cleanup",
                                                          "avares://PowerSurfacingStudio/Resources/SubD/RotateEdge_32.png",
                                                          "avares://PowerSurfacingStudio/Resources/SubD/RotateEdge_32.png",
                                                          "Cleanup selected faces by requadizing them. [SubD command: requires selected faces]");
                return subDTopoCleanupCommand;
            }
        }

        public static UiCommand SubDSpinEdgeCommand
        {
            get
            {
                // The two image paths point to the quadize artwork, not a spin-edge icon.
                subDSpinEdgeCommand ??= new UiCommand("SubDSpinEdgeCommand",
                                                        typeof(Ribbon),
                                                        "Spin Edge",
                                                        "avares://PowerSurfacingStudio/Resources/SubD/quadizeSelected_32.png",
                                                        "avares://PowerSurfacingStudio/Resources/SubD/quadizeSelected_32.png",
                                                        "Spin an edge between two faces to the next two vertices in a counter clockwise direction.");
                return subDSpinEdgeCommand;

            }
        }

        public static void SubDSpinEdge(object sender, ExecutedRoutedEventArgs e)
        {
            if (SubdObject == null) return;

            var cmd = new SpinEdgeCmd(SubdExecutive);

            cmd.Send();
            SubdObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        public static void SubDHideFaces(object sender, ExecutedRoutedEventArgs e)
        {
            // Both executives are read through null-conditional access, so either, both or neither
            // can be present. Each one present gets its own hide command and invalidation.
            var subDexec = SubdObject?.SubDExec;
            var brepExec = BrepObject?.BrepExec;
            if (subDexec != null)
            {
                var cmd = new TopoHideFacesCmd(subDexec);

                cmd.Send();
                // SubdObject cannot be null here, because subDexec was read through it.
                SubdObject.Invalidate(ValidationTypes.All);
            }
            if (brepExec != null)
            {
                var cmd = new TopoHideFacesCmd(brepExec);

                cmd.Send();
                BrepObject.Invalidate(ValidationTypes.All);
            }
            // Runs even when neither executive exists, so the views are repainted whatever
            // happened above.
            Global.RepaintAllViews();
        }

        #endregion

    }
}
