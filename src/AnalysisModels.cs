/*
 * Defines the data exchanged with the analysis service: the user's project context, which is saved
 * between sessions and sent with each request, and the report parsed from the reply.
 * AnalysisReport holds the fixed rubric and measure IDs that the request schema reuses. It also
 * validates a parsed reply and derives 0–100 scores from the 0–4 rubric values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HumaniseRhino;

internal sealed class AnalysisContext
{
    /// <summary>
    /// Per-user location under the roaming application-data folder; Load and Save both use it.
    /// </summary>
    private static string PathName => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "HumaniseRhino", "analysis_context.json");
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string Gender { get; set; } = "All genders";
    public string AgeGroup { get; set; } = "All ages";
    public string Typology { get; set; } = "";
    /// <summary>
    /// A missing file, an unreadable or malformed file, or a file containing JSON null all yield a
    /// context with default values, so Load never throws.
    /// </summary>
    public static AnalysisContext Load() {
        try { return File.Exists(PathName) ? JsonSerializer.Deserialize<AnalysisContext>(File.ReadAllText(PathName)) ?? new() : new(); } catch { return new(); }
    }
    /// <summary>
    /// Creates the folder on first save and overwrites any earlier context.
    /// </summary>
    public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(PathName)!); File.WriteAllText(PathName, JsonSerializer.Serialize(this)); }
}

internal sealed class AnalysisMetric
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("score")] public int? Score { get; set; }
    [JsonPropertyName("confidence")] public string Confidence { get; set; }
    [JsonPropertyName("evidence")] public string Evidence { get; set; }
    [JsonPropertyName("recommendation")] public string Recommendation { get; set; }
}

internal sealed class VisualMeasure
{
    [JsonPropertyName("id")] public string Id { get; set; }
    [JsonPropertyName("value")] public double? Value { get; set; }
    [JsonPropertyName("evidence")] public string Evidence { get; set; }
}

internal sealed class AnalysisReport
{
    /// <summary>
    /// Ids and Labels are parallel arrays matched by index, as are MeasureIds and MeasureLabels;
    /// reordering one without the other mislabels the results.
    /// </summary>
    public static readonly string[] Ids = { "entrance", "access", "shelter", "greenery", "rest",
        "shared_space", "human_scale", "frontage", "visual_interest" };
    public static readonly string[] Labels = { "Entrance legibility", "Inclusive access cues",
        "Shade & shelter", "Visible greenery", "Places to rest", "Shared public space",
        "Human scale", "Active street edge", "Visual interest" };
    public static readonly string[] MeasureIds = { "green_image_pct", "sheltered_ground_pct",
        "visible_entrances", "visible_seats" };
    public static readonly string[] MeasureLabels = { "Greenery / image area",
        "Sheltered / visible outdoor ground", "Visible entrances", "Visible seats" };
    [JsonPropertyName("summary")] public string Summary { get; set; }
    [JsonPropertyName("view_count")] public int ViewCount { get; set; }
    [JsonPropertyName("metrics")] public List<AnalysisMetric> Metrics { get; set; }
    [JsonPropertyName("measures")] public List<VisualMeasure> Measures { get; set; }
    [JsonPropertyName("limitations")] public string Limitations { get; set; }
    /// <summary>
    /// Has no counterpart in the schema, so deserializing a reply leaves it null.
    /// </summary>
    public string ContextLabel { get; set; }

    public void Validate() {
        // Requires nine distinct known IDs, scores of 0–4 or null, a known confidence and
        // non-blank evidence. A not_observable confidence must have a null score, though a null
        // score with another confidence is accepted.
        if (string.IsNullOrWhiteSpace(Summary) || ViewCount is < 1 or > 12 || Metrics == null ||
            Metrics.Count != 9 || Metrics.Select(x=>x.Id).Distinct().Count()!=9 ||
            Metrics.Any(x=>!Ids.Contains(x.Id) || (x.Score is < 0 or > 4) ||
                !new[]{"high","medium","low","not_observable"}.Contains(x.Confidence) ||
                string.IsNullOrWhiteSpace(x.Evidence) ||
                (x.Confidence=="not_observable" && x.Score!=null))) throw new InvalidDataException(
                "The analysis returned incomplete or invalid indicators. Please try again.");
        // Requires four distinct known measures. A value may be null; otherwise it must be finite
        // and at least 0, and IDs ending in "pct" are capped at 100.
        if (Measures == null || Measures.Count != 4 || Measures.Select(x=>x.Id).Distinct().Count()!=4 ||
            Measures.Any(x=>!MeasureIds.Contains(x.Id) || (x.Value!=null && (double.IsNaN(x.Value.Value) ||
                double.IsInfinity(x.Value.Value) || x.Value<0 || (x.Id.EndsWith("pct") && x.Value>100)))))
            throw new InvalidDataException("The analysis returned invalid visual measurements. Please try again.");
    }
    /// <summary>
    /// Averages the non-null scores of the given IDs and scales them by 25 to a 0–100 range. For
    /// example, scores 3, 2, 2 and null give an average of 2.333, which becomes 58.3. The result is
    /// null when none of those metrics has a score.
    /// </summary>
    public double? ScoreFor(IEnumerable<string> ids) {
        var v = Metrics.Where(x=>ids.Contains(x.Id) && x.Score!=null).Select(x=>x.Score!.Value).ToArray();
        return v.Length==0 ? null : Math.Round(v.Average()*25,1);
    }
    public double? Overall => ScoreFor(Ids);
    /// <summary>
    /// Counts the metrics that have a score, out of 9.
    /// </summary>
    public int Coverage => Metrics.Count(x=>x.Score!=null);
}
