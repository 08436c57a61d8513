/*
 * Submits an image edit job as JSON with a base64 image and a prompt, checks the returned polling
 * address, then polls it every two seconds until a terminal status and downloads the finished
 * image. One HttpClient per instance carries every request and is released by Dispose. The service
 * URL and key come from StudioSettings.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HumaniseRhino;

public sealed class FluxClient : IDisposable
{
    private readonly HttpClient _http;

    public FluxClient()
        : this(new HttpClientHandler())
    {
    }

    /// <summary>
    /// The HttpClient takes ownership of the handler and disposes it along with itself.
    /// </summary>
    internal FluxClient(HttpMessageHandler handler)
    {
        // The two-minute limit applies to each request, not to the whole edit.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(2) };
    }

    public async Task<byte[]> EditAsync(byte[] image, string prompt,
        IProgress<string>? progress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(prompt)) throw new ArgumentException("Enter an edit prompt first.");

        progress?.Report("Preparing selected edit...");
        // The submit call returns only a job handle, and the image comes later through polling.
        using var submit = await SendAsync(HttpMethod.Post, StudioSettings.FluxUrl, new
        {
            prompt,
            input_image = Convert.ToBase64String(image),
            output_format = "png"
        }, ct);
        var poll = submit.RootElement.GetProperty("polling_url").GetString()!;
        // Only absolute HTTPS URLs on the two allowed host families are polled, because every
        // request from SendAsync carries the key header.
        if (!Uri.TryCreate(poll, UriKind.Absolute, out var pollUri)
            || pollUri.Scheme != Uri.UriSchemeHttps
            || (pollUri.Host != "api.bfl.ai" && !pollUri.Host.EndsWith(".bfl.ai", StringComparison.OrdinalIgnoreCase)
                && pollUri.Host != "api.bfl.ml" && !pollUri.Host.EndsWith(".bfl.ml", StringComparison.OrdinalIgnoreCase)))
            throw new Exception("The edit service returned an unexpected address.");

        // 180 polls at two seconds each means at least six minutes of waiting before the timeout.
        for (var attempt = 0; attempt < 180; attempt++)
        {
            await Task.Delay(2000, ct);
            using var result = await SendAsync(HttpMethod.Get, poll, null, ct);
            var status = result.RootElement.GetProperty("status").GetString();
            progress?.Report($"Editing: {status}");
            if (status == "Ready")
            {
                var url = result.RootElement.GetProperty("result").GetProperty("sample").GetString()!;
                return await StudioClient.DownloadAsync(_http, url, ct);
            }
            // Any other status, such as a pending one, keeps the loop going.
            if (status is "Error" or "Failed" or "Content Moderated" or "Request Moderated")
                throw new Exception($"Editing: {status}");
        }

        throw new TimeoutException("The edit timed out; the remote job may still finish.");
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string url, object? payload,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Add("x-key", StudioSettings.FluxKey);
        if (payload != null)
            req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(req, ct);
        if (!response.IsSuccessStatusCode)
            throw new Exception($"Edit service HTTP {(int)response.StatusCode}. Check the editing API key, balance and service status.");
        // The caller owns the returned JsonDocument and must dispose it, as the using declarations
        // above do.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    public void Dispose() => _http.Dispose();
}
