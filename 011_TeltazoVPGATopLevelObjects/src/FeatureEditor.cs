/*
 * Declares an editor class whose only behavior is Dispose, which releases the component container
 * when disposing is true and a container exists.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using SkiaSharp;
using System.Text.Json;

namespace Teltazo.VPGATopLevelObjects
{
    public class FeatureEditor

    {
        private System.ComponentModel.IContainer components;

        public FeatureEditor()
        {
        }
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
