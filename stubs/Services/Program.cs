// Stand-ins for the four outside services Humanise calls, which can't be had here: the RunComfy
// model API (GPT Image 2 edit), the image-edit service on api.bfl.ai, the analysis service on
// api.openai.com and the OpenStreetMap tile server. They speak each protocol as the clients call
// it, on 127.0.0.1:443 only, and compute every answer from the request: images are the submitted
// image colour-graded by the prompt with its words drawn on; the analysis measures pixels; tiles
// draw their own grid and z/x/y. None of this is image generation or a vision model.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

// Serves HTTPS on the loopback address, port 443, with a certificate read from the PEM certificate
// and key files named by the two command-line arguments. Submitted jobs are kept in memory under a
// random id, and each status or result poll advances that job's counter. Finished PNGs are cached
// by name for the shared file route.
var certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificate)));
var app = builder.Build();

var jobs = new ConcurrentDictionary<string, Job>();
var files = new ConcurrentDictionary<string, byte[]>();

// Any Bearer value with text after the prefix passes here, and so does any non-blank x-key below,
// whereas the real services reject keys they did not issue.
bool Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ") && a.Length > 7;
bool Key(HttpRequest r) => !string.IsNullOrWhiteSpace(r.Headers["x-key"]);
async Task<JsonNode> Body(HttpRequest r) => JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync());

// RunComfy: a job is queued, then in progress, then completed, one step per status poll.
app.MapPost("/v1/models/openai/gpt-image-2/edit", async (HttpRequest request) =>
{
    if (!Bearer(request)) return Results.Unauthorized();
    var body = await Body(request);
    var images = body["images"]?.AsArray();
    if (images == null || images.Count == 0 || string.IsNullOrWhiteSpace((string)body["prompt"]))
        return Results.BadRequest(new { error = "prompt and images are required" });
    var id = Guid.NewGuid().ToString("N");
    jobs[id] = new Job((string)body["prompt"], Images.FromDataUri((string)images[0]),
        images.Count > 1 ? Images.FromDataUri((string)images[1]) : null, (string)body["aspect_ratio"] ?? "1:1");
    string root = "https://model-api.runcomfy.net/v1/requests/" + id;
    return Results.Json(new { request_id = id, status_url = root + "/status", result_url = root + "/result" });
});
app.MapGet("/v1/requests/{id}/status", (HttpRequest request, string id) =>
{
    if (!Bearer(request)) return Results.Unauthorized();
    if (!jobs.TryGetValue(id, out var job)) return Results.NotFound(new { error = "no such request" });
    // Progress here depends only on the number of polls: the third status call and later ones
    // report completed, and the result route answers only after that. A real job ends when its
    // work is done, not after a set number of polls.
    string status = job.Polls++ switch { 0 => "in_queue", 1 => "in_progress", _ => "completed" };
    return Results.Json(new { request_id = id, status });
});
app.MapGet("/v1/requests/{id}/result", (HttpRequest request, string id) =>
{
    if (!Bearer(request)) return Results.Unauthorized();
    if (!jobs.TryGetValue(id, out var job) || job.Polls < 3) return Results.NotFound(new { error = "not completed" });
    files.GetOrAdd("render-" + id, _ => Images.Render(job.Image, job.Reference, job.Prompt, job.Ratio));
    return Results.Json(new { request_id = id, status = "completed",
        output = new { images = new[] { $"https://model-api.runcomfy.net/files/render-{id}.png" } } });
});

// Image edit: pending on the first poll, then ready with the edited image.
app.MapPost("/v1/flux-kontext-pro", async (HttpRequest request) =>
{
    if (!Key(request)) return Results.Unauthorized();
    var body = await Body(request);
    var id = Guid.NewGuid().ToString("N");
    jobs[id] = new Job((string)body["prompt"], Convert.FromBase64String((string)body["input_image"]), null, null);
    return Results.Json(new { id, polling_url = "https://api.bfl.ai/v1/get_result?id=" + id });
});
app.MapGet("/v1/get_result", (HttpRequest request, string id) =>
{
    if (!Key(request)) return Results.Unauthorized();
    if (!jobs.TryGetValue(id, out var job)) return Results.NotFound();
    // Ready comes on the second poll for every job, whereas the real service stays Pending until
    // the edit has finished.
    if (job.Polls++ == 0) return Results.Json(new { id, status = "Pending" });
    files.GetOrAdd("edit-" + id, _ => Images.Render(job.Image, null, job.Prompt, null));
    return Results.Json(new { id, status = "Ready", result = new { sample = $"https://api.bfl.ai/files/edit-{id}.png" } });
});

app.MapGet("/files/{name}.png", (string name) =>
    files.TryGetValue(name, out var png) ? Results.Bytes(png, "image/png") : Results.NotFound());

// Analysis: measures the image's pixels and scores what those measures can tell.
app.MapPost("/v1/responses", async (HttpRequest request) =>
{
    if (!Bearer(request)) return Results.Unauthorized();
    var body = await Body(request);
    // Only the last input message is read, and its text part must begin with "Project context: "
    // followed by JSON. The model and every other input item are ignored, although the real
    // Responses API uses them.
    var parts = body["input"]!.AsArray().Last()!["content"]!.AsArray();
    var context = JsonNode.Parse(((string)parts.First(p => (string)p["type"] == "input_text")["text"]).Substring("Project context: ".Length));
    var image = Images.FromDataUri((string)parts.First(p => (string)p["type"] == "input_image")["image_url"]);
    var report = Analysis.Report(image, (string)context["Typology"]);
    return Results.Json(new { status = "completed", output = new[] { new { type = "message",
        content = new[] { new { type = "output_text", text = JsonSerializer.Serialize(report) } } } } });
});

// Tiles: a grid with the tile's own z/x/y.
app.MapGet("/{z:int}/{x:int}/{y:int}.png", (int z, int x, int y) => Results.Bytes(Images.Tile(z, x, y), "image/png"));

app.Run();

sealed class Job(string prompt, byte[] image, byte[] reference, string ratio)
{
    public string Prompt = prompt; public byte[] Image = image; public byte[] Reference = reference; public string Ratio = ratio;
    public int Polls;
}

static class Images
{
    public static byte[] FromDataUri(string uri) => Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1));

    static byte[] Png(Image image) { using var stream = new MemoryStream(); image.SaveAsPng(stream); return stream.ToArray(); }

    /// <summary>
    /// The grade follows the theme words of the prompt; a six-view prompt tiles six differently
    /// graded views; a reference image lends its average colour; the ratio sets the size.
    /// </summary>
    public static byte[] Render(byte[] input, byte[] reference, string prompt, string ratio)
    {
        using var source = Image.Load<Rgba32>(input);
        var (width, height) = ratio switch { "16:9" => (1365, 768), "4:3" => (1024, 768), "1:1" => (1024, 1024), _ => (source.Width, source.Height) };
        source.Mutate(c => c.Resize(new ResizeOptions { Size = new Size(width, height), Mode = ResizeMode.Crop }));
        string lower = prompt.ToLowerInvariant();
        var tint = lower.Contains("blue-hour") || lower.Contains("night") ? new Rgba32(40, 70, 150)
            : lower.Contains("morning") ? new Rgba32(255, 210, 150)
            : lower.Contains("diagram") ? new Rgba32(200, 200, 200)
            : lower.Contains("heatherwick forms") || lower.Contains("facade skin") ? new Rgba32(190, 120, 70)
            : new Rgba32((byte)(prompt.Length * 37 % 256), (byte)(prompt.Length * 91 % 256), (byte)(prompt.Length * 53 % 256));
        if (reference != null) using (var r = Image.Load<Rgba32>(reference)) { r.Mutate(c => c.Resize(1, 1)); tint = r[0, 0]; }
        if (lower.Contains("grid of six"))
        {
            using var grid = new Image<Rgba32>(width, height);
            for (int i = 0; i < 6; i++)
            {
                using var view = source.Clone(c => c.Resize(width / 3, height / 2).Hue(i * 60));
                grid.Mutate(c => c.DrawImage(view, new Point(i % 3 * (width / 3), i / 3 * (height / 2)), 1f));
            }
            Grade(grid, tint);
            Text.Draw(grid, "SIX VIEWS", 12, 12, 4);
            return Png(grid);
        }
        Grade(source, tint);
        // The last paragraph is the theme or the user's notes: its first words are drawn on.
        var words = prompt.Split("\n\n").Last().Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(5);
        Text.Draw(source, string.Join(" ", words).ToUpperInvariant(), 12, 12, Math.Max(2, width / 300));
        return Png(source);
    }

    static void Grade(Image<Rgba32> image, Rgba32 tint) => image.ProcessPixelRows(rows =>
    {
        for (int y = 0; y < rows.Height; y++)
            foreach (ref var p in rows.GetRowSpan(y))
                p = new Rgba32((byte)((p.R * 3 + tint.R * 2) / 5), (byte)((p.G * 3 + tint.G * 2) / 5), (byte)((p.B * 3 + tint.B * 2) / 5), p.A);
    });

    public static byte[] Tile(int z, int x, int y)
    {
        using var tile = new Image<Rgba32>(256, 256, new Rgba32(226, 232, 222));
        for (int i = 0; i < 256; i++)
            for (int j = 0; j < 256; j++)
                if (i % 32 == 0 || j % 32 == 0 || i == 255 || j == 255) tile[i, j] = new Rgba32(150, 170, 160);
        Text.Draw(tile, $"{z}/{x}/{y}", 10, 10, 3);
        return Png(tile);
    }
}

/// <summary>
/// A 3 by 5 pixel font: each glyph is fifteen bits, top row first.
/// </summary>
static class Text
{
    const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ/-.:";
    static readonly string[] Glyphs = ("111101101101111 010110010010111 111001111100111 111001111001111 101101111001001 111100111001111 " +
        "111100111101111 111001001001001 111101111101111 111101111001111 010101111101101 110101110101110 011100100100011 " +
        "110101101101110 111100110100111 111100110100100 011100101101011 101101111101101 111010010010111 001001001101010 " +
        "101101110101101 100100100100111 101111111101101 110101101101101 010101101101010 110101110100100 010101101110011 " +
        "110101110101101 011100010001110 111010010010010 101101101101111 101101101101010 101101111111101 101101010101101 " +
        "101101010010010 111001010100111 001001010100100 000000111000000 000000000000010 000010000010000").Split(' ');

    public static void Draw(Image<Rgba32> image, string text, int left, int top, int scale)
    {
        int x = left;
        foreach (char c in text)
        {
            int index = Chars.IndexOf(c);
            if (index >= 0)
                for (int bit = 0; bit < 15; bit++)
                    if (Glyphs[index][bit] == '1')
                        for (int dy = 0; dy < scale; dy++)
                            for (int dx = 0; dx < scale; dx++)
                            {
                                int px = x + bit % 3 * scale + dx, py = top + bit / 3 * scale + dy;
                                if (px < image.Width && py < image.Height) image[px, py] = new Rgba32(20, 20, 20);
                            }
            x += 4 * scale;
        }
    }
}

static class Analysis
{
    /// <summary>
    /// Greenery from the share of green pixels, shelter from the share of shadowed pixels,
    /// visual interest from the spread of brightness; the rest can't be told from pixels.
    /// </summary>
    public static object Report(byte[] png, string typology)
    {
        using var image = Image.Load<Rgba32>(png);
        long green = 0, dark = 0, count = 0; double sum = 0, squares = 0;
        image.ProcessPixelRows(rows =>
        {
            for (int y = 0; y < rows.Height; y++)
                foreach (var p in rows.GetRowSpan(y))
                {
                    count++;
                    if (p.G > p.R + 10 && p.G > p.B + 10) green++;
                    double luma = 0.299 * p.R + 0.587 * p.G + 0.114 * p.B;
                    if (luma < 60) dark++;
                    sum += luma; squares += luma * luma;
                }
        });
        double greenPct = Math.Round(100.0 * green / count, 1), darkPct = Math.Round(100.0 * dark / count, 1);
        double spread = Math.Round(Math.Sqrt(Math.Max(0, squares / count - sum / count * (sum / count))), 1);
        int Score(double value, params double[] steps) => steps.Count(s => value >= s);
        object Scored(string id, int score, string evidence, string advice) =>
            new { id, score = (int?)score, confidence = "low", evidence, recommendation = advice };
        var metrics = new List<object>();
        foreach (var id in new[] { "entrance", "access", "shelter", "greenery", "rest", "shared_space", "human_scale", "frontage", "visual_interest" })
            metrics.Add(id switch
            {
                "greenery" => Scored(id, Score(greenPct, 1, 5, 15, 30), $"Green pixels cover {greenPct}% of the image.", "Add planting where people pass and pause."),
                "shelter" => Scored(id, Score(darkPct, 2, 8, 20, 35), $"Shadowed pixels cover {darkPct}% of the image.", "Add canopies or trees over outdoor paths."),
                "visual_interest" => Scored(id, Score(spread, 15, 30, 45, 60), $"Brightness spread is {spread} of 128.", "Vary depth and material at street level."),
                _ => new { id, score = (int?)null, confidence = "not_observable", evidence = "Not measurable from pixel statistics.", recommendation = "Check this in a closer view." },
            });
        return new
        {
            summary = $"Stand-in review of a {typology} view from pixel statistics: 3 of 9 indicators estimated.",
            view_count = 1,
            metrics,
            measures = new object[]
            {
                new { id = "green_image_pct", value = (double?)greenPct, evidence = $"{green} of {count} pixels are green-dominant." },
                new { id = "sheltered_ground_pct", value = (double?)null, evidence = "Ground and shelter can't be told apart from pixels." },
                new { id = "visible_entrances", value = (double?)null, evidence = "Entrances can't be counted from pixels." },
                new { id = "visible_seats", value = (double?)null, evidence = "Seats can't be counted from pixels." },
            },
            limitations = "Stand-in service: simple pixel statistics, not a vision model; scores are only placeholders for the dashboard.",
        };
    }
}
