
#pragma warning disable CA2101, IDE1006

// Diagnostic models that store run inputs and outputs.

namespace Teltazo.VPGATopLevelObjects.Diagnostics
{
    /// <summary>
    /// Tiny immutable output record for subdivision diagnostics.
    /// </summary>
    /// <param name="Path">Object path.</param>
    /// <param name="Type">Object type discriminator.</param>
    /// <param name="Name">Object display name.</param>
    public sealed record DiagnosticSubDOutput(string Path, string Type, string Name);

    /// <summary>
    /// Diagnostic snapshot for subdivision runs.
    /// </summary>
    public sealed class DiagnosticSubDData
    {
        /// <summary>
        /// Input data used by the SubD run.
        /// </summary>
        public DiagnosticSketchData Inputs { get; set; }

        /// <summary>
        /// Soft-selection toggle used in the run.
        /// </summary>
        public bool SoftSelection { get; set; }

        /// <summary>
        /// Soft-selection ring count used in the run.
        /// </summary>
        public double SoftSelectionRings { get; set; }

        /// <summary>
        /// First selected object index.
        /// </summary>
        public int FirstSelected { get; set; }

        /// <summary>
        /// Second selected object index.
        /// </summary>
        public int SecondSelected { get; set; }

        /// <summary>
        /// Selection transform as a flat array.
        /// </summary>
        public double[] SelectionTransform { get; set; }
    }
}
#pragma warning restore CA2101, IDE1006
