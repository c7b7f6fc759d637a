/*
 * A sketch command that pulls external reference geometry into its sketch by handing its own
 * settings to the enclosing SketchContainerCmd. Executing the command copies the external
 * selection and the construction and frozen flags onto that container, invalidates it and reruns
 * it. Finish either commits or deletes the edit inside a diagnostic journal mutation, then
 * disposes the command. Picking is limited to real brep and sketch objects, with every sub-object
 * type allowed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.CommandModes;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.AvaloniaUI
{
	/// <summary>
	/// SelectionList0 is the only member here marked PersistedField; the other dialog parameters
	/// are read and written through GetValue/SetValue by name.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.avaloniaui.importreferencegeometrytosketchcmd", 1)]
	public class ImportReferenceGeometryToSketchCmd : AbstractTopLevelCommand
	{
		[Param(Title="SelectionList0", Default=false, ControlFlags=ParameterControlTypes.None)]
		[DialogDefaultable]
		[field: PersistedField(1)]
		public bool SelectionList0
		{
			get;
			set;
		}
		[Param(Title="Import Operation", Default=IwSketchImportOperation.Projection, ToolTip="Select the operation used to import geometry to the sketch")]
		[DialogDefaultable]
		public IwSketchImportOperation ImportOperation
		{
			get => GetValue<IwSketchImportOperation>(nameof(ImportOperation)); 
			set	=> SetValue(nameof(ImportOperation), value);
		}
		[Param(Title="Make Construction Geometry", Default=true, ToolTip="Make imported geometry construction geometry")]
		[DialogDefaultable]
		public bool MakeConstructionGeometry
		{
			get => GetValue<bool>(nameof(MakeConstructionGeometry)); 
			set	=> SetValue(nameof(MakeConstructionGeometry), value);
		}
		[Param(Title="Keep Ref. (Freezes Geometry)", Default=true, ToolTip="If checked the imported geometry remains frozen and is a reference to the original")]
		[DialogDefaultable]
		public bool ImportAsFrozen
		{
			get => GetValue<bool>(nameof(ImportAsFrozen)); 
			set	=> SetValue(nameof(ImportAsFrozen), value);
		}

		static public string	GetToolTip() => "Import External Reference Geometry Into Sketch";
		static public string	GetCommandName() => "Import";

		static public string	GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Sketch/Import_Geometry_32.png";
		static public string	GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Sketch/Import_Geometry_24.png";
		/// <summary>
		/// The command's icon URI is built from the GetURI24Resource string.
		/// </summary>
		public override Uri		GetURI() => new (GetURI24Resource());
	
		public	override string	GetTypeName()	=> GetCommandName();

		/// <summary>
		/// A single selection list, so the picked geometry arrives as one list.
		/// </summary>
		public override IwTArray<string>	GetSelectionListNames()=> new(){"Imported Geometry"};

		public ImportReferenceGeometryToSketchCmd(VPGASketchObject parent) : base(parent)
		{
			// Starts with an empty external selection list, which ExecuteInternal later passes on
			// to the container.
			ExternalSelection=new ExternalSelectionsList();
		}
		public override void UpdateCommandIfInvalid()
		{	
			// Updating when invalid just reruns the execution, and its result is ignored.
			PublicExecuteInternal();
		}

		protected override GeomCommandExecutionResult	ExecuteInternal()
		{
			// The sketch object's parent is expected to be the SketchContainerCmd that does the
			// actual import.
			SketchContainerCmd	skcmd=((Parent as VPGASketchObject).Parent) as SketchContainerCmd;			//? must have this sketch on the command stack somewhere

			skcmd.Invalidate(ValidationTypes.Geometry|ValidationTypes.SketchConstraints|ValidationTypes.Geometry|ValidationTypes.AllGraphics);
			// The container gets a new list built from this command's selection rather than this
			// command's list object itself.
			skcmd.ExternalSelection=new (ExternalSelection);
			// The container's selection lists are refreshed before the flags are copied, and it is
			// rerun last, after the invalidation above has marked it as needing an update.
			skcmd.UpdateAllCommandSelectionLists();
			skcmd.ImportAsFrozen=ImportAsFrozen;
			skcmd.MakeConstructionGeometry=MakeConstructionGeometry;
			skcmd.SketchObject.SketchExec.GeometryModifiedDuringEdit=true;

			skcmd.UpdateCommandIfInvalid();
			return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
		}

		public void	Finish(bool cancel)
		{
			// The journal entry is labelled "Delete" when cancelled and "CommitAndDispose"
			// otherwise; diag may be null, so Complete is called conditionally.
			using (DiagnosticSessionRecorder.Mutation diag=DiagnosticTopLevelJournal.Begin(this, cancel ? "Delete" : "CommitAndDispose"))
			{
				// Accept the edit and turn on the geometry below
				if (!cancel)
				{
					// On commit the commands below are re-enabled, updates are switched back on,
					// and the command is invalidated and executed once more so the import is
					// applied.
					TurnOnBelowMeInCommandStack();
					DisableCommandUpdateMethod=false;
					Invalidate(ValidationTypes.Geometry | ValidationTypes.SketchConstraints | ValidationTypes.Geometry | ValidationTypes.AllGraphics);
					_=PublicExecuteInternal();
				}
				// Ensure whoever called this command has disposed the command after we return or it will be left on the command stack
				Dispose();
				diag?.Complete();
			}
		}
		/// <summary>
		/// The two lists are parallel: filter entry i applies to type entry i, so both must grow
		/// together.
		/// </summary>
		public	override IwTArray<Type>	GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType>	subObjectFilterTypes)
		{
			IwTArray<Type>	selectionTypes=new IwTArray<Type>();
			selectionTypes.Add(typeof(VPGARealBrepObject));
			selectionTypes.Add(typeof(VPGASketchObject));

			subObjectFilterTypes=new IwTArray<IwSubObjectFilterType>();
			IwSubObjectFilterType	ssubtype=IwSubObjectFilterType.AllSubObjectTypes;
			subObjectFilterTypes.Add(ssubtype);		// for VPGARealBrepOjbect
			subObjectFilterTypes.Add(ssubtype);		// for VPGASketchObject
			return selectionTypes;
		}
	}
}
