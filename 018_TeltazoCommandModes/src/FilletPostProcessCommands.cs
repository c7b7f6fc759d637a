/*
 * Holds the persisted filleting settings of an abstract brep command and rounds the edges of a
 * swept solid after it is built. PostProcessSweepFillets sorts the brep's faces by their tag
 * attribute into bottom caps, top caps and side faces. It then builds one constant-radius fillet
 * group for each enabled option, stamps each group with this command's GUID and registers the
 * matching edges. All groups go to the fillet engine in a single RoundBrepEdges call. GetTypeName
 * maps the post-creation operation to a short label, and every property reads and writes a stored
 * value keyed by its own name.
 */
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Fillet;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Registers this class under a persisted contract name with version 1.
    /// </summary>
    [PersistedContract("psiw.commandmodes.filletpostprocesscommands", 1)]
    public abstract class FilletPostProcessCommands : AbstractInteractiveBrepCommand
    {
        // Tag types of a swept solid's end caps (IwLoftCurvesNMO tags bottom caps 15 and top caps 11).
        private const int IW_TAG_end_bottom = 15;
        private const int IW_TAG_end_top = 11;

        public FilletPostProcessCommands(GraphNode parent) : base(parent)
        {
        }

        /// <summary>
        /// Hidden from the user interface by its control flag, but still stored and defaultable
        /// from dialogs like the other options.
        /// </summary>
        [Param(Title = "Filleting Options", Default = false, ControlFlags = ParameterControlTypes.NotInUserInterface)]
        [DialogDefaultable]
        public bool FilletOptions 
        { 
            get 
            { 
                // The key string must match the one used in the setter, or the two will address
                // different stored values.
                return GetValue<bool>("FilletOptions");
            } 
            set
            {
                // Writes only when the value actually differs, so assigning the current value
                // stores nothing.
                if (value != FilletOptions) SetValue("FilletOptions", value);
            }
        }

        [DistanceParam(DistanceUnits.Inches, TabOrder = 1, Title = "Fillet Radius", Default = 0, Inc = 1)]
        [DialogDefaultable]
        public Distance FilletRadius
        {
            get
            {
                return GetValue<Distance>("FilletRadius");
            }
            set
            {
                // The incoming distance goes through IwMath.SnapAndTruncate before it is stored.
                // Unlike the bool setters, this one writes even when the value is unchanged.
                SetValue("FilletRadius", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)));
            }
        }

        [Param(Title = "Fillet Profile Type:", Default = FilletCrossSectionType.CircularArc)]
        [DialogDefaultable]
        public FilletCrossSectionType FilletProfileType
        {
            get
            {
                return GetValue<FilletCrossSectionType>("FilletProfileType");
            }
            set
            {
                SetValue("FilletProfileType", value);
            }
        }

        [Param(Title = "Fillet Bottom Face", Default = true)]
        [DialogDefaultable]
        public bool FilletBottomFace
        {
            get
            {
                return GetValue<bool>("FilletBottomFace");
            }
            set
            {
                if (value != FilletBottomFace) SetValue("FilletBottomFace", value);
            }
        }

        [Param(Title = "Fillet Top Face", Default = true)]
        [DialogDefaultable]
        public bool FilletTopFace
        {
            get
            {
                return GetValue<bool>("FilletTopFace");
            }
            set
            {
                if (value != FilletTopFace) SetValue("FilletTopFace", value);
            }
        }

        [Param(Title = "Fillet Side Edges", Default = true)]
        [DialogDefaultable]
        public bool FilletSideEdges
        {
            get
            {
                return GetValue<bool>("FilletSideEdges");
            }
            set
            {
                if (value != FilletSideEdges) SetValue("FilletSideEdges", value);
            }
        }

        /// <summary>
        /// Shown as read-only in the dialog and defaults to false; PostProcessSweepFillets never
        /// reads it.
        /// </summary>
        [Param(Title = "Fillet Intersection Edges", Default = false, ControlFlags = ParameterControlTypes.ReadOnly)]
        [DialogDefaultable]
        public bool FilletIntersectinoEdges
        {
            get
            {
                return GetValue<bool>("FilletIntersectinoEdges");
            }
            set
            {
                if (value != FilletIntersectinoEdges) SetValue("FilletIntersectinoEdges", value);
            }
        }

        public IwStatus PostProcessBooleanFillets(IwBrep brep)
        {
            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Returns a display label for the six handled operation values and null for any other
        /// value, so callers must allow for a null name.
        /// </summary>
        public override string GetTypeName()
        {
            if (PostCreationOperation == IwPostCreationOperation.Cutting)
            {
                return "Cut";
            }
            else if (PostCreationOperation == IwPostCreationOperation.Combine)
            {
                return "Union";
            }
            else if (PostCreationOperation == IwPostCreationOperation.Intersection)
            {
                return "Intersection";
            }
            else if (PostCreationOperation == IwPostCreationOperation.InverseCutting)
            {
                return "Inv Cut";
            }
            else if (PostCreationOperation == IwPostCreationOperation.Merge)
            {
                return "Merge";
            }
            else if (PostCreationOperation == IwPostCreationOperation.Sew)
            {
                return "Sew";
            }
            return null;
        }

        public IwStatus PostProcessSweepFillets(IwBrep brep)
        {
            // A radius of zero or less skips all filleting and returns success with the brep
            // untouched.
            if (FilletRadius.DistanceInUnits > 0)
            {
                HashSet<IwFace> bottomCapFaces = new HashSet<IwFace>();
                HashSet<IwFace> topCapFaces = new HashSet<IwFace>();
                HashSet<IwFace> sideFaces = new HashSet<IwFace>();

                foreach (IwFace face in brep.GetFaces())
                {
                    // Faces without a tag attribute land in none of the three sets. Their edges
                    // are never taken by the cap loops, and they make any edge touching them fail
                    // the side-edge test below.
                    IwTagAttribute tagAttribute = face.FindAttribute(IwTagAttribute.TagEdgeIdentifier) as IwTagAttribute;

                    if (tagAttribute != null)
                    {
                        // Only the two cap tag types are told apart; every other tagged face
                        // counts as a side face.
                        if (tagAttribute.FirstTagType == IW_TAG_end_bottom)
                        {
                            bottomCapFaces.Add(face);
                        }
                        else if (tagAttribute.FirstTagType == IW_TAG_end_top)
                        {
                            topCapFaces.Add(face);
                        }
                        else
                        {
                            sideFaces.Add(face);
                        }
                    }
                }
                // Each enabled option below appends exactly one group, so this holds zero to three
                // groups.
                IwTArray<CFilletGroup> filletGroups = new IwTArray<CFilletGroup>();

                if (FilletBottomFace)
                {  
                    CFilletGroup filletGroup = new CFilletGroup();
                    filletGroup.TopLevelCommandGuid = UniqueGUID;
                    // The group's index is read before Add, so it is the slot the group lands in.
                    // For example, with bottom and top both enabled, the bottom group gets 0 and
                    // the top group gets 1. It is passed by ref to each AddEdgeUniqueNew call, so
                    // the call can change it.
                    int sGrpIndex = filletGroups.Size;
                    filletGroups.Add(filletGroup);

                    filletGroup.CrossSectionType = FilletProfileType;
                    filletGroup.Radii = new IwTArray<double>();
                    filletGroup.Radii.Add(FilletRadius.DistanceInUnits);
                    filletGroup.SolverType = FilletShapeType.ConstantRadius;
                    filletGroup.Active = true;

                    IwTArray<IwFace> brepFaces = brep.GetFaces();
                    foreach (IwFace capFace in bottomCapFaces)
                    {
                        foreach (IwEdge edge in capFace.GetEdges())
                        {
                            IwVector3d edgeMidPoint = new IwVector3d();
                            // The point at parameter 0.5 goes to the fillet interface with the
                            // edge as a reference point on it.
                            edge.EvaluatePoint(0.5, out edgeMidPoint);
                            // The same UniqueId is given as both start and end, with forward
                            // orientation, so each edge is added whole to the group at sGrpIndex.
                            IwFilletInterface.AddEdgeUniqueNew(brep, edge.UniqueId, edge.UniqueId, IwOrientationType.Forward, filletGroups, ref sGrpIndex, 0.0, 1, edgeMidPoint);
                        }
                    }
                }

                // Same steps as the bottom-cap block, applied to the top-cap faces in a separate
                // group, so the two caps can be enabled independently.
                if (FilletTopFace)
                {  
                    CFilletGroup filletGroup = new CFilletGroup();
                    filletGroup.TopLevelCommandGuid = UniqueGUID;
                    int sGrpIndex = filletGroups.Size;
                    filletGroups.Add(filletGroup);

                    filletGroup.CrossSectionType = FilletProfileType;
                    filletGroup.Radii = new IwTArray<double>();
                    filletGroup.Radii.Add(FilletRadius.DistanceInUnits);
                    filletGroup.SolverType = FilletShapeType.ConstantRadius;
                    filletGroup.Active = true;

                    IwTArray<IwFace> brepFaces = brep.GetFaces();
                    foreach (IwFace capFace in topCapFaces)
                    {
                        foreach (IwEdge edge in capFace.GetEdges())
                        {
                            IwVector3d edgeMidPoint = new IwVector3d();
                            edge.EvaluatePoint(0.5, out edgeMidPoint);
                            IwFilletInterface.AddEdgeUniqueNew(brep, edge.UniqueId, edge.UniqueId, IwOrientationType.Forward, filletGroups, ref sGrpIndex, 0.0, 1, edgeMidPoint);
                        }
                    }
                }
                // Side edges are found by scanning every brep edge rather than the side faces.
                // This avoids the edges where a side face meets a cap, which belong to the cap
                // groups.
                if (FilletSideEdges)
                {  
                    CFilletGroup filletGroup = new CFilletGroup();
                    filletGroup.TopLevelCommandGuid = UniqueGUID;
                    int sGrpIndex = filletGroups.Size;
                    filletGroups.Add(filletGroup);

                    filletGroup.CrossSectionType = FilletProfileType;
                    filletGroup.Radii = new IwTArray<double>();
                    filletGroup.Radii.Add(FilletRadius.DistanceInUnits);
                    filletGroup.SolverType = FilletShapeType.ConstantRadius;
                    filletGroup.Active = true;

                    IwTArray<IwEdge> edgeIndices = brep.GetEdges();
                    IwTArray<IwFace> faces = new IwTArray<IwFace>();

                    foreach (IwEdge edge in edgeIndices)
                    {
                        // The same faces array is passed for every edge.
                        edge.GetFaces(faces);
                        bool isSideEdge = true;
                        foreach (IwFace face in faces)
                        {
                            // One adjacent face outside the side set, such as a cap, an untagged
                            // face or a face of another part, disqualifies the edge.
                            if (!sideFaces.Contains(face))
                            {
                                isSideEdge = false;
                                break;
                            }
                        }
                        if (isSideEdge)
                        {
                            IwVector3d edgeMidPoint = new IwVector3d();
                            edge.EvaluatePoint(0.5, out edgeMidPoint);
                            IwFilletInterface.AddEdgeUniqueNew(brep, edge.UniqueId, edge.UniqueId, IwOrientationType.Forward, filletGroups, ref sGrpIndex, 0.0, 1, edgeMidPoint);
                        }
                    }
                }

                // All groups are rounded together over the range from 0 to Size. If no option is
                // enabled, that range is empty.
                IwStatus error = IwFilletInterface.RoundBrepEdges(   brep, 
                                                        false, 
                                                        false, 
                                                        filletGroups, 
                                                        0, 
                                                        filletGroups.Size,
                                                        IwFilletType.TypeG1Strong, 
                                                        false,
                                                        false,
                                                        null);

                // Any non-success status is reduced to the generic Error after the assert message,
                // so the specific fillet status is not passed on.
                if ( error != IwStatus.IW_SUCCESS )
                {
                    IwAssert.Message("Unknown Fillet Error");
                    return IwStatus.Error;
                }
            }
            return IwStatus.IW_SUCCESS;
        }
    }
}
