/*
 * Fits a subdivision head model to a scanned triangle mesh using named landmark pairs, where each
 * control-mesh landmark recorded by AddCriticalPoint sits at the same index as its scan position.
 * AlignMeshes first moves the scan mesh and its landmarks into the model's frame. FitAvitarToScan
 * then ray-casts template selection sets onto the scan, moves landmark vertices onto their scan
 * points over repeated passes of selection and transform commands, and finally snaps drop-point
 * vertices onto the scan surface. UpdateFBXPoints re-reads landmark positions from the control
 * mesh after each round of edits, because soft-selection moves may shift neighbouring landmarks.
 * The landmark lists are saved and reloaded with BinaryFormatter, and a binder limits which types
 * a loaded file may contain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curves;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.MultiBreps;
using Teltazo.SolidsSharp.NURBS;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surfaces;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Serializable so that SaveToFile and LoadFromFile can write and read the whole tool, landmark
    /// lists included, with BinaryFormatter.
    /// </summary>
    [Serializable]
    public class FaceFittingTool
    {   
        #region Properties

        /// <summary>
        /// Control-mesh landmarks, index-aligned with CriticalPointsOnScanMesh. Each entry's
        /// OptionalFBXFileIndexOfVertex is the id passed to IDMappersGetPolyVertex, and its
        /// position is a cached copy that UpdateFBXPoints refreshes.
        /// </summary>
        public IwTArray<FFTMappedVertex> CriticalPointsInFbxFile { get; set; }
        /// <summary>
        /// Scan-mesh landmarks in the same order as CriticalPointsInFbxFile. AlignMeshes rewrites
        /// their positions in place so they stay on the transformed scan mesh.
        /// </summary>
        public IwTArray<FFTMappedVertex> CriticalPointsOnScanMesh { get; set; }
        /// <summary>
        /// Created empty by the constructor and written out with the rest of the tool by
        /// SaveToFile.
        /// </summary>
        public IwTArray<FFTMappedVertex> AllModifiedFBXPoints { get; set; }

        #endregion
        #region Constructors
        /// <summary>
        /// All three lists start empty so Add can be called at once. BinaryFormatter does not run
        /// this constructor on load; the lists come from the file.
        /// </summary>
        public FaceFittingTool()
        {
            CriticalPointsInFbxFile = new IwTArray<FFTMappedVertex> ();
            CriticalPointsOnScanMesh = new IwTArray<FFTMappedVertex>();
            AllModifiedFBXPoints = new IwTArray<FFTMappedVertex>();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Records one landmark pair. The control-mesh vertex with id idOfPointInCM is captured at
        /// its current position, and (x, y, z) is stored as its scan counterpart, both appended so
        /// they share one index. FitAvitarToScan expects the partner of a paired landmark (eye
        /// corner, lip corner, nose flare) to be added directly after the first one.
        /// </summary>
        public void AddCriticalPoint(IwPolyBrep controlMesh, int idOfPointInCM,string nameOfPoint, double x, double y, double z)
        {
            var vertices = controlMesh.GetPolyVertices();

            var CMVertex = new FFTMappedVertex(controlMesh.IDMappersGetPolyVertex(idOfPointInCM).Point, nameOfPoint, idOfPointInCM);
            CriticalPointsInFbxFile.Add(CMVertex);
            
            // The index -1 marks that a scan point has no control-mesh vertex id.
            var ScanVertex = new FFTMappedVertex(new IwVector3d(x,y,z), nameOfPoint, -1);
            CriticalPointsOnScanMesh.Add(ScanVertex);
        }
        /// <summary>
        /// Moves one control-mesh landmark onto its scan point as a pure translation, with soft
        /// selection dragging nearby vertices along over the given number of rings. It also updates
        /// fbxPnt's cached position.
        /// </summary>
        public void AlignOneFbxPointToScan(VPGASubDObject subd,double softSelectionRings, FFTMappedVertex scanPnt, FFTMappedVertex fbxPnt)
        {
            // The cached position may be stale after earlier soft moves, so it is re-read first;
            // otherwise the translation would be computed from the wrong start and miss the scan
            // point.
            fbxPnt.PositionOfVertex = subd.SubDExec.ControlMesh.IDMappersGetPolyVertex(fbxPnt.OptionalFBXFileIndexOfVertex).Point;
            var selection = new PolyVertexSelection(subd.SubDExec, 0);
            selection.Add(fbxPnt.OptionalFBXFileIndexOfVertex);
            selection.SoftSelectionEnabled = true;
            selection.SoftSelectionRings = (float)softSelectionRings;
            var selCmd = new SelectionCmd(subd.AbsExecutive, selection);
            // The selection must be sent before the transform command so that the transform acts
            // on this vertex and its soft-selection falloff.
            selCmd.Send();
            // The translation is scan position minus current landmark position, e.g. landmark (1,
            // 2, 3) and scan point (1, 2, 5) give a move of (0, 0, 2), with unit scale and no node
            // transform.
            var transCmd = new TransformSelectedCmd(subd.AbsExecutive)
                {
                    // Move to other point
                    Transform = new IwAxis2Placement(scanPnt.PositionOfVertex-fbxPnt.PositionOfVertex),
                    SoftSelectionEnabled = selection.SoftSelectionEnabled,
                    SoftSelectionRings = selection.SoftSelectionRings,
                    ConstrainedMove = false,
                    ScaleByGroups = false,
                    Scale = new IwVector3d(1.0, 1.0, 1.0),
                    NodeTransformWithScale = new IwAxis2Placement(false)
                };
            transCmd.Send();
        }
        /// <summary>
        /// Moves a pair of landmarks together. One transform from AlignTwoPoints is applied to both
        /// vertices with soft selection, so the region between them moves as a whole; then each
        /// landmark is placed on its own scan point by AlignOneFbxPointToScan.
        /// </summary>
        public void AlignTwoScanFBXPoints(VPGASubDObject subd, double softSelectionRings,FFTMappedVertex scanPntLeft, FFTMappedVertex scanPntRight, FFTMappedVertex fbxPntLeft, FFTMappedVertex fbxPntRight)
        {
            // Uses the cached landmark positions, last written by UpdateFBXPoints or
            // AlignOneFbxPointToScan, not a fresh read of the control mesh.
            var transform = AlignTwoPoints(scanPntLeft.PositionOfVertex, scanPntRight.PositionOfVertex, fbxPntLeft.PositionOfVertex, fbxPntRight.PositionOfVertex);
            var selection = new PolyVertexSelection(subd.SubDExec, 0);
            selection.Add(fbxPntLeft.OptionalFBXFileIndexOfVertex);
            selection.Add(fbxPntRight.OptionalFBXFileIndexOfVertex);
            selection.SoftSelectionEnabled = true;
            selection.SoftSelectionRings = (float)softSelectionRings;
            var selCmd = new SelectionCmd(subd.AbsExecutive, selection);
            selCmd.Send();
            var transCmd1 = new TransformSelectedCmd(subd.AbsExecutive)
            {
                Transform = transform,
                SoftSelectionEnabled = selection.SoftSelectionEnabled,
                SoftSelectionRings = selection.SoftSelectionRings,
                ConstrainedMove = false,
                ScaleByGroups = false,
                Scale = transform.Scale,
                NodeTransformWithScale = new IwAxis2Placement(false)
            };
            transCmd1.Send();
            // Each call re-reads its vertex from the control mesh, so it corrects whatever
            // residual the shared transform left.
            AlignOneFbxPointToScan(subd, softSelectionRings, scanPntLeft, fbxPntLeft);
            AlignOneFbxPointToScan(subd, softSelectionRings, scanPntRight, fbxPntRight);
        }
        /// <summary>
        /// Builds a placement that carries the segment leftPntMove–rightPntMove onto
        /// leftPntBase–rightPntBase: a translation of midpoints, a turn about Y and a turn about Z,
        /// both through the base midpoint. Example: base (0,0,0)–(2,0,0) and move (4,0,0)–(6,0,0)
        /// have midpoints (1,0,0) and (5,0,0), giving translation (-4,0,0); both segments lie along
        /// X, so the turns are zero and only the translation remains.
        /// </summary>
        public IwAxis2Placement AlignTwoPoints(IwVector3d leftPntBase, IwVector3d rightPntBase, IwVector3d leftPntMove, IwVector3d rightPntMove)
        {
            IwVector3d pntBase = (leftPntBase + rightPntBase) / 2;
            IwVector3d pntMove = (leftPntMove + rightPntMove) / 2;
            // This translation carries the moving pair's midpoint onto the base pair's midpoint.
            var translationVector = pntBase - pntMove;
            var translation = new IwAxis2Placement(translationVector);

            IwVector3d midLineBaseVector = rightPntBase - leftPntBase;
            IwVector3d midLineMoveVector = rightPntMove - leftPntMove;
            // The angle is measured counter-clockwise about Y from the moving segment to the base
            // segment, so the turn aligns their directions as seen along Y.
            double angleAboutY = IwVector3d.UnitY.CCWAngleBetweenInDegrees(midLineMoveVector, midLineBaseVector);

            IwAxis2Placement rightMatrix = new IwAxis2Placement(false);
            // The turn is about an axis through pntBase, so the midpoint just reached by the
            // translation stays in place.
            rightMatrix.RotateAboutAxisAtPointDegrees(angleAboutY, pntBase, IwVector3d.UnitY);

            // Same measurement about Z, so the final placement also corrects the segment's
            // direction as seen along Z.
            double angleAboutZ = IwVector3d.UnitZ.CCWAngleBetweenInDegrees(midLineMoveVector, midLineBaseVector);
            IwAxis2Placement upMatrix = new IwAxis2Placement(false);
            upMatrix.RotateAboutAxisAtPointDegrees(angleAboutZ, pntBase, IwVector3d.UnitZ);

            // Composes translation, then the Y turn, then the Z turn, through
            // TransformAxis2Placement, into one placement.
            IwAxis2Placement translateAndRight = translation.TransformAxis2Placement(rightMatrix);
            IwAxis2Placement totalTranslation = translateAndRight.TransformAxis2Placement(upMatrix);
            return totalTranslation;
        }
        /// <summary>
        /// Moves the scan mesh into the model's frame and applies every step to
        /// CriticalPointsOnScanMesh as well, so the scan landmarks stay on the mesh: a 180-degree
        /// turn about Z with 0.1 scale, a yaw about Y, a translation, then a roll about Z. It
        /// indexes scan landmarks 0 and 5 to 8 and fbx landmark 0, so it needs at least nine scan
        /// landmarks and one fbx landmark.
        /// </summary>
        public void AlignMeshes(IwPolyBrep polyBrep, IwMesh mesh)
        {
            IwAxis2Placement meshTransform = new IwAxis2Placement(false);
            meshTransform.RotateAboutAxisDegrees(180, IwVector3d.UnitZ);
            IwVector3d meshScaleVector = new IwVector3d(0.1, 0.1, 0.1);

            mesh.Transform(meshTransform, meshScaleVector);
            foreach (FFTMappedVertex fftMappedVertex in CriticalPointsOnScanMesh)
            {
                // Scaling by the x component alone matches the uniform 0.1 scale given to the
                // mesh. Example: (10, 20, 30) becomes (1, 2, 3), then (-1, -2, 3) after the
                // 180-degree turn about Z.
                fftMappedVertex.PositionOfVertex = fftMappedVertex.PositionOfVertex * meshScaleVector.x;
                fftMappedVertex.PositionOfVertex = meshTransform.TransformPoint(fftMappedVertex.PositionOfVertex);
            }
            IwVector3d xAxisVector = CriticalPointsOnScanMesh[7].PositionOfVertex - CriticalPointsOnScanMesh[5].PositionOfVertex;
            IwVector3d xAxisCenterPoint = (CriticalPointsOnScanMesh[5].PositionOfVertex + CriticalPointsOnScanMesh[7].PositionOfVertex) / 2;
            // The yaw turns the segment from scan landmark 5 to landmark 7 onto the X direction as
            // seen along Y. It pivots on that segment's midpoint, so the midpoint does not move.
            double yawRotation = IwVector3d.UnitY.CCWAngleBetweenInDegrees(xAxisVector, IwVector3d.UnitX);

            IwAxis2Placement yawRotationA2P = new IwAxis2Placement(false);
            yawRotationA2P.RotateAboutAxisAtPointDegrees(yawRotation, xAxisCenterPoint, IwVector3d.UnitY);
            mesh.Transform(yawRotationA2P);
            foreach (FFTMappedVertex fftMappedVertex in CriticalPointsOnScanMesh)
            {
                fftMappedVertex.PositionOfVertex = yawRotationA2P.TransformPoint(fftMappedVertex.PositionOfVertex);
            }

            IwVector3d meshPosition = CriticalPointsInFbxFile[0].PositionOfVertex;
            IwVector3d cubesPosition = CriticalPointsOnScanMesh[0].PositionOfVertex;
            // The translation puts scan landmark 0 exactly on fbx landmark 0, and the same vector
            // moves both the landmarks and the mesh.
            IwVector3d translationVector = meshPosition - cubesPosition;
            foreach (FFTMappedVertex fftMappedVertex in CriticalPointsOnScanMesh)
            {
                fftMappedVertex.PositionOfVertex += translationVector;
            }
            IwAxis2Placement translationA2P = new IwAxis2Placement(translationVector);
            mesh.Transform(translationA2P);

            IwVector3d rightEarVector = CriticalPointsOnScanMesh[8].PositionOfVertex - CriticalPointsOnScanMesh[6].PositionOfVertex;
            // The roll turns the segment from landmark 6 to landmark 8 onto X as seen along Z. It
            // pivots on meshPosition, where landmark 0 now lies, so the translation just made is
            // kept.
            double rollRotation = IwVector3d.UnitZ.CCWAngleBetweenInDegrees(rightEarVector, IwVector3d.UnitX);
            IwAxis2Placement rollRotationA2P = new IwAxis2Placement(false);
            rollRotationA2P.RotateAboutAxisAtPointDegrees(rollRotation, meshPosition, IwVector3d.UnitZ);
            mesh.Transform(rollRotationA2P);

            foreach (FFTMappedVertex fftMappedVertex in CriticalPointsOnScanMesh)
            {
                fftMappedVertex.PositionOfVertex = rollRotationA2P.TransformPoint(fftMappedVertex.PositionOfVertex);
            }
        }
        /// <summary>
        /// Fits the model to the scan in three stages. Template selection sets are pushed onto the
        /// scan by ray casts, landmarks are aligned over ten passes, and drop-point vertices are
        /// snapped onto the scan surface. If either selection-set file is missing, the method
        /// asserts and returns; when the first is missing, no geometry has been changed.
        /// </summary>
        public void FitAvitarToScan(VPGASubDObject subd,IwMesh mesh,string headSelectionSetsFileName, string dropPointsSelectionSetFileName)
        {
            // Firstly, load the head Selection Sets
            if (File.Exists(headSelectionSetsFileName))
            {
                using (var stream = File.Open(headSelectionSetsFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var binaryFormatter = new BinaryFormatter();
                    // With as, a file holding a different type yields null; the existing selection
                    // sets are then kept and fitting goes on with them.
                    var selectionSetsToObject = binaryFormatter.Deserialize(stream) as IwTArray<AbstractTopologySelection>;
                    if (selectionSetsToObject != null)
                    {
                        foreach (AbstractTopologySelection aSel in selectionSetsToObject)
                        {
                            // Loaded selections are given this object's executive before use,
                            // since the commands below run through it.
                            aSel.AbsExecutive = subd.AbsExecutive;
                        }
                        // Clears the executive's selection sets before appending, so only the
                        // loaded ones are looped over below.
                        subd.AbsExecutive.SelectionSets.Clear();
                        subd.AbsExecutive.SelectionSets.Append(selectionSetsToObject);
                    }
                }
            }
            else
            {
                IwAssert.Fails();
                return ;
            }
            IwExtent3d boundingBox = new IwExtent3d();
            boundingBox.Init();
            subd.SubDExec.ControlMesh.CalculateBoundingBox(ref boundingBox);
            // The control mesh's bounding-box diagonal serves as the length scale for the ray
            // start offset, the ray length and both tolerances.
            double diagonalLength = boundingBox.DiagonalVector.Length() * 1.0;

            IwVector3d intersection = default(IwVector3d);
            IwVector3d intersectionNormal = default(IwVector3d);
            // These ray outputs are shared across iterations, and didIeScan is reset before each
            // cast so a previous hit is not reused.
            bool didIeScan = false;
            int iFrI = 0;
            foreach (var selSetFromTemplateBry in subd.AbsExecutive.SelectionSets)
            {
                // Select the selection set
                var selCmd = new SelectionCmd(subd.AbsExecutive, selSetFromTemplateBry);
                // Selecting the set first makes the later transform command move exactly these
                // vertices.
                selCmd.Send();

                // Calculate the direction vector and the start point of the ray
                IwVector3d dir = IwVector3d.Zero;
                IwVector3d p1 = IwVector3d.Zero;
                int selectionCount;
                IwVector3d selectionNormal;
                IwVector3d startPnt = selSetFromTemplateBry.GetSelectionCenter(subd.NodePlacement, out selectionCount, out selectionNormal);
                IwExtent3d lbb = selSetFromTemplateBry.GetSelectionLocalBoundingBox();
                // The set's name decides which way the ray points and which face of the set's
                // local box the start point moves to. A set whose name matches no case keeps a
                // zero direction and start.
                switch (selSetFromTemplateBry.Name)
                {
                    case "TopOfHead":
                        dir = -IwVector3d.UnitZ;
                        startPnt.z = lbb.Max.z;
                        // Backs the ray start off by one diagonal against the ray direction.
                        // Example: TopOfHead with box max z = 10 and diagonal 30 gives start z =
                        // 10 and ray origin z = 40, firing down along -Z.
                        p1 = startPnt - (diagonalLength * dir);
                        break;
                    case "RightOfHead":
                        dir = IwVector3d.UnitX;
                        startPnt.x = lbb.Min.x;
                        p1 = startPnt - (diagonalLength * dir);
                        break;
                    case "LeftOfHead":
                        dir = -IwVector3d.UnitX;
                        startPnt.x = lbb.Max.x;
                        p1 = startPnt - (diagonalLength * dir);
                        break;
                    case "BackOfHead":
                        dir = -IwVector3d.UnitY;
                        startPnt.y = lbb.Max.y;
                        p1 = startPnt - (diagonalLength * dir);
                        break;
                    case "FrontOfHead":
                        dir = IwVector3d.UnitY;
                        startPnt.y = lbb.Min.y;
                        p1 = startPnt - (diagonalLength * dir);
                        break;
                }

                // The intersection to move to
                didIeScan = false;
                // Casts up to ten diagonals from p1 with tolerance diagonal × 1e-12. On a hit,
                // intersection holds the scan point.
                mesh.RayFireOnMesh(p1, dir, 10*diagonalLength, diagonalLength * 1E-12, ref didIeScan, ref intersection, ref intersectionNormal, ref iFrI);
                // A miss leaves this set where it is and goes on to the next one.
                if (!didIeScan)
                    continue;
                // The move is measured from the set's extreme point, not from p1, so that face of
                // the set lands on the scan hit.
                IwVector3d moveVector = intersection - startPnt;

                var transCmd = new TransformSelectedCmd(subd.AbsExecutive)
                {
                    // Move to other point
                    Transform = new IwAxis2Placement(moveVector),
                    SoftSelectionEnabled = selSetFromTemplateBry.SoftSelectionEnabled,
                    SoftSelectionRings = selSetFromTemplateBry.SoftSelectionRings,
                    ConstrainedMove = false,
                    ScaleByGroups = false,
                    Scale = new IwVector3d(1.0, 1.0, 1.0),
                    NodeTransformWithScale = new IwAxis2Placement(false)
                };
                transCmd.Send();


            }

            // The selection-set moves changed landmark positions, so the cache is refreshed before
            // the ten alignment passes below.
            UpdateFBXPoints(subd);

            // Now that all selection sets are translated fit the mesh using the FFT code
            for (int safty = 0;safty<10;safty++)
            {
                // Named pairs use the next entry as their partner, and i is advanced so the
                // partner is not aligned again on its own. Every other landmark is moved singly
                // with two soft-selection rings.
                for (int i = 0;i<CriticalPointsInFbxFile.Size;i++)
                {
                    var modifiedFbxPoint = CriticalPointsInFbxFile[i];
                    var correspondingScanPoint = CriticalPointsOnScanMesh[i];
                
                    // Any name containing Inner_Corner starts an eye pair. The partner must come
                    // directly after it in both lists.
                    if (modifiedFbxPoint.OptionalNameOfVertex.Contains("Inner_Corner"))
                    {
                        // Eye fitting
                        i++;
                        var nextModifiedFbxPoint = CriticalPointsInFbxFile[i];
                        var nextCorrespondingScanPoint = CriticalPointsOnScanMesh[i];// because it was translated  
                        AlignTwoScanFBXPoints(subd, 2.0, correspondingScanPoint, nextCorrespondingScanPoint, modifiedFbxPoint, nextModifiedFbxPoint);
                    }
                    else if (modifiedFbxPoint.OptionalNameOfVertex =="Left_Lip_Corner")
                    {
                        i++;
                        var nextModifiedFbxPoint = CriticalPointsInFbxFile[i];
                        var nextCorrespondingScanPoint = CriticalPointsOnScanMesh[i];
                        // Mouth fitting, larger softSelection
                        AlignTwoScanFBXPoints(subd, 3.0, correspondingScanPoint, nextCorrespondingScanPoint, modifiedFbxPoint, nextModifiedFbxPoint);
                    }
                    else if (modifiedFbxPoint.OptionalNameOfVertex == "Right_Nose_Flare")
                    {
                        i++;
                        var nextModifiedFbxPoint = CriticalPointsInFbxFile[i];
                        var nextCorrespondingScanPoint = CriticalPointsOnScanMesh[i];
                        // Nose fitting
                        AlignTwoScanFBXPoints(subd, 2.0, nextCorrespondingScanPoint, correspondingScanPoint, nextModifiedFbxPoint, modifiedFbxPoint);
                    }
                    else
                    {
                        AlignOneFbxPointToScan(subd, 2.0, correspondingScanPoint, modifiedFbxPoint);
                    }
                }
                // Refreshing after each pass means the next pass starts from where soft moves
                // actually left the landmarks.
                UpdateFBXPoints(subd);
            }

            // Load the droppoints selsets
            if (File.Exists(dropPointsSelectionSetFileName))
            {
                using (var stream = File.Open(dropPointsSelectionSetFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var binaryFormatter = new BinaryFormatter();
                    // The file is read the same way as the head sets, and the head sets are then
                    // replaced by the drop-point sets.
                    var selectionSetsToObject = binaryFormatter.Deserialize(stream) as IwTArray<AbstractTopologySelection>;
                    if (selectionSetsToObject != null)
                    {
                        foreach (AbstractTopologySelection aSel in selectionSetsToObject)
                        {
                            aSel.AbsExecutive = subd.AbsExecutive;
                        }
                        subd.AbsExecutive.SelectionSets.Clear();
                        subd.AbsExecutive.SelectionSets.Append(selectionSetsToObject);
                    }
                }
            }
            else
            {
                IwAssert.Fails();
                return;
            }
            // Drop the points on the surface


            bool hit = false;
            IwVector3d closestPoint = default(IwVector3d);
            foreach (var selSet in subd.AbsExecutive.SelectionSets)
            {
                // Each drop-point set is used as a vertex selection, and its vertices are moved
                // directly.
                var polyVertSelSet = selSet as PolyVertexSelection;
                foreach (var polyVert in polyVertSelSet.GetPolyVertices())
                {
                    // Each vertex moves to its closest point on the scan, with tolerance diagonal
                    // × 1e-6.
                    mesh.ClosestPoint(polyVert.Point, diagonalLength * 1.0E-06, ref hit, ref closestPoint);
                    polyVert.Point = closestPoint;
                }
            }
            // The points were changed directly rather than through commands, so all dependent
            // geometry is marked for recomputation.
            subd.Invalidate(ValidationTypes.AllGeometry);
        }
        /// <summary>
        /// Returns null when the file is missing or when deserialization fails for any reason,
        /// including a type refused by the binder. Otherwise returns the stored tool.
        /// </summary>
        public static FaceFittingTool LoadFromFile(string loadFileName)
        {
            FaceFittingTool loadObj = null;
            if (File.Exists(loadFileName) == false)
                return null;
            Stream openFileStream = null;
            try
            {
                openFileStream = File.OpenRead(loadFileName);
                BinaryFormatter deserializer = new BinaryFormatter();
                // The binder refuses any type other than the tool, its vertices, vectors and
                // arrays before the object graph is built.
                deserializer.Binder = new FaceFittingToolBinder();
                loadObj = (FaceFittingTool)deserializer.Deserialize(openFileStream);
            }
            catch
            {
                // On failure the stream is closed here and set to null, so the close below is
                // skipped and null is returned.
                if (openFileStream != null)
                {
                    openFileStream.Close();
                    openFileStream = null;
                }
            }
            if (openFileStream != null)
                openFileStream.Close();
            return loadObj;
        }
        /// <summary>
        /// Overwrites saveFileName with the tool serialized by BinaryFormatter.
        /// </summary>
        public void SaveToFile(string saveFileName)
        {
            try
            {
                if (File.Exists(saveFileName))
                    File.Delete(saveFileName);
            }
            catch
            {
                // If an existing file cannot be deleted, the method returns without writing
                // anything.
                return;
            }
            Stream saveFileStream = File.Create(saveFileName, 1024, FileOptions.SequentialScan);
            try
            {
                BinaryFormatter serializer = new BinaryFormatter();
                serializer.Serialize(saveFileStream, this);
            }
            catch (Exception ex)
            {
                // A serialization failure is logged to the console with its stack trace and then
                // asserted; the stream is closed in finally.
                Console.WriteLine(string.Format("Message = {0}, Stack = {1}", ex.Message, ex.StackTrace));
                if (saveFileStream != null)
                    saveFileStream.Close();
                IwAssert.Fails();
            }
            finally
            {
                saveFileStream.Close();
            }
        }
        /// <summary>
        /// Copies the control mesh's current vertex positions into the cached fbx landmarks,
        /// looking each one up by its stored vertex id.
        /// </summary>
        public void UpdateFBXPoints(VPGASubDObject subd)
        {
            var controlMesh = subd.SubDExec.ControlMesh;
            foreach (FFTMappedVertex fftMappedVertex in CriticalPointsInFbxFile)
            {
                
                var polyVertex = controlMesh.IDMappersGetPolyVertex(fftMappedVertex.OptionalFBXFileIndexOfVertex);
                fftMappedVertex.PositionOfVertex = polyVertex.Point;
            }
        }
        /// <summary>
        /// Draws the fbx landmarks in cyan and the scan landmarks in red at their current cached
        /// positions.
        /// </summary>
        public void Draw()
        {
            Gfx.Cyan();
            foreach (FFTMappedVertex fftMappedVertex in CriticalPointsInFbxFile)
            {
                fftMappedVertex.PositionOfVertex.Draw();
            }
            Gfx.Red();
            foreach (FFTMappedVertex fftMappedVertex in CriticalPointsOnScanMesh)
            {

                fftMappedVertex.PositionOfVertex.Draw();
            }
            Gfx.Show(false);
        }
        #endregion

        // Only the types a saved tool holds may be read back from a tool file.
        private sealed class FaceFittingToolBinder : SerializationBinder
        {
            /// <summary>
            /// Matching is by full type name without generic arguments or array brackets, and the
            /// assembly name is ignored; an allowed type returns null and is bound as before. Any
            /// other type throws, and LoadFromFile then returns null as for any unreadable file.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Example: a name of the form IwTArray`1[[...]] is cut at the first bracket to
                // namespace plus IwTArray`1, which is the FullName of the open generic IwTArray<>.
                int bracket = typeName.IndexOf('[');
                string name = bracket < 0 ? typeName : typeName.Substring(0, bracket);
                if (name == typeof(FaceFittingTool).FullName || name == typeof(FFTMappedVertex).FullName
                    || name == typeof(IwVector3d).FullName || name == typeof(IwTArray<>).FullName)
                    return null;
                throw new SerializationException("Unexpected type in face fitting tool file: " + typeName);
            }
        }
    }
}
