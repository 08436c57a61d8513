/*
 * Tests the image-edit client against a fake handler. One job is submitted, polled until Ready,
 * and its sample downloaded, while each failure case stops at a known point.
 */
using System.Net;

namespace HumaniseRhino.Tests;

public class FluxClientTests
{
    [Fact]
    public async Task EditAsync_polls_until_ready_and_downloads_the_sample()
    {
        Sandbox.Reset(("FluxKey", "bfl-key"));
        int polls = 0;
        // Requests are routed by path: the first poll answers Pending and the second Ready. Any
        // other path, here the sample URL, returns the bytes 7 and 8 as the image.
        var handler = new FakeHandler((request, _) => request.RequestUri.AbsolutePath switch
        {
            "/v1/flux-kontext-pro" => FakeHandler.Json("{\"id\":\"e1\",\"polling_url\":\"https://api.bfl.ai/v1/get_result?id=e1\"}"),
            "/v1/get_result" => FakeHandler.Json(polls++ == 0 ? "{\"status\":\"Pending\"}" : "{\"status\":\"Ready\",\"result\":{\"sample\":\"https://delivery.bfl.ai/e1.png\"}}"),
            _ => FakeHandler.Bytes(new byte[] { 7, 8 }),
        });
        using var client = new FluxClient(handler);
        var result = await client.EditAsync(new byte[] { 1, 2 }, "add trees", null, CancellationToken.None);
        Assert.Equal(new byte[] { 7, 8 }, result);
        Assert.Equal(StudioSettings.FluxUrl, handler.Seen[0].Request.RequestUri.ToString());
        // AQI= is the base64 of the input bytes 1 and 2. The first three requests, the submit and
        // both polls, must carry the saved key.
        Assert.Contains("\"input_image\":\"AQI=\"", handler.Seen[0].Body);
        Assert.All(handler.Seen.Take(3), s => Assert.Equal("bfl-key", s.Request.Headers.GetValues("x-key").Single()));
    }

    [Fact]
    public async Task EditAsync_refuses_blank_prompt_foreign_poll_host_failed_job_and_http_error()
    {
        Sandbox.Reset(("FluxKey", "bfl-key"));
        var none = new FakeHandler((_, _) => FakeHandler.Json("{}"));
        await Assert.ThrowsAsync<ArgumentException>(() => new FluxClient(none).EditAsync(new byte[1], " ", null, CancellationToken.None));
        Assert.Empty(none.Seen);

        // A polling URL on a host that only begins like the service's is refused after the submit
        // and before any poll, so exactly one request is recorded.
        var foreign = new FakeHandler((_, _) => FakeHandler.Json("{\"polling_url\":\"https://bfl.ai.example.com/poll\"}"));
        var address = await Assert.ThrowsAsync<Exception>(() => new FluxClient(foreign).EditAsync(new byte[1], "x", null, CancellationToken.None));
        Assert.Contains("unexpected address", address.Message);
        Assert.Single(foreign.Seen);

        // POSTs get a polling URL and GETs report a failed status, whose text becomes the whole
        // exception message after the "Editing: " prefix.
        var failed = new FakeHandler((r, _) => FakeHandler.Json(r.Method == HttpMethod.Post ? "{\"polling_url\":\"https://api.bfl.ai/p\"}" : "{\"status\":\"Content Moderated\"}"));
        Assert.Equal("Editing: Content Moderated", (await Assert.ThrowsAsync<Exception>(() => new FluxClient(failed).EditAsync(new byte[1], "x", null, CancellationToken.None))).Message);

        var error = new FakeHandler((_, _) => FakeHandler.Json("{}", HttpStatusCode.PaymentRequired));
        Assert.Contains("HTTP 402", (await Assert.ThrowsAsync<Exception>(() => new FluxClient(error).EditAsync(new byte[1], "x", null, CancellationToken.None))).Message);
    }
}
