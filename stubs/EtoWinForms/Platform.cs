// Stand-in Eto platform over Mono's System.Windows.Forms and System.Drawing. In Rhino the host
// supplies Eto's platform, and no Eto platform package is served here, so this registers one
// handler per widget that Humanise creates. Each handler does the real thing for what Humanise
// uses (layout, painting, events, dialogs, bitmaps); members it never reaches keep trivial bodies.
using System;
using Eto.Drawing;
using Eto.Forms;
using sd = System.Drawing;
using swf = System.Windows.Forms;

namespace EtoWinForms
{
    public class Platform : Eto.Platform
    {
        /// <summary>
        /// Eto's WinForms platform reports its own ID, so checks against that ID do not match here.
        /// </summary>
        public override string ID => "WinFormsStandIn";
        public override bool IsDesktop => true;
        public override bool IsWinForms => true;

        public Platform()
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Form.IHandler>(() => new FormHandler());
            Add<Dialog.IHandler>(() => new DialogHandler());
            Add<Panel.IHandler>(() => new PanelHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<Scrollable.IHandler>(() => new ScrollableHandler());
            Add<TabControl.IHandler>(() => new TabControlHandler());
            Add<TabPage.IHandler>(() => new TabPageHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<Button.IHandler>(() => new ButtonHandler());
            Add<LinkButton.IHandler>(() => new LinkButtonHandler());
            Add<TextBox.IHandler>(() => new TextBoxHandler());
            Add<TextArea.IHandler>(() => new TextAreaHandler());
            Add<DropDown.IHandler>(() => new DropDownHandler());
            Add<CheckBox.IHandler>(() => new CheckBoxHandler());
            Add<Slider.IHandler>(() => new SliderHandler());
            Add<ProgressBar.IHandler>(() => new ProgressBarHandler());
            Add<NumericStepper.IHandler>(() => new NumericStepperHandler());
            Add<ImageView.IHandler>(() => new ImageViewHandler());
            Add<Drawable.IHandler>(() => new DrawableHandler());
            Add<ContextMenu.IHandler>(() => new ContextMenuHandler());
            Add<ButtonMenuItem.IHandler>(() => new ButtonMenuItemHandler());
            Add<MessageBox.IHandler>(() => new MessageBoxHandler());
            Add<SaveFileDialog.IHandler>(() => new SaveFileDialogHandler());
            Add<OpenFileDialog.IHandler>(() => new OpenFileDialogHandler());
            Add<SelectFolderDialog.IHandler>(() => new SelectFolderDialogHandler());
            Add<Screen.IScreensHandler>(() => new ScreensHandler());
            Add<Screen.IHandler>(() => new ScreenHandler());
            Add<Font.IHandler>(() => new FontHandler());
            Add<FontFamily.IHandler>(() => new FontFamilyHandler());
            Add<Bitmap.IHandler>(() => new BitmapHandler());
            Add<Graphics.IHandler>(() => new GraphicsHandler());
            Add<Pen.IHandler>(() => new PenHandler());
            Add<SolidBrush.IHandler>(() => new SolidBrushHandler());
        }
    }

    internal static class Conversions
    {
        public static sd.Color ToSD(this Color color) => sd.Color.FromArgb(color.ToArgb());
        public static Color ToEto(this sd.Color color) => Color.FromArgb(color.ToArgb());
        public static sd.Size ToSD(this Size size) => new sd.Size(size.Width, size.Height);
        public static Size ToEto(this sd.Size size) => new Size(size.Width, size.Height);
        public static sd.Point ToSD(this Point point) => new sd.Point(point.X, point.Y);
        public static Point ToEto(this sd.Point point) => new Point(point.X, point.Y);
        public static RectangleF ToEto(this sd.Rectangle r) => new RectangleF(r.X, r.Y, r.Width, r.Height);
        public static sd.Font ToSD(this Font font) => (font?.Handler as FontHandler)?.Control;
        public static sd.Image ToSD(this Image image) => (image?.Handler as BitmapHandler)?.Control;
        public static swf.Control Native(this Control control) => control?.ControlObject as swf.Control;

        public static MouseButtons ToEto(this swf.MouseButtons buttons) =>
            (buttons.HasFlag(swf.MouseButtons.Left) ? MouseButtons.Primary : MouseButtons.None)
            | (buttons.HasFlag(swf.MouseButtons.Right) ? MouseButtons.Alternate : MouseButtons.None)
            | (buttons.HasFlag(swf.MouseButtons.Middle) ? MouseButtons.Middle : MouseButtons.None);

        /// <summary>
        /// Only Escape, Enter, Tab, Backspace, Delete, Space and the letters A to Z map to a key;
        /// any other key gives None plus its modifiers, while Eto maps the full keyboard.
        /// </summary>
        public static Keys ToEto(this swf.Keys keys)
        {
            var code = keys & swf.Keys.KeyCode;
            Keys key = code switch
            {
                swf.Keys.Escape => Keys.Escape,
                swf.Keys.Enter => Keys.Enter,
                swf.Keys.Tab => Keys.Tab,
                swf.Keys.Back => Keys.Backspace,
                swf.Keys.Delete => Keys.Delete,
                swf.Keys.Space => Keys.Space,
                >= swf.Keys.A and <= swf.Keys.Z => Keys.A + (code - swf.Keys.A),
                _ => Keys.None,
            };
            if (keys.HasFlag(swf.Keys.Shift)) key |= Keys.Shift;
            if (keys.HasFlag(swf.Keys.Control)) key |= Keys.Control;
            if (keys.HasFlag(swf.Keys.Alt)) key |= Keys.Alt;
            return key;
        }

        public static DialogResult ToEto(this swf.DialogResult result) => result switch
        {
            swf.DialogResult.OK => DialogResult.Ok,
            swf.DialogResult.Cancel => DialogResult.Cancel,
            swf.DialogResult.Yes => DialogResult.Yes,
            swf.DialogResult.No => DialogResult.No,
            swf.DialogResult.Abort => DialogResult.Abort,
            swf.DialogResult.Retry => DialogResult.Retry,
            swf.DialogResult.Ignore => DialogResult.Ignore,
            _ => DialogResult.None,
        };
    }
}
