// The host's part, in place of Rhino: it starts Eto on the stand-in platform, loads the plug-in
// and its commands as Rhino does, runs the Humanise command as a user typing it would, and ends
// when the studio window closes.
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.PlugIns;
using swf = System.Windows.Forms;

namespace RhinoHost
{
    public static class Program
    {
        [STAThread]
        public static int Main()
        {
            var app = new Eto.Forms.Application(new EtoWinForms.Platform());
            var plugIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HumaniseRhino.dll");
            if (PlugIn.LoadPlugIn(plugIn, out _) != LoadPlugInResult.Success || !RhinoApp.RunScript("Humanise", true))
                return 1;
            var studio = swf.Application.OpenForms.Cast<swf.Form>().First();
            studio.FormClosed += (s, e) => app.Quit();
            app.Run();
            return 0;
        }
    }
}
