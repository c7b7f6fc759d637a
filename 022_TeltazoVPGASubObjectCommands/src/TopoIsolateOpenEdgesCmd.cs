/*
 * Keeps visible the faces bordering the edges returned by GetLaminaEdges, plus four rings of
 * neighbouring faces, and hides the rest of the control mesh. The seeds are grown with the same
 * frontier passes as face isolation, and the complement goes to an IwHideFacesPMO that is run on
 * the mesh. Undo reverts that same instance, and execute returns a cleared face selection.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoIsolateOpenEdgesCmd : SubDCommand
    {
        /// <summary>
        /// Set on each execute; undo and disposal depend on it.
        /// </summary>
        private IwHideFacesPMO m_hideFacesCMD;

        public TopoIsolateOpenEdgesCmd(SubDExecutive executive) : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing && this.m_hideFacesCMD != null)
                { 
                //Dispose CMD here
                this.m_hideFacesCMD.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new TopoIsolateOpenEdgesCmd(this.SubDExec);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            // GetLaminaEdges fills the array passed in.
            this.SubDExec.ControlMesh.GetLaminaEdges(edges);
            HashSet<IwPolyFace> facesToHide = new HashSet<IwPolyFace>();
            foreach (var edge in edges)
            {
                // An edge with no PolyFace adds nothing, and a face with several such edges is
                // kept once because the set ignores repeats.
                IwPolyFace face = edge.PolyFace;
                if (face != null)
                {
                    facesToHide.Add(face);
                }
            }
            var vertexFaces = new IwTArray<IwPolyFace>();
            foreach (var face in facesToHide)
            {
                vertexFaces.Add(face);
            }
            // Four passes, each expanding only the previous pass's new faces: one seed face gains
            // its neighbours in pass 1, their new neighbours in pass 2, up to four rings out.
            for (int i = 0; i < 4; i++)
            {
                var newFaces = new IwTArray<IwPolyFace>();
                var retainedFacesSet = new IwTArray<IwPolyFace>();
                var num = vertexFaces.Size;
                for(int j = 0; j < num; j++)
                {
                    var face = vertexFaces[j];
                    face.GetAdjacentPolyFaces(true, 360, newFaces, facesToHide);
                    var count = newFaces.Size;
                    for (int k = 0; k < count; k++)
                    {
                        var cageFace = newFaces[k];
                        if (!facesToHide.Contains(cageFace))
                        {
                            facesToHide.Add(cageFace);
                            retainedFacesSet.Add(cageFace);
                        }

                    }
                }
                // Only the faces newly kept in this pass form the next frontier.
                vertexFaces.ReSet();
                vertexFaces.Append(retainedFacesSet);
            }
            // If the mesh has no such edges, the kept set is empty and every face ends up in this
            // hide list.
            var hidefaces = new IwTArray<IwPolyFace>();
            foreach (var face in this.SubDExec.ControlMesh.GetPolyFaces())
            {
                if (!facesToHide.Contains(face))
                {
                    hidefaces.Add(face);
                }
            }
            this.m_hideFacesCMD = new IwHideFacesPMO(hidefaces);
            this.m_hideFacesCMD.ExecuteCommand(this.SubDExec.ControlMesh);
            var newResult = new GeomCommandExecutionResult(GeomOperationTypes.None);
            // The cleared selection is built and returned, so the current selection is cleared.
            PolyFaceSelection result = new PolyFaceSelection(SubDExec, 0); //Need to clear current selection
            newResult.NewSelection = result;
            return newResult;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Depends on m_hideFacesCMD from ExecuteInternal.
            this.m_hideFacesCMD.Undo(this.SubDExec.ControlMesh);
            return GeomOperationTypes.None;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.Hide;
        }
    }
}
