/*
 * Builds a borderless Rhino/Eto window that captures the viewport into a working bitmap, shows it
 * letterboxed on a Drawable, and sends it to image services according to the chosen theme: Render
 * (optionally across several named views), Form Finding (whole-canvas edits) or Human Analysis (a
 * scored visual report), plus a region edit mode driven by a drag selection. _workingBitmap is the
 * shared canvas: capture, render, edit, humanize and six-view results each replace it, and Save,
 * analysis and later requests read it back as PNG through CanvasBytes. Each long request creates
 * _cts, calls SetBusy(true), marshals progress onto the UI thread, and in a finally disposes _cts
 * and calls SetBusy(false), which recomputes every control's enabled state. Whenever the canvas or
 * the analysis context changes, InvalidateAnalysis drops the report that no longer matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace HumaniseRhino
{
    public class StudioPanel : Form
    {
        /// <summary>
        /// Loaded once in BuildAnalysisControls and edited in place by the toolbar, the location
        /// dialog and the People dialog; SaveAnalysisContext persists it, including when the window
        /// closes.
        /// </summary>
        private AnalysisContext _analysisContext;
        /// <summary>
        /// Null until RunVisualAnalysisAsync succeeds; InvalidateAnalysis resets it whenever the
        /// canvas or context changes, and OnThemeChanged shows the results panel only while it is
        /// set.
        /// </summary>
        private AnalysisReport _analysisReport;
        private Panel _analysisToolbar;
        private Panel _analysisResults;
        private Button _locationBtn;
        private Button _peopleBtn;
        private TextBox _typology;
        private Label _locationLabel;
        private Label _peopleLabel;


        // Palette — full-opacity BRAVOTIA-strip colors (alpha 255)
        private static readonly Color BgBar     = Color.FromArgb(0, 0, 0, 255);      // black window bar
        private static readonly Color BgDeep    = Color.FromArgb(0, 0, 0, 255);      // black strip background
        private static readonly Color BgInput   = Color.FromArgb(24, 24, 28, 255);
        private static readonly Color BravotiaRed    = Color.FromArgb(170, 30, 35, 255);
        private static readonly Color Accent    = Color.FromArgb(120, 160, 255, 255);
        private static readonly Color Amber     = Color.FromArgb(210, 175, 80, 255);
        private static readonly Color AmberGlow = Color.FromArgb(230, 195, 100, 255);
        private static readonly Color Red       = Color.FromArgb(200, 70, 60, 255);
        private static readonly Color Blue      = Color.FromArgb(80, 150, 230, 255);
        private static readonly Color TextPrimary = Color.FromArgb(220, 220, 225, 255);
        private static readonly Color TextDim   = Color.FromArgb(120, 120, 130, 255);
        private static readonly Color TextMuted = Color.FromArgb(80, 80, 90, 255);
        private static readonly Color BorderDim = Color.FromArgb(35, 35, 42, 255);

        // Ratio options
        private static readonly string[] RatioLabels = { "1:1", "16:9", "4:3" };
        /// <summary>
        /// RatioW and RatioH run parallel to RatioLabels by index, so 16:9 captures at 1365×768 and
        /// 4:3 at 1024×768; all three arrays need the same length and order.
        /// </summary>
        private static readonly int[] RatioW = { 1024, 1365, 1024 };
        private static readonly int[] RatioH = { 1024,  768,  768 };

        // Theme and Render Style options
        private static readonly string[] ThemeLabels = { "Render", "Form Finding", "Human Analysis" };

        // ----- State -----
        private Eto.Drawing.Bitmap _workingBitmap;
        /// <summary>
        /// PNG bytes of the last viewport capture; Reset reloads the canvas from them and the
        /// Render theme refuses to run while they are null.
        /// </summary>
        private byte[] _fullCapturePng;
        /// <summary>
        /// PNG of the current selection cut from the canvas; Apply edit is only enabled while this
        /// is non-null.
        /// </summary>
        private byte[] _croppedPng;
        private Drawable _imageView;

        // Selection rect is tracked in IMAGE coordinates (not view coords) so
        // the rect stays glued to the source pixels regardless of how the
        // image is letterboxed inside the viewport.
        private System.Threading.CancellationTokenSource _cts;
        /// <summary>
        /// _selStart and _selEnd hold the drag's anchor and moving corner in image pixels;
        /// GetSelRect normalises them so a drag in any direction yields a positive rectangle.
        /// </summary>
        private PointF _selStart;
        private PointF _selEnd;
        private bool _isDragging;
        private bool _hasSelection;
        /// <summary>
        /// While true, mouse drags on the canvas draw a selection and the main button applies a
        /// region edit instead of the theme action.
        /// </summary>
        private bool _editMode;                 // true = draw a selection box to edit
        /// <summary>
        /// Set only through SetBusy; while true, mouse input on the canvas, theme changes and new
        /// requests are ignored, and closing the window is vetoed.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Gates the Six views button and the grid icon, so six views can only be generated from a
        /// rendered, humanized or edited canvas, not from a raw capture.
        /// </summary>
        private bool _hasGeneratedImage; // True after render/humanize to enable Angles

        // Icon buttons sit on the same layer as the rendered image. The image
        // itself is still displayed at its true aspect ratio in the middle.
        private Button _editBtn;
        private Button _anglesBtn;
        private Slider _humanizeSlider;
        private Panel _humanizeBar;
        private Label _humanizeLabel;
        private Label _studioLabel;
        /// <summary>
        /// Both icon rectangles are recomputed on every paint by DrawSceneTools and hit-tested in
        /// OnMouseDown and OnMouseMove, so they are empty until the canvas has painted once.
        /// </summary>
        private RectangleF _editIconRect;
        private RectangleF _anglesIconRect;

        /// <summary>
        /// Window drag state: the offset is the cursor's screen position minus the window location
        /// at mouse-down, kept constant while dragging.
        /// </summary>
        private bool _winDragging;
        private Point _winDragOffset;


        // ----- UI Elements -----
        private RectangleF _paintRect;

        private Label _statusLabel;
        private ProgressBar _progressBar;
        private DropDown _ratioDropDown;
        private DropDown _themeDropDown;
        private DropDown _studioDropDown;
        private DropDown _renderStyleDropDown;
        private Drawable _renderStyleDisplay;
        private Panel _renderStyleBar;

        private TextArea _promptBox;
        private Button _refImageBtn;
        private Label _refImageLabel;
        private Panel _refImageBar;       // wrapper so we can show/hide it
        /// <summary>
        /// Re-encoded JPEG bytes of the chosen reference image; the Style Transfer render style is
        /// rejected while this is null or empty.
        /// </summary>
        private byte[] _referenceImageJpeg; // loaded from disk


        // Camera picker controls
        private Button _camerasBtn;
        /// <summary>
        /// _cameraNames and _cameraChecks are parallel lists indexed together; a null name stands
        /// for the displayed canvas rather than a named view.
        /// </summary>
        private List<string> _cameraNames = new List<string>();
        private List<CheckBox> _cameraChecks = new List<CheckBox>();
        private StackLayout _cameraListLayout;
        private Panel _cameraPopupContent;
        /// <summary>
        /// Non-null only while the camera popup is open; ToggleCameraPopup uses it to tell an open
        /// popup from a closed one.
        /// </summary>
        private Form _cameraPopupWin;

        private Button _captureBtn;
        private Button _clearSelBtn;
        private Button _renderBtn;
        private Button _cancelBtn;
        private Button _resetBtn;
        private Button _saveBtn;

        /// <summary>
        /// Loads the brand logo from an embedded manifest resource; when the resource is absent it
        /// returns an empty ImageView instead of throwing, so the title bar still builds.
        /// </summary>
        private static ImageView BrandImage(int width, int height)
        {
            using (var stream = typeof(StudioPanel).Assembly.GetManifestResourceStream("Humanise.BrandLogo"))
            {
                return stream == null ? new ImageView() : new ImageView {
                    Image = new Bitmap(stream),
                    Size = new Size(width, height)
                };
            }
        }

        /// <summary>
        /// Creates the Human Analysis toolbar (location, people, typology) and the hidden results
        /// panel; the constructor calls it before laying out the controls bar because that bar
        /// embeds _analysisToolbar.
        /// </summary>
        private void BuildAnalysisControls()
        {
            _analysisContext = AnalysisContext.Load();
            _locationBtn = MakeBtn("⌖", BgInput, 36);
            _locationBtn.ToolTip = "Location · double-click the map to set the project location";
            _peopleBtn = MakeBtn("♧", BgInput, 36);
            _peopleBtn.ToolTip = "People · gender and age group";
            _peopleBtn.Text = "";
            _peopleBtn.Image = PeopleIcon();
            _locationLabel = new Label { TextColor = TextPrimary, Width = 135,
                Font = new Font("Segoe UI", 8), VerticalAlignment = VerticalAlignment.Center };
            _peopleLabel = new Label { TextColor = TextPrimary, Width = 125,
                Font = new Font("Segoe UI", 8), VerticalAlignment = VerticalAlignment.Center };
            _typology = new TextBox {
                Text = _analysisContext.Typology,
                PlaceholderText = "Project typology",
                Width = 170, BackgroundColor = BgInput, TextColor = Colors.White
            };
            // Every keystroke in the typology box writes through to the context and discards any
            // existing report, since the report was computed for the old typology.
            _typology.TextChanged += delegate { _analysisContext.Typology = _typology.Text; InvalidateAnalysis(); };
            // The location dialog is seeded with the stored coordinates; only an Ok result
            // overwrites them, then the context is saved, the report discarded and the labels
            // refreshed.
            _locationBtn.Click += delegate {
                using (var dialog = new LocationDialog(_analysisContext.Latitude, _analysisContext.Longitude)) {
                    if (dialog.ShowModal(this) != DialogResult.Ok) return;
                    _analysisContext.Latitude = dialog.Latitude;
                    _analysisContext.Longitude = dialog.Longitude;
                    SaveAnalysisContext(); InvalidateAnalysis(); UpdateContextLabels();
                }
            };
            _peopleBtn.Click += delegate { ShowPeople(); };
            // Starts hidden; OnThemeChanged makes it visible only for the Human Analysis theme.
            _analysisToolbar = new Panel { Visible = false, Content = new StackLayout {
                Orientation = Orientation.Horizontal, Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { _locationBtn, _locationLabel, _peopleBtn, _peopleLabel,
                    SLbl("TYPOLOGY"), _typology }
            }};
            // Sits to the right of the canvas in the main layout; DisplayAnalysis fills it and
            // InvalidateAnalysis empties and hides it.
            _analysisResults = new Panel { Width = 440, Visible = false, BackgroundColor = Colors.Black };
            UpdateContextLabels();
        }

        // A tiny red-and-white person-and-people symbol, unmistakable at toolbar sizes.
        private static Bitmap PeopleIcon() {
            // Draws a 24×24 transparent bitmap with three outlined figures, a larger central one
            // between two smaller ones, each a circle head over a rectangle body.
            var bitmap = new Bitmap(24, 24, PixelFormat.Format32bppRgba);
            using (var g = new Graphics(bitmap)) {
                g.Clear(Colors.Transparent);
                g.DrawEllipse(Colors.White, 9, 3, 6, 6);
                g.DrawEllipse(Colors.White, 2, 6, 4, 4);
                g.DrawEllipse(Colors.White, 18, 6, 4, 4);
                g.DrawRectangle(Colors.White, 8, 12, 8, 8);
                g.DrawRectangle(Colors.White, 1, 12, 5, 6);
                g.DrawRectangle(Colors.White, 18, 12, 5, 6);
                return bitmap;
            }
        }

        /// <summary>
        /// Location shows four decimals in invariant culture, so a latitude of 12.3 and longitude
        /// of 45.6 read "12.3000, 45.6000"; without a latitude it prompts the user to set one.
        /// </summary>
        private void UpdateContextLabels()
        {
            _locationLabel.Text = _analysisContext.Latitude.HasValue
                ? string.Format(CultureInfo.InvariantCulture, "{0:F4}, {1:F4}", _analysisContext.Latitude, _analysisContext.Longitude)
                : "Set location";
            _peopleLabel.Text = _analysisContext.Gender + " · " + _analysisContext.AgeGroup;
        }

        /// <summary>
        /// Builds a modal dialog with two dropdowns preselected from the stored gender and age
        /// text, and writes back the chosen item texts only when Apply closes it.
        /// </summary>
        private void ShowPeople()
        {
            string[] genderItems = { "All genders", "Women", "Men", "Non-binary", "Unspecified" };
            string[] ageItems = { "All ages", "Children (0–12)", "Teenagers (13–17)",
                "Adults (18–64)", "Older adults (65+)", "Unspecified" };
            var gender = MakeDD(genderItems, 0, 220);
            var age = MakeDD(ageItems, 0, 220);
            // Each dropdown starts at index 0, so a stored value that matches no item leaves the
            // first entry ("All …") selected.
            for (int i = 0; i < gender.Items.Count; i++) if (gender.Items[i].Text == _analysisContext.Gender) gender.SelectedIndex = i;
            for (int i = 0; i < age.Items.Count; i++) if (age.Items[i].Text == _analysisContext.AgeGroup) age.SelectedIndex = i;
            var ok = new Button { Text = "Apply" }; var cancel = new Button { Text = "Cancel" };
            using (var dlg = new Dialog<DialogResult> { Title = "People", ClientSize = new Size(320, 245), BackgroundColor = BgInput })
            {
                ok.Click += delegate { dlg.Close(DialogResult.Ok); }; cancel.Click += delegate { dlg.Close(DialogResult.Cancel); };
                dlg.DefaultButton = ok; dlg.AbortButton = cancel;
                dlg.Content = new StackLayout { Padding = 18, Spacing = 10, Items = {
                    new Label { Text = "Gender", TextColor = Colors.White }, gender,
                    new Label { Text = "Age group", TextColor = Colors.White }, age,
                    new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, Items = { ok, cancel } }
                }};
                // Cancel or closing the dialog returns here and leaves the context unchanged.
                if (dlg.ShowModal(this) != DialogResult.Ok) return;
                // The stored values are the item display texts, which is why the preselection
                // loops above compare by text.
                _analysisContext.Gender = gender.Items[gender.SelectedIndex].Text;
                _analysisContext.AgeGroup = age.Items[age.SelectedIndex].Text;
                SaveAnalysisContext(); InvalidateAnalysis(); UpdateContextLabels();
            }
        }

        /// <summary>
        /// Copies the typology box into the context before saving so the saved file matches the
        /// visible text; a save failure only shows a status message.
        /// </summary>
        private void SaveAnalysisContext()
        {
            if (_analysisContext == null) return;
            _analysisContext.Typology = _typology.Text;
            try { _analysisContext.Save(); }
            catch { Status("Could not save analysis context on this computer", TextDim); }
        }

        /// <summary>
        /// Called whenever the canvas or context changes so an old report is never shown beside a
        /// different image.
        /// </summary>
        private void InvalidateAnalysis()
        {
            _analysisReport = null;
            if (_analysisResults != null) { _analysisResults.Visible = false; _analysisResults.Content = null; }
        }

        private void SetAnalysisBusy(bool busy)
        {
            if (_analysisToolbar != null) _analysisToolbar.Enabled = !busy;
        }

        /// <summary>
        /// Runs the Human Analysis request on the current canvas: validates typology and location,
        /// copies the context, snapshots the canvas, sends it with progress reporting, and shows
        /// the returned report in the side panel.
        /// </summary>
        private async System.Threading.Tasks.Task RunVisualAnalysisAsync()
        {
            // Does nothing while another request runs or before any capture exists.
            if (_busy || _workingBitmap == null) return;
            if (string.IsNullOrWhiteSpace(_typology.Text)) {
                Status("Enter the project typology", Red); _typology.Focus(); return; }
            if (!_analysisContext.Latitude.HasValue || !_analysisContext.Longitude.HasValue) {
                Status("Set the project location with the location icon", Red); return; }
            SaveAnalysisContext();
            // The request gets its own copy of the context with trimmed typology, so edits made in
            // the toolbar during the await cannot change what was sent.
            var contextInfo = new AnalysisContext{ Latitude=_analysisContext.Latitude, Longitude=_analysisContext.Longitude,
                Gender=_analysisContext.Gender, AgeGroup=_analysisContext.AgeGroup, Typology=_typology.Text.Trim() };
            // The snapshot is taken before ExitEdit and before going busy, so the analysis sees
            // exactly the canvas the user was looking at.
            var snapshot = CanvasBytes(); ExitEdit();
            _cts = new System.Threading.CancellationTokenSource(); SetBusy(true); _progressBar.Value = 10;
            try {
                using (var client = new AnalysisClient()) {
                    // Progress messages are pushed onto the UI thread with Invoke because the
                    // client may report from a worker thread.
                    var progress = new Progress<string>(m => Application.Instance.Invoke(() => Status(m, TextDim)));
                    var report = await client.AnalyzeAsync(snapshot, contextInfo, progress, _cts.Token);
                    // A cancel that arrives just as the call completes still ends in the cancel
                    // branch rather than displaying a result.
                    _cts.Token.ThrowIfCancellationRequested();
                    // The heading stored with the report combines typology and the location label
                    // text on one line, gender and age group on a second; the Notes tab shows it
                    // as Project context.
                    report.ContextLabel = contextInfo.Typology + " · " + _locationLabel.Text + "\n" + contextInfo.Gender + " · " + contextInfo.AgeGroup;
                    _analysisReport = report;
                    DisplayAnalysis(report); _progressBar.Value = 100;
                    Status("Visual analysis ready · image-based estimates", AmberGlow);
                }
            } catch (OperationCanceledException) { Status("Analysis stopped", TextDim); }
            catch (Exception error) { Status("Analysis failed: " + error.Message, Red); }
            finally { _cts.Dispose(); _cts = null; SetBusy(false); }
        }

        /// <summary>
        /// Shared label factory for the results panel: word-wrapped white text 360 wide, bold 12 pt
        /// for headings and 11 pt otherwise, with null shown as empty.
        /// </summary>
        private static Label AnalysisText(string text, bool heading = false)
        {
            return new Label { Text = text ?? "", Wrap = WrapMode.Word, Width = 360, TextColor = Colors.White,
                Font = new Font("Segoe UI", heading ? 12 : 11, heading ? FontStyle.Bold : FontStyle.None) };
        }

        /// <summary>
        /// Shortens text to at most length characters, cutting at the last space at or before that
        /// index and adding an ellipsis; with length 10, "open plaza with trees" becomes "open
        /// plaza…". With no space, it cuts at length exactly.
        /// </summary>
        private static string Brief(string value, int length = 170)
        {
            value = (value ?? "").Trim();
            if (value.Length <= length) return value;
            int cut = value.LastIndexOf(' ', length);
            return value.Substring(0, cut > 0 ? cut : length).TrimEnd() + "…";
        }

        /// <summary>
        /// Common black, padded, stretched stack used for every page and card of the analysis
        /// panel.
        /// </summary>
        private static StackLayout AnalysisStack()
        {
            return new StackLayout { BackgroundColor = Colors.Black, Padding = 12, Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Stretch };
        }

        /// <summary>
        /// Splits text into pages of roughly 200 characters and shows one page at a time with
        /// Previous and Next buttons and a "n / total" counter.
        /// </summary>
        private static Control ReadingCard(string title, string text)
        {
            var pages = new List<string>();
            string remaining = (text ?? "").Trim();
            // Each pass cuts at the last space at or before index 200; if there is none (or it is
            // at index 0) it hard-cuts at 200. A 450-character text with spaces becomes three
            // pages, the last holding the remainder.
            while (remaining.Length > 200) {
                int split = remaining.LastIndexOf(' ', 200);
                if (split < 1) split = 200;
                pages.Add(remaining.Substring(0, split).Trim());
                remaining = remaining.Substring(split).TrimStart();
            }
            pages.Add(remaining);
            int index = 0;
            // There is always at least one page, possibly empty, so pages[0] exists even for null
            // or blank text.
            var content = AnalysisText(pages[0]);
            var position = AnalysisText("") ; position.Width = 90;
            var previous = new Button { Text = "Previous" }; var next = new Button { Text = "Next" };
            // Refreshes text, counter and button states from the captured index; the buttons
            // disable at the ends, which keeps index within the list.
            Action update = delegate {
                content.Text = pages[index]; position.Text = (index + 1) + " / " + pages.Count;
                previous.Enabled = index > 0; next.Enabled = index + 1 < pages.Count;
            };
            previous.Click += delegate { index--; update(); }; next.Click += delegate { index++; update(); }; update();
            var layout = AnalysisStack();
            layout.Items.Add(AnalysisText(title, true)); layout.Items.Add(content);
            // The navigation row is added only when there is more than one page.
            if (pages.Count > 1) layout.Items.Add(new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8,
                Items = { previous, position, next } });
            return new Panel { BackgroundColor = Colors.Black, Content = layout };
        }

        /// <summary>
        /// Builds four switchable pages (Overview, Indicators, Measures, Notes) from the report and
        /// installs them, with a custom tab strip, in the results panel.
        /// </summary>
        private void DisplayAnalysis(AnalysisReport report)
        {
            var pages = new List<Control>();
            var overview = AnalysisStack();
            // The overall score shows one optional decimal, so 62.5 reads "62.5 / 100" and 70.0
            // reads "70 / 100"; a null score reads N/A.
            var score = AnalysisText((report.Overall?.ToString("0.#") ?? "N/A") + " / 100", true);
            score.Font = new Font("Segoe UI", 28, FontStyle.Bold); score.TextColor = AmberGlow;
            overview.Items.Add(score);
            overview.Items.Add(AnalysisText("HUMAN EXPERIENCE · VISUAL SCORE", true));
            overview.Items.Add(AnalysisText(report.Coverage + "/9 observable indicators · " + report.ViewCount + " view(s)"));
            var summary = AnalysisText(Brief(report.Summary, 140));
            summary.ToolTip = report.Summary;
            overview.Items.Add(summary);
            // Paints three grouped scores, each in a 54-pixel band: a text line at the top and a
            // 12-pixel bar 28 pixels below it.
            var chart = new Drawable { Height = 168, BackgroundColor = Colors.Black };
            chart.Paint += delegate(object sender, PaintEventArgs e) {
                string[] groups = { "Human comfort", "Community cues", "Visual quality" };
                string[][] groupIds = { new[] { "entrance", "access", "shelter" }, new[] { "greenery", "rest", "shared_space" },
                    new[] { "human_scale", "frontage", "visual_interest" } };
                using (var font = new Font("Segoe UI", 11)) {
                    for (int group = 0; group < groups.Length; group++) {
                        // Each group averages its three indicator ids through report.ScoreFor; a
                        // null value draws only the empty track.
                        var value = report.ScoreFor(groupIds[group]); float y = group * 54;
                        e.Graphics.DrawText(font, Colors.White, 0, y, groups[group] + "   " + (value?.ToString("0.#") ?? "N/A") + " / 100");
                        // The track spans the chart width less 8 pixels but never under 50; with a
                        // 400-pixel chart the track is 392 wide and a score of 62.5 fills 245
                        // pixels of it.
                        float width = Math.Max(50, chart.Width - 8);
                        e.Graphics.FillRectangle(BorderDim, 0, y + 28, width, 12);
                        if (value.HasValue) e.Graphics.FillRectangle(Colors.Red, 0, y + 28, width * (float)value.Value / 100f, 12);
                    }
                }
            };
            overview.Items.Add(chart); overview.Items.Add(AnalysisText("Image-based estimates, not site measurements."));
            pages.Add(overview);

            var indicators = AnalysisStack();
            // One dropdown entry per id in AnalysisReport.Ids, labelled from AnalysisReport.Labels
            // by the same index and showing the metric's 0–4 score; Single throws unless exactly
            // one metric has that id.
            var choose = MakeDD(AnalysisReport.Ids.Select((id,i) => AnalysisReport.Labels[i] + "   " + (report.Metrics.Single(x=>x.Id==id).Score?.ToString() ?? "N/A") + "/4").ToArray(), 0, 392);
            choose.TextColor = Colors.White;
            var indicatorBody = new Panel { BackgroundColor = Colors.Black };
            Action showIndicator = delegate {
                // SelectedIndex is floored at 0 so a cleared selection still shows the first
                // indicator.
                var metric = report.Metrics.Single(x => x.Id == AnalysisReport.Ids[Math.Max(0, choose.SelectedIndex)]);
                var body = AnalysisStack();
                body.Items.Add(AnalysisText((metric.Score?.ToString() ?? "N/A") + " / 4  ·  Confidence: " + metric.Confidence.Replace('_', ' '), true));
                body.Items.Add(ReadingCard("What is visible", metric.Evidence));
                body.Items.Add(ReadingCard("Suggested improvement", metric.Recommendation));
                indicatorBody.Content = body;
            };
            // Handlers are attached and the first page is rendered immediately, so each picker
            // starts with content.
            choose.SelectedIndexChanged += delegate { showIndicator(); }; showIndicator();
            indicators.Items.Add(choose); indicators.Items.Add(indicatorBody);
            pages.Add(indicators);

            var measures = AnalysisStack();
            var measurePicker = MakeDD(new[] { "Greenery", "Sheltered ground", "Entrances", "Seats" }, 0, 392);
            measurePicker.TextColor = Colors.White;
            var measureBody = new Panel { BackgroundColor = Colors.Black };
            Action showMeasure = delegate {
                // The picker's index is used directly into AnalysisReport.MeasureIds and
                // MeasureLabels, so the four names listed here rely on those arrays' order.
                int index = Math.Max(0, measurePicker.SelectedIndex);
                var measure = report.Measures.Single(x => x.Id == AnalysisReport.MeasureIds[index]);
                var body = AnalysisStack();
                // Measures whose id ends in "pct" get a percent sign, so a value of 42 reads
                // "42%"; others show the bare number.
                var value = AnalysisText((measure.Value?.ToString("0.#") ?? "N/A") + (measure.Value.HasValue && measure.Id.EndsWith("pct") ? "%" : ""), true);
                value.Font = new Font("Segoe UI", 28, FontStyle.Bold); value.TextColor = AmberGlow;
                body.Items.Add(value); body.Items.Add(AnalysisText(AnalysisReport.MeasureLabels[index], true));
                body.Items.Add(ReadingCard("Visual evidence", measure.Evidence));
                body.Items.Add(AnalysisText("Estimated from visible image content."));
                measureBody.Content = body;
            };
            measurePicker.SelectedIndexChanged += delegate { showMeasure(); }; showMeasure();
            measures.Items.Add(measurePicker); measures.Items.Add(measureBody);
            pages.Add(measures);

            var notes = AnalysisStack();
            var notePicker = MakeDD(new[] { "Full summary", "Limits of this view", "Scoring method", "Project context" }, 0, 392);
            notePicker.TextColor = Colors.White;
            var noteBody = new Panel { BackgroundColor = Colors.Black };
            Action showNote = delegate {
                // Entries line up with the picker items by index; the scoring note describes a
                // mean of 0–4 indicators times 25, so a mean of 2.5 gives 62.5.
                var bodies = new[] { report.Summary, report.Limitations,
                    "Scores use the mean of observable 0–4 indicators × 25. All indicators have equal weight; unknowns are excluded. 0 poor · 1 limited · 2 moderate · 3 good · 4 strong. " +
                    "These are visual design estimates, not measured wellbeing or certification.", report.ContextLabel };
                // The picker item's own text doubles as the card title.
                int index = Math.Max(0, notePicker.SelectedIndex);
                noteBody.Content = ReadingCard(notePicker.Items[index].Text, bodies[index]);
            };
            notePicker.SelectedIndexChanged += delegate { showNote(); }; showNote();
            notes.Items.Add(notePicker); notes.Items.Add(noteBody);
            pages.Add(notes);

            // Starts on the Overview page; tab clicks swap pageHost.Content between the prebuilt
            // pages without rebuilding them.
            var pageHost = new Panel { BackgroundColor = Colors.Black, Content = pages[0] };
            var tabs = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 0, BackgroundColor = Colors.Black };
            var buttons = new List<Drawable>();
            string[] titles = { "Overview", "Indicators", "Measures", "Notes" };
            // active is captured by every tab's closures, so one shared variable decides which tab
            // paints bold with the red underline.
            int active = 0;
            for (int i = 0; i < titles.Length; i++)
            {
                int index = i;
                var button = new Drawable { Width = 105, Height = 36, BackgroundColor = Colors.Black };
                button.Paint += delegate(object sender, PaintEventArgs args) {
                    args.Graphics.Clear(Colors.Black);
                    using (var font = new Font("Segoe UI", 10, active == index ? FontStyle.Bold : FontStyle.None)) {
                        args.Graphics.DrawText(font, Colors.White, 8, 8, titles[index]);
                        if (active == index) args.Graphics.FillRectangle(Colors.Red, 0, 33, button.Width, 3);
                    }
                };
                // After switching, all tabs are invalidated so the old tab loses its underline and
                // the new one gains it.
                button.MouseDown += delegate { active = index; pageHost.Content = pages[index]; foreach (var b in buttons) b.Invalidate(); };
                buttons.Add(button); tabs.Items.Add(button);
            }
            // The page host takes the remaining height beneath the tab strip, and the panel is
            // made visible once filled.
            _analysisResults.Content = new StackLayout { BackgroundColor = Colors.Black, Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = { tabs, new StackLayoutItem(pageHost, true) } };
            _analysisResults.Visible = true;
        }

        // Same path as the dedicated Six views button, using the selected Aspect Ratio.
        private async void GenerateAnglesFromIcon()
        {
            // Fire-and-forget from a mouse handler; GenerateCanvasAsync catches its own errors, so
            // nothing escapes this async void.
            await GenerateCanvasAsync(true);
        }

        /// <summary>
        /// Draws the Edit and Six views icons over the image and stores their rectangles for
        /// hit-testing.
        /// </summary>
        private void DrawSceneTools(Graphics g)
        {
            // Inside the image, in the upper-right corner. Keep the two icons clear.
            float y = _paintRect.Y + 10;
            // Two 34-pixel icons with an 8-pixel gap take 76 pixels; x sits 86 pixels left of the
            // image's right edge but never less than 8 pixels inside its left edge.
            float x = Math.Max(_paintRect.X + 8, _paintRect.Right - 68 - 8 - 10);
            // The Six views icon sits 42 pixels to the right of the Edit icon on the same row.
            _editIconRect = new RectangleF(x, y, 34, 34);
            _anglesIconRect = new RectangleF(x + 34 + 8, y, 34, 34);
            foreach (var r in new[] { _editIconRect, _anglesIconRect }) { g.FillRectangle(BgInput, r); g.DrawRectangle(BorderDim, r); }

            // Pencil icon.
            var active = _busy ? TextMuted : (_editMode ? AmberGlow : Colors.White);
            // Five lines draw the pencil; its colour is muted while busy, amber in edit mode and
            // white otherwise.
            g.DrawLine(active, x + 9, y + 24, x + 24, y + 9);
            g.DrawLine(active, x + 12, y + 27, x + 27, y + 12);
            g.DrawLine(active, x + 9, y + 24, x + 8, y + 28);
            g.DrawLine(active, x + 8, y + 28, x + 12, y + 27);
            g.DrawLine(active, x + 24, y + 9, x + 27, y + 12);

            // Grid icon, disabled until Render/Humanize has produced an image.
            var gridColor = !_busy && _hasGeneratedImage ? Colors.White : TextMuted;
            // Two rows of three small rectangles, one per generated view.
            for (int row = 0; row < 2; row++) for (int col = 0; col < 3; col++) g.DrawRectangle(gridColor, _anglesIconRect.X + 6 + col * 8, y + 9 + row * 10, 6, 7);
        }

        /// <summary>
        /// Builds the whole window: custom title bar, controls bar, canvas with side analysis panel
        /// and status bar, then applies the initial theme.
        /// </summary>
        public StudioPanel()
        {
            _paintRect = RectangleF.Empty;
            // WindowStyle.None removes the native frame, so the buttons and drag handlers below
            // replace its minimise, maximise, close and move.
            WindowStyle   = WindowStyle.None;
            Resizable     = true;
            MinimumSize   = new Size(1120, 650);
            BackgroundColor = BgDeep;
            Size          = new Size(1360, 850);

            // ----- Custom window bar -----
            var btnMin = MakeWinBtn("─");
            // Title bar buttons are plain Buttons; Maximise toggles between Maximized and Normal.
            var btnMax = MakeWinBtn("□");
            var btnClose = MakeWinBtn("✕");
            var btnSetting = MakeWinBtn("⚙");
            btnSetting.ToolTip = "API keys, prompts & custom styles";
            btnSetting.Click += (s, e) => OpenSettings();
            // This overload takes four int components; it is not the four-component constructor
            // the palette uses.
            btnClose.TextColor = Color.FromArgb(255, 110, 230);

            btnMin.Click += (s, e) => Minimize();
            btnMax.Click += (s, e) =>
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            btnClose.Click += (s, e) => Close();
            // BrandImage never returns null, so the logo slot is always added, possibly empty.
            var windowIcon = BrandImage(36, 29);
            var windowText = new Label { Text = "HUMANISE", Font = new Font("Consolas", 9, FontStyle.Bold), TextColor = TextPrimary, VerticalAlignment = VerticalAlignment.Center };
            var windowBrand = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 5, VerticalContentAlignment = VerticalAlignment.Center };
            if (windowIcon != null) windowBrand.Items.Add(windowIcon);
            windowBrand.Items.Add(windowText);
            // Only this brand panel starts a window drag, while the form-wide MouseMove and
            // MouseUp keep the drag following the cursor once the pointer leaves the panel.
            var appTitleLabel = new Panel { Content = windowBrand, ToolTip = "drag to move" };
            appTitleLabel.MouseDown += WinDragStart;
            appTitleLabel.MouseMove += WinDragMove;
            appTitleLabel.MouseUp   += WinDragEnd;
            // Mouse-move/up listeners for whole window so drag continues smoothly
            MouseMove += WinDragMove;
            // Losing focus also ends a drag, so the window does not jump on the next mouse move.
            MouseUp   += WinDragEnd;
            LostFocus += (s, e)  => _winDragging = false;

            // Ratio defaults to index 1 (16:9) and theme to index 0 (Render).
            _ratioDropDown = MakeDD(RatioLabels, 1, 60);
            _themeDropDown = MakeDD(ThemeLabels, 0, 155);

            // Kept hidden behind a label: StudioSel reads it, and RefreshStyleDropdowns refills
            // it, but OnThemeChanged never shows it.
            _studioDropDown = MakeDD(new[] { "Heatherwick" }, 0, 140);
            _studioLabel = new Label { Text = "Heatherwick", TextColor = Colors.White, 
                Font = new Font("Segoe UI", 10, FontStyle.Bold), Width = 140, VerticalAlignment = VerticalAlignment.Center };

            // Must run before the controls bar is laid out and before OnThemeChanged, both of
            // which use the analysis toolbar and results panel.
            BuildAnalysisControls();

            // The hidden dropdown holds the render style list and selection, while the Drawable
            // below paints the current choice and opens a context menu to change it.
            _renderStyleDropDown = MakeDD(StudioSettings.AllRenderStyles().ToArray(), 0, 140);
            _renderStyleDropDown.TextColor = Colors.White;
            _renderStyleDropDown.Font = new Font("Segoe UI", 10);
            // Theme changes rebuild visibility and button labels; render style changes decide
            // whether the reference image bar appears.
            _themeDropDown.SelectedIndexChanged += OnThemeChanged;
            _renderStyleDropDown.SelectedIndexChanged += OnRenderStyleChanged;

            // Paints the selected style name, a small chevron and a border, always reading the
            // hidden dropdown through RenderStyleSel.
            _renderStyleDisplay = new Drawable { Width = 160, Height = 30, BackgroundColor = BgInput };
            _renderStyleDisplay.Paint += (sender, args) => {
                args.Graphics.Clear(BgInput);
                using (var font = new Font("Segoe UI", 10)) {
                    args.Graphics.DrawText(font, Colors.White, 9, 6, RenderStyleSel());
                    float cx = _renderStyleDisplay.Width - 10;
                    args.Graphics.DrawLine(Colors.White, cx - 5, 12, cx, 17);
                    args.Graphics.DrawLine(Colors.White, cx, 17, cx + 5, 12);
                    args.Graphics.DrawRectangle(BorderDim, 0, 0, _renderStyleDisplay.Width - 1, 29);
                }
            };
            // Builds a fresh menu from the dropdown items on each click, so styles added in
            // Settings appear; ignored while busy.
            _renderStyleDisplay.MouseDown += delegate(object sender, MouseEventArgs args) {
                if (_busy) return; var menu = new ContextMenu();
                for (int i = 0; i < _renderStyleDropDown.Items.Count; i++) {
                    int selected = i; var item = new ButtonMenuItem { Text = _renderStyleDropDown.Items[i].Text };
                    // Each item captures its own index in selected, since the loop variable would
                    // otherwise be shared by every handler.
                    item.Click += delegate { _renderStyleDropDown.SelectedIndex = selected; _renderStyleDisplay.Invalidate(); };
                    menu.Items.Add(item); }
                menu.Show(_renderStyleDisplay);
            };
            // Repaints the display when the selection changes through code, such as
            // RefreshStyleDropdowns.
            _renderStyleDropDown.SelectedIndexChanged += delegate { _renderStyleDisplay.Invalidate(); };

            // Upload reference button
            _refImageBtn = new Button { Text = "ref", BackgroundColor = Color.FromArgb(70, 44, 8, 255),
                TextColor = Color.FromArgb(255, 175, 45, 255), Font = new Font("Consolas", 7, FontStyle.Bold), Height = 24, Width = 34 };
            // Shows a shortened file name after a reference is loaded; see OnUploadRef.
            _refImageLabel = new Label { Text = "none", Font = new Font("Consolas", 6),
                TextColor = Color.FromArgb(120, 90, 40, 255), VerticalAlignment = VerticalAlignment.Center };
            _refImageBtn.Click += OnUploadRef;
            // Hidden until Render theme with the Style Transfer style, through
            // UpdateRefVisibility.
            _refImageBar = new Panel { Visible = false, Content = new StackLayout {
                Orientation = Orientation.Horizontal, Spacing = 3, VerticalContentAlignment = VerticalAlignment.Center,
                Items = { _refImageBtn, _refImageLabel } } };
            // The whole render style group is shown only in the Render theme.
            _renderStyleBar = new Panel { Content = new StackLayout {
                Orientation = Orientation.Horizontal, Spacing = 4, VerticalContentAlignment = VerticalAlignment.Center,
                Items = { SLbl("RENDER"), _renderStyleDisplay, _refImageBar } } };

            // Opens a popup of checkboxes choosing which views a render covers; BuildCameraPopup
            // must run before SetBusy, which touches _cameraPopupContent.
            _camerasBtn = MakeBtn("Cameras ▾", BgInput, 92);
            _camerasBtn.TextColor = TextPrimary;
            _camerasBtn.Click += (s, e) => ToggleCameraPopup();
            BuildCameraPopup();

            // The prompt box carries render notes in the Render theme and the instruction for
            // region edits; SetBusy disables it in other themes unless edit mode is on.
            _promptBox = new TextArea { BackgroundColor = BgInput };
            _promptBox.TextColor = TextPrimary;
            _promptBox.Font = new Font("Consolas", 8);
            _promptBox.Height = 30;
            _promptBox.Wrap = true;
            _promptBox.ToolTip = "Rendering notes or a snip-edit instruction. Humanize modes use their fixed prompts.";

            // A two-position slider: 0 selects the form prompt and 1 the facade prompt in
            // GenerateCanvasAsync.
            _humanizeSlider = new Slider { MinValue = 0, MaxValue = 1, Value = 0, Width = 95 };
            _humanizeLabel = SLbl("Humanize Form");
            _humanizeSlider.ValueChanged += delegate {
                _humanizeLabel.Text = _humanizeSlider.Value == 0 ? "Humanize Form" : "Humanize Facade";
                // Outside edit mode the main button mirrors the chosen mode; in edit mode it keeps
                // "Apply edit".
                if (!_editMode) _renderBtn.Text = _humanizeLabel.Text;
            };
            // Shown only in the Form Finding theme.
            _humanizeBar = new Panel { Visible = false, Content = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6,
                Items = { SLbl("FORM"), _humanizeSlider, SLbl("FACADE"), _humanizeLabel } } };

            // The prompt box is the only stretching item, so it takes the title bar's spare width
            // between the brand and the window buttons.
            var topBar = new StackLayout
            {
                Orientation  = Orientation.Horizontal,
                Spacing      = 5,
                Padding      = new Padding(6, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = {
                    new StackLayoutItem(appTitleLabel, false),
                    new StackLayoutItem(VDiv(), false),
                    SLbl("PROMPT"),
                    new StackLayoutItem(_promptBox, true),
                    new StackLayoutItem(VDiv(), false),
                    btnSetting, btnMin, btnMax, btnClose
                }
            };
            var topPanel = new Panel { BackgroundColor = BgBar, Content = topBar };

            // The theme-specific groups sit side by side and OnThemeChanged toggles their
            // visibility; the final null item absorbs spare width.
            var controlsBar = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing     = 6,
                Padding     = new Padding(10, 6),
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = {
                    SLbl("RATIO"), _ratioDropDown,
                    new StackLayoutItem(VDiv(), false),
                    SLbl("THEME"), _themeDropDown,
                    new StackLayoutItem(VDiv(), false),
                    _studioLabel,
                    _humanizeBar,
                    _analysisToolbar,
                    new StackLayoutItem(VDiv(), false),
                    _renderStyleBar,
                    new StackLayoutItem(VDiv(), false),
                    _camerasBtn,
                    new StackLayoutItem(VDiv(), false),
                    new StackLayoutItem(null, true)
                }
            };

            // ----- Viewport -----
            _imageView = new Drawable { BackgroundColor = BgDeep };
            // The canvas paints the letterboxed image and overlays, and its mouse handlers run
            // both icon clicks and selection drags.
            _imageView.Paint += OnCanvasPaint;
            _imageView.MouseDown += OnMouseDown;
            _imageView.MouseMove += OnMouseMove;
            _imageView.MouseUp   += OnMouseUp;

            // ----- Buttons -----
            _captureBtn  = MakeBtn("📷 Capture", Accent, 120);
            // Buttons other than Capture start disabled; SetBusy later derives each one's state
            // from the canvas, capture, selection and edit mode.
            _clearSelBtn = MakeBtn("✕ Clear", BgInput,  90);
            _renderBtn   = MakeBtn("✨ Render",  Amber,  120);
            _cancelBtn   = MakeBtn("Cancel",     Red,     90);
            _resetBtn    = MakeBtn("↩ Reset",    BgInput, 90);
            _saveBtn     = MakeBtn("💾 Save",    BgInput, 90);

            // Toggles edit mode, as the pencil icon on the canvas also does.
            _editBtn = MakeBtn("✎ Edit", BgInput, 85);
            _editBtn.ToolTip = "Select a region of the displayed image, enter a prompt, then Apply edit";
            _editBtn.Enabled = false;
            _editBtn.Click += (s, e) => ToggleEdit();
            // Six views runs the same generation as the grid icon and stays disabled until a
            // generated image exists.
            _anglesBtn = MakeBtn("Six views", BgInput, 100);
            _anglesBtn.Enabled = false;
            _anglesBtn.Click += async (s, e) => await GenerateCanvasAsync(true);

            _captureBtn.TextColor  = BgDeep;
            _renderBtn.TextColor   = BgDeep;
            _clearSelBtn.TextColor = TextDim;
            _resetBtn.TextColor    = TextDim;
            _saveBtn.TextColor     = TextDim;

            _renderBtn.Enabled   = false;
            _cancelBtn.Enabled   = false;
            _resetBtn.Enabled    = false;
            _saveBtn.Enabled     = false;
            _clearSelBtn.Enabled = false;

            _captureBtn.Click  += OnCapture;
            _clearSelBtn.Click += OnClearSel;
            _renderBtn.Click   += OnRender;
            // Cancel only signals the token; the running request's own catch block reports the
            // stop and its finally clears busy state.
            _cancelBtn.Click   += (s, e) => { _cts?.Cancel(); Status("cancelling...", Red); };
            _resetBtn.Click    += OnReset;
            _saveBtn.Click     += OnSave;

            // ----- Status bar -----
            _statusLabel = new Label
            {
                Text      = "capture to begin",
                Font      = new Font("Consolas", 7),
                TextColor = TextDim,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Progress runs 0–100; requests set rough milestones rather than measured fractions.
            _progressBar = new ProgressBar { MinValue = 0, MaxValue = 100, Value = 0, Width = 160 };

            var statusBar = new Panel
            {
                BackgroundColor = BgBar,
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing     = 5,
                    Padding     = new Padding(10, 6),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = {
                        _captureBtn, _clearSelBtn,
                        new StackLayoutItem(VDiv(), false),
                        _renderBtn, _cancelBtn,
                        new StackLayoutItem(VDiv(), false),
                        _resetBtn, _saveBtn,
                        new StackLayoutItem(VDiv(), false),
                        _statusLabel,
                        new StackLayoutItem(null, true),
                        _progressBar
                    }
                }
            };

            // Vertical layout: accent line, title bar, controls bar, divider, canvas row
            // (stretched) with the analysis panel at its right, divider, status bar.
            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing     = 0,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = {
                    new Panel{BackgroundColor=BravotiaRed, Height=2},
                    topPanel,
                    controlsBar,
                    new Panel{ BackgroundColor = BorderDim, Height = 1 },
                    new StackLayoutItem(new StackLayout {
                        Orientation = Orientation.Horizontal, Spacing = 0,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        Items = {
                            new StackLayoutItem(new Panel{BackgroundColor=BgDeep, Content=_imageView}, true),
                            _analysisResults
                        }
                    }, true),
                    new Panel{ BackgroundColor = BorderDim, Height = 1 },
                    statusBar
                }
            };

            // Escape closes the window, passing through the same Closing check as the close
            // button.
            KeyDown += (s, e) => { if (e.Key == Keys.Escape) Close(); };
            // While a request is running, the close is vetoed and the request cancelled, so the
            // user has to close again after it stops; otherwise the analysis context is saved.
            Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
                if (_busy) { e.Cancel = true; _cts?.Cancel(); Status("Stopping request; close again when it stops.", TextDim); return; }
                SaveAnalysisContext();
            };
            // Applies the initial theme, which sets all visibility, button text and enablement for
            // the first display.
            OnThemeChanged(null, null);
        }

        // ---- Custom window drag ----

        private void WinDragStart(object sender, MouseEventArgs e)
        {
            // Only the primary button starts a window drag.
            if (e.Buttons != MouseButtons.Primary) return;
            _winDragging = true;
            var mouse = System.Windows.Forms.Cursor.Position;
            // Reads the cursor position in screen coordinates through WinForms and records it
            // relative to the window's top-left corner.
            _winDragOffset = new Point(mouse.X - Location.X, mouse.Y - Location.Y);
        }

        /// <summary>
        /// Moves the window so the cursor keeps the offset recorded at mouse-down.
        /// </summary>
        private void WinDragMove(object sender, MouseEventArgs e)
        {
            if (!_winDragging) return;
            // leave the button state honest even if mouse-up fires outside the window
            if ((System.Windows.Forms.Control.MouseButtons & System.Windows.Forms.MouseButtons.Left) == 0) {
                // If the left button is no longer held, the mouse-up was missed, so the drag ends
                // instead of moving the window.
                _winDragging = false; return;
            }
            var mouse = System.Windows.Forms.Cursor.Position;
            // With an offset of (40, 10) and the cursor at (500, 300), the window moves to (460,
            // 290).
            Location = new Eto.Drawing.Point(mouse.X - _winDragOffset.X, mouse.Y - _winDragOffset.Y);
        }

        private void WinDragEnd(object sender, MouseEventArgs e)
        {
            // Clears the drag flag on any mouse-up from the brand panel or the form.
            _winDragging = false;
        }

        // ---- Camera picker ----

        private void BuildCameraPopup()
        {
            _cameraListLayout = new StackLayout { Orientation = Orientation.Vertical, Spacing = 2, Padding = new Padding(8, 6) };
            // Fills the list before the popup frame is built; the refresh button rebuilds the list
            // later to pick up new named views.
            RefreshCameraList();

            var refreshBtn = new Button { Text = "↺ refresh", BackgroundColor = BgInput, TextColor = TextDim,
                Font = new Font("Consolas", 6, FontStyle.Bold), Height = 20, Width = 70 };
            refreshBtn.Click += (s, e) => { RefreshCameraList(); };

            // The camera list scrolls inside a fixed 220×150 area.
            var scroll = new Scrollable { Content = _cameraListLayout, BackgroundColor = BgDeep,
                Width = 220, Height = 150, Border = BorderType.None };

            // This content panel is reused by every popup window that ToggleCameraPopup creates.
            _cameraPopupContent = new Panel { BackgroundColor = BgInput,
                Content = new StackLayout { Orientation = Orientation.Vertical, Spacing = 4, Padding = new Padding(6, 6),
                    Items = { new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center,
                        Items = { new Label { Text = "RENDER CAMERAS", Font = new Font("Consolas", 6, FontStyle.Bold), TextColor = TextMuted },
                            new StackLayoutItem(null, true),
                            refreshBtn } },
                        scroll }
                }
            };
        }

        /// <summary>
        /// Rebuilds the camera rows from the current named views while keeping the ticks: the
        /// displayed-image row first, then one row per named view.
        /// </summary>
        private void RefreshCameraList()
        {
            var active = new HashSet<string>();
            // Checked names are remembered, with the displayed-image row (null name) stored under
            // a sentinel key because a HashSet entry needs a non-null name here.
            for (int i = 0; i < _cameraChecks.Count; i++) if (_cameraChecks[i].Checked == true) active.Add(_cameraNames[i] ?? "__active__");
            _cameraChecks.Clear(); _cameraNames.Clear(); _cameraListLayout.Items.Clear();
            // The displayed-image row is ticked when it was ticked before or when nothing was
            // ticked, which also covers the first build.
            AddCameraRow(null, "Displayed image", active.Count == 0 || active.Contains("__active__"));
            // A named view keeps its tick only if a view with the same name still exists.
            foreach (var name in ViewportCapture.GetNamedViews()) AddCameraRow(name, name, active.Contains(name));
            UpdateCameraBtn();
        }

        /// <summary>
        /// Adds one checkbox row and records its name and checkbox at the same index in the
        /// parallel lists.
        /// </summary>
        private void AddCameraRow(string camName, string display, bool isChecked)
        {
            var cb = new CheckBox { Checked = isChecked, ThreeState = false };
            cb.CheckedChanged += (s, e) => UpdateCameraBtn();

            var lbl = new Label { Text = display, Font = new Font("Consolas", 7), TextColor = TextPrimary,
                VerticalAlignment = VerticalAlignment.Center };

            // Clicking the label toggles the checkbox, treating an indeterminate state as
            // unchecked.
            lbl.MouseDown += (s, e) => { cb.Checked = !(cb.Checked == true); };

            var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, VerticalContentAlignment = VerticalAlignment.Center,
                Items = { cb, lbl } };

            _cameraChecks.Add(cb);
            _cameraNames.Add(camName);
            _cameraListLayout.Items.Add(new StackLayoutItem(row, HorizontalAlignment.Left));
        }

        /// <summary>
        /// Button text reflects the selection: no ticks gives "Cameras ▾", one tick shows that name
        /// truncated to 14 characters, more shows the count.
        /// </summary>
        private void UpdateCameraBtn()
        {
            var checkedCams = Enumerable.Range(0, _cameraChecks.Count)
                .Where(i => _cameraChecks[i].Checked == true)
                .Select(i => _cameraNames[i] ?? "Displayed image")
                .ToList();

            if (checkedCams.Count == 0)
                _camerasBtn.Text = "Cameras ▾";
            else if (checkedCams.Count == 1)
                _camerasBtn.Text = Trunc(checkedCams[0], 14) + " ▾";
            else
                _camerasBtn.Text = checkedCams.Count + " Cameras ▾";
        }

        private static string Trunc(string s, int max)
        {
            if (s.Length <= max) return s;
            // Keeps max−1 characters and adds an ellipsis, so a 20-character name with max 14
            // becomes 13 characters plus "…".
            return s.Substring(0, max - 1) + "…";
        }

        private void SelectDisplayedImageSource()
        {
            // Leaves only the displayed-image row ticked, so after a result replaces the canvas
            // the next render uses that result rather than the named views.
            for (int i = 0; i < _cameraChecks.Count; i++) _cameraChecks[i].Checked = _cameraNames[i] == null;
        }

        /// <summary>
        /// Returns the ticked camera names in list order, with null for the displayed canvas.
        /// </summary>
        private List<string> SelectedCameras() =>
            Enumerable.Range(0, _cameraChecks.Count)
                .Where(i => _cameraChecks[i].Checked == true)
                .Select(i => _cameraNames[i])
                .ToList();

        /// <summary>
        /// Toggles the camera popup: an open popup is closed, otherwise a borderless topmost window
        /// opens just below and left of the cursor.
        /// </summary>
        private void ToggleCameraPopup()
        {
            // if open, close it
            if (_cameraPopupWin != null) { _cameraPopupWin.Close(); _cameraPopupWin = null; return; }

            // create a native popup window next to the cursor
            var mouse = System.Windows.Forms.Cursor.Position;
            // Placed 100 pixels left of and 10 pixels below the cursor in screen coordinates.
            _cameraPopupWin = new Form
            {
                WindowStyle     = WindowStyle.None,
                Topmost         = true,
                Resizable       = false,
                BackgroundColor = BgInput,
                Location        = new Point(mouse.X - 100, mouse.Y + 10),
                Size            = new Size(240, 200),
                Content         = _cameraPopupContent
            };

            // Losing focus closes the popup and clears the field, so the next button press opens a
            // new one.
            _cameraPopupWin.LostFocus += (s, e) => { _cameraPopupWin?.Close(); _cameraPopupWin = null; };
            _cameraPopupWin.Show();
        }

        /// <summary>
        /// Switches the visible controls to the chosen theme, ends edit mode and recomputes
        /// enablement and the status hint.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            bool isRender = (ThemeSel() == "Render");
            // The studio dropdown is refilled for the new theme but kept hidden; the static label
            // stands in for it in the Render theme.
            RefreshStyleDropdowns(); _studioDropDown.Visible = false;
            _studioLabel.Visible = isRender;
            
            // Only show render style and cameras in Render mode
            _renderStyleBar.Visible = isRender;
            _camerasBtn.Visible = isRender;
            
            _humanizeBar.Visible = ThemeSel() == "Form Finding";
            _analysisToolbar.Visible = ThemeSel() == "Human Analysis";
            // Results stay visible across theme switches only when a current report exists.
            _analysisResults.Visible = ThemeSel() == "Human Analysis" && _analysisReport != null;
            UpdateRefVisibility();
            // ExitEdit resets the main button text for the theme and SetBusy(false) reapplies
            // theme rules such as prompt box enablement.
            ExitEdit(); SetBusy(false);
            Status(ThemeSel() == "Human Analysis" ? "Set location, audience and typology · Visual Analysis" : isRender ? "Render the displayed image" : "Humanize the full canvas · choose Form or Facade", TextDim);
        }

        private void OnRenderStyleChanged(object sender, EventArgs e)
        {
            UpdateRefVisibility();
        }

        /// <summary>
        /// The reference bar appears only for Render with the Style Transfer style; the null check
        /// allows calls before the bar is built.
        /// </summary>
        private void UpdateRefVisibility()
        {
            bool isStyleTransfer = ThemeSel() == "Render" && RenderStyleSel() == "Style Transfer";
            if (_refImageBar != null) _refImageBar.Visible = isStyleTransfer;
        }

        /// <summary>
        /// Both selectors clamp the index into the label arrays, so a cleared selection (−1) reads
        /// as the first label.
        /// </summary>
        private string RatioSel() => RatioLabels[Math.Max(0, Math.Min(_ratioDropDown.SelectedIndex, RatioLabels.Length - 1))];
        private string ThemeSel() => ThemeLabels[Math.Max(0, Math.Min(_themeDropDown.SelectedIndex, ThemeLabels.Length - 1))];

        /// <summary>
        /// Falls back to the fixed studio name when nothing valid is selected.
        /// </summary>
        private string StudioSel()
        {
            if (_studioDropDown.SelectedIndex < 0 || _studioDropDown.SelectedIndex >= _studioDropDown.Items.Count)
                return "Heatherwick";
            return _studioDropDown.Items[_studioDropDown.SelectedIndex].Text;
        }

        private string RenderStyleSel()
        {
            // Falls back to "Morning" when nothing valid is selected.
            if (_renderStyleDropDown.SelectedIndex < 0 || _renderStyleDropDown.SelectedIndex >= _renderStyleDropDown.Items.Count)
                return "Morning";
            return _renderStyleDropDown.Items[_renderStyleDropDown.SelectedIndex].Text;
        }

        // ----- Capture -----

        private void OnCapture(object sender, EventArgs e)
        {
            // Captures the viewport at the chosen ratio's pixel size and makes it both the saved
            // original and the working canvas, resetting all selection, edit and analysis state.
            try
            {
                // The index is clamped into RatioW, so 16:9 captures 1365×768.
                int idx = Math.Max(0, Math.Min(_ratioDropDown.SelectedIndex, RatioW.Length - 1));
                int w = RatioW[idx], h = RatioH[idx];
                Status("capturing " + w + "×" + h + "...", Amber);

                // The PNG is kept so Reset can return to this capture later.
                _fullCapturePng = ViewportCapture.CaptureWithSettings(w, h, null);

                using (var ms = new System.IO.MemoryStream(_fullCapturePng))
                {
                    // The previous canvas bitmap is disposed before being replaced.
                    _workingBitmap?.Dispose();
                    _workingBitmap = new Eto.Drawing.Bitmap(ms);
                    _hasSelection  = false;
                    _isDragging    = false;
                    _croppedPng    = null;
                    // A new capture starts from a raw viewport image, so the report is discarded
                    // and six views stay locked.
                    InvalidateAnalysis();
                    _hasGeneratedImage = false;
                    ExitEdit();

                    _imageView.Invalidate();
                    _resetBtn.Enabled = true;
                    _saveBtn.Enabled  = true;
                    // SetBusy(false) recomputes button states now that a canvas and capture exist.
                    SetBusy(false);

                    Status("Captured · choose Render or Humanize, or use ✎ Edit", Accent);
                }
            }
            catch (Exception ex)
            {
                Status("capture error: " + ex.Message, Red);
                RhinoApp.WriteLine("[BRAVOTIAStudio] " + ex.ToString());
            }
        }

        // ----- Canvas painting -----

        private void RefreshDisplay()
        {
            // Requests a repaint of the canvas; the paint handler recomputes layout and overlays.
            _imageView.Invalidate();
        }

        /// <summary>
        /// Fills the background, draws the image letterboxed at its true aspect ratio, then the
        /// selection overlay and icons.
        /// </summary>
        private void OnCanvasPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            // Background
            g.FillRectangle(BgDeep, new RectangleF(0, 0, _imageView.Width, _imageView.Height));
            // Without a canvas, the paint rect is cleared so ViewToImage and the mouse handlers
            // treat clicks as outside the image.
            if (_workingBitmap == null) { _paintRect = RectangleF.Empty; return; }

            // Compute pixel rect for drawing
            float vw = Math.Max(1, _imageView.Width), vh = Math.Max(1, _imageView.Height);
            // The scale is the smaller of the two axis ratios so the whole image fits; an 800×600
            // view and a 1365×768 image give scale 0.586, a 800×450 image area and py 75.
            float iw = _workingBitmap.Width, ih = _workingBitmap.Height;
            float scale = Math.Min(vw / iw, vh / ih);
            float dw = iw * scale, dh = ih * scale;
            // The leftover space is split evenly to centre the image.
            float px  = (vw - dw) / 2f;
            float py  = (vh - dh) / 2f;
            _paintRect = new RectangleF(px, py, dw, dh);

            g.ImageInterpolation = ImageInterpolation.High;
            g.DrawImage(_workingBitmap, _paintRect);

            // Selection overlay
            if (!_isDragging && !_hasSelection) { DrawSceneTools(g); return; }
            // Without an active or finished selection only the icons are drawn; otherwise the
            // selection is mapped from image pixels back to view coordinates.
            var sel = GetSelRect(); // image coordinates

            // A zero-size selection, as right after mouse-down, draws no overlay and no icons.
            if (sel.Width <= 0 || sel.Height <= 0) return;

            // Map selection from image coords to view coords
            float sx = px + sel.X * scale;
            // Image-to-view mapping is offset plus coordinate times scale, the inverse of
            // ViewToImage.
            float sy = py + sel.Y * scale;
            float sw = sel.Width * scale;
            float sh = sel.Height * scale;

            // Dim outside
            var dim = new Color(0f, 0f, 0f, 0.47f);
            // Four rectangles shade the image above, below, left and right of the selection,
            // leaving it at full brightness.
            g.FillRectangle(dim, px, py, dw, sy - py);
            g.FillRectangle(dim, px, sy + sh, dw, py + dh - (sy + sh));
            g.FillRectangle(dim, px, sy, sx - px, sh);
            g.FillRectangle(dim, sx + sw, sy, px + dw - (sx + sw), sh);

            // Selection rect
            var selColor = BravotiaRed;
            g.DrawRectangle(selColor, sx, sy, sw, sh);

            // Corner handles
            float hs = 8f;
            // Square handles centred on each of the four corners.
            foreach (var (hx, hy) in new[] { (sx, sy), (sx + sw, sy), (sx, sy + sh), (sx + sw, sy + sh) })
                g.FillRectangle(selColor, hx - hs/2, hy - hs/2, hs, hs);

            // The size label shows the selection in source pixels, not screen pixels.
            string sizeLabel = "" + (int)sel.Width + " × " + (int)sel.Height + " px";
            using (var font = new Font("Consolas", 10, FontStyle.Bold))
                g.DrawText(font, AmberGlow, sx + 6, sy + 4, sizeLabel);

            // Icons are drawn last so they stay on top of the overlay.
            DrawSceneTools(g);
        }

        // Composite the live edit response into only the selected source-pixel
        // rectangle, then repaint immediately.
        private void CompositeIntoSelection(byte[] pngBytes)
        {
            // Nothing happens without a canvas or a result.
            if (_workingBitmap == null || pngBytes == null) return;
            try
            {
                // Rebuilds the integer selection from the stored image-space corners, matching the
                // area CropAndStore cut out.
                var r = new Eto.Drawing.Rectangle(
                    (int)Math.Min(_selStart.X, _selEnd.X),
                    (int)Math.Min(_selStart.Y, _selEnd.Y),
                    (int)Math.Abs(_selEnd.X - _selStart.X),
                    (int)Math.Abs(_selEnd.Y - _selStart.Y));
                // The Eto canvas is round-tripped through PNG into a System.Drawing bitmap so GDI+
                // can draw into it.
                using (var selBmp = new System.Drawing.Bitmap(new System.IO.MemoryStream(pngBytes)))
                using (var srcStream = new System.IO.MemoryStream())
                {
                    // PNG keeps every pixel of the canvas during the round trip.
                    _workingBitmap.Save(srcStream, Eto.Drawing.ImageFormat.Png);
                    srcStream.Position = 0;
                    using (var srcBmp = new System.Drawing.Bitmap(srcStream))
                    using (var g    = System.Drawing.Graphics.FromImage(srcBmp))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        int cx  = Math.Max(0, r.X);
                        int cy  = Math.Max(0, r.Y);
                        // The target rectangle is clamped to the bitmap bounds.
                        int cw  = Math.Min(r.Width,  srcBmp.Width  - cx);
                        int ch  = Math.Min(r.Height, srcBmp.Height - cy);
                        // The clip keeps drawing inside the selected rectangle.
                        g.SetClip(new System.Drawing.Rectangle(cx, cy, cw, ch));
                        // The edit result is scaled into the clamped selection rectangle whatever
                        // its own size, so a result returned at a different resolution still fills
                        // exactly that region.
                        g.DrawImage(selBmp, new System.Drawing.Rectangle(cx, cy, cw, ch));
                        g.Dispose();
                        using (var outStream = new System.IO.MemoryStream())
                        {
                            srcBmp.Save(outStream, System.Drawing.Imaging.ImageFormat.Png);
                            outStream.Position = 0;
                            // The composited bitmap is converted back to Eto and replaces the
                            // canvas.
                            var newBmp = new Eto.Drawing.Bitmap(outStream);
                            _workingBitmap?.Dispose();
                            _workingBitmap = newBmp;
                            _imageView.Invalidate();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are rethrown with a fixed message, which ApplyEditAsync turns into an
                // "Edit failed" status.
                throw new Exception("Could not composite the edited region.", ex);
            }
        }

        // ----- Mouse drag for selection -----

        // Convert a point in the Drawable's coordinate space to a point
        // in source-image pixel coordinates.
        private PointF ViewToImage(PointF p)
        {
            // Without a canvas or a painted area, the point is returned unchanged.
            if (_workingBitmap == null || _paintRect.Width <= 0 || _paintRect.Height <= 0)
                return p;
            // One scale serves both axes because OnCanvasPaint preserves the aspect ratio.
            float scale = _paintRect.Width / _workingBitmap.Width;
            float x = (p.X - _paintRect.X) / scale;
            float y = (p.Y - _paintRect.Y) / scale;
            // Results are clamped to the image, so a drag past an edge stops the selection at that
            // edge.
            return new PointF(
                Math.Max(0, Math.Min(_workingBitmap.Width,  x)),
                Math.Max(0, Math.Min(_workingBitmap.Height, y)));
        }

        /// <summary>
        /// Checks icon clicks first, then, only in edit mode, starts a selection at the pressed
        /// image pixel.
        /// </summary>
        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            if (_busy) return;
            if (_workingBitmap != null && e.Buttons == Eto.Forms.MouseButtons.Primary) {
                // Icon clicks work outside edit mode too; they need a canvas and the primary
                // button.
                if (_editIconRect.Contains(e.Location)) { ToggleEdit(); return; }
                // The grid icon only responds once a generated image exists.
                if (_anglesIconRect.Contains(e.Location) && _hasGeneratedImage) { GenerateAnglesFromIcon(); return; }
            }
            if (!_editMode) return;
            if (_workingBitmap == null || e.Buttons != Eto.Forms.MouseButtons.Primary) return;
            // Presses in the letterbox margins are ignored rather than starting a selection at a
            // clamped edge.
            if (e.Location.X < _paintRect.X || e.Location.Y < _paintRect.Y ||
                e.Location.X > _paintRect.Right || e.Location.Y > _paintRect.Bottom) return;

            // Starting a drag drops the previous crop so Apply edit cannot use a stale region.
            _croppedPng = null;
            _selStart = ViewToImage(e.Location);
            _selEnd   = _selStart;
            _isDragging = true;
            _hasSelection = false;
            RefreshDisplay();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Updates the tooltip on every move depending on which icon is under the cursor.
            _imageView.ToolTip = _editIconRect.Contains(e.Location) ? "Edit a region of this image" : _anglesIconRect.Contains(e.Location) ? "Generate six views using the selected ratio" : null;
            // Outside a drag nothing else changes.
            if (!_isDragging) return;
            _selEnd = ViewToImage(e.Location);
            RefreshDisplay();
        }

        /// <summary>
        /// Ends the drag and either accepts the selection by cropping it, or rejects it as too
        /// small.
        /// </summary>
        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;
            _selEnd = ViewToImage(e.Location);
            _isDragging = false;

            var sel = GetSelRect();
            int w = (int)sel.Width, h = (int)sel.Height;

            // Selections under 8 pixels wide or tall in source pixels are rejected, as a click
            // without a drag would give.
            if (w < 8 || h < 8)
            {
                _hasSelection = false;
                _croppedPng   = null;
                Status("too small — drag again", Red);
                _renderBtn.Enabled   = false;
                _clearSelBtn.Enabled = false;
            }
            else
            {
                _hasSelection = true;
                // Crops the canvas to the integer selection; the render button is enabled only if
                // the crop succeeded.
                CropAndStore(new Eto.Drawing.Rectangle((int)sel.X, (int)sel.Y, w, h));
                Status("Selected " + w + "×" + h + " px · enter prompt, then Apply edit", AmberGlow);
                _renderBtn.Enabled   = _croppedPng != null;
                _clearSelBtn.Enabled = true;
            }
            RefreshDisplay();
        }

        /// <summary>Selection rect in source-image pixel coordinates.</summary>
        private RectangleF GetSelRect()
        {
            // The normalised rectangle spans the two corners in image pixels, whichever way the
            // drag went.
            return new RectangleF(
                Math.Min(_selStart.X, _selEnd.X),
                Math.Min(_selStart.Y, _selEnd.Y),
                Math.Abs(_selEnd.X - _selStart.X),
                Math.Abs(_selEnd.Y - _selStart.Y));
        }

        /// <summary>
        /// Cuts the given rectangle out of the current canvas and stores it as PNG in _croppedPng;
        /// on any failure it logs to the Rhino command line and leaves _croppedPng unchanged.
        /// </summary>
        private void CropAndStore(Eto.Drawing.Rectangle r)
        {
            if (_workingBitmap == null || r.Width <= 0 || r.Height <= 0) return;
            try
            {
                // The crop is taken from the current canvas, which may already be a render or
                // edit, not from the original capture.
                using (var src = new System.Drawing.Bitmap(new System.IO.MemoryStream(CanvasBytes())))
                {
                    int cx = Math.Max(0, r.X);
                    int cy = Math.Max(0, r.Y);
                    // The width and height are clamped so the clone stays inside the source
                    // bitmap.
                    int cw = Math.Min(r.Width,  src.Width  - cx);
                    int ch = Math.Min(r.Height, src.Height - cy);
                    // A rectangle lying entirely outside the image leaves no crop.
                    if (cw <= 0 || ch <= 0) return;

                    // Clone with the source pixel format copies the region into a new bitmap.
                    using (var cropped = src.Clone(
                        new System.Drawing.Rectangle(cx, cy, cw, ch), src.PixelFormat))
                    using (var ms = new System.IO.MemoryStream())
                    {
                        cropped.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        _croppedPng = ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[BRAVOTIAStudio] Crop: " + ex.Message);
            }
        }

        // ----- Clear selection / Reset -----

        private void OnClearSel(object sender, EventArgs e)
        {
            // Clears the selection but stays in edit mode.
            _hasSelection = false;
            _isDragging   = false;
            _croppedPng   = null;
            // The render button is re-enabled only outside edit mode and only when a capture
            // exists.
            _renderBtn.Enabled   = !_editMode && _fullCapturePng != null;
            _clearSelBtn.Enabled = false;
            RefreshDisplay();
            Status("selection cleared", TextDim);
        }

        private void OnReset(object sender, EventArgs e)
        {
            // Reset needs a capture to return to.
            if (_fullCapturePng == null) return;
            using (var ms = new System.IO.MemoryStream(_fullCapturePng))
            {
                _workingBitmap?.Dispose();
                // Reloads the original capture into the canvas and clears selection, edit mode,
                // analysis and the six-view lock.
                _workingBitmap = new Eto.Drawing.Bitmap(ms);
                _hasSelection  = false;
                _isDragging    = false;
                _croppedPng    = null;
                InvalidateAnalysis();
                _hasGeneratedImage = false;
                ExitEdit();
                _clearSelBtn.Enabled = false;
                SetBusy(false);
                _imageView.Invalidate();
                Status("reset to original capture", TextDim);
            }
        }

        // ----- Render -----

        private async void OnRender(object sender, EventArgs e)
        {
            // Dispatches the main button: edit mode applies a region edit, Human Analysis runs the
            // analysis, Form Finding humanizes the canvas, and Render renders one or several
            // views.
            if (_busy) return;
            // Edit mode takes priority over any theme.
            if (_editMode) { await ApplyEditAsync(); return; }
            if (ThemeSel() == "Human Analysis") { await RunVisualAnalysisAsync(); return; }
            string theme = ThemeSel();
            string studio = StudioSel();

            // Form Finding edits the whole canvas with the slider's prompt.
            if (theme == "Form Finding")
            {
                await GenerateCanvasAsync(false);
                return;
            }

            // The Render theme requires an original capture even though the single-view path sends
            // the current canvas.
            if (_fullCapturePng == null) { Status("capture first", Red); return; }

            string renderStyle = RenderStyleSel();

            // Style Transfer needs a reference image.
            if (renderStyle == "Style Transfer" && (_referenceImageJpeg == null || _referenceImageJpeg.Length == 0)) {
                // Style Transfer stops here until a reference image is loaded.
                Status("upload a reference image for style transfer", Eto.Drawing.Color.FromArgb(255, 180, 50, 255));
                return;
            }

            // Multi-view mode is used when more than one row is ticked or a single named view is
            // ticked; no ticks, or only the displayed image, renders the canvas once.
            var cams = SelectedCameras();
            bool useMulti = cams.Count > 1 || (cams.Count == 1 && cams[0] != null);

            // The token is created before going busy, so Cancel and the Closing handler can signal
            // it straight away.
            _cts = new System.Threading.CancellationTokenSource();
            SetBusy(true);
            _progressBar.Value = 5;

            // The outer try exists only for the finally, which clears busy state and disposes the
            // token whether the inner block succeeds, is cancelled or fails.
            try
            {
                try
                {
                // Values are read on the UI thread before the first await so later UI changes do
                // not affect this request.
                string prompt   = _promptBox.Text ?? "";
                var refImg = _referenceImageJpeg;
                // The ratio index is clamped as in OnCapture, so named views are captured at the
                // same size as the original.
                int ri  = Math.Max(0, Math.Min(_ratioDropDown.SelectedIndex, RatioW.Length-1));
                int capW = RatioW[ri], capH = RatioH[ri];

                // Custom styles travel by value, not by name.
                string renderPromptOverride = null;
                // A custom style sends its stored prompt as an override and sets forceCustom; an
                // edited built-in style sends its edited prompt; an untouched built-in style sends
                // no override.
                bool forceCustom = false;
                if (StudioSettings.IsCustomRenderStyle(renderStyle))
                    StudioSettings.CustomRenderStyles().TryGetValue(renderStyle, out renderPromptOverride);
                else if (StudioSettings.IsRenderPromptEdited(renderStyle))
                    renderPromptOverride = StudioSettings.GetRenderPrompt(renderStyle);

                if (StudioSettings.IsCustomRenderStyle(renderStyle)) forceCustom = true;

                // An edited studio prompt is appended after the default studio prompt rather than
                // replacing it.
                string studioPromptOverride =
                    StudioSettings.IsStudioPromptEdited("Heatherwick")
                        ? DefaultPrompts.HeatherwickRenderPrompt + "\nAdditional studio preferences, subject to the render preservation rules above: " + StudioSettings.GetStudioPrompt("Heatherwick")
                        : DefaultPrompts.HeatherwickRenderPrompt;

                // Names outside the built-in lists fall back to defaults; a custom style reaches
                // the client as "Morning" plus its prompt override and forceCustom.
                var renderStyleFinal = StudioSettings.RenderStyles.Contains(renderStyle)
                        ? renderStyle : "Morning";
                var studioFinal = StudioSettings.Studios.Contains(studio)
                        ? studio : "Heatherwick";

                // Capture the displayed image on the UI thread before handing work
                // to the service client, then keep all network I/O off the Rhino/Eto
                // thread. This remains safe if the user edits the prompt box while
                // a render is outstanding.
                byte[] displayedSnapshot = CanvasBytes();
                // The ratio label, not the pixel size, is sent to the render client.
                string selectedRatio = RatioSel();

                using (var client = new StudioClient())
                {
                    if (!useMulti)
                    {
                        Status("rendering " + studio + " · " + renderStyle + "...", Amber);
                        // Each progress message moves the bar by 7 from 5, capped at 90: the first
                        // message gives 12, the twelfth gives 89, and later ones hold at 90.
                        int step = 0;
                        var progress = new Progress<string>(msg => {
                            Application.Instance.Invoke(() => {
                                Status(msg.ToLower(), TextDim);
                                if (_progressBar.Value < 90) _progressBar.Value = Math.Min(90, 5 + (++step) * 7);
                            });
                        });
                        var img = CanvasBytes();
                        // The render runs on a thread-pool thread through Task.Run; the same token
                        // cancels both the task start and the client call.
                        var result = await Task.Run(() => client.RenderAsync(img, progress, _cts.Token,
                            studioFinal, renderStyleFinal, refImg, prompt, renderPromptOverride, studioPromptOverride,
                            forceCustom, selectedRatio),
                            _cts.Token);
                        // The result replaces the canvas inside Invoke, then the camera selection
                        // resets to the displayed image so the next render starts from this
                        // result.
                        Application.Instance.Invoke(() => {
                            using (var ms = new System.IO.MemoryStream(result))
                            { _workingBitmap?.Dispose(); _workingBitmap = new Eto.Drawing.Bitmap(ms); InvalidateAnalysis(); _hasGeneratedImage = true; SelectDisplayedImageSource(); _imageView.Invalidate(); _progressBar.Value = 100;
                              Status("rendered  ·  save or capture another view", AmberGlow); }
                        });
                    }
                    else
                    {
                        // Multi-camera
                        var outputs = new System.Collections.Generic.List<(string name, byte[] png)>();
                        // Views render one after another with the same client and settings; each
                        // result replaces the canvas as it arrives, so the last one stays
                        // displayed.
                        int total = cams.Count, doneN = 0;
                        foreach (var camName in cams)
                        {
                            // Cancellation is checked between views, so a cancel stops the loop
                            // before the next capture.
                            _cts.Token.ThrowIfCancellationRequested();
                            string label = camName ?? "Displayed image";
                            Application.Instance.Invoke(() => Status("capturing " + label + "...", Amber));
                            // The displayed-image row sends the snapshot taken before the loop;
                            // named views are captured live at the capture ratio's size.
                            var cap = camName == null ? displayedSnapshot : ViewportCapture.CaptureNamedView(camName, capW, capH);
                            // Each view starts at its share of 90: with three views the bases are
                            // 0, 30 and 60, and progress messages set the bar to base plus 5.
                            int baseP = (int)((double)doneN / total * 90);
                            var progress = new Progress<string>(msg => {
                                Application.Instance.Invoke(() => {
                                    Status("[" + (doneN + 1) + "/" + total + "] " + label + ": " + msg.ToLower(), TextDim);
                                    if (_progressBar.Value < 90) _progressBar.Value = Math.Min(90, baseP + 5);
                                });
                            });
                            // Same render call as the single-view path, applied to this view's
                            // capture.
                            var r = await Task.Run(() => client.RenderAsync(cap, progress, _cts.Token,
                                studioFinal, renderStyleFinal, refImg, prompt, renderPromptOverride, studioPromptOverride,
                                forceCustom, selectedRatio),
                                _cts.Token);
                            outputs.Add((label, r));
                            doneN++;
                            Application.Instance.Invoke(() => {
                                using (var ms = new System.IO.MemoryStream(r))
                                { _workingBitmap?.Dispose(); _workingBitmap = new Eto.Drawing.Bitmap(ms); InvalidateAnalysis(); _hasGeneratedImage = true; SelectDisplayedImageSource(); _imageView.Invalidate(); }
                            });
                        }

                        // The batch window opens only when more than one view was rendered; a
                        // single named view just replaces the canvas.
                        Application.Instance.Invoke(() => {
                            _progressBar.Value = 100;
                            Status("rendered " + outputs.Count + " cameras  ·  showing multi-view", AmberGlow);
                            if (outputs.Count > 1) ShowBatchResults(outputs, studio + " · " + renderStyle);
                        });
                    }
                }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation resets the bar and warns that a request already sent may still
                    // be charged.
                    Application.Instance.Invoke(() => { Status("Stopped · an already-running request may still be billed", TextDim); _progressBar.Value = 0; });
                }
                catch (Exception ex)
                {
                    // Other failures reset the bar, show the message and write the full exception
                    // to the Rhino command line.
                    Application.Instance.Invoke(() => { Status("error: " + ex.Message, Red); _progressBar.Value = 0; });
                    RhinoApp.WriteLine("[BRAVOTIAStudio] " + ex);
                }
            }
            finally
            {
                // SetBusy runs through Invoke because this continuation may not be on the UI
                // thread.
                Application.Instance.Invoke(() => SetBusy(false));
                _cts?.Dispose(); _cts = null;
            }
        }

        // ----- Batch results window -----

        private void ShowBatchResults(System.Collections.Generic.List<(string name, byte[] png)> outputs,
            string subtitle)
        {
            // 2 per row in a proper 2-column table.
            var tableBox = new Eto.Forms.DynamicLayout { Padding = new Padding(6), Spacing = new Size(6, 6) };
            // Lays results out two per row; an odd count leaves the last row with a single cell.
            int batchPerRow = 2;
            for (int i = 0; i < outputs.Count; i += batchPerRow)
            {
                var rowItems = new System.Collections.Generic.List<Control>();
                // The inner loop stops at the end of the list, so the final row can be short.
                for (int j = 0; j < batchPerRow && (i + j) < outputs.Count; j++)
                {
                    var item = outputs[i + j];
                    Eto.Drawing.Bitmap bmp;
                    // Each thumbnail decodes its own bitmap from the PNG bytes.
                    using (var ms = new System.IO.MemoryStream(item.png))
                        bmp = new Eto.Drawing.Bitmap(ms);
                    var thumb = new Eto.Forms.ImageView
                    {
                        Image = bmp,
                        Size  = new Eto.Drawing.Size(360, 240),
                    };
                    // Copies to locals so each save button writes its own image and name.
                    var capturedPng = item.png;
                    var camName     = item.name;
                    var saveBtn = new Eto.Forms.Button
                    {
                        Text  = "💾 " + item.name,
                        BackgroundColor = BgInput,
                        TextColor       = Amber,
                        Font            = new Eto.Drawing.Font("Consolas", 7, Eto.Drawing.FontStyle.Bold),
                        Height          = 22,
                    };
                    // Saves one result; the default file name replaces spaces with underscores, so
                    // "Displayed image" suggests render_Displayed_image.png.
                    saveBtn.Click += (s, e) => {
                        var dlg    = new Eto.Forms.SaveFileDialog { FileName = "render_" + camName.Replace(" ", "_") };
                        dlg.Filters.Add(new Eto.Forms.FileFilter("PNG", new[] { ".png" }));
                        if (dlg.ShowDialog(this) == Eto.Forms.DialogResult.Ok)
                            try { System.IO.File.WriteAllBytes(dlg.FileName, capturedPng); }
                            catch (Exception ex) { Eto.Forms.MessageBox.Show(saveBtn, "Not saved: " + ex.Message, "Humanise", Eto.Forms.MessageBoxType.Warning); }
                    };
                    rowItems.Add(new Eto.Forms.StackLayout {
                        Orientation = Eto.Forms.Orientation.Vertical,
                        Spacing     = 3,
                        Items       = { thumb, saveBtn }
                    });
                }
                // AddRow places each row's stacks side by side in the table.
                tableBox.AddRow(rowItems.ToArray());
            }

            // Save-all button
            var saveAllBtn = new Eto.Forms.Button
            {
                Text  = "💾 Save All",
                BackgroundColor = Amber,
                TextColor       = BgDeep,
                Font            = new Eto.Drawing.Font("Consolas", 8, Eto.Drawing.FontStyle.Bold),
                Height          = 26,
            };
            // Writes every result into one chosen folder as render_<name>.png, with spaces
            // replaced by underscores.
            saveAllBtn.Click += (s, e) => {
                var dlg = new Eto.Forms.SelectFolderDialog { Title = "Save all renders" };
                if (dlg.ShowDialog(this) != Eto.Forms.DialogResult.Ok) return;
                var failed = new List<string>();
                foreach (var item in outputs)
                {
                    // File names come only from the view names, so two results with the same name
                    // would write to the same path.
                    var path = System.IO.Path.Combine(dlg.Directory,
                        "render_" + item.name.Replace(" ", "_") + ".png");
                    // A failed write doesn't stop the others; the failures are listed after.
                    try { System.IO.File.WriteAllBytes(path, item.png); }
                    catch (Exception ex) { failed.Add(path + ": " + ex.Message); }
                }
                if (failed.Count > 0)
                    Eto.Forms.MessageBox.Show(saveAllBtn, "Not saved:\n" + string.Join("\n", failed), "Humanise", Eto.Forms.MessageBoxType.Warning);
            };

            // A non-modal window owned by the studio window, so it stays open while work
            // continues.
            var batchWindow = new Eto.Forms.Form
            {
                Title           = "Humanise · Multi-view · " + subtitle,
                BackgroundColor = BgDeep,
                Size            = new Eto.Drawing.Size(770, 640),
            };

            batchWindow.Content = new Eto.Forms.StackLayout
            {
                Orientation = Eto.Forms.Orientation.Vertical,
                Spacing     = 6,
                Padding     = new Padding(8),
                HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Center,
                Items = {
                    new Eto.Forms.Label {
                        Text      = subtitle,
                        Font      = new Eto.Drawing.Font("Consolas", 10, Eto.Drawing.FontStyle.Bold),
                        TextColor = BravotiaRed,
                    },
                    new Eto.Forms.StackLayoutItem(tableBox, true),
                    saveAllBtn
                }
            };
            batchWindow.Owner = this;
            batchWindow.Show();
        }

        /// <summary>
        /// Encodes the current canvas as PNG; every request and crop gets its input from here.
        /// </summary>
        private byte[] CanvasBytes()
        {
            // Calling it without a canvas throws, which callers guard against or report.
            if (_workingBitmap == null) throw new InvalidOperationException("Capture an image first.");
            using (var ms = new System.IO.MemoryStream()) { _workingBitmap.Save(ms, Eto.Drawing.ImageFormat.Png); return ms.ToArray(); }
        }

        /// <summary>
        /// Leaves edit mode, drops any selection and crop, and restores the main button's label for
        /// the current theme and slider.
        /// </summary>
        private void ExitEdit()
        {
            _editMode = false; _isDragging = false; _hasSelection = false; _croppedPng = null;
            _editBtn.Text = "✎ Edit";
            // Human Analysis shows "Visual Analysis", Render shows "✨ Render", Form Finding shows
            // the slider's humanize mode.
            _renderBtn.Text = ThemeSel() == "Human Analysis" ? "Visual Analysis" : ThemeSel() == "Render" ? "✨ Render" : (_humanizeSlider.Value == 0 ? "Humanize Form" : "Humanize Facade");
            RefreshDisplay();
        }

        /// <summary>
        /// Turns edit mode on or off; ignored while busy or without a canvas.
        /// </summary>
        private void ToggleEdit()
        {
            if (_busy || _workingBitmap == null) return;
            if (_editMode) { ExitEdit(); }
            else
            {
                _editMode = true; _hasSelection = false; _croppedPng = null;
                _editBtn.Text = "✕ Edit";
                _renderBtn.Text = "Apply edit";
                Status("Drag a region on this image · enter an edit prompt · Apply edit", Amber);
            }
            // Recomputes enablement, which disables the main button until a selection has been
            // cropped.
            SetBusy(false);
        }

        /// <summary>
        /// Sends the cropped selection with the prompt to the edit client and composites the
        /// returned image back into the same rectangle.
        /// </summary>
        private async Task ApplyEditAsync()
        {
            // Requires a finished selection with a stored crop.
            if (_busy || !_hasSelection || _croppedPng == null) return;
            string prompt = _promptBox.Text;
            if (string.IsNullOrWhiteSpace(prompt)) { Status("Enter an edit prompt at the top", Red); return; }
            // The crop is copied to a local so clearing _croppedPng later cannot affect the
            // request.
            byte[] crop = _croppedPng;
            _cts = new System.Threading.CancellationTokenSource();
            SetBusy(true); _progressBar.Value = 5;
            try
            {
                using (var client = new FluxClient())
                {
                    var progress = new Progress<string>(msg => Application.Instance.Invoke(() => Status(msg, TextDim)));
                    // While busy, OnMouseDown ignores clicks, so the selection cannot change
                    // before the result is composited.
                    byte[] result = await client.EditAsync(crop, prompt, progress, _cts.Token);
                    _cts.Token.ThrowIfCancellationRequested();
                    // Compositing must happen before ExitEdit because it reads the selection
                    // corners, and ExitEdit clears the selection state.
                    CompositeIntoSelection(result);
                    // A successful edit unlocks six views and resets the camera selection to the
                    // displayed canvas.
                    InvalidateAnalysis(); _hasGeneratedImage = true; SelectDisplayedImageSource(); ExitEdit(); _progressBar.Value = 100;
                    Status("Edit applied · outside the selected region is unchanged", AmberGlow);
                }
            }
            catch (OperationCanceledException) { Status("Stopped waiting; the BFL job may still complete and be billed", TextDim); }
            catch (Exception ex) { Status("Edit failed: " + ex.Message, Red); }
            finally { _cts.Dispose(); _cts = null; SetBusy(false); }
        }

        /// <summary>
        /// Sends the whole canvas with a fixed prompt: the six-view grid prompt when angles is
        /// true, otherwise the form or facade prompt picked by the slider.
        /// </summary>
        private async Task GenerateCanvasAsync(bool angles)
        {
            // The six-view path also requires a generated image, matching the button and icon
            // gating.
            if (_busy || _workingBitmap == null || (angles && !_hasGeneratedImage)) return;
            // Snapshot and ratio are read before ExitEdit and going busy, so the request reflects
            // the canvas as shown.
            byte[] snapshot = CanvasBytes();
            string ratio = RatioSel();
            const string anglesPrompt = "generate a grid of six different views of this architecture building varies between extreme close ups, entrance, side camera pov, drone view of the building, elevation and wide angle camera for the same building without any text";
            const string skinPrompt = "replace only the building skin facade treatment with style to Heatherwick facade skin and keep the image 3d viewport style as it is";
            const string formPrompt = "replace only the building facade style to Heatherwick forms and keep the image 3d viewport style as it is";
            // Slider value 0 picks the form prompt and 1 picks the facade prompt.
            string prompt = angles ? anglesPrompt : (_humanizeSlider.Value == 0 ? formPrompt : skinPrompt);
            ExitEdit();
            _cts = new System.Threading.CancellationTokenSource();
            SetBusy(true); _progressBar.Value = 5;
            try
            {
                using (var client = new StudioClient())
                {
                    var progress = new Progress<string>(msg => Application.Instance.Invoke(() => Status(msg, TextDim)));
                    // The selected ratio label is passed so the result follows the chosen aspect
                    // ratio.
                    byte[] result = await client.EditAsync(snapshot, prompt, progress, _cts.Token, ratio, null);
                    _cts.Token.ThrowIfCancellationRequested();
                    // The result replaces the whole canvas, unlocks six views and resets the
                    // camera selection.
                    using (var stream = new System.IO.MemoryStream(result)) { var bitmap = new Bitmap(stream); _workingBitmap?.Dispose(); _workingBitmap = bitmap; InvalidateAnalysis(); _hasGeneratedImage = true; SelectDisplayedImageSource(); RefreshDisplay(); }
                    _progressBar.Value = 100;
                    Status(angles ? "Six views ready · Save to export the grid" : "Humanized · edit, save, or generate six views", AmberGlow);
                }
            }
            catch (OperationCanceledException) { Status("Stopped · an already-running request may still be billed", TextDim); }
            catch (Exception ex) { Status("Generation failed: " + ex.Message, Red); }
            finally { _cts.Dispose(); _cts = null; SetBusy(false); }
        }

        // ----- Save Canvas PNG -----

        private void OnSave(object sender, EventArgs e)
        {
            // The dialog suggests the name "humanise" with a PNG filter.
            var dlg = new Eto.Forms.SaveFileDialog
            { Title = "Save Canvas", FileName = "humanise" };
            dlg.Filters.Add(new Eto.Forms.FileFilter("PNG Image", new[] { ".png" }));
            if (dlg.ShowDialog(this) != Eto.Forms.DialogResult.Ok) return;
            try
            {
                // Writes the canvas as PNG; the Save button is only enabled by SetBusy while a
                // canvas exists.
                _workingBitmap.Save(dlg.FileName, Eto.Drawing.ImageFormat.Png);
                Status("saved  →  " + dlg.FileName, Blue);
            }
            catch (Exception ex) { Status("save error: " + ex.Message, Red); }
        }

        // ----- Upload reference image -----

        private void OnUploadRef(object sender, EventArgs e)
        {
            // Accepts common image formats and re-encodes the chosen file for the Style Transfer
            // reference.
            var dlg = new Eto.Forms.OpenFileDialog();
            dlg.Filters.Add(new Eto.Forms.FileFilter("Images", new[] { ".png", ".jpg", ".jpeg", ".bmp", ".tiff" }));
            if (dlg.ShowDialog(this) != Eto.Forms.DialogResult.Ok) return;
            try
            {
                // Re-encode as JPEG to keep upload size down
                using (var src = new System.Drawing.Bitmap(dlg.FileName))
                using (var ms = new System.IO.MemoryStream())
                {
                    // Every format is re-encoded as JPEG, so the stored bytes are always JPEG.
                    src.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    _referenceImageJpeg = ms.ToArray();
                }
                var name = System.IO.Path.GetFileName(dlg.FileName);
                // Names longer than 8 characters show as their first 6 plus "..", so
                // "facade_ref.png" becomes "facade..".
                _refImageLabel.Text = name.Length > 8 ? name.Substring(0,6) + ".." : name;
                _refImageLabel.TextColor = Color.FromArgb(255, 175, 45, 255);
                Status("ref: " + name, Color.FromArgb(255, 175, 45, 255));
            }
            catch (Exception ex) { Status("ref error: " + ex.Message, Red); }
        }

        // ----- UI helpers -----

        private void Status(string msg, Color c) { _statusLabel.Text = msg; _statusLabel.TextColor = c; }

        /// <summary>
        /// Central enablement rule: sets _busy and derives every control's enabled state from it
        /// together with canvas, capture, selection, edit mode and theme.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            SetAnalysisBusy(busy);
            _ratioDropDown.Enabled =
            _studioDropDown.Enabled =
            _themeDropDown.Enabled =
            _renderStyleDropDown.Enabled =
            _humanizeSlider.Enabled =
            _camerasBtn.Enabled = !busy;

            // The prompt box is editable only in edit mode or the Render theme, since other themes
            // use fixed prompts or the analysis context.
            _promptBox.Enabled     = !busy && (_editMode || ThemeSel() == "Render");
            _refImageBtn.Enabled   = !busy;
            _cameraPopupContent.Enabled = !busy;

            _captureBtn.Enabled    = !busy;
            // Edit needs a canvas and six views need a generated image.
            _editBtn.Enabled = !busy && _workingBitmap != null;
            _anglesBtn.Enabled = !busy && _hasGeneratedImage;
            _clearSelBtn.Enabled   = !busy && _hasSelection;
            // The main button is widened for Human Analysis.
            _renderBtn.Width       = ThemeSel() == "Human Analysis" ? 155 : 135;
            // In edit mode the main button needs a crop; otherwise it needs a canvas.
            _renderBtn.Enabled     = !busy && (_editMode ? _croppedPng != null : _workingBitmap != null);
            _imageView.Invalidate();
            _cancelBtn.Enabled     = busy;
            // Reset needs an original capture to return to.
            _resetBtn.Enabled      = !busy && _fullCapturePng != null;
            _saveBtn.Enabled       = !busy && _workingBitmap != null;
        }

        /// <summary>
        /// Small muted section label used for the toolbar captions.
        /// </summary>
        private static Label SLbl(string t) => new Label
        { Text = t, Font = new Font("Consolas",6,FontStyle.Bold), TextColor = TextMuted, VerticalAlignment = VerticalAlignment.Center };

        /// <summary>
        /// One-pixel vertical divider between toolbar groups.
        /// </summary>
        private static Panel VDiv() => new Panel { BackgroundColor = BorderDim, Width = 1, Height = 26 };

        /// <summary>
        /// Creates a dark dropdown with the given items, selecting index sel clamped to the last
        /// item.
        /// </summary>
        private static DropDown MakeDD(string[] items, int sel, int w)
        {
            var dd = new DropDown { BackgroundColor = BgInput };
            dd.TextColor = TextPrimary;
            dd.Width = w;
            foreach (var i in items) dd.Items.Add(i);
            // An empty item array gives SelectedIndex −1.
            dd.SelectedIndex = Math.Min(sel, items.Length - 1);
            return dd;
        }

        /// <summary>
        /// Standard bold 28-pixel-high action button with the given fill colour and width.
        /// </summary>
        private static Button MakeBtn(string text, Color bg, int w)
        {
            return new Button { Text = text, BackgroundColor = bg, TextColor = TextPrimary,
                Font = new Font("Consolas", 8, FontStyle.Bold), Width = w, Height = 28 };
        }

        /// <summary>
        /// Compact button for the custom title bar.
        /// </summary>
        private static Button MakeWinBtn(string text)
        {
            return new Button { Text = text, BackgroundColor = BgBar,
                TextColor = Color.FromArgb(180, 180, 190, 255), Font = new Font("Consolas", 9, FontStyle.Bold), Width = 28, Height = 24 };
        }

        /// <summary>
        /// Opens the settings dialog modally, not while busy, then refills the dropdowns so new or
        /// renamed styles appear.
        /// </summary>
        private void OpenSettings()
        {
            if (_busy) return;
            new SettingsDialog { Owner = this }.ShowModal(this);
            RefreshStyleDropdowns();
        }

        /// <summary>
        /// Refills the studio and render style dropdowns while keeping the current selections by
        /// text, falling back to the first item when a selection no longer exists.
        /// </summary>
        private void RefreshStyleDropdowns()
        {
            // Studio dropdown
            string curStudio = StudioSel();
            // The current studio is read before clearing, since clearing the items loses the
            // selection.
            _studioDropDown.Items.Clear();
            // The Render theme offers a single fixed studio; other themes list the form studios
            // from settings.
            var studios = ThemeSel() == "Render"
                ? new System.Collections.Generic.List<string> { "Heatherwick" }
                : StudioSettings.AllFormStudios();
            foreach (var s in studios) _studioDropDown.Items.Add(s);
            int si = -1;
            // Matching is by exact item text; the first match wins.
            for (int i = 0; i < _studioDropDown.Items.Count; i++) if (_studioDropDown.Items[i].Text == curStudio) { si = i; break; }
            _studioDropDown.SelectedIndex = si >= 0 ? si : 0;

            // Render style dropdown
            string curStyle = RenderStyleSel();
            // Clearing triggers the render style display's repaint through SelectedIndexChanged,
            // and setting the index below triggers it again with the final choice.
            _renderStyleDropDown.Items.Clear();
            foreach (var s in StudioSettings.AllRenderStyles()) _renderStyleDropDown.Items.Add(s);
            int ri = -1;
            for (int i = 0; i < _renderStyleDropDown.Items.Count; i++) if (_renderStyleDropDown.Items[i].Text == curStyle) { ri = i; break; }
            // Falls back to the first render style when the previous one was removed.
            _renderStyleDropDown.SelectedIndex = ri >= 0 ? ri : 0;
        }
    }
}
