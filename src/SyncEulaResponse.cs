/*
 * Holds an integer version number and a URL, with no behavior.
 */
namespace QuaviRa.Launcher;

public class SyncEulaResponse
{
    public int CurrentVersion { get; set; }
    public string Url { get; set; }
}
