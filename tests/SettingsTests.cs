/*
 * Checks how launcher.json is read into the form's settings, how keyboard edits are saved on
 * close, and how Game's typed getters fall back. Env.Shown opens a form on the private folder that
 * Env.Clean reset. Settings() exposes the values the form holds, while Game.LoadSettings reads
 * what was saved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SettingsTests {
    [Fact]
    public void OpenChangeAndCloseKeepsTheChosenValues() {
        Env.Clean();
        Env.Write("launcher.json", "{\"height\": 1080, \"msaa\": 4, \"smaa\": true, \"screen\": \"21:9\", " +
            "\"vulkan\": true, \"volume\": 50, \"free_camera\": true, \"swimsuits\": false, \"check_updates\": false}");
        var form = Env.Shown(null);
        var shown = form.Settings();
        // The saved "21:9" is shown as Game.UltrawideShape(), not as the stored text.
        Assert.Equal(new object[] { 1080, 4, true, Game.UltrawideShape(), true, 50, true, false, false },
            new[] { "height", "msaa", "smaa", "screen", "vulkan", "volume", "free_camera", "swimsuits", "check_updates" }
                .Select(k => shown[k]));

        // To the tabs, VIDEO, into its rows: Resolution up; then AUDIO: Volume down; then close.
        Env.Key(form, Keys.Escape, Keys.E, Keys.Down, Keys.Right, Keys.Escape, Keys.E, Keys.Down, Keys.Left,
                Keys.Escape, Keys.Escape);
        // The second Escape, given at the tabs, closes the window, which saves.
        Assert.True(form.IsDisposed);
        var saved = Game.LoadSettings();
        // One step right on Resolution takes 1080 to 1440, and one step left on Volume takes 50 to
        // 25.
        Assert.Equal(1440, saved["height"]);
        Assert.Equal(25, saved["volume"]);
        Assert.Equal(true, saved["vulkan"]);
        // The Screen row showed Ultrawide throughout, so the saved shape stays.
        Assert.Equal("21:9", saved["screen"]);
    }

    [Fact]
    public void ValuesOfTheWrongTypeTakeTheFallback() {
        var s = new Dictionary<string, object> {
            { "word", "many" }, { "huge", 1e12 }, { "none", null }, { "text", "true" }, { "number", 5 } };
        // A string, a double beyond int range and null all give the fallback; only a stored int is
        // used.
        Assert.Equal(7, Game.Int(s, "word", 7));
        Assert.Equal(7, Game.Int(s, "huge", 7));
        Assert.Equal(7, Game.Int(s, "none", 7));
        // The text "true" is not a bool, so whichever fallback is passed comes back.
        Assert.True(Game.Bool(s, "text", true));
        Assert.False(Game.Bool(s, "text", false));
        Assert.Equal("x", Game.Str(s, "number", "x"));
        Assert.Equal(5, Game.Int(s, "number", 7));
    }

    [Fact]
    public void ScreenShapeComesFromTheOlderWidescreenFlag() {
        Assert.Equal("16:9", Game.ScreenShape(new Dictionary<string, object> { { "widescreen", true } }));
        Assert.Equal("4:3", Game.ScreenShape(new Dictionary<string, object>()));
        // An explicit screen wins over the older widescreen flag.
        Assert.Equal("16:10", Game.ScreenShape(new Dictionary<string, object> { { "widescreen", true }, { "screen", "16:10" } }));
    }

    [Fact]
    public void LauncherJsonThatIsNotJsonOrNullGivesTheDefaults() {
        Env.Clean();
        foreach (string text in new[] { "{ not json", "null" }) {
            Env.Write("launcher.json", text);
            // Both an unparsable file and a JSON null load as no settings, leaving the form on its
            // defaults.
            Assert.Empty(Game.LoadSettings());
            using (var form = new LauncherForm(null)) {
                Assert.Equal(100, form.Settings()["volume"]);
                Assert.Equal(true, form.Settings()["swimsuits"]);
            }
        }
    }

    [Fact]
    public void DefaultSettingResetsOnlyItsOwnPage() {
        Env.Clean();
        Env.Write("launcher.json", "{\"msaa\": 8, \"smaa\": true, \"screen\": \"16:9\", \"vulkan\": true, \"volume\": 0}");
        var form = Env.Shown(null);
        // VIDEO's last row is Default Setting.
        Env.Key(form, Keys.Escape, Keys.E, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
        var s = form.Settings();
        Assert.Equal(1, s["msaa"]);
        Assert.Equal(false, s["smaa"]);
        Assert.Equal("4:3", s["screen"]);
        Assert.Equal(false, s["vulkan"]);
        // Volume lives on the AUDIO page, so its 0 survives the reset.
        Assert.Equal(0, s["volume"]);
        form.Dispose();
    }
}
