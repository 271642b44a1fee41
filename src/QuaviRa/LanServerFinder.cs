/*
 * Finds a local server that answers GET monitor/discover with a JSON object holding a version
 * field. SearchForLanServer cancels any earlier scan, and StartNetworkScan first retries the base
 * URL saved in woubox.txt. Otherwise it probes hosts 1-254 in the last-octet range of each local
 * IPv4 address, up to 20 at a time. The first valid answer resolves the promise, is written to
 * woubox.txt and cancels the shared token; if nothing answers, the promise is rejected.
 * ScanProgressChanged reports finished checks as a percentage, and GetStatus lists each probed
 * URL's outcome while scanning.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using RSG;
using QuaviRa.Launcher;
using Console = System.Console;

namespace QuaviRa;

public class LanServerFinder
{
    private const int TimeoutMs = 100;


    /// <summary>
    /// Replaced by each new scan; CheckServerAsync cancels it on the first hit, and StopScanning
    /// cancels it from outside.
    /// </summary>
    private CancellationTokenSource _scanCancellationTokenSource = new();

    /// <summary>
    /// Holds the last scanned range prefix, or an error text, for GetStatus to show.
    /// </summary>
    private string _baseIp = "not-found";

    // Written by the parallel checks of a scan while GetStatus reads it.
    private ConcurrentDictionary<string, string> _ipStatuses = new();

    private const int MaxParallelRequests = 20;
    private const string ServerIpKey = "LastKnownServerIP";

    public bool IsScanning { get; set; }

    /// <summary>
    /// Progress of the current network scan in percent (0-100)
    /// </summary>
    public event Action<int>? ScanProgressChanged;

    /// <summary>
    /// The total is the number of local addresses times 254; each check increments the completed
    /// count atomically.
    /// </summary>
    private int _scanTotalTargets;
    private int _scanCompletedTargets;

    /// <summary>
    /// The task completes only after the whole scan has finished, so the returned promise is
    /// already resolved or rejected, unless the scan was cancelled without a hit.
    /// </summary>
    public async Task<Promise<string>> SearchForLanServer()
    {
        var promise = new Promise<string>();
        IsScanning = true;
        _scanCompletedTargets = 0;
        _scanTotalTargets = 0;

        // Cancelling the old source first stops any scan still running before the new source
        // replaces it.
        _scanCancellationTokenSource.Cancel();
        _scanCancellationTokenSource = new CancellationTokenSource();

        await StartNetworkScan(promise);

        return promise;
    }

    public async Task<string?> TrySetManualServer(string input)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(input)) return null;

            string baseUrl = input.Trim();
            if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = "http://" + baseUrl;
            }

            if (!baseUrl.EndsWith("/")) baseUrl += "/";

            string url = baseUrl + "monitor/discover";

            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(2); // Short timeout for manual input

            var response = await client.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync();
                if (IsValidJsonWithVersion(json))
                {
                    Configuration.LanUrl = baseUrl;

                    // Save to file
                    try
                    {
                        await File.WriteAllTextAsync("woubox.txt", baseUrl);
                    }
                    catch
                    {
                        // ignored
                    }

                    return baseUrl;
                }
            }
        }
        catch
        {
            // ignored
        }

        return null;
    }

    private async Task StartNetworkScan(Promise<string> promise)
    {
        // first check the file woubox.txt for an IP
        try
        {
            if (File.Exists("woubox.txt"))
            {
                string ip = await File.ReadAllTextAsync("woubox.txt");
                if (!string.IsNullOrEmpty(ip))
                {
                    // The saved value is a base URL ending in "/", as written by CheckServerAsync
                    // and TrySetManualServer, so the path is appended directly.
                    if (await CheckIp(ip + "monitor/discover"))
                    {
                        promise.Resolve(ip);
                        IsScanning = false;
                        return;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }

        var localIps = GetLocalIPAddress();
        if (localIps.Count == 0)
        {
            promise.Reject(new Exception("Could not determine local IP."));
            _baseIp = "Could not determine local IP.";
            IsScanning = false;
            return;
        }

        // Each local address contributes 254 hosts; with two adapters that makes 508 targets, so
        // each finished check adds about 0.2 percent.
        _scanTotalTargets = localIps.Count * 254;
        ScanProgressChanged?.Invoke(0);

        foreach (string? localIp in localIps)
        {
            string baseIp = localIp[..(localIp.LastIndexOf('.') + 1)];
            _baseIp = baseIp;
            Console.WriteLine("Scanning ip range " + _baseIp + "1-254");
            // Ranges are scanned one after another, and each is awaited to completion before the
            // next starts.
            await ScanNetworkAsync(baseIp, promise, _scanCancellationTokenSource.Token);
        }

        Console.WriteLine("Scanning complete");
        if (promise.CurState != PromiseState.Resolved)
        {
            // A cancelled scan that found nothing leaves the promise pending instead of rejecting
            // it.
            if (_scanCancellationTokenSource is { IsCancellationRequested: true })
            {
                IsScanning = false;
                return;
            }

            Console.WriteLine("No running WouBox found.");
            promise.Reject(new Exception("No valid server found on the network."));
            IsScanning = false;
        }
    }


    private async void CheckStoredServer(string ip, Promise<string> promise)
    {
        await CheckServerAsync(ip, true, false, promise, _scanCancellationTokenSource.Token);
        if (promise.CurState != PromiseState.Resolved)
        {
            await StartNetworkScan(promise);
        }
    }

    private async Task ScanNetworkAsync(string baseIp, Promise<string> promise, CancellationToken token)
    {
        var tasks = new List<Task>();
        // All 254 tasks are created at once and wait on the semaphore, which lets
        // MaxParallelRequests of them run together.
        var semaphore = new SemaphoreSlim(MaxParallelRequests);

        for (var i = 1; i < 255; i++)
        {
            // Once cancelled, the remaining hosts of the range are not queued; tasks already
            // queued still run to their own early return.
            if (token.IsCancellationRequested) return;

            string testIp = baseIp + i;

            if (i == 0)
            {
                testIp = "localhost";
            }

            // No token here: a task cancelled before it starts would make Task.WhenAll throw once
            // the box is found; each check returns at once after a cancel instead.
            tasks.Add(Task.Run(async () =>
            {
                await semaphore.WaitAsync();
                try
                {
                    // PingHost returns true for every address, so each host gets an HTTP check.
                    if (PingHost(testIp) || testIp == "localhost")
                        await CheckServerAsync(testIp, false, false, promise, token);
                }
                finally
                {
                    semaphore.Release();
                    // Counting in finally means skipped, failed and cancelled checks all advance
                    // the progress. The event is raised on thread-pool threads, and handler
                    // exceptions are swallowed so they cannot fault the task.
                    int done = Interlocked.Increment(ref _scanCompletedTargets);
                    if (_scanTotalTargets > 0)
                    {
                        int percent = (int)(done * 100.0 / _scanTotalTargets);
                        percent = Math.Clamp(percent, 0, 100);
                        try { ScanProgressChanged?.Invoke(percent); } catch { }
                    }
                }
            }));
        }

        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Probes one host over HTTP, or HTTPS when ssl is true, and records "pending" under its base
    /// URL for GetStatus. That entry then becomes "success", "invalid json", "invalid status (…)"
    /// or "exception - …". The one-second timeout keeps silent addresses from holding a semaphore
    /// slot for long.
    /// </summary>
    private async Task CheckServerAsync(string ip, bool isStoredIp, bool ssl, Promise<string> promise,
        CancellationToken token)
    {
        if (token.IsCancellationRequested) return;

        string proto = ssl ? "s" : "";
        string baseUrl = $"http{proto}://{ip}/";
        string url = $"{baseUrl}monitor/discover";
        _ipStatuses[baseUrl] = "pending";

        using var client = new HttpClient();
        client.Timeout = TimeSpan.FromSeconds(1);

        try
        {
            var response = await client.GetAsync(url, token);
            if (response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync();
                if (IsValidJsonWithVersion(json))
                {
                    _ipStatuses[baseUrl] = "success";
                    Console.WriteLine("Found WouBox at " + baseUrl);

                    // save the found ip to our woubox.txt
                    try
                    {
                        // Written before the promise state is checked, so a second hit arriving at
                        // the same time can overwrite the saved URL.
                        await File.WriteAllTextAsync("woubox.txt", baseUrl, token);
                    }
                    catch
                    {
                        // ignored
                    }

                    // ensure that we only accept the first valid result
                    if (promise.CurState == PromiseState.Pending)
                    {
                        promise.Resolve(baseUrl);
                        IsScanning = false;
                        // Cancelling the shared source makes the queued checks return at once and
                        // stops ScanNetworkAsync from queueing more hosts.
                        _scanCancellationTokenSource?.Cancel();
                    }

                    return;
                }

                _ipStatuses[baseUrl] = "invalid json";
            }
            else
            {
                _ipStatuses[baseUrl] = "invalid status (" + response.StatusCode + ")";
            }
        }
        catch (Exception ex)
        {
            _ipStatuses[baseUrl] = "exception - " + ex.Message;
        }
    }

    private static bool PingHost(string ip)
    {
        return true;
    }

    private async Task<bool> CheckIp(string url)
    {
        using var client = new HttpClient();
        client.Timeout = TimeSpan.FromSeconds(1);

        try
        {
            var response = await client.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync();
                if (IsValidJsonWithVersion(json))
                {
                    return true;
                }

                return false;
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static List<string> GetLocalIPAddress()
    {
        var ipAddresses = new List<string>();
        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (networkInterface.OperationalStatus == OperationalStatus.Up)
            {
                foreach (var unicastAddress in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !IPAddress.IsLoopback(unicastAddress.Address))
                    {
                        ipAddresses.Add(unicastAddress.Address.ToString());
                    }
                }
            }
        }

        ipAddresses.Sort(); // Sortiert nach "niedrigster" IP

        return ipAddresses;
    }

    /// <summary>
    /// True only for a JSON object that contains a version key, whatever its value; arrays and
    /// invalid JSON give false.
    /// </summary>
    private static bool IsValidJsonWithVersion(string json)
    {
        try
        {
            // Einfaches Parsen: Ist es JSON? Hat es ein "version"-Feld?
            var obj = JObject.Parse(json);
            return obj.ContainsKey("version");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The keys are copied with ToList before sorting so that concurrent writers cannot break the
    /// enumeration. The shared builder is cleared and refilled on every call, and on any error the
    /// text built so far is returned.
    /// </summary>
    public string GetStatus()
    {
        if (!IsScanning) return "not scanning";

        try
        {
            _builder.Clear();
            _builder.AppendLine($"base IP: {_baseIp}");
            foreach (string ip in _ipStatuses.Keys.ToList().OrderBy(p => p))
            {
                _builder.AppendLine($"{ip} - {_ipStatuses[ip]}");
            }
        }
        catch
        {
            // ignored
        }

        return _builder.ToString();
    }

    /// <summary>
    /// The promise of the running scan stays pending, because StartNetworkScan returns without
    /// rejecting when it is cancelled.
    /// </summary>
    public async Task StopScanning()
    {
        IsScanning = false;
        if (_scanCancellationTokenSource != null) await _scanCancellationTokenSource.CancelAsync();
    }

    private StringBuilder _builder = new();
}
