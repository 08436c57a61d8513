/*
 * Lets the user pick a latitude and longitude on a pannable, zoomable map built from OpenStreetMap
 * tiles, or type the coordinates directly. The view is a center point in normalized Web Mercator
 * units (_cx, _cy), where 0..1 spans the world, plus a zoom level. Mouse and button handlers
 * change these values and invalidate the drawable. Its paint handler draws tiles already decoded
 * and starts async loads for missing ones, reading from a seven-day disk cache or the tile server.
 * MapProjection converts between degrees and the normalized units. Closing the dialog cancels
 * pending loads and disposes the HTTP client and the bitmaps.
 */
using System.Diagnostics;
using System.Net.Http;
using Eto.Drawing;
using Eto.Forms;

namespace HumaniseRhino;

internal sealed class LocationDialog : Dialog<DialogResult>
{
    private readonly Drawable _map;
    private readonly NumericStepper _lat;
    private readonly NumericStepper _lon;
    private readonly Label _status;
    private readonly Button _use;
    /// <summary>
    /// Decoded tiles keyed "zoom_x_y" with x already wrapped; entries are added only inside
    /// Application.Instance.Invoke callbacks.
    /// </summary>
    private readonly Dictionary<string, Bitmap> _tiles = new();
    /// <summary>
    /// Keys whose load has started; nothing removes them, so a tile that failed is not requested
    /// again while the dialog is open.
    /// </summary>
    private readonly HashSet<string> _pending = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Allows at most four tile loads, from disk or network, at once.
    /// </summary>
    private readonly SemaphoreSlim _limit = new(4);
    /// <summary>
    /// _closed is set when the dialog closes and is checked by load completions so they add no
    /// bitmaps and set no status text afterwards.
    /// </summary>
    private bool _dragging, _closed;
    private bool _selected;
    private PointF _last;
    /// <summary>
    /// Default center is mid-world horizontally and slightly north of the equator (0.45).
    /// </summary>
    private double _cx = 0.5, _cy = 0.45;
    private int _zoom = 2;
    private readonly string _cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Humanise", "MapTiles");
    public double Latitude { get; private set; }
    public double Longitude { get; private set; }
    public LocationDialog(double? lat, double? lon)
    {
        Title = "Project location";
        ClientSize = new Size(780, 580);
        Resizable = true;
        BackgroundColor = Color.FromArgb(24, 24, 28);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("HumaniseRhino/0.4 (interactive-project-location)");
        if (lat.HasValue && lon.HasValue)
        {
            (Latitude, Longitude) = (lat.Value, lon.Value);
            _cx = MapProjection.X(Longitude); _cy = MapProjection.Y(Latitude); _zoom = 13;
            _selected = true;
        }
        _map = new Drawable { BackgroundColor = Color.FromArgb(40, 45, 50), Height = 450 };
        _map.Paint += PaintMap;
        _map.MouseDown += (s, e) => { if (e.Buttons == MouseButtons.Primary) { _dragging = true; _last = e.Location; } };
        _map.MouseMove += (s, e) =>
        {
            if (!_dragging) return;
            // World width in pixels is 256 per tile times 2^zoom; at zoom 2 that is 1024, so a
            // 1024-pixel drag moves the center one full world width.
            double scale = 256d * Math.Pow(2, _zoom);
            _cx -= (e.Location.X - _last.X) / scale; _cy -= (e.Location.Y - _last.Y) / scale;
            // Only the vertical center is clamped; _cx may leave 0..1 because tiles and longitude
            // wrap horizontally.
            _cy = Math.Max(0, Math.Min(1, _cy)); _last = e.Location; _map.Invalidate();
        };
        _map.MouseUp += (s, e) => { _dragging = false; _map.Invalidate(); };
        _map.MouseDoubleClick += (s, e) =>
        {
            if (e.Buttons != MouseButtons.Primary) return;
            double scale = 256d * Math.Pow(2, _zoom);
            // Converts the click's offset from the drawable's center into normalized units;
            // Longitude wraps it and Latitude clamps it.
            Longitude = MapProjection.Longitude(_cx + (e.Location.X - _map.Width / 2d) / scale);
            Latitude = MapProjection.Latitude(_cy + (e.Location.Y - _map.Height / 2d) / scale);
            _selected = true; _lat.Value = Latitude; _lon.Value = Longitude; _use.Enabled = true; _status.Text = "Location selected · Use location to confirm"; _map.Invalidate();
        };
        // Any upward wheel delta zooms in one level, anything else zooms out.
        _map.MouseWheel += (s, e) => ChangeZoom(e.Delta.Height > 0 ? 1 : -1);
        var zoomIn = new Button { Text = "+", Width = 35 }; zoomIn.Click += (_, _) => ChangeZoom(1);
        var zoomOut = new Button { Text = "−", Width = 35 }; zoomOut.Click += (_, _) => ChangeZoom(-1);
        // ±85.051129 is the Web Mercator latitude limit, matching the clamp in MapProjection.Y.
        _lat = new NumericStepper { MinValue = -85.051129, MaxValue = 85.051129, DecimalPlaces = 5, Value = Latitude, Width = 120 };
        _lon = new NumericStepper { MinValue = -180, MaxValue = 180, DecimalPlaces = 5, Value = Longitude, Width = 120 };
        var setButton = new Button { Text = "Set coordinates" };
        // Recenters on the typed coordinates and keeps the current zoom.
        setButton.Click += (_, _) => { Latitude = _lat.Value; Longitude = _lon.Value; _cx = MapProjection.X(Longitude); _cy = MapProjection.Y(Latitude); _selected = true; _use.Enabled = true; _map.Invalidate(); };
        _status = new Label { Text = "Drag to pan · + / − to zoom · double-click to set location", TextColor = Colors.White };
        _use = new Button { Text = "Use location", Enabled = _selected };
        _use.Click += (_, _) => Close(DialogResult.Ok);
        var cancel = new Button { Text = "Cancel" }; cancel.Click += (_, _) => Close(DialogResult.Cancel); AbortButton = cancel;
        var attribution = new LinkButton { Text = "© OpenStreetMap contributors" };
        attribution.Click += (_, _) => Process.Start(new ProcessStartInfo("https://www.openstreetmap.org/copyright") { UseShellExecute = true });
        Content = new StackLayout { Padding = 12, Spacing = 8, HorizontalContentAlignment = HorizontalAlignment.Stretch, Items = { new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, Items = { zoomIn, zoomOut, _status } }, new StackLayoutItem(_map, true), attribution, new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { new Label { Text = "Lat", TextColor = Colors.White }, _lat, new Label { Text = "Lon", TextColor = Colors.White }, _lon, setButton } }, new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, Items = { new StackLayoutItem(null, true), _use, cancel } } } };
        Closed += (_, _) => { _closed = true; _cts.Cancel(); _http.Dispose(); foreach (var b in _tiles.Values) b.Dispose(); _tiles.Clear(); };
    }
    /// <summary>
    /// Keeps zoom within 1..18.
    /// </summary>
    private void ChangeZoom(int delta) { _zoom = Math.Max(1, Math.Min(18, _zoom + delta)); _map.Invalidate(); }

    private void PaintMap(object? sender, PaintEventArgs e)
    {
        // n is the number of tiles per axis; left/top give the world-pixel position of the
        // drawable's top-left corner.
        int n = 1 << _zoom; double scale = 256d * n;
        double left = _cx * scale - _map.Width / 2d, top = _cy * scale - _map.Height / 2d;
        // Visits every tile whose 256-pixel square overlaps the view; Math.Floor keeps indices
        // correct when they are negative.
        for (int ty = (int)Math.Floor(top / 256); ty <= (int)Math.Floor((top + _map.Height) / 256); ty++)
            for (int tx = (int)Math.Floor(left / 256); tx <= (int)Math.Floor((left + _map.Width) / 256); tx++)
            {
                // Rows outside the world are skipped, but columns wrap: with n=4, tx=-1 gives
                // ((-1%4)+4)%4 = 3.
                if (ty < 0 || ty >= n) continue;
                int wrapped = ((tx % n) + n) % n;
                string key = $"{_zoom}_{wrapped}_{ty}";
                // Screen position uses the unwrapped tx, so copies of the world draw side by side.
                float x = (float)(tx * 256 - left), y = (float)(ty * 256 - top);
                if (_tiles.TryGetValue(key, out var tile)) e.Graphics.DrawImage(tile, new RectangleF(x, y, 256, 256));
                else
                {
                    e.Graphics.DrawRectangle(Color.FromArgb(60, 65, 70), x, y, 256, 256);
                    // No loads start during a drag; the repaint on MouseUp requests them. Add
                    // returns false for a key already requested.
                    if (!_dragging && _pending.Add(key)) _ = LoadTile(key, _zoom, wrapped, ty);
                }
            }
        if (_selected)
        {
            double x = MapProjection.X(Longitude);
            // Moves the marker by whole world widths to the copy nearest the center: _cx=1.2,
            // x=0.3 gives Round(0.9)=1, so x=1.3.
            x += Math.Round(_cx - x);
            float px = (float)(x * scale - left), py = (float)(MapProjection.Y(Latitude) * scale - top);
            e.Graphics.FillEllipse(Colors.Red, px - 6, py - 6, 12, 12);
            e.Graphics.DrawEllipse(Colors.White, px - 7, py - 7, 14, 14);
        }
    }

    private async Task LoadTile(string key, int zoom, int x, int y)
    {
        // Records whether a slot was acquired, so finally releases only a slot it holds; a wait
        // cancelled by _cts holds none.
        bool entered = false;
        try
        {
            await _limit.WaitAsync(_cts.Token);
            entered = true;
            Directory.CreateDirectory(_cache);
            string path = Path.Combine(_cache, key + ".png");
            byte[] bytes;
            // A cached file younger than seven days is reused; otherwise the tile is downloaded
            // and the file overwritten.
            if (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromDays(7)) bytes = File.ReadAllBytes(path);
            else
            {
                using var response = await _http.GetAsync($"https://tile.openstreetmap.org/{zoom}/{x}/{y}.png", _cts.Token);
                response.EnsureSuccessStatusCode(); bytes = await response.Content.ReadAsByteArrayAsync(); File.WriteAllBytes(path, bytes);
            }
            // Checked here and again inside the callback, because the dialog can close between the
            // two.
            if (_closed) return;
            Application.Instance.Invoke(() => { if (_closed) return; using var stream = new MemoryStream(bytes); _tiles[key] = new Bitmap(stream); _map.Invalidate(); });
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_closed) Application.Instance.Invoke(() => { if (!_closed) _status.Text = "Map tile unavailable · retry later or set coordinates"; });
        }
        finally { if (entered) _limit.Release(); }
    }
}
internal static class MapProjection
{
    /// <summary>
    /// Maps longitude -180..180 linearly onto 0..1.
    /// </summary>
    public static double X(double longitude) => (longitude + 180) / 360;
    public static double Y(double latitude)
    {
        // Clamps latitude so Y stays in 0..1, with north at 0; latitude 0 gives log(tan 0 + 1/cos
        // 0) = log 1 = 0, so Y = 0.5.
        double lat = Math.Max(-85.05112878, Math.Min(85.05112878, latitude)) * Math.PI / 180;
        return (1 - Math.Log(Math.Tan(lat) + 1 / Math.Cos(lat)) / Math.PI) / 2;
    }
    /// <summary>
    /// Wraps any x into [0,1) before scaling: x=1.25 becomes 0.25, giving -90.
    /// </summary>
    public static double Longitude(double x) => (((x % 1) + 1) % 1) * 360 - 180;
    /// <summary>
    /// Inverse of Y with y clamped to 0..1: y=0.5 gives sinh(0)=0, so latitude 0.
    /// </summary>
    public static double Latitude(double y) => Math.Atan(Math.Sinh(Math.PI * (1 - 2 * Math.Max(0, Math.Min(1, y)))))
        * 180 / Math.PI;
}
