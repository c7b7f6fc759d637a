/*
 * Splits stock breps into separate bodies using cutter breps. Stock and cutter ids are persisted,
 * and on every run they are resolved to world-space copies, with any id that yields null skipped.
 * IwMerge.BrepCutter receives the three persisted flags and fills three result lists, which are
 * joined into one. The existing output objects are then trimmed or extended to match that count,
 * and each one receives one resulting brep.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using System;

namespace Teltazo.CommandModes
{
	[Serializable]
	[PersistedContract("psiw.commandmodes.brepcuttercmd", 1)]
	public class BrepCutterCmd : AbstractTopLevelBrepCommand
	{
		#region Public Constants
		static public string GetToolTip() { return "Cut breps into seperate volumes"; }
		static public string GetCommandName() { return "Cutter"; }

		static public string GetURI24Resource() { return "avares://PowerSurfacingStudio/Resources/Brep/S_Cutter_24.png"; }
		static public string GetURI32Resource() { return "avares://PowerSurfacingStudio/Resources/Brep/S_Cutter_32.png"; }

		public override Uri GetURI() { return new Uri(GetURI24Resource()); }
		public override string GetTypeName() { return GetCommandName(); }
		#endregion

		#region Persisted Fields
		/// <summary>
		/// These three flags are passed straight to IwMerge.BrepCutter.
		/// </summary>
		[field: PersistedField(1)]
		public bool StockInsideCutter { get; set; }
		[field: PersistedField(2)]
		public bool StockOutsideCutter { get; set; }
		[field: PersistedField(3)]
		public bool CutterOutsideStock { get; set; }

		/// <summary>
		/// Each run resolves these ids to fresh world-space copies, so the cutters always reflect
		/// the current geometry.
		/// </summary>
		[PersistedField(4)]
		public IwTArray<Guid> CuttersIds = new();

		[PersistedField(5)]
		public IwTArray<Guid> StocksIds = new();
		#endregion

		#region Constructor/Destructor
		public BrepCutterCmd(PartHistoryContainer parent) : base(parent) { }

		/// <summary>
		/// Each stock body is listed by id and registered as an input, as cutters are when picked.
		/// </summary>
		public BrepCutterCmd(PartHistoryContainer parent, IwTArray<VPGABrepObject> stockObjects) : this(parent)
		{
			foreach (VPGABrepObject stock in stockObjects)
			{
				StocksIds.Add(stock.UniqueGUID);
				AddInput(stock);
			}
		}
		#endregion

		#region api
		protected override void Dispose(bool disposing)
		{
			if (IsDisposed == false)
			{
				if (disposing)
				{
					CuttersIds.Dispose();
					StocksIds.Dispose();
				}

				base.Dispose(disposing);
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// Both id lists must be non-empty. Ids that fail to resolve are dropped silently
			// later, so the brep lists may still end up smaller, or even empty.
			if ((CuttersIds.Size == 0) || (StocksIds.Size == 0)) return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.Error);

			IwTArray<IwBrep> stocks = new();
			IwTArray<IwBrep> cutters = new();

			foreach (Guid cutterID in CuttersIds)
			{
				IwBrep? cutterBrep = GlobalLibrary.GlobalCallback.GetWorldSpaceGeometryCopyFromUniqueID(cutterID);

				if (cutterBrep != null)
				{
					cutters.Add(cutterBrep);
				}
			}

			foreach (Guid stockId in StocksIds)
			{
				IwBrep? stockBrep = GlobalLibrary.GlobalCallback.GetWorldSpaceGeometryCopyFromUniqueID(stockId);

				if (stockBrep != null)
				{
					stocks.Add(stockBrep);
				}
			}

			IwTArray<IwBrep> insideStockOutsideCutter = new();
			IwTArray<IwBrep> insideStockInsideCutter = new();
			IwTArray<IwBrep> insideCutter = new();
			
			IwMerge.BrepCutter(StockOutsideCutter, StockInsideCutter, CutterOutsideStock, stocks, cutters, insideStockOutsideCutter, insideStockInsideCutter, insideCutter);

			// Pieces are joined in list order: stock outside cutter, then stock inside cutter,
			// then cutter pieces. Output index i receives piece i in that order.
			insideStockOutsideCutter.Append(insideStockInsideCutter);
			insideStockOutsideCutter.Append(insideCutter);

			IwTArray<VPGABrepObject> stockGeoms = GetInputBrepObjects();
			IwTArray<VPGABrepObject> breps = GetResultingBrepObjects();

			// Existing outputs are reused. With 5 outputs and 3 pieces, the last two are disposed
			// and removed from the end.
			while (breps.Size > insideStockOutsideCutter.Size)
			{
				breps.LastElement.Dispose();
				breps.RemoveLast();
			}

			// With 2 outputs and 4 pieces, two new hidden outputs are created. They take their
			// attributes from the first input brep object and are registered as outputs.
			while (insideStockOutsideCutter.Size > breps.Size)
			{
				IwBrep brep = new IwBrep();

				VPGABrepObject outputObject = new VPGABrepObject(Global.OpenContext.GraphicObjContainer, brep);
				outputObject.IsNodeVisible = false;

				stockGeoms[0].CopyAttributesTo(outputObject);

				breps.Add(outputObject);

				AddOutput(outputObject);
			}
			
			for(int i = 0; i < insideStockOutsideCutter.Size; i++)
			{
				VPGABrepObject outputBrep = breps[i];
				outputBrep.Brep = insideStockOutsideCutter[i];
				// Every output in use is made visible, including newly created ones.
				outputBrep.IsNodeVisible = true;
			}

			Validate(ValidationTypes.Geometry | ValidationTypes.AllGraphics);

			return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.Error);
		}
		#endregion
	}

}
