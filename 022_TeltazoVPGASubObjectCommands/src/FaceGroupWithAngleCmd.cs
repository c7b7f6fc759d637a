/*
 * Grows a face selection on a subdivision control mesh outward from seed faces, adding neighbors
 * whose normals lie within a set angle of a reference normal. Each SelectionGroup records one such
 * step and whether it adds or subtracts. On execute, only the newest group is regrown, then all
 * groups are folded in order into a list of face ids. That list replaces the current selection and
 * is handed to a PMO, which also performs undo.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Interval;
using Teltazo.SolidsSharp.Math;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface.NurbsSurface;
using Teltazo.SolidsSharp.Surface.Subd;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class FaceGroupWithAngleCmd : AbstractSubObjectCommand
    {

        public enum SelectionMode { Default, Add, Subtract}
        /// <summary>
        /// One grow step: its seed faces, the normal they are compared against, and the faces it
        /// reached; both face arrays are NonSerialized, so only the normal and subtract flag are
        /// serialized.
        /// </summary>
        [Serializable]
        public class SelectionGroup
        {
            public bool subtract;
            public IwVector3d normal;

            [NonSerialized]
            public IwTArray<IwPolyFace> startFace;
            [NonSerialized]
            public IwTArray<IwPolyFace> selectedFaces;

            /// <summary>
            /// Keeps the passed array itself as startFace rather than a copy, and copies its faces
            /// into a fresh selectedFaces, so the group takes ownership of startingFaces and Clean
            /// will dispose it.
            /// </summary>
            public SelectionGroup(IwVector3d startingNormal, IwTArray<IwPolyFace> startingFaces, bool isSubtract = false)
            {
                normal = new IwVector3d();
                startFace = new IwTArray<IwPolyFace>();

                startFace = startingFaces;
                normal = startingNormal;
                selectedFaces = new IwTArray<IwPolyFace>();
                foreach(var fac in startingFaces)
                {
                    selectedFaces.Add(fac);
                }
                subtract = isSubtract;
            }
            public SelectionGroup(IwVector3d startingNormal, IwPolyFace startingFace, bool isSubtract = false)
            {
                normal = new IwVector3d();
                startFace = new IwTArray<IwPolyFace>();

                startFace.Add(startingFace);
                normal = startingNormal;
                selectedFaces = new IwTArray<IwPolyFace>();
                selectedFaces.Add(startingFace);

                subtract = isSubtract;
            }

            /// <summary>
            /// Disposes both face arrays; the null checks cover a group whose NonSerialized arrays
            /// are null, as after deserialization.
            /// </summary>
            public void Clean()
            {
                if (startFace != null)
                {
                    startFace.Dispose();
                }
                if (selectedFaces != null)
                {
                    selectedFaces.Dispose();
                }
            }
        }
        public SelectionMode selMode { get; set; }
        public IwTArray<SelectionGroup> selGroups;

        public IwFaceGroupWithAnglePMO fPmo;

        /// <summary>
        /// Maximum angle, in whole degrees, between a face normal and the group's reference normal
        /// for that face to join; with the default 0, only neighbors with a parallel,
        /// same-direction normal are taken.
        /// </summary>
        [Param(Title = "Angle", Default = 0), DialogDefaultable]
        public int Angle
        {
            get { return GetValue<int>("Angle"); }
            set { SetValue("Angle", value); }
        }

        public FaceGroupWithAngleCmd(AbstractExecutive executive) : base(executive) {
            selGroups = new IwTArray<SelectionGroup>();
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (fPmo != null)
                    {
                        fPmo.Dispose();
                    }
                    if (selGroups != null)
                    {
                        foreach(var sel in selGroups)
                        {
                            sel.Clean();
                        }
                        selGroups.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }


        protected override GeomCommandExecutionResult ExecuteInternal()
        {

            if(selMode == SelectionMode.Default)
            {
                SubDExec.CurrentSelection.Clear();
            }

            HashSet<IwPolyFace> finalFaces = new HashSet<IwPolyFace>();
            PolyFaceSelection sel = SubDExec.CurrentSelection as PolyFaceSelection;
            IwTArray<IwPolyFace> selectedFaces = new IwTArray<IwPolyFace>();
            sel.GetSelectedFaces();
            IwTArray<IwPolyFace> tempFaces = new IwTArray<IwPolyFace>();
            //build tarray to start
            IwTArray<IwPolyFace> currentFaces = new IwTArray<IwPolyFace>();
            IwVector3d refVector = new IwVector3d(0, 0, 0);

            if(selGroups.Size == 0)
            {
                return GeomCommandExecutionResult.NoChange;
            }

            // Only the newest group is regrown; its selectedFaces is reset and rebuilt here, while
            // earlier groups keep the faces they reached before.
            var selGroup = selGroups[selGroups.Size - 1];
            var startingFaces = selGroup.startFace;

            selGroup.selectedFaces.ReSet();
            refVector = selGroup.normal;

            // Seeds go onto the stack and into the visited set without an angle test, so they are
            // always part of the result.
            foreach (IwPolyFace fac in startingFaces)
            {
                currentFaces.Add(fac);
                finalFaces.Add(fac);
                selGroup.selectedFaces.Add(fac);
            }
            IwTArray<IwPolyFace> tempFaces2 = new IwTArray<IwPolyFace>();
            // Depth-first flood fill: pop the last face and push each unvisited neighbor within
            // Angle of refVector. Every neighbor is compared with the group's fixed normal rather
            // than with the face it was reached from, so the region cannot creep along a gradual
            // curve; finalFaces ensures each face is pushed at most once.
            while (currentFaces.Size > 0)
            {
                tempFaces2.ReSet();
                IwPolyFace pFace = currentFaces.LastElement;
                currentFaces.RemoveLast();
                pFace.GetAdjacentPolyFaces(false, 0.0, tempFaces2);
                foreach (IwPolyFace tface in tempFaces2)
                {
                    var ang = tface.GetNormal().AngleBetweenInDegrees(refVector);
                    if (ang <= Angle)
                    {
                        if (!finalFaces.Contains(tface))
                        {
                            currentFaces.Add(tface);
                            selGroup.selectedFaces.Add(tface);
                            tempFaces.Add(tface);
                            finalFaces.Add(tface);
                        }
                    }
                }

            }
            //update the value ids here
            HashSet<IwPolyFace> totalFaces = new HashSet<IwPolyFace>();
            HashSet<int> faceIds = new HashSet<int>();
            HashSet<int> removeIds = new HashSet<int>();
            IwTArray<int> allFaceIds = new IwTArray<int>();

            // Folds the groups in list order into an ordered id list: add groups append ids not
            // yet present, and subtract groups remove ids already present. A subtract therefore
            // only affects earlier groups, so adding {1,2,3}, subtracting {2}, then adding {2,4}
            // gives 1, 3, 2, 4.
            for(int i = 0; i< selGroups.Size;i++)
            {
                var grp = selGroups[i];
                if (!grp.subtract)
                {
                    foreach (var face in grp.selectedFaces)
                    {
                        if (!faceIds.Contains(face.UniqueId))
                        {
                            allFaceIds.Add(face.UniqueId);
                            faceIds.Add(face.UniqueId);
                        }
                    }
                }
                else
                {
                    foreach (var face in grp.selectedFaces)
                    {
                        if (faceIds.Contains(face.UniqueId))
                        {
                            allFaceIds.RemoveElement(face.UniqueId);
                            faceIds.Remove(face.UniqueId);
                        }
                    }
                }
            }

            int[] idArray = new int[allFaceIds.Size];
            for(int i = 0; i < allFaceIds.Size; i++)
            {
                idArray[i] = allFaceIds[i];
            }

            PolyFaceSelection selection = new PolyFaceSelection(SubDExec);

            selection.AddIDArray( idArray);

            // The current selection is cleared in every mode before the PMO runs, and the combined
            // ids are put back into it only after ExecuteCommand.
            SubDExec.CurrentSelection.Clear();

            fPmo = new IwFaceGroupWithAnglePMO(SubDExec, selection);

            fPmo.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.CurrentSelection.AddIDArray(idArray);

            return new GeomCommandExecutionResult(GeomOperationTypes.SelectionChange);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverts through the PMO from the last execute; the geometry flags are returned even
            // when no execute has happened.
            if (fPmo != null) fPmo.Undo(SubDExec.ControlMesh);
            
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }


        public override string GetName()
        {
            return CommandLabels.FaceGroupWithAngle;
        }
    }
}
