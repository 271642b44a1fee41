/*
 * Holds a user record as plain settable properties: name, id, audit fields, a byte array named
 * Version, a group and a password.
 */
using System;

namespace QuaviRa.Launcher;

public class GameUser
{
    public string Name { get; set; }
    public string Id { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string CreatedBy { get; set; }
    public string ModifiedBy { get; set; }
    public byte[] Version { get; set; }
    public Group Group { get; set; }
    public string Password { get; set; }
}
