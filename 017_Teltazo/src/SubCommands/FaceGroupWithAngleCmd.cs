/*
 * Builds a face selection by flood fill: starting from the last group's start faces, it spreads
 * across adjacent faces whose normals lie within Angle degrees of that group's normal. It then
 * merges every group in list order, with add groups adding face ids and subtract groups removing
 * them, to get one ordered id list. ExecuteInternal passes those ids to a new
 * IwFaceGroupWithAnglePMO, runs it on the control mesh and makes the ids the current selection.
 * UndoInternal asks the same PMO to undo. Only subtract and normal persist per group, and Dispose
 * cleans every group's face arrays and the PMO.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Dynamic;
using System.Linq;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Each execute refills only the last group in selGroups; earlier groups contribute whatever
    /// selectedFaces they already hold.
    /// </summary>
    [Serializable]
    [PersistedContract(id: "psiw.subcommands.facegroupwithanglecmd", version: 1)]
    public class FaceGroupWithAngleCmd : AbstractSubObjectCommand
    {
        /// <summary>
        /// One add or subtract group. Only subtract and normal are persisted; the face arrays are
        /// NonSerialized and are empty after load.
        /// </summary>
        [Serializable]
        [PersistedValueContract(id: "psiw.subcommands.facegroupwithanglecmd.selectiongroup", version: 1)]
        public class SelectionGroup : IPersistedDatabaseValue
        {
            /// <summary>
            /// When true, this group's faces are removed from the ids gathered from earlier groups;
            /// a later add group can put them back.
            /// </summary>
            public bool subtract = false;
            /// <summary>
            /// Reference direction for the flood fill: every candidate face's normal is measured
            /// against this vector, in degrees.
            /// </summary>
            public IwVector3d normal = new IwVector3d(0, 0, 0);

            /// <summary>
            /// Seed faces for the flood fill; empty after load, so a loaded last group seeds
            /// nothing.
            /// </summary>
            [NonSerialized]
            public IwTArray<IwPolyFace> startFace = new IwTArray<IwPolyFace>();

            /// <summary>
            /// Result of the last flood fill for this group, read when all groups are merged into
            /// the final id list.
            /// </summary>
            [NonSerialized]
            public IwTArray<IwPolyFace> selectedFaces = new IwTArray<IwPolyFace>();

            /// <summary>
            /// A group read from a document: subtract and normal follow, the face arrays stay
            /// empty.
            /// </summary>
            public SelectionGroup()
            {
            }

            /// <summary>
            /// startFace holds the caller's array itself, not a copy, while selectedFaces gets its
            /// own array with the same faces.
            /// </summary>
            public SelectionGroup(IwVector3d startingNormal, IwTArray<IwPolyFace> startingFaces, bool isSubtract = false)
            {
                startFace = startingFaces;
                normal = startingNormal;
                selectedFaces = new IwTArray<IwPolyFace>();
                foreach (IwPolyFace face in startingFaces)
                {
                    selectedFaces.Add(face);
                }

                subtract = isSubtract;
            }

            /// <summary>
            /// The single seed face goes into the field-initialised startFace array and also starts
            /// selectedFaces.
            /// </summary>
            public SelectionGroup(IwVector3d startingNormal, IwPolyFace startingFace, bool isSubtract = false)
            {
                startFace.Add(startingFace);
                normal = startingNormal;
                selectedFaces = new IwTArray<IwPolyFace>();
                selectedFaces.Add(startingFace);
                subtract = isSubtract;
            }

            /// <summary>
            /// Writes subtract, then normal; ReadSchemaValue must read them back in this same
            /// order.
            /// </summary>
            void IPersistedDatabaseValue.WriteSchemaValue(IwDatabaseIO db)
            {
                db.WriteBoolean(subtract);
                db.WriteIwVector3d(normal);
            }

            void IPersistedDatabaseValue.ReadSchemaValue(IwDatabaseIO db)
            {
                db.ReadBoolean(out subtract);
                db.ReadIwVector3d(out normal);
            }

            /// <summary>
            /// Disposes both face arrays; the command's Dispose calls this for every group.
            /// </summary>
            public void Clean()
            {
                if (startFace != null)
                {
                    startFace.Dispose();
                }
                if (selectedFaces != null)
                {
                    selectedFaces.Dispose();
                }
            }
        }

        [PersistedEnum("psiw.subcommands.facegroupwithanglecmd.selectionmode")]
        public enum SelectionMode
        {
            Default = 0,
            Add = 1,
            Subtract = 2
        };

        /// <summary>
        /// Order matters: groups are merged first to last, so a subtract group only removes ids
        /// that earlier add groups put in.
        /// </summary>
        [PersistedField(1)]
        public IwTArray<SelectionGroup> selGroups = new IwTArray<SelectionGroup>();

        /// <summary>
        /// Replaced by a new PMO on each execute that gets past the empty-group check; UndoInternal
        /// uses whichever PMO was created last.
        /// </summary>
        [PersistedField(2)]
        public IwFaceGroupWithAnglePMO? fPmo;

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return GetURI32Resource();
        }

        [field: PersistedField(3)]
        public SelectionMode selMode { get; set; } = FaceGroupWithAngleCmd.SelectionMode.Default;

        /// <summary>
        /// Tolerance in whole degrees; only an angle strictly greater than Angle rejects a face.
        /// With Angle 10, a face at 10.0 degrees joins and one at 10.5 does not.
        /// </summary>
        [Param(Title = "Angle", Default = 0), DialogDefaultable]
        public int Angle
        {
            get => GetValue<int>("Angle");
            set => SetValue("Angle", value);
        }

        public static string GetCommandName()
        {
            return "Angular Grouping";
        }


        public static string GetToolTip()
        {
            return "Groups faces that have normals within a specified angular tolerance.";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/extract_32.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/extract_32.png");
        }
        // Constructors

        public FaceGroupWithAngleCmd(AbstractExecutive executive)
            : base(executive)
        {
            selGroups = new IwTArray<SelectionGroup>();
        }

        // Protected methods

        protected override void Dispose(bool disposing)
        {
            // Prevents disposing the PMO and the groups a second time.
            if (IsDisposed == false)
            {
                if (disposing)
                {
                    // Dispose only the managed resources...
                    if (fPmo != null)
                    {
                        fPmo.Dispose();
                    }

                    if (selGroups != null)
                    {
                        foreach (SelectionGroup group in selGroups)
                        {
                            group.Clean();
                        }
                        selGroups.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (selMode == SelectionMode.Default)
            {
                SubDExec.CurrentSelection.Clear();
            }

            // Visited set for the flood fill; because no face is queued twice, the loop ends on
            // closed meshes.
            HashSet<IwPolyFace> finalSelectedFaces = new HashSet<IwPolyFace>();
            PolyFaceSelection polySel = SubDExec.CurrentSelection as PolyFaceSelection;
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            faces = polySel.GetSelectedFaces();
            IwTArray<IwPolyFace> addedFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> selectedFaces = new IwTArray<IwPolyFace>();
            IwVector3d normal = new IwVector3d(0.0, 0.0, 0.0);

            // With no groups nothing runs, and fPmo keeps its previous value, if any.
            if (selGroups.Size == 0)
            {
                return GeomCommandExecutionResult.NoChange;
            }

            SelectionGroup lastGroup = selGroups.LastElement;
            IwTArray<IwPolyFace> facesToCheck = lastGroup.startFace;
            // Clears the earlier result so a re-execute does not pile faces on top of it.
            lastGroup.selectedFaces.ReSet();
            normal = lastGroup.normal;
            foreach (IwPolyFace face in facesToCheck)
            {
                selectedFaces.Add(face);
                finalSelectedFaces.Add(face);
                lastGroup.selectedFaces.Add(face);
            }

            //Perform Flood Fill
            IwTArray<IwPolyFace> potentialFaces = new IwTArray<IwPolyFace>();
            // Works as a depth-first stack (LastElement/RemoveLast). Each neighbour is compared
            // with the group normal, not with its neighbour, so the region cannot drift. With
            // normal (0,0,1) and Angle 15, a face tilted 10 degrees joins, but its neighbour
            // tilted 20 degrees is rejected even though it differs from that face by only 10
            // degrees.
            while (selectedFaces.Size > 0)
            {
                 // Without this reset, the previous face's neighbours would be checked again with
                 // the new ones.
                 potentialFaces.ReSet();
                IwPolyFace selFace = selectedFaces.LastElement;
                selectedFaces.RemoveLast();
                selFace.GetAdjacentPolyFaces(false, 0, potentialFaces);
                foreach (IwPolyFace newFace in potentialFaces)
                {
                    if (newFace.GetNormal().AngleBetweenInDegrees(normal) > Angle)
                    {
                        continue;
                    }
                    // Start faces are already in the set, so they are never queued a second time.
                    if (finalSelectedFaces.Contains(newFace))
                    {
                        continue;
                    }
                    selectedFaces.Add(newFace);
                    lastGroup.selectedFaces.Add(newFace);
                    addedFaces.Add(newFace);
                    finalSelectedFaces.Add(newFace);
                }
            }

            // addedIds gives fast membership checks, while finaltagIds keeps insertion order.
            // Example: add {1,2,3}, then subtract {2,5}, then add {2} gives [1,3,2]; the 5 is
            // ignored because it was never added.
            HashSet<int> addedIds = new HashSet<int>();
            IwTArray<int> finaltagIds = new IwTArray<int>();
            for (int g = 0; g < selGroups.Size; g++)
            {
                SelectionGroup group = selGroups[g];
                if (!group.subtract)
                {
                    foreach (IwPolyFace face in group.selectedFaces)
                    {
                        if (!addedIds.Contains(face.UniqueId))
                        {
                            finaltagIds.Add(face.UniqueId);
                            addedIds.Add(face.UniqueId);
                        }
                    }
                }
                else
                {
                    foreach (IwPolyFace face in group.selectedFaces)
                    {
                        if (addedIds.Contains(face.UniqueId))
                        {
                            finaltagIds.RemoveElement(face.UniqueId);
                            addedIds.Remove(face.UniqueId);
                        }
                    }
                }
            }

            // Copies the ids into a plain int array, the form AddIDArray takes.
            int[] idArray = new int[finaltagIds.Size];

            for (int idx = 0; idx < finaltagIds.Size; idx++) {
                idArray[idx] = finaltagIds[idx];
            }

            PolyFaceSelection finalSel = new PolyFaceSelection(SubDExec);
            finalSel.AddIDArray(idArray);

            // The selection is cleared before the PMO runs on the mesh, and the same ids are
            // restored right after execution.
            SubDExec.CurrentSelection.Clear();
            fPmo = new IwFaceGroupWithAnglePMO(SubDExec, finalSel);

            // Execute Command
            fPmo.ExecuteCommand(SubDExec.ControlMesh);
            SubDExec.CurrentSelection.AddIDArray(idArray);
            return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD);
        }


        /// <summary>
        /// If execute returned before creating a PMO, and none exists from an earlier run, undo
        /// changes no geometry but still reports the selection and geometry flags.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (fPmo != null)
            {
                fPmo.Undo(SubDExec.ControlMesh);
            }
            return GeomOperationTypes.SelectionChange | GeomOperationTypes.ControlAndSubD | GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return "Face Group With Angle";
        }
    }
}
