/*
 * Flattens the selected vertices onto a plane through their centroid as one undoable move.
 * TopoMakePlanarCmd fits the plane normal from the selected points and falls back to the summed
 * vertex normals. The X, Y and Z variants set normalToUse to a unit axis, which then replaces the
 * fitted normal. Each vertex gets the offset from its position to its projection on the plane. The
 * offsets run through a move object kept for undo, and the same offsets go to the executive's
 * reference or symmetry snap.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.topomakexplanarcmd", 1)]
    public class TopoMakeXPlanarCmd : TopoMakePlanarCmd
    {
        #region Constructors

        public TopoMakeXPlanarCmd(SubDExecutive executive)
            : base(executive)
        {
            // A nonzero normal makes ExecuteInternal use the X axis instead of the fitted normal,
            // so the flattened vertices share one X coordinate.
            normalToUse = new IwVector3d(1, 0, 0);
        }

        #endregion Constructors

        #region Method Overrides

        public override string GetName()
        {
            return "Flatten X";
        }

        #endregion Method Overrides
    }

    [Serializable]
    [PersistedContract("psiw.subcommands.topomakezplanarcmd", 1)]
    public class TopoMakeZPlanarCmd : TopoMakePlanarCmd
    {
        #region Constructors

        public TopoMakeZPlanarCmd(SubDExecutive executive)
            : base(executive)
        {
            normalToUse = new IwVector3d(0, 0, 1);
        }

        #endregion Constructors

        #region Method Overrides

        public override string GetName()
        {
            return "Flatten Z";
        }

        #endregion Method Overrides
    }

    [Serializable]
    [PersistedContract("psiw.subcommands.topomakeyplanarcmd", 1)]
    public class TopoMakeYPlanarCmd : TopoMakePlanarCmd
    {
        #region Constructors

        public TopoMakeYPlanarCmd(SubDExecutive executive)
            : base(executive)
        {
            normalToUse = new IwVector3d(0, 1, 0);
        }

        #endregion Constructors

        #region Method Overrides

        public override string GetName()
        {
            return "Flatten Y";
        }

        #endregion Method Overrides
    }

    [Serializable]
    [PersistedContract("psiw.subcommands.topomakeplanarcmd", 1)]
    public class TopoMakePlanarCmd : SubDCommand
    {
        // persistable member variables

        [PersistedField(1)] private IwMoveVerticesPMO m_moveVerticesCMD;

        /// <summary>
        /// Zero means no fixed direction, so the base command keeps the fitted normal. Any vector
        /// longer than 1E-12 is unitized and used instead.
        /// </summary>
        [PersistedField(2)] protected IwVector3d normalToUse = new IwVector3d(0, 0, 0);

        #region Constructors

        public TopoMakePlanarCmd(SubDExecutive executive)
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
                    m_moveVerticesCMD?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        protected  override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);
            SubDExec.Invalidate(ValidationTypes.Geometry);

            IwTArray<IwPolyFace> selectedFaces = SubDExec.CurrentSelection.GetFacesAdjacentToSelection();

            IwTArray<IwPolyVertex> selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();

            IwTArray<IwVector3d> polyVertices = new IwTArray<IwVector3d>();
            foreach (IwPolyVertex v in selectedVertices)
            {
                polyVertices.Add(v.Point);
            }
            ImplicitPlane newPlane = IwGeometryUtilities.BestFitPlane(polyVertices);
            IwVector3d axis = newPlane.Axis;
            IwVector3d orgin = newPlane.Origin;
            
            // A near-zero axis means the best-fit plane failed, and the summed average normals of
            // the selected vertices stand in for it. This fallback and its NoChange exit run
            // before normalToUse is checked, so the fixed-axis variants can also return NoChange.
            if (axis.Length() < 1E-12)
            {
                //initial attempt to calculate plane failed
                IwVector3d bestFitNormal = new IwVector3d(0, 0, 0);
                foreach (IwPolyVertex v in selectedVertices)
                {
                    IwVector3d resultingVector = v.ComputeAverageNormal();
                    bestFitNormal += resultingVector;
                }
                // Comparing the squared length with 1E-24 matches the 1E-12 length limit above.
                // Normals that cancel each other out give no direction, and nothing moves.
                if (bestFitNormal.LengthSquared() < 1E-24)
                {
                    return GeomCommandExecutionResult.NoChange;
                }
                bestFitNormal.Unitize();
                axis = bestFitNormal;
            }

            Dictionary<IwPolyVertex, IwVector3d> moveVertices = new Dictionary<IwPolyVertex, IwVector3d>();

            // For example, normalToUse (0,0,2) unitizes to (0,0,1), and the fitted or fallback
            // axis is discarded.
            if (normalToUse.Length() > 1E-12)
            {
                axis = normalToUse;
                axis.Unitize();
            }
            // The fitted origin is discarded, and the plane passes through the centroid of the
            // selected vertices instead.
            orgin = new IwVector3d(0, 0, 0);
            foreach (IwPolyVertex v in selectedVertices)
            {
                orgin += v.Point;
            }
            orgin /= selectedVertices.Size;

            IwVector3d projectedPoint = default;
            // Worked example with axis (0,0,1): vertices at z = 0, 2 and 4 have centroid z = 2, so
            // their offsets are +2, 0 and -2 along Z.
            foreach (IwPolyVertex v in selectedVertices)
            {
                IwGeometryUtilities.PointProjectToPlane(v.Point, orgin, axis, out projectedPoint);
                IwVector3d result = projectedPoint - v.Point;
                moveVertices.Add(v, result);
            }

            // The offsets are applied first and then handed unchanged to the snap, which works on
            // the same vertex keys.
            m_moveVerticesCMD = new IwMoveVerticesPMO(moveVertices, false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveVertices);

            return new GeomCommandExecutionResult((GeomOperationTypes)31);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
            return (GeomOperationTypes)15;
        }

        public override string GetName()
        {
            return "Flatten";
        }

        #endregion Method Overrides
    }
}
