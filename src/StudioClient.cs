/*
 * Turns a viewport capture, an optional reference image and layered prompt text into a rendered
 * image through RunComfy's GPT Image 2 edit endpoint. RenderAsync only assembles the text and
 * decides whether the reference is sent; EditAsync then submits the images as data URIs, polls the
 * request's status every two seconds and, once it completes, walks the result JSON for an address
 * to download. API calls made through SendAsync carry the bearer token, read afresh from
 * StudioSettings, and turn refused tokens and other HTTP failures into exceptions.
 * CheckConnectionAsync sets the token itself and fails only on 401 or 403, and the image download
 * sends no token. One HttpClient with a two-minute per-request timeout serves every call until
 * Dispose.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HumaniseRhino;

/// <summary>
/// Client for the RunComfy model API running GPT Image 2's edit model. It submits the images and a
/// prompt, polls the request's status until it completes, is cancelled, fails, or runs out of
/// attempts, then downloads the first image of the result.
/// </summary>
public sealed class StudioClient : IDisposable
{
    private const string BaseUrl = "https://model-api.runcomfy.net";
    private readonly HttpClient _http;

    public StudioClient()
        : this(new HttpClientHandler())
    {
    }

    internal StudioClient(HttpMessageHandler handler)
    {
        // HttpClient.Timeout bounds each request separately, so a whole render can take far longer
        // than two minutes; the poll limit in EditAsync is what ends the wait.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(2) };
    }

    public Task<byte[]> RenderAsync(byte[] image, IProgress<string>? progress, CancellationToken ct,
        string studio, string renderStyle, byte[]? referenceImage, string prompt,
        string? renderPromptOverride, string? studioPromptOverride, bool forceCustom, string ratio)
    {
        // Studio text first, then the theme, then the user's notes.
        var text = new StringBuilder(studioPromptOverride ?? DefaultPrompts.HeatherwickRenderPrompt);
        // True only when forceCustom is false and no override is given; e.g. style "Style
        // Transfer", forceCustom false, override null gives true, and the reference image is sent.
        bool styleTransfer = !forceCustom && renderPromptOverride == null && renderStyle == "Style Transfer";
        // forceCustom with a null override appends only the blank separator, since
        // StringBuilder.Append ignores null; any style other than Style Transfer must be a key of
        // RenderStylePrompts, or the lookup throws KeyNotFoundException.
        if (forceCustom || renderPromptOverride != null)
            text.Append("\n\n").Append(renderPromptOverride);
        else if (styleTransfer)
            text.Append("\n\nRestyle the first image after the second, reference image: take its materials, " +
                "colours, lighting and atmosphere, and keep the first image's geometry, proportions, camera and composition.");
        else
            text.Append("\n\n").Append(DefaultPrompts.RenderStylePrompts[renderStyle]);
        // Notes are trimmed, and blank or whitespace-only notes add nothing.
        if (!string.IsNullOrWhiteSpace(prompt))
            text.Append("\n\nAdditional notes: ").Append(prompt.Trim());
        // Only Style Transfer sends the reference image; other styles render the capture alone.
        return EditAsync(image, text.ToString(), progress, ct, ratio, styleTransfer ? referenceImage : null);
    }

    public async Task<byte[]> EditAsync(byte[] image, string prompt, IProgress<string>? progress,
        CancellationToken ct, string ratio, byte[]? referenceImage)
    {
        // A missing token fails before any network call.
        if (string.IsNullOrWhiteSpace(StudioSettings.RunComfyToken))
            throw new InvalidOperationException("Add the RunComfy API token in Settings first.");

        progress?.Report("Submitting to GPT Image 2...");
        // The capture always comes first and the reference second, which is the order the Style
        // Transfer text refers to.
        var images = referenceImage == null ? new[] { DataUri(image) } : new[] { DataUri(image), DataUri(referenceImage) };
        string id;
        // A response without request_id makes GetProperty throw KeyNotFoundException before any
        // polling starts.
        using (var submit = await SendAsync(HttpMethod.Post, BaseUrl + "/v1/models/openai/gpt-image-2/edit",
            new { prompt, images, aspect_ratio = ratio }, ct))
            id = submit.RootElement.GetProperty("request_id").GetString()!;

        // 180 polls at least two seconds apart give about six minutes of waiting, plus request
        // time, before the timeout below.
        for (var attempt = 0; attempt < 180; attempt++)
        {
            // The wait comes before each read, so the status is never read right after submitting;
            // cancelling ct ends the wait with TaskCanceledException.
            await Task.Delay(2000, ct);
            string? status;
            using (var poll = await SendAsync(HttpMethod.Get, $"{BaseUrl}/v1/requests/{id}/status", null, ct))
                status = poll.RootElement.GetProperty("status").GetString();
            progress?.Report($"Rendering: {status?.Replace('_', ' ')}");
            if (status is "in_queue" or "in_progress") continue;
            // Any other status, null included, ends the render, with underscores shown as spaces,
            // so a status x_y reads "The render was x y."
            if (status != "completed") throw new Exception($"The render was {status?.Replace('_', ' ')}.");

            using var result = await SendAsync(HttpMethod.Get, $"{BaseUrl}/v1/requests/{id}/result", null, ct);
            var url = FirstUrl(result.RootElement)
                ?? throw new Exception("The render finished without an image.");
            progress?.Report("Downloading the render...");
            return await DownloadAsync(_http, url, ct);
        }

        // Reached only when all 180 polls saw in_queue or in_progress; no cancellation is sent for
        // the remote request.
        throw new TimeoutException("The render timed out; the remote job may still finish.");
    }

    public async Task<string> CheckConnectionAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(StudioSettings.RunComfyToken))
            throw new InvalidOperationException("Add the RunComfy API token first.");
        // A status query for a request that does not exist: the token is checked before the
        // lookup, so anything but 401 or 403 means it was accepted.
        using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/v1/requests/connection-check/status");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", StudioSettings.RunComfyToken);
        using var response = await _http.SendAsync(req, ct);
        // Only 401 and 403 count as failure: a 404 for the unknown request or even a 5xx reply
        // still returns the accepted message, while network errors surface as exceptions.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new Exception("RunComfy refused the API token.");
        return "RunComfy accepted the API token.";
    }

    /// <summary>
    /// No bearer token is sent, so the URL must be fetchable without one; the whole body is
    /// buffered in memory.
    /// </summary>
    public static async Task<byte[]> DownloadAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode)
            throw new Exception($"Image download HTTP {(int)response.StatusCode}.");
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// The media type follows the bytes: the reference image is JPEG, captures are PNG.
    /// </summary>
    public static string DataUri(byte[] image)
    {
        // Only the first two bytes are checked: FF D8 gives JPEG, and any other array, including
        // one of two bytes or fewer, is labelled PNG.
        string type = image.Length > 2 && image[0] == 0xFF && image[1] == 0xD8 ? "image/jpeg" : "image/png";
        return $"data:{type};base64,{Convert.ToBase64String(image)}";
    }

    /// <summary>
    /// The first http(s) address anywhere in the result, depth first.
    /// </summary>
    private static string? FirstUrl(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                var text = element.GetString()!;
                // The case-insensitive "http" prefix accepts both http and https addresses.
                return text.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? text : null;
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                    if (property.Name != "status_url" && property.Name != "result_url" && FirstUrl(property.Value) is { } found) return found;
                return null;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    if (FirstUrl(item) is { } found) return found;
                return null;
            default:
                return null;
        }
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string url, object? payload,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", StudioSettings.RunComfyToken);
        if (payload != null)
            req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(req, ct);
        // This check comes before the general status check, so 401 and 403 get the Settings hint
        // rather than the balance message.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new Exception("RunComfy refused the API token. Check it in Settings.");
        if (!response.IsSuccessStatusCode)
            throw new Exception($"RunComfy HTTP {(int)response.StatusCode}. Check the account balance and service status.");
        // The caller owns the returned JsonDocument; each caller here disposes it with using.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    public void Dispose() => _http.Dispose();
}
