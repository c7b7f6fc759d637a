/*
 * Wraps a subdivision object and exposes its view manager, command mode manager and command stack
 * as read-only properties. The two click handlers and InitializeComponent are empty.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Summary description for FeatureRegistryForm.
    /// </summary>
    public class FeatureRegistryForm
    {
        private System.ComponentModel.IContainer components;

        #region BaseClass Implementation

        private VPGASubDObject SubDObject { get; set; }
        /// <summary>
        /// These properties read through SubDObject on every access, so they reflect its current
        /// managers and throw if it is null.
        /// </summary>
        private SubDModelViewManager SubdManager { get { return SubDObject.SubDModelViewManager; } }
        private CommandModeManager CommandModeManager { get { return SubDObject.CommandModeManager; } }
        private CommandStack Stack { get { return SubDObject.SubDExec.CommandStack; } }

        #endregion

        public FeatureRegistryForm(VPGASubDObject subdObj) : base()
        {
            InitializeComponent();
            this.SubDObject = subdObj;

        }

        private void createButton_Click(object sender, EventArgs e)
        {

        }

        private void editButton_Click(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Releases the component container only when disposing is true and a container exists.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
        }
        private void InitializeComponent()
        {
        }
    }
}
