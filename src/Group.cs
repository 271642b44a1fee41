/*
 * Pairs a group's string id with its name.
 */
namespace QuaviRa.Launcher;

public class Group
{
    public string Id { get; set; }
    public string Name { get; set; }
}
