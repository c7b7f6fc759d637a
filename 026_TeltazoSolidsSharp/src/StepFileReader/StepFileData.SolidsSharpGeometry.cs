/*
 * Turns parsed STEP entities into geometry. Advanced B-rep parts are converted in parallel worker
 * tasks. After that, colours from styled items are attached, an assembly tree is built from usage
 * occurrences, and a part summary is appended to the read log. Tessellated shape representations
 * are turned into poly-breps by a separate path. The stages share state: each entity's
 * IwObjectReference links it to its converted object, importedOrdinals maps breps to part
 * ordinals, and ImportIssues collects messages. Conversion clears and then sets those references,
 * so the presentation and assembly steps must run after it.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Internal;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.StepFileReader
{
	public partial class StepFileData
	{
		/// <summary>
		/// RGB colours are clamped per component. Predefined colour names are matched after
		/// trimming and lower-casing, so "  Grey " becomes "grey" and gives (0.5, 0.5, 0.5). Any
		/// other colour kind or unknown name returns false and leaves color at its default.
		/// </summary>
		private static bool TryGetPresentationColor(FillAreaStyleColour fillAreaColor, out IwVector3d color)
		{
			color = default;

			if (fillAreaColor?.FillColour is ColourRgb rgbStyle)
			{
				color = new IwVector3d(
					CanonicalizeStepColorComponent(rgbStyle.Red),
					CanonicalizeStepColorComponent(rgbStyle.Green),
					CanonicalizeStepColorComponent(rgbStyle.Blue));
				return true;
			}

			// Reached only when the fill colour is not RGB. A null fillAreaColor also ends here,
			// because a null is not a DraughtingPreDefinedColour.
			if (fillAreaColor?.FillColour is not DraughtingPreDefinedColour predefined ||
				string.IsNullOrWhiteSpace(predefined.Name))
			{
				return false;
			}

			switch (predefined.Name.Trim().ToLowerInvariant())
			{
				case "black":
					color = new IwVector3d(0.0, 0.0, 0.0);
					return true;
				case "blue":
					color = new IwVector3d(0.0, 0.0, 1.0);
					return true;
				case "green":
					color = new IwVector3d(0.0, 1.0, 0.0);
					return true;
				case "cyan":
					color = new IwVector3d(0.0, 1.0, 1.0);
					return true;
				case "red":
					color = new IwVector3d(1.0, 0.0, 0.0);
					return true;
				case "magenta":
					color = new IwVector3d(1.0, 0.0, 1.0);
					return true;
				case "yellow":
					color = new IwVector3d(1.0, 1.0, 0.0);
					return true;
				case "white":
					color = new IwVector3d(1.0, 1.0, 1.0);
					return true;
				case "gray":
				case "grey":
					color = new IwVector3d(0.5, 0.5, 0.5);
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Maps the outer shell and every void shell of each converted manifold solid to its brep,
		/// so a style attached to a shell colours the whole solid. Solids whose reference is not an
		/// IwBrep are skipped. A shell listed by two solids keeps the later solid, because the
		/// indexer overwrites.
		/// </summary>
		private Dictionary<Shell, IwBrep> GetPresentationShellOwners()
		{
			var owners = new Dictionary<Shell, IwBrep>();

			foreach (var brepEntity in Entities.OfType<ManifoldSolidBrep>())
			{
				var brep = brepEntity.IwObjectReference as IwBrep;
				if (brep == null)
				{
					continue;
				}

				if (brepEntity.Outer != null)
				{
					owners[brepEntity.Outer] = brep;
				}

				if (brepEntity is BrepWithVoids breppedWithVoids)
				{
					foreach (var shell in breppedWithVoids.Voids)
					{
						if (shell != null)
						{
							owners[shell] = brep;
						}
					}
				}
			}

			return owners;
		}

		/// <summary>
		/// A shell owned by a converted solid resolves to that brep. Any other item resolves to its
		/// own converted object, and a null item resolves to null.
		/// </summary>
		private static IwAObject GetPresentationTarget(StepEntity item, IReadOnlyDictionary<Shell, IwBrep> shellOwners)
		{
			if (item is Shell shell && shellOwners.TryGetValue(shell, out var brep))
			{
				return brep;
			}

			return item?.IwObjectReference;
		}

		/// <summary>
		/// Walks the chain of presentation style assignment, surface style usage, side style, fill
		/// area and fill area style, then yields each colour lazily. An entry of another type at
		/// any level is skipped without stopping the walk.
		/// </summary>
		private static IEnumerable<FillAreaStyleColour> GetFillAreaColors(IEnumerable<StepEntity> styles)
		{
			foreach (var presentationStyle in styles.OfType<PresentationStyleAssignment>())
			{
				foreach (var usage in presentationStyle.Styles.OfType<SurfaceStyleUsage>())
				{
					if (usage.Style is not SurfaceSideStyle sideStyle)
					{
						continue;
					}

					foreach (var fillArea in sideStyle.Styles.OfType<SurfaceStyleFillArea>())
					{
						if (fillArea.FillArea is not FillAreaStyle fillStyle)
						{
							continue;
						}

						foreach (var fillAreaColor in fillStyle.FillStyles.OfType<FillAreaStyleColour>())
						{
							yield return fillAreaColor;
						}
					}
				}
			}
		}

		/// <summary>
		/// Items with no converted object are ignored. Each recognised colour replaces the RGB
		/// front colour attribute, so when several colours are yielded the last one is kept.
		/// </summary>
		private static void ApplyPresentationStyles(
			StepEntity item,
			IEnumerable<StepEntity> styles,
			IReadOnlyDictionary<Shell, IwBrep> shellOwners)
		{
			var target = GetPresentationTarget(item, shellOwners);
			if (target == null)
			{
				return;
			}

			foreach (var fillAreaColor in GetFillAreaColors(styles))
			{
				if (TryGetPresentationColor(fillAreaColor, out var color))
				{
					target.AddOrReplaceAttribute(new IwVector3dAttribute(
						(int)IwAttributeType.RGBFrontColorAttribute,
						color,
						IwAttributeBehaviorType.Copy));
				}
			}
		}

		/// <summary>
		/// Plain styled items are applied first, then overriding styled items, each in Id order.
		/// Because the second loop runs last, its colour replaces one set earlier on the same
		/// target.
		/// </summary>
		internal void CreatePresentationAttributes()
		{
			var shellOwners = GetPresentationShellOwners();

			foreach (var styledItem in Entities.OfType<StyledItem>().OrderBy(item => item.Id))
			{
				ApplyPresentationStyles(styledItem.Item, styledItem.Styles, shellOwners);
			}

			foreach (var overriddenStyle in Entities.OfType<OverRidingStyledItem>().OrderBy(item => item.Id))
			{
				ApplyPresentationStyles(overriddenStyle.Item, overriddenStyle.Styles, shellOwners);
			}
		}

		/// <summary>
		/// Create SolidsSharp <see cref="IwBrep"/>s for every advanced B-rep entity in the useable STEP entities.
		/// </summary>
		/// <param name="result"> The output. </param>
		public void CreateSolidsSharpGeometry(
			FileTranslationResult result,
			BackgroundWorker worker = null,
			string shortName = null)
		{
			// Passes no part selection, so every part is eligible.
			CreateSolidsSharpGeometry(result, worker, shortName, null);
		}

		/// <summary>
		/// Creates SolidsSharp parts for the requested advanced B-rep STEP shapes.
		/// </summary>
		/// <param name="result">The output collection.</param>
		/// <param name="worker">The background worker responsible for progress reporting.</param>
		/// <param name="shortName">The file name used in progress reports.</param>
		/// <param name="selectedPartOrdinals">
		/// One-based ordinals from <see cref="GetImportItems"/>. Use <see langword="null"/> or an empty
		/// collection to import every part.
		/// </param>
		public void CreateSolidsSharpGeometry(
			FileTranslationResult result,
			BackgroundWorker worker,
			string shortName,
			IReadOnlyCollection<int> selectedPartOrdinals)
		{
			// Passes no trace scope and no face selection.
			CreateSolidsSharpGeometry(result, worker, shortName, selectedPartOrdinals, null, null);
		}

		/// <summary>
		/// Creates SolidsSharp parts for the requested STEP shapes and optional selected model faces.
		/// </summary>
		/// <param name="result">The output collection.</param>
		/// <param name="worker">The background worker responsible for progress reporting.</param>
		/// <param name="shortName">The file name used in progress reports.</param>
		/// <param name="selectedPartOrdinals">
		/// One-based ordinals from <see cref="GetImportItems"/>. Use <see langword="null"/> or an empty
		/// collection to import every part.
		/// </param>
		/// <param name="beginPart">
		/// Optional caller-created trace scope for each selected B-rep before topology construction starts.
		/// </param>
		public void CreateSolidsSharpGeometry(
			FileTranslationResult result,
			BackgroundWorker worker,
			string shortName,
			IReadOnlyCollection<int> selectedPartOrdinals,
			Func<StepImportPart, IDisposable> beginPart,
			IReadOnlyDictionary<int, StepImportFaceSelection[]> selectedFaces = null)
		{
			// Ordinals are validated against this list; a null or empty selection leaves every part
			// eligible in the filter below.
			var allParts = GetImportItems();
			// A null selection means every part. Duplicate ordinals collapse in the set.
			var selected = selectedPartOrdinals == null || selectedPartOrdinals.Count == 0
				? null
				: new HashSet<int>(selectedPartOrdinals);

			// Checked before any state is reset. With three parts, an ordinal of 0 or 4 throws
			// here.
			if (selected != null && selected.Any(ordinal => ordinal < 1 || ordinal > allParts.Count))
			{
				throw new ArgumentOutOfRangeException(nameof(selectedPartOrdinals),
					"Choose ordinals from the STEP part list.");
			}

			// With a part selection, every face-selection key must be a selected ordinal. With no
			// part selection, face selections for any ordinal pass this check.
			selectedFaces = BindSurfaceSelections(selectedFaces);
			if (selected != null && selectedFaces != null && selectedFaces.Keys.Any(ordinal => !selected.Contains(ordinal)))
			{
				throw new ArgumentException("A face selection must belong to a selected object.", nameof(selectedFaces));
			}

			// Clearing every reference drops converted objects from an earlier call, so the later
			// shell-owner, presentation and assembly steps see only breps built in this run.
			foreach (var entity in Entities)
			{
				entity.IwObjectReference = null;
			}
			importedOrdinals.Clear();
			currentSurfaceMaps.Clear();
			result.ImportWarnings.Clear();
			result.TessellationWarnings.Clear();

			// Only earlier "Skipped STEP part #" messages are removed, and other issues stay. The
			// list is changed under its lock.
			lock (ImportIssues)
			{
				ImportIssues.RemoveAll(issue => issue.StartsWith("Skipped STEP part #", StringComparison.Ordinal));
			}

			AppendReadLogPartSelection(allParts, selected);

			// Parts with the most faces are queued first, and equal face counts keep ordinal
			// order.
			var brepShapes = allParts
				.Where(item => selected == null || selected.Contains(item.Info.Ordinal))
				.OrderByDescending(item => item.Info.FaceCount)
				.ThenBy(item => item.Info.Ordinal)
				.ToList();

			// Null when every part is imported. Otherwise it holds the products of the queued
			// parts and limits which assemblies are built.
			HashSet<Product> selectedProducts = selected == null
				? null
				: new HashSet<Product>(
					brepShapes
						.Select(item => item.Shape.GetProduct())
						.Where(product => product != null));

			// One worker per processor, capped at the part count. With zero parts no task starts,
			// WaitAll returns at once, and the empty result makes the method return early.
			var queue = new ConcurrentQueue<ImportPart>(brepShapes);
			int taskCount = Math.Min(Environment.ProcessorCount, brepShapes.Count);
			var tasks = new List<Task>(taskCount);
			var convertedBreps = new IwTArray<IwBrep>();
			var failures = new ConcurrentDictionary<int, string>();
			var processed = 0;

			for (int i = 0; i < taskCount; i++)
			{
				tasks.Add(Task.Run(() =>
				{
					while (queue.TryDequeue(out var item))
					{
						// The shared counter counts parts started, not finished. The third of
						// eight parts reports 300 / 8 = 37 through integer division, and 100 is
						// reported when the last part starts.
						int currentProcessed = Interlocked.Increment(ref processed);
						worker?.ReportProgress(
							(100 * currentProcessed) / brepShapes.Count,
							"Started constructing topology for STEP model '" + shortName + "' part "
							+ item.Info.Ordinal + " (" + currentProcessed + " / " + brepShapes.Count + ").");

						try
						{
							// The trace scope and scene reference scope wrap only this part's
							// conversion and are disposed even if it throws. A part with a face
							// selection is built from the selected faces only.
							using (beginPart?.Invoke(item.Info))
							using (UseSceneReferenceScope(item.SceneReferences, item.SelfReferenceKey))
							{
								// Resolved faces are passed only when this ordinal has a face
								// selection; null builds the whole body.
								var newBrep = ConvertBrep(item.Shape, item.Body,
									selectedFaces != null && selectedFaces.TryGetValue(item.Info.Ordinal, out var faces)
										? ResolveImportFaces(item, faces)
										: null);
								// A null result is recorded as a failure for this ordinal.
								// continue disposes both scopes and moves on to the next queued
								// part.
								if (newBrep == null)
								{
									failures[item.Info.Ordinal] = "STEP part #" + item.Info.Ordinal
										+ " '" + item.Info.DisplayName + "' was not converted.";
									continue;
								}

								// Every worker adds to the same array, so each add is taken under
								// its lock.
								lock (convertedBreps)
								{
									convertedBreps.Add(newBrep);
								}
								importedOrdinals[newBrep] = item.Info.Ordinal;
							}
						}
						catch (Exception exception)
						{
							// Per-part exceptions are caught here, so one bad part does not stop
							// its worker from draining the queue.
							failures[item.Info.Ordinal] = "STEP part #" + item.Info.Ordinal
								+ " '" + item.Info.DisplayName + "' conversion failed: " + exception.Message;
						}
					}
				}));
			}

			try
			{
				// Throws only if a task faults outside the per-part catch. Each inner message is
				// logged, and then the exception is rethrown.
				Task.WaitAll(tasks.ToArray());
			}
			catch (AggregateException aggregate)
			{
				foreach (Exception exception in aggregate.Flatten().InnerExceptions)
				{
					AddImportIssue("Brep conversion failed: " + exception.Message);
				}
				throw;
			}
			finally
			{
				// Failures are reported in ordinal order whatever order the workers finished in.
				// The summary is written here only for faulted or cancelled tasks, because the
				// rethrow skips the second block.
				foreach (var failure in failures.OrderBy(pair => pair.Key))
				{
					result.ImportWarnings.Add(failure.Value);
					AddImportIssue(failure.Value);
				}

				if (tasks.Any(task => task.IsFaulted || task.IsCanceled))
				{
					AppendReadLogImportSummary(convertedBreps);
				}
			}

			try
			{
				// Returning here still runs the finally block, so the log records "Converted
				// parts: 0".
				if (convertedBreps.Size == 0)
				{
					return;
				}

				// When some parts failed, the product set is narrowed to products whose shape
				// reference is among the converted breps. This also happens when every part was
				// requested, so the products of failed parts are left out of the assembly tree.
				if (failures.Count > 0)
				{
					selectedProducts = new HashSet<Product>(
						brepShapes
							.Where(item => convertedBreps.Contains(item.Shape.IwObjectReference as IwBrep))
							.Select(item => item.Shape.GetProduct())
							.Where(product => product != null));
				}

				// Both steps read IwObjectReference values set by the workers, so they run only
				// after every task has finished.
				CreatePresentationAttributes();

				CreateAssemblyStructure(result.Assemblies, selectedProducts);

				// When no assembly was built, for example because the file has no occurrences, the
				// breps are returned as a flat list.
				if (result.Assemblies.Size == 0)
				{
					result.Breps.Append(convertedBreps);
				}
			}
			catch (Exception exception)
			{
				AddImportIssue("STEP post-conversion failed: " + exception.Message);
				throw;
			}
			finally
			{
				// Runs after success, after the early return and after a rethrow alike.
				AppendReadLogImportSummary(convertedBreps);
			}
		}

		/// <summary>
		/// STEP colour components run from 0 to 1; values outside that range are clamped to it.
		/// </summary>
		private static double CanonicalizeStepColorComponent(double component)
		{
			return Math.Clamp(component, 0.0, 1.0);
		}

		/// <summary>
		/// Builds one <see cref="IwAssembly"/> per product from the NEXT_ASSEMBLY_USAGE_OCCURRENCE
		/// tree, holding the product's converted B-reps and one instance per child occurrence, and
		/// adds an instance of every root product to <paramref name="assemblies"/>. A file with no
		/// occurrences adds nothing, so its B-reps are returned loose. With a selection, only
		/// products that are selected or lead to a selected product are built.
		/// </summary>
		private void CreateAssemblyStructure(IwTArray<IwAssemblyInstance> assemblies, HashSet<Product> selectedProducts)
		{
			// Occurrences missing either product are ignored. Ordering by Id keeps the order of
			// child instances stable.
			var occurrences = Entities.OfType<NextAssemblyUsageOccurrence>()
				.Where(nauo => nauo.RelatingProductDefinition?.Formation?.Product != null &&
							   nauo.RelatedProductDefinition?.Formation?.Product != null)
				.OrderBy(nauo => nauo.Id)
				.ToList();
			if (occurrences.Count == 0)
			{
				return;
			}

			// built memoizes each product, null results included, so a shared subassembly is one
			// IwAssembly instanced many times. visiting holds the products on the current
			// recursion path.
			var built = new Dictionary<Product, IwAssembly>();
			var visiting = new HashSet<Product>();

			IwAssembly Build(Product product)
			{
				if (built.TryGetValue(product, out var existing))
				{
					return existing;
				}

				// A product that contains itself through its occurrences is not built twice.
				if (!visiting.Add(product))
				{
					return null;
				}

				IwAssembly assembly = null;
				if (selectedProducts == null || selectedProducts.Contains(product))
				{
					// Only bodies converted in this run carry an IwBrep reference. The assembly
					// takes its units from the first such part.
					foreach (var part in GetImportItems().Where(item => item.Shape.GetProduct() == product))
					{
						if (part.Body.IwObjectReference is IwBrep brep)
						{
							// The assembly is created lazily. A product with no converted brep and
							// no built child stays null, and its parent drops it.
							assembly ??= new IwAssembly(product.DisplayName) { Units = ConvertToIwUnits(part.Shape.Units) };
							assembly.PreInsert(brep);
						}
					}
				}

				foreach (var nauo in occurrences.Where(item => item.RelatingProductDefinition.Formation.Product == product))
				{
					// Recursion is depth-first. When a child is still on the recursion path, null
					// comes back and that occurrence is skipped.
					var child = Build(nauo.RelatedProductDefinition.Formation.Product);
					if (child != null)
					{
						// A product with no breps of its own takes its units from its first built
						// child.
						assembly ??= new IwAssembly(product.DisplayName) { Units = child.Units };
						// The instance name is the reference designator, then the occurrence id,
						// then the child's own name.
						var name = nauo.ReferenceDesignator ?? nauo.Id_Nauo ?? child.GetName();
						assembly.PreInsert(new IwAssemblyInstance(name, child, GetOccurrencePlacement(nauo), 1.0));
					}
				}

				visiting.Remove(product);
				// Storing a null result too stops the product from being built again.
				built[product] = assembly;
				return assembly;
			}

			// Roots are relating products that never appear as a child. For A→B and B→C only A is
			// a root. Products that sit only in a cycle have no root and are not emitted.
			var children = new HashSet<Product>(occurrences.Select(nauo => nauo.RelatedProductDefinition.Formation.Product));
			foreach (var root in occurrences.Select(nauo => nauo.RelatingProductDefinition.Formation.Product).Distinct())
			{
				if (children.Contains(root))
				{
					continue;
				}

				var assembly = Build(root);
				if (assembly != null)
				{
					// A root instance gets an identity placement and scale 1.
					assemblies.Add(new IwAssemblyInstance(root.DisplayName, assembly, new IwAxis2Placement(), 1.0));
				}
			}
		}

		/// <summary>
		/// The placement of an occurrence in its parent: the ITEM_DEFINED_TRANSFORMATION of the
		/// CONTEXT_DEPENDENT_SHAPE_REPRESENTATION that names the occurrence carries the child frame
		/// (item 1) onto the parent frame (item 2). Without one the child sits at the origin.
		/// </summary>
		private IwAxis2Placement GetOccurrencePlacement(NextAssemblyUsageOccurrence nauo)
		{
			foreach (var cdsr in Entities.OfType<ContextDependentShapeRepresentation>())
			{
				if (cdsr.RepresentedProductRelation?.Nauo != nauo)
				{
					continue;
				}

				// The transformation relation is either the relation itself or the first matching
				// sub-entity of a complex entity. A representation without two Axis2Placement3D
				// items is passed over, and scanning continues.
				var relation = cdsr.RepresentationRelation as RepresentationRelationshipWithTransformation
					?? (cdsr.RepresentationRelation as ComplexEntity)?.SubEntities
						.Select(sub => sub.Entity).OfType<RepresentationRelationshipWithTransformation>().FirstOrDefault();
				var transform = relation?.TransformationOperator;
				if (transform?.TransformItem1 is Axis2Placement3D from && transform.TransformItem2 is Axis2Placement3D to)
				{
					// Composes the inverse of item 1 with item 2. When item 1 is the identity
					// frame, the result is item 2.
					return from.ToIwAxis2Placement().Invert().TransformAxis2Placement(to.ToIwAxis2Placement());
				}
			}

			return new IwAxis2Placement();
		}

		/// <summary>
		/// Does nothing without a ReadLogPath. Any exception goes to standard error and is not
		/// thrown, so logging cannot fail an import.
		/// </summary>
		private void AppendReadLogImportSummary(IwTArray<IwBrep> converted)
		{
			if (string.IsNullOrWhiteSpace(ReadLogPath))
			{
				return;
			}

			try
			{
				var parts = new List<ImportedPartSummary>();
				var allSurfaceCounts = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

				for (int i = 0; i < converted.Size; i++)
				{
					var brep = converted[i];
					var faces = new IwTArray<IwFace>();

					try
					{
						brep.GetFaces(faces);

						var surfaceCounts = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
						for (int faceIndex = 0; faceIndex < faces.Size; faceIndex++)
						{
							string surfaceType = GetImportedSurfaceType(faces[faceIndex].Surface);
							AddCount(surfaceCounts, surfaceType);
							AddCount(allSurfaceCounts, surfaceType);
						}

						bool? manifold = null;
						string manifoldError = null;
						try
						{
							// A failed check leaves manifold null, which prints as "Could not
							// evaluate", and the failure is also added to the issues.
							manifold = brep.IsManifoldSolid();
						}
						catch (Exception exception)
						{
							manifoldError = exception.Message;
							AddImportIssue("Unable to evaluate manifold status for "
								+ GetImportedBrepName(brep, i + 1) + ": " + exception.Message);
						}

						// The ordinal comes from importedOrdinals and falls back to the brep's
						// position in the list plus one.
						parts.Add(new ImportedPartSummary(
							importedOrdinals.GetValueOrDefault(brep, i + 1),
							GetImportedBrepName(brep, i + 1),
							faces.Size,
							manifold,
							manifoldError,
							surfaceCounts));
					}
					finally
					{
						// The face array is disposed even when counting throws. That exception
						// then reaches the outer catch.
						faces.Dispose();
					}
				}

				// Appends to the existing log in UTF-8 without a byte-order mark, with CRLF line
				// endings.
				using var writer = new StreamWriter(
					ReadLogPath,
					true,
					new UTF8Encoding(false))
				{
					NewLine = "\r\n",
				};

				writer.WriteLine();
				writer.WriteLine("Imported part summary");
				writer.WriteLine(new string('=', 80));
				writer.WriteLine($"Converted parts: {parts.Count}");
				if (parts.Count == 0)
				{
					writer.WriteLine("No advanced B-rep parts were converted.");
				}

				// Parts are written by ordinal, not in the order they were converted.
				foreach (var part in parts.OrderBy(item => item.Ordinal))
				{
					string manifoldText = part.IsManifoldSolid.HasValue
						? (part.IsManifoldSolid.Value ? "Yes" : "No")
						: "Could not evaluate";

					writer.WriteLine($"Part #{part.Ordinal}: {part.Name}");
					writer.WriteLine($"  Faces: {part.FaceCount}");
					writer.WriteLine("  Manifold solid: " + manifoldText);
					if (!string.IsNullOrWhiteSpace(part.ManifoldError))
					{
						writer.WriteLine("  Manifold check error: " + part.ManifoldError);
					}
					writer.WriteLine("  Imported surfaces:");

					foreach (var surfaceCount in part.SurfaceCounts)
					{
						writer.WriteLine($"    {surfaceCount.Key}: {surfaceCount.Value}");
					}
				}

				writer.WriteLine();
				writer.WriteLine("Imported surface totals");
				writer.WriteLine(new string('=', 80));
				if (allSurfaceCounts.Count == 0)
				{
					writer.WriteLine("No face surfaces were imported.");
				}
				else
				{
					foreach (var surfaceCount in allSurfaceCounts)
					{
						writer.WriteLine($"{surfaceCount.Key}: {surfaceCount.Value}");
					}
				}

				WriteReadLogIssues(writer);
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine("Unable to append STEP import summary: " + exception.Message);
			}
		}

		/// <summary>
		/// Prints "None." only when there are no unsupported types and no issues. Otherwise each
		/// non-empty group is listed.
		/// </summary>
		private void WriteReadLogIssues(StreamWriter writer)
		{
			var unsupportedEntityTypes = GetUnsupportedEntityTypeCounts();

			writer.WriteLine();
			writer.WriteLine("Import issues and unsupported STEP types");
			writer.WriteLine(new string('=', 80));

			if (unsupportedEntityTypes.Count == 0 && ImportIssues.Count == 0)
			{
				writer.WriteLine("None.");
				return;
			}

			if (unsupportedEntityTypes.Count > 0)
			{
				writer.WriteLine("Unsupported STEP entity types read as generic:");
				foreach (var typeCount in unsupportedEntityTypes)
				{
					writer.WriteLine($"  {typeCount.Key}: {typeCount.Value}");
				}
			}

			if (ImportIssues.Count > 0)
			{
				writer.WriteLine("Errors or warnings:");
				foreach (string issue in ImportIssues)
				{
					writer.WriteLine("  " + issue);
				}
			}
		}

		/// <summary>
		/// Falls back to "Part n" when the part-name attribute is missing or blank.
		/// </summary>
		private static string GetImportedBrepName(IwBrep brep, int ordinal)
		{
			var nameAttribute = brep.FindAttribute(IwAttribute.StringId.IwPartName) as IwStringAttribute;
			string name = nameAttribute?.GetString();
			return string.IsNullOrWhiteSpace(name) ? "Part " + ordinal : name;
		}

		private static string GetImportedSurfaceType(IwSurface surface)
		{
			if (surface == null)
			{
				return "Missing surface";
			}

			// Arms are tried from top to bottom, so a surface matching an earlier type is never
			// reported as "NURBS surface". Unknown kinds are reported by their runtime class name.
			return surface switch
			{
				IwBSPlane => "Plane",
				IwBSCylinder => "Cylinder",
				IwBSCone => "Cone",
				IwBSSphere => "Sphere",
				IwBSTorus => "Torus",
				IwOffsetSurface => "Offset surface",
				IwBSSurfOfExtrusion => "Extrusion surface",
				IwBSSurfOfRevolution => "Revolution surface",
				IwBSplineSurface => "NURBS surface",
				_ => surface.GetType().Name,
			};
		}

		private static void AddCount(IDictionary<string, int> counts, string key)
		{
			// A missing key reads as 0. Adding "Plane" twice leaves 2.
			counts.TryGetValue(key, out int current);
			counts[key] = current + 1;
		}

		/// <summary>
		/// The output array is reset first, then each tessellated shape representation is converted
		/// in entity order. This path does not depend on the B-rep conversion.
		/// </summary>
		internal void CreateTessellatedPolyBreps(IwTArray<IwPolyBrep> outPolyBreps)
		{
			outPolyBreps.ReSet();

			List<TessellatedShapeRepresentation> reps = Entities
				.Where(e => e is TessellatedShapeRepresentation)
				.Cast<TessellatedShapeRepresentation>()
				.ToList();

			foreach (TessellatedShapeRepresentation rep in reps)
			{
				CreatePolyBrepsFromTessellatedShape(rep, outPolyBreps);
			}
		}

		/// <summary>
		/// Handles solids and both kinds of surface set that appear directly among the items. Other
		/// item types are ignored.
		/// </summary>
		private void CreatePolyBrepsFromTessellatedShape(
			TessellatedShapeRepresentation rep,
			IwTArray<IwPolyBrep> outPolyBreps)
		{
			if (rep.Items == null || rep.Items.Count == 0)
			{
				return;
			}

			foreach (StepEntity item in rep.Items)
			{
				switch (item)
				{
					case TessellatedSolid solid:
						CreatePolyBrepsFromTessellatedSolid(rep, solid, outPolyBreps);
						break;

					case TessellatedSurfaceSet surfaceSet:
						{
							// A loose surface set is its own geometry owner.
							IwPolyBrep pb = CreatePolyBrepFromSurfaceSet(rep, surfaceSet, surfaceSet);
							if (pb != null)
							{
								outPolyBreps.Add(pb);
							}
							break;
						}

					case ComplexTriangulatedSurfaceSet complexSurfaceSet:
						{
							IwPolyBrep pb = CreatePolyBrepFromSurfaceSet(rep, complexSurfaceSet, complexSurfaceSet);
							if (pb != null)
							{
								outPolyBreps.Add(pb);
							}
							break;
						}
				}
			}
		}

		/// <summary>
		/// Solids without geometry or items are skipped. Every poly-brep built here names the solid
		/// as owner, so the solid's reference ends on the last one made. Shells are searched only
		/// one level deep.
		/// </summary>
		private void CreatePolyBrepsFromTessellatedSolid(
			TessellatedShapeRepresentation rep,
			TessellatedSolid solid,
			IwTArray<IwPolyBrep> outPolyBreps)
		{
			if (!solid.HasGeometry || solid.Items == null || solid.Items.Count == 0)
			{
				return;
			}

			foreach (StepEntity item in solid.Items)
			{
				switch (item)
				{
					case TessellatedSurfaceSet surfaceSet:
						{
							IwPolyBrep pb = CreatePolyBrepFromSurfaceSet(rep, surfaceSet, solid);
							if (pb != null)
							{
								outPolyBreps.Add(pb);
							}
							break;
						}

					case ComplexTriangulatedSurfaceSet complexSurfaceSet:
						{
							IwPolyBrep pb = CreatePolyBrepFromSurfaceSet(rep, complexSurfaceSet, solid);
							if (pb != null)
							{
								outPolyBreps.Add(pb);
							}
							break;
						}

					case TessellatedShell shell:
						if (shell.Items != null)
						{
							foreach (StepEntity shellItem in shell.Items)
							{
								switch (shellItem)
								{
									case TessellatedSurfaceSet surfaceSet:
										{
											IwPolyBrep pb = CreatePolyBrepFromSurfaceSet(rep, surfaceSet, solid);
											if (pb != null)
											{
												outPolyBreps.Add(pb);
											}
											break;
										}

									case ComplexTriangulatedSurfaceSet complexSurfaceSet:
										{
											IwPolyBrep pb = CreatePolyBrepFromSurfaceSet(rep, complexSurfaceSet, solid);
											if (pb != null)
											{
												outPolyBreps.Add(pb);
											}
											break;
										}
								}
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// Returns null without coordinates or triangles, and otherwise forwards to the shared
		/// builder.
		/// </summary>
		private IwPolyBrep CreatePolyBrepFromSurfaceSet(
			TessellatedShapeRepresentation rep,
			TessellatedSurfaceSet surfaceSet,
			StepEntity geometryOwner)
		{
			if (surfaceSet.Coordinates == null ||
				surfaceSet.Triangles == null ||
				surfaceSet.Triangles.Count == 0)
			{
				return null;
			}

			return CreatePolyBrepFromCoordinates(
				rep,
				surfaceSet.Coordinates,
				surfaceSet.Triangles,
				geometryOwner);
		}

		/// <summary>
		/// Same checks and forwarding for the complex surface-set type.
		/// </summary>
		private IwPolyBrep CreatePolyBrepFromSurfaceSet(
			TessellatedShapeRepresentation rep,
			ComplexTriangulatedSurfaceSet surfaceSet,
			StepEntity geometryOwner)
		{
			if (surfaceSet.Coordinates == null ||
				surfaceSet.Triangles == null ||
				surfaceSet.Triangles.Count == 0)
			{
				return null;
			}

			return CreatePolyBrepFromCoordinates(
				rep,
				surfaceSet.Coordinates,
				surfaceSet.Triangles,
				geometryOwner);
		}

		/// <summary>
		/// Builds arrays in the style of the Wavefront OBJ format: a point list, one vertex count
		/// per polygon, a flat list of indices, and a single group name with its polygon count. The
		/// bounding box of the points sets the tolerance.
		/// </summary>
		private IwPolyBrep CreatePolyBrepFromCoordinates(
			TessellatedShapeRepresentation rep,
			CoordinatesList coords,
			List<StepEntity> triangles,
			StepEntity geometryOwner)
		{
			if (coords == null || coords.Points == null || coords.Points.Count == 0)
			{
				return null;
			}

			if (triangles == null || triangles.Count == 0)
			{
				return null;
			}

			IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
			IwExtent3d box = default;
			box.Init();

			foreach (List<double> coord in coords.Points)
			{
				// Entries with fewer than three values are skipped, and values after the third are
				// ignored.
				if (coord == null || coord.Count < 3)
				{
					continue;
				}

				IwVector3d p = new IwVector3d(coord[0], coord[1], coord[2]);
				points.Add(p);
				box.AddPoint3d(p);
			}

			if (points.Size == 0)
			{
				return null;
			}

			IwTArray<int> beginningPolygonIndices = new IwTArray<int>();
			IwTArray<int> polygonIndicesArray = new IwTArray<int>();

			foreach (StepEntity triangleEntity in triangles)
			{
				List<List<long>> pnindexes = null;

				switch (triangleEntity)
				{
					case TriangulatedFace triangulatedFace:
						pnindexes = triangulatedFace.Pnindex;
						break;

					case TessellatedFace tessellatedFace:
						pnindexes = tessellatedFace.Pnindex;
						break;

					case ComplexTriangulatedFace complexTriangulatedFace:
						pnindexes = complexTriangulatedFace.Pnindex;
						break;

					default:
						continue;
				}

				if (pnindexes == null)
				{
					continue;
				}

				foreach (List<long> pnindex in pnindexes)
				{
					// Polygons with fewer than three indices are skipped. For [1,2,3] and [3,4,1],
					// the counts become [3,3] and the flat indices become [1,2,3,3,4,1].
					if (pnindex == null || pnindex.Count < 3)
					{
						continue;
					}

					beginningPolygonIndices.Add(pnindex.Count);

					foreach (long rawIndex in pnindex)
					{
						// Indices stay one-based, as read, and are narrowed to int.
						int oneBasedIndex = (int)rawIndex;
						polygonIndicesArray.Add(oneBasedIndex);
					}
				}
			}

			if (beginningPolygonIndices.Size == 0 || polygonIndicesArray.Size == 0)
			{
				return null;
			}

			IwTArray<string> surfaceNames = new IwTArray<string>();
			IwTArray<int> triangleCounts = new IwTArray<int>();
			IwTArray<string> labels = new IwTArray<string>();
			IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> textures = new IwTArray<IwVector3d>();
			IwTArray<int> normalsIndices = new IwTArray<int>();
			IwTArray<int> texturesIndices = new IwTArray<int>();
			IwTArray<int> groupsIndices = new IwTArray<int>();
			IwTArray<int> materialsIndices = new IwTArray<int>();

			surfaceNames.Add(rep.Name ?? "Tessellated");
			// One count covers every polygon under the single surface name.
			triangleCounts.Add(beginningPolygonIndices.Size);

			// Use a tolerance relative to the model size.
			double diagonal = box.DiagonalVector.Length();
			double tolerance = rep.Tolerance;

			// The tolerance is relative: representation tolerance 0.01 over diagonal 100 gives
			// 1e-4. A non-positive tolerance, or a zero diagonal from a single point, falls back
			// to 1e-5.
			double polyTol;
			if (diagonal > 0.0 && tolerance > 0.0)
			{
				polyTol = tolerance / diagonal;
			}
			else
			{
				polyTol = 1.0e-5;
			}

			// Labels, normals, textures, and group and material indices are passed empty.
			IwPolyBrep pb = IwPolyBrep.CreateUsingWavefrontObjFormat(
				polyTol,
				surfaceNames,
				triangleCounts,
				labels,
				points,
				normals,
				textures,
				beginningPolygonIndices,
				normalsIndices,
				texturesIndices,
				polygonIndicesArray,
				groupsIndices,
				materialsIndices,
				null,
				null);

			rep.MoveAttributesTo(pb);

			// Links the STEP owner to its poly-brep. When several sets share one owner, the last
			// one built is kept.
			if (geometryOwner != null)
			{
				geometryOwner.IwObjectReference = pb;
			}

			return pb;
		}
	}
}
