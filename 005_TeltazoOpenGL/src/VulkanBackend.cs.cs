/*
 * Decides which instance extensions, creation flags, API version and validation options to use,
 * based on what the loader reports, and creates a Windows surface from a window handle. Select
 * fails on a loader older than 1.2, on any missing required extension, and on validation that is
 * required but unavailable; optional extensions are added only when present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;

namespace Teltazo.OpenGL;

/// <summary>
/// Selects the Vulkan instance capabilities appropriate for the loader and
/// operating system without weakening required feature checks afterward.
/// </summary>
internal sealed class VulkanInstanceRequirements
{
	internal const string PortabilityEnumeration = "VK_KHR_portability_enumeration";
	internal const string PortabilitySubset = "VK_KHR_portability_subset";
	internal const string ValidationLayer = "VK_LAYER_KHRONOS_validation";

	internal string[] Extensions { get; private init; }
	internal InstanceCreateFlags Flags { get; private init; }
	internal uint ApiVersion { get; private init; }
	internal bool Validation { get; private init; }
	internal bool ValidationFeatures { get; private init; }
	internal bool LayerSettings { get; private init; }

	internal static VulkanInstanceRequirements Select(
		IEnumerable<string> requiredExtensions,
		ISet<string> availableExtensions,
		ISet<string> availableLayers,
		bool requestValidation,
		uint loaderVersion,
		bool requireValidation = false)
	{
		// A loader below 1.2 is rejected before any extension is checked.
		if (loaderVersion < Vk.Version12)
		{
			throw new NotSupportedException(
				"The production viewport requires Vulkan 1.2 or newer.");
		}

		// VK_KHR_surface is always included, and duplicates are removed by ordinal comparison so
		// each name is checked once.
		List<string> extensions = requiredExtensions
			.Prepend("VK_KHR_surface")
			.Distinct(StringComparer.Ordinal)
			.ToList();
		foreach (string extension in extensions)
		{
			if (!availableExtensions.Contains(extension))
			{
				throw new NotSupportedException(
					"Required Vulkan instance extension is unavailable: " + extension);
			}
		}

		// Portability enumeration is enabled whenever it is available, which also sets the
		// enumerate-portability creation flag.
		bool portability = availableExtensions.Contains(PortabilityEnumeration);
		if (portability)
		{
			extensions.Add(PortabilityEnumeration);
		}

		// Validation is opt-in. The validation-features and layer-settings
		// extensions are optional; their absence does not disable validation.
		bool validation = (requestValidation || requireValidation) &&
			availableLayers.Contains(ValidationLayer) &&
			availableExtensions.Contains("VK_EXT_debug_utils");
		// With requireValidation, a missing validation layer or VK_EXT_debug_utils is an error
		// instead of a silent fallback.
		if (requireValidation && !validation)
		{
			throw new NotSupportedException(
				"This LunarG validation build requires VK_LAYER_KHRONOS_validation and VK_EXT_debug_utils. Start it using Run-LunarG-Validation.sh; check the SDK installation and VK_LAYER_PATH.");
		}
		bool validationFeatures = validation && availableExtensions.Contains("VK_EXT_validation_features");
		bool layerSettings = validation && availableExtensions.Contains("VK_EXT_layer_settings");
		if (validation)
		{
			extensions.Add("VK_EXT_debug_utils");
		}
		if (validationFeatures)
		{
			extensions.Add("VK_EXT_validation_features");
		}
		if (layerSettings)
		{
			extensions.Add("VK_EXT_layer_settings");
		}

		// A second Distinct is needed because a caller's list may already name the validation or
		// portability extensions; ApiVersion is capped, so a 1.4 loader gives 1.3 and a 1.2 loader
		// gives 1.2.
		return new VulkanInstanceRequirements
		{
			Extensions = extensions.Distinct(StringComparer.Ordinal).ToArray(),
			Flags = portability
				? InstanceCreateFlags.EnumeratePortabilityBitKhr
				: InstanceCreateFlags.None,
			ApiVersion = Math.Min(loaderVersion, Vk.Version13),
			Validation = validation,
			ValidationFeatures = validationFeatures,
			LayerSettings = layerSettings,
		};
	}
}

public sealed class Win32VulkanSurfaceProvider : NativeVulkanSurfaceProvider
{
	/// <summary>
	/// Both names are reported to the instance selection as required for this surface type.
	/// </summary>
	private static readonly IReadOnlyList<string> Extensions =
		Array.AsReadOnly(new[] { "VK_KHR_surface", "VK_KHR_win32_surface" });

	public Win32VulkanSurfaceProvider(nint hwnd, int width, int height)
		: base(hwnd, width, height)
	{
	}

	public override IReadOnlyList<string> RequiredInstanceExtensions
	{
		get { return Extensions; }
	}

	/// <summary>
	/// Called with null, GetModuleHandleW returns the handle of the running executable, which is
	/// used as the surface's HINSTANCE.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern nint GetModuleHandle(string name);

	public override unsafe SurfaceKHR CreateSurface(Vk api, Instance instance)
	{
		ThrowIfUnavailable();
		if (!OperatingSystem.IsWindows())
		{
			throw new PlatformNotSupportedException("An HWND surface requires Windows.");
		}
		// The loaded extension object is disposed when the method returns.
		if (!api.TryGetInstanceExtension(instance, out KhrWin32Surface fn))
		{
			throw new NotSupportedException("VK_KHR_win32_surface is unavailable.");
		}
		using KhrWin32Surface _ = fn;
		Win32SurfaceCreateInfoKHR info = new()
		{
			SType = StructureType.Win32SurfaceCreateInfoKhr,
			Hwnd = NativeHandle,
			Hinstance = GetModuleHandle(null)
		};
		SurfaceKHR surface = default;
		// Any result other than Success throws with the Vulkan result name in the message.
		Result result = fn.CreateWin32Surface(instance, in info, null, out surface);
		if (result != Result.Success)
		{
			throw new InvalidOperationException(
				$"Creating the Windows Vulkan surface failed: {result}");
		}
		return surface;
	}
}
