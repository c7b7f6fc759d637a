using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

[SupportedOSPlatform("windows")]
public static class SolidworksImporter
{
	/// <summary>
	/// Imports one SolidWorks part or assembly file, reusing the document when it
	/// is already open in SolidWorks.
	/// </summary>
	public static SolidworksImportResult ReadFile(
		string fileName,
		SolidworksImportOptions? options = null,
		IProgress<SolidworksImportProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		RequireSta();
		ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
		var fullPath = Path.GetFullPath(fileName);
		// The extension check ignores case, so ".SLDPRT" is accepted; it runs before the existence
		// check, so a wrong extension fails first.
		var fileType = Path.GetExtension(fullPath).ToLowerInvariant() switch
		{
			".sldprt" => (int)swDocumentTypes_e.swDocPART,
			".sldasm" => (int)swDocumentTypes_e.swDocASSEMBLY,
			_ => throw new ArgumentException("Choose a SolidWorks .sldprt or .sldasm file.",
				nameof(fileName))
		};
		if (!File.Exists(fullPath))
			throw new FileNotFoundException("The SolidWorks file was not found.", fullPath);

		cancellationToken.ThrowIfCancellationRequested();
		var application = SolidworksExporter.ConnectToSolidWorks();
		application.Visible = true;
		// A document already open under this path is reused as is, so its in-session state is
		// imported rather than the saved file.
		var document = application.GetOpenDocumentByName(fullPath) as ModelDoc2;
		var loadErrors = 0;
		var loadWarnings = 0;
		// Preserve a user's already-open model state. Otherwise open the file
		// silently and read-only.
		document ??= application.OpenDoc6(fullPath, fileType,
			(int)swOpenDocOptions_e.swOpenDocOptions_Silent |
			(int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly,
			"", ref loadErrors, ref loadWarnings);
		if (document is null)
			throw new InvalidOperationException(
				$"SolidWorks could not open '{fullPath}' (load errors: 0x{loadErrors:X}, warnings: 0x{loadWarnings:X}).");
		// Non-zero load errors abort even when a document was returned, while load warnings only
		// become result warnings after the import succeeds.
		if (loadErrors != 0)
			throw new InvalidOperationException(
				$"SolidWorks reported load errors 0x{loadErrors:X} for '{fullPath}'. Resolve them in SolidWorks before importing.");
		var result = ReadDocumentCore(application, document, options, progress,
			cancellationToken);
		// Warnings are added after ReadDocumentCore so they join the importer's own warnings in
		// the same result.
		if (loadWarnings != 0)
			result.AddWarning(
				$"SolidWorks reported file-load warnings 0x{loadWarnings:X}. Check the source document in SolidWorks.");
		return result;
	}

	/// <summary>
	/// Attaches to the user's existing SolidWorks session. No application or
	/// document is created, opened, saved, or closed.
	/// </summary>
	public static ISldWorks AttachToRunningSolidWorks()
	{
		if (TryAttachToRunningSolidWorks(out var application))
			return application!;
		throw new InvalidOperationException(
			"Could not attach to SolidWorks. Open a part or assembly in SolidWorks and run both applications at the same elevation level.");
	}

	/// <summary>
	/// Returns false rather than throwing, so callers can probe for a session; on false,
	/// application may be null.
	/// </summary>
	public static bool TryAttachToRunningSolidWorks(out ISldWorks? application)
	{
		RequireSta();
		return NativeMethods.TryGetRunningSolidWorks(out application);
	}

	/// <summary>
	/// Imports the document currently active in the existing SolidWorks session.
	/// </summary>
	public static SolidworksImportResult ReadActiveDocument(
		SolidworksImportOptions? options = null,
		IProgress<SolidworksImportProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var application = AttachToRunningSolidWorks();
		if (application.ActiveDoc is not ModelDoc2 document)
			throw new InvalidOperationException("Open a part or assembly in SolidWorks first.");
		return ReadDocumentCore(application, document, options, progress,
			cancellationToken);
	}

	/// <summary>
	/// Imports a document already owned by the caller, using the running
	/// SolidWorks session.
	/// </summary>
	public static SolidworksImportResult ReadDocument(
		ModelDoc2 document,
		SolidworksImportOptions? options = null,
		IProgress<SolidworksImportProgress>? progress = null,
		CancellationToken cancellationToken = default)
		=> ReadDocumentCore(application: null, document, options, progress,
			cancellationToken);

	private static SolidworksImportResult ReadDocumentCore(
		ISldWorks? application,
		ModelDoc2 document,
		SolidworksImportOptions? options,
		IProgress<SolidworksImportProgress>? progress,
		CancellationToken cancellationToken)
	{
		RequireSta();
		ArgumentNullException.ThrowIfNull(document);
		options ??= new SolidworksImportOptions();
		// NaN, infinities, zero and negatives are rejected here because the value becomes a scale
		// factor for every imported position.
		if (!double.IsFinite(options.UnitsPerMeter) || options.UnitsPerMeter <= 0)
			throw new ArgumentOutOfRangeException(nameof(options),
				"UnitsPerMeter must be finite and positive.");
		cancellationToken.ThrowIfCancellationRequested();
		// ReadFile and ReadActiveDocument pass their session; ReadDocument passes null and
		// attaches here.
		application ??= AttachToRunningSolidWorks();
		return SolidworksStepImporter.Read(application, document, options, progress,
			cancellationToken);
	}

	/// <summary>
	/// Converts one SolidWorks body without using legacy IFC export.
	/// </summary>
	public static IwBrep ConvertBody(Body2 source, MathTransform? componentTransform = null,
		double unitsPerMeter = 1000, IProgress<SolidworksImportProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		RequireSta();
		ArgumentNullException.ThrowIfNull(source);
		if (!double.IsFinite(unitsPerMeter) || unitsPerMeter <= 0)
			throw new ArgumentOutOfRangeException(nameof(unitsPerMeter));
		cancellationToken.ThrowIfCancellationRequested();
		// Copy before applying any instance transform so an original assembly body
		// is never mutated.
		if (source.Copy() is not Body2 copy)
			throw new InvalidOperationException(
				"SolidWorks could not copy the source body.");
		try
		{
			// A failed placement throws before any faces are read, and the finally block still
			// releases the copy.
			if (componentTransform is not null
				&& !copy.ApplyTransform(componentTransform))
				throw new InvalidOperationException(
					"SolidWorks could not apply the component placement to its body copy.");
			var faces = new IwTArray<Face2>();
			// A body with no faces yields an empty array and is passed on to the converter
			// unchanged.
			if (copy.GetFaces() is object[] sourceFaces)
				foreach (var face in sourceFaces)
					faces.Add((Face2)face);
			var brep = SolidworksFaceConverter.ConvertSWFacesToIwBrep(faces, progress,
				cancellationToken);
			try
			{
				// SolidWorks positions are in meters; scale them to model units.
				brep.Transform(IwAxis2Placement.Identity,
					new IwVector3d(unitsPerMeter, unitsPerMeter, unitsPerMeter));
				return brep;
			}
			catch
			{
				brep.Dispose();
				throw;
			}
		}
		finally
		{
			// Releasing the copy here frees the COM object at once instead of waiting for
			// finalisation; the converted body no longer needs it.
			if (Marshal.IsComObject(copy))
				Marshal.ReleaseComObject(copy);
		}
	}

	/// <summary>
	/// Every public entry point checks this first, because the SolidWorks COM objects are driven
	/// from a single-threaded apartment.
	/// </summary>
	internal static void RequireSta()
	{
		if (!OperatingSystem.IsWindows())
			throw new PlatformNotSupportedException("SolidWorks integration requires Windows.");
		if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
			throw new InvalidOperationException(
				"SolidWorks import must run on an STA thread.");
	}
}

public sealed class SolidworksImportOptions
{
	public bool IncludeHidden { get; init; }

	/// <summary>
	/// Authored model units per meter. SolidWorks mathematical positions use
	/// meters.
	/// </summary>
	public double UnitsPerMeter { get; init; } = 1000;

	/// <summary>
	/// Previously imported source bodies for an identity-aware update.
	/// </summary>
	public IReadOnlyList<SolidworksBodyIdentity> PreviousBodies { get; init; } =
		[];
}

/// <summary>
/// Completed counts items finished out of Total for the item currently named.
/// </summary>
public sealed record SolidworksImportProgress(string Item, int Completed, int Total);

public sealed class SolidworksImportedBody : IDisposable
{
	public SolidworksBodyIdentity? Identity { get; }
	public string Name { get; }
	public string ComponentPath { get; }
	public IwColor? Color { get; }
	public IwBrep? Brep { get; private set; }

	internal SolidworksImportedBody(string name, string componentPath, IwBrep brep,
		IwColor? color = null, SolidworksBodyIdentity? identity = null)
	{
		Identity = identity;
		Name = name;
		ComponentPath = componentPath;
		// A caller-supplied colour wins; otherwise the colour is read back from attribute 100
		// already on the converted body, or left null when absent.
		Color = color ?? (brep.FindAttribute(100) is IwVector3dAttribute sourceAttribute
			? (IwColor?)IwColor.FromIwVector3dNormalized(sourceAttribute.GetValue()) : null);
		Brep = brep;
		// Only an explicit colour is written back to the body, so a colour that came from the body
		// is not rewritten; Copy behaviour keeps it on copies of the body.
		if (color is not null)
			Brep.AddOrReplaceAttribute(new IwVector3dAttribute(100,
				new IwVector3d(color.Value.ScR, color.Value.ScG, color.Value.ScB),
				IwAttributeBehaviorType.Copy));
	}

	/// <summary>
	/// Transfers ownership of the converted body to the caller. This avoids an
	/// unnecessary second clone when adding the body to a new document.
	/// </summary>
	public IwBrep TakeBrep()
	{
		var brep = Brep ?? throw new InvalidOperationException(
			"The body has already been transferred or disposed.");
		// Clearing the reference stops Dispose from releasing a body the caller now owns, and
		// makes a second TakeBrep throw.
		Brep = null;
		return brep;
	}

	public void Dispose()
	{
		Brep?.Dispose();
		Brep = null;
	}
}

public sealed class SolidworksImportResult : IDisposable
{
	private readonly List<string> warnings;

	internal SolidworksImportResult(string title, List<SolidworksImportedBody> bodies,
		List<string> warnings)
	{
		DocumentTitle = title;
		Bodies = bodies.AsReadOnly();
		// The private list and the read-only view share storage, so warnings added later through
		// AddWarning show up in Warnings.
		this.warnings = warnings;
		Warnings = warnings.AsReadOnly();
	}

	/// <summary>
	/// The exact opened SolidWorks document path. This may be established after
	/// the initial import, while the original result object remains valid.
	/// </summary>
	public string? SourcePath { get; internal set; }
	public string DocumentTitle { get; }
	public IReadOnlyList<SolidworksImportedBody> Bodies { get; }
	public IReadOnlyList<string> Warnings { get; }

	internal void AddWarning(string warning) => warnings.Add(warning);

	/// <summary>
	/// Bodies already taken through TakeBrep hold no Brep and are skipped by their own Dispose.
	/// </summary>
	public void Dispose()
	{
		foreach (var body in Bodies)
			body.Dispose();
	}
}

internal sealed record SolidworksUnavailableObject(Guid ObjectId, string Name);

internal sealed record SolidworksUpdateCounts(int Added, int Updated, int Hidden,
	int Deleted);
