/*
 * Defines a persisted base command for cylinder and cone face groups that adds top-point and
 * top-center parameters and three object-selection lists. Most parameters live in the base value
 * store under their own property name as key, read with GetValue and written with SetValue.
 * Distance setters snap and truncate the number before storing it. TopCenterSelection is the
 * exception: it is a plain auto-property whose backing field is persisted directly. The three
 * selection-list names are matched by position to the three entries in each list that
 * GetObjectTypesToImport builds.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Concurrent;

namespace Teltazo.CommandModes
{
    [PersistedContract("psiw.commandmodes.abstractcylconefacegroupcmd", 1)]
    public class AbstractCylConeFaceGroupCmd : AbstractCreateAnalyticFaceGroupCmd
    {
        #region Command Parameters
        [Param(Title = ("Top Point"), Default = false, ControlFlags = ParameterControlTypes.SelectionList0), DialogDefaultable]
        public bool TopPointOptions
        {
            // The setter calls SetValue only when the value differs from the stored one, so
            // assigning the current value does nothing.
            get { return GetValue<bool>("TopPointOptions"); }
            set { if (TopPointOptions != value) SetValue("TopPointOptions", value); }
        }
        [DistanceParam(DistanceUnits.Relative, Title = ("Top Center X"), Default = 100.0, Inc = 1), DialogDefaultable]
        public Distance TopCenterX
        {
            get { return GetValue<Distance>("TopCenterX"); }
            // The value goes through IwMath.SnapAndTruncate before it is stored, so reading it
            // back can return a slightly different number than the one assigned.
            set { SetValue("TopCenterX", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }
        [DistanceParam(DistanceUnits.Relative, Title = ("Top Center Y"), Default = 100.0, Inc = 1), DialogDefaultable]
        public Distance TopCenterY
        {
            get { return GetValue<Distance>("TopCenterY"); }
            set { SetValue("TopCenterY", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }
        [DistanceParam(DistanceUnits.Relative, Title = ("Top Center Z"), Default = 100.0, Inc = 1), DialogDefaultable]
        public Distance TopCenterZ
        {
            get { return GetValue<Distance>("TopCenterZ"); }
            set { SetValue("TopCenterZ", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }
        [Param(Title = ("Top Center Definition:"), Default = IwOriginDefinitionType.ClosestPointTo), DialogDefaultable]
        public IwOriginDefinitionType TopCenterDefinition
        {
            get { return GetValue<IwOriginDefinitionType>("TopCenterDefinition"); }
            set { SetValue("TopCenterDefinition", value); }
        }
        /// <summary>
        /// This parameter does not use GetValue/SetValue; its compiler-generated field is persisted
        /// through the field-targeted attribute with id 1.
        /// </summary>
        [Param(Title = "TopCenterSelection", Default = false, ControlFlags = ParameterControlTypes.SelectionList2), DialogDefaultable]
        [field: PersistedField(1)]
        public bool TopCenterSelection
        {
            get;
            set;
        }

        #endregion


        //-------------------------------------------------------------
        #region Constructors
        public AbstractCylConeFaceGroupCmd(GraphNode executive) : base(executive) { }
        #endregion
        //==============================================================
        // CommandInterface Methods

        #region Command Interface Methods

        public override IwTArray<string> GetSelectionListNames()
        {
            // The order is positional: entry i here pairs with entry i of both lists built in
            // GetObjectTypesToImport, so adding or reordering a name means changing those lists
            // too.
            return new IwTArray<string>() { "Pick New Origin", "Pick New Axis", "Pick New Top Point" }; ;
        }
        public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
        {
            // One importable type per selection list, all VPGARealBrepObject; the out filter list
            // below is filled in parallel so both lists have the same length as the name list.
            IwTArray<Type> types = new IwTArray<Type>();
            types.Add(typeof(VPGARealBrepObject));
            types.Add(typeof(VPGARealBrepObject));
            types.Add(typeof(VPGARealBrepObject));
            subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
            // The OR of the three flags lets each selection list accept a vertex, an edge or a
            // face.
            IwSubObjectFilterType flt = IwSubObjectFilterType.Vertex | IwSubObjectFilterType.Edge | IwSubObjectFilterType.Face;
            subObjectFilterTypes.Add(flt);
            subObjectFilterTypes.Add(flt);
            subObjectFilterTypes.Add(flt);

            return types;
        }
        #endregion
    }
}
