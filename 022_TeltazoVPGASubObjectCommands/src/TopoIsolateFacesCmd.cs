/*
 * Keeps visible the faces listed by ID plus a neighbourhood grown from them, and hides every other
 * face of the control mesh. The seed faces are grown outward in four passes, each pass expanding
 * only the faces added by the pass before. The complement of the grown set goes to an
 * IwHideFacesPMO that is run on the mesh and later undone from the same instance. FaceIDSToIsolate
 * must be set before execute.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoIsolateFacesCmd : SubDCommand
    {
        private IwHideFacesPMO m_hideFacesCMD;

        /// <summary>
        /// Resolved through the control mesh's ID mapper; both ExecuteInternal and Copy read it, so
        /// it must be assigned first.
        /// </summary>
        public IwTArray<int> FaceIDSToIsolate { get; set; }

        public TopoIsolateFacesCmd(SubDExecutive executive) : base(executive)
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
            // The copy carries the IDs in a new IwTArray instance, but not the hide operation,
            // which only exists after an execute.
            return new TopoIsolateFacesCmd(this.SubDExec)
            {
                FaceIDSToIsolate = new IwTArray<int>(this.FaceIDSToIsolate)
            };
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Despite its name, this set gathers the faces that stay visible; the hidden faces are
            // its complement, built below. The HashSet drops duplicate IDs and gives quick
            // membership tests.
            HashSet<IwPolyFace> facesToHide = new HashSet<IwPolyFace>();
            foreach (var faceID in this.FaceIDSToIsolate)
            {
                facesToHide.Add(this.SubDExec.ControlMesh.IDMappersGetPolyFace(faceID));
            }
            // The frontier for the first pass is every seed face.
            var vertexFaces = new IwTArray<IwPolyFace>();
            foreach (var face in facesToHide)
            {
                vertexFaces.Add(face);
            }
            // Four passes grow the kept region four adjacency rings out. For one seed face, pass 1
            // adds its neighbours, pass 2 adds only the not-yet-kept neighbours of those, and so
            // on, so no face is expanded twice.
            for (int i = 0; i < 4; i++)
            {
                var newFaces = new IwTArray<IwPolyFace>();
                var retainedFacesSet = new IwTArray<IwPolyFace>();
                var vertexFacesCount = vertexFaces.Size;
                for (int j = 0; j < vertexFacesCount; j++)
                {
                    var face = vertexFaces[j];
                    // Null frontier entries are skipped rather than expanded.
                    if (face != null)
                    {
                        // The kept set is passed along with the output list; the Contains test
                        // below still stops a face from being added twice.
                        face.GetAdjacentPolyFaces(true, 360, newFaces, facesToHide);
                        var cageFaceCount = newFaces.Size;
                        for (int k = 0; k < cageFaceCount; k++)
                        {
                            var cageFace = newFaces[k];
                            if (!facesToHide.Contains(cageFace))
                            {
                                facesToHide.Add(cageFace);
                                retainedFacesSet.Add(cageFace);
                            }
                        }
                    }
                }
                // The frontier becomes only the faces newly added in this pass, so the next pass
                // expands just those.
                vertexFaces.ReSet();
                vertexFaces.Append(retainedFacesSet);
            }
            // Every mesh face outside the kept set is handed to the hide operation.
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
            PolyFaceSelection result = new PolyFaceSelection(SubDExec, 0); //Need to clear current selection
            newResult.NewSelection = result;
            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Needs m_hideFacesCMD from ExecuteInternal; calling undo first would dereference an
            // unset field.
            this.m_hideFacesCMD.Undo(this.SubDExec.ControlMesh);
            return GeomOperationTypes.None;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.Hide;
        }
    }
}
