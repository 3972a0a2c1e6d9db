/*
 * Finds running servers by calling a health endpoint on a list of candidates: the caller's known
 * URLs, three fixed host names, and every host from 1 to 254 on each local /24 IPv4 subnet at the
 * default port. The probes run concurrently, at most 64 at a time, each with a 900 ms timeout. A
 * candidate that fails for any reason is skipped. ProbeAsync checks one URL with a 3 second
 * timeout and looks only at the status code.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace BelviNex.Client.Infrastructure;

public static class ServerDiscovery
{
	public const int DefaultPort = 8788;

	public static async Task<IReadOnlyList<string>> DiscoverAsync(IEnumerable<string> known, CancellationToken ct)
	{
		var candidates = new List<string>();
		foreach (var url in known.Where(u => !string.IsNullOrWhiteSpace(u))) candidates.Add(url);
		foreach (var host in new[] { "pc-ufficio.example", "elravia-server", "localhost" })
			candidates.Add($"http://{host}:{DefaultPort}");
		foreach (var subnet in LocalSubnets())
			for (var host = 1; host < 255; host++)
				candidates.Add($"http://{subnet}.{host}:{DefaultPort}");
		var found = new ConcurrentBag<string>();
		using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(900) };
		// Caps concurrent requests at 64, and Release in the finally block frees the slot even
		// when a probe throws.
		using var semaphore = new SemaphoreSlim(64);
		await Task.WhenAll(candidates.Distinct().Select(async url =>
		{
			await semaphore.WaitAsync(ct);
			try
			{
				using var response = await http.GetAsync(url.TrimEnd('/') + "/api/v1/health", ct);
				// Only a success status whose body contains "up":true counts as a server.
				if (response.IsSuccessStatusCode && (await response.Content.ReadAsStringAsync(ct)).Contains("\"up\":true", StringComparison.Ordinal))
					found.Add(url.TrimEnd('/'));
			}
			catch
			{
				/* host non raggiungibile */
			}
			finally
			{
				semaphore.Release();
			}
		}));
		// Trailing slashes are trimmed before a URL is added, so variants of the same URL collapse
		// into one here. The stable sort moves localhost URLs after all the others.
		return found.Distinct().OrderBy(u => u.Contains("localhost") ? 1 : 0).ToList();
	}

	public static async Task<bool> ProbeAsync(string url, CancellationToken ct)
	{
		try
		{
			using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3.0) };
			using var response = await http.GetAsync(url.TrimEnd('/') + "/api/v1/health", ct);
			return response.IsSuccessStatusCode;
		}
		catch
		{
			return false;
		}
	}

	private static IEnumerable<string> LocalSubnets()
	{
		foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
			.Where(n => n.OperationalStatus == OperationalStatus.Up
				&& n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)))
		{
			foreach (var unicast in nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
			{
				var parts = unicast.Address.ToString().Split('.');
				if (parts.Length == 4 && unicast.IPv4Mask?.ToString() == "255.255.255.0")
					yield return string.Join('.', parts.Take(3));
			}
		}
	}
}
