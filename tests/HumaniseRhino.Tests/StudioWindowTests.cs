using System.Reflection;
using Rhino;
using swf = System.Windows.Forms;

namespace HumaniseRhino.Tests;

/// <summary>
/// Runs the studio window on the stand-in Eto platform, on one UI thread for the whole run.
/// </summary>
internal static class Ui
{
    private static readonly Lazy<bool> Started = new(() =>
    {
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { var app = new Eto.Forms.Application(new EtoWinForms.Platform()); ready.Set(); app.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return true;
    });

    public static void Run(Action action) { _ = Started.Value; Eto.Forms.Application.Instance.Invoke(action); }

    public static T Find<T>(swf.Control root, Func<T, bool> match) where T : swf.Control =>
        root is T found && match(found) ? found : root.Controls.Cast<swf.Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
}

public class StudioWindowTests
{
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
        var before = ViewportCapture.CaptureWithSettings(320, 180, null);
        var street = ViewportCapture.CaptureNamedView("Street", 320, 180);
        Assert.Equal(new[] { "Street", "Aerial", "Courtyard" }, ViewportCapture.GetNamedViews());
        Assert.NotEqual(before, street);
        Assert.Equal(before, ViewportCapture.CaptureWithSettings(320, 180, null));
        Assert.Throws<InvalidOperationException>(() => ViewportCapture.CaptureNamedView("Gone", 320, 180));
        Assert.Equal(before, ViewportCapture.CaptureWithSettings(320, 180, RhinoDoc.ActiveDoc.Views.ActiveView));
    }
}
