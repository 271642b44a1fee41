/*
 * Builds the local file index, fetches the remote build definition, compares the two to pick the
 * files to download, and checks whether a different EULA version is published. ComputeLocalHashes
 * walks a folder and records each file's MD5, size and time; LoadLatestDefinition or
 * LoadLatestDefinitionTemp downloads and parses the remote definition; ComputeDiff takes both and
 * returns the remote entries whose local copy is absent or differs. StoreSyncFile writes a
 * structure back as JSON.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using Avalonia.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaviRa.Launcher;

public class SyncService
{
    public SyncFileStructure ComputeLocalHashes(
        string folder,
        Action<string> statusNotifyAction,
        Action<float> progressNotifyAction)
    {
        var localHashCache = new SyncFileStructure();

        var sw = new Stopwatch();
        sw.Start();
        string[] excludeList = new string[] { "" };

        // One MD5 instance serves every file; IterateFilesInFolder calls the callback for one file
        // at a time on this thread.
        var md5 = MD5.Create();

        if (statusNotifyAction != null)
            statusNotifyAction("Indexing local files...");

        FileUtils.IterateFilesInFolder(folder, (f) =>
            {
                var entry = new SyncFileItem();
                entry.FileName = f.FileName;
                entry.Hash = excludeList.Contains(f.FileName)
                    ? string.Empty
                    : SecurityUtils.CalculateMD5(f.FullFileName, md5);
                entry.FileSize = f.FileSize;
                entry.LastModified = f.LastModified;
                localHashCache.Files.Add(entry);

                if (progressNotifyAction != null)
                    progressNotifyAction((float)f.Index / f.TotalFiles);
            }
        );
        sw.Stop();
        Console.WriteLine($"Indexing files took: {sw.Elapsed}");
        return localHashCache;
    }

    /// <summary>
    /// Write errors are logged and not thrown, so callers get no signal of failure.
    /// </summary>
    public void StoreSyncFile(string path, SyncFileStructure syncFile)
    {
        try
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(syncFile));
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    /// <summary>
    /// Blocks the caller until the download ends. In LAN mode it uses a FileDownloader with the
    /// configured credentials, otherwise the engine's download service; an empty result, a parse
    /// error or an exception returns null.
    /// </summary>
    public SyncFileStructure LoadLatestDefinition()
    {
        try
        {
            string latestJsonName = Configuration.LatestSyncFile;
            string outPath = Path.Combine(Configuration.OutputFolder, latestJsonName);
            string latestJsonDef;
            if (Configuration.IsLan)
            {
                var downloader = new FileDownloader();
                latestJsonDef = downloader.DownloadFileToPathAndReadContentAsync(latestJsonName, outPath, Configuration.Credentials.UserName, Configuration.Credentials.Password).GetAwaiter().GetResult();
            }
            else
                latestJsonDef = Engine.Instance.DownloadService.DownloadFileToPathAndReadContentAsync(latestJsonName, outPath).GetAwaiter().GetResult();
            if (string.IsNullOrEmpty(latestJsonDef))
                return null;

            return JsonConvert.DeserializeObject<SyncFileStructure>(latestJsonDef);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            return null;
        }
    }

    private static readonly object LatestDefinitionTempLock = new();

    /// <summary>
    /// Runs on a task and passes the parsed definition, or null on any failure, to action on that
    /// task's thread rather than the UI thread; the file is saved to a path relative to the current
    /// directory.
    /// </summary>
    public void LoadLatestDefinitionTemp(DeployChannel channel, Action<SyncFileStructure> action)
    {
        Task.Factory.StartNew(() =>
        {
            SyncFileStructure latestRemoteSyncFileDef = null;
            try
            {
                string latestJsonName = Configuration.LatestSyncFile;
                string latestJsonDef;
                var outStr = latestJsonName;
                // Every channel button loads its definition at once into the same local file, so
                // one download runs at a time.
                lock (LatestDefinitionTempLock)
                {
                    if (Configuration.IsLan)
                    {
                        var downloader = new FileDownloader();
                        latestJsonDef = downloader.DownloadFileToPathAndReadContentAsync(latestJsonName, outStr, Configuration.GetCredentials(channel).UserName, Configuration.GetCredentials(channel).Password).GetAwaiter().GetResult();
                    }
                    else
                        latestJsonDef = Engine.Instance.DownloadService.DownloadFileToPathAndReadContentAsync(latestJsonName, outStr).GetAwaiter().GetResult();
                }
                if (!string.IsNullOrEmpty(latestJsonDef))
                    latestRemoteSyncFileDef = JsonConvert.DeserializeObject<SyncFileStructure>(latestJsonDef);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            if (action != null)
                action(latestRemoteSyncFileDef);
        });
    }

    /// <summary>
    /// Matches entries by exact, case-sensitive FileName with a linear search per remote file;
    /// local files absent remotely are ignored. E.g. a remote file of 100 bytes held locally at 90
    /// bytes is listed, as is one with no local entry.
    /// </summary>
    public List<SyncFileItem> ComputeDiff(SyncFileStructure local, SyncFileStructure latest)
    {
        List<SyncFileItem> output = new List<SyncFileItem>();
        foreach (var latestFile in latest.Files)
        {
            var localFile = local.Files.FirstOrDefault(p => p.FileName == latestFile.FileName);
            if (localFile != null)
            {
                // In LAN mode local files are not hashed, so only their size is compared there.
                if (localFile.FileSize != latestFile.FileSize || (!Configuration.IsLan && localFile.Hash != latestFile.Hash))
                    output.Add(latestFile);
            }
            else
                output.Add(latestFile);
        }

        return output;
    }

    /// <summary>
    /// Returns null both when the published version equals lastEulaVersion and when fetching or
    /// parsing fails, so null alone does not mean the EULA is current; any different version,
    /// higher or lower, yields a response.
    /// </summary>
    public SyncEulaResponse CheckNewEula(int lastEulaVersion)
    {
        /*
         * The Eula record provided by the server has this format:
         * {"version": 1, "url":"<address of the eula page>"}
         */
        try
        {
            using var webClient = new WebClient();
            var output = new SyncEulaResponse();
            var eulaJson = webClient.DownloadString(Configuration.EulaJsonUrl);
            var jObject = JObject.Parse(eulaJson);

            int version = (int)jObject.GetValue("version");
            string url = (string)jObject.GetValue("url");

            if (version != lastEulaVersion)
            {
                output.CurrentVersion = version;
                output.Url = url;
            }
            else
            {
                output = null;
            }

            return output;
        }
        catch (Exception ex)
        {
            return null;
        }
    }
}
