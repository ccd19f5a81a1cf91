/*
 * Holds a server profile's name and root path, and displays it by name.
 */
namespace RenegadeConfigManager.Models;

public sealed class ServerProfile
{
    public string Name { get; set; } = "Server";
    public string RootPath { get; set; } = string.Empty;

    public override string ToString() => Name;
}
