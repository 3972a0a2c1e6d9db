/*
 * Imports signed releases either from an uploaded stream or from an https feed, and files each one
 * under the data directory's updates folder, one subfolder per version. ImportFromUrlAsync
 * downloads and verifies the manifest, then streams the package into ImportAsync, which checks the
 * signature again along with size and SHA-256 before anything is stored. The feed address and its
 * encrypted token live in system settings, written by SaveFeed and read back by FeedToken.
 * Overview and AssignmentFor are read-only views over the store, and TrustedKeys is the same key
 * list the server update agent uses to recheck manifests.
 */
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;

namespace BelviNex.Server.Services;

/// <summary>
/// Hub degli aggiornamenti: import e verifica delle release firmate, assegnazioni a rollout,
/// stato dei terminali e aggiornamento del server. Le operazioni «toccano l'oro»: import, installazione,
/// rollback e aggiornamento del server sono azioni consapevoli con audit, mai automatiche.
/// </summary>
public sealed class UpdateHubService
{
	private readonly UpdateStore _store;
	private readonly SystemStore _system;
	private readonly ServerOptions _options;
	private readonly SecretBox _secrets;
	/// <summary>
	/// Serializes imports, so two uploads of the same version cannot both write the .part file or
	/// both pass the check against an existing manifest.
	/// </summary>
	private readonly SemaphoreSlim _importGate = new(1,1);

	public UpdateHubService(UpdateStore store, SystemStore system, ServerOptions options, SecretBox secrets)
	{
		_store = store;
		_system = system;
		_options = options;
		_secrets = secrets;
	}

	/// <summary>Cartella delle release firmate, sotto la cartella dati del server (backup inclusa).</summary>
	public string ReleasesDirectory => Path.Combine(_options.DataDirectory, "updates");

	/// <summary>Chiavi di fiducia incorporate (ECDSA P-256, SubjectPublicKeyInfo Base64).</summary>
	public IReadOnlyList<string> TrustedKeys => ReleaseSigning.TrustedKeys(AppContext.BaseDirectory);

	/// <summary>
	/// When set, each HttpClient is built on this handler with disposeHandler false, so the handler
	/// outlives every download.
	/// </summary>
	public System.Net.Http.HttpMessageHandler? FeedTransport { get; set; }

	public UpdateOverviewDto Overview()
	{
		var fingerprints = TrustedKeys.Select(k =>
		{
			// A key that cannot be fingerprinted shows as "?" so one bad entry does not break the
			// whole overview.
			try { return ReleaseSigning.KeyId(k); } catch { return "?"; }
		}).ToList();
		return new UpdateOverviewDto(
			ServerInfo.Version,
			_system.SchemaVersion(),
			UpdatePaths.UpdaterServiceStatus(),
			fingerprints,
			_system.Setting<string>("updates.feed_url"),
			_store.Releases(ServerInfo.Version),
			_store.Devices(ServerInfo.Version),
			_store.Rollouts(),
			_store.Events(50));
	}

	public async Task<UpdateReleaseDto> ImportAsync(string manifestJson, Stream package, Principal principal, CancellationToken ct)
	{
		principal.Require(Permission.ServerControl);
		// Importing needs both the ServerControl permission and the admin flag.
		if (!principal.IsAdmin) throw new ForbiddenException("Solo l'amministratore può importare release.");
		var manifest = ReleaseSigning.Parse(manifestJson) ?? throw new ValidationException("Manifest non leggibile (release.json).");
		// Signature verification happens before taking the gate, so bad manifests are rejected
		// without waiting behind another import.
		var verify = ReleaseSigning.Verify(manifest, TrustedKeys);
		if (!verify.Ok) throw new ValidationException("Manifest rifiutato: " + verify.Error);

		// The wait sits outside the try, so a wait cancelled through ct never reaches the Release
		// in finally.
		await _importGate.WaitAsync(ct);

		string? temp = null;

		try
		{
			var existing = _store.Manifest(manifest.Version);
			// Reimporting an identical signed statement is allowed and overwrites the stored
			// package; the same version number with different signed content is refused.
			if (existing is not null && ReleaseSigning.Statement(existing) != ReleaseSigning.Statement(manifest))
				throw new ConcurrencyException("Questa versione identifica già un rilascio diverso: pubblicare una nuova versione.");

			Directory.CreateDirectory(ReleasesDirectory);
			var dir = Path.Combine(ReleasesDirectory, manifest.Version);
			Directory.CreateDirectory(dir);

			// The package is written under a .part name and only moved to its final name after the
			// size and hash checks, so the final file name never holds unchecked bytes.
			temp = Path.Combine(dir, manifest.Package.FileName + ".part");
			long written;
			await using (var file = File.Create(temp))
			{
				await package.CopyToAsync(file, ct);
				written = file.Length;
			}
			// The size check runs before hashing, so a short file is not hashed at all; for
			// example 900 bytes written against 1000 expected is rejected at once.
			if (written != manifest.Package.SizeBytes)
			{
				File.Delete(temp);
				throw new ValidationException($"Dimensione del pacchetto {written} byte, attesi {manifest.Package.SizeBytes}: pacchetto incompleto o diverso.");
			}
			var hash = ReleaseSigning.Sha256File(temp);
			if (!string.Equals(hash, manifest.Package.Sha256, StringComparison.OrdinalIgnoreCase))
			{
				File.Delete(temp);
				throw new ValidationException("Impronta SHA-256 del pacchetto diversa da quella firmata nel manifest: pacchetto rifiutato.");
			}

			var final = Path.Combine(dir, manifest.Package.FileName);
			File.Move(temp, final, overwrite: true);
			File.WriteAllText(Path.Combine(dir, "release.json"), ReleaseSigning.Serialize(manifest));

			var release = _store.SaveRelease(manifest, verify.KeyId, final, ServerInfo.Version, principal.OperatorId);
			_system.Log("info", "updates", "import",
				$"Release {manifest.Version} importata e verificata (chiave {verify.KeyId})",
				operatorId: principal.OperatorId);
			return release;
		}
		finally
		{
			// This also removes the .part file when the copy fails or is cancelled, or when a
			// later step throws after the move left it absent.
			if (temp is not null && File.Exists(temp))
			{
				File.Delete(temp);
			}
			_importGate.Release();
		}
	}

	/// <summary>
	/// Scarica dal feed configurato manifest e pacchetto di un numero di versione (lo sportello
	/// «Verifica ora»/«Aggiorna a»): https obbligatorio, token del feed se presente, poi gli stessi
	/// controlli dell'import — firma, dimensione, impronta.
	/// </summary>
	public async Task<UpdateReleaseDto> ImportFromUrlAsync(string manifestUrl, Principal principal, CancellationToken ct)
	{
		principal.Require(Permission.ServerControl);
		if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
		{
			throw new ValidationException("Serve un indirizzo https del manifest (release.json).");
		}

		// The 15-minute timeout applies to both the manifest request and the package download,
		// since they share this client.
		using var client = FeedTransport is not null ? new HttpClient(FeedTransport, disposeHandler: false) : new HttpClient();
		client.Timeout = TimeSpan.FromMinutes(15);
		// The feed token goes only to the server of the configured feed address.
		var feedUrl = _system.Setting<string>("updates.feed_url");
		// Scheme, host and port of the manifest address must match the configured feed; any other
		// server gets the request without an Authorization header.
		var token = Uri.TryCreate(feedUrl, UriKind.Absolute, out var feedUri)
			&& Uri.Compare(feedUri, uri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
			? FeedToken()
			: null;
		if (token is not null)
		{
			client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
		}

		client.DefaultRequestHeaders.UserAgent.ParseAdd("BelviNexServer/" + ServerInfo.Version);
		string manifestJson;
		try
		{
			manifestJson = await client.GetStringAsync(uri, ct);
		}
		catch (HttpRequestException ex)
		{
			throw new ValidationException("Manifest non scaricabile: " + ex.Message);
		}

		var manifest = ReleaseSigning.Parse(manifestJson) ?? throw new ValidationException("Manifest non leggibile.");
		var verify = ReleaseSigning.Verify(manifest, TrustedKeys);
		if (!verify.Ok)
		{
			throw new ValidationException("Manifest rifiutato: " + verify.Error);
		}

		// Resolving the file name relative to the manifest address replaces its last segment, so
		// the package is expected in the same folder as release.json.
		var packageUrl = new Uri(uri, manifest.Package.FileName);
		try
		{
			await using var stream = await client.GetStreamAsync(packageUrl, ct);
			// ImportAsync parses and verifies the downloaded text again, and a network error while
			// the stream is being copied there also surfaces as "package not downloadable".
			return await ImportAsync(manifestJson, stream, principal, ct);
		}
		catch (HttpRequestException ex)
		{
			throw new ValidationException("Pacchetto non scaricabile: " + ex.Message);
		}
	}

	/// <summary>Feed di aggiornamento del server (https) e token di accesso, cifrato col segreto del server.</summary>
	public void SaveFeed(UpdateFeedSettingsRequest request, Principal principal, BelviNex.Data.Infrastructure.Actor actor)
	{
		principal.Require(Permission.ServerControl);
		if (!string.IsNullOrWhiteSpace(request.FeedUrl))
		{
			if (!Uri.TryCreate(request.FeedUrl, UriKind.Absolute, out var feed) || feed.Scheme != Uri.UriSchemeHttps)
				throw new ValidationException("Il feed deve essere un indirizzo https.");
		}
		// A blank address is stored as JSON null, and any other address is trimmed and stored as a
		// JSON string.
		_system.SaveSetting("updates.feed_url", JsonSerializer.Serialize(string.IsNullOrWhiteSpace(request.FeedUrl) ? null : request.FeedUrl.Trim()), actor);
		// A null token leaves the stored secret unchanged, an empty one clears it, and any other
		// value is trimmed, encrypted and saved as Base64 nonce, a colon, then Base64 cipher.
		if (request.FeedToken is not null)
		{
			if (request.FeedToken.Length == 0)
			{
				_system.SaveSetting("updates.feed_token_secret", "null", actor);
				return;
			}
			var (cipher, nonce) = _secrets.Encrypt(request.FeedToken.Trim());
			_system.SaveSetting("updates.feed_token_secret",
				JsonSerializer.Serialize(Convert.ToBase64String(nonce) + ":" + Convert.ToBase64String(cipher)), actor);
		}
	}

	private string? FeedToken()
	{
		var secret = _system.Setting<string>("updates.feed_token_secret");
		if (string.IsNullOrEmpty(secret)) return null;
		// Base64 never contains a colon, so the split yields exactly nonce and cipher; a wrong
		// shape or a failed decryption gives null, and the feed is then called without a token.
		var parts = secret.Split(':');
		if (parts.Length != 2) return null;
		try { return _secrets.Decrypt(Convert.FromBase64String(parts[1]), Convert.FromBase64String(parts[0])); }
		catch { return null; }
	}

	/// <summary>Assegnazione per un terminale: la release del rollout in corso per il suo canale.</summary>
	public UpdateAssignmentDto AssignmentFor(long? terminalId)
	{
		var target = _store.ActiveTarget(terminalId);
		// With no active target the terminal still gets the server version and the minimum client
		// version it must satisfy.
		if (target is null) return new UpdateAssignmentDto(null, null, null, null, ServerInfo.Version, ServerInfo.MinimumClientVersion);
		var release = _store.Release(target.ReleaseVersion, ServerInfo.Version);
		var manifest = _store.Manifest(target.ReleaseVersion);
		// The download address is relative and is built from the version alone.
		var downloadUrl = $"api/v1/updates/releases/{target.ReleaseVersion}/package";
		return new UpdateAssignmentDto(target, release, manifest, downloadUrl, ServerInfo.Version, ServerInfo.MinimumClientVersion);
	}
}
