/*
 * Downloads a list of build files one after another over HTTP basic authentication into the output
 * folder, reporting a running byte total, and separately saves a single file to disk and returns
 * its text. DownloadFilesAsync creates the cancellation source, resets the shared byte counter and
 * the cancelled and failed flags, then awaits DownloadFileAsync for each item in turn. That helper
 * sets the failed flag when a stream is missing, and StopDownloads sets the cancelled flag and
 * cancels the source. The finally block reads both flags to choose between reporting failure,
 * calling onComplete, or doing nothing after a stop.
 */
using System.Net.Http.Headers;
using Avalonia.Media;
using RestSharp.Authenticators;

namespace QuaviRa.Launcher;

public class FileDownloader
{
    /// <summary>
    /// Exists only while DownloadFilesAsync runs; its finally block disposes it and sets it to
    /// null, which is why StopDownloads cancels it through a null-conditional call.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Running total across every file of one DownloadFilesAsync call, not per file; reset to zero
    /// at the start of each call and passed to the progress callback after every chunk.
    /// </summary>
    private long _totalBytesDownloaded;
    private const int DownloadBufferSize = 259072;
    private bool _wasCancelled = false;
    private bool _failed;
    /// <summary>
    /// Every file shares one RestClient and one token. A cancel surfaces as
    /// OperationCanceledException from the awaited reads and ends the loop; any other exception
    /// also ends it, so later files are not fetched, and the run is marked failed.
    /// </summary>
    public async Task DownloadFilesAsync(List<SyncFileItem> urls, string username, string password, Action<long> progressCallback, Action onComplete)
    {
        Engine.Instance.IsDownloadComplete = false;
        _totalBytesDownloaded = 0;
        _cancellationTokenSource = new CancellationTokenSource();
        using var restClient = new RestSharp.RestClient(new RestSharp.RestClientOptions
        {
            Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(username, password)
        });

        var maxConcurrentDownloads = 10;
        using var semaphore = new SemaphoreSlim(maxConcurrentDownloads);

        try
        {
            _wasCancelled = false;
            _failed = false;
            foreach (var f in urls)
            {
                // Awaiting inside the loop downloads one file at a time; both the URL and the
                // local path are the configured prefix concatenated with the item's FileName.
                await DownloadFileAsync(restClient, Configuration.BuildURL + f.FileName, Configuration.OutputFolder + f.FileName, progressCallback, _cancellationTokenSource.Token);
            }
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("Download operation was canceled.");
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            _failed = true;
        }
        finally
        {
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
            // A run with a file that failed ends as failed, not as complete; the next sync fetches
            // what is still missing.
            if (!_wasCancelled && _failed)
                Engine.Instance.ReportDownloadFailed();
            else if (!_wasCancelled)
                onComplete();
        }
    }

    /// <summary>
    /// A null stream only marks the run failed and returns, so the loop moves on to the next file;
    /// FileMode.Create truncates any older copy before new bytes arrive.
    /// </summary>
    private async Task DownloadFileAsync(RestSharp.RestClient client, string url, string filePath,
        Action<long> progressCallback, CancellationToken token)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            Directory.CreateDirectory(directory);
        }
        catch
        {
            // ignored
        }

        var request = new RestSharp.RestRequest(url);
        await using var responseStream = await client.DownloadStreamAsync(request, token);
        if (responseStream == null)
        {
            Console.WriteLine("Failed to download: " + url);
            _failed = true;
            return;
        }

        await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: DownloadBufferSize,
            useAsync: true);
        var buffer = new byte[DownloadBufferSize];
        int bytesRead;
        while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
        {
            await fileStream.WriteAsync(buffer, 0, bytesRead, token);
            _totalBytesDownloaded += bytesRead;
            progressCallback(_totalBytesDownloaded);
        }

        Console.WriteLine("Downloaded: " + filePath);
    }

    public async Task<string> DownloadFileToPathAndReadContentAsync(string remoteFileName, string localPath, string username, string password)
    {
        try
        {
            var directory = Path.GetDirectoryName(localPath);
            // A bare file name, such as the relative one LoadLatestDefinitionTemp passes, has an
            // empty directory part that Directory.CreateDirectory would reject, so the call is
            // skipped.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            using var restClient = new RestSharp.RestClient(new RestSharp.RestClientOptions
            {
                Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(username, password)
            });

            var url = Configuration.BuildURL + remoteFileName;
            var request = new RestSharp.RestRequest(url);
            await using var responseStream = await restClient.DownloadStreamAsync(request);
            if (responseStream == null)
            {
                Console.WriteLine("Failed to download: " + url);
                return null;
            }

            // The file is closed before it is read back.
            await using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: DownloadBufferSize,
                useAsync: true))
                await responseStream.CopyToAsync(fileStream);
            
            return await File.ReadAllTextAsync(localPath);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error downloading or reading file {remoteFileName}: {ex}");
            return null;
        }
    }

    /// <summary>
    /// The flag is set before cancelling so that, when the cancel unwinds the download loop, the
    /// finally block already skips both outcome calls.
    /// </summary>
    public void StopDownloads()
    {
        _wasCancelled = true;
        Engine.Instance.IsDownloading = false;
        _cancellationTokenSource?.Cancel();
    }
}
