using System.Drawing.Imaging;
using Rhino;
using Rhino.Display;

namespace HumaniseRhino;

/// <summary>
/// Captures Rhino viewports as PNG bytes at an exact pixel size through Rhino's ViewCapture.
/// </summary>
internal static class ViewportCapture
{
    /// <summary>
    /// A null view captures the active view of the active document.
    /// </summary>
    public static byte[] CaptureWithSettings(int width, int height, RhinoView view)
    {
        view ??= RhinoDoc.ActiveDoc?.Views.ActiveView
            ?? throw new InvalidOperationException("Open a Rhino document with an active view first.");
        var capture = new ViewCapture { Width = width, Height = height };
        using var bitmap = capture.CaptureToBitmap(view)
            ?? throw new InvalidOperationException("Rhino could not capture the viewport.");
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// Names of the active document's named views; none without a document.
    /// </summary>
    public static IEnumerable<string> GetNamedViews()
    {
        var doc = RhinoDoc.ActiveDoc;
        return doc == null ? Enumerable.Empty<string>() : doc.NamedViews.Select(view => view.Name).ToList();
    }

    /// <summary>
    /// Restores the named view in the active viewport, captures it, then gives the user's own
    /// projection back.
    /// </summary>
    public static byte[] CaptureNamedView(string name, int width, int height)
    {
        var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("Open a Rhino document first.");
        var view = doc.Views.ActiveView ?? throw new InvalidOperationException("Rhino has no active view.");
        int index = doc.NamedViews.FindByName(name);
        if (index < 0) throw new InvalidOperationException("Named view '" + name + "' no longer exists.");
        var viewport = view.ActiveViewport;
        viewport.PushViewProjection();
        try
        {
            doc.NamedViews.Restore(index, viewport);
            return CaptureWithSettings(width, height, view);
        }
        finally
        {
            viewport.PopViewProjection();
            view.Redraw();
        }
    }
}
