/*
 * Finds the optional KeyShot bridge assembly at run time and forwards each public wrapper, through
 * reflection, to the static bridge method with the same name. GetBridgeType finds the bridge type
 * and caches it under a lock. It tries assemblies that are already loaded, then normal assembly
 * loading, then a Providers/KeyShot folder under the application base directory. TryInvoke matches
 * a method by name and argument count, invokes it, and turns expected failures into false plus a
 * recorded message, which GetUnavailableMessage returns. Out and ref results are read back from
 * the argument array after the call.
 */
namespace Teltazo.VPGATopLevelObjects;

using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Teltazo.SolidsSharp.Core;

/// <summary>
/// Dynamically loads the optional C++/CLI KeyShot bridge.
/// </summary>
internal static class KeyShotProvider
{
	private const string BridgeAssemblyName = "VPGAGraphics.Windows";
	private const string BridgeTypeName = "Teltazo.KeyShot.KeyShotInterface";
	private static readonly object BridgeLock = new();
	/// <summary>
	/// Cached only once a load succeeds; while it stays null, every call tries the load again.
	/// </summary>
	private static Type? bridgeType;
	/// <summary>
	/// Holds the latest failure message; TryInvoke clears it at the start of each call, so it
	/// describes only the most recent call.
	/// </summary>
	private static string? lastError;

	/// <summary>
	/// Reading this property starts a load attempt; on a process that is not Windows x64 it is
	/// always false.
	/// </summary>
	internal static bool IsAvailable => GetBridgeType() != null;

	/// <summary>
	/// The generic text is used whenever no specific error was recorded, for example after a call
	/// that succeeded.
	/// </summary>
	public static string GetUnavailableMessage() =>
		lastError
		?? "Unable to connect to KeyShot LiveLink. Check that KeyShot is installed, " +
		"has finished starting, and its renderer is not paused, then retry the command.";

	private static void ReportError(string message)
	{
		lastError = message;
		Trace.WriteLine(message);
	}

	public static bool KeyShotCanBeginSession(string pathToLicense) =>
		InvokeBoolean(nameof(KeyShotCanBeginSession), pathToLicense);

	public static void KeyShotSetStartupSceneFile(string sceneFilePath) =>
		InvokeVoid(nameof(KeyShotSetStartupSceneFile), sceneFilePath);

	public static void KeyShotShutdownSession() =>
		InvokeVoid(nameof(KeyShotShutdownSession));

	public static void KeyShotEndSession() =>
		InvokeVoid(nameof(KeyShotEndSession));

	/// <summary>
	/// Gives null when the call fails or the bridge returns something other than a byte array.
	/// </summary>
	public static byte[]? KeyShotGetPreviewPixels(string pathToLicense, int materialNumber, int size) =>
		TryInvoke(nameof(KeyShotGetPreviewPixels),
			new object?[] { pathToLicense, materialNumber, size }, out object? value)
		? value as byte[]
		: null;

	/// <summary>
	/// TryInvoke picks bridge methods by name and parameter count only, so each overload here must
	/// map to a bridge overload with a different parameter count.
	/// </summary>
	public static bool KeyShotCanBeginUpdate() =>
		InvokeBoolean(nameof(KeyShotCanBeginUpdate));

	public static bool KeyShotCanBeginUpdate(bool sendingGeometry) =>
		InvokeBoolean(nameof(KeyShotCanBeginUpdate), sendingGeometry);

	public static bool KeyShotIsFirstGeometryUpdate() =>
		InvokeBoolean(nameof(KeyShotIsFirstGeometryUpdate));

	public static void KeyShotSetUpVector(int upVector) =>
		InvokeVoid(nameof(KeyShotSetUpVector), upVector);

	public static bool KeyShotInitialize(double unitsToMetersScale, bool useLinkedCamera) =>
		InvokeBoolean(nameof(KeyShotInitialize), unitsToMetersScale, useLinkedCamera);

	public static bool KeyShotInitialize(
		double unitsToMetersScale,
		bool useLinkedCamera,
		bool updateGeometry) =>
		InvokeBoolean(
			nameof(KeyShotInitialize),
			unitsToMetersScale,
			useLinkedCamera,
			updateGeometry);

	public static bool KeyShotBeginGroup(string name, bool removeUnusedGroups) =>
		InvokeBoolean(nameof(KeyShotBeginGroup), name, removeUnusedGroups);

	public static bool KeyShotAddMaterial(
		string materialName,
		IwVector3f color,
		IwMaterialDefinition materialDefinition) =>
		InvokeBoolean(nameof(KeyShotAddMaterial), materialName, color, materialDefinition);

	public static bool KeyShotAddMaterialFromLibraryFile(string materialName, string materialFilePath) =>
		InvokeBoolean(nameof(KeyShotAddMaterialFromLibraryFile), materialName, materialFilePath);

	public static bool KeyShotBeginObject(string name, IwVector3f color) =>
		InvokeBoolean(nameof(KeyShotBeginObject), name, color);

	public static bool KeyShotBeginObject(
		string name,
		IwVector3f color,
		int objectId,
		bool installObject) =>
		InvokeBoolean(nameof(KeyShotBeginObject), name, color, objectId, installObject);

	public static bool KeyShotBeginInstance(string name, int objectId) =>
		InvokeBoolean(nameof(KeyShotBeginInstance), name, objectId);

	public static bool KeyShotDeleteObject(string name) =>
		InvokeBoolean(nameof(KeyShotDeleteObject), name);

	public static bool KeyShotEndObject(
		string name,
		IwAxis2Placement placement,
		bool useMaterial) =>
		InvokeBoolean(nameof(KeyShotEndObject), name, placement, useMaterial);

	public static bool KeyShotAddTriangles(
		IwTArray<int> vertexIndices,
		IwTArray<IwVector3f> vertices,
		IwTArray<IwVector3f> normals,
		IwTArray<IwVector3f> textureCoordinates) =>
		InvokeBoolean(
			nameof(KeyShotAddTriangles),
			vertexIndices,
			vertices,
			normals,
			textureCoordinates);

	public static void KeyShotEndGroup() => InvokeVoid(nameof(KeyShotEndGroup));

	public static bool EndKeyShotUpdate() => InvokeBoolean(nameof(EndKeyShotUpdate));

	public static bool KeyShotAbortUpdate() => InvokeBoolean(nameof(KeyShotAbortUpdate));

	public static void KeyShotSetCamera(
		IwVector3d position,
		IwVector3d direction,
		IwVector3d up,
		double fovDegrees,
		bool isPerspectiveProjection) =>
		InvokeVoid(
			nameof(KeyShotSetCamera),
			position,
			direction,
			up,
			fovDegrees,
			isPerspectiveProjection);

	/// <summary>
	/// Reflection writes the bridge's out values back into the arguments array, and the outputs are
	/// read from it even after a failure. Entries that do not have the expected type fall back to
	/// default or 0.
	/// </summary>
	public static bool KeyShotGetCamera(
		out IwVector3d position,
		out IwVector3d direction,
		out IwVector3d up,
		out int viewportWidth,
		out int viewportHeight)
	{
		bool returned = false;
		var arguments = new object?[] { null, null, null, 0, 0 };
		bool success = TryInvoke(nameof(KeyShotGetCamera), arguments, out object? value)
			&& value is bool result && (returned = result);
		position = arguments[0] is IwVector3d p ? p : default;
		direction = arguments[1] is IwVector3d d ? d : default;
		up = arguments[2] is IwVector3d u ? u : default;
		viewportWidth = arguments[3] is int w ? w : 0;
		viewportHeight = arguments[4] is int h ? h : 0;
		return success && returned;
	}

	/// <summary>
	/// Uses the same out-parameter pattern as KeyShotGetCamera, with both sizes starting at 0.
	/// </summary>
	public static bool KeyShotGetViewportSize(out int width, out int height)
	{
		bool returned = false;
		var arguments = new object?[] { 0, 0 };
		bool success = TryInvoke(nameof(KeyShotGetViewportSize), arguments, out object? value)
			&& value is bool result && (returned = result);
		width = arguments[0] is int w ? w : 0;
		height = arguments[1] is int h ? h : 0;
		return success && returned;
	}

	public static bool KeyShotCanGetSceneMaterials(
		string pathToLicense,
		ref string objectListXml,
		IwTArray<string> materialXmlStrings,
		IwTArray<int> materialNumbers)
	{
		var arguments = new object?[]
		{
			pathToLicense,
			objectListXml,
			materialXmlStrings,
			materialNumbers,
		};
		bool success = TryInvoke(nameof(KeyShotCanGetSceneMaterials), arguments, out object? value)
			&& value is bool result && result;
		// The ref string is read back from the array and becomes null if the bridge left something
		// other than a string there.
		objectListXml = arguments[1] as string;
		return success;
	}

	/// <summary>
	/// False when the call fails, when the result is not a bool, or when the bridge returned false.
	/// </summary>
	private static bool InvokeBoolean(string methodName, params object?[] arguments) =>
		TryInvoke(methodName, arguments, out object? value) && value is bool result && result;

	/// <summary>
	/// Failures are visible to callers only through lastError and the trace output.
	/// </summary>
	private static void InvokeVoid(string methodName, params object?[] arguments) =>
		TryInvoke(methodName, arguments, out _);

	private static bool TryInvoke(
		string methodName,
		object?[] arguments,
		out object? result)
	{
		result = null;
		// Cleared first so that a message left over from an earlier call cannot be reported for
		// this one.
		lastError = null;
		Type? type = GetBridgeType();
		if (type == null)
		{
			return false;
		}

		try
		{
			// Parameter types are not compared, so arguments of the wrong type surface later as an
			// ArgumentException, which the filter below catches.
			var method = type
				.GetMethods(BindingFlags.Public | BindingFlags.Static)
				.SingleOrDefault(candidate =>
					candidate.Name == methodName &&
					candidate.GetParameters().Length == arguments.Length);
			if (method == null)
			{
				ReportError(
					$"The KeyShot bridge is out of date: '{methodName}' was not found. " +
					"Rebuild or reinstall the Windows KeyShot provider.");
				return false;
			}

			// A null target invokes the static method; exceptions thrown inside the bridge arrive
			// wrapped in TargetInvocationException.
			result = method.Invoke(null, arguments);
			return true;
		}
		catch (TargetInvocationException exception)
		{
			// The inner exception's message is preferred because it carries the bridge's own error
			// text.
			ReportError(
				$"KeyShot bridge call '{methodName}' failed: " +
				(exception.InnerException?.Message ?? exception.Message));
			return false;
		}
		catch (Exception exception) when (
			exception is ArgumentException
			or BadImageFormatException
			or FileLoadException
			or FileNotFoundException
			or DllNotFoundException
			or TypeLoadException
			or MethodAccessException)
		{
			ReportError($"KeyShot bridge call '{methodName}' failed: {exception.Message}");
			return false;
		}
	}

	private static Type? GetBridgeType()
	{
		lock (BridgeLock)
		{
			// The platform check runs before the cached type is returned, so unsupported platforms
			// always get null and the platform message.
			if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess)
			{
				ReportError(
					"KeyShot LiveLink requires the Windows x64 provider. " +
					"It is not available on this platform.");
				return null;
			}
			if (bridgeType != null)
				return bridgeType;

			try
			{
				// Reuses a copy that is already loaded instead of loading the assembly a second
				// time.
				Assembly? bridgeAssembly = AppDomain.CurrentDomain.GetAssemblies()
					.FirstOrDefault(assembly => string.Equals(
						assembly.GetName().Name,
						BridgeAssemblyName,
						StringComparison.OrdinalIgnoreCase));
				if (bridgeAssembly == null)
				{
					try
					{
						// Normal probing comes first; only a FileNotFoundException leads on to the
						// provider folder.
						bridgeAssembly = Assembly.Load(new AssemblyName(BridgeAssemblyName));
					}
					catch (FileNotFoundException)
					{
						// Try the optional provider folder only after the normal
						// assembly probing, and validate its complete closure.
						bridgeAssembly = LoadBridgeFromOptionalProviderFolder(
							Path.Combine(
								AppContext.BaseDirectory,
								"Providers",
								"KeyShot"));
					}
				}
				// With throwOnError false, a missing type gives null instead of an exception, and
				// the next call tries again.
				bridgeType = bridgeAssembly?.GetType(BridgeTypeName, throwOnError: false);
				if (bridgeAssembly != null && bridgeType == null)
				{
					ReportError(
						$"KeyShot bridge type '{BridgeTypeName}' was not found. " +
						"Rebuild or reinstall the Windows KeyShot provider.");
				}
			}
			catch (Exception exception) when (
				exception is BadImageFormatException
				or DllNotFoundException
				or FileLoadException
				or FileNotFoundException
				or TypeLoadException)
			{
				ReportError(
					"The Windows KeyShot bridge or one of its dependencies could not load. " +
					"Rebuild or reinstall the Windows KeyShot provider.\r\n\r\n" +
					exception.Message);
			}
			return bridgeType;
		}
	}

	/// <summary>
	/// Loads the bridge into the default context only when both the bridge DLL and Ijwhost.dll are
	/// present in the folder. Otherwise it records which file is missing and returns null.
	/// </summary>
	private static Assembly? LoadBridgeFromOptionalProviderFolder(string providerFolder)
	{
		string bridgePath = Path.Combine(providerFolder, BridgeAssemblyName + ".dll");
		if (!File.Exists(bridgePath))
		{
			ReportError(
				"This Power Surfacing installation is missing its Windows KeyShot provider. " +
				"Rebuild or reinstall with KeyShot support enabled. Starting KeyShot alone " +
				$"cannot fix this.\r\n\r\nMissing file: {bridgePath}");
			return null;
		}
		// Mixed-mode C++/CLI assemblies on .NET need Ijwhost.dll beside them, so its absence is
		// reported before loading is attempted.
		string nativeLdrPath = Path.Combine(providerFolder, "Ijwhost.dll");
		if (!File.Exists(nativeLdrPath))
		{
			ReportError(
				"The Windows KeyShot provider is incomplete. Rebuild or reinstall it.\r\n\r\n" +
				$"Missing file: {nativeLdrPath}");
			return null;
		}
		// Once loaded into the default context, later lookups find the assembly through
		// GetAssemblies.
		return AssemblyLoadContext.Default.LoadFromAssemblyPath(bridgePath);
	}
}
