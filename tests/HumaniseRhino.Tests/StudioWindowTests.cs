/*
 * Drives the studio window the way a user would, on one Eto application running on a background
 * STA thread. Ui marshals every step onto that thread with a blocking Invoke and reads private
 * fields and methods by reflection. A click that starts a request is followed by polling _busy
 * until it clears, then reading the status label. Modal dialogs are answered from a second thread
 * while the click that opened them is still blocked on the UI thread. Each test gets a new class
 * instance, so the constructor resets the sandbox with all three service keys before it runs.
 */
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using swf = System.Windows.Forms;

namespace HumaniseRhino.Tests;

/// <summary>
/// Runs the windows on the stand-in Eto platform, on one UI thread for the whole run. The jobs
/// that call a service reach the stand-ins of stubs/Services, which .ci/run starts.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Started once per process on first use. The event makes the caller wait until
    /// Application.Instance exists before anything is invoked on it. The thread is a background
    /// thread so it does not keep the test process alive, and it is STA as WinForms requires.
    /// </summary>
    private static readonly Lazy<bool> Started = new(() =>
    {
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { var app = new Eto.Forms.Application(new EtoWinForms.Platform()); ready.Set(); app.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return true;
    });

    /// <summary>
    /// Invoke blocks until the action has finished on the UI thread, so a step and its effects are
    /// complete when Run returns.
    /// </summary>
    public static void Run(Action action) { _ = Started.Value; Eto.Forms.Application.Instance.Invoke(action); }

    /// <summary>
    /// The local is assigned inside the UI call and read only after Run has returned.
    /// </summary>
    public static T Get<T>(Func<T> read) { T value = default; Run(() => value = read()); return value; }

    /// <summary>
    /// A pre-order depth-first search that returns the first match, or null when no control
    /// matches.
    /// </summary>
    public static T Find<T>(swf.Control root, Func<T, bool> match) where T : swf.Control =>
        root is T found && match(found) ? found : root.Controls.Cast<swf.Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);

    /// <summary>
    /// Reads a private instance field by name. A misspelt name makes GetField return null, so the
    /// call fails with a NullReferenceException.
    /// </summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    /// <summary>
    /// The native control's Tag holds the Eto handler, and that handler's Widget property gives
    /// back the Eto object.
    /// </summary>
    public static T Widget<T>(swf.Control native) => (T)native.Tag.GetType().GetProperties().First(p => p.Name == "Widget").GetValue(native.Tag);

    /// <summary>
    /// Matches on the end of the text, so a button whose text starts with extra characters is still
    /// found.
    /// </summary>
    public static swf.Button Button(swf.Control root, string text) => Find<swf.Button>(root, b => b.Text.EndsWith(text));

    /// <summary>
    /// Opens the studio window, captures the active view and lets it paint.
    /// </summary>
    public static StudioPanel Studio()
    {
        // The window is shown and its capture button is clicked in a single UI call; the pause
        // afterwards gives the window time to paint.
        var panel = Get(() => { var p = new StudioPanel(); p.Show(); Field<Eto.Forms.Button>(p, "_captureBtn").PerformClick(); return p; });
        Thread.Sleep(500);
        return panel;
    }

    public static string Status(StudioPanel panel) => Get(() => Field<Label>(panel, "_statusLabel").Text);

    /// <summary>
    /// Calls the window's private CanvasBytes, so every canvas comparison is made on those bytes.
    /// </summary>
    public static byte[] Canvas(StudioPanel panel) =>
        Get(() => (byte[])typeof(StudioPanel).GetMethod("CanvasBytes", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, null));

    /// <summary>
    /// Clicks, and waits until the request it starts is over.
    /// </summary>
    public static string Click(StudioPanel panel, Eto.Forms.Button button) { Run(button.PerformClick); return Wait(panel); }

    public static string Wait(StudioPanel panel)
    {
        // Polls _busy every 200 ms and fails the test if it is still set two minutes after the
        // start.
        for (var end = DateTime.Now.AddMinutes(2); Get(() => Field<bool>(panel, "_busy")); Thread.Sleep(200))
            Assert.True(DateTime.Now < end, "the request did not finish");
        // Lets the window settle after the request ends, before the status text is read.
        Thread.Sleep(300);
        return Status(panel);
    }

    /// <summary>
    /// kind must be Down, Move or Up, which calls Control's protected OnMouseDown, OnMouseMove or
    /// OnMouseUp with the primary button.
    /// </summary>
    public static void Mouse(Control control, string kind, PointF at) => Run(() =>
        typeof(Control).GetMethod("OnMouse" + kind, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Primary, Keys.None, at) }));

    /// <summary>
    /// For a rect at (10, 20) sized 40 by 30, this gives (30, 35).
    /// </summary>
    public static PointF Centre(RectangleF rect) => new(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);

    /// <summary>
    /// Runs click, and answers the modal window it opens from another thread, as a user would;
    /// answer acts on the window through Run.
    /// </summary>
    public static void Answer(Action click, Action<swf.Form> answer)
    {
        // The forms open before the click are recorded, so the dialog is told apart as a new,
        // visible, modal form.
        var before = Get(() => swf.Application.OpenForms.Cast<swf.Form>().ToList());
        // The dialog must be answered from another thread because Run(click) stays blocked while
        // the modal loop runs. Get can still reach the UI thread, because that loop keeps
        // processing invoked calls.
        var answered = Task.Run(() =>
        {
            for (var end = DateTime.Now.AddSeconds(40); DateTime.Now < end; Thread.Sleep(200))
                if (Get(() => swf.Application.OpenForms.Cast<swf.Form>().FirstOrDefault(f => f.Modal && f.Visible && !before.Contains(f))) is { } form)
                {
                    // If answering fails, the dialog is closed so the blocked click can return
                    // before the error is raised again.
                    try { answer(form); return; }
                    catch { Run(form.Close); throw; }
                }
            throw new TimeoutException("no window opened");
        });
        Run(click);
        // Any exception or timeout from the answering task surfaces here, wrapped in an
        // AggregateException.
        answered.Wait();
    }

    /// <summary>
    /// Answers a file dialog with a path, typed into its file name box, the upper of its two.
    /// </summary>
    public static Action<swf.Form> Choose(string path) => dialog => Run(() =>
    {
        // Keeps only controls of exactly the ComboBox type, ignoring subclasses, and takes the
        // highest one on the form.
        dialog.Controls.OfType<swf.ComboBox>().Where(c => c.GetType() == typeof(swf.ComboBox)).OrderBy(c => c.Top).First().Text = path;
        Find<swf.Button>(dialog, b => b.Text is "Save" or "Open").PerformClick();
    });

    /// <summary>
    /// Answers a message box with OK and keeps its text.
    /// </summary>
    public static Action<swf.Form> Ok(List<string> said) => box => Run(() =>
    {
        // The message box's text is taken from its private msgbox_text field.
        said.Add(Field<string>(box, "msgbox_text"));
        Button(box, "OK").PerformClick();
    });
}

public class StudioWindowTests
{
    /// <summary>
    /// A fixed folder under the temp path, shared by all tests, for the files they save and load.
    /// </summary>
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "humanise-window-tests");

    public StudioWindowTests()
    {
        Sandbox.Reset(("RunComfyToken", "rc-test"), ("FluxKey", "bfl-test"), ("OpenAIKey", "sk-test"));
        Directory.CreateDirectory(Folder);
    }

    [Fact]
    public void The_Humanise_command_opens_the_studio_window()
    {
        Ui.Run(() =>
        {
            // The plug-in is loaded from the assembly under test, so that its Humanise command
            // exists before the script runs it.
            Assert.NotEqual(Rhino.PlugIns.LoadPlugInResult.ErrorUnknown, Rhino.PlugIns.PlugIn.LoadPlugIn(typeof(StudioPanel).Assembly.Location, out _));
            Assert.True(RhinoApp.RunScript("Humanise", false));
            var studio = swf.Application.OpenForms.Cast<swf.Form>().Last();
            // The most recently opened form must have the studio window as its Eto widget.
            Assert.IsType<StudioPanel>(Ui.Widget<Window>(studio));
            studio.Close();
        });
    }

    [Fact]
    public void Capture_gives_the_chosen_ratio_size()
    {
        Ui.Run(() =>
        {
            var panel = new StudioPanel();
            panel.Show();
            var native = (swf.Form)panel.ControlObject;
            var ratio = Ui.Find<swf.ComboBox>(native, c => c.Items.Contains("16:9"));
            var capture = Ui.Find<swf.Button>(native, b => b.Text.Contains("Capture"));
            // Index 0 gives 1024×1024. Index 1 gives 1365×768, where 768 × 16 / 9 = 1365.33
            // rounded down. Index 2 gives 1024×768.
            foreach (var (index, width, height) in new[] { (0, 1024, 1024), (1, 1365, 768), (2, 1024, 768) })
            {
                ratio.SelectedIndex = index;
                capture.PerformClick();
                var bitmap = Ui.Field<Eto.Drawing.Bitmap>(panel, "_workingBitmap");
                Assert.Equal((width, height), (bitmap.Width, bitmap.Height));
            }
            panel.Close();
        });
    }

    [Fact]
    public void A_named_view_capture_leaves_the_active_view_as_it_was()
    {
        // Runs on the test thread, not through Ui. The active view is captured before and after
        // the named view, so any change it leaves behind would show up as different bytes.
        var before = ViewportCapture.CaptureWithSettings(320, 180, null);
        var street = ViewportCapture.CaptureNamedView("Street", 320, 180);
        Assert.Equal(new[] { "Street", "Aerial", "Courtyard" }, ViewportCapture.GetNamedViews());
        Assert.NotEqual(before, street);
        Assert.Equal(before, ViewportCapture.CaptureWithSettings(320, 180, null));
        // An unknown view name throws, and the active view is still unchanged afterwards.
        Assert.Throws<InvalidOperationException>(() => ViewportCapture.CaptureNamedView("Gone", 320, 180));
        // Passing the active view explicitly must give the same bytes as passing null.
        Assert.Equal(before, ViewportCapture.CaptureWithSettings(320, 180, RhinoDoc.ActiveDoc.Views.ActiveView));
    }

    [Fact]
    public void Render_replaces_the_canvas_and_Reset_and_Save_bring_back_and_keep_it()
    {
        var panel = Ui.Studio();
        var capture = Ui.Canvas(panel);
        // Selects the second render style and types notes before rendering.
        Ui.Run(() => { Ui.Field<TextArea>(panel, "_promptBox").Text = "wet pavement"; Ui.Field<DropDown>(panel, "_renderStyleDropDown").SelectedIndex = 1; });
        Assert.StartsWith("rendered", Ui.Click(panel, Ui.Field<Eto.Forms.Button>(panel, "_renderBtn")));
        var render = Ui.Canvas(panel);
        Assert.NotEqual(capture, render);

        var path = Path.Combine(Folder, "canvas.png");
        // Deleting first ensures the file checked below was written by this save. File.Delete does
        // not throw when the file is missing.
        File.Delete(path);
        Ui.Answer(Ui.Field<Eto.Forms.Button>(panel, "_saveBtn").PerformClick, Ui.Choose(path));
        // The saved file is loaded and encoded again as PNG, and the result must equal the canvas
        // bytes exactly.
        Assert.Equal(render, Ui.Get(() => { using var saved = new Bitmap(path); using var png = new MemoryStream(); saved.Save(png, ImageFormat.Png); return png.ToArray(); }));

        Ui.Run(Ui.Field<Eto.Forms.Button>(panel, "_resetBtn").PerformClick);
        // Reset restores the captured image, not the render.
        Assert.Equal(capture, Ui.Canvas(panel));
        Ui.Run(panel.Close);
    }

    [Fact]
    public void Style_Transfer_asks_for_a_reference_then_renders_with_it()
    {
        var panel = Ui.Studio();
        var render = Ui.Field<Eto.Forms.Button>(panel, "_renderBtn");
        // Selects the last render style, which this test takes to be Style Transfer.
        Ui.Run(() => { var styles = Ui.Field<DropDown>(panel, "_renderStyleDropDown"); styles.SelectedIndex = styles.Items.Count - 1; });
        // Without a reference the click only sets a status asking for one and renders nothing.
        Assert.StartsWith("upload a reference image", Ui.Click(panel, render));

        var reference = Path.Combine(Folder, "reference.png");
        using (var green = new System.Drawing.Bitmap(64, 64)) { using (var g = System.Drawing.Graphics.FromImage(green)) g.Clear(System.Drawing.Color.Green); green.Save(reference); }
        Ui.Answer(Ui.Field<Eto.Forms.Button>(panel, "_refImageBtn").PerformClick, Ui.Choose(reference));
        // The status shows only the reference's file name, not its full path.
        Assert.Equal("ref: reference.png", Ui.Status(panel));
        Assert.StartsWith("rendered", Ui.Click(panel, render));
        Ui.Run(panel.Close);
    }

    [Fact]
    public void Two_cameras_render_each_view_into_the_multi_view_window()
    {
        var panel = Ui.Studio();
        Ui.Run(() =>
        {
            // The first click opens the camera list and the second closes it. In between, only
            // Street and Aerial are ticked.
            Ui.Field<Eto.Forms.Button>(panel, "_camerasBtn").PerformClick();
            var names = Ui.Field<List<string>>(panel, "_cameraNames");
            var checks = Ui.Field<List<CheckBox>>(panel, "_cameraChecks");
            for (int i = 0; i < names.Count; i++) checks[i].Checked = names[i] is "Street" or "Aerial";
            Ui.Field<Eto.Forms.Button>(panel, "_camerasBtn").PerformClick();
        });
        Assert.Equal("rendered 2 cameras  ·  showing multi-view", Ui.Click(panel, Ui.Field<Eto.Forms.Button>(panel, "_renderBtn")));

        // Single also makes sure exactly one multi-view window opened.
        var multi = Ui.Get(() => swf.Application.OpenForms.Cast<swf.Form>().Single(f => f.Text.StartsWith("Humanise · Multi-view")));
        Assert.Equal(2, Ui.Get(() => CountImages(multi)));
        var path = Path.Combine(Folder, "aerial.png");
        File.Delete(path);
        // Each view has its own button, named after its camera, that saves that view through a
        // file dialog.
        Ui.Answer(Ui.Button(multi, "Aerial").PerformClick, Ui.Choose(path));
        Assert.True(File.Exists(path));
        Assert.NotNull(Ui.Get(() => Ui.Button(multi, "Save All")));
        Ui.Run(() => { multi.Close(); panel.Close(); });
    }

    /// <summary>
    /// Counts every control in the tree whose Eto handler is an image view.
    /// </summary>
    private static int CountImages(swf.Control root) =>
        (root.Tag?.GetType().Name == "ImageViewHandler" ? 1 : 0) + root.Controls.Cast<swf.Control>().Sum(CountImages);

    [Fact]
    public void Humanize_Form_and_Facade_replace_the_canvas_and_Six_views_wait_for_a_generated_image()
    {
        var panel = Ui.Studio();
        var render = Ui.Field<Eto.Forms.Button>(panel, "_renderBtn");
        var canvas = Ui.Field<Drawable>(panel, "_imageView");
        // Clicking the angles icon before anything has been generated starts no request.
        Ui.Mouse(canvas, "Down", Ui.Centre(Ui.Field<RectangleF>(panel, "_anglesIconRect")));
        Assert.False(Ui.Get(() => Ui.Field<bool>(panel, "_busy")));

        // The second theme turns the main button into Humanize Form.
        Ui.Run(() => Ui.Field<DropDown>(panel, "_themeDropDown").SelectedIndex = 1);
        Assert.Equal("Humanize Form", Ui.Get(() => render.Text));
        var before = Ui.Canvas(panel);
        Assert.StartsWith("Humanized", Ui.Click(panel, render));
        var form = Ui.Canvas(panel);
        Assert.NotEqual(before, form);

        // With the slider at its maximum, the same button becomes Humanize Facade and gives a
        // different image.
        Ui.Run(() => { var slider = Ui.Field<Slider>(panel, "_humanizeSlider"); slider.Value = slider.MaxValue; });
        Assert.Equal("Humanize Facade", Ui.Get(() => render.Text));
        Assert.StartsWith("Humanized", Ui.Click(panel, render));
        Assert.NotEqual(form, Ui.Canvas(panel));

        // Once an image has been generated, the angles icon starts a six-view job, whose end Wait
        // detects.
        Ui.Mouse(canvas, "Down", Ui.Centre(Ui.Field<RectangleF>(panel, "_anglesIconRect")));
        Assert.StartsWith("Six views ready", Ui.Wait(panel));
        Ui.Run(panel.Close);
    }

    [Fact]
    public void A_region_edit_changes_only_the_selected_region()
    {
        var panel = Ui.Studio();
        var canvas = Ui.Field<Drawable>(panel, "_imageView");
        var apply = Ui.Field<Eto.Forms.Button>(panel, "_renderBtn");
        Ui.Mouse(canvas, "Down", Ui.Centre(Ui.Field<RectangleF>(panel, "_editIconRect")));
        Assert.Equal("Apply edit", Ui.Get(() => apply.Text));

        // Drags are placed relative to the paint area, with a 20-pixel offset from its top-left
        // corner.
        var area = Ui.Get(() => Ui.Field<RectangleF>(panel, "_paintRect"));
        void Drag(float size)
        {
            Ui.Mouse(canvas, "Down", new PointF(area.X + 20, area.Y + 20));
            Ui.Mouse(canvas, "Move", new PointF(area.X + 20 + size, area.Y + 20 + size));
            Ui.Mouse(canvas, "Up", new PointF(area.X + 20 + size, area.Y + 20 + size));
        }
        // A 3-pixel drag is rejected as too small, and no selection is made.
        Drag(3);
        Assert.Equal("too small — drag again", Ui.Status(panel));
        Drag(area.Width / 4);
        Assert.StartsWith("Selected", Ui.Status(panel));
        // Applying an edit with an empty prompt only sets a status; no request is sent.
        Assert.Equal("Enter an edit prompt at the top", Ui.Click(panel, apply));

        var before = Ui.Canvas(panel);
        Ui.Run(() => Ui.Field<TextArea>(panel, "_promptBox").Text = "add a red awning");
        Assert.StartsWith("Edit applied", Ui.Click(panel, apply));
        using var was = new System.Drawing.Bitmap(new MemoryStream(before));
        using var now = new System.Drawing.Bitmap(new MemoryStream(Ui.Canvas(panel)));
        // This point, at 10% of the width and height, is taken to lie inside the dragged square,
        // and the corner pixel checked below to lie outside it. Only the inside point may change.
        var inside = new System.Drawing.Point((int)(was.Width * 0.1), (int)(was.Height * 0.1));
        Assert.NotEqual(was.GetPixel(inside.X, inside.Y), now.GetPixel(inside.X, inside.Y));
        Assert.Equal(was.GetPixel(was.Width - 2, was.Height - 2), now.GetPixel(was.Width - 2, was.Height - 2));

        Ui.Mouse(canvas, "Down", Ui.Centre(Ui.Field<RectangleF>(panel, "_editIconRect")));
        Drag(area.Width / 4);
        // Clearing drops the selection made by the new drag.
        Ui.Run(Ui.Field<Eto.Forms.Button>(panel, "_clearSelBtn").PerformClick);
        Assert.False(Ui.Get(() => Ui.Field<bool>(panel, "_hasSelection")));
        Ui.Run(panel.Close);
    }

    [Fact]
    public void Visual_Analysis_needs_the_context_then_shows_the_dashboard_and_keeps_the_context()
    {
        var panel = Ui.Studio();
        var analyse = Ui.Field<Eto.Forms.Button>(panel, "_renderBtn");
        // The third theme switches the button to visual analysis, which asks first for a typology
        // and then for a location.
        Ui.Run(() => Ui.Field<DropDown>(panel, "_themeDropDown").SelectedIndex = 2);
        Assert.Equal("Enter the project typology", Ui.Click(panel, analyse));
        Ui.Run(() => Ui.Field<TextBox>(panel, "_typology").Text = "Library");
        Assert.Equal("Set the project location with the location icon", Ui.Click(panel, analyse));

        Ui.Answer(Ui.Field<Eto.Forms.Button>(panel, "_locationBtn").PerformClick, map => Ui.Run(() =>
        {
            var steppers = new List<swf.NumericUpDown>();
            // Collects the number boxes in tree order; the first is taken as latitude and the
            // second as longitude.
            void Collect(swf.Control c) { if (c is swf.NumericUpDown n) steppers.Add(n); foreach (swf.Control k in c.Controls) Collect(k); }
            Collect(map);
            steppers[0].Value = 51.5074m; steppers[1].Value = -0.1278m;
            Ui.Button(map, "Set coordinates").PerformClick();
            Ui.Button(map, "Use location").PerformClick();
        }));
        Ui.Answer(Ui.Field<Eto.Forms.Button>(panel, "_peopleBtn").PerformClick, people => Ui.Run(() =>
        {
            // Picks the second entry of the list that offers Women.
            Ui.Find<swf.ComboBox>(people, c => c.Items.Contains("Women")).SelectedIndex = 1;
            Ui.Button(people, "Apply").PerformClick();
        }));
        Assert.StartsWith("Visual analysis ready", Ui.Click(panel, analyse));
        var report = Ui.Get(() => Ui.Field<AnalysisReport>(panel, "_analysisReport"));
        // The report must reflect both the typology and the people filter.
        Assert.Contains("Library", report.Summary);
        Assert.Contains("Women", report.ContextLabel);
        Assert.True(Ui.Get(() => Ui.Field<Panel>(panel, "_analysisResults").Visible));
        Ui.Run(panel.Close);

        var kept = AnalysisContext.Load();
        // The context is saved when the window closes. The coordinates are rounded to four places,
        // so the decimal-to-double conversion cannot break the equality.
        Assert.Equal((51.5074, -0.1278, "Women", "Library"), (Math.Round(kept.Latitude.Value, 4), Math.Round(kept.Longitude.Value, 4), kept.Gender, kept.Typology));
    }

    [Fact]
    public void Cancel_stops_a_running_render_and_closing_while_busy_is_refused()
    {
        var panel = Ui.Studio();
        var closed = false;
        Ui.Run(() => panel.Closed += delegate { closed = true; });
        Ui.Run(Ui.Field<Eto.Forms.Button>(panel, "_renderBtn").PerformClick);
        // Cancelling a running render leaves a status starting with Stopped.
        Ui.Run(Ui.Field<Eto.Forms.Button>(panel, "_cancelBtn").PerformClick);
        Assert.StartsWith("Stopped", Ui.Wait(panel));

        Ui.Run(Ui.Field<Eto.Forms.Button>(panel, "_renderBtn").PerformClick);
        // Closing while busy is refused, so Closed does not fire.
        Ui.Run(panel.Close);
        Assert.False(closed);
        // No Cancel was clicked, yet the render still ends with a Stopped status after the refused
        // close. Only then does a second close go through.
        Assert.StartsWith("Stopped", Ui.Wait(panel));
        Ui.Run(panel.Close);
        Assert.True(closed);
    }

    [Fact]
    public void The_window_bar_maximizes_and_restores_and_Esc_closes()
    {
        var panel = Ui.Studio();
        var closed = false;
        var native = Ui.Get(() => { panel.Closed += delegate { closed = true; }; return (swf.Form)panel.ControlObject; });
        // The square button toggles the window: the first click maximizes it, and the second
        // restores the normal 1360×850 size.
        Ui.Run(() => Ui.Button(native, "□").PerformClick());
        Assert.Equal(WindowState.Maximized, Ui.Get(() => panel.WindowState));
        Ui.Run(() => Ui.Button(native, "□").PerformClick());
        Assert.Equal((WindowState.Normal, new Size(1360, 850)), Ui.Get(() => (panel.WindowState, panel.Size)));
        // Escape is sent through Control's protected OnKeyDown, and it closes the window.
        Ui.Run(() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(panel, new object[] { new KeyEventArgs(Keys.Escape, KeyEventType.KeyDown) }));
        Assert.True(closed);
    }
}
