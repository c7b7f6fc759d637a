/*
 * Supports product licensing in several parts. It maps numeric edition codes to editions and
 * display names, and it holds a validated license's state in an immutable snapshot that decides
 * maintenance and release coverage. It keeps the signed license as a JSON cache file, along with
 * per-key rejection marker files, all written atomically. It builds a hashed machine code from an
 * OS-provided identifier. It also declares the online and evaluation client contracts, plus static
 * hooks the host UI can attach to.
 */
using Cryptolens.Licensing;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace Teltazo.LicenseInterfaceCryptolens;
public static class PowerSurfacingProducts
{
	public static bool TryGetEdition(int editionCode, out PowerSurfacingEdition edition)
	{
		// Only 2, 4 and 8 are recognised, and combined values are not split into flags. For
		// example, 6 maps to None and the method returns false.
		edition = editionCode switch
		{
			2 => PowerSurfacingEdition.Viz,
			4 => PowerSurfacingEdition.Studio,
			8 => PowerSurfacingEdition.StudioRE,
			_ => PowerSurfacingEdition.None
		};

		return edition != PowerSurfacingEdition.None;
	}

	/// <summary>
	/// None and undefined values throw, so codes should pass TryGetEdition first.
	/// </summary>
	public static string GetDisplayName(PowerSurfacingEdition edition) => edition switch
	{
		PowerSurfacingEdition.Viz => "Power Surfacing Viz",

		PowerSurfacingEdition.Studio => "Power Surfacing Studio",

		PowerSurfacingEdition.StudioRE => "Power Surfacing Studio RE",

		_ => throw new ArgumentOutOfRangeException(nameof(edition), edition, "Unknown Power Surfacing edition.")
	};
}

public enum PowerSurfacingEdition
{
	None = 0,
	Viz = 2,
	Studio = 4,
	StudioRE = 8
}
public sealed record LicenseSnapshot(
	bool IsValid,
	PowerSurfacingEdition Edition,
	int ProductId,
	bool IsTrial,
	bool IsFloating,
	DateTime ExpiresUtc,
	DateTime ValidUntilUtc,
	string Message)
{
	public bool IsPerpetual { get; init; }

	public DateTime? MaintenanceExpiresUtc { get; init; }

	/// <summary>
	/// Maintenance applies only to valid perpetual licenses that have an end date, and the end
	/// instant itself is excluded.
	/// </summary>
	public bool HasMaintenanceAt(DateTime utcNow)
		=> IsValid && IsPerpetual && MaintenanceExpiresUtc is { } maintenance && utcNow < maintenance;

	/// <summary>
	/// A valid non-perpetual license covers every release. A perpetual license covers only releases
	/// strictly before its maintenance end, and covers none when that end is null.
	/// </summary>
	public bool CoversRelease(DateTime releaseUtc)
		=> IsValid && (!IsPerpetual || MaintenanceExpiresUtc is { } maintenance && releaseUtc < maintenance);

	/// <summary>
	/// Both dates are DateTime.MinValue and the edition is None, so both coverage checks return
	/// false.
	/// </summary>
	public static LicenseSnapshot Invalid(string message)
		=> new(false, PowerSurfacingEdition.None, 0, false, false, DateTime.MinValue, DateTime.MinValue, message);
}
sealed record EvaluationRelease(string SignedLicense, string MachineCode);
sealed record CachedLicense(string SignedLicense, bool ManualImport, EvaluationRelease? PendingEvaluationRelease = null);
interface ILicenseStore
{
	CachedLicense? Read();
	void Write(CachedLicense license);
	void Clear();
	bool IsRejected(int productId, string key);
	void SetRejected(int productId, string key, bool rejected);
}

sealed class LicenseStore(string directory) : ILicenseStore
{
	string CachePath => Path.Combine(directory, "license.json");

	public CachedLicense? Read()
	{
		if (!File.Exists(CachePath))
			return null;

		// Files over 2 MiB are refused before being read. A JSON "null" body throws, so a null
		// return always means no cache file exists.
		if (new FileInfo(CachePath).Length > 2L * 1024 * 1024)
			throw new InvalidDataException("The cached license is too large.");

		return JsonSerializer.Deserialize<CachedLicense>(File.ReadAllText(CachePath))
			?? throw new InvalidDataException("The cached license is invalid.");
	}

	public void Write(CachedLicense license)
		=> AtomicWrite(CachePath, JsonSerializer.Serialize(license));

	public void Clear()
	{
		if (File.Exists(CachePath))
			File.Delete(CachePath);
	}

	/// <summary>
	/// Upper-casing the key makes keys that differ only by case share one marker. Hashing gives a
	/// 64-character hex file name whatever characters the key contains.
	/// </summary>
	string RejectionPath(int productId, string key)
		=> Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{productId}:{key.ToUpperInvariant()}"))) + ".rejected");

	public bool IsRejected(int productId, string key) => File.Exists(RejectionPath(productId, key));

	public void SetRejected(int productId, string key, bool rejected)
	{
		var path = RejectionPath(productId, key);

		// Only the marker's existence is checked, and its text is never read back.
		if (rejected)
			AtomicWrite(path, "Online validation or release failed. A successful online activation is required.");
		else if (File.Exists(path))
			File.Delete(path);
	}

	static void AtomicWrite(string path, string text)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);

		// The temporary file sits next to the target, so the move replaces the target in one step.
		// The finally block deletes the temporary file if writing or moving failed.
		var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

		try
		{
			// Line endings are normalised to CRLF with one trailing CRLF, written as UTF-8 without
			// a byte-order mark.
			File.WriteAllText(temporary, text.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n", new UTF8Encoding(false));
			File.Move(temporary, path, overwrite: true);
		}
		finally
		{
			if (File.Exists(temporary))
				File.Delete(temporary);
		}
	}
}
interface ICryptolensClient
{
	ActivationReply GetKey(LicensedProduct product, string key);

	ActivationReply Activate(LicensedProduct product, ActivationRequest request);

	bool Deactivate(LicensedProduct product, ActivationRequest request);
}

static class MachineIdentity
{
	internal static string GetCode()
	{
		string? seed = null;

		if (OperatingSystem.IsWindows())
		{
			using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using var cryptography = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
			seed = cryptography?.GetValue("MachineGuid") as string;
		}
		else if (OperatingSystem.IsMacOS())
		{
			var start = new ProcessStartInfo("/usr/sbin/ioreg")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true
			};
			start.ArgumentList.Add("-rd1");
			start.ArgumentList.Add("-c");
			start.ArgumentList.Add("IOPlatformExpertDevice");

			using var reader = Process.Start(start) ?? throw new IOException("Cannot read the Mac platform identifier.");
			// Both pipes are drained asynchronously before waiting, so a full output buffer cannot
			// stall the child process until the 5-second timeout.
			var standardOutput = reader.StandardOutput.ReadToEndAsync();
			var standardError = reader.StandardError.ReadToEndAsync();

			if (!reader.WaitForExit(5000))
			{
				reader.Kill();
				throw new IOException("Reading the Mac platform identifier timed out.");
			}

			// When the pattern does not match, Groups[1].Value is empty, which makes the check
			// below throw.
			seed = Regex.Match(standardOutput.GetAwaiter().GetResult(), "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"").Groups[1].Value;
		}
		else if (OperatingSystem.IsLinux())
			seed = File.ReadAllText("/etc/machine-id").Trim();

		// Operating systems other than Windows, macOS and Linux leave the seed null and also end
		// here.
		if (string.IsNullOrWhiteSpace(seed))
			throw new IOException("A stable machine identifier is unavailable. Activation was not attempted.");

		// The prefixed SHA-256 gives 64 upper-case hex characters, so the raw identifier never
		// leaves this method.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("PowerSurfacingStudio:1:" + seed.Trim())));
	}
}
interface IEvaluationClient
{
	EvaluationChallenge Begin(string email, PowerSurfacingEdition edition, string machine);
	string Complete(EvaluationChallenge challenge, string code, string machine);
}

public static class LicenseUserInteraction
{
	public static Action? ShowLicenseDialog { get; set; }

	public static event EventHandler? NetworkLicenseInvalidated;

	/// <summary>
	/// When there are no subscribers, nothing happens.
	/// </summary>
	internal static void OnInvalidated(object? sender) => NetworkLicenseInvalidated?.Invoke(sender, EventArgs.Empty);
}
