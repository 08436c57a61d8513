using Rhino;
using Rhino.Commands;

namespace HumaniseRhino;

/// <summary>
/// The plug-in Rhino loads; its one command opens the studio window.
/// </summary>
public class HumanisePlugIn : Rhino.PlugIns.PlugIn
{
}

public class HumaniseCommand : Command
{
    public override string EnglishName => "Humanise";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        new StudioPanel().Show();
        return Result.Success;
    }
}
