/*
 * Keeps a small string map encrypted with Windows DPAPI for the current user, in a file under the
 * roaming application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HumaniseRhino;

internal static class LocalSecrets
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "HumaniseRhino",
        "credentials.dat");

    private static Dictionary<string, string> Read()
    {
        if (!File.Exists(FilePath)) return new();
        var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(
            File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser));
        return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
    }

    public static string? Get(string key)
    {
        // Any read, decrypt or parse failure, including a corrupt file, reads as no value.
        try { return Read().TryGetValue(key, out var value) ? value : null; }
        catch { return null; }
    }

    public static void Set(string key, string value)
    {
        // Rewrites the whole map. Unlike Get, a file that fails to decrypt makes Set throw.
        var stored = Read();
        stored[key] = value;
        // Creates the folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(stored));
        File.WriteAllBytes(FilePath, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
    }
}
