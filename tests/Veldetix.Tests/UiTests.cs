/*
 * Drives the palette panel and its dialogs as a user would, against the shared host fixture, then
 * checks the effects through the host's JSON operations and the authoring stores. Tools are
 * created with Save. Panel state is read through H.Ui so it runs on the UI queue. ClickRow finds a
 * tool's row by its label and clicks a button a fixed number of places after it, while a driver
 * callback answers each modal that opens. The favourites test also launches a separate host
 * process twice on a copied configuration folder and inspects the files it leaves behind.
 */
using System.Diagnostics;
using System.Text.Json;
using Eto.Forms;
using Rhino;
using Veldetix.Authoring;
using Veldetix.Ui;

namespace Veldetix.Tests;

/// <summary>
/// xUnit does not run tests in parallel within one collection, so these tests share one HostFixture
/// and its document one at a time.
/// </summary>
[Collection("host")]
public class UiTests
{
    private readonly HostFixture H;
    public UiTests(HostFixture h) => H = h;

    /// <summary>
    /// Each saved tool gets the description "d", which the metadata test uses as the unchanged
    /// baseline after a cancel or a refused save.
    /// </summary>
    private void Save(string name) => H.Ok(JsonSerializer.Serialize(new { op = "save_tool", args = new { name, source = "public class Tool { public static string Run(){ return \"" + name + "\"; } }", description = "d", agent_description = "a" } }));

    // The panel's controls, after the UI queue has run (its refresh is posted there).
    private List<Control> PanelControls() => H.Ui(() => ((VeldetixPalettePanel)Rhino.UI.Panels.GetPanel(VeldetixPalettePanel.PanelId)).Children.ToList());

    // Clicks the button `offset` places after the tool's label in the panel (1 run, 2 metadata, 3 favourite),
    // with `driver` acting as the user on every modal that shows.
    private void ClickRow(string name, int offset, Func<object, DialogResult> driver) => H.Ui(() =>
    {
        var kids = ((VeldetixPalettePanel)Rhino.UI.Panels.GetPanel(VeldetixPalettePanel.PanelId)).Children.ToList();
        // Matching the label's first space-separated word exactly, rather than using StartsWith,
        // keeps "UI_META" from matching the row of "UI_META2".
        int i = kids.FindIndex(c => c is Label l && l.Text.Split(' ')[0] == name);
        // The driver is cleared in finally, so it cannot answer modals for a later click even when
        // this click throws.
        Application.Instance.Driver = driver;
        try { ((Button)kids[i + offset]).PerformClick(); } finally { Application.Instance.Driver = null; }
    });

    private static Button Btn(Window w, string text) => w.Children.OfType<Button>().First(b => b.Text == text);

    /// <summary>
    /// Robohino toggles the palette, so it is sent only when the panel is hidden; sending it while
    /// the panel is visible would close it.
    /// </summary>
    private void Open() { if (!H.Ui(() => Rhino.UI.Panels.IsPanelVisible(VeldetixPalettePanel.PanelId))) H.Command("Robohino"); }

    [Fact]
    public void PaletteTogglesListsToolsAndRefreshes()
    {
        Save("UI_PAL_A");
        // Forces a known hidden state first, so the next Robohino is guaranteed to open the panel
        // and report "palette aperta".
        if (H.Ui(() => Rhino.UI.Panels.IsPanelVisible(VeldetixPalettePanel.PanelId))) H.Command("Robohino");
        Assert.Contains("palette aperta", H.Command("Robohino"));
        Assert.Contains(PanelControls(), c => c is Label l && l.Text.StartsWith("UI_PAL_A"));
        // The panel is already open here, so the new tool must appear through the posted refresh
        // alone, without reopening the panel.
        Save("UI_PAL_B");
        Assert.Contains(PanelControls(), c => c is Label l && l.Text.StartsWith("UI_PAL_B"));
        // No modal is expected for a run, so no driver is supplied.
        ClickRow("UI_PAL_B", 1, null);   // Esegui runs the tool (logged)
        // Exactly one log entry proves the click ran the tool once.
        Assert.Single(H.Ok("""{"op":"read_execution_logs","args":{"name":"UI_PAL_B"}}""").GetProperty("stato_post").GetProperty("logs").EnumerateArray());
        Assert.Contains("palette chiusa", H.Command("Robohino"));
        Assert.False(H.Ui(() => Rhino.UI.Panels.IsPanelVisible(VeldetixPalettePanel.PanelId)));
        Save("UI_PAL_C");   // while hidden
        // Reopening must list UI_PAL_C even though it was saved while the panel was hidden.
        H.Command("Robohino");
        Assert.Contains(PanelControls(), c => c is Label l && l.Text.StartsWith("UI_PAL_C"));
        // Closes the palette again, leaving it hidden.
        H.Command("Robohino");
    }

    [Fact]
    public void MetadataDialogSavesRenamesRefusesAndCancels()
    {
        Save("UI_META");
        Open();
        // A 600x300 source image: the import keeps the 2:1 ratio at width 256, so the stored icon
        // is expected to be 256x128 below.
        var png = Path.Combine(Directory.CreateDirectory(H.DataDir).FullName, "big.png");
        using (var b = new System.Drawing.Bitmap(600, 300)) b.Save(png, System.Drawing.Imaging.ImageFormat.Png);

        // Cancel: nothing changes.
        ClickRow("UI_META", 2, o => { if (o is Dialog d) { d.Children.OfType<TextArea>().First().Text = "x"; Btn(d, "Cancel").PerformClick(); } return DialogResult.Ok; });
        // After Cancel, the description is still the "d" set by Save, although the text area was
        // edited.
        Assert.Equal("d", PromotionManager.Get("UI_META").Description);

        // Rename to a core verb: error box, nothing saved.
        var boxes = new List<string>();
        // Every MessageBox text is recorded. Save with the name "ping" raises the error box and
        // leaves the dialog open, so Cancel is clicked to close it.
        ClickRow("UI_META", 2, o =>
        {
            if (o is MessageBox m) boxes.Add(m.Text);
            if (o is Dialog d)
            {
                d.Children.OfType<TextBox>().First().Text = "ping";
                d.Children.OfType<TextArea>().First().Text = "nuova";
                Btn(d, "Save").PerformClick();
                Btn(d, "Cancel").PerformClick();
            }
            return DialogResult.Ok;
        });
        Assert.Contains(boxes, t => t.StartsWith("Rinomina fallita") && t.Contains("verbo core"));
        Assert.Equal("d", PromotionManager.Get("UI_META").Description);

        // Name, descriptions, tier skill, partition and a 600x300 PNG, then Save.
        ClickRow("UI_META", 2, o =>
        {
            // This modal comes from "Carica immagine...". Its first filter must accept .png, and
            // the test image is picked.
            if (o is OpenFileDialog f) { Assert.Contains(f.Filters[0].Extensions, e => e == ".png"); f.FileName = png; }
            if (o is Dialog d)
            {
                // Relies on the dialog's control order: the first TextBox holds the name and the
                // second the partition; the first TextArea holds the user description and the
                // second the agent description, as the manifest checks confirm.
                var texts = d.Children.OfType<TextBox>().ToList();
                var areas = d.Children.OfType<TextArea>().ToList();
                texts[0].Text = "UI_META2"; texts[1].Text = "gruppo";
                areas[0].Text = "per l'utente"; areas[1].Text = "per l'agente";
                // Choosing index 1 on the first drop-down is what makes list_user_tools report the
                // tool as promoted below.
                d.Children.OfType<DropDown>().First().SelectedIndex = 1;
                Btn(d, "Carica immagine...").PerformClick();
                Btn(d, "Save").PerformClick();
            }
            return DialogResult.Ok;
        });
        var t = H.Ok("""{"op":"list_user_tools"}""").GetProperty("stato_post").GetProperty("tools").EnumerateArray().First(x => x.GetProperty("name").GetString() == "UI_META2");
        Assert.True(t.GetProperty("promoted").GetBoolean());
        Assert.Equal("per l'agente", t.GetProperty("agent_description").GetString());
        var m = ToolRegistryStore.LoadManifest("UI_META2");
        // The manifest stores the user description and the partition; the agent description is
        // checked separately through list_user_tools.
        Assert.Equal(("per l'utente", "gruppo"), (m.Description, m.Partition));
        Assert.Contains("UI_META2", H.Ok("""{"op":"dispatch_user_tool","args":{"name":"UI_META2"}}""").ToString());
        // 600x300 scaled to width 256 gives 300 × 256/600 = 128 for the height.
        using (var icon = new System.Drawing.Bitmap(ToolRegistryStore.IconPath("UI_META2"))) Assert.Equal((256, 128), (icon.Width, icon.Height));

        // Remove icon deletes it.
        ClickRow("UI_META2", 2, o => { if (o is Dialog d) { Btn(d, "Rimuovi icona").PerformClick(); Btn(d, "Save").PerformClick(); } return DialogResult.Ok; });
        // Once "Rimuovi icona" is saved, no icon path is left for the tool.
        Assert.Null(ToolRegistryStore.GetIconPath("UI_META2"));
    }

    [Fact]
    public void FavouriteShowsNoticeUntilSuppressedAndShutdownWritesToolbar()
    {
        Save("UI_FAV");
        Open();
        var notices = new List<string>();
        // Builds a driver that records each notice's title, sets the dialog's first checkbox to
        // dontShow, and clicks OK.
        Func<object, DialogResult> user(bool dontShow) => o =>
        {
            if (o is Dialog d) { notices.Add(d.Title); d.Children.OfType<CheckBox>().First().Checked = dontShow; Btn(d, "OK").PerformClick(); }
            return DialogResult.Ok;
        };
        ClickRow("UI_FAV", 3, user(false));
        Assert.True(PromotionManager.Get("UI_FAV").IsFavorite);
        ClickRow("UI_FAV", 3, user(true));
        Assert.False(PromotionManager.Get("UI_FAV").IsFavorite);
        ClickRow("UI_FAV", 3, user(false));
        // Three clicks produce only two notices: the second click ticks the checkbox, so the third
        // click shows none.
        Assert.Equal(new[] { "Robohino - Favorites", "Robohino - Favorites" }, notices);
        Assert.True(PromotionManager.Get("UI_FAV").IsFavorite);

        // A restart (the host example on a copy of this data): the suppression is kept, shutdown writes the
        // toolbar with the favourite's macro, and the next start's CaptureLiveSet sees it.
        var dir = Path.Combine(H.DataDir, "fav-restart");
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        CopyDir(Path.Combine(appData, "McNeel"), Path.Combine(dir, "config", "McNeel"));
        // The toolbar file's location relative to app data, rebased under the copied config
        // folder. When app data is empty, the current directory is used as the base.
        var rui = Path.Combine(dir, "config", Path.GetRelativePath(Path.GetFullPath(appData.Length > 0 ? appData : "."), Path.GetFullPath(FavoritesToolbar.RuiPath)));
        string Run()
        {
            var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RhinoHost.dll"))
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            // The XDG variables point the child host at the copy, so its settings and toolbar
            // writes land under dir.
            psi.Environment["XDG_CONFIG_HOME"] = Path.GetFullPath(Path.Combine(dir, "config"));
            psi.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(dir, "data")).FullName;
            psi.Environment["VELDETIX_PORT"] = "0";
            using var p = Process.Start(psi);
            // Stdin is closed, and output is read to the end before waiting, so the child cannot
            // block on a full pipe; it gets 60 seconds to exit.
            p.StandardInput.Close();
            var o = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            return o;
        }
        // Without a toolbar file, the first run starts with 0 tools and writes the favourite's
        // macro at shutdown.
        File.Delete(rui);
        Assert.Contains("favorites: toolbar con 0 tool", Run());
        Assert.Contains("_RobohinoRunTool UI_FAV", File.ReadAllText(rui));
        // The second start reads that toolbar back, so UI_FAV appears in its live set.
        Assert.Matches("favorites: toolbar con \\d+ tool \\(.*UI_FAV", Run());
        var settings = Directory.GetFiles(Path.Combine(dir, "config"), "settings.json", SearchOption.AllDirectories).Single();
        // The suppression ticked in the UI survives in the copied settings, and exactly one
        // settings.json must exist.
        Assert.Contains("\"fav_restart_notice_off\":true", File.ReadAllText(settings));
    }

    private static void CopyDir(string src, string dst)
    {
        // Copies files only, creating each target folder on the way and overwriting existing
        // files.
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var t = Path.Combine(dst, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(t));
            File.Copy(f, t, true);
        }
    }
}
