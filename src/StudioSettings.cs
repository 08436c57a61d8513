using System.Text.Json;

namespace HumaniseRhino;

/// <summary>
/// Keys, prompts and custom styles. Keys come from the per-user encrypted store when the user has
/// saved one, else from the bundled defaults; everything else lives in one per-user settings file
/// that is read on each call and written at once on every change.
/// </summary>
internal static class StudioSettings
{
    /// <summary>
    /// One Settings row per entry. The key names are the ones the bundled resource and the
    /// encrypted store use.
    /// </summary>
    public static readonly (string Key, string Label)[] KeyLabels =
    {
        ("RunComfyToken", "RunComfy API token"),
        ("FluxKey", "Image edit key"),
        ("OpenAIKey", "Analysis API key"),
        ("OpenAIOrganization", "Analysis organization"),
    };

    public const string FluxUrl = "https://api.bfl.ai/v1/flux-kontext-pro";
    public static string RunComfyToken => EffectiveCredential("RunComfyToken");
    public static string FluxKey => EffectiveCredential("FluxKey");
    public static string OpenAIKey => EffectiveCredential("OpenAIKey");
    public static string OpenAIOrganization => EffectiveCredential("OpenAIOrganization");

    /// <summary>
    /// A saved blank override counts as none, so the bundled default applies again.
    /// </summary>
    public static string EffectiveCredential(string key)
    {
        string saved = LocalSecrets.Get(key);
        return string.IsNullOrWhiteSpace(saved) ? DefaultFor(key) : saved;
    }
    public static string DefaultFor(string key) => BundledCredentials.Get(key);
    public static void SaveCredential(string key, string value) => LocalSecrets.Set(key, value);

    /// <summary>
    /// Stored beside analysis_context.json and credentials.dat.
    /// </summary>
    private static string PathName => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "HumaniseRhino", "settings.json");
    public static string PathForDisplay() => PathName;

    private sealed class Data
    {
        public Dictionary<string, string> RenderPrompts { get; set; } = new();
        public Dictionary<string, string> StudioPrompts { get; set; } = new();
        public Dictionary<string, string> CustomRenderStyles { get; set; } = new();
        public Dictionary<string, string> CustomFormStudios { get; set; } = new();
    }

    private static Data Load()
    {
        // A missing, unreadable or malformed file gives the defaults, so loading never throws.
        try { return File.Exists(PathName) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(PathName)) ?? new() : new(); } catch { return new(); }
    }
    private static void Change(Action<Data> change)
    {
        var data = Load(); change(data);
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        File.WriteAllText(PathName, JsonSerializer.Serialize(data));
    }

    public static string[] RenderStyles => DefaultPrompts.RenderStylePrompts.Keys.Concat(new[] { "Style Transfer" }).ToArray();
    public static string[] Studios => DefaultPrompts.StudioPrompts.Keys.ToArray();

    public static string RenderPromptDefault(string name) =>
        DefaultPrompts.RenderStylePrompts.TryGetValue(name, out var text) ? text : "";
    public static string GetRenderPrompt(string name) =>
        Load().RenderPrompts?.TryGetValue(name, out var text) == true ? text : RenderPromptDefault(name);
    public static bool IsRenderPromptEdited(string name) => Load().RenderPrompts?.ContainsKey(name) == true;
    public static void SaveRenderPrompt(string name, string text) => Change(d => (d.RenderPrompts ??= new())[name] = text);
    public static void ResetRenderPrompt(string name) => Change(d => d.RenderPrompts?.Remove(name));

    public static string GetStudioPrompt(string name) =>
        Load().StudioPrompts?.TryGetValue(name, out var text) == true ? text
            : DefaultPrompts.StudioPrompts.TryGetValue(name, out var builtIn) ? builtIn : "";
    public static bool IsStudioPromptEdited(string name) => Load().StudioPrompts?.ContainsKey(name) == true;

    public static Dictionary<string, string> CustomRenderStyles() => Load().CustomRenderStyles ?? new();
    public static bool IsCustomRenderStyle(string name) => CustomRenderStyles().ContainsKey(name);
    public static void AddCustomRenderStyle(string name, string prompt) => Change(d => (d.CustomRenderStyles ??= new())[name] = prompt);
    public static void DeleteCustomRenderStyle(string name) => Change(d => d.CustomRenderStyles?.Remove(name));
    public static List<string> AllRenderStyles() => RenderStyles.Concat(CustomRenderStyles().Keys).ToList();

    public static void AddCustomFormStudio(string name, string prompt) => Change(d => (d.CustomFormStudios ??= new())[name] = prompt);
    public static void DeleteCustomFormStudio(string name) => Change(d => d.CustomFormStudios?.Remove(name));
    public static List<string> AllFormStudios() => Studios.Concat((Load().CustomFormStudios ?? new()).Keys).ToList();
}
