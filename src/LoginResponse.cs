/*
 * Holds login reply data that AccountsService copies into Engine's session fields.
 */
using System;

namespace QuaviRa.Launcher;

public class LoginResponse
{
    public string Token { get; set; }
    public Guid? UserId { get; set; }
    public string Username { get; set; }
    public bool IsAdmin { get; set; }
}
