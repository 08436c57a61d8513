/*
 * The settings location is moved under a fresh temporary root when the test assembly loads.
 * Sandbox.Reset then wipes and reseeds saved keys between tests, and FakeHandler answers HTTP
 * calls from a function while recording them. All tests share that one folder, so parallel test
 * runs are turned off.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring this attribute here lets [ModuleInitializer] compile on a target framework that
    /// lacks it, because the compiler matches the attribute by its full name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace HumaniseRhino.Tests
{
    internal static class Sandbox
    {
        /// <summary>
        /// Settings, keys and the analysis context go to a fresh folder, never the user's own.
        /// </summary>
        [ModuleInitializer]
        internal static void Isolate()
        {
            // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME, so Folder then lies
            // under this root rather than in the user's home.
            var root = Path.Combine(Path.GetTempPath(), "humanise-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        }

        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HumaniseRhino");

        /// <summary>
        /// Clears every saved setting and key, then saves the given keys.
        /// </summary>
        public static void Reset(params (string Key, string Value)[] keys)
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            foreach (var (key, value) in keys) StudioSettings.SaveCredential(key, value);
        }
    }

    /// <summary>
    /// Answers each request from a function and keeps the requests and their bodies.
    /// </summary>
    internal sealed class FakeHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, string, HttpResponseMessage> _answer;
        public readonly List<(HttpRequestMessage Request, string Body)> Seen = new();
        public FakeHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) => _answer = answer;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Cancellation is checked before recording, so a cancelled request never appears in
            // Seen. The body is read first so the answer function can inspect it.
            ct.ThrowIfCancellationRequested();
            string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
            Seen.Add((request, body));
            return _answer(request, body);
        }

        public static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK) =>
            new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        public static HttpResponseMessage Bytes(byte[] bytes) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
    }
}
