// Stand-in for RhinoCommon, the API that the Rhino 3D host program gives its plug-ins. Rhino is not
// served by any package registry, so this holds only the members Humanise calls, under their
// real names: the application (WriteLine, RunScript), plug-in and command loading, and one document
// with a small massing scene, a perspective view and a few named views. Its ViewCapture draws the
// scene flat-shaded from the viewport's current camera at the size asked; it is not Rhino's display.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace Rhino
{
    /// <summary>
    /// WriteLine writes to the console in this stub, not to Rhino's command history window.
    /// </summary>
    public static class RhinoApp
    {
        internal static readonly List<Commands.Command> Commands = new List<Commands.Command>();

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>
        /// Runs the loaded command whose English name is the script, as if typed at the command
        /// line.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo) WriteLine("Command: " + script);
            var command = Commands.FirstOrDefault(c => string.Equals(c.EnglishName, script.Trim(), StringComparison.OrdinalIgnoreCase));
            if (command == null) { WriteLine("Unknown command: " + script); return false; }
            return command.Execute(RhinoDoc.ActiveDoc) == Rhino.Commands.Result.Success;
        }
    }

    public sealed class RhinoDoc
    {
        private static RhinoDoc _active;
        /// <summary>
        /// ActiveDoc is created on first use and is never null in this stub; in Rhino it can be
        /// null when no document is open.
        /// </summary>
        public static RhinoDoc ActiveDoc => _active ??= new RhinoDoc();

        public DocObjects.Tables.ViewTable Views { get; } = new DocObjects.Tables.ViewTable();
        public DocObjects.Tables.NamedViewTable NamedViews { get; } = new DocObjects.Tables.NamedViewTable();

        /// <summary>
        /// Boxes as min and max corners in metres: a podium, two towers, a low pavilion.
        /// </summary>
        internal readonly double[][] Boxes =
        {
            new double[] { -20, -12, 0, 20, 12, 6 },
            new double[] { -16, -8, 6, -2, 6, 42 },
            new double[] { 4, -6, 6, 14, 4, 28 },
            new double[] { 26, -18, 0, 36, -8, 4 },
        };
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Execute(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadPlugInResult { Success = 0, SuccessAlreadyLoaded = 1, ErrorUnknown = 2 }

    public abstract class PlugIn
    {
        private static readonly List<PlugIn> Loaded = new List<PlugIn>();

        /// <summary>
        /// Loads the assembly, creates its plug-in and registers its commands, as Rhino does.
        /// </summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            plugInId = Guid.Empty;
            Assembly assembly;
            try { assembly = Assembly.LoadFrom(path); }
            catch (Exception e) { RhinoApp.WriteLine("Could not load " + path + ": " + e.Message); return LoadPlugInResult.ErrorUnknown; }
            var types = assembly.GetExportedTypes().Where(t => !t.IsAbstract).ToList();
            var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t));
            if (plugInType == null) return LoadPlugInResult.ErrorUnknown;
            if (Loaded.Any(p => p.GetType() == plugInType)) return LoadPlugInResult.SuccessAlreadyLoaded;
            Loaded.Add((PlugIn)Activator.CreateInstance(plugInType));
            plugInId = plugInType.GUID;
            foreach (var type in types.Where(t => typeof(Commands.Command).IsAssignableFrom(t)))
                RhinoApp.Commands.Add((Commands.Command)Activator.CreateInstance(type));
            return LoadPlugInResult.Success;
        }
    }
}

namespace Rhino.DocObjects
{
    public sealed class ViewInfo
    {
        internal ViewInfo(string name, double[] location, double[] target, double lens)
        {
            Name = name; Location = location; Target = target; Lens = lens;
        }
        public string Name { get; }
        internal double[] Location { get; }
        internal double[] Target { get; }
        internal double Lens { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        public Display.RhinoView ActiveView { get; } = new Display.RhinoView();
    }

    public sealed class NamedViewTable : IEnumerable<ViewInfo>
    {
        private readonly List<ViewInfo> _views = new List<ViewInfo>
        {
            new ViewInfo("Street", new double[] { -10, -70, 1.7 }, new double[] { 0, 0, 12 }, 28),
            new ViewInfo("Aerial", new double[] { 110, -120, 120 }, new double[] { 5, 0, 5 }, 35),
            new ViewInfo("Courtyard", new double[] { 70, 55, 10 }, new double[] { 0, 0, 16 }, 28),
        };

        public int Count => _views.Count;
        public int FindByName(string name) => _views.FindIndex(v => v.Name == name);

        public bool Restore(int index, Display.RhinoViewport viewport)
        {
            if (index < 0 || index >= _views.Count) return false;
            var view = _views[index];
            viewport.SetCamera(view.Location, view.Target, view.Lens);
            return true;
        }

        public IEnumerator<ViewInfo> GetEnumerator() => _views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Display
{
    public sealed class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        /// <summary>
        /// Redraw does nothing in this stub, unlike Rhino, which redraws the view with the
        /// viewport's current camera.
        /// </summary>
        public void Redraw() { }
    }

    public sealed class RhinoViewport
    {
        private readonly Stack<(double[], double[], double)> _pushed = new Stack<(double[], double[], double)>();
        internal double[] Location = { 95, -130, 70 };
        internal double[] Target = { 0, 0, 12 };
        internal double Lens = 35;

        internal void SetCamera(double[] location, double[] target, double lens)
        {
            Location = (double[])location.Clone(); Target = (double[])target.Clone(); Lens = lens;
        }

        public void PushViewProjection() => _pushed.Push((Location, Target, Lens));

        public bool PopViewProjection()
        {
            if (_pushed.Count == 0) return false;
            (Location, Target, Lens) = _pushed.Pop();
            return true;
        }
    }

    public sealed class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>
        /// Draws the document's boxes flat-shaded with outlines, far faces first, on a sky-to-ground
        /// gradient, from the view's current camera (lens in mm on a 36 mm frame).
        /// </summary>
        public Bitmap CaptureToBitmap(RhinoView sourceView)
        {
            if (sourceView == null || Width <= 0 || Height <= 0) return null;
            var vp = sourceView.ActiveViewport;
            var forward = Norm(Sub(vp.Target, vp.Location));
            var right = Norm(Cross(forward, new double[] { 0, 0, 1 }));
            var up = Cross(right, forward);
            double focal = Width * vp.Lens / 36.0;
            double[] Camera(double[] p) { var d = Sub(p, vp.Location); return new[] { Dot(d, right), Dot(d, up), Dot(d, forward) }; }

            var faces = new List<(double depth, PointF[] points, int shade)>();
            var light = Norm(new double[] { -0.4, -0.6, 0.7 });
            void AddFace(double[][] corners, double[] normal, int tone)
            {
                var center = new double[3];
                foreach (var c in corners) for (int i = 0; i < 3; i++) center[i] += c[i] / corners.Length;
                if (Dot(normal, Sub(center, vp.Location)) >= 0) return;
                var clipped = ClipNear(corners.Select(Camera).ToList());
                if (clipped.Count < 3) return;
                var points = clipped.Select(c => new PointF((float)(Width / 2.0 + focal * c[0] / c[2]), (float)(Height / 2.0 - focal * c[1] / c[2]))).ToArray();
                double lit = 0.45 + 0.55 * Math.Max(0, Dot(normal, light));
                faces.Add((Camera(center)[2], points, (int)Math.Min(255, tone * lit)));
            }

            AddFace(new[] { new double[] { -400, -400, 0 }, new double[] { 400, -400, 0 }, new double[] { 400, 400, 0 }, new double[] { -400, 400, 0 } },
                new double[] { 0, 0, 1 }, 150);
            foreach (var b in RhinoDoc.ActiveDoc.Boxes)
            {
                double[] P(int x, int y, int z) => new[] { b[x * 3], b[1 + y * 3], b[2 + z * 3] };
                AddFace(new[] { P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1) }, new double[] { 0, 0, 1 }, 235);
                AddFace(new[] { P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1) }, new double[] { 0, -1, 0 }, 235);
                AddFace(new[] { P(0, 1, 0), P(1, 1, 0), P(1, 1, 1), P(0, 1, 1) }, new double[] { 0, 1, 0 }, 235);
                AddFace(new[] { P(0, 0, 0), P(0, 1, 0), P(0, 1, 1), P(0, 0, 1) }, new double[] { -1, 0, 0 }, 235);
                AddFace(new[] { P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1) }, new double[] { 1, 0, 0 }, 235);
            }

            var bitmap = new Bitmap(Width, Height);
            using (var g = Graphics.FromImage(bitmap))
            using (var sky = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, Width, Height),
                Color.FromArgb(200, 206, 214), Color.FromArgb(160, 165, 172), 90f))
            using (var edge = new Pen(Color.FromArgb(40, 40, 44), Math.Max(1f, Width / 700f)))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillRectangle(sky, 0, 0, Width, Height);
                foreach (var face in faces.OrderByDescending(f => f.depth))
                {
                    using (var fill = new SolidBrush(Color.FromArgb(face.shade, face.shade, Math.Min(255, face.shade + 6))))
                        g.FillPolygon(fill, face.points);
                    g.DrawPolygon(edge, face.points);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Keeps the part of a camera-space polygon in front of the near plane.
        /// </summary>
        private static List<double[]> ClipNear(List<double[]> polygon)
        {
            const double near = 0.1;
            var output = new List<double[]>();
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i]; var b = polygon[(i + 1) % polygon.Count];
                if (a[2] >= near) output.Add(a);
                if ((a[2] >= near) != (b[2] >= near))
                {
                    double t = (near - a[2]) / (b[2] - a[2]);
                    output.Add(new[] { a[0] + t * (b[0] - a[0]), a[1] + t * (b[1] - a[1]), near });
                }
            }
            return output;
        }

        private static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        private static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        private static double[] Norm(double[] a) { double l = Math.Sqrt(Dot(a, a)); return new[] { a[0] / l, a[1] / l, a[2] / l }; }
    }
}
