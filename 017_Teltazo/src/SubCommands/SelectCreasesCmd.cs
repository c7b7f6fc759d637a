/*
 * Selects sharp edge chains on the SubD control mesh. Manifold edges whose radial angle exceeds
 * CreaseAngle are collected, then grouped into connected chains. Chains with at least
 * MinEdgesInCrease edges become the new edge selection. Undo leaves geometry untouched; it
 * restores the previous selection found on the command stack and reapplies that selection's
 * soft-selection settings.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.selectcreasescmd", 1)]
    public class SelectCreasesCmd : InteractiveSubDCommand
    {
        public SelectCreasesCmd(SubDExecutive executive) : base(executive) { }

        #region Accessors

        /// <summary>
        /// Chains shorter than this are dropped; with the default 3, a connected pair of sharp
        /// edges is not selected.
        /// </summary>
        [Param(Title = "Minimum Edges",
            Default = 3,
            Min = 1,
            Inc = 1,
            ToolTip = "What is the minimum number of connected edges required for a crease")]
        [DialogDefaultable]
        public int MinEdgesInCrease
        {
            get => GetValue<int>(nameof(MinEdgesInCrease));
            set => SetValue(nameof(MinEdgesInCrease), value);
        }

        /// <summary>
        /// Compared strictly against each edge's radial angle in degrees, so an edge at exactly 30
        /// with the default does not qualify.
        /// </summary>
        [AngleParam(AngleUnits.Degrees,
            Title = "Minium Angle",
            Default = 30,
            Min = -360,
            Max = 360,
            Inc = 5,
            ToolTip = "What is the minimum angle between the faces of each edge in the crease")]
        [DialogDefaultable]
        public Angle CreaseAngle
        {
            get => GetValue<Angle>(nameof(CreaseAngle));
            set => SetValue(nameof(CreaseAngle), value);
        }

        #endregion

        #region Properties

        public static string GetCommandName()
        {
            return "Select Creases";
        }

        public static string GetToolTip()
        {
            return "Selects crease edges that meet angle criteria. [SubD command: no selection required]";
        }

        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_PartialLoop_24.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_PartialLoop_24.png");
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return GetURI32Resource();
        }

        #endregion

        #region Public Methods

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            var controlMesh = SubDExec.ControlMesh;
            // Holds each qualifying edge and its radial counterpart, so the same crease is not
            // added again when the counterpart is visited.
            var lookedAt = new HashSet<IwPolyEdge>();
            var nonConnectedSelections = new IwTArray<IwPolyEdge>();
            foreach (var edge in controlMesh.GetPolyEdges())
            {
                // Only manifold edges are tested for a crease angle.
                if (!edge.IsManifold())
                {
                    continue;
                }

                if (lookedAt.Contains(edge))
                {
                    continue;
                }

                double angle = edge.GetRadialAngleInDegrees();
                // Only qualifying edges enter lookedAt; edges below the threshold are never
                // recorded there.
                if (angle > CreaseAngle.InDegrees())
                {
                    lookedAt.Add(edge);
                    lookedAt.Add(edge.Radial);
                    nonConnectedSelections.Add(edge);
                }
            }

            var groups = new IwTGroups<IwPolyEdge>();
            // Connected edges end up in the same group, and each group is then read into the
            // reused work array.
            IwPolyModelerFunctions.GroupEdgesIfConnected(nonConnectedSelections, groups);
            var ids = new IwTArray<int>();
            var workArray = new IwTArray<IwPolyEdge>();
            for (int i = 0; i < groups.Size; i++)
            {
                groups.GetObjectsInGroup(i, workArray);
                if (workArray.Size >= MinEdgesInCrease)
                {
                    foreach (var edge in workArray)
                    {
                        ids.Add(edge.UniqueId);
                    }
                }
            }

            // When no chain qualifies, the current selection is left as it was, though the result
            // still reports a selection change.
            if (ids.Size > 0)
            {
                var edgeSel = new PolyEdgeSelection(SubDExec);
                // Sizing the array exactly to its count means DataArray holds just the collected
                // ids.
                ids.SetSizeExact(ids.Size);
                edgeSel.AddIDArray(ids.DataArray);
                SubDExec.CurrentSelection = edgeSel;
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.SelectionChange);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Events stay suspended while the selection and soft-selection state are swapped, and
            // resume only after all of it is set.
            AbsExec.EventsSuspended = true;
            var oneBack = AbsExec.CommandStack.FindPreviousSelection(change);
            AbsExec.CurrentSelection = oneBack;
            // If the stack yields no earlier selection, the current selection becomes null and the
            // soft-selection settings keep their values.
            if (AbsExec.CurrentSelection != null)
            {
                AbsExec.SoftSelectionRings = AbsExec.CurrentSelection.SoftSelectionRings;
                AbsExec.SoftSelectionEnabled = AbsExec.CurrentSelection.SoftSelectionEnabled;
                if (AbsExec.CurrentSelection.SoftSelectionEnabled)
                {
                    // The soft-select helper is created on demand. Its ring count then comes from
                    // the restored selection, and that selection's vertex weights are recomputed.
                    if (AbsExec.SoftSel == null)
                    {
                        AbsExec.SoftSel = new IwSoftSelect();
                    }

                    AbsExec.SoftSel.ExpansionFactor = AbsExec.CurrentSelection.SoftSelectionRings;
                    AbsExec.CurrentSelection.ComputeVertexWeights(AbsExec.SoftSel);
                }
            }

            AbsExec.EventsSuspended = false;
            return GeomOperationTypes.SelectionChange;
        }

        public override string GetName()
        {
            return "Select Creases";
        }
        #endregion

    }
}
