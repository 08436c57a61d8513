// Part of the stand-in Eto platform (see Platform.cs): the common controls and menus.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using sd = System.Drawing;
using swf = System.Windows.Forms;

namespace EtoWinForms
{
    public abstract class CommonHandler<TControl, TWidget, TCallback> : ControlHandler<TControl, TWidget, TCallback>
        where TControl : swf.Control
        where TWidget : Control
        where TCallback : Control.ICallback
    {
        private Font _font;
        private Color _textColor = Colors.Black;
        public virtual string Text { get => Control.Text; set { Control.Text = value; Relayout(); } }
        public virtual Color TextColor { get => _textColor; set { _textColor = value; Control.ForeColor = value.ToSD(); } }
        public Font Font { get => _font; set { _font = value; Control.Font = value.ToSD() ?? swf.Control.DefaultFont; Relayout(); } }
        public bool UseMnemonic { get; set; }
        public bool AlwaysShowMnemonic { get; set; }
    }

    public class LabelHandler : CommonHandler<swf.Label, Label, Label.ICallback>, Label.IHandler
    {
        private TextAlignment _align;
        private VerticalAlignment _vertical = VerticalAlignment.Top;
        protected override swf.Label CreateNative() => new swf.Label { AutoSize = false };

        /// <summary>
        /// A wrapping label with no width of its own is measured at most 200 px wide, so long text
        /// wraps instead of widening its column.
        /// </summary>
        protected override sd.Size Natural(int width)
        {
            if (width <= 0 && Wrap != WrapMode.None)
                width = Math.Min(200, swf.TextRenderer.MeasureText(Control.Text, Control.Font).Width + 1);
            var flags = swf.TextFormatFlags.NoPadding | (width > 0 && Wrap != WrapMode.None ? swf.TextFormatFlags.WordBreak : swf.TextFormatFlags.SingleLine);
            var size = swf.TextRenderer.MeasureText(Control.Text.Length == 0 ? " " : Control.Text, Control.Font,
                new sd.Size(width > 0 ? width : int.MaxValue, int.MaxValue), flags);
            return new sd.Size(size.Width + 4, size.Height + 2);
        }

        private void Align()
        {
            int row = _vertical == VerticalAlignment.Center ? 1 : _vertical == VerticalAlignment.Bottom ? 2 : 0;
            int column = _align == TextAlignment.Center ? 1 : _align == TextAlignment.Right ? 2 : 0;
            Control.TextAlign = (sd.ContentAlignment)(1 << (row * 4 + column));
        }
        public TextAlignment TextAlignment { get => _align; set { _align = value; Align(); } }
        public VerticalAlignment VerticalAlignment { get => _vertical; set { _vertical = value; Align(); } }
        public WrapMode Wrap { get; set; } = WrapMode.Word;
        public TextTrimming Trimming { get; set; }
    }

    public class ButtonHandler : CommonHandler<swf.Button, Button, Button.ICallback>, Button.IHandler
    {
        private Image _image;
        protected override swf.Button CreateNative()
        {
            // Its own colours, so that a button on a dark panel doesn't take the panel's.
            var button = new swf.Button { FlatStyle = swf.FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = sd.SystemColors.Control };
            button.FlatAppearance.BorderColor = sd.Color.FromArgb(60, 60, 70);
            return button;
        }
        protected override void Initialize() { base.Initialize(); Control.Click += (s, e) => Callback.OnClick(Widget, EventArgs.Empty); }
        protected override sd.Size Natural(int width)
        {
            var text = swf.TextRenderer.MeasureText(Control.Text, Control.Font);
            return new sd.Size(Math.Max(text.Width + 16, (_image?.Width ?? 0) + 10), Math.Max(text.Height + 10, (_image?.Height ?? 0) + 6));
        }
        public Image Image { get => _image; set { _image = value; Control.Image = value.ToSD(); } }
        public ButtonImagePosition ImagePosition { get; set; }
        public bool ImageNextToText { get; set; }
        public Size MinimumSize { get; set; }
    }

    public class LinkButtonHandler : CommonHandler<swf.LinkLabel, LinkButton, LinkButton.ICallback>, LinkButton.IHandler
    {
        protected override swf.LinkLabel CreateNative() => new swf.LinkLabel { AutoSize = true };
        protected override void Initialize() { base.Initialize(); Control.LinkClicked += (s, e) => Callback.OnClick(Widget, EventArgs.Empty); }
        public override Color TextColor { get => Control.LinkColor.ToEto(); set => Control.LinkColor = value.ToSD(); }
        public Color DisabledTextColor { get; set; }
        public WrapMode Wrap { get; set; }
        public TextTrimming Trimming { get; set; }
    }

    /// <summary>
    /// Mono's TextBox has no placeholder, so an empty unfocused box shows it in grey instead.
    /// </summary>
    public class TextBoxHandler : CommonHandler<swf.TextBox, TextBox, TextBox.ICallback>, TextBox.IHandler
    {
        private string _placeholder;
        private bool _showing, _quiet;
        protected override swf.TextBox CreateNative() => new swf.TextBox { BorderStyle = swf.BorderStyle.FixedSingle };
        protected override sd.Size Natural(int width) => new sd.Size(150, Control.PreferredHeight);
        protected override void Initialize()
        {
            base.Initialize();
            Control.TextChanged += (s, e) => { if (!_quiet) Callback.OnTextChanged(Widget, EventArgs.Empty); };
            Control.GotFocus += (s, e) => Hide();
            Control.LostFocus += (s, e) => Show();
        }
        private void Quietly(Action action) { _quiet = true; try { action(); } finally { _quiet = false; } }
        private void Show()
        {
            if (_showing || Control.Focused || Control.TextLength > 0 || string.IsNullOrEmpty(_placeholder)) return;
            Quietly(() => { _showing = true; Control.ForeColor = sd.Color.Gray; Control.Text = _placeholder; });
        }
        private void Hide()
        {
            if (!_showing) return;
            Quietly(() => { _showing = false; Control.Text = ""; Control.ForeColor = TextColor.ToSD(); });
        }
        public override string Text { get => _showing ? "" : Control.Text; set { Hide(); Control.Text = value; Show(); } }
        public override Color TextColor { get => base.TextColor; set { base.TextColor = value; if (_showing) Control.ForeColor = sd.Color.Gray; } }
        public string PlaceholderText { get => _placeholder; set { Hide(); _placeholder = value; Show(); } }
        public bool ReadOnly { get => Control.ReadOnly; set => Control.ReadOnly = value; }
        public int MaxLength { get => Control.MaxLength; set => Control.MaxLength = value; }
        public void SelectAll() => Control.SelectAll();
        /// <summary>
        /// Any point gives index 0 in this stub, unlike Eto, which returns the index of the
        /// character at that point.
        /// </summary>
        public int GetCharacterIndex(PointF location) => 0;
        public int CaretIndex { get => Control.SelectionStart; set => Control.SelectionStart = value; }
        public Range<int> Selection { get => new Range<int>(Control.SelectionStart, Control.SelectionStart + Control.SelectionLength - 1); set => Control.Select(value.Start, value.Length()); }
        /// <summary>
        /// ShowBorder is only stored in this stub and the native border stays; in Eto, false
        /// removes the text box's border.
        /// </summary>
        public bool ShowBorder { get; set; } = true;
        public AutoSelectMode AutoSelectMode { get; set; }
        public bool AlwaysShowSelection { get; set; }
        /// <summary>
        /// TextAlignment is only stored here and the text stays left-aligned, unlike Eto, which
        /// aligns the text in the box.
        /// </summary>
        public TextAlignment TextAlignment { get; set; }
    }

    public class TextAreaHandler : CommonHandler<swf.TextBox, TextArea, TextArea.ICallback>, TextArea.IHandler
    {
        protected override swf.TextBox CreateNative() =>
            new swf.TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = swf.ScrollBars.Vertical, BorderStyle = swf.BorderStyle.FixedSingle };
        protected override void Initialize() { base.Initialize(); Control.TextChanged += (s, e) => Callback.OnTextChanged(Widget, EventArgs.Empty); }
        protected override sd.Size Natural(int width) => new sd.Size(100, 60);
        public bool Wrap { get => Control.WordWrap; set => Control.WordWrap = value; }
        public bool ReadOnly { get => Control.ReadOnly; set => Control.ReadOnly = value; }
        /// <summary>
        /// The scrollToCursor argument is ignored in this stub; in Eto, true scrolls the area to
        /// the end after appending.
        /// </summary>
        public void Append(string text, bool scrollToCursor) => Control.AppendText(text);
        /// <summary>
        /// ScrollTo, ScrollToStart and ScrollToEnd do nothing in this stub, unlike Eto, where they
        /// scroll the area to the range, the start or the end.
        /// </summary>
        public void ScrollTo(Range<int> range) { }
        public void ScrollToStart() { }
        public void ScrollToEnd() { }
        public void SelectAll() => Control.SelectAll();
        public string SelectedText { get => Control.SelectedText; set => Control.SelectedText = value; }
        public Range<int> Selection { get => new Range<int>(Control.SelectionStart, Control.SelectionStart + Control.SelectionLength - 1); set => Control.Select(value.Start, value.Length()); }
        public int CaretIndex { get => Control.SelectionStart; set => Control.SelectionStart = value; }
        public bool AcceptsTab { get => Control.AcceptsTab; set => Control.AcceptsTab = value; }
        public bool AcceptsReturn { get => Control.AcceptsReturn; set => Control.AcceptsReturn = value; }
        public TextReplacements TextReplacements { get; set; }
        public TextReplacements SupportedTextReplacements => TextReplacements.None;
        /// <summary>
        /// SpellCheck is only stored here, and SpellCheckIsSupported is fixed at false.
        /// </summary>
        public bool SpellCheck { get; set; }
        public bool SpellCheckIsSupported => false;
        /// <summary>
        /// Border and TextAlignment are only stored in this stub; in Eto they change the area's
        /// border and align its text.
        /// </summary>
        public BorderType Border { get; set; }
        public int TextLength => Control.TextLength;
        public TextAlignment TextAlignment { get; set; }
    }

    /// <summary>
    /// Mirrors the Eto item collection into the combo box, and follows its changes.
    /// </summary>
    public class DropDownHandler : CommonHandler<swf.ComboBox, DropDown, DropDown.ICallback>, DropDown.IHandler
    {
        private IEnumerable<object> _store;
        protected override swf.ComboBox CreateNative() => new swf.ComboBox { DropDownStyle = swf.ComboBoxStyle.DropDownList, FlatStyle = swf.FlatStyle.Flat };
        protected override void Initialize() { base.Initialize(); Control.SelectedIndexChanged += (s, e) => Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty); }
        private string TextOf(object item) => ItemTextBinding?.GetValue(item) ?? item?.ToString() ?? "";

        public IEnumerable<object> DataStore
        {
            get => _store;
            set
            {
                if (_store is INotifyCollectionChanged old) old.CollectionChanged -= Changed;
                _store = value;
                if (_store is INotifyCollectionChanged added) added.CollectionChanged += Changed;
                Changed(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        private void Changed(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
            {
                int index = e.NewStartingIndex < 0 ? Control.Items.Count : e.NewStartingIndex;
                foreach (var item in e.NewItems) Control.Items.Insert(index++, TextOf(item));
                return;
            }
            if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex >= 0)
            {
                for (int i = 0; i < e.OldItems.Count; i++) Control.Items.RemoveAt(e.OldStartingIndex);
                return;
            }
            Control.Items.Clear();
            if (_store != null) foreach (var item in _store) Control.Items.Add(TextOf(item));
        }

        public int SelectedIndex { get => Control.SelectedIndex; set => Control.SelectedIndex = value < Control.Items.Count ? value : -1; }
        public IIndirectBinding<string> ItemTextBinding { get; set; }
        public IIndirectBinding<string> ItemKeyBinding { get; set; }
        public bool ShowBorder { get; set; } = true;
    }

    public class CheckBoxHandler : CommonHandler<swf.CheckBox, CheckBox, CheckBox.ICallback>, CheckBox.IHandler
    {
        protected override swf.CheckBox CreateNative() => new swf.CheckBox { AutoSize = true };
        protected override void Initialize() { base.Initialize(); Control.CheckStateChanged += (s, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty); }
        public bool? Checked
        {
            get => Control.CheckState == swf.CheckState.Indeterminate ? (bool?)null : Control.Checked;
            set => Control.CheckState = value == null ? swf.CheckState.Indeterminate : value.Value ? swf.CheckState.Checked : swf.CheckState.Unchecked;
        }
        public bool ThreeState { get => Control.ThreeState; set => Control.ThreeState = value; }
    }

    public class SliderHandler : ControlHandler<swf.TrackBar, Slider, Slider.ICallback>, Slider.IHandler
    {
        protected override swf.TrackBar CreateNative() => new swf.TrackBar { AutoSize = false, TickStyle = swf.TickStyle.None };
        protected override void Initialize() { base.Initialize(); Control.ValueChanged += (s, e) => Callback.OnValueChanged(Widget, EventArgs.Empty); }
        protected override sd.Size Natural(int width) => new sd.Size(100, 24);
        public int MaxValue { get => Control.Maximum; set => Control.Maximum = value; }
        public int MinValue { get => Control.Minimum; set => Control.Minimum = value; }
        public int Value { get => Control.Value; set => Control.Value = Math.Max(Control.Minimum, Math.Min(Control.Maximum, value)); }
        public int TickFrequency { get => Control.TickFrequency; set => Control.TickFrequency = value; }
        /// <summary>
        /// SnapToTick and Orientation are only stored here, so the native track bar stays
        /// horizontal and never snaps, unlike Eto, which applies both.
        /// </summary>
        public bool SnapToTick { get; set; }
        public Orientation Orientation { get; set; }
    }

    public class ProgressBarHandler : ControlHandler<swf.ProgressBar, ProgressBar, ProgressBar.ICallback>, ProgressBar.IHandler
    {
        protected override swf.ProgressBar CreateNative() => new swf.ProgressBar();
        protected override sd.Size Natural(int width) => new sd.Size(100, 18);
        public int MaxValue { get => Control.Maximum; set => Control.Maximum = value; }
        public int MinValue { get => Control.Minimum; set => Control.Minimum = value; }
        public int Value { get => Control.Value; set => Control.Value = Math.Max(Control.Minimum, Math.Min(Control.Maximum, value)); }
        /// <summary>
        /// Indeterminate is only stored in this stub and the bar keeps showing Value; in Eto, true
        /// shows a running bar with no value.
        /// </summary>
        public bool Indeterminate { get; set; }
    }

    public class NumericStepperHandler : ControlHandler<swf.NumericUpDown, NumericStepper, NumericStepper.ICallback>, NumericStepper.IHandler
    {
        protected override swf.NumericUpDown CreateNative() => new swf.NumericUpDown { Minimum = -1000000, Maximum = 1000000 };
        protected override sd.Size Natural(int width) => new sd.Size(100, 24);
        protected override void Initialize() { base.Initialize(); Control.ValueChanged += (s, e) => Callback.OnValueChanged(Widget, EventArgs.Empty); }
        private static decimal Dec(double value) => (decimal)Math.Max(-1e15, Math.Min(1e15, value));
        public double Value { get => (double)Control.Value; set => Control.Value = Math.Max(Control.Minimum, Math.Min(Control.Maximum, Dec(value))); }
        public double MinValue { get => (double)Control.Minimum; set => Control.Minimum = Dec(value); }
        public double MaxValue { get => (double)Control.Maximum; set => Control.Maximum = Dec(value); }
        public int DecimalPlaces { get => Control.DecimalPlaces; set => Control.DecimalPlaces = value; }
        public double Increment { get => (double)Control.Increment; set => Control.Increment = Dec(value); }
        public int MaximumDecimalPlaces { get; set; }
        public string FormatString { get; set; }
        public CultureInfo CultureInfo { get; set; } = CultureInfo.CurrentCulture;
        public bool ReadOnly { get => Control.ReadOnly; set => Control.ReadOnly = value; }
        public Color TextColor { get => Control.ForeColor.ToEto(); set => Control.ForeColor = value.ToSD(); }
        public Font Font { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public bool Wrap { get; set; }
    }

    public class ImageViewHandler : ControlHandler<swf.PictureBox, ImageView, ImageView.ICallback>, ImageView.IHandler
    {
        private Image _image;
        protected override swf.PictureBox CreateNative() => new swf.PictureBox { SizeMode = swf.PictureBoxSizeMode.Zoom };
        protected override sd.Size Natural(int width) => _image == null ? sd.Size.Empty : _image.Size.ToSD();
        public Image Image { get => _image; set { _image = value; Control.Image = value.ToSD(); Relayout(); } }
    }

    /// <summary>
    /// Paints through Eto's Graphics over the double-buffered native surface.
    /// </summary>
    public class DrawableHandler : ContentHandler<DrawableHandler.Surface, Drawable, Drawable.ICallback>, Drawable.IHandler
    {
        public class Surface : swf.Control
        {
            public Surface() { DoubleBuffered = true; ResizeRedraw = true; SetStyle(swf.ControlStyles.Selectable, true); }
        }
        protected override Surface CreateNative() => new Surface();
        protected override void Initialize()
        {
            base.Initialize();
            Control.Paint += (s, e) =>
            {
                using (var graphics = new Graphics(new GraphicsHandler(e.Graphics)))
                    Callback.OnPaint(Widget, new PaintEventArgs(graphics, e.ClipRectangle.ToEto()));
            };
            Control.MouseDown += (s, e) => { if (CanFocus) Control.Focus(); };
        }
        protected override sd.Size Natural(int width) => sd.Size.Empty;
        public void Create() { }
        public void Create(bool largeCanvas) { }
        public void Update(Rectangle region) => Control.Invalidate(new sd.Rectangle(region.X, region.Y, region.Width, region.Height));
        public Graphics CreateGraphics() => new Graphics(new GraphicsHandler(Control.CreateGraphics()));
        public void CancelTextComposition() { }
        public void CommitTextComposition() { }
        public bool SupportsCreateGraphics => true;
        public bool CanFocus { get; set; }
    }

    public class ContextMenuHandler : WidgetHandler<swf.ContextMenuStrip, ContextMenu, ContextMenu.ICallback>, ContextMenu.IHandler
    {
        protected override swf.ContextMenuStrip CreateControl() => new swf.ContextMenuStrip();
        public void Show(Control relativeTo, PointF? location)
        {
            var native = relativeTo.Native();
            Control.Show(native, location.HasValue ? new sd.Point((int)location.Value.X, (int)location.Value.Y) : new sd.Point(0, native.Height));
        }
        public ContextMenuSystemItems IncludeSystemItems { get; set; }
        public void AddMenu(int index, MenuItem item) => Control.Items.Insert(index, (swf.ToolStripItem)item.ControlObject);
        public void RemoveMenu(MenuItem item) => Control.Items.Remove((swf.ToolStripItem)item.ControlObject);
        public void Clear() => Control.Items.Clear();
    }

    public class ButtonMenuItemHandler : WidgetHandler<swf.ToolStripMenuItem, ButtonMenuItem, ButtonMenuItem.ICallback>, ButtonMenuItem.IHandler
    {
        protected override swf.ToolStripMenuItem CreateControl()
        {
            var item = new swf.ToolStripMenuItem();
            item.Click += (s, e) => Callback.OnClick(Widget, EventArgs.Empty);
            return item;
        }
        /// <summary>
        /// The getter always gives null in this stub, even after an image is set, unlike Eto, which
        /// returns the image set.
        /// </summary>
        public Image Image { get => null; set => Control.Image = value.ToSD(); }
        public void CreateFromCommand(Command command) { }
        /// <summary>
        /// Shortcut is only stored here: no key runs the item and none is shown beside its text,
        /// unlike Eto, which does both.
        /// </summary>
        public Keys Shortcut { get; set; }
        public string Text { get => Control.Text; set => Control.Text = value; }
        public string ToolTip { get => Control.ToolTipText; set => Control.ToolTipText = value; }
        public bool Enabled { get => Control.Enabled; set => Control.Enabled = value; }
        public bool Visible { get => Control.Visible; set => Control.Visible = value; }
        public void AddMenu(int index, MenuItem item) => Control.DropDownItems.Insert(index, (swf.ToolStripItem)item.ControlObject);
        public void RemoveMenu(MenuItem item) => Control.DropDownItems.Remove((swf.ToolStripItem)item.ControlObject);
        public void Clear() => Control.DropDownItems.Clear();
    }
}
