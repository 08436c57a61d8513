// Part of the stand-in Eto platform (see Platform.cs): the control base, layout and containers.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using sd = System.Drawing;
using swf = System.Windows.Forms;

namespace EtoWinForms
{
    /// <summary>
    /// What layout asks of every control: its wanted size, and for containers, placing children.
    /// </summary>
    internal interface ILayoutNode
    {
        sd.Size Measure();
        void Arrange();
        void RaiseMouse(string kind, swf.MouseEventArgs e, swf.Control source);
    }

    internal static class Layout
    {
        private static bool _pending, _running;

        /// <summary>
        /// Coalesces changes into one top-down pass over every open window after the current event.
        /// </summary>
        public static void Request()
        {
            if (_pending || ApplicationHandler.Marshal == null) return;
            _pending = true;
            ApplicationHandler.Marshal.BeginInvoke(new Action(() =>
            {
                _pending = false;
                foreach (swf.Form form in swf.Application.OpenForms.Cast<swf.Form>().ToList()) Run(form);
            }));
        }

        public static void Run(swf.Control root)
        {
            if (_running) return;
            _running = true;
            try { Walk(root); } finally { _running = false; }
        }

        private static void Walk(swf.Control control)
        {
            (control.Tag as ILayoutNode)?.Arrange();
            foreach (swf.Control child in control.Controls) Walk(child);
        }

        public static sd.Size Measure(Control control) =>
            (control?.Handler as ILayoutNode)?.Measure() ?? sd.Size.Empty;

        /// <summary>
        /// Places the child in the box, less padding, at least zero in size.
        /// </summary>
        public static void Fill(Control child, sd.Rectangle box, Padding padding)
        {
            var native = child.Native();
            if (native == null) return;
            native.Bounds = new sd.Rectangle(box.X + padding.Left, box.Y + padding.Top,
                Math.Max(0, box.Width - padding.Horizontal), Math.Max(0, box.Height - padding.Vertical));
        }
    }

    public abstract class ControlHandler<TControl, TWidget, TCallback> : WidgetHandler<TControl, TWidget, TCallback>, Control.IHandler, ILayoutNode
        where TControl : swf.Control
        where TWidget : Control
        where TCallback : Control.ICallback
    {
        private static readonly swf.ToolTip Tips = new swf.ToolTip();
        private Size _size = new Size(-1, -1);
        private bool _visible = true;
        private string _toolTip;
        private Color _background = Colors.Transparent;

        protected override TControl CreateControl() { var native = CreateNative(); native.Tag = this; return native; }
        protected abstract TControl CreateNative();

        protected override void Initialize()
        {
            base.Initialize();
            var c = Control;
            c.MouseDown += (s, e) => RaiseMouse("down", e, c);
            c.MouseUp += (s, e) => RaiseMouse("up", e, c);
            c.MouseMove += (s, e) => RaiseMouse("move", e, c);
            c.MouseDoubleClick += (s, e) => RaiseMouse("double", e, c);
            // WinForms sends the wheel to the focused control, then up to its form; Eto's platforms
            // send it to the control under the mouse, so the form passes it there.
            if (c is swf.Form) c.MouseWheel += (s, e) =>
            {
                swf.Control at = c;
                for (swf.Control child; (child = at.GetChildAtPoint(at.PointToClient(swf.Cursor.Position), swf.GetChildAtPointSkip.Invisible)) != null;) at = child;
                while (!(at.Tag is ILayoutNode) && at.Parent != null) at = at.Parent;
                var p = at.PointToClient(swf.Cursor.Position);
                ((at.Tag as ILayoutNode) ?? this).RaiseMouse("wheel", new swf.MouseEventArgs(e.Button, e.Clicks, p.X, p.Y, e.Delta), at);
            };
            c.KeyDown += (s, e) =>
            {
                var args = new KeyEventArgs(e.KeyData.ToEto(), KeyEventType.KeyDown);
                Callback.OnKeyDown(Widget, args);
                e.Handled = args.Handled;
            };
            c.GotFocus += (s, e) => Callback.OnGotFocus(Widget, EventArgs.Empty);
            c.LostFocus += (s, e) => Callback.OnLostFocus(Widget, EventArgs.Empty);
            c.SizeChanged += (s, e) => Callback.OnSizeChanged(Widget, EventArgs.Empty);
        }

        /// <summary>
        /// Mouse events bubble from a control to the containers under it until one handles them, as
        /// on the platforms Rhino runs.
        /// </summary>
        public void RaiseMouse(string kind, swf.MouseEventArgs e, swf.Control source)
        {
            var location = source == Control ? e.Location : Control.PointToClient(source.PointToScreen(e.Location));
            var args = new MouseEventArgs(e.Button.ToEto(), swf.Control.ModifierKeys.ToEto(), new PointF(location.X, location.Y),
                kind == "wheel" ? new SizeF(0, e.Delta / 120f) : (SizeF?)null);
            switch (kind)
            {
                case "down": Callback.OnMouseDown(Widget, args); break;
                case "up": Callback.OnMouseUp(Widget, args); break;
                case "move": Callback.OnMouseMove(Widget, args); break;
                case "double": Callback.OnMouseDoubleClick(Widget, args); break;
                default: Callback.OnMouseWheel(Widget, args); break;
            }
            if (!args.Handled && !(Control is swf.Form) && Control.Parent != null)
                for (var parent = Control.Parent; parent != null; parent = parent.Parent)
                    if (parent.Tag is ILayoutNode node) { node.RaiseMouse(kind, e, source); break; }
        }

        public virtual sd.Size Measure()
        {
            if (!_visible) return sd.Size.Empty;
            var natural = _size.Width >= 0 && _size.Height >= 0 ? sd.Size.Empty : Natural(Math.Max(0, _size.Width));
            return new sd.Size(_size.Width >= 0 ? _size.Width : natural.Width, _size.Height >= 0 ? _size.Height : natural.Height);
        }

        /// <summary>
        /// The size the content wants; a width above zero is the width it will get.
        /// </summary>
        protected virtual sd.Size Natural(int width) => Control.GetPreferredSize(sd.Size.Empty);
        public virtual void Arrange() { }
        protected void Relayout() => Layout.Request();

        public virtual Color BackgroundColor
        {
            get => _background;
            set { _background = value; if (value.A > 0) Control.BackColor = value.ToSD(); }
        }
        public virtual Size Size
        {
            get => Control.IsHandleCreated || _size.Width < 0 || _size.Height < 0 ? Control.Size.ToEto() : _size;
            set { _size = value; if (value.Width >= 0 && value.Height >= 0) Control.Size = value.ToSD(); Relayout(); }
        }
        public int Width { get => Size.Width; set => Size = new Size(value, _size.Height); }
        public int Height { get => Size.Height; set => Size = new Size(_size.Width, value); }
        public virtual bool Enabled { get => Control.Enabled; set => Control.Enabled = value; }
        public bool HasFocus => Control.Focused;
        public virtual bool Visible { get => _visible; set { _visible = value; Control.Visible = value; Relayout(); } }
        public Point Location => Control.Location.ToEto();
        public string ToolTip
        {
            get => _toolTip;
            set { if (_toolTip == value) return; _toolTip = value; Tips.SetToolTip(Control, value); }
        }
        public void Invalidate(bool invalidateChildren) => Control.Invalidate(invalidateChildren);
        public void Invalidate(Rectangle rect, bool invalidateChildren) =>
            Control.Invalidate(new sd.Rectangle(rect.X, rect.Y, rect.Width, rect.Height), invalidateChildren);
        public void SuspendLayout() { }
        public void ResumeLayout() => Relayout();
        public void Focus() => Control.Focus();
        public virtual void OnPreLoad(EventArgs e) { }
        public virtual void OnLoad(EventArgs e) { }
        public virtual void OnLoadComplete(EventArgs e) { }
        public virtual void OnUnLoad(EventArgs e) { }
        public virtual void SetParent(Container oldParent, Container newParent) { }
        public PointF PointFromScreen(PointF point) { var p = Control.PointToClient(new sd.Point((int)point.X, (int)point.Y)); return new PointF(p.X, p.Y); }
        public PointF PointToScreen(PointF point) { var p = Control.PointToScreen(new sd.Point((int)point.X, (int)point.Y)); return new PointF(p.X, p.Y); }
        public Window GetNativeParentWindow() => null;
        public SizeF GetPreferredSize(SizeF availableSize) { var s = Measure(); return new SizeF(s.Width, s.Height); }
        public void UpdateLayout() => Layout.Run(Control.FindForm() ?? (swf.Control)Control);

        public void MapPlatformCommand(string systemCommand, Command command) { }
        /// <summary>
        /// Drag and drop and gestures do nothing in this stub, unlike Eto, where DoDragDrop starts
        /// a drag.
        /// </summary>
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
        public bool CaptureMouse() { Control.Capture = true; return true; }
        public void ReleaseMouseCapture() => Control.Capture = false;
        public bool IsMouseCaptured => Control.Capture;
        public void AddGesture(Gesture item) { }
        public void ClearGestures() { }
        public void RemoveGesture(Gesture item) { }
        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
        /// <summary>
        /// Cursor, AllowDrop and ContextMenu are only stored, so the pointer never changes, nothing
        /// can be dropped and no menu opens on a right click, unlike Eto, which applies all three.
        /// </summary>
        public Cursor Cursor { get; set; }
        public int TabIndex { get => Control.TabIndex; set => Control.TabIndex = value; }
        public bool TabStop { get => Control.TabStop; set => Control.TabStop = value; }
        public IEnumerable<Control> VisualControls => Widget is Container container ? container.Controls : Enumerable.Empty<Control>();
        public bool AllowDrop { get; set; }
        public ContextMenu ContextMenu { get; set; }
    }

    /// <summary>
    /// A control that holds one Content placed inside its padding.
    /// </summary>
    public abstract class ContentHandler<TControl, TWidget, TCallback> : ControlHandler<TControl, TWidget, TCallback>
        where TControl : swf.Control
        where TWidget : Control
        where TCallback : Control.ICallback
    {
        private Control _content;
        public virtual Control Content
        {
            get => _content;
            set
            {
                if (_content?.Native() is { } old) ContentParent.Controls.Remove(old);
                _content = value;
                if (value?.Native() is { } added) ContentParent.Controls.Add(added);
                Relayout();
            }
        }
        protected virtual swf.Control ContentParent => Control;
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        public Size ClientSize { get => Control.ClientSize.ToEto(); set { Control.ClientSize = value.ToSD(); Relayout(); } }
        public bool RecurseToChildren => true;

        protected override sd.Size Natural(int width)
        {
            var inner = Layout.Measure(_content);
            return new sd.Size(inner.Width + Padding.Horizontal, inner.Height + Padding.Vertical);
        }

        public override void Arrange()
        {
            if (_content != null) Layout.Fill(_content, ContentParent.ClientRectangle, Padding);
        }

        protected override void Initialize()
        {
            base.Initialize();
            Control.Resize += (s, e) => Layout.Run(Control);
        }
    }

    public class PanelHandler : ContentHandler<swf.Panel, Panel, Panel.ICallback>, Panel.IHandler
    {
        protected override swf.Panel CreateNative() => new swf.Panel();
    }

    public class TabPageHandler : ContentHandler<swf.TabPage, TabPage, TabPage.ICallback>, TabPage.IHandler
    {
        protected override swf.TabPage CreateNative() => new swf.TabPage { UseVisualStyleBackColor = false };
        public string Text { get => Control.Text; set => Control.Text = value; }
        public Image Image { get; set; }
    }

    public class ScrollableHandler : ContentHandler<swf.Panel, Scrollable, Scrollable.ICallback>, Scrollable.IHandler
    {
        protected override swf.Panel CreateNative() => new swf.Panel { AutoScroll = true };
        public bool ExpandContentWidth { get; set; } = true;
        public bool ExpandContentHeight { get; set; } = true;

        /// <summary>
        /// The content gets its wanted size, widened to the visible area; the rest scrolls.
        /// </summary>
        public override void Arrange()
        {
            if (Content?.Native() is not { } native) return;
            var want = Layout.Measure(Content);
            var area = Control.ClientRectangle.Size;
            int scrollbar = swf.SystemInformation.VerticalScrollBarWidth;
            int width = ExpandContentWidth ? Math.Max(want.Width, area.Width - Padding.Horizontal - (want.Height > area.Height ? scrollbar : 0)) : want.Width;
            int height = ExpandContentHeight ? Math.Max(want.Height, area.Height - Padding.Vertical) : want.Height;
            Control.AutoScrollMinSize = new sd.Size(width + Padding.Horizontal, height + Padding.Vertical);
            var offset = Control.AutoScrollPosition;
            native.Bounds = new sd.Rectangle(offset.X + Padding.Left, offset.Y + Padding.Top, width, height);
        }

        protected override sd.Size Natural(int width) => sd.Size.Empty;
        public void UpdateScrollSizes() => Relayout();
        public Point ScrollPosition { get => new Point(-Control.AutoScrollPosition.X, -Control.AutoScrollPosition.Y); set => Control.AutoScrollPosition = value.ToSD(); }
        public Size ScrollSize { get => Control.AutoScrollMinSize.ToEto(); set { } }
        public BorderType Border { get; set; }
        public Rectangle VisibleRect => new Rectangle(ScrollPosition, ClientSize);
        public float MinimumZoom { get; set; } = 1;
        public float MaximumZoom { get; set; } = 1;
        public float Zoom { get; set; } = 1;
    }

    public class TabControlHandler : ControlHandler<swf.TabControl, TabControl, TabControl.ICallback>, TabControl.IHandler
    {
        protected override swf.TabControl CreateNative() => new swf.TabControl();
        protected override void Initialize()
        {
            base.Initialize();
            Control.SelectedIndexChanged += (s, e) => { Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty); Relayout(); };
        }
        public void InsertTab(int index, TabPage page) { Control.TabPages.Insert(index, (swf.TabPage)page.ControlObject); Relayout(); }
        public void ClearTabs() => Control.TabPages.Clear();
        public void RemoveTab(int index, TabPage page) => Control.TabPages.RemoveAt(index);
        public int SelectedIndex { get => Control.SelectedIndex; set => Control.SelectedIndex = value; }
        /// <summary>
        /// TabPosition is only stored, so the tabs stay at the top, unlike Eto, which moves them to
        /// the chosen side.
        /// </summary>
        public DockPosition TabPosition { get; set; }
        public Size ClientSize { get => Control.DisplayRectangle.Size.ToEto(); set { } }
        public bool RecurseToChildren => true;
        protected override sd.Size Natural(int width) => new sd.Size(200, 100);
    }

    /// <summary>
    /// Eto's table: columns and rows take their widest and tallest visible cell; spare room goes in
    /// equal shares to the scaled ones (the last column and row when none is scaled), and each
    /// control fills its cell. StackLayout and DynamicLayout are built on it.
    /// </summary>
    public class TableLayoutHandler : ControlHandler<swf.Panel, TableLayout, TableLayout.ICallback>, TableLayout.IHandler
    {
        private Control[,] _cells = new Control[0, 0];
        private bool[] _columnScale = new bool[0], _rowScale = new bool[0];
        protected override swf.Panel CreateNative() => new swf.Panel();
        protected override void Initialize() { base.Initialize(); Control.Resize += (s, e) => Layout.Run(Control); }

        public void CreateControl(int columns, int rows)
        {
            _cells = new Control[columns, rows];
            _columnScale = new bool[columns];
            _rowScale = new bool[rows];
        }
        public bool GetColumnScale(int column) => _columnScale[column];
        public void SetColumnScale(int column, bool scale) { _columnScale[column] = scale; Relayout(); }
        public bool GetRowScale(int row) => _rowScale[row];
        public void SetRowScale(int row, bool scale) { _rowScale[row] = scale; Relayout(); }
        public Size Spacing { get; set; }
        public Padding Padding { get; set; }
        public Size ClientSize { get => Control.ClientSize.ToEto(); set { } }
        public bool RecurseToChildren => true;
        public Size MinimumSize { get; set; }
        public void Update() => Relayout();

        public void Add(Control control, int x, int y)
        {
            if (_cells[x, y]?.Native() is { } old) Control.Controls.Remove(old);
            _cells[x, y] = control;
            if (control?.Native() is { } added) Control.Controls.Add(added);
            Relayout();
        }
        public void Move(Control control, int x, int y) { Remove(control); Add(control, x, y); }
        public void Remove(Control control)
        {
            for (int x = 0; x < _cells.GetLength(0); x++)
                for (int y = 0; y < _cells.GetLength(1); y++)
                    if (_cells[x, y] == control) { _cells[x, y] = null; if (control.Native() is { } n) Control.Controls.Remove(n); }
            Relayout();
        }

        private (int[] widths, int[] heights) Wanted()
        {
            int columns = _cells.GetLength(0), rows = _cells.GetLength(1);
            var widths = new int[columns]; var heights = new int[rows];
            for (int x = 0; x < columns; x++)
                for (int y = 0; y < rows; y++)
                {
                    var size = Layout.Measure(_cells[x, y]);
                    widths[x] = Math.Max(widths[x], size.Width);
                    heights[y] = Math.Max(heights[y], size.Height);
                }
            return (widths, heights);
        }

        protected override sd.Size Natural(int width)
        {
            var (widths, heights) = Wanted();
            return new sd.Size(widths.Sum() + Math.Max(0, widths.Length - 1) * Spacing.Width + Padding.Horizontal,
                heights.Sum() + Math.Max(0, heights.Length - 1) * Spacing.Height + Padding.Vertical);
        }

        private static int[] Share(int[] wanted, bool[] scale, int room, int spacing)
        {
            var sizes = (int[])wanted.Clone();
            if (sizes.Length == 0) return sizes;
            var scaled = Enumerable.Range(0, sizes.Length).Where(i => scale[i]).ToList();
            if (scaled.Count == 0) scaled.Add(sizes.Length - 1);
            int fixedTotal = Enumerable.Range(0, sizes.Length).Where(i => !scaled.Contains(i)).Sum(i => sizes[i]);
            int spare = Math.Max(0, room - fixedTotal - spacing * (sizes.Length - 1));
            for (int i = 0; i < scaled.Count; i++) sizes[scaled[i]] = spare / scaled.Count + (i < spare % scaled.Count ? 1 : 0);
            return sizes;
        }

        public override void Arrange()
        {
            var (widths, heights) = Wanted();
            var area = Control.ClientRectangle;
            widths = Share(widths, _columnScale, area.Width - Padding.Horizontal, Spacing.Width);
            heights = Share(heights, _rowScale, area.Height - Padding.Vertical, Spacing.Height);
            int top = Padding.Top;
            for (int y = 0; y < heights.Length; y++)
            {
                int left = Padding.Left;
                for (int x = 0; x < widths.Length; x++)
                {
                    if (_cells[x, y] != null) Layout.Fill(_cells[x, y], new sd.Rectangle(left, top, widths[x], heights[y]), Padding.Empty);
                    left += widths[x] + Spacing.Width;
                }
                top += heights[y] + Spacing.Height;
            }
        }
    }

    public abstract class WindowHandler<TWidget, TCallback> : ContentHandler<swf.Form, TWidget, TCallback>, Window.IHandler
        where TWidget : Window
        where TCallback : Window.ICallback
    {
        private WindowStyle _style = WindowStyle.Default;
        private WindowState _state = WindowState.Normal;
        private sd.Rectangle _restore;
        private bool _resizable = true, _located;
        protected override swf.Form CreateNative() => new swf.Form { KeyPreview = true, StartPosition = swf.FormStartPosition.CenterScreen };

        protected override void Initialize()
        {
            base.Initialize();
            Control.FormClosing += (s, e) =>
            {
                var args = new System.ComponentModel.CancelEventArgs();
                Callback.OnClosing(Widget, args);
                e.Cancel = args.Cancel;
            };
            Control.FormClosed += (s, e) =>
            {
                Callback.OnClosed(Widget, EventArgs.Empty);
                // A closed form is disposed with its controls; its content stays usable, as in Eto.
                if (!Control.Modal && Content?.Native() is { } content) Control.Controls.Remove(content);
            };
            // A window loses focus when another window becomes active.
            Control.Deactivate += (s, e) => Callback.OnLostFocus(Widget, EventArgs.Empty);
            Control.LocationChanged += (s, e) => Callback.OnLocationChanged(Widget, EventArgs.Empty);
            Control.Shown += (s, e) => Layout.Run(Control);
        }

        protected void Prepare(Window owner)
        {
            if (!_located) Control.StartPosition = owner != null ? swf.FormStartPosition.CenterParent : swf.FormStartPosition.CenterScreen;
            Layout.Run(Control);
        }

        private void ApplyBorder() => Control.FormBorderStyle = _style == WindowStyle.None ? swf.FormBorderStyle.None
            : _resizable ? swf.FormBorderStyle.Sizable : swf.FormBorderStyle.FixedDialog;

        public override Size Size { get => Control.Size.ToEto(); set { Control.Size = value.ToSD(); Relayout(); } }
        public new Size MinimumSize { get => Control.MinimumSize.ToEto(); set => Control.MinimumSize = value.ToSD(); }
        public new Point Location
        {
            get => Control.Location.ToEto();
            set { _located = true; Control.StartPosition = swf.FormStartPosition.Manual; Control.Location = value.ToSD(); }
        }
        public Rectangle Bounds { get => new Rectangle(Control.Bounds.X, Control.Bounds.Y, Control.Bounds.Width, Control.Bounds.Height); set => Control.Bounds = new sd.Rectangle(value.X, value.Y, value.Width, value.Height); }
        public string Title { get => Control.Text; set => Control.Text = value; }
        public bool Resizable { get => _resizable; set { _resizable = value; ApplyBorder(); } }
        public WindowStyle WindowStyle { get => _style; set { _style = value; ApplyBorder(); } }
        public bool Topmost { get => Control.TopMost; set => Control.TopMost = value; }
        // Mono reports a maximized window as Normal and then can't restore it, so the stand-in
        // maximizes to the working area itself and keeps the bounds to restore.
        public WindowState WindowState
        {
            get => Control.WindowState == swf.FormWindowState.Minimized ? WindowState.Minimized : _state;
            set
            {
                Control.WindowState = value == WindowState.Minimized ? swf.FormWindowState.Minimized : swf.FormWindowState.Normal;
                if (value == WindowState.Minimized || value == _state) return;
                if (value == WindowState.Maximized) _restore = Control.Bounds;
                Control.Bounds = value == WindowState.Maximized ? swf.Screen.FromControl(Control).WorkingArea : _restore;
                _state = value;
            }
        }
        public void Close() => Control.Close();
        public void BringToFront() => Control.BringToFront();
        public void SendToBack() => Control.SendToBack();
        public void SetOwner(Window owner) => Control.Owner = owner?.ControlObject as swf.Form;

        /// <summary>
        /// ToolBar, Menu and Icon are only stored and never shown, unlike Eto, which puts them on
        /// the window.
        /// </summary>
        public ToolBar ToolBar { get; set; }
        public double Opacity { get => Control.Opacity; set => Control.Opacity = value; }
        /// <summary>
        /// This is always the primary screen here, unlike Eto, which gives the screen the window is
        /// on.
        /// </summary>
        public Screen Screen => Screen.PrimaryScreen;
        public MenuBar Menu { get; set; }
        public Icon Icon { get; set; }
        public bool Maximizable { get => Control.MaximizeBox; set => Control.MaximizeBox = value; }
        public bool Minimizable { get => Control.MinimizeBox; set => Control.MinimizeBox = value; }
        /// <summary>
        /// Closeable is only stored, so the user can still close the window when it is false,
        /// unlike in Eto.
        /// </summary>
        public bool Closeable { get; set; } = true;
        public bool ShowInTaskbar { get => Control.ShowInTaskbar; set => Control.ShowInTaskbar = value; }
        public Rectangle RestoreBounds => new Rectangle(Control.RestoreBounds.X, Control.RestoreBounds.Y, Control.RestoreBounds.Width, Control.RestoreBounds.Height);
        public float LogicalPixelSize => 1;
        public bool MovableByWindowBackground { get; set; }
        public bool AutoSize { get; set; }
    }

    public class FormHandler : WindowHandler<Form, Form.ICallback>, Form.IHandler
    {
        public void Show() { Prepare(null); Control.Show(); }
        /// <summary>
        /// ShowActivated is only stored, so Show always activates the form, unlike Eto, where false
        /// shows it without activating it.
        /// </summary>
        public bool ShowActivated { get; set; } = true;
        public bool CanFocus { get; set; } = true;
    }

    public class DialogHandler : WindowHandler<Dialog, Dialog.ICallback>, Dialog.IHandler
    {
        private Button _default, _abort;
        public void ShowModal()
        {
            var owner = Control.Owner;
            Control.Owner = null;
            Prepare(Widget.Owner);
            Control.ShowDialog(owner);
        }
        public System.Threading.Tasks.Task ShowModalAsync() { ShowModal(); return System.Threading.Tasks.Task.CompletedTask; }
        /// <summary>
        /// Positive and negative dialog buttons are dropped here and never appear, unlike Eto,
        /// which shows them in the dialog's button area.
        /// </summary>
        public void InsertDialogButton(bool positive, int index, Button item) { }
        public void RemoveDialogButton(bool positive, int index, Button item) { }
        public DialogDisplayMode DisplayMode { get; set; }
        public Button DefaultButton { get => _default; set { _default = value; Control.AcceptButton = value?.ControlObject as swf.IButtonControl; } }
        public Button AbortButton { get => _abort; set { _abort = value; Control.CancelButton = value?.ControlObject as swf.IButtonControl; } }
    }
}
