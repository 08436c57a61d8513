namespace HumaniseRhino.Tests;

public class StudioSettingsTests
{
    [Fact]
    public void A_saved_key_overrides_the_bundled_default_and_a_blank_one_falls_back()
    {
        Sandbox.Reset();
        Assert.Equal("", StudioSettings.DefaultFor("FluxKey"));
        StudioSettings.SaveCredential("FluxKey", "mine");
        Assert.Equal("mine", StudioSettings.EffectiveCredential("FluxKey"));
        Assert.Equal("mine", StudioSettings.FluxKey);
        StudioSettings.SaveCredential("FluxKey", "");
        Assert.Equal(StudioSettings.DefaultFor("FluxKey"), StudioSettings.FluxKey);
        Assert.Equal(StudioSettings.KeyLabels.Select(k => k.Key).OrderBy(k => k), new[] { "FluxKey", "OpenAIKey", "OpenAIOrganization", "RunComfyToken" });
    }

    [Fact]
    public void Prompts_and_custom_styles_survive_in_the_settings_file_until_reset_or_deleted()
    {
        Sandbox.Reset();
        StudioSettings.SaveRenderPrompt("Night", "moonlit");
        StudioSettings.AddCustomRenderStyle("Copper", "copper skin");
        Assert.True(File.Exists(StudioSettings.PathForDisplay()));
        Assert.True(StudioSettings.IsRenderPromptEdited("Night"));
        Assert.Equal("moonlit", StudioSettings.GetRenderPrompt("Night"));
        Assert.Equal(StudioSettings.RenderStyles.Concat(new[] { "Copper" }), StudioSettings.AllRenderStyles());
        Assert.Equal("Style Transfer", StudioSettings.RenderStyles.Last());

        StudioSettings.ResetRenderPrompt("Night");
        StudioSettings.DeleteCustomRenderStyle("Copper");
        Assert.False(StudioSettings.IsRenderPromptEdited("Night"));
        Assert.Equal(DefaultPrompts.RenderStylePrompts["Night"], StudioSettings.GetRenderPrompt("Night"));
        Assert.False(StudioSettings.IsCustomRenderStyle("Copper"));
    }

    [Fact]
    public void A_broken_settings_file_gives_the_defaults()
    {
        Sandbox.Reset();
        Directory.CreateDirectory(Sandbox.Folder);
        File.WriteAllText(StudioSettings.PathForDisplay(), "{ not json");
        Assert.Equal(DefaultPrompts.RenderStylePrompts["Morning"], StudioSettings.GetRenderPrompt("Morning"));
        Assert.Empty(StudioSettings.CustomRenderStyles());
        StudioSettings.AddCustomFormStudio("Coral", "coral forms");
        Assert.Equal(StudioSettings.Studios.Concat(new[] { "Coral" }), StudioSettings.AllFormStudios());
    }
}
