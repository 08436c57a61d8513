// Part of the stand-in Eto platform (see Platform.cs): the application, message boxes, file
// dialogs and screens.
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
    public class ApplicationHandler : WidgetHandler<object, Application, Application.ICallback>, Application.IHandler
    {
        /// <summary>
        /// Created on the UI thread; work from other threads is marshalled through it.
        /// </summary>
        internal static swf.Control Marshal;

        public ApplicationHandler()
        {
            Marshal = new swf.Control();
            Marshal.CreateControl();
            _ = Marshal.Handle;
        }

        public void Attach(object context) { }
        public void Run() => swf.Application.Run();
        public void Quit() => swf.Application.Exit();
        /// <summary>
        /// Open does nothing in this stub, unlike Eto, which opens the URL in the default browser.
        /// </summary>
        public void Open(string url) { }
        public void Invoke(Action action) { if (Marshal.InvokeRequired) Marshal.Invoke(action); else action(); }
        public void AsyncInvoke(Action action) => Marshal.BeginInvoke(action);
        public void OnMainFormChanged() { }
        /// <summary>
        /// Restart does nothing here, unlike Eto, which restarts the application.
        /// </summary>
        public void Restart() { }
        public void RunIteration() => swf.Application.DoEvents();
        public bool QuitIsSupported => true;
        public Keys CommonModifier => Keys.Control;
        public Keys AlternateModifier => Keys.Alt;
        public string BadgeLabel { get; set; }
        public bool IsActive => swf.Form.ActiveForm != null;
        public Theme Theme { get; set; }
    }

    public class MessageBoxHandler : WidgetHandler<Widget>, MessageBox.IHandler
    {
        public DialogResult ShowDialog(Control parent)
        {
            var icon = Type switch
            {
                MessageBoxType.Error => swf.MessageBoxIcon.Error,
                MessageBoxType.Warning => swf.MessageBoxIcon.Warning,
                MessageBoxType.Question => swf.MessageBoxIcon.Question,
                _ => swf.MessageBoxIcon.Information,
            };
            var buttons = Buttons switch
            {
                MessageBoxButtons.OKCancel => swf.MessageBoxButtons.OKCancel,
                MessageBoxButtons.YesNo => swf.MessageBoxButtons.YesNo,
                MessageBoxButtons.YesNoCancel => swf.MessageBoxButtons.YesNoCancel,
                _ => swf.MessageBoxButtons.OK,
            };
            var owner = parent?.ParentWindow?.ControlObject as swf.IWin32Window;
            // DefaultButton is stored but never passed to the message box, so the first button
            // stays the default, unlike Eto, which honours it.
            return swf.MessageBox.Show(owner, Text ?? "", Caption ?? "", buttons, icon).ToEto();
        }
        public string Text { get; set; }
        public string Caption { get; set; }
        public MessageBoxType Type { get; set; }
        public MessageBoxButtons Buttons { get; set; }
        public MessageBoxDefaultButton DefaultButton { get; set; }
    }

    public abstract class FileDialogHandler<TControl, TWidget> : WidgetHandler<TControl, TWidget>, FileDialog.IHandler
        where TControl : swf.FileDialog
        where TWidget : FileDialog
    {
        private readonly List<FileFilter> _filters = new List<FileFilter>();
        private void ApplyFilters() => Control.Filter = string.Join("|",
            _filters.Select(f => f.Name + "|" + string.Join(";", f.Extensions.Select(x => "*" + x))));
        public void InsertFilter(int index, FileFilter filter) { _filters.Insert(index, filter); ApplyFilters(); }
        public void RemoveFilter(int index) { _filters.RemoveAt(index); ApplyFilters(); }
        public void ClearFilters() { _filters.Clear(); ApplyFilters(); }
        public string FileName { get => Control.FileName; set => Control.FileName = value; }
        public int CurrentFilterIndex { get => Control.FilterIndex - 1; set => Control.FilterIndex = value + 1; }
        public bool CheckFileExists { get => Control.CheckFileExists; set => Control.CheckFileExists = value; }
        public string Title { get => Control.Title; set => Control.Title = value; }
        public Uri Directory { get => string.IsNullOrEmpty(Control.InitialDirectory) ? null : new Uri(Control.InitialDirectory); set => Control.InitialDirectory = value?.LocalPath; }
        public DialogResult ShowDialog(Window parent) => Control.ShowDialog(parent?.ControlObject as swf.IWin32Window).ToEto();
    }

    public class SaveFileDialogHandler : FileDialogHandler<swf.SaveFileDialog, SaveFileDialog>, SaveFileDialog.IHandler
    {
        protected override swf.SaveFileDialog CreateControl() => new swf.SaveFileDialog();
    }

    public class OpenFileDialogHandler : FileDialogHandler<swf.OpenFileDialog, OpenFileDialog>, OpenFileDialog.IHandler
    {
        protected override swf.OpenFileDialog CreateControl() => new swf.OpenFileDialog();
        public bool MultiSelect { get => Control.Multiselect; set => Control.Multiselect = value; }
        public IEnumerable<string> Filenames => Control.FileNames;
    }

    public class SelectFolderDialogHandler : WidgetHandler<swf.FolderBrowserDialog, SelectFolderDialog>, SelectFolderDialog.IHandler
    {
        protected override swf.FolderBrowserDialog CreateControl() => new swf.FolderBrowserDialog();
        public string Title { get => Control.Description; set => Control.Description = value; }
        public string Directory { get => Control.SelectedPath; set => Control.SelectedPath = value; }
        public DialogResult ShowDialog(Window parent) => Control.ShowDialog(parent?.ControlObject as swf.IWin32Window).ToEto();
    }

    public class ScreensHandler : WidgetHandler<Widget>, Screen.IScreensHandler
    {
        public IEnumerable<Screen> Screens => swf.Screen.AllScreens.Select(s => new Screen(new ScreenHandler { Native = s }));
        public Screen PrimaryScreen => new Screen(new ScreenHandler { Native = swf.Screen.PrimaryScreen });
    }

    public class ScreenHandler : WidgetHandler<Screen>, Screen.IHandler
    {
        internal swf.Screen Native = swf.Screen.PrimaryScreen;
        /// <summary>
        /// GetImage gives null and both scales are fixed at 1 in this stub, unlike Eto, which
        /// captures the screen area and reports the screen's real scale.
        /// </summary>
        public Image GetImage(RectangleF rect) => null;
        public float Scale => 1;
        public float RealScale => 1;
        public int BitsPerPixel => Native.BitsPerPixel;
        public RectangleF Bounds => Native.Bounds.ToEto();
        public RectangleF WorkingArea => Native.WorkingArea.ToEto();
        public bool IsPrimary => Native.Primary;
    }
}
