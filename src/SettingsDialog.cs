/*
 * Builds a modal settings window with three tabs: API credentials, editable per-style render
 * prompts, and user-defined render styles. Each tab is built once in the constructor, and its
 * controls are stored in fields or dictionaries so that click handlers can read them later. Every
 * load, save, reset and delete goes through StudioSettings, and the dialog keeps no settings of
 * its own. Text typed into a box is persisted only when its tab's save, add or connection-check
 * button is pressed, so closing the dialog drops unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;

namespace HumaniseRhino
{
    /// <summary>
    /// Settings dialog: API keys, editable render prompts, custom render
    /// styles.
    /// </summary>
    public class SettingsDialog : Dialog
    {
        // Dark palette.
        static readonly Color BgDeep    = Color.FromArgb(12, 12, 16);
        static readonly Color BgInput   = Color.FromArgb(24, 24, 28);
        static readonly Color BravotiaRed    = Color.FromArgb(170, 30, 35);
        static readonly Color Amber     = Color.FromArgb(210, 175, 80);
        static readonly Color Red       = Color.FromArgb(200, 70, 60);
        static readonly Color TextPrim  = Color.FromArgb(220, 220, 225);
        static readonly Color TextDim   = Color.FromArgb(120, 120, 130);
        static readonly Color TextMuted = Color.FromArgb(80, 80, 90);
        static readonly Color Border    = Color.FromArgb(45, 45, 55);

        /// <summary>
        /// Credential text boxes keyed by the StudioSettings key, filled by BuildKeysTab and read
        /// by the reset, save and connection-check handlers.
        /// </summary>
        private readonly Dictionary<string, TextBox> _keyEdits;
        /// <summary>
        /// Prompt editors keyed by render style name, one for each style shown on the Render
        /// Prompts tab; the per-style reset and save handlers look them up by the captured name.
        /// </summary>
        private readonly Dictionary<string, TextArea> _renderEdits;
        private readonly Dictionary<string, TextArea> _studioEdits;
        /// <summary>
        /// The new-style inputs are assigned in BuildCustomTab, so they stay null until the
        /// constructor has built that tab.
        /// </summary>
        private TextBox _newName;
        private DropDown _newTheme;
        private TextArea _newPrompt;
        /// <summary>
        /// Container for the saved-styles rows; RebuildCustomList empties and refills it, so it
        /// must be assigned before the first rebuild.
        /// </summary>
        private StackLayout _customList;

        public SettingsDialog()
        {
            // The dictionaries must exist before the Build*Tab calls below, because those methods
            // fill them.
            _keyEdits = new Dictionary<string, TextBox>();
            _renderEdits = new Dictionary<string, TextArea>();
            _studioEdits = new Dictionary<string, TextArea>();

            Title = "Humanise — Settings";
            BackgroundColor = BgDeep;
            MinimumSize = new Size(680, 600);
            Size = new Size(720, 640);
            Resizable = true;

            // Centres the default 720x640 size in the primary screen's working area. For an area
            // of 1920x1040 at (0,0), the location is (600,200). If the area is narrower or shorter
            // than the dialog, the negative offset is clamped to the area's left or top edge, so
            // the title bar stays on screen. When no primary screen is reported, the platform
            // default position is used.
            var screen = Screen.PrimaryScreen;
            if (screen != null)
            {
                var area = screen.WorkingArea;
                int cx = (int)(area.X + (area.Width - 720f) / 2f);
                int cy = (int)(area.Y + (area.Height - 640f) / 2f);
                Location = new Point(Math.Max((int)area.X, cx),
                                     Math.Max((int)area.Y, cy));
            }

            var tabs = new TabControl();
            tabs.Pages.Add(new TabPage { Text = "API Keys", Content = BuildKeysTab() });
            tabs.Pages.Add(new TabPage { Text = "Render Prompts", Content = BuildRenderPromptsTab() });
            tabs.Pages.Add(new TabPage { Text = "Custom Styles", Content = BuildCustomTab() });

            var closeBtn = new Button
            {
                Text = "Close",
                BackgroundColor = Amber,
                TextColor = BgDeep,
            };
            // Only closes the dialog; it does not save any edits.
            closeBtn.Click += (s, e) => Close();

            // The tabs item expands to take all spare height, and the null expanding item in the
            // bottom row pushes Close to the right edge.
            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                Padding = new Padding(10),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = {
                    new StackLayoutItem(tabs, expand: true),
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items = {
                            new StackLayoutItem(null, expand: true),
                            closeBtn,
                        }
                    },
                }
            };
        }

        // ==============================================================
        // API KEYS TAB
        // ==============================================================
        private Control BuildKeysTab()
        {
            var grid = new DynamicLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(6, 6),
            };

            // The settings path from StudioSettings is shown so the user can find the stored file.
            grid.Add(Muted(
                "This release includes publisher API access. Leave the defaults to use it.\n" +
                "Optional personal overrides are saved for your Windows account. Settings: "
                + StudioSettings.PathForDisplay()));

            // Adds one labelled row per StudioSettings.KeyLabels entry. Each box opens with the
            // effective credential, meaning the saved override or the default, as returned by
            // EffectiveCredential.
            foreach (var lbl in StudioSettings.KeyLabels)
            {
                string key = lbl.Key;
                string label = lbl.Label;
                var edit = new TextBox
                {
                    Text = StudioSettings.EffectiveCredential(key),
                    BackgroundColor = BgInput,
                    TextColor = TextPrim,
                    Width = 420,
                };
                _keyEdits[key] = edit;
                grid.AddRow(
                    new Label { Text = label, TextColor = TextPrim, VerticalAlignment = VerticalAlignment.Center, Width = 170 },
                    edit);
            }

            // --- Buttons ---
            var resetKeysBtn = SmallBtn("Reset to defaults", TextDim);
            // Fills every box with its StudioSettings default but does not save; the user must
            // still press Save keys or run the connection check.
            resetKeysBtn.Click += (s, e) =>
            {
                foreach (var lbl in StudioSettings.KeyLabels)
                    _keyEdits[lbl.Key].Text = StudioSettings.DefaultFor(lbl.Key);
            };
            var saveKeysBtn = SmallBtn("Save keys", Amber);
            saveKeysBtn.Click += (s, e) =>
            {
                // Each value is trimmed before saving, so stray spaces or newlines pasted around a
                // key are not stored.
                foreach (var kv in _keyEdits)
                    StudioSettings.SaveCredential(kv.Key, kv.Value.Text.Trim());
                MessageBox.Show(this, "API keys saved and applied.", "Humanise", MessageBoxType.Information);
            };
            grid.AddRow(null);
            var connectionBtn = SmallBtn("Check RunComfy connection", Amber);
            // Saves all edited keys first, in the same way as Save keys, so a check also commits
            // the typed values even when it fails. The button is disabled during the await so that
            // a second click cannot start another check, and the finally block enables it again on
            // success, failure or timeout.
            connectionBtn.Click += async (s, e) =>
            {
                foreach (var kv in _keyEdits)
                    StudioSettings.SaveCredential(kv.Key, kv.Value.Text.Trim());
                connectionBtn.Enabled = false;
                try
                {
                    using var client = new StudioClient();
                    // The token cancels after 30 seconds. A cancellation or any other exception
                    // from the client reaches the catch below and is reported as a failed check
                    // instead of escaping the async event handler.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    string result = await client.CheckConnectionAsync(timeout.Token);
                    MessageBox.Show(this, result, "Humanise", MessageBoxType.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Connection check failed: " + ex.Message, "Humanise", MessageBoxType.Information);
                }
                finally { connectionBtn.Enabled = true; }
            };
            grid.AddRow(resetKeysBtn, connectionBtn, saveKeysBtn);

            return Scroll(grid);
        }

        // ==============================================================
        // RENDER PROMPTS TAB
        // ==============================================================
        private Control BuildRenderPromptsTab()
        {
            var grid = new DynamicLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(6, 8),
            };

            grid.Add(Muted("Edit the prompts sent to GPT Image 2. Style Transfer uses a reference image."));

            // Builds one titled editor per render style, each with its own reset and save buttons
            // that act only on that style.
            foreach (string name in StudioSettings.RenderStyles)
            {
                // Style Transfer is driven by a reference image rather than an editable prompt, so
                // it gets no editor.
                if (name == "Style Transfer") continue;  // uses reference image, hardcoded
                var edit = new TextArea
                {
                    Text = StudioSettings.GetRenderPrompt(name),
                    BackgroundColor = BgInput,
                    TextColor = TextPrim,
                    Height = 80,
                    Wrap = true,
                };
                _renderEdits[name] = edit;
                var resetBtn = SmallBtn("reset", TextDim);
                // Each handler below binds its own copy of the style name, so every button acts on
                // the style it sits beside.
                string captured = name;
                resetBtn.Click += (s, e) =>
                {
                    // Clears the stored override first, then shows the default text, so the editor
                    // matches what will be used.
                    StudioSettings.ResetRenderPrompt(captured);
                    _renderEdits[captured].Text = StudioSettings.RenderPromptDefault(captured);
                };
                var saveBtn = SmallBtn("save", Amber);
                saveBtn.Click += (s, e) =>
                {
                    // Saves the text as typed, without trimming, unlike the credentials.
                    StudioSettings.SaveRenderPrompt(captured, _renderEdits[captured].Text);
                    MessageBox.Show(this, captured + " prompt saved.", "Humanise", MessageBoxType.Information);
                };
                grid.Add(GroupBox(name, edit, resetBtn, saveBtn));
            }

            return Scroll(grid);
        }

        // ==============================================================
        // CUSTOM STYLES TAB
        // ==============================================================
        private Control BuildCustomTab()
        {
            var grid = new DynamicLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(6, 8),
            };

            grid.Add(Muted("Create a named rendering style. Form and Facade use the fixed Humanize prompts."));

            _newName = new TextBox { BackgroundColor = BgInput, TextColor = TextPrim };
            _newTheme = new DropDown { BackgroundColor = BgInput, TextColor = TextPrim };
            // Only Render is added here, so index 0 is the only choice and AddCustom maps it to
            // the Render theme.
            _newTheme.Items.Add("Render");
            _newTheme.SelectedIndex = 0;
            _newPrompt = new TextArea { BackgroundColor = BgInput, TextColor = TextPrim, Height = 80, Wrap = true };

            var addBtn = SmallBtn("Add style", Amber);
            addBtn.Click += (s, e) => AddCustom();

            var newRow = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Items =
                {
                    new StackLayoutItem(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Items =
                        {
                            new Label { Text = "Name:", TextColor = TextPrim },
                            new StackLayoutItem(_newName, expand: true),
                            new Label { Text = "Theme:", TextColor = TextPrim },
                            _newTheme,
                        }
                    }),
                    _newPrompt,
                    new StackLayoutItem(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items = { new StackLayoutItem(null, expand: true), addBtn }
                    }),
                }
            };

            // The add form sits above the saved list, and RebuildCustomList fills that list on the
            // first build.
            grid.Add(TitledBox("New custom style", newRow, BravotiaRed));

            _customList = new StackLayout { Orientation = Orientation.Vertical, Spacing = 4 };
            RebuildCustomList();
            grid.Add(TitledBox("Saved custom styles", _customList, Amber));

            return Scroll(grid);
        }

        /// <summary>
        /// Validates the new style and stores it, then clears the inputs and refreshes the list.
        /// Validation stops at the first failure and keeps the typed text so it can be corrected.
        /// </summary>
        private void AddCustom()
        {
            // Null text is turned into an empty string before trimming, so a whitespace-only name
            // or prompt counts as empty.
            string name = (_newName.Text ?? "").Trim();
            string prompt = (_newPrompt.Text ?? "").Trim();
            // Index 1 selects Form Finding; any other index, including the single Render item,
            // gives Render.
            string theme = _newTheme.SelectedIndex == 1 ? "Form Finding" : "Render";
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(prompt))
            {
                MessageBox.Show(this, "Name and prompt are both required.", "Humanise", MessageBoxType.Information);
                return;
            }
            // Built-in names are compared with exact, case-sensitive string equality against both
            // the render styles and the studios. For example, "Style Transfer" is rejected, but
            // "style transfer" is not.
            if (Array.IndexOf(StudioSettings.RenderStyles, name) >= 0 ||
                Array.IndexOf(StudioSettings.Studios, name) >= 0)
            {
                MessageBox.Show(this, "That name matches a built-in style. Pick another.", "Humanise", MessageBoxType.Information);
                return;
            }
            if (theme == "Render") StudioSettings.AddCustomRenderStyle(name, prompt);
            else StudioSettings.AddCustomFormStudio(name, prompt);
            // The inputs are cleared only after a successful add, so a rejected entry stays
            // editable.
            _newName.Text = "";
            _newPrompt.Text = "";
            RebuildCustomList();
            MessageBox.Show(this, "Added '" + name + "' to " + theme + " styles.", "Humanise", MessageBoxType.Information);
        }

        /// <summary>
        /// Rebuilds the saved-styles rows from current StudioSettings data each time, rather than
        /// patching single rows, so the UI always reflects what is stored after an add or delete.
        /// </summary>
        private void RebuildCustomList()
        {
            _customList.Items.Clear();
            // Entries are collected as (theme, name, prompt) tuples so that each row and its
            // delete handler know which store the entry came from. Only CustomRenderStyles is read
            // here, so every entry gets the Render theme.
            var all = new List<(string Theme, string Name, string Prompt)>();
            foreach (var kv in StudioSettings.CustomRenderStyles())
                all.Add(("Render", kv.Key, kv.Value));
            // An empty store shows a muted placeholder instead of an empty box.
            if (all.Count == 0)
            {
                _customList.Items.Add(new Label { Text = "(none yet)", TextColor = TextMuted });
                return;
            }
            foreach (var entry in all)
            {
                // Copies the tuple fields into locals so each delete handler keeps its own theme
                // and name.
                string cTheme = entry.Theme, cName = entry.Name;
                var deleteBtn = SmallBtn("delete", Red);
                deleteBtn.Click += (s, e) =>
                {
                    // Deletes from the store that matches the row's theme, then rebuilds the whole
                    // list. This removes the row along with the button that was clicked.
                    if (cTheme == "Render") StudioSettings.DeleteCustomRenderStyle(cName);
                    else StudioSettings.DeleteCustomFormStudio(cName);
                    RebuildCustomList();
                };
                _customList.Items.Add(new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        new StackLayoutItem(new Label
                        {
                            Text = "[" + entry.Theme + "]  " + entry.Name,
                            Font = new Font("Consolas", 8f, FontStyle.Bold),
                            TextColor = TextPrim,
                            ToolTip = entry.Prompt,
                        }, expand: true),
                        deleteBtn,
                    }
                });
            }
        }

        // ==============================================================
        // HELPERS
        // ==============================================================
        private Label Muted(string t)
        {
            // Small, dim, word-wrapped label used for the explanatory text at the top of each tab.
            return new Label
            {
                Text = t,
                Font = new Font("Consolas", 7f),
                TextColor = TextDim,
                Wrap = WrapMode.Word,
            };
        }

        /// <summary>
        /// Compact button on the input background; only the text colour changes, to tell neutral,
        /// primary and delete actions apart.
        /// </summary>
        private Button SmallBtn(string text, Color fg)
        {
            return new Button
            {
                Text = text,
                BackgroundColor = BgInput,
                TextColor = fg,
                Font = new Font("Consolas", 7f, FontStyle.Bold),
                Height = 24,
            };
        }

        /// <summary>
        /// Titled panel holding an editor, with its reset and save buttons pushed to the right by
        /// an expanding null item.
        /// </summary>
        private Control GroupBox(string title, Control body, Button reset, Button save)
        {
            return new Panel
            {
                Padding = new Padding(6),
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 4,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new Label { Text = title, Font = new Font("Consolas", 9f, FontStyle.Bold), TextColor = Amber },
                        new StackLayoutItem(body),
                        new StackLayoutItem(new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 4,
                            Items = { new StackLayoutItem(null, expand: true), reset, save }
                        }),
                    }
                }
            };
        }

        /// <summary>
        /// Titled panel with no buttons, used on the Custom Styles tab; the caller picks the title
        /// colour.
        /// </summary>
        private Control TitledBox(string title, Control body, Color titleColor)
        {
            return new Panel
            {
                Padding = new Padding(6),
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 4,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new Label { Text = title, Font = new Font("Consolas", 9f, FontStyle.Bold), TextColor = titleColor },
                        new StackLayoutItem(body),
                    }
                }
            };
        }

        /// <summary>
        /// Wraps a tab's content so that long lists or many prompt editors scroll inside the tab
        /// instead of growing the dialog.
        /// </summary>
        private Control Scroll(Control inner)
        {
            return new Scrollable
            {
                Content = inner,
                BackgroundColor = BgDeep,
                Border = BorderType.None,
            };
        }
    }
}
