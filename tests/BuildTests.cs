/*
 * Drives the launcher window through its Build and close paths, then checks what lands in the
 * private folder. Each test starts from Env.Clean, shows a LauncherForm and feeds it keys. It then
 * polls the form's private "build" Process and "notice" fields through Env until the build ends.
 * CloseAnswering closes the window while a timer answers the modal stop question, so a running
 * build can be stopped or kept. BuildEnded reads build.log for the word written once the build has
 * installed. The last tests check how a disc is routed and which build.json entries count as
 * installed builds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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
        // The notice changes while the build runs, so every value seen on each poll is kept;
        // reading only the final notice would miss "Lifting default.xbe".
        var notices = new HashSet<string>();
        Env.Pump(() => { notices.Add(Env.Field<string>(form, "notice")); return Env.Field<Process>(form, "build") == null; }, 30000);
        Assert.Contains("Lifting default.xbe", notices);
        Assert.Equal("Build complete. Choose Start Game to play", Env.Field<string>(form, "notice"));
        Assert.Equal("usa", Game.Installed().Single().Name);
        Assert.Equal("usa", form.Settings()["version"]);
        // The movie file that Env.Disc put on the disc must show up under the private
        // imported-disc folder.
        Assert.True(File.Exists(Game.Private(@"imported-disc\disc\intro.xmv")));
        form.Dispose();
    }

    // Closes the window and answers "Stop the build?" a second after the condition first holds.
    // Mono hands an exception thrown while closing to Application.ThreadException.
    static void CloseAnswering(Form form, DialogResult answer, Func<bool> when) {
        // held starts on the first tick where a modal box is open and the condition holds. Once
        // running it keeps the wait going even if when() turns false again, and the box is
        // answered on the first tick at least 1000 ms later.
        var held = new Stopwatch();
        Exception thrown = null;
        ThreadExceptionEventHandler note = (_, e) => thrown = e.Exception;
        Application.ThreadException += note;
        using (var answerer = new System.Windows.Forms.Timer { Interval = 100 }) {
            answerer.Tick += (_, __) => {
                // The stop question is found as any open modal form, so a tick before it appears
                // does nothing.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (box == null || !(held.IsRunning || when())) return;
                held.Start();
                if (held.ElapsedMilliseconds < 1000) return;
                answerer.Stop();
                box.DialogResult = answer;
            };
            answerer.Start();
            // Close blocks while the question is open, and the WinForms timer keeps ticking in
            // that dialog's message loop; the using disposes the timer only after Close returns.
            form.Close();
        }
        Application.ThreadException -= note;
        Assert.Null(thrown);
    }

    static bool BuildEnded() {
        // True only once the log exists and holds "Installed"; TheQuestionMayOutlastTheBuild
        // relies on a new build's log reading false again.
        return File.Exists(Game.Private("build.log")) && File.ReadAllText(Game.Private("build.log")).Contains("Installed");
    }

    [Fact]
    public void StoppingTheBuildOnCloseEndsItsProcesses() {
        Env.Clean();
        var form = Env.Shown(Env.Disc("usa", "default.xbe"));
        Env.Key(form, Keys.Enter);
        // The build's start saved the settings once; closing saves them again.
        File.Delete(Game.Private("launcher.json"));
        // Answering Yes at once stops the build while it is still running.
        CloseAnswering(form, DialogResult.Yes, () => true);
        Assert.True(form.IsDisposed);
        Assert.True(File.Exists(Game.Private("launcher.json")));
        // The build script, had it lived on, would have ended by now and recorded its build.
        Thread.Sleep(8000);
        // build.log never gained "Installed", so the build's processes were ended rather than left
        // to finish.
        Assert.False(BuildEnded());
        Assert.Empty(Game.Installed());
    }

    [Fact]
    public void TheQuestionMayOutlastTheBuild() {
        Env.Clean();
        var form = Env.Shown(Env.Disc("usa", "default.xbe"));
        Env.Key(form, Keys.Enter);
        // No is given only a second after the build has logged "Installed", so the question is
        // still open when the build finishes and the form must stay up.
        CloseAnswering(form, DialogResult.No, BuildEnded);
        Assert.False(form.IsDisposed);
        Env.Pump(() => Env.Field<Process>(form, "build") == null, 5000);
        Assert.Equal("Build complete. Choose Start Game to play", Env.Field<string>(form, "notice"));
        Assert.Equal("usa", form.Settings()["version"]);

        // Build again: Build is four rows below Start Game.
        Env.Key(form, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
        Assert.NotNull(Env.Field<Process>(form, "build"));
        // Waits until build.log no longer reads as ended, so BuildEnded below reflects this second
        // run.
        Env.Pump(() => !BuildEnded(), 5000);
        File.Delete(Game.Private("launcher.json"));
        // Yes now comes after the build has already ended; closing must still finish and save the
        // settings.
        CloseAnswering(form, DialogResult.Yes, BuildEnded);
        Assert.True(form.IsDisposed);
        Assert.True(File.Exists(Game.Private("launcher.json")));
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
        Directory.Delete(Path.Combine(Game.Root, "build", "gone"), true);
        // Replace puts a number and a string at the head of every list in build.json; Installed
        // must skip such entries, and the deleted "gone" build too.
        Env.Write("build.json", File.ReadAllText(Game.Private("build.json")).Replace("[", "[7, \"x\", "));
        Assert.Equal(new[] { "one", "two" }, Game.Installed().Select(i => i.Name));
        Assert.Equal("one", Game.Chosen(new Dictionary<string, object> { { "version", "one" } }).Name);
        // A version whose build is gone yields "two", the last entry Installed returns here.
        Assert.Equal("two", Game.Chosen(new Dictionary<string, object> { { "version", "gone" } }).Name);
    }
}
