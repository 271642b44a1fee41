/*
 * Static file-system helpers: a recursive walker that hands each file's relative path, size,
 * timestamp and position to a callback, lookups for the first matching file in a folder or the
 * binary inside an app bundle, a whole-body download from a URL, and small path and size queries.
 * The lookups report failure through an empty string, zero or an error Result instead of throwing.
 */
using System.Linq;
using System.Net;

namespace QuaviRa.Launcher;

/// <summary>
/// One file as seen by IterateFilesInFolder; Index runs from 1 to TotalFiles, so Index divided by
/// TotalFiles is a completion fraction.
/// </summary>
public class FileIterationItem
{
    public string FullFileName { get; set; }
    public string FileName { get; set; }
    public long FileSize { get; set; }

    public int Index { get; set; }
    public int TotalFiles { get; set; }
    public DateTime LastModified { get; set; }
}

public class FileUtils
{
    //resursively parse the specified directory and call action on each file name
    public static void IterateFilesInFolder(string folder, Action<FileIterationItem> action)
    {
        // The sync files are left out before counting, so the last Index equals TotalFiles.
        var files = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories)
            .Where(file => !(file.Contains("local.json") || file.Contains("latest.json"))).ToArray();
        var totalFiles = files.Length;
        var index = 0;
        foreach (var file in files)
        {
            index++;
            // FileName turns backslashes into slashes, collapses doubled slashes and removes the
            // folder text; e.g. folder C:/game with file C:\game\data\a.pak gives /data/a.pak. The
            // exclusion above uses Contains, so any path holding local.json or latest.json
            // anywhere is skipped.
            var fi = new FileInfo(file);
            if (action != null)
                action(new FileIterationItem()
                {
                    FullFileName = file,
                    FileName = fi.FullName.Replace('\\', '/').Replace("//", "/").Replace(folder, ""),
                    Index = index,
                    TotalFiles = totalFiles,
                    FileSize = fi.Length,
                    LastModified = fi.LastWriteTime
                });
        }
    }

    /// <summary>
    /// Normalizes backslashes, then cuts at the last slash; e.g. a\b\c.txt gives a/b, and a path
    /// with no slash gives an empty string.
    /// </summary>
    public static string GetDirectoryFromPath(string path)
    {
        path = path.Replace("\\", "/");
        if (!path.Contains("/"))
            return "";
        var lastSlash = path.LastIndexOf("/", StringComparison.Ordinal);
        return path.Substring(0, lastSlash);
    }

    /// <summary>
    /// The whole body is read into a byte array first, so the returned MemoryStream does not depend
    /// on the disposed WebClient; download errors come back inside the Result.
    /// </summary>
    public static Result<Stream> GetStreamFromUrl(string url)
    {
        try
        {
            using (var client = new WebClient())
            {
                byte[] bytes = client.DownloadData(url);
                return new Result<Stream>(new MemoryStream(bytes));
            }
        }
        catch (Exception ex)
        {
            return new Result<Stream>(ex);
        }
    }

    public static string GetDesktopFolder()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    }

    public static long GetFileSize(string fileName)
    {
        try
        {
            FileInfo fi = new FileInfo(fileName);
            return fi.Length;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Searches the top folder only, drops names listed in excludeFileNames ignoring case, and
    /// returns the first remaining file by name order; a missing folder, no match or an error gives
    /// an empty string.
    /// </summary>
    public static string FindFirstFile(string folderPath, string mask, string[] excludeFileNames = null)
    {
        // exclude extra filter names
        try
        {
            if (!Directory.Exists(folderPath))
            {
                Console.WriteLine("Directory not found: " + folderPath);
                return string.Empty;
            }

            DirectoryInfo directory = new DirectoryInfo(folderPath);

            FileInfo firstFile = directory
                .GetFiles(mask)
                .Where(file => excludeFileNames == null || !excludeFileNames.Any(excludeName =>
                    string.Equals(file.Name, excludeName, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(file => file.Name)
                .ToArray()
                .FirstOrDefault();

            return firstFile?.FullName ?? string.Empty;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error: " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Picks the first .app folder by case-insensitive name, then looks in its Contents/MacOS
    /// folder for a file named like the bundle, e.g. Game.app/Contents/MacOS/Game; failing that,
    /// the first file there by name, and an empty string when any step finds nothing.
    /// </summary>
    public static string FindFirstAppBundleBinary(string folderPath)
    {
        try
        {
            if (!Directory.Exists(folderPath))
                return string.Empty;

            var apps = Directory.GetDirectories(folderPath, "*.app", SearchOption.TopDirectoryOnly);
            if (apps == null || apps.Length == 0)
                return string.Empty;

            var appPath = apps.OrderBy(d => d, StringComparer.OrdinalIgnoreCase).First();
            var appName = Path.GetFileNameWithoutExtension(appPath);
            var macosDir = Path.Combine(appPath, "Contents", "MacOS");
            if (!Directory.Exists(macosDir))
                return string.Empty;

            var files = Directory.GetFiles(macosDir, "*", SearchOption.TopDirectoryOnly);
            if (files == null || files.Length == 0)
                return string.Empty;

            // Prefer a file that matches the app bundle name, otherwise take the first one.
            var preferred = files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), appName, StringComparison.OrdinalIgnoreCase));
            if (preferred != null)
                return preferred;

            return files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).First();
        }
        catch
        {
            return string.Empty;
        }
    }
}
