/*
 * Works the settings dialog through its WinForms buttons, opened from the studio panel, and
 * asserts both the stored settings and the messages shown. xUnit makes a new instance per test, so
 * each test starts with only the RunComfy token "rc-saved" saved. The InSettings overloads open
 * Settings on a tab by index, hand the form and its dialog to the test body, and then press Close.
 * The overload without a panel also opens and closes its own studio.
 */
using Eto.Forms;
using swf = System.Windows.Forms;

namespace HumaniseRhino.Tests;

/// <summary>
/// Opens Settings from the studio window's gear button and works each tab as a user does.
/// </summary>
public class SettingsWindowTests
{
    /// <summary>
    /// Passed to Ui.Ok on every Press; each test compares it with the full ordered list of expected
    /// messages.
    /// </summary>
    private readonly List<string> _said = new();

    public SettingsWindowTests() => Sandbox.Reset(("RunComfyToken", "rc-saved"));

    private static void InSettings(StudioPanel panel, int tab, Action<swf.Form, SettingsDialog> use) =>
        Ui.Answer(() => Ui.Button((swf.Form)panel.ControlObject, "⚙").PerformClick(), settings =>
        {
            Ui.Run(() => Ui.Find<swf.TabControl>(settings, t => true).SelectedIndex = tab);
            use(settings, Ui.Get(() => Ui.Widget<SettingsDialog>(settings)));
            Ui.Run(() => Ui.Button(settings, "Close").PerformClick());
        });

    private static void InSettings(int tab, Action<swf.Form, SettingsDialog> use)
    {
        var panel = Ui.Studio();
        InSettings(panel, tab, use);
        Ui.Run(panel.Close);
    }

    private void Press(swf.Form settings, string button) => Ui.Answer(() => Ui.Button(settings, button).PerformClick(), Ui.Ok(_said));

    [Fact]
    public void API_keys_show_the_saved_key_save_typed_ones_reset_to_defaults_and_check_the_connection()
    {
        InSettings(0, (settings, dialog) =>
        {
            var keys = Ui.Field<Dictionary<string, TextBox>>(dialog, "_keyEdits");
            Assert.Equal("rc-saved", Ui.Get(() => keys["RunComfyToken"].Text));
            // The token is typed with spaces around it and read back as "rc-typed", so saving
            // trims it.
            Ui.Run(() => { keys["RunComfyToken"].Text = " rc-typed "; keys["OpenAIKey"].Text = "sk-typed"; });
            Press(settings, "Save keys");
            Assert.Equal(("rc-typed", "sk-typed"), (StudioSettings.EffectiveCredential("RunComfyToken"), StudioSettings.EffectiveCredential("OpenAIKey")));

            Press(settings, "Check RunComfy connection");
            // Reset to defaults empties the field but keeps the saved token, yet the next check
            // fails asking for the token. So the connection check uses the field's text, not the
            // saved key.
            Ui.Run(() => Ui.Button(settings, "Reset to defaults").PerformClick());
            Assert.Equal("", Ui.Get(() => keys["RunComfyToken"].Text));
            Assert.Equal("rc-typed", StudioSettings.EffectiveCredential("RunComfyToken"));
            Press(settings, "Check RunComfy connection");
        });
        Assert.Equal(new[] { "API keys saved and applied.", "RunComfy accepted the API token.", "Connection check failed: Add the RunComfy API token first." }, _said);
    }

    [Fact]
    public void A_saved_render_prompt_is_kept_until_reset()
    {
        InSettings(1, (settings, dialog) =>
        {
            var morning = Ui.Field<Dictionary<string, TextArea>>(dialog, "_renderEdits")["Morning"];
            Ui.Run(() => morning.Text = "Golden hour glow.");
            // The lower-case save and reset buttons act on this prompt. Reset clears the edited
            // flag and restores the default text, and only the save adds a message.
            Press(settings, "save");
            Assert.Equal("Golden hour glow.", StudioSettings.GetRenderPrompt("Morning"));
            Assert.True(StudioSettings.IsRenderPromptEdited("Morning"));
            Ui.Run(() => Ui.Button(settings, "reset").PerformClick());
            Assert.False(StudioSettings.IsRenderPromptEdited("Morning"));
            Assert.Equal(StudioSettings.RenderPromptDefault("Morning"), Ui.Get(() => morning.Text));
        });
        Assert.Equal(new[] { "Morning prompt saved." }, _said);
    }

    [Fact]
    public void A_custom_style_needs_a_new_name_and_a_prompt_shows_in_the_render_menu_and_can_be_deleted()
    {
        var panel = Ui.Studio();
        // The same panel stays open across both visits, so its render-style drop-down can be
        // checked first for the new style and then for its removal.
        InSettings(panel, 2, (settings, dialog) =>
        {
            // The first press has both fields empty and the second uses a built-in name. Only the
            // third, with a new name and the kept prompt, adds the style.
            Press(settings, "Add style");
            Ui.Run(() => { Ui.Field<TextBox>(dialog, "_newName").Text = "Morning"; Ui.Field<TextArea>(dialog, "_newPrompt").Text = "teal glass"; });
            Press(settings, "Add style");
            Ui.Run(() => Ui.Field<TextBox>(dialog, "_newName").Text = "Copper Dusk");
            Press(settings, "Add style");
        });
        Assert.Equal(new[] { "Name and prompt are both required.", "That name matches a built-in style. Pick another.", "Added 'Copper Dusk' to Render styles." }, _said);
        Assert.Contains("Copper Dusk", Ui.Get(() => Ui.Field<DropDown>(panel, "_renderStyleDropDown").Items.Select(i => i.Text).ToList()));
        Assert.Equal("teal glass", StudioSettings.CustomRenderStyles()["Copper Dusk"]);

        InSettings(panel, 2, (settings, _) => Ui.Run(() => Ui.Button(settings, "delete").PerformClick()));
        Assert.Empty(StudioSettings.CustomRenderStyles());
        Assert.DoesNotContain("Copper Dusk", Ui.Get(() => Ui.Field<DropDown>(panel, "_renderStyleDropDown").Items.Select(i => i.Text).ToList()));
        Ui.Run(panel.Close);
    }
}
