/*
 * Lists file entries with a total size and build date; Files starts as an empty list rather than
 * null.
 */
using System;
using System.Collections.Generic;

namespace QuaviRa.Launcher;

public class SyncFileStructure
{
    public List<SyncFileItem> Files { get; set; } = new List<SyncFileItem>();

    public long TotalSize { get; set; }

    public DateTime BuildDate { get; set; }
}
