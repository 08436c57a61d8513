/*
 * Tests the studio client against a scripted HTTP handler. A render or edit is posted as JSON with
 * its images as data URIs, the request's status is polled until it reports completed, and then the
 * result gives an image URL whose bytes are returned. Each test resets the sandboxed settings with
 * or without a service token and builds the handler with Service. It then reads the first recorded
 * request body through Submitted to check the prompt, images and aspect ratio the client built.
 * The last test covers a missing token, a cancelled job and HTTP errors.
 */
using System.Net;
using System.Text.Json;

namespace HumaniseRhino.Tests;

public class StudioClientTests
{
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47 };
    private static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF };

    /// <summary>
    /// A RunComfy service whose request goes through the given statuses, then serves one image.
    /// </summary>
    private static FakeHandler Service(params string[] statuses)
    {
        // Shared by every status call of one handler, so each poll moves one step through
        // statuses. The index is clamped, so once the list runs out the last status repeats: with
        // ("in_queue", "in_progress", "completed"), polls one to three return those three and
        // every later poll returns completed.
        int poll = 0;
        // Routes on the path alone, so the host in the status or image URL does not matter. Any
        // other path gets a 404 with an empty JSON object.
        return new FakeHandler((request, _) => request.RequestUri.AbsolutePath switch
        {
            "/v1/models/openai/gpt-image-2/edit" => FakeHandler.Json("{\"request_id\":\"r1\",\"status_url\":\"https://model-api.runcomfy.net/v1/requests/r1/status\"}"),
            "/v1/requests/r1/status" => FakeHandler.Json($"{{\"status\":\"{statuses[Math.Min(poll++, statuses.Length - 1)]}\"}}"),
            "/v1/requests/r1/result" => FakeHandler.Json("{\"output\":{\"images\":[\"https://cdn.runcomfy.net/r1.png\"]}}"),
            "/r1.png" => FakeHandler.Bytes(new byte[] { 42 }),
            _ => FakeHandler.Json("{}", HttpStatusCode.NotFound),
        });
    }

    /// <summary>
    /// Parses the first request the handler recorded, which these tests take to be the submit call
    /// carrying the prompt and images.
    /// </summary>
    private static JsonElement Submitted(FakeHandler handler) => JsonDocument.Parse(handler.Seen[0].Body).RootElement;

    [Fact]
    public async Task RenderAsync_sends_studio_theme_and_notes_then_polls_to_the_image()
    {
        Sandbox.Reset(("RunComfyToken", "rc-token"));
        var handler = Service("in_queue", "in_progress", "completed");
        var progress = new List<string>();
        using var client = new StudioClient(handler);
        var result = await client.RenderAsync(Png, new SyncProgress(progress), CancellationToken.None, "Heatherwick", "Night",
            Jpeg, "wet pavement", null, null, false, "16:9");
        Assert.Equal(new byte[] { 42 }, result);
        var body = Submitted(handler);
        string prompt = body.GetProperty("prompt").GetString();
        Assert.StartsWith(DefaultPrompts.HeatherwickRenderPrompt, prompt);
        // The chosen style's prompt must come before the user's notes in the combined prompt.
        Assert.True(prompt.IndexOf(DefaultPrompts.RenderStylePrompts["Night"]) < prompt.IndexOf("wet pavement"));
        // A reference image is passed here, but only one image is sent because the style is not
        // Style Transfer.
        Assert.Single(body.GetProperty("images").EnumerateArray());
        Assert.Equal("16:9", body.GetProperty("aspect_ratio").GetString());
        // The submit, three status polls and the result fetch make five calls, and each must carry
        // the token; the image download that follows is left out of this check.
        Assert.All(handler.Seen.Take(5), s => Assert.Equal("Bearer rc-token", s.Request.Headers.Authorization.ToString()));
        Assert.Contains("Rendering: in progress", progress);
    }

    [Fact]
    public async Task RenderAsync_sends_an_override_in_place_of_the_theme()
    {
        Sandbox.Reset(("RunComfyToken", "rc-token"));
        var handler = Service("completed");
        // A null progress is accepted. The override and the studio text replace the theme: the
        // prompt must start with the studio text, contain the override, and leave out the Morning
        // style prompt.
        await new StudioClient(handler).RenderAsync(Png, null, CancellationToken.None, "Heatherwick", "Morning", null, "",
            "Copper cladding at dusk", "Studio text", true, "1:1");
        string prompt = Submitted(handler).GetProperty("prompt").GetString();
        Assert.StartsWith("Studio text", prompt);
        Assert.Contains("Copper cladding at dusk", prompt);
        Assert.DoesNotContain(DefaultPrompts.RenderStylePrompts["Morning"], prompt);
    }

    [Fact]
    public async Task RenderAsync_style_transfer_sends_the_reference_as_second_image()
    {
        Sandbox.Reset(("RunComfyToken", "rc-token"));
        var handler = Service("completed");
        // With Style Transfer the capture goes first and the reference second, each as a data URI
        // labelled with its own image type, and the prompt then mentions the reference image.
        await new StudioClient(handler).RenderAsync(Png, null, CancellationToken.None, "Heatherwick", "Style Transfer", Jpeg, null, null, null, false, "4:3");
        var images = Submitted(handler).GetProperty("images").EnumerateArray().Select(i => i.GetString()).ToList();
        Assert.Equal(2, images.Count);
        Assert.StartsWith("data:image/png;base64,", images[0]);
        Assert.StartsWith("data:image/jpeg;base64,", images[1]);
        Assert.Contains("reference image", Submitted(handler).GetProperty("prompt").GetString());
    }

    [Fact]
    public async Task EditAsync_fails_on_missing_token_cancelled_job_and_http_error()
    {
        Sandbox.Reset();
        var unused = Service("completed");
        // Without a token the call fails before any request is made, with a message pointing to
        // Settings, so the handler records nothing.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => new StudioClient(unused).EditAsync(Png, "x", null, CancellationToken.None, "1:1", null));
        Assert.Contains("Settings", missing.Message);
        Assert.Empty(unused.Seen);

        Sandbox.Reset(("RunComfyToken", "rc-token"));
        // xUnit's ThrowsAsync<Exception> matches only that exact type, so a cancelled job and the
        // HTTP failures must surface as a plain Exception and not as a subclass.
        var cancelled = await Assert.ThrowsAsync<Exception>(() => new StudioClient(Service("cancelled")).EditAsync(Png, "x", null, CancellationToken.None, "1:1", null));
        Assert.Contains("cancelled", cancelled.Message);
        var error = new FakeHandler((_, _) => FakeHandler.Json("{}", HttpStatusCode.InternalServerError));
        Assert.Contains("HTTP 500", (await Assert.ThrowsAsync<Exception>(() => new StudioClient(error).EditAsync(Png, "x", null, CancellationToken.None, "1:1", null))).Message);
        var refused = new FakeHandler((_, _) => FakeHandler.Json("{}", HttpStatusCode.Unauthorized));
        // A 401 on the connection check is reported as refused.
        Assert.Contains("refused", (await Assert.ThrowsAsync<Exception>(() => new StudioClient(refused).CheckConnectionAsync(CancellationToken.None))).Message);
    }

    /// <summary>
    /// Adds each report to the list at once on the calling thread, whereas Progress&lt;T&gt; posts
    /// through a captured context; that way the list is complete as soon as RenderAsync returns.
    /// </summary>
    private sealed class SyncProgress : IProgress<string>
    {
        private readonly List<string> _seen;
        public SyncProgress(List<string> seen) => _seen = seen;
        public void Report(string value) => _seen.Add(value);
    }
}
