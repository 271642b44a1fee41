/*
 * Describes one synced file. B2FileDownloader builds its path from FileName and stamps
 * LastModified on it, Status is excluded from JSON, and ToString prints name, hash and size.
 */
using System;
using Newtonsoft.Json;

namespace QuaviRa.Launcher;

public class SyncFileItem
{
    public string FileName { get; set; }

    public string Hash { get; set; }

    public long FileSize { get; set; }

    public DateTime LastModified { get; set; }

    [JsonIgnore] public FileStatus Status { get; set; }

    public override string ToString()
    {
        return $"{FileName}, {Hash}, {FileSize}";
    }
}
