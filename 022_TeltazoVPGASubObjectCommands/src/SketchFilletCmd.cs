#region

using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Properties;

#endregion

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Sketch command that fillets a sketch vertex
    /// </summary>
    [Serializable]
    public class SketchFilletCmd : AbstractSketchingCmd
    {
        private IwSketchFilletSKO m_sketchFilletSKO;

        /// <summary>
        /// The vertex is not serialized, so after deserialization it is null until it is set again.
        /// </summary>
        [NonSerialized] private IwSketchVertex m_vertexToFillet;

        /// <summary>
        /// Gets or sets the vertex to fillet
        /// </summary>
        public IwSketchVertex VertexToFillet
        {
            get { return m_vertexToFillet; }
            set { m_vertexToFillet = value; }
        }

        /// <summary>
        /// Gets or sets the radius of the fillet
        /// </summary>
        [Param]
        public double FilletRadius        
        { 
            // The value is held in the parameter store under the "FilletRadius" key rather than in
            // a field.
            get { return GetValue<double>("FilletRadius"); }
            set
            {
                // Negative radii are clamped to zero before they are stored, so the stored radius
                // is never below zero.
                if (value < 0)
                {
                    value = 0;
                }
                SetValue("FilletRadius", value, true);   
            }     
        }

        #region Ctor/Dtor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="executive">executive associated with the command</param>
        public SketchFilletCmd(SketchExecutive executive) : base(executive)
        {
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && m_sketchFilletSKO != null)
                {
                    m_sketchFilletSKO.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        #endregion

        #region Public Methods (1)

        /// <summary>
        /// Copies this instance
        /// </summary>
        /// <returns>copied instance</returns>
        public override AbstractSubObjectCommand Copy()
        {
            // The copy shares the same vertex reference rather than a duplicate of the vertex.
            var command = new SketchFilletCmd(SketchExec);
            command.VertexToFillet = VertexToFillet;
            // The radius was already clamped, so assigning it again leaves it unchanged.
            command.FilletRadius = FilletRadius;
            CopyTo(command);                        
            return command;
        }

        #endregion

        #region Merges

        /// <summary> 
        /// This method contains the actual command implementation. Trigger commands can
        /// call any method which will result in notification of the trigger command.
        /// </summary>        
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The fillet is built from the vertex and radius as they stand at execute time; later
            // changes to the properties do not affect this operation.
            m_sketchFilletSKO = new IwSketchFilletSKO(VertexToFillet, FilletRadius);
            m_sketchFilletSKO.ExecuteCommand(SketchExec.Sketch);
            // All geometry is reported as changed, so the whole sketch gets refreshed.
            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }        

        #endregion
    }
}
