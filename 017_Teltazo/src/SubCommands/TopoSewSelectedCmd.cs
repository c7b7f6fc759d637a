/*
 * Sews only the faces adjacent to the current selection, scaled by a user-set strength.
 * ExecuteInternal maps SewStrength to a small factor, runs a sew object on those faces with it,
 * and keeps the object for undo. The faces that object reports become the new selection.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.toposewselectedcmd", 1)]
    public class TopoSewSelectedCmd : InteractiveSubDCommand
    {
        // persistable member variables

        [PersistedField(1)] private IwSewSubsetPMO m_sewCMD;

        /// <summary>
        /// At the default of 10 the scaling below gives exactly 10/1000 = 0.01.
        /// </summary>
        [Param (Title = "Sewing Strength", Default = 10, Inc = 1.0)]
        [DialogDefaultable]
        public double SewStrength
        {
            get => GetValue<double>("SewStrength");
            set => SetValue("SewStrength", value, true);
        }

        /// <summary>
        /// This display type name differs from the shorter label that GetName returns.
        /// </summary>
        public override string GetTypeName()
        {
            return "Sew Selected";
        }

        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Sew_32.png");
        }


        #region Constructors

        public TopoSewSelectedCmd(SubDExecutive executive)
            : base(executive)
        {
        }

        #endregion Constructors

        #region Method Overrides

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed) // if your memory explicitly allocated then check this way
            {
                if (disposing)
                {
                    m_sewCMD?.Dispose();
                }
                base.Dispose(disposing);
            }
        }



        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);
            SubDExec.Invalidate(ValidationTypes.Geometry);


            // The sew receives the faces adjacent to the selection, whatever kind of element is
            // selected.
            IwTArray<IwPolyFace> facesToSew = SubDExec.CurrentSelection.GetFacesAdjacentToSelection();


            
            // Both branches give 1 at strength 10, so the curve is continuous. Above 10, strength
            // 14 gives sqrt(5) ≈ 2.236, times 14 ≈ 31.3. Below 10, strength 5 gives sqrt(1/6) ≈
            // 0.408, times 5 ≈ 2.04.
            double strenghtMultiplier = 1;

            if (SewStrength > 10) {
                strenghtMultiplier = Math.Sqrt(1 +(SewStrength - 10));
            }
            else if (SewStrength < 10)
            {
                strenghtMultiplier = Math.Sqrt(1.0/(11 - SewStrength));
            }

            double resultMultiplier = SewStrength * strenghtMultiplier;

            // The product is divided by 1000, so the examples pass about 0.0313, 0.01 and 0.00204.
            m_sewCMD = new IwSewSubsetPMO(facesToSew, resultMultiplier/1000);
            m_sewCMD.ExecuteCommand(SubDExec.ControlMesh);

            GeomCommandExecutionResult result = new GeomCommandExecutionResult((GeomOperationTypes)31);

            var outSel = new PolyFaceSelection(SubDExec);
            // The new selection comes from the sew object's m_selectedFaces, not from the faces
            // passed in.
            foreach(var face in m_sewCMD.m_selectedFaces)
            {
                outSel.Add(face);
            }
            result.NewSelection = outSel;

            return result;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_sewCMD.Undo(SubDExec.ControlMesh);
            return (GeomOperationTypes)15;
        }

        public override  string GetName()
        {
            return "Sew";
        }

        #endregion Method Overrides
    }
}
