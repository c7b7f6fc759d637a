/*
 * Applies or clears a SubD crease attribute on whatever the executive currently has selected.
 * Selected edges are used directly, a face selection contributes its boundary edges together with
 * their radial partners, and selected vertices receive only the crease strength. A style of
 * Invalid or a crease strength of zero turns the operation into removal. Whichever PMO runs is
 * kept in its property so that UndoInternal can reverse it and Dispose can release it. Merging two
 * commands swaps these PMOs instead of running them again.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// The command to set the edge attributes of the selected SubD edges.
    /// </summary>
    [Serializable]
    public class SetEdgeAttributeCmd : SubDCommand
    {
        /// <summary>
        /// EdgeAttribute holds the style, crease strength and cut-out level to apply. It is created
        /// in the constructor and disposed with the command.
        /// </summary>
        public EdgeSubDAttr EdgeAttribute { get; set; }
        /// <summary>
        /// At most one of these four PMOs is created per execution; the others stay null, and
        /// UndoInternal and Dispose skip the null ones.
        /// </summary>
        private IwSetEdgesAttributePMO SetEdgeAttributePMO {get; set;}
        private IwRemoveEdgesAttributePMO RemoveEdgesAttributePMO { get; set; }

        private IwSetVerticesAttributePMO SetVertexAttributePMO { get; set; }
        private IwRemoveVerticesAttributePMO RemoveVertexAttributePMO { get; set; }

        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="executive"></param>
        public SetEdgeAttributeCmd(SubDExecutive executive)
            : base(executive)
        {
            EdgeAttribute = new EdgeSubDAttr();
        }
        #endregion

        /// <summary>
        /// Releases EdgeAttribute and each PMO that was created before handing over to the base
        /// class. The disposed flag keeps a second call from releasing them again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Protect against disposing multiple times (if a subclass call this method, we don't want to dispose twice)
            if (disposed == false)
            {
                // If disposing equals true, dispose all managed
                // resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (EdgeAttribute != null)
                    {
                        EdgeAttribute.Dispose();
                    }
                    if (SetEdgeAttributePMO != null)
                    {
                        SetEdgeAttributePMO.Dispose();
                    }
                    if (RemoveEdgesAttributePMO != null)
                    {
                        RemoveEdgesAttributePMO.Dispose();
                    }
                    if (SetVertexAttributePMO != null)
                    {
                        SetVertexAttributePMO.Dispose();
                    }
                    if (RemoveVertexAttributePMO != null)
                    {
                        RemoveVertexAttributePMO.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }        

        public override AbstractSubObjectCommand Copy()
        {
            // The copy takes the values of EdgeAttribute into its own attribute and, when one
            // exists, a copy of SetEdgeAttributePMO.
            return new SetEdgeAttributeCmd(this.SubDExec)
            {
                EdgeAttribute = { CutOutLevel = this.EdgeAttribute.CutOutLevel, Style = this.EdgeAttribute.Style, CreaseStrength = this.EdgeAttribute.CreaseStrength },
                SetEdgeAttributePMO = this.SetEdgeAttributePMO != null ? new IwSetEdgesAttributePMO(this.SetEdgeAttributePMO) : null,
            };
        }

        #region Execute
        /// <summary>
        /// Execute the command.
        /// </summary>
        /// <returns></returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // allEdges is filled from the first selection type that matches: edges, then faces,
            // then vertices. The vertex branch returns early and never reaches the edge operations
            // below.
            IwTArray<IwPolyEdge> allEdges = null;
            PolyEdgeSelection currentEdgeSelection;
            currentEdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
            if (currentEdgeSelection != null)
            {
                allEdges = currentEdgeSelection.GetSelectedEdges();
            }
            else
            {
                PolyFaceSelection currentFaceSelection;
                currentFaceSelection = SubDExec.CurrentSelection as PolyFaceSelection;
                if (currentFaceSelection != null)
                {
                    allEdges = new IwTArray<IwPolyEdge>();
                    // Each boundary edge and its radial partner are both added, when the partner
                    // exists, so that the attribute lands on both sides of the edge.
                    foreach (IwPolyEdge edge in currentFaceSelection.GetEdgesSurroundingSelection())
                    {
                        allEdges.Add(edge);
                        if (edge.Radial != null)
                        {
                            allEdges.Add(edge.Radial);
                        }
                    }
                }
                else
                {
                    PolyVertexSelection currentVertexSelection;
                    currentVertexSelection = SubDExec.CurrentSelection as PolyVertexSelection;
                    if (currentVertexSelection != null)
                    {
                        IwTArray<IwPolyVertex> allVertices = currentVertexSelection.GetPolyVertices();
                        // The same removal test is used for vertices as for edges: an Invalid
                        // style or a zero strength clears the attribute instead of setting it.
                        if (EdgeAttribute.Style == EdgeSubDStyle.Invalid || EdgeAttribute.CreaseStrength == 0)
                        {
                            RemoveVertexAttributePMO = new IwRemoveVerticesAttributePMO(allVertices, 327);
                            RemoveVertexAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                        }
                        else
                        {
                            // Only CreaseStrength is copied onto the vertex attribute; Style and
                            // CutOutLevel do not apply to vertices.
                            VertexSubDAttr vertexAttr = new VertexSubDAttr();
                            vertexAttr.CreaseStrength = EdgeAttribute.CreaseStrength;
                            SetVertexAttributePMO = new IwSetVerticesAttributePMO(allVertices, vertexAttr);
                            SetVertexAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
                        }
                        return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
                    }
                }
            }

            // For example, Style Crease with CreaseStrength 0 removes the attribute with
            // EdgeAttribute's AttributeId instead of setting it.
            if (EdgeAttribute.Style == EdgeSubDStyle.Invalid || EdgeAttribute.CreaseStrength == 0)
            {
                RemoveEdgesAttributePMO = new IwRemoveEdgesAttributePMO(allEdges, EdgeAttribute.AttributeId);
                RemoveEdgesAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
            }
            else
            {
                SetEdgeAttributePMO = new IwSetEdgesAttributePMO(allEdges, EdgeAttribute);
                SetEdgeAttributePMO.ExecuteCommand(SubDExec.ControlMesh);
            }
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }
        #endregion

        #region Undo

        /// <summary>
        /// Reverses whichever PMOs this command holds, checking each for null. After a merge, these
        /// can include PMOs taken over from the previous command.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {

            if (SetEdgeAttributePMO != null)
            {
                SetEdgeAttributePMO.Undo(this.SubDExec.ControlMesh);
            }
            if (RemoveEdgesAttributePMO != null)
            {
                RemoveEdgesAttributePMO.Undo(this.SubDExec.ControlMesh);
            }
            if (SetVertexAttributePMO != null)
            {
                SetVertexAttributePMO.Undo(this.SubDExec.ControlMesh);
            }
            if (RemoveVertexAttributePMO != null)
            {
                RemoveVertexAttributePMO.Undo(this.SubDExec.ControlMesh);
            }

            // This update kind differs from the ForceFullUpdate returned by ExecuteInternal.
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        #endregion

        #region Properties

        public override bool IsGeometricOnly
        {
            get { return true; }
        }

        #endregion

        #region Merge and canmerge

        /// <summary>
        /// Each check returns false on a mismatch. The checks cover the exact runtime type, the
        /// type's string name, the attribute id, and whether both crease strengths are zero or both
        /// are nonzero, so that a removal never merges with a setting.
        /// </summary>
        public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
        {
            if (previousCmd.GetType() != this.GetType())
            {
                return false;
            }

            if (this.GetType().ToString() != "SetEdgeAttributeCmd")
            {
                return false;
            }

            SetEdgeAttributeCmd setEdgeAttrCmd = previousCmd as SetEdgeAttributeCmd;

            if (this.EdgeAttribute.AttributeId != setEdgeAttrCmd.EdgeAttribute.AttributeId)
            {
                return false;
            }

            if (this.EdgeAttribute.CreaseStrength == 0)
            {
                if (setEdgeAttrCmd.EdgeAttribute.CreaseStrength != 0)
                {
                    return false;
                }

            }
            if (this.EdgeAttribute.CreaseStrength != 0)
            {
                if (setEdgeAttrCmd.EdgeAttribute.CreaseStrength == 0)
                {
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// After the swap, this command holds the previous command's PMOs and the previous command
        /// holds this one's. Each PMO stays owned by exactly one command, so the Dispose of either
        /// command releases only what that command now holds.
        /// </summary>
        public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
        {
            SetEdgeAttributeCmd othersetEdgeAttrCmd = previousCmd as SetEdgeAttributeCmd;
            if (othersetEdgeAttrCmd == null)
            {
                IwAssert.Fails();
            }

            // Swap as an optimization because we dont need to regenerate the control mesh
            IwSetEdgesAttributePMO tmpSetEdgeAttributePMO = this.SetEdgeAttributePMO;
            this.SetEdgeAttributePMO = othersetEdgeAttrCmd.SetEdgeAttributePMO;
            othersetEdgeAttrCmd.SetEdgeAttributePMO = tmpSetEdgeAttributePMO;

            IwRemoveEdgesAttributePMO tmpRemoveEdgesAttributePMO = this.RemoveEdgesAttributePMO;
            this.RemoveEdgesAttributePMO = othersetEdgeAttrCmd.RemoveEdgesAttributePMO;
            othersetEdgeAttrCmd.RemoveEdgesAttributePMO = tmpRemoveEdgesAttributePMO;

            IwSetVerticesAttributePMO tmpSetVertexAttributePMO = this.SetVertexAttributePMO;
            this.SetVertexAttributePMO = othersetEdgeAttrCmd.SetVertexAttributePMO;
            othersetEdgeAttrCmd.SetVertexAttributePMO = tmpSetVertexAttributePMO;

            IwRemoveVerticesAttributePMO tmpRemoveVertexAttributePMO = this.RemoveVertexAttributePMO;
            this.RemoveVertexAttributePMO = othersetEdgeAttrCmd.RemoveVertexAttributePMO;
            othersetEdgeAttrCmd.RemoveVertexAttributePMO = tmpRemoveVertexAttributePMO;
        }

        #endregion

        #region ScriptManager methods

        /// <summary>
        /// Emits script statements that build a new EdgeSubDAttr from this command's values and
        /// assign it to newCommand, between WriteScriptStart and WriteScriptEnd.
        /// </summary>
        public override void WriteScript(ScriptBuilder sb)
        {
            WriteScriptStart(sb);
            sb.AppendLine("EdgeSubDAttr newAttr = new EdgeSubDAttr();");
            sb.AppendFormat("newAttr.CutOutLevel = {0};", this.EdgeAttribute.CutOutLevel);
            // The Style enum is formatted as its member name, so Crease produces "newAttr.Style =
            // EdgeSubDStyle.Crease;".
            sb.AppendFormat("newAttr.Style = EdgeSubDStyle.{0};", this.EdgeAttribute.Style);
            sb.AppendFormat("newAttr.CreaseStrength = {0};", this.EdgeAttribute.CreaseStrength);

            sb.AppendFormat("newCommand.EdgeAttribute = newAttr;");

            WriteScriptEnd(sb);
        }
        #endregion

        public override String GetName()
        {
            return Resources.Strings.CommandLabels.ChangeEdgeAttr;
        }
    }
}
