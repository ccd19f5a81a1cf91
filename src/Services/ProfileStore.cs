/*
 * Reads and writes the whole profile list at once as indented JSON, overwriting the file on each
 * save. A path passed to the constructor replaces the default location, as the tests do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using RenegadeConfigManager.Models;

namespace RenegadeConfigManager.Services;

/// <summary>Keeps the server profiles in one JSON file in the user's application-data folder.</summary>
public sealed class ProfileStore(string? filePath = null)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string path = filePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenegadeConfigManager", "profiles.json");

    /// <summary>
    /// A missing file, or one holding JSON null, loads as an empty list; malformed JSON throws.
    /// </summary>
    public List<ServerProfile> Load() => File.Exists(path)
        ? JsonSerializer.Deserialize<List<ServerProfile>>(File.ReadAllText(path)) ?? new()
        : new();

    public void Save(IEnumerable<ServerProfile> profiles)
    {
        // Creates the folder on the first save; nothing happens if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(profiles, Options));
    }
}
