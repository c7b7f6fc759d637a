/*
 * Sets or clears the SubD face style on the faces in the current face selection. FaceStyle Invalid
 * removes the face attribute through a remove PMO. Any other style builds a FaceSubDAttr with that
 * style and a fixed percentage fillet offset, and applies it through a set PMO. The PMO that ran
 * is stored in a field so that UndoInternal can reverse it and Dispose can release it.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// The command to set the face style of the selected SubD faces.
    /// </summary>
    [Serializable]
    public class SetFacesStyleCmd : SubDCommand
    {
        #region Local variables
        /// <summary>
        /// Only one of these two fields is assigned per execution, depending on FaceStyle;
        /// UndoInternal and Dispose both skip the one that is null.
        /// </summary>
        private IwSetFacesAttributePMO m_setFaceAttribute;
        private IwRemoveFacesAttributePMO m_removeFaceAttrubute;
        #endregion

        #region Parameters
        public FaceSubDStyle FaceStyle { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="executive"></param>
        public SetFacesStyleCmd(SubDExecutive executive)
            : base(executive)
        {
        }
        #endregion

        /// <summary>
        /// Only FaceStyle is carried into the copy; the copy starts without PMOs.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            return new SetFacesStyleCmd(SubDExec)
            {
                FaceStyle = this.FaceStyle,
            };
        }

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
                    if (m_setFaceAttribute != null)
                    {
                        m_setFaceAttribute.Dispose();
                    }
                    if (m_removeFaceAttrubute != null)
                    {
                        m_removeFaceAttrubute.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        #region Execute
        /// <summary>
        /// Execute the command.
        /// </summary>
        /// <returns></returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The selection must be a face selection; any other type fails the NotNull assertion.
            PolyFaceSelection spfSelection = SubDExec.CurrentSelection as PolyFaceSelection;
            IwAssert.NotNull(spfSelection);
            IwTArray<IwPolyFace> selectedFaces = spfSelection.GetSelectedFaces();
            // Invalid means remove rather than set, so for example a FaceStyle of BestFit sets
            // that style, while Invalid clears the faces' attribute.
            if (this.FaceStyle == FaceSubDStyle.Invalid)
            {
                m_removeFaceAttrubute = new IwRemoveFacesAttributePMO(selectedFaces, 323);
                m_removeFaceAttrubute.ExecuteCommand(SubDExec.ControlMesh);
            }
            else
            {
                FaceSubDAttr faceAttribute = new FaceSubDAttr();
                faceAttribute.Style = this.FaceStyle;
                // The fillet offset is fixed here rather than taken from a parameter, and it is
                // read as a percentage because of the magnitude type set below.
                faceAttribute.FilletOffsetDistance = 7.0;
                faceAttribute.FilletMagnitudeType = IwMagnitudeType.Percentage;
                m_setFaceAttribute = new IwSetFacesAttributePMO(selectedFaces, faceAttribute);
                m_setFaceAttribute.ExecuteCommand(SubDExec.ControlMesh);

            }
            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }
        #endregion

        #region Undo
        /// <summary>
        /// Reverses whichever of the two PMOs was created and reports a full update, which matches
        /// the result of ExecuteInternal.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_setFaceAttribute != null)
            {
                m_setFaceAttribute.Undo(this.SubDExec.ControlMesh);
            }
            if (m_removeFaceAttrubute != null)
            {
                m_removeFaceAttrubute.Undo(this.SubDExec.ControlMesh);
            }
            return GeomOperationTypes.All;
        }

        #endregion

        #region Properties

        public override bool IsGeometricOnly
        {
            get { return true; }
        }

        #endregion

        #region ScriptManager methods

        /// <summary>
        /// Only FaceStyle is scripted, written as its enum member name, for example
        /// "newCommand.FaceStyle = FaceSubDStyle.BestFit;".
        /// </summary>
        public override void WriteScript(ScriptBuilder sb)
        {
            WriteScriptStart(sb);
            sb.AppendFormat("newCommand.FaceStyle = FaceSubDStyle.{0};", this.FaceStyle);

            WriteScriptEnd(sb);
        }
       #endregion

        public override String GetName()
        {
            return Resources.Strings.CommandLabels.ChangeFaceAttr;
        }

    }
}
