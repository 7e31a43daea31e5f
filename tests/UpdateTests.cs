/*
 * Runs the updater against a local release folder and a replaced update.py, then checks the page's
 * message when there is no release package. Updater.Run passes its command to update.py and
 * returns an UpdateResult plus a message drawn from the script's output.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class UpdateTests {
    static string Root(string name) { return Path.Combine(Game.Root, name); }

    [Fact]
    public void CheckThenInstallThenCheckAgain() {
        Env.Clean();
        foreach (string version in new[] { "1.0", "1.1" }) {
            // Each release holds a VERSION file and a docs note, so an install shows in both.
            Directory.CreateDirectory(Path.Combine(Root("releases"), version, "docs"));
            File.WriteAllText(Path.Combine(Root("releases"), version, "VERSION"), version);
            File.WriteAllText(Path.Combine(Root("releases"), version, "docs", "notes.txt"), "notes " + version);
        }
        File.WriteAllText(Root("VERSION"), "1.0");
        // LAUNCHER_RELEASES points the updater at this folder.
        Environment.SetEnvironmentVariable("LAUNCHER_RELEASES", Root("releases"));
        try {
            string message;
            Assert.Equal(UpdateResult.Available, Updater.Run("check", out message));
            Assert.Equal("Version 1.1 is available", message);
            Assert.Equal(UpdateResult.Installed, Updater.Run("install", out message));
            Assert.Equal("1.1", File.ReadAllText(Root("VERSION")));
            Assert.Equal("notes 1.1", File.ReadAllText(Path.Combine(Root("docs"), "notes.txt")));
            // After the install the root VERSION equals the newest release, so the second check
            // reports current.
            Assert.Equal(UpdateResult.Current, Updater.Run("check", out message));
        } finally {
            Environment.SetEnvironmentVariable("LAUNCHER_RELEASES", null);
            // VERSION and docs are removed so Game.Root again holds no VERSION, the state
            // WithoutVersionThePageSaysItIsNoReleasePackage checks.
            File.Delete(Root("VERSION"));
            Directory.Delete(Root("docs"), true);
        }
    }

    [Fact]
    public void TheMessageAndResultFollowTheUpdatersOutput() {
        string script = Path.Combine(Game.Root, "tools", "update.py");
        string standIn = File.ReadAllText(script);
        // Exit 2 maps to Available, and 1 or 7 to Failed. The message is the last stdout line, or
        // else stderr, or else the exit code.
        File.WriteAllText(script, "import sys\n" +
            "if sys.argv[1] == 'both': print('first'); print('last'); print('warning', file=sys.stderr); sys.exit(2)\n" +
            "if sys.argv[1] == 'stderr': print('no server', file=sys.stderr); sys.exit(1)\n" +
            "sys.exit(7)\n");
        try {
            string message;
            Assert.Equal(UpdateResult.Available, Updater.Run("both", out message));
            Assert.Equal("last", message);
            Assert.Equal(UpdateResult.Failed, Updater.Run("stderr", out message));
            Assert.Equal("no server", message);
            Assert.Equal(UpdateResult.Failed, Updater.Run("silent", out message));
            Assert.Equal("update.py exited with 7", message);
        } finally { File.WriteAllText(script, standIn); }
    }

    [Fact]
    public void WithoutVersionThePageSaysItIsNoReleasePackage() {
        Env.Clean();
        var form = Env.Shown(null);
        // To the tabs, the last page, into Update.
        Env.Key(form, Keys.Escape, Keys.E, Keys.E, Keys.E, Keys.E, Keys.Down, Keys.Enter);
        // This message depends on Game.Root holding no VERSION file.
        Assert.Equal("Updates are for the release package; this is a source checkout", Env.Field<string>(form, "notice"));
        form.Dispose();
    }
}
