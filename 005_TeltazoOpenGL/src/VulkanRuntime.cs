using System.IO;

namespace Teltazo.OpenGL;

// Chooses the Vulkan loader. On macOS this is either the LunarG SDK loader (validation builds)
// or the MoltenVK runtime bundled with the application.
internal static class VulkanRuntime
{
	// Location of the bundled MoltenVK runtime relative to the application directory.
	internal const string MacRuntimeRelativePath = "Vulkan/libMoltenVK.dylib";
	/// <summary>
	/// Fixed to false, so CreateApi on macOS always takes the bundled MoltenVK path.
	/// </summary>
	internal static bool RequiresValidation => false;

	internal static string GetLunarGLoaderPath(string? sdkDirectory)
	{
		if (string.IsNullOrWhiteSpace(sdkDirectory))
			throw new InvalidOperationException("This validation build requires the LunarG SDK. " +
				"Run Run-LunarG-Validation.sh as described in READ-ME-FIRST.txt, or set VULKAN_SDK " +
				"to the SDK's macOS directory.");
		// The loader is expected under lib inside the SDK directory; the path is made absolute
		// before it is checked and loaded.
		var path = Path.GetFullPath(Path.Combine(sdkDirectory, "lib", "libvulkan.1.dylib"));
		if (!File.Exists(path)) throw new FileNotFoundException(
			"The LunarG Vulkan loader was not found. VULKAN_SDK must point to the SDK's macOS directory.", path);
		return path;
	}

	// Full path of the MoltenVK runtime inside the given application directory.
	internal static string GetBundledMacRuntimePath(string baseDirectory)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);
		return Path.GetFullPath(Path.Combine(baseDirectory, "Vulkan", "libMoltenVK.dylib"));
	}

	internal static Silk.NET.Vulkan.Vk CreateApi()
	{
		// Other platforms use the default loader search of Silk.NET.
		if (!OperatingSystem.IsMacOS()) return Silk.NET.Vulkan.Vk.GetApi();
		if (RequiresValidation)
		{
			var path = GetLunarGLoaderPath(Environment.GetEnvironmentVariable("VULKAN_SDK"));
			Console.WriteLine($"Vulkan runtime: LunarG SDK loader {path}");
			return new(new Silk.NET.Core.Contexts.DefaultNativeContext(path));
		}

		// Installed builds load only the MoltenVK runtime that the installer copies into Vulkan/.
		var bundledPath = GetBundledMacRuntimePath(AppContext.BaseDirectory);
		// A missing file is reported before loading so the message names the exact expected path.
		if (!File.Exists(bundledPath)) throw new FileNotFoundException(
			"Power Surfacing's bundled MoltenVK runtime is missing. Reinstall the complete macOS Power Surfacing package; customers do not need the LunarG Vulkan SDK.",
			bundledPath);
		try { return new(new Silk.NET.Core.Contexts.DefaultNativeContext(bundledPath)); }
		catch (Exception exception) when (exception is not FileNotFoundException)
		{
			throw new InvalidOperationException("Unable to load Power Surfacing's bundled MoltenVK runtime at '" +
				bundledPath + "'. Reinstall the complete macOS Power Surfacing package.", exception);
		}
	}
}
