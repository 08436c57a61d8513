// Part of the stand-in Eto platform (see Platform.cs): bitmaps, graphics, fonts, pens and brushes
// over System.Drawing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto;
using Eto.Drawing;
using sd = System.Drawing;

namespace EtoWinForms
{
    public class BitmapHandler : WidgetHandler<sd.Bitmap, Bitmap>, Bitmap.IHandler
    {
        /// <summary>
        /// The pixels are copied, so the stream may be closed once the bitmap exists.
        /// </summary>
        public void Create(Stream stream) { using (var decoded = new sd.Bitmap(stream)) Control = new sd.Bitmap(decoded); }
        public void Create(string fileName) { using (var stream = File.OpenRead(fileName)) Create(stream); }
        /// <summary>
        /// The requested pixel format is ignored and every bitmap is 32-bit ARGB, whereas Eto's
        /// WinForms platform creates the format asked for.
        /// </summary>
        public void Create(int width, int height, PixelFormat pixelFormat) => Control = new sd.Bitmap(width, height, sd.Imaging.PixelFormat.Format32bppArgb);
        public void Create(int width, int height, Graphics graphics) => Create(width, height, PixelFormat.Format32bppRgba);
        /// <summary>
        /// The interpolation argument is ignored when scaling here, unlike Eto, which applies it.
        /// </summary>
        public void Create(Image image, int width, int height, ImageInterpolation interpolation) => Control = new sd.Bitmap(image.ToSD(), width, height);
        private static sd.Imaging.ImageFormat Format(ImageFormat format) => format switch
        {
            ImageFormat.Jpeg => sd.Imaging.ImageFormat.Jpeg,
            ImageFormat.Bitmap => sd.Imaging.ImageFormat.Bmp,
            ImageFormat.Gif => sd.Imaging.ImageFormat.Gif,
            ImageFormat.Tiff => sd.Imaging.ImageFormat.Tiff,
            _ => sd.Imaging.ImageFormat.Png,
        };
        public void Save(Stream stream, ImageFormat format) => Control.Save(stream, Format(format));
        public void Save(string fileName, ImageFormat format) => Control.Save(fileName, Format(format));
        public Bitmap Clone(Rectangle? rectangle)
        {
            var r = rectangle ?? new Rectangle(0, 0, Control.Width, Control.Height);
            var handler = new BitmapHandler { Control = Control.Clone(new sd.Rectangle(r.X, r.Y, r.Width, r.Height), Control.PixelFormat) };
            return new Bitmap(handler);
        }
        public Color GetPixel(int x, int y) => Control.GetPixel(x, y).ToEto();
        public Size Size => new Size(Control.Width, Control.Height);
        /// <summary>
        /// Locking throws in this stub, unlike Eto, whose bitmap returns BitmapData over the locked
        /// pixels.
        /// </summary>
        public BitmapData Lock() => throw new NotSupportedException();
        public void Unlock(BitmapData bitmapData) { }
    }

    public class GraphicsHandler : WidgetHandler<sd.Graphics, Graphics>, Graphics.IHandler
    {
        private readonly bool _owned = true;
        private readonly Stack<sd.Drawing2D.Matrix> _saved = new Stack<sd.Drawing2D.Matrix>();
        private ImageInterpolation _interpolation = ImageInterpolation.Default;
        public GraphicsHandler() { }
        /// <summary>
        /// Wraps a paint event's graphics, which stays the native control's to dispose.
        /// </summary>
        internal GraphicsHandler(sd.Graphics graphics) { Control = graphics; _owned = false; Setup(); }
        protected override bool DisposeControl => _owned;

        private void Setup()
        {
            Control.SmoothingMode = sd.Drawing2D.SmoothingMode.AntiAlias;
            Control.TextRenderingHint = sd.Text.TextRenderingHint.AntiAlias;
        }
        private static sd.Pen P(Pen pen) => (sd.Pen)pen.ControlObject;
        private static sd.Brush B(Brush brush) => (sd.Brush)brush.ControlObject;

        public void CreateFromImage(Bitmap image) { Control = sd.Graphics.FromImage(image.ToSD()); Setup(); }
        public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) => Control.DrawLine(P(pen), startx, starty, endx, endy);
        public void DrawLines(Pen pen, IEnumerable<PointF> points) => Control.DrawLines(P(pen), points.Select(p => new sd.PointF(p.X, p.Y)).ToArray());
        public void DrawPolygon(Pen pen, IEnumerable<PointF> points) => Control.DrawPolygon(P(pen), points.Select(p => new sd.PointF(p.X, p.Y)).ToArray());
        public void DrawRectangle(Pen pen, float x, float y, float width, float height) => Control.DrawRectangle(P(pen), x, y, width, height);
        public void FillRectangle(Brush brush, float x, float y, float width, float height) => Control.FillRectangle(B(brush), x, y, width, height);
        public void FillEllipse(Brush brush, float x, float y, float width, float height) => Control.FillEllipse(B(brush), x, y, width, height);
        public void DrawEllipse(Pen pen, float x, float y, float width, float height) => Control.DrawEllipse(P(pen), x, y, width, height);
        public void DrawArc(Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle) => Control.DrawArc(P(pen), x, y, width, height, startAngle, sweepAngle);
        public void FillPie(Brush brush, float x, float y, float width, float height, float startAngle, float sweepAngle) => Control.FillPie(B(brush), x, y, width, height, startAngle, sweepAngle);
        /// <summary>
        /// Path filling and stroking, formatted text, matrix multiplication and path clipping do
        /// nothing in this stub, where Eto draws or applies them.
        /// </summary>
        public void FillPath(Brush brush, IGraphicsPath path) { }
        public void DrawPath(Pen pen, IGraphicsPath path) { }
        public void DrawImage(Image image, float x, float y) => Control.DrawImage(image.ToSD(), x, y);
        public void DrawImage(Image image, float x, float y, float width, float height) => Control.DrawImage(image.ToSD(), x, y, width, height);
        public void DrawImage(Image image, RectangleF source, RectangleF destination) =>
            Control.DrawImage(image.ToSD(), new sd.RectangleF(destination.X, destination.Y, destination.Width, destination.Height),
                new sd.RectangleF(source.X, source.Y, source.Width, source.Height), sd.GraphicsUnit.Pixel);
        public void DrawText(Font font, Brush brush, float x, float y, string text) => Control.DrawString(text, font.ToSD(), B(brush), x, y);
        public void DrawText(FormattedText formattedText, PointF location) { }
        public SizeF MeasureString(Font font, string text) { var s = Control.MeasureString(text, font.ToSD()); return new SizeF(s.Width, s.Height); }
        public void Flush() => Control.Flush();
        public void TranslateTransform(float offsetX, float offsetY) => Control.TranslateTransform(offsetX, offsetY);
        public void RotateTransform(float angle) => Control.RotateTransform(angle);
        public void ScaleTransform(float scaleX, float scaleY) => Control.ScaleTransform(scaleX, scaleY);
        public void MultiplyTransform(IMatrix matrix) { }
        public void SaveTransform() => _saved.Push(Control.Transform);
        public void RestoreTransform() { if (_saved.Count > 0) Control.Transform = _saved.Pop(); }
        public void SetClip(RectangleF rectangle) => Control.SetClip(new sd.RectangleF(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
        public void SetClip(IGraphicsPath path) { }
        public void ResetClip() => Control.ResetClip();
        public void Clear(SolidBrush brush) => Control.Clear(brush == null ? sd.Color.Transparent : brush.Color.ToSD());
        public float PointsPerPixel => 72f / Control.DpiX;
        /// <summary>
        /// Stored but never applied to the native graphics, unlike Eto, which sets the pixel offset
        /// mode on it.
        /// </summary>
        public PixelOffsetMode PixelOffsetMode { get; set; }
        public bool AntiAlias
        {
            get => Control.SmoothingMode == sd.Drawing2D.SmoothingMode.AntiAlias;
            set => Control.SmoothingMode = value ? sd.Drawing2D.SmoothingMode.AntiAlias : sd.Drawing2D.SmoothingMode.None;
        }
        public ImageInterpolation ImageInterpolation
        {
            get => _interpolation;
            set
            {
                _interpolation = value;
                Control.InterpolationMode = value switch
                {
                    ImageInterpolation.None => sd.Drawing2D.InterpolationMode.NearestNeighbor,
                    ImageInterpolation.Low => sd.Drawing2D.InterpolationMode.Low,
                    ImageInterpolation.High => sd.Drawing2D.InterpolationMode.HighQualityBicubic,
                    _ => sd.Drawing2D.InterpolationMode.Bilinear,
                };
            }
        }
        public bool IsRetained => false;
        /// <summary>
        /// Null in this stub, where Eto returns the current transform as a matrix.
        /// </summary>
        public IMatrix CurrentTransform => null;
        public RectangleF ClipBounds { get { var r = Control.ClipBounds; return new RectangleF(r.X, r.Y, r.Width, r.Height); } }
    }

    public class FontHandler : WidgetHandler<sd.Font, Font>, Font.IHandler
    {
        private FontFamily _family;
        private FontStyle _style;
        public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration)
        {
            _family = family; _style = style;
            var native = (style.HasFlag(FontStyle.Bold) ? sd.FontStyle.Bold : sd.FontStyle.Regular)
                | (style.HasFlag(FontStyle.Italic) ? sd.FontStyle.Italic : sd.FontStyle.Regular);
            Control = new sd.Font(family.Name, size, native, sd.GraphicsUnit.Point);
        }
        /// <summary>
        /// The system font kind and the decoration are ignored: every request gives the default
        /// font at the given or default size, while Eto maps each system font.
        /// </summary>
        public void Create(SystemFont systemFont, float? size, FontDecoration decoration) =>
            Control = new sd.Font(sd.SystemFonts.DefaultFont.FontFamily, size ?? sd.SystemFonts.DefaultFont.Size);
        public void Create(FontTypeface typeface, float size, FontDecoration decoration) => Create(typeface.Family, size, FontStyle.None, decoration);
        public SizeF MeasureString(string text) { var s = System.Windows.Forms.TextRenderer.MeasureText(text, Control); return new SizeF(s.Width, s.Height); }
        /// <summary>
        /// These metrics are fixed fractions of the em size, not the font's own metrics as in Eto.
        /// </summary>
        public float XHeight => Control.Size * 0.5f;
        public float Ascent => Control.Size * 0.8f;
        public float Descent => Control.Size * 0.2f;
        public float LineHeight => Control.Height;
        public float Leading => 0;
        public float Baseline => Ascent;
        public float UnderlinePosition => Descent / 2;
        public float UnderlineThickness => 1;
        public float Size => Control.Size;
        public string FamilyName => _family?.Name ?? Control.FontFamily.Name;
        public FontStyle FontStyle => _style;
        public FontDecoration FontDecoration => FontDecoration.None;
        public FontFamily Family => _family;
        public FontTypeface Typeface => null;
    }

    public class FontFamilyHandler : WidgetHandler<FontFamily>, FontFamily.IHandler
    {
        public void Create(string familyName) => Name = familyName;
        public void CreateFromFiles(IEnumerable<string> fileNames) { }
        public void CreateFromStreams(IEnumerable<Stream> streams) { }
        public string Name { get; private set; }
        public string LocalizedName => Name;
        public IEnumerable<FontTypeface> Typefaces => Enumerable.Empty<FontTypeface>();
    }

    public class PenHandler : Pen.IHandler
    {
        public object Create(Brush brush, float thickness) => new sd.Pen((sd.Brush)brush.ControlObject, thickness);
        /// <summary>
        /// The brush, line join, cap, miter limit and dash style are not kept: getters give fixed
        /// values and setters do nothing, unlike Eto.
        /// </summary>
        public Brush GetBrush(Pen widget) => null;
        public float GetThickness(Pen widget) => ((sd.Pen)widget.ControlObject).Width;
        public void SetThickness(Pen widget, float thickness) => ((sd.Pen)widget.ControlObject).Width = thickness;
        public PenLineJoin GetLineJoin(Pen widget) => PenLineJoin.Miter;
        public void SetLineJoin(Pen widget, PenLineJoin lineJoin) { }
        public PenLineCap GetLineCap(Pen widget) => PenLineCap.Square;
        public void SetLineCap(Pen widget, PenLineCap lineCap) { }
        public float GetMiterLimit(Pen widget) => 10;
        public void SetMiterLimit(Pen widget, float miterLimit) { }
        public void SetDashStyle(Pen widget, DashStyle dashStyle) { }
    }

    public class SolidBrushHandler : SolidBrush.IHandler
    {
        public object Create(Color color) => new sd.SolidBrush(color.ToSD());
        public Color GetColor(SolidBrush widget) => ((sd.SolidBrush)widget.ControlObject).Color.ToEto();
        public void SetColor(SolidBrush widget, Color color) => ((sd.SolidBrush)widget.ControlObject).Color = color.ToSD();
    }
}
