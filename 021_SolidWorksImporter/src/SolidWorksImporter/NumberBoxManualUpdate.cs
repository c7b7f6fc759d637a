using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using System.Windows.Controls;

namespace SolidWorksImporter
{
    public class NumberBoxManualUpdate : NumericUpDown, IAcceptEnterControl
    {
        bool m_shouldSnapTransformGizmo;

        public NumberBoxManualUpdate()
            : base()
        {
            m_shouldSnapTransformGizmo = true;
            // Validation is turned off so leaving this box does not trigger validation on it.
            this.CausesValidation = false;

            // Each text edit marks this box as the active one, so the document view handler sends
            // input to it.
            TextChanged += ((sender,e) => DocViewHandler.ActiveNumberBox = this);
        }

        public bool ShouldSnapTransformGizmo()
        {
            return m_shouldSnapTransformGizmo;
        }

        public void SetTransformGizmoSnapping(bool shouldSnap)
        {
            m_shouldSnapTransformGizmo = shouldSnap;
        }

        /// <summary>
        /// Method to force forms to back-update controls to app
        /// </summary>        
        public void ForceValueChanged()
        {
            // Assigning Value to itself is meant to push the current number back to the
            // application without the user changing it.
            this.Value = this.Value;
        }

        /// <summary>
        /// Required - The default call to takefocus when control gains focus does not properly work and causes visual glitch
        /// </summary>
        public void NewMouseEvent()
        {
            // Do nothing
        }
    }
}
