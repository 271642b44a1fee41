/*
 * Carries a game token, username, hash, Ip, time and checksum, all as strings, with no logic.
 */
namespace QuaviRa.Launcher;

public class LoginPayload
{
    public string GameToken { get; set; }
    public string Username { get; set; }
    public string Hash { get; set; }
    public string Ip { get; set; }
    public string Time { get; set; }
    public string Checksum { get; set; }
}
