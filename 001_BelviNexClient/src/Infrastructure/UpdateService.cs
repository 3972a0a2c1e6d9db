/*
 * Checks the server for a newer client MSI, downloads and verifies it, then launches the
 * installer. Each stage is reported to the server when the manifest carries a release id.
 * CheckAsync returns a manifest only when it is newer, has a URL and passes Validate.
 * DownloadAsync caches the package under its hash and reuses the cached file while the hash still
 * matches. Install refuses to run where the server service is registered and starts msiexec
 * elevated.
 */
using System.Diagnostics;
using BelviNex.Core.Contracts;
using Microsoft.Win32;

namespace BelviNex.Client.Infrastructure;

/// <summary>Aggiornamento autonomo del client via MSI dal server (manifest + SHA-256).</summary>
public sealed class UpdateService
{
	/// <summary>
	/// Upper bound of 250 MiB, applied both to the manifest's declared size and to the downloaded
	/// bytes.
	/// </summary>
	private const long MaxPackageBytes = 262_144_000;

	private ApiClient api;
	/// <summary>
	/// Serialises downloads so that two callers never write the same target file at the same time.
	/// </summary>
	private readonly SemaphoreSlim _downloadLock = new(1, 1);

	public UpdateService(ApiClient api) => this.api = api;

	public async Task<ClientUpdateManifest?> CheckAsync(CancellationToken ct = default)
	{
		var manifest = await api.GetAsync<ClientUpdateManifest>("api/v1/updates/client", ct);
		// A manifest for the version already running means the update has landed, so installation
		// is confirmed to the server and no update is offered.
		if (manifest.ReleaseId is { } releaseId && manifest.Version == AppInfo.Version)
		{
			await api.PostAsync("api/v1/updates/report", new ManagedUpdateReportRequest(releaseId, "installed", AppInfo.Version, "Versione confermata dal client avviato."), ct);
			return null;
		}
		if (!IsNewer(manifest.Version, AppInfo.Version) || string.IsNullOrEmpty(manifest.Url))
			return null;
		Validate(manifest);
		return manifest;
	}

	public static void Validate(ClientUpdateManifest manifest)
	{
		if (!Version.TryParse(manifest.Version, out _)
			|| manifest.Sha256 is not { Length: 64 }
			|| !manifest.Sha256.All(Uri.IsHexDigit)
			|| manifest.SizeBytes is <= 0 or > MaxPackageBytes)
			throw new InvalidOperationException("Manifest aggiornamento incompleto o non valido.");
		// The URL must be a relative path under the server's packages route, with no parent
		// segments or backslashes, so the package is fetched from the paired server.
		if (manifest.Url is null
			|| !manifest.Url.StartsWith("api/v1/updates/packages/", StringComparison.Ordinal)
			|| manifest.Url.Contains("..") || manifest.Url.Contains('\\'))
			throw new InvalidOperationException("Il pacchetto deve essere distribuito dal server abbinato.");
	}

	public async Task<string> DownloadAsync(ClientUpdateManifest manifest, IProgress<int>? progress, CancellationToken ct)
	{
		Validate(manifest);
		await _downloadLock.WaitAsync(ct);
		try
		{
			var dir = Path.Combine(ClientSettings.UserDirectory, "aggiornamenti");
			Directory.CreateDirectory(dir);
			// Naming the file after its lowercase hash lets later checks reuse it. A cached file
			// whose hash no longer matches falls through to a fresh download.
			var target = Path.Combine(dir, manifest.Sha256.ToLowerInvariant() + ".msi");
			if (File.Exists(target))
			{
				await using var cached = File.OpenRead(target);
				if (Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(cached, ct))
					.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
					return target;
			}
			// The base address is captured before the download, so bytes fetched while the server
			// was switched get discarded.
			var origin = api.BaseAddress;
			if (manifest.ReleaseId is { } releaseId)
				await api.PostAsync("api/v1/updates/report", new ManagedUpdateReportRequest(releaseId, "downloading", null, "Download automatico dal client."), ct);
			var bytes = await api.DownloadAsync(manifest.Url!, ct);
			progress?.Report(90);
			if (api.BaseAddress != origin) throw new InvalidOperationException("Server cambiato durante il download: pacchetto scartato.");
			if (bytes.Length > MaxPackageBytes || manifest.SizeBytes is { } expectedSize && bytes.Length != expectedSize
				|| !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException("Dimensione o SHA-256 non corrispondenti: pacchetto scartato.");
			// Writing to a .part file and then moving it means a partly written file never sits
			// under the final name.
			await File.WriteAllBytesAsync(target + ".part", bytes, ct);
			File.Move(target + ".part", target, overwrite: true);
			if (manifest.ReleaseId is { } readyReleaseId)
				await api.PostAsync("api/v1/updates/report", new ManagedUpdateReportRequest(readyReleaseId, "ready", null, "Download verificato, installazione a programma chiuso."), ct);
			progress?.Report(100);
			return target;
		}
		finally
		{
			_downloadLock.Release();
		}
	}

	public static void Install(string msiPath, ClientUpdateManifest manifest)
	{
		Validate(manifest);
		using (var serverServiceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\BelviNexServer"))
		{
			if (serverServiceKey is not null) throw new InvalidOperationException("Questa postazione ospita il server: usare l'agente di aggiornamento server con backup.");
		}
		// The MSI file itself is checked against the manifest's version and hash right before it
		// is executed.
		WindowsMsiPackage.Validate(msiPath, manifest.Version, manifest.Sha256);
		// MSI per-machine: richiede privilegi amministrativi; ADDLOCAL Client.
		Process.Start(new ProcessStartInfo("msiexec.exe",
			$"/i \"{msiPath}\" /passive /norestart REBOOT=ReallySuppress MSIRESTARTMANAGERCONTROL=Disable ADDLOCAL=Client")
		{
			UseShellExecute = true,
			Verb = "runas"
		});
	}

	public static bool IsNewer(string candidate, string current)
	{
		// Prerelease and build suffixes are ignored and unparsable input counts as 0.0, so
		// IsNewer("1.4.0-beta", "1.3.9") is true.
		static Version Parse(string v) => Version.TryParse(v.Split('-', '+')[0], out var p) ? p : new Version(0, 0);
		return Parse(candidate) > Parse(current);
	}
}
