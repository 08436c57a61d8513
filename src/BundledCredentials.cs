/*
 * Reads a JSON string map embedded in the assembly once, on first lookup, and answers key lookups
 * from it.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace HumaniseRhino;

internal static class BundledCredentials
{
    /// <summary>
    /// Runs at most once. A missing resource or null JSON throws, and Lazy caches that exception
    /// and rethrows it on every later Get.
    /// </summary>
    private static readonly System.Lazy<Dictionary<string, string>> Values = new(() =>
    {
        using var input = typeof(BundledCredentials).Assembly.GetManifestResourceStream(
            "Humanise.ReleaseCredentials")
            ?? throw new System.InvalidOperationException(
                "This release is missing its API configuration. Reinstall Humanise.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(input)
            ?? throw new System.InvalidOperationException(
                "This release has invalid API configuration.");
    });

    /// <summary>
    /// Unknown keys yield an empty string, not null.
    /// </summary>
    internal static string Get(string key) =>
        Values.Value.TryGetValue(key, out var value) ? value : "";
}
