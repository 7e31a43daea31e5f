using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class BuildTests {
    [Fact]
    public void BuildFromADiscFolderInstallsItsVersion() {
        Env.Clean();
        string disc = Env.Disc("usa", "default.xbe", "intro.xmv");
        var form = Env.Shown(disc);
        // The disc from the command line puts the focus on Build.
        Env.Key(form, Keys.Enter);
        var notices = new HashSet<string>();
        Env.Pump(() => { notices.Add(Env.Field<string>(form, "notice")); return Env.Field<Process>(form, "build") == null; }, 30000);
        Assert.Contains("Lifting default.xbe", notices);
        Assert.Equal("Build complete. Choose Start Game to play", Env.Field<string>(form, "notice"));
        Assert.Equal("usa", Game.Installed().Single().Name);
        Assert.Equal("usa", form.Settings()["version"]);
        Assert.True(File.Exists(Game.Private(@"imported-disc\disc\intro.xmv")));
        form.Dispose();
    }

    [Fact]
    public void BuildWithNoDiscChosenSaysSo() {
        Env.Clean();
        var form = Env.Shown(null);
        // The focus starts on the disc row; Build is two rows down.
        Env.Key(form, Keys.Down, Keys.Down, Keys.Enter);
        Assert.Equal("Choose your DOA3 ISO or disc folder first", Env.Field<string>(form, "notice"));
        Assert.Null(Env.Field<Process>(form, "build"));
        form.Dispose();
    }

    [Fact]
    public void ADiscIsRoutedByWhatItHolds() {
        Env.Clean();
        string game = Env.Disc("game", "default.xbe");
        using (var form = new LauncherForm(Path.Combine(game, "default.xbe")))
            Assert.Equal(game, form.Settings()["game_source"]);
        Assert.False(File.Exists(Game.Private("doaxbv-path.txt")));

        string swim = Env.Disc("swim", "datahdd.afs", "datadvd.afs");
        using (var form = new LauncherForm(swim))
            Assert.Null(form.Settings()["game_source"]);
        Assert.Equal(swim, Game.FirstLine(Game.Private("doaxbv-path.txt")));
    }

    [Fact]
    public void InstalledReadsOnlyWholeBuilds() {
        Env.Clean();
        Env.MakeBuild("one");
        // A record without an "installed" list is one build.
        Env.Write("build.json", "{\"version\": \"one\", \"play_disc\": \"play-one\", \"build_dir\": \"build\\\\one\"}");
        Assert.Equal("one", Game.Installed().Single().Name);

        Env.MakeBuild("two");
        Env.MakeBuild("gone");
        Env.MakeBuild("bare");
        Directory.Delete(Path.Combine(Game.Root, "build", "gone"), true);
        Directory.Delete(Game.Private("play-bare"), true);
        Env.Write("build.json", File.ReadAllText(Game.Private("build.json")).Replace("[", "[7, \"x\", "));
        Assert.Equal(new[] { "one", "two" }, Game.Installed().Select(i => i.Name));
        Assert.Equal("one", Game.Chosen(new Dictionary<string, object> { { "version", "one" } }).Name);
        Assert.Equal("two", Game.Chosen(new Dictionary<string, object> { { "version", "gone" } }).Name);
    }
}
