/*
 * Pairs a server name with its URL; Engine holds one as SelectedServer.
 */
namespace QuaviRa.Launcher;

public class ServerModel
{
    public string Name { get; set; }
    public string ServerUrl { get; set; }
}
