/*
 * Downloads build files for the running platform from a B2 bucket into the output folder, up to
 * ten at a time, and reports one running byte total. It first exchanges the key id and application
 * key for an authorization token and download URL, and caches both for later calls.
 * DownloadFilesAsync fans each file out to DownloadFileAsync. That method streams the body to
 * disk, stamps the manifest time, and records any failure in a shared flag instead of throwing.
 * StopDownloads and the finally block of DownloadFilesAsync share a per-run cancellation source
 * and the cancelled and failed flags, which decide how a run ends.
 * DownloadFileToPathAndReadContentAsync fetches one file outside a run and returns its text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Newtonsoft.Json;

namespace QuaviRa.Launcher;

public class B2FileDownloader : IDisposable
{
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Running byte total for the current run, shared by all concurrent file tasks and therefore
    /// changed only through Interlocked.Add. It is reset to 0 when each run starts.
    /// </summary>
    private long _totalBytesDownloaded = 0;
    /// <summary>
    /// 253 × 1024 = 259,072 bytes, used both as the FileStream buffer and as the size of each read
    /// from the response.
    /// </summary>
    private const int DownloadBufferSize = 253 * 1024;
    /// <summary>
    /// Set by StopDownloads and cleared when a run starts. While it is set, a run ends with neither
    /// onComplete nor a failure report.
    /// </summary>
    private bool _wasCancelled = false;
    /// <summary>
    /// Set by failed authorization, a failed file, or any other error in a run. Several tasks may
    /// set it at once, and within a run it only ever goes from false to true.
    /// </summary>
    private bool _failed;
    
    private readonly string _keyId;
    private readonly string _applicationKey;
    private readonly string _bucketName;
    /// <summary>
    /// Null or empty means not yet authorized, and both download paths authorize first in that
    /// case. The same holds for _downloadUrl.
    /// </summary>
    private string _authorizationToken;
    private string _apiUrl;
    private string _downloadUrl;
    private readonly HttpClient _httpClient;

    public B2FileDownloader(string keyId, string applicationKey, string bucketName)
    {
        _keyId = keyId;
        _applicationKey = applicationKey;
        _bucketName = bucketName;
        
        _httpClient = new HttpClient();
        // Applies to every request this instance sends, authorization included.
        _httpClient.Timeout = TimeSpan.FromMinutes(30);
        
        _cancellationTokenSource = new CancellationTokenSource();
    }
    
    /// <summary>
    /// onComplete runs only after a run in which every file arrived, unless StopDownloads was
    /// called; a failed file does not stop the others, and a failed run sets the status instead.
    /// </summary>
    public async Task DownloadFilesAsync(List<SyncFileItem> files, string username, string password, Action<long> progressCallback, Action onComplete)
    {
        // Cleared first so the flag describes this run. Engine sets it true again in its
        // onComplete handler.
        Engine.Instance.IsDownloadComplete = false;
        _totalBytesDownloaded = 0;

        // A fresh source each run, because StopDownloads may have cancelled the previous one and a
        // cancelled source stays cancelled.
        _cancellationTokenSource = new CancellationTokenSource();
        
        try
        {
            // Reset here because Engine.IndexLocalFiles calls StopDownloads before each pass,
            // which sets this flag. Without the reset, that run would end with neither onComplete
            // nor a failure report.
            _wasCancelled = false;
            _failed = false;
            
            // Authorizes only on first use. After that the cached token and URL are reused for
            // every run.
            if (string.IsNullOrEmpty(_authorizationToken) || string.IsNullOrEmpty(_downloadUrl))
            {
                var authenticated = await AuthenticateAsync();
                if (!authenticated)
                {
                    Console.WriteLine("B2 Authentication failed");
                    _failed = true;
                    // Returning from inside the try still runs the finally block, which sees
                    // _failed and reports the failure.
                    return;
                }
            }

            int maxConcurrentDownloads = 10;
            // Select with ToList creates every task at once, but each waits on the semaphore, so
            // at most ten transfers run together. E.g. with 25 files, the eleventh starts as soon
            // as one of the first ten releases its slot.
            using (var semaphore = new SemaphoreSlim(maxConcurrentDownloads))
            {
                var downloadTasks = files.Select(async file =>
                {
                    // The wait sits outside the try, so a task that never got a slot never
                    // releases one. After a cancel, queued files throw OperationCanceledException
                    // here, and awaiting WhenAll rethrows it into the first catch below.
                    await semaphore.WaitAsync(_cancellationTokenSource.Token);
                    try
                    {
                        // DownloadFileAsync catches its own errors, cancellation included, so one
                        // file's failure neither throws here nor stops the others.
                        await DownloadFileAsync(file, progressCallback, _cancellationTokenSource.Token);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }).ToList();

                await Task.WhenAll(downloadTasks);
            }
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("B2 Download operation was canceled.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error in B2 download: {ex}");
            _failed = true;
        }
        finally
        {
            // Disposed and nulled so that a later StopDownloads finds no source to cancel.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            
            // E.g. StopDownloads mid-file: that file's catch sets _failed, but _wasCancelled is
            // also true, so neither branch runs.
            if (!_wasCancelled && _failed)
                Engine.Instance.ReportDownloadFailed();
            else if (!_wasCancelled)
                onComplete.Invoke();
        }
    }

    private async Task<bool> AuthenticateAsync()
    {
        try
        {
            // The key id and application key are joined by a colon, encoded as UTF-8, then
            // Base64-encoded, the HTTP Basic credential form.
            string authValue = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_keyId}:{_applicationKey}"));
            
            var request = new HttpRequestMessage(HttpMethod.Get, "https://api.backblazeb2.com/b2api/v2/b2_authorize_account");
            request.Headers.Add("Authorization", "Basic " + authValue);
            
            // Outside a run, when DownloadFileToPathAndReadContentAsync calls this after a run has
            // ended, there is no token source and the request cannot be cancelled.
            var response = await _httpClient.SendAsync(request, _cancellationTokenSource?.Token ?? CancellationToken.None);
            
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"B2 Authentication failed: {response.StatusCode}");
                return false;
            }
            
            var responseContent = await response.Content.ReadAsStringAsync();
            // A reply body of null makes authResponse null. The next line then throws, and the
            // catch returns false.
            var authResponse = JsonConvert.DeserializeObject<B2AuthResponse>(responseContent);
            
            // Only the token and download URL are kept, and both download paths build their
            // requests from these two.
            _authorizationToken = authResponse.AuthorizationToken;
            _downloadUrl = authResponse.DownloadUrl;
            
            Console.WriteLine("B2 Authentication successful");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"B2 Authentication error: {ex}");
            return false;
        }
    }

    private async Task DownloadFileAsync(SyncFileItem fileItem, Action<long> progressCallback, CancellationToken token)
    {
        try
        {
            // Plain concatenation, so OutputFolder must end with a directory separator, e.g.
            // "Game/" + "data/a.pak" gives "Game/data/a.pak".
            string filePath = Configuration.OutputFolder + fileItem.FileName;

            // A name whose .. segments lead outside the folder is skipped without setting _failed,
            // so the run can still complete.
            if (!IsInsideOutputFolder(filePath))
            {
                Console.WriteLine($"Skipping file outside the output folder: {fileItem.FileName}");
                return;
            }
            
            // GetDirectoryName gives null for a root path and an empty string for a bare file
            // name, and then no folder is created. CreateDirectory does nothing for a folder that
            // already exists.
            string directoryPath = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            Console.WriteLine("Downloading B2 file: " + fileItem.FileName + " to " + filePath);
            
            var fileDownloadUrl = GetFileDownloadUrl(fileItem.FileName);
            var request = new HttpRequestMessage(HttpMethod.Get, fileDownloadUrl);
            // Added without validation so the bare token goes out exactly as stored, with no
            // scheme in front of it.
            request.Headers.TryAddWithoutValidation("Authorization", _authorizationToken);
            
            // ResponseHeadersRead returns as soon as the headers arrive, so the body streams
            // through the buffer below instead of being held in memory whole.
            using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
            {
                // A non-2xx reply throws here and ends in the catch at the bottom, which marks the
                // run failed.
                response.EnsureSuccessStatusCode();
                
                await using var responseStream = await response.Content.ReadAsStreamAsync(token);
                
                // FileMode.Create truncates any existing copy. FileShare.None keeps other openers
                // out until this block closes the file.
                await using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, DownloadBufferSize, useAsync: true))
                {
                    var buffer = new byte[DownloadBufferSize];
                    int bytesRead;
                    
                    while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, token);

                        // Interlocked.Add returns the new total across all files of the run, e.g.
                        // 500 KB after 300 KB of one file and 200 KB of another. Several tasks
                        // call this at once, so a smaller total can be reported after a larger
                        // one.
                        var totalBytesDownloaded = Interlocked.Add(ref _totalBytesDownloaded, bytesRead);
                        progressCallback(totalBytesDownloaded);
                    }

                    // Every byte is written before the timestamp is set, so no later write changes it.
                    await fileStream.FlushAsync(token);
                    try
                    {
                        // The file's timestamp is set to the manifest's time, through the open file.
                        File.SetLastWriteTime(fileStream.SafeFileHandle, fileItem.LastModified);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to set write time for file " + filePath + ": " + ex.Message);
                    }
                    
                    Console.WriteLine("Downloaded: " + filePath);
                }
            }
        }
        catch (Exception ex)
        {
            // When a cancel comes from StopDownloads, it also lands here and sets _failed. The
            // finally in DownloadFilesAsync ignores that because _wasCancelled is set too.
            Console.WriteLine($"Error downloading file {fileItem.FileName}: {ex}");
            _failed = true;
        }
    }

    /// <summary>
    /// Returns the file's text, or null when authorization, the request, or the write or read
    /// fails. It passes no cancellation token and leaves the run flags and byte total untouched.
    /// </summary>
    public async Task<string> DownloadFileToPathAndReadContentAsync(string remoteFileName, string localPath)
    {
        if (string.IsNullOrEmpty(_authorizationToken) || string.IsNullOrEmpty(_downloadUrl))
        {
            var authenticated = await AuthenticateAsync();
            if (!authenticated)
            {
                Console.WriteLine("B2 Authentication failed");
                return null;
            }
        }

        try
        {
            string directoryPath = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            var fileDownloadUrl = GetFileDownloadUrl(remoteFileName);
            var request = new HttpRequestMessage(HttpMethod.Get, fileDownloadUrl);
            request.Headers.TryAddWithoutValidation("Authorization", _authorizationToken);

            using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();

                // The stream is closed at the end of this block, before ReadAllTextAsync reopens
                // the file; FileShare.None would otherwise block that read.
                await using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, DownloadBufferSize, useAsync: true))
                {
                    await response.Content.CopyToAsync(fileStream);
                }

                return await File.ReadAllTextAsync(localPath);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error downloading or reading file {remoteFileName}: {ex}");
            return null;
        }
    }

    
    /// <summary>
    /// Resolves both paths fully and requires the file to start with the folder plus one trailing
    /// separator. E.g. with "C:\Game\" and "..\x.dll" the file resolves to "C:\x.dll" and fails.
    /// The separator also keeps "C:\Game2\x" from matching "C:\Game".
    /// </summary>
    private static bool IsInsideOutputFolder(string filePath)
    {
        var outputFolder = string.IsNullOrEmpty(Configuration.OutputFolder) ? "." : Configuration.OutputFolder;
        var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputFolder)) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(filePath);
        // Only Linux compares with case; on every other system the check ignores case.
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return fullPath.StartsWith(basePath, comparison);
    }

    /// <summary>
    /// Uses the Windows folder unless the system is macOS or Linux. E.g. on Linux, "data/a.pak"
    /// becomes {downloadUrl}/file/{bucket}/production/linux-tsg/data/a.pak.
    /// </summary>
    private string GetFileDownloadUrl(string fileName)
    {
        string platform = "windows-tsg";
        
        if (OperatingSystem.IsMacOS())
        {
            platform = "macos-tsg";
        }
        else if (OperatingSystem.IsLinux())
        {
            platform = "linux-tsg";
        }
        
        return $"{_downloadUrl}/file/{_bucketName}/production/{platform}/{fileName}";
    }

    /// <summary>
    /// With no run in progress the source is null and only the flags change. During a run, queued
    /// files throw at their semaphore wait, and active transfers end at their next read or write.
    /// </summary>
    public void StopDownloads()
    {
        _wasCancelled = true;
        
        Engine.Instance.IsDownloading = false;
        
        _cancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// The HttpClient is disposed too, so later requests through this instance throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _httpClient?.Dispose();
    }
}

/// <summary>
/// Maps the camelCase fields of the authorization reply. The downloader reads only
/// AuthorizationToken and DownloadUrl.
/// </summary>
public class B2AuthResponse
{
    [JsonProperty("authorizationToken")]
    public string AuthorizationToken { get; set; }
    
    [JsonProperty("apiUrl")]
    public string ApiUrl { get; set; }
    
    [JsonProperty("downloadUrl")]
    public string DownloadUrl { get; set; }
    
    [JsonProperty("accountId")]
    public string AccountId { get; set; }
}
