/*
 * Static CanExecute handlers decide whether SubD, mesh and geometry modeling commands are enabled,
 * based on shared static editing state (SubdObject, SubdExecutive, MeshObject, GeomObject,
 * AbsExecutive) and on the current selection. Each handler first clears Handled and CanExecute on
 * the routed event args. It returns early on the first failing condition and sets both flags to
 * true together only when its test passes. Selection tests cast CurrentSelection to one selection
 * type, so a selection of another kind fails the cast and leaves the command disabled. Composite
 * handlers call simpler handlers in sequence on the same event args, and each callee clears the
 * flags before it tests.
 */
using Avalonia.Controls;
using System.Windows;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Helper class used to implement all of the commands of the SubD and level of detail commands.
/// </summary>
public partial class UISubDModelingCommands
{
    /// <summary>
    /// Attribute type identifier passed to FindAttribute in the constraint checks; each lookup is
    /// cast to BrepConstraintAttribute, so anything else found under this id counts as absent.
    /// </summary>
    const int BrepConstraintAttributeType = 325;

    #region SubD

    /// <summary>
    /// Enabled only in SubD selection mode with a non-empty selection, and only when
    /// GetAllBrepConstraints returns a non-null array with at least one entry; a null array is
    /// treated like an empty one.
    /// </summary>
    public static void CanExecuteSelectedHasReferenceCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        // Clearing both flags first means any early return below leaves the command disabled and
        // unhandled, so routing can continue to other handlers.
        e.Handled = false;
        e.CanExecute = false;

        if (!InSubDSelectionMode())
            return;

        if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            return;

        // The constraints are gathered through SubdExecutive as a whole rather than read from
        // individual selected elements.
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute> attributes = SubdExecutive.GetAllBrepConstraints();
        if (attributes != null && attributes.Size > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }

    /// <summary>
    /// Enabled when the SubD object's executive already holds a constraint brep, whatever is
    /// selected.
    /// </summary>
    public static void CanExecuteHasBrepReferenceCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InSubDSelectionMode())
            return;

        if (SubdObject == null || SubdExecutive == null)
            return;

        if (SubdObject.SubDExec.ConstraintBrep != null)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }




    /// <summary>
    /// Enabled only when the selected faces contain at least one lamina edge and no lamina edge has
    /// an endpoint on a symmetry plane.
    /// </summary>
    public static void CanExecuteSelectedSubDFaceCommandWithLaminasNotOnSymmetry(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        // using tools allow faces/edges with laminas to just mean that the face can get a symmetry plane.
        bool finePossibleFacesWithLamina = false;

        if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            return;

        // The as cast yields null for vertex or edge selections, so only a face selection reaches
        // the edge walk.
        Teltazo.SubCommands.PolyFaceSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyFaceSelection;
        if (selSet != null && selSet.GetSelectionCount() > 0)
        {
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace> faces = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace>();
            faces = selSet.GetSelectedFaces();
            // Example: two faces whose eight edges include one lamina edge with neither endpoint
            // on a symmetry plane raise the flag and enable; if that edge's end vertex lay on a
            // plane, the handler would return disabled at once, without looking at the edges still
            // unvisited.
            foreach (Teltazo.SolidsSharp.Polygon.IwPolyFace face in faces)
            {
                Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> edges =
                    new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
                edges = face.GetPolyEdges();
                foreach (Teltazo.SolidsSharp.Polygon.IwPolyEdge edge in edges)
                {
                    if (edge.IsLamina())
                    {
                        finePossibleFacesWithLamina = true;
                        // Returning here keeps CanExecute false even if other lamina edges would
                        // pass, so one lamina edge touching a symmetry plane disables the whole
                        // selection.
                        if (edge.StartVertex.IsOnAnySymmetryPlane || edge.EndVertex.IsOnAnySymmetryPlane)
                            return; // if no return, then this is fine!  a lamina without a symmetry face.
                    }
                }
            }
        }
        // A selection with no lamina edges at all leaves the flag false, so the command stays
        // disabled.
        if (finePossibleFacesWithLamina)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }


    /// <summary>
    /// Uses the wider InAnySubDSelectionMode test and needs two or more selected faces; a single
    /// face gives a count of 1 and fails.
    /// </summary>
    public static void CanExecuteSelectedSubDFace2PlusCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InAnySubDSelectionMode())
            return;

        if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            return;

        Teltazo.SubCommands.PolyFaceSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyFaceSelection;
        if (selSet != null && selSet.GetSelectionCount() > 1)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }


    /// <summary>
    /// Depends only on the control mesh having at least one face, not on what is selected.
    /// </summary>
    public static void CanExecuteSubDFaceCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InSubDSelectionMode())
            return;

        if (SubdObject == null || SubdExecutive == null)
            return;

        if (SubdExecutive.ControlMesh.GetFirstPolyFace() != null)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }


    /// <summary>
    /// Disabled only when reference geometry exists and the object is in reference-mesh mode;
    /// without reference geometry the mode flag is not consulted.
    /// </summary>
    public static void CanExecuteSubDCommandButNotRetopoCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InSubDSelectionMode())
            return;

        if (SubdObject == null || SubdExecutive == null)
            return;

        if (SubdObject.ReferenceGeometry == null || !SubdObject.inRefMeshMode)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }


    /// <summary>
    /// Enabled whenever a mesh object is present; no selection or mode check is made.
    /// </summary>
    public static void CanExecuteMeshCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (MeshObject == null)
            return;
        e.Handled = true;
        e.CanExecute = true;
    }


    /// <summary>
    /// The checks run in order: the command mode must be the sub-object selection mode, the control
    /// mesh must have at least one face, and reference geometry must exist.
    /// </summary>
    public static void CanExecuteRetopoCommandWithSubDGeometry(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (SubdObject == null || SubdExecutive == null)
            return;

        if (!(SubdObject.CommandModeManager.CurrentCommandMode is Teltazo.VPGATopLevelObjects.VPGASubObjectSelectionCmdMode))
            return;
        // A control mesh with zero faces disables the command even when reference geometry is
        // present.
        if (SubdObject.SubDExec.ControlMesh.GetPolyFaces().Size == 0)
            return;
        if (SubdObject.ReferenceGeometry != null)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }


    /// <summary>
    /// Two paths enable the command after the same mode and non-empty mesh checks: a constraint
    /// brep object together with a vertex brep constraint reported by HasVertexBrepConstraint, or
    /// else any reference geometry.
    /// </summary>
    public static void CanExecuteBakeTweakToLevelOfDetailCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (SubdObject == null || SubdExecutive == null)
            return;

        if (!(SubdObject.CommandModeManager.CurrentCommandMode is Teltazo.VPGATopLevelObjects.VPGASubObjectSelectionCmdMode))
            return;
        if (SubdObject.SubDExec.ControlMesh.GetPolyFaces().Size == 0)
            return;
        if (SubdObject.ConstraintBrepObject != null && Teltazo.SubCommands.SubDExecutive.HasVertexBrepConstraint(SubdObject.SubDExec.ControlMesh))
        {
            e.Handled = true;
            e.CanExecute = true;
            return;
        }
        else if (SubdObject.ReferenceGeometry != null)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }


    /// <summary>
    /// Needs an edge selection of exactly two edges and SubD selection mode; one edge or three
    /// edges leave the command disabled.
    /// </summary>
    public static void CanExecuteOneSelectedSubDEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            return;

        Teltazo.SubCommands.PolyEdgeSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        if (selSet != null && selSet.GetSelectionCount() > 0 && selSet.GetSelectionCount() == 2)
        {
            // The selection mode is checked only after the edge count matches, unlike most
            // handlers here, which check it first.
            if (InSubDSelectionMode())
            {
                e.Handled = true;
                e.CanExecute = true;
                return;
            }
        }
    }

    /// <summary>
    /// The rule depends on which command is queried: SubDInsertLoopsCommand needs three or more
    /// edges and SubD selection mode, while any other command routed here is enabled by one or more
    /// selected edges without a mode check.
    /// </summary>
    public static void CanExecuteSelectedSubDEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            return;

        Teltazo.SubCommands.PolyEdgeSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        if (selSet != null && selSet.GetSelectionCount() > 0)
        {
            // Reference comparison of e.Command with the static SubDInsertLoopsCommand picks the
            // stricter rule for that one command.
            if (e.Command == SubDInsertLoopsCommand)
            {
                // Greater than two means a selection of three edges or more; two edges fail here
                // and the handler ends disabled.
                if (selSet.GetSelectionCount() > 2 && InSubDSelectionMode())
                {
                    e.Handled = true;
                    e.CanExecute = true;
                    return;
                }
            }
            else
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
    }


    /// <summary>
    /// Same lamina rule as the face variant, applied to the selected edges themselves rather than
    /// to edges gathered from faces.
    /// </summary>
    public static void CanExecuteSelectedSubDEdgeCommandWithLaminasNotOnSymmetry(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        // using tools allow faces/edges with laminas to just mean that the face can get a symmetry plane.
        bool finePossibleFacesWithLamina = false;

        if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            return;

        Teltazo.SubCommands.PolyEdgeSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        if (selSet != null && selSet.GetSelectionCount() > 0)
        {
            // GetSelectedEdges(false) supplies the edges; the walk stops with the command disabled
            // at the first lamina edge that touches a symmetry plane.
            foreach (Teltazo.SolidsSharp.Polygon.IwPolyEdge edge in selSet.GetSelectedEdges(false))
            {
                if (edge.IsLamina())
                {
                    finePossibleFacesWithLamina = true;
                    if (edge.StartVertex.IsOnAnySymmetryPlane || edge.EndVertex.IsOnAnySymmetryPlane)
                        return; // if no return, then this is fine!  a lamina without a symmetry face.
                }
            }
        }
        if (finePossibleFacesWithLamina)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }



    public static void CanExecuteSelectedSubDEdge2PlusCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            return;

        Teltazo.SubCommands.PolyEdgeSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        // Greater than two means three or more selected edges; a count of 2 fails and the command
        // stays disabled.
        if (selSet != null && selSet.GetSelectionCount() > 2)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }


    /// <summary>
    /// Enabled when the control mesh has any face, or, when it has none, at least one wire edge; no
    /// selection or mode check is made.
    /// </summary>
    public static void CanExecuteSubDEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (SubdObject == null || SubdExecutive == null)
            return;
        // Wire edges are gathered only for a mesh without faces, so a mesh that has faces skips
        // the extra query.
        if (SubdExecutive.ControlMesh.GetFirstPolyFace() == null)
        {
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> wireEdges =
                new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
            SubdExecutive.ControlMesh.GetWirePolyEdges(wireEdges);
            if (wireEdges.Size == 0)
                return;
        }
        e.Handled = true;
        e.CanExecute = true;
    }


    /// <summary>
    /// Enabled in SubD selection mode by one or more selected vertices.
    /// </summary>
    public static void CanExecuteSelectedSubDVertexCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InSubDSelectionMode())
            return;

        Teltazo.SubCommands.PolyVertexSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyVertexSelection;
        if (selSet != null && selSet.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }


    /// <summary>
    /// Two independent tests on the same selection: a vertex selection or an edge selection with at
    /// least one member enables the command, while a face selection fails both casts.
    /// </summary>
    public static void CanExecuteSelectedSubDVertexOrEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InSubDSelectionMode())
            return;

        Teltazo.SubCommands.PolyVertexSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyVertexSelection;
        if (selSet != null && selSet.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }



        Teltazo.SubCommands.PolyEdgeSelection edgeSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        if (edgeSet != null && edgeSet.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }



    /// <summary>
    /// A vertex selection or a face selection with at least one member enables the command; an edge
    /// selection fails both casts.
    /// </summary>
    public static void CanExecuteSelectedSubDVertexOrFaceCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InSubDSelectionMode())
            return;

        Teltazo.SubCommands.PolyVertexSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyVertexSelection;
        if (selSet != null && selSet.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }


        Teltazo.SubCommands.PolyFaceSelection faceSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyFaceSelection;
        if (faceSet != null && faceSet.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }

    #endregion

    #region Geometry

    /// <summary>
    /// Reads the generic AbsExecutive selection rather than the SubD executive, and accepts either
    /// a polygon edge selection or an EdgeSelection with at least one member.
    /// </summary>
    public static void CanExecuteSelectedGeomEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (GeomObject == null || GeomObject == null)
            return;

        Teltazo.SubCommands.PolyEdgeSelection selSet = AbsExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        if (selSet != null && selSet.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }


        Teltazo.SubCommands.EdgeSelection selSetEdge = AbsExecutive.CurrentSelection as Teltazo.SubCommands.EdgeSelection;
        if (selSetEdge != null && selSetEdge.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }

    /// <summary>
    /// Reads the AbsExecutive selection and accepts either a polygon face selection or a
    /// FaceSelection with at least one member.
    /// </summary>
    public static void CanExecuteSelectedGeomFaceCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (GeomObject == null || GeomObject == null)
            return;

        Teltazo.SubCommands.PolyFaceSelection selSet = AbsExecutive.CurrentSelection as Teltazo.SubCommands.PolyFaceSelection;
        if (selSet != null && selSet.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }


        Teltazo.SubCommands.FaceSelection selSetFace = AbsExecutive.CurrentSelection as Teltazo.SubCommands.FaceSelection;
        if (selSetFace != null && selSetFace.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }


    #endregion

    #region SubD and Geom

    /// <summary>
    /// CanExecute is enabled when the Modeler.Library.Display.Modeling.SubD execute object reports
    /// that a
    /// PolyVertexSelection is active and that
    /// the selection counts:
    /// vertices: set has at least 3 selected vertices
    /// edges: set has at least 3 edge
    /// </summary>
    /// <remarks>added</remarks>

    public static void CanExecuteSelectedSubDVertex3PlusOrEdge2PlusCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InAnySubDSelectionMode())
            return;

        Teltazo.SubCommands.PolyVertexSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyVertexSelection;
        // Greater than two means three vertices or more; a two-vertex selection leaves the command
        // disabled.
        if (selSet != null && selSet.GetSelectionCount() > 2)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        Teltazo.SubCommands.PolyEdgeSelection edgeSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        // Edges use the same threshold, three or more, and either test alone is enough to enable.
        if (edgeSet != null && edgeSet.GetSelectionCount() > 2)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }


    /// <summary>
    /// Lower thresholds than the handler above: two or more selected vertices, or any edge
    /// selection with at least one edge.
    /// </summary>
    public static void CanExecuteSelectedSubDVertex2PlusOrEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InAnySubDSelectionMode())
            return;

        Teltazo.SubCommands.PolyVertexSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyVertexSelection;
        if (selSet != null && selSet.GetSelectionCount() > 1)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        Teltazo.SubCommands.PolyEdgeSelection edgeSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        if (edgeSet != null && edgeSet.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }

    /// <summary>
    /// Enabled only for exactly three selected faces, or exactly three or six selected edges; other
    /// counts, such as four or five edges, leave it disabled.
    /// </summary>
    public static void selectPartial_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InAnySubDSelectionMode())
            return;

        Teltazo.SubCommands.PolyFaceSelection polyFaceSelArg = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyFaceSelection;
        if (polyFaceSelArg != null)
        {
            if (polyFaceSelArg.GetSelectionCount() == 3)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }

        Teltazo.SubCommands.PolyEdgeSelection polyEdgeSelArg = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        if (polyEdgeSelArg != null)
        {
            if (polyEdgeSelArg.GetSelectionCount() == 6 || polyEdgeSelArg.GetSelectionCount() == 3)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
    }


    /// <summary>
    /// A present mesh object enables the command at once, before any SubD check; otherwise it needs
    /// a non-empty vertex selection, the sub-object selection command mode and reference-mesh mode.
    /// </summary>
    public static void CanExecuteRetopoCommandWithVertexSelectoin(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (MeshObject != null)
        {
            e.Handled = true;
            e.CanExecute = true;
            return;
        }

        if (SubdObject == null || SubdExecutive == null)
            return;

        // The selection is read through SubdObject.SubDExec rather than through SubdExecutive.
        Teltazo.SubCommands.PolyVertexSelection selSet = SubdObject.SubDExec.CurrentSelection as Teltazo.SubCommands.PolyVertexSelection;
        if (selSet == null)
            return;
        if (selSet.GetSelectionCount() == 0)
            return;
        if (!(SubdObject.CommandModeManager.CurrentCommandMode is Teltazo.VPGATopLevelObjects.VPGASubObjectSelectionCmdMode))
            return;


        if (SubdObject.inRefMeshMode)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }


    /// <summary>
    /// Accepts any kind of non-empty selection through the AbstractPolySelection base type,
    /// provided the sub-object selection mode is active and a constraint brep exists.
    /// </summary>
    public static void CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelection(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (SubdObject == null || SubdExecutive == null)
            return;

        Teltazo.SubCommands.AbstractPolySelection selSet = SubdObject.SubDExec.CurrentSelection;
        if (selSet == null)
            return;

        if (selSet.GetSelectionCount() == 0)
            return;

        if (!(SubdObject.CommandModeManager.CurrentCommandMode is Teltazo.VPGATopLevelObjects.VPGASubObjectSelectionCmdMode))
            return;
        if (SubdObject.SubDExec.ConstraintBrep != null)
        {
            e.Handled = true;
            e.CanExecute = true;

        }

    }


    /// <summary>
    /// Like the handler above, but it also enables at once when a mesh object is present, and it
    /// needs the constraint brep to contain at least two surfaces.
    /// </summary>
    public static void CanExecuteAddBrepReferenceVertexOrEdgeOrFaceSelectionMutliple(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;
        if (MeshObject != null)
        {
            e.Handled = true;
            e.CanExecute = true;
            return;
        }

        if (SubdObject == null || SubdExecutive == null)
            return;

        Teltazo.SubCommands.AbstractPolySelection selSet = SubdObject.SubDExec.CurrentSelection;
        if (selSet == null)
            return;

        if (selSet.GetSelectionCount() == 0)
            return;

        if (!(SubdObject.CommandModeManager.CurrentCommandMode is Teltazo.VPGATopLevelObjects.VPGASubObjectSelectionCmdMode))
            return;
        if (SubdObject.SubDExec.ConstraintBrep == null)
            return;

        // Surfaces are collected into a fresh array, so Size counts only this brep's surfaces; a
        // brep with one surface gives nSurfaces of 1 and stays disabled.
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Surface.IwSurface> surfaces = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Surface.IwSurface>();
        SubdObject.SubDExec.ConstraintBrep.GetSurfaces(surfaces);
        int nSurfaces = surfaces.Size;

        if (SubdObject.SubDExec.ConstraintBrep != null && nSurfaces >= 2)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }


    /// <summary>
    /// CanExecute is enabled when the Modeler.Library.Display.Modeling.SubD execute object reports
    /// that a
    /// PolyVertexSelection is active and that
    /// the selection contains two vertices.
    /// </summary>
    /// <remarks>added</remarks>

    public static void CanExecuteSelectedSubDVertex2OrEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        // Besides the two-vertex case, any edge selection with at least one edge also enables;
        // three selected vertices fail the equality test.
        e.Handled = false;
        e.CanExecute = false;

        if (!InAnySubDSelectionMode())
            return;

        Teltazo.SubCommands.PolyVertexSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyVertexSelection;
        if (selSet != null && selSet.GetSelectionCount() == 2)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

        Teltazo.SubCommands.PolyEdgeSelection selSetEdge = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        if (selSetEdge != null && selSetEdge.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }


    /// <summary>
    /// Determines if a vertex command can be executed.
    /// </summary>
    /// <remarks>added</remarks>
    public static void CanExecuteSubDVertexCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        // Same face-or-wire-edge test as CanExecuteSubDEdgeCommand, but gated by SubD selection
        // mode instead of by null checks on SubdObject and SubdExecutive.
        e.Handled = false;
        e.CanExecute = false;

        if (!InSubDSelectionMode())
            return;

        if (SubdExecutive.ControlMesh.GetFirstPolyFace() == null)
        {
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> wireEdges =
                new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
            SubdExecutive.ControlMesh.GetWirePolyEdges(wireEdges);
            if (wireEdges.Size == 0)
                return;
        }
        e.Handled = true;
        e.CanExecute = true;
    }


    /// <summary>
    /// Enabled when anything reached from the selection carries a BrepConstraintAttribute under
    /// BrepConstraintAttributeType: for edge selections the edges and their endpoints, for face
    /// selections the faces, their edges and those edges' endpoints.
    /// </summary>
    public static void CanExecuteAnyConstrainedSelectedSubDEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;
        bool finePossibleFacesWithLamina = false;

        if (SubdObject == null || SubdExecutive == null || !SubdExecutive.HasAnySelection)
            return;

        Teltazo.SubCommands.PolyEdgeSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        if (selSet != null && selSet.GetSelectionCount() > 0)
        {
            foreach (Teltazo.SolidsSharp.Polygon.IwPolyEdge edge in selSet.GetSelectedEdges(false))
            {
                // The flag is only ever raised, never cleared, so one constrained element among
                // many is enough to enable.
                if (edge.FindAttribute(BrepConstraintAttributeType) as Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute != null)
                    finePossibleFacesWithLamina = true;

                if (edge.StartVertex.FindAttribute(BrepConstraintAttributeType) as Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute != null)
                    finePossibleFacesWithLamina = true;

                if (edge.EndVertex.FindAttribute(BrepConstraintAttributeType) as Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute != null)
                    finePossibleFacesWithLamina = true;

            }
        }

        Teltazo.SubCommands.PolyFaceSelection selSetFace = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyFaceSelection;
        if (selSetFace != null && selSetFace.GetSelectionCount() > 0)
        {
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace> faces = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace>();
            faces = selSetFace.GetSelectedFaces();
            // A single edge array is allocated before the loop and handed to GetPolyEdges for each
            // face in turn.
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> edges =
                    new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
            foreach (Teltazo.SolidsSharp.Polygon.IwPolyFace face in faces)
            {
                if (face.FindAttribute(BrepConstraintAttributeType) as Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute != null)
                    finePossibleFacesWithLamina = true;
                face.GetPolyEdges(edges);
                foreach (Teltazo.SolidsSharp.Polygon.IwPolyEdge edge in edges)
                {
                    if (edge.FindAttribute(BrepConstraintAttributeType) as Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute != null)
                        finePossibleFacesWithLamina = true;

                    if (edge.StartVertex.FindAttribute(BrepConstraintAttributeType) as Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute != null)
                        finePossibleFacesWithLamina = true;

                    if (edge.EndVertex.FindAttribute(BrepConstraintAttributeType) as Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute != null)
                        finePossibleFacesWithLamina = true;
                }
            }
        }
        if (finePossibleFacesWithLamina)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }


    /// <summary>
    /// Runs the edge test first on the same event args; if it enables, the face test is skipped,
    /// otherwise CanExecuteSelectedSubDFaceCommand is given the args to decide.
    /// </summary>
    public static void CanExecuteSelectedSubDEdgeOrFaceCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;
        if (!InSubDSelectionMode())
            return;

        CanExecuteSelectedSubDEdgeCommand(sender, e);
        if (e.CanExecute)
            return;

        CanExecuteSelectedSubDFaceCommand(sender, e);

    }

    /// <summary>
    /// Tries the edge lamina rule first, then the face lamina rule; each callee clears the flags at
    /// its start, so the face check begins from a disabled state.
    /// </summary>
    public static void CanExecuteSelectedSubDEdgeOrFaceCommandWithLaminasNotOnSymmetry(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;
        if (!InSubDSelectionMode())
            return;

        CanExecuteSelectedSubDEdgeCommandWithLaminasNotOnSymmetry(sender, e);
        if (e.CanExecute)
            return;

        CanExecuteSelectedSubDFaceCommandWithLaminasNotOnSymmetry(sender, e);

    }

    /// <summary>
    /// Edge count comes from GetSelectedEdges(true).Size rather than GetSelectionCount, and two or
    /// more edges suffice; failing that, two or more selected faces enable.
    /// </summary>
    public static void CanExecuteSelectedSubDEdge2PlusOrFace2PlusCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;


        if (!InAnySubDSelectionMode())
            return;

        Teltazo.SubCommands.PolyEdgeSelection selSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyEdgeSelection;
        if (selSet != null)
        {
            if (selSet.GetSelectedEdges(true).Size > 1)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
        // Returning here keeps a successful edge test from being looked at again by the face cast.
        if (e.CanExecute == true)
            return;
        Teltazo.SubCommands.PolyFaceSelection faceSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyFaceSelection;
        if (faceSet != null && faceSet.GetSelectionCount() > 1)
        {
            e.Handled = true;
            e.CanExecute = true;
        }
    }


    /// <summary>
    /// Needs exactly two selected faces and GetEdgesBetweenSelectedFaces returning exactly two
    /// edges; a pair with one edge between them stays disabled.
    /// </summary>
    public static void CanExecuteSelectedSubDFace2SharedEdgeCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InAnySubDSelectionMode())
            return;

        Teltazo.SubCommands.PolyFaceSelection faceSet = SubdExecutive.CurrentSelection as Teltazo.SubCommands.PolyFaceSelection;
        if (faceSet != null && faceSet.GetSelectionCount() == 2)
        {
            if (faceSet.GetEdgesBetweenSelectedFaces().Size == 2)
            {
                e.Handled = true;
                e.CanExecute = true;
            }
        }
    }

    /// <summary>
    /// After the null checks, falls back from CanExecuteSubDEdgeCommand to
    /// CanExecuteSubDFaceCommand, which adds a SubD selection mode requirement; both callees clear
    /// the flags first.
    /// </summary>
    public static void CanExecuteSubDEdgeOrFaceCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (SubdObject == null || SubdExecutive == null)
            return;

        CanExecuteSubDEdgeCommand(sender, e);
        if (e.CanExecute)
            return;

        CanExecuteSubDFaceCommand(sender, e);


    }

    /// <summary>
    /// Uses the executive's overall selection count, so selected vertices, edges and faces all
    /// count alike.
    /// </summary>
    public static void CanExecuteAnySelectedSubDEdgeOrFaceOrVertexCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (!InAnySubDSelectionMode())
            return;

        if (SubdExecutive.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
        }

    }

    /// <summary>
    /// Not tied to SubD state: any current editing object with a non-empty AbsExecutive selection
    /// enables the command.
    /// </summary>
    public static void CanExecuteSelectedSubObjectCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = false;
        e.CanExecute = false;

        if (Teltazo.VPGATopLevelObjects.Global.CurrentEditingObject != null && AbsExecutive != null && AbsExecutive.GetSelectionCount() > 0)
        {
            e.Handled = true;
            e.CanExecute = true;
            return;
        }
    }
    #endregion

}
