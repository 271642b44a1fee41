/*
 * Keeps launcher-wide state in one lazily created Engine reached through Engine.Instance: the
 * service objects, the signed-in session fields and the download flags. IndexLocalFiles runs a
 * sync pass on a pool thread: it fetches the server definition, computes the local file structure,
 * saves local.json and diffs the two. It then hands the diff to the LAN or B2 downloader, whose
 * completion callback sets the flags and shows the admin room or the play button. StopAllDownloads
 * cancels that pass and both downloaders. Get, Post and GetContentFromURL form a blocking HTTP
 * helper whose success callback is posted to the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Newtonsoft.Json;
using RestSharp;

namespace QuaviRa.Launcher;

public class Engine
{
    /// <summary>
    /// Taken only while the singleton is first created; reads after that skip it.
    /// </summary>
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// Belongs to the current index pass; a new pass cancels the old one's source before replacing
    /// it.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// volatile so that a thread seeing a non-null instance outside the lock also sees it fully
    /// built.
    /// </summary>
    private static volatile Engine instance;

    public UIManager UI { get; } = new UIManager();
    public SyncService SyncService { get; } = new SyncService();
    public ProcessService ProcessService { get; } = new ProcessService();
    
    /// <summary>
    /// One downloader built with fixed key, application key and bucket values; its cached
    /// authorization serves every pass.
    /// </summary>
    public B2FileDownloader DownloadService { get; } = new B2FileDownloader(
        "<B2_KEY_ID>", // Key ID
        "<B2_APPLICATION_KEY>", // Application Key
        "<B2_BUCKET_NAME>"); // Bucket Name
    
    public FileDownloader LanDownloadService { get; } = new FileDownloader();
    public AccountsService AccountsService { get; } = new AccountsService();
    public ServerModel SelectedServer { get; set; }

    public string SelectedLanguageCode { get; set; } = "en-us";

    public LanServerFinder LanFinder { get; set; } = new LanServerFinder();

    /// <summary>
    /// Sends console output and errors to the log window's text box when the window exists, so each
    /// Console.WriteLine in the launcher appears there.
    /// </summary>
    public void Initialize()
    {
        try
        {
            if (UI?.LogsWindow != null)
            {
                var textBoxOutputter = new TextBoxOutputter(UI.LogsWindow.LogsText);

                Console.SetOut(textBoxOutputter);
                Console.SetError(textBoxOutputter);
            }

            Console.WriteLine("QuaviRa Installer launcher started");
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    public static Engine Instance
    {
        get
        {
            // The outer test avoids locking on every read. The inner one stops two threads that
            // both saw null from creating two engines.
            if (instance == null)
            {
                lock (SyncRoot)
                {
                    if (instance == null)
                    {
                        instance = new Engine();
                    }
                }
            }

            return instance;
        }
    }

    public bool DisableBuildsClick { get; set; }
    public string Token { get; set; }
    public bool TokenPassed { get; set; }

    public string Username { get; set; }

    public bool IsAdmin { get; set; }
    public Guid? UserId { get; set; }

    public string Email { get; set; }

    public string RoomNumber { get; set; }

    public void IndexLocalFiles(bool IsIncremental = false)
    {
        // A pass that already exists is asked to stop, together with any downloads, before the new
        // one starts.
        if (_cancellationTokenSource != null)
        {
            StopAllDownloads();
        }

        // The token given to StartNew only prevents a start that is already cancelled; the
        // IsCancellationRequested checks inside stop a pass already running.
        _cancellationTokenSource = new CancellationTokenSource();
        var token = _cancellationTokenSource.Token;

        // A pass that a newer one has cancelled stops before it hashes and before it writes
        // local.json and downloads; once downloading, StopAllDownloads stops it.
        Task.Factory.StartNew(async () =>
        {
            // IndexLocalFiles returns at once. Its task is not kept, so the caller learns of
            // progress only through UI status and the download flags.
            UI.SetStatusText("Retrieving latest patch definition...");

            // A null definition ends the pass with an error status and no download.
            var serverResult = SyncService.LoadLatestDefinition();

            if (serverResult == null)
            {
                UI.SetStatusText("Error retrieving last version!");
                return;
            }
            if (token.IsCancellationRequested)
                return;

            // Stops any B2 run still in progress before the local scan, even in LAN mode.
            // DownloadFilesAsync clears the cancel flag this sets when its next run starts.
            DownloadService.StopDownloads();

            var localStructure = SyncService.ComputeLocalHashes(Configuration.OutputFolder, s =>
            {
                UI.SetStatusText(s);
            }, (progress) =>
            {
                UI.SetProgress(progress);
            });
            if (token.IsCancellationRequested)
                return;
            
            // The local snapshot is saved to local.json in the output folder before the diff is
            // taken.
            SyncService.StoreSyncFile(Configuration.OutputFolder + "local.json", localStructure);

            UI.SetStatusText("Computing differences...");
            var diff = SyncService.ComputeDiff(localStructure, serverResult);
            // The denominator of the progress bar; an empty diff gives 0. With B2 no bytes then
            // arrive, so the progress callback that divides by this is never called.
            var totalSize = diff.Sum(p => p.FileSize);

            UI.SetStatusText("Downloading...");

            // Set just before downloading. StopDownloads and ReportDownloadFailed set it false
            // again.
            IsDownloading = true;
            
            if (Configuration.IsLan)
            {
                await LanDownloadService.DownloadFilesAsync(diff, Configuration.Credentials.UserName, Configuration.Credentials.Password,
                    (progress) =>
                    {
                        // Integer division truncates to whole megabytes, e.g. 5,767,168 bytes /
                        // 1024 / 1024 = 5, shown as 5Mb.
                        UI.SetStatusText($"Downloading from WoU.Box ({progress / 1024 / 1024:0}Mb/{totalSize / 1024 / 1024:0}Mb)");
                        // The cast makes this a float fraction, e.g. 250 MB of 1,000 MB gives
                        // 0.25.
                        UI.SetProgress((float)progress / totalSize);
                    },
                    () =>
                    {
                        UI.SetStatusText("Update successful.");
                        Console.WriteLine("Build download complete.");

                        Instance.IsDownloadComplete = true;

                        // Admins get the admin room, posted to the UI thread; other users get the
                        // play button through UIManager.
                        if (Instance.IsAdmin)
                            Dispatcher.UIThread.Post(() =>
                            {
                                Instance.UI.MainWindow.DisplayAdminRoom();
                            });
                        else
                            UI.ShowPlayButton();
                    });
            }
            else
            {
                // Same completion handling as the LAN branch; only the status wording differs.
                await DownloadService.DownloadFilesAsync(diff, Configuration.Credentials.UserName, Configuration.Credentials.Password,
                    (progress) =>
                    {
                        UI.SetStatusText($"Downloading ({progress / 1024 / 1024:0}Mb/{totalSize / 1024 / 1024:0}Mb)");
                        UI.SetProgress((float)progress / totalSize);
                    },
                    () =>
                    {
                        UI.SetStatusText("Update successful.");
                        Console.WriteLine("Build download complete.");

                        Instance.IsDownloadComplete = true;

                        if (Instance.IsAdmin)
                            Dispatcher.UIThread.Post(() =>
                            {
                                Instance.UI.MainWindow.DisplayAdminRoom();
                            });
                        else
                            UI.ShowPlayButton();
                    });
            }
        }, token);
    }

    public bool IsDownloading {get; set;}
    public bool IsDownloadComplete {get; set;}

    public void StopAllDownloads()
    {
        // An index pass that has not reached its download yet stops too.
        _cancellationTokenSource?.Cancel();
        // Each stop has its own try, so an exception from one downloader does not keep the other
        // from stopping.
        try
        {
            DownloadService.StopDownloads();
        }catch { }
        
        try
        {
            LanDownloadService.StopDownloads();
        }
        catch { }
    }

    /// <summary>
    /// Ends a download run in which a file failed: nothing is downloading any more, and the status
    /// says so instead of reporting completion.
    /// </summary>
    public void ReportDownloadFailed()
    {
        IsDownloading = false;
        UI.SetStatusText("Download failed!");
    }

    public void EnsureFileStructure()
    {
        try
        {
            // Creates the folder and any missing parents. An existing folder is left as it is, and
            // errors are only logged.
            Directory.CreateDirectory(Configuration.OutputFolder);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    /// <summary>
    /// Runs the request on a pool thread and posts the result back to the UI thread; on failure only
    /// onException runs when one is given, else the callback receives the exception text.
    /// </summary>
    private static void SendRequest(string url, Action<string> onComplete, string requestType, string postData = null,
        Action<Exception> onException = null)
    {
        Task.Factory.StartNew(() =>
        {
            var failed = false;
            // The wrapper marks the failure in the closure before forwarding the exception, which
            // is how the success callback gets skipped.
            var output = GetContentFromURL(url, requestType, postData, onException == null ? null : e => { failed = true; onException(e); });
            // Logged whether or not the request failed, so exception text shows up here too.
            Console.WriteLine("Output: " + output);

            if (onComplete != null && !failed)
                Dispatcher.UIThread.Post(() => { onComplete(output); });
        });
    }

    public static void Get(string url, Action<string> onComplete, Action<Exception> onException = null)
    {
        Console.WriteLine("GET: " + url);
        SendRequest(url, onComplete, "GET", null, onException);
    }

    public static void Post(string url, string postData, Action<string> onComplete, Action<Exception> onException = null)
    {
        Console.WriteLine("POST: " + url);
        SendRequest(url, onComplete, "POST", postData, onException);
    }

    public void Log(string message)
    {
        UI.Log(message);
    }

    /// <summary>
    /// Blocks the calling thread until the whole body is read. A non-2xx reply throws a
    /// WebException in GetResponse and comes back as exception text, so without onException a
    /// failure looks like an ordinary string result.
    /// </summary>
    public static string GetContentFromURL(string url, string method = "GET", string postData = null, Action<Exception> onException = null)
    {
        try
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.MaximumAutomaticRedirections = 4;
            request.MaximumResponseHeadersLength = 4;
            request.Method = method;

            request.Credentials = CredentialCache.DefaultCredentials;
            request.UseDefaultCredentials = true;
            request.UserAgent = "UnityPlayer / 4.3.0f4(http://unity3d.com)";
            // 100,000 ms, that is 100 seconds.
            request.Timeout = 100000;
            request.PreAuthenticate = true;
            
            // A body is written only for POST with data. A GET never sends one, and a POST with
            // null data goes out empty.
            if (method == "POST" && postData != null)
            {
                request.ContentType = "application/json";

                var data = System.Text.Encoding.ASCII.GetBytes(postData); 

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }

            using var response = (HttpWebResponse)request.GetResponse();
            // The body is decoded as UTF-8 whatever charset the reply declares.
            using var reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
            var result = reader.ReadToEnd();

            return result;
        }
        catch (Exception e)
        {
            if (onException != null) onException(e);
            return e.ToString();
        }
    }
}
