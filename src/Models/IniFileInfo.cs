namespace RenegadeConfigManager.Models;

/// <summary>An INI file found under a profile's root folder.</summary>
public sealed record IniFileInfo(string FullPath, string RelativePath);
