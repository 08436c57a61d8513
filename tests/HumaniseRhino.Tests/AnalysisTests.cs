/*
 * Tests the analysis report's rubric checks and score averaging, the map projection, and the
 * analysis client against a fake HTTP handler that returns canned replies. Report builds a valid
 * baseline: the first three metrics score 4, the next three score 2, and the last three are
 * unscored and marked not_observable. Each test can then break one rule on a fresh copy. The
 * client reads its key from saved settings, so the client tests seed keys through Sandbox first.
 */
using System.Net;
using System.Text.Json;

namespace HumaniseRhino.Tests;

public class AnalysisTests
{
    internal static AnalysisReport Report() => new()
    {
        Summary = "A civic hall.", ViewCount = 1, Limitations = "One view.",
        Metrics = AnalysisReport.Ids.Select((id, i) => new AnalysisMetric { Id = id, Score = i < 3 ? 4 : i < 6 ? 2 : null,
            Confidence = i < 6 ? "medium" : "not_observable", Evidence = "seen", Recommendation = "add trees" }).ToList(),
        Measures = AnalysisReport.MeasureIds.Select(id => new VisualMeasure { Id = id, Value = 12, Evidence = "counted" }).ToList(),
    };

    [Fact]
    public void Validate_accepts_a_full_report_and_refuses_broken_rubric_rules()
    {
        Report().Validate();
        // Metrics[8] is one of the not_observable entries, so giving it a score must fail. A
        // percent of 101 breaks the range rule, and a second "entrance" id breaks the uniqueness
        // rule.
        var scoredButUnobservable = Report(); scoredButUnobservable.Metrics[8].Score = 1;
        var percentOver100 = Report(); percentOver100.Measures[0].Value = 101;
        var repeatedId = Report(); repeatedId.Metrics[1].Id = "entrance";
        foreach (var bad in new[] { scoredButUnobservable, percentOver100, repeatedId })
            Assert.Throws<InvalidDataException>(() => bad.Validate());
    }

    [Fact]
    public void ScoreFor_averages_only_observed_scores_and_is_null_when_none()
    {
        var report = Report();
        // By these asserts a score of 4 maps to 100, so three 4s give 100. Entrance 4 and greenery
        // 2 average to 3, which is 75, and unscored human_scale is left out. Two unscored metrics
        // give null, and Coverage counts the six scored metrics.
        Assert.Equal(100, report.ScoreFor(new[] { "entrance", "access", "shelter" }));
        Assert.Equal(75, report.ScoreFor(new[] { "entrance", "greenery", "human_scale" }));
        Assert.Null(report.ScoreFor(new[] { "human_scale", "frontage" }));
        Assert.Equal(6, report.Coverage);
    }

    [Fact]
    public void MapProjection_round_trips_and_wraps_longitude()
    {
        // Longitude(1.25) being -90 fits a 0 to 1 range spanning -180 to 180, with 1.25 wrapping
        // to 0.25. Latitudes past the Web Mercator limit of about 85.0511 clamp to that limit.
        Assert.Equal(51.5, MapProjection.Latitude(MapProjection.Y(51.5)), 6);
        Assert.Equal(-0.12, MapProjection.Longitude(MapProjection.X(-0.12)), 6);
        Assert.Equal(-90, MapProjection.Longitude(1.25), 6);
        Assert.Equal(MapProjection.Y(85.05112878), MapProjection.Y(89), 9);
    }

    /// <summary>
    /// Every request gets the same body and status, whatever its path.
    /// </summary>
    private static FakeHandler Service(string body, HttpStatusCode code = HttpStatusCode.OK) => new((_, _) => FakeHandler.Json(body, code));

    private static string Reply(params object[] parts) =>
        JsonSerializer.Serialize(new { status = "completed", output = new[] { new { type = "message", content = parts } } });

    [Fact]
    public async Task AnalyzeAsync_sends_image_and_context_and_joins_the_split_report()
    {
        Sandbox.Reset(("OpenAIKey", "sk-test"), ("OpenAIOrganization", "org-1"));
        string json = JsonSerializer.Serialize(Report());
        // The report JSON is cut at character 40 across two output_text parts, so the client must
        // join the parts before parsing.
        var handler = Service(Reply(new { type = "output_text", text = json.Substring(0, 40) }, new { type = "output_text", text = json.Substring(40) }));
        var context = new AnalysisContext { Latitude = 1, Longitude = 2, Typology = "Library" };
        using var client = new AnalysisClient(handler);
        var report = await client.AnalyzeAsync(new byte[] { 0x89, 0x50, 1 }, context, null, CancellationToken.None);
        Assert.Equal(6, report.Coverage);
        var (request, body) = handler.Seen.Single();
        Assert.Equal("Bearer sk-test", request.Headers.Authorization.ToString());
        Assert.Equal("org-1", request.Headers.GetValues("OpenAI-Organization").Single());
        Assert.Contains("data:image/png;base64,", body);
        Assert.Contains("Library", body);
        Assert.Contains(AnalysisClient.Model, body);
    }

    [Fact]
    public async Task AnalyzeAsync_fails_on_missing_key_refused_key_refusal_and_unfinished_reply()
    {
        var context = new AnalysisContext { Typology = "Library" };
        Sandbox.Reset();
        var unused = Service("{}");
        // With no key saved the client throws before sending anything, as the empty Seen shows,
        // and the message points to Settings.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => new AnalysisClient(unused).AnalyzeAsync(new byte[1], context, null, CancellationToken.None));
        Assert.Contains("Settings", missing.Message);
        Assert.Empty(unused.Seen);

        Sandbox.Reset(("OpenAIKey", "sk-test"));
        // Each failure has its own message: 401 keeps the status code, 429 mentions quota, a
        // refusal part says it could not analyze, and an incomplete status says it did not finish.
        var refusedKey = await Assert.ThrowsAsync<Exception>(() => new AnalysisClient(Service("{}", HttpStatusCode.Unauthorized)).AnalyzeAsync(new byte[1], context, null, CancellationToken.None));
        Assert.Contains("HTTP 401", refusedKey.Message);
        var quota = await Assert.ThrowsAsync<Exception>(() => new AnalysisClient(Service("{}", (HttpStatusCode)429)).AnalyzeAsync(new byte[1], context, null, CancellationToken.None));
        Assert.Contains("quota", quota.Message);
        var refusal = await Assert.ThrowsAsync<Exception>(() => new AnalysisClient(Service(Reply(new { type = "refusal", refusal = "no" }))).AnalyzeAsync(new byte[1], context, null, CancellationToken.None));
        Assert.Contains("could not analyze", refusal.Message);
        var unfinished = await Assert.ThrowsAsync<Exception>(() => new AnalysisClient(Service("{\"status\":\"incomplete\",\"output\":[]}")).AnalyzeAsync(new byte[1], context, null, CancellationToken.None));
        Assert.Contains("did not finish", unfinished.Message);
    }
}
