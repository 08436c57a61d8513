/*
 * Checks that an unreadable settings file falls back to the defaults instead of failing, and that
 * it can still be written to afterwards.
 */
namespace HumaniseRhino.Tests;

public class StudioSettingsTests
{
    [Fact]
    public void A_broken_settings_file_gives_the_defaults()
    {
        Sandbox.Reset();
        Directory.CreateDirectory(Sandbox.Folder);
        File.WriteAllText(StudioSettings.PathForDisplay(), "{ not json");
        Assert.Equal(DefaultPrompts.RenderStylePrompts["Morning"], StudioSettings.GetRenderPrompt("Morning"));
        Assert.Empty(StudioSettings.CustomRenderStyles());
        // A custom studio added over the broken file is listed after the built-in studios, in that
        // order.
        StudioSettings.AddCustomFormStudio("Coral", "coral forms");
        Assert.Equal(StudioSettings.Studios.Concat(new[] { "Coral" }), StudioSettings.AllFormStudios());
    }
}
