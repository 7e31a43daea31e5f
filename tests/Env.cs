using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

// Launcher.exe lies in the test folder with the stand-ins beside it, so Game.Root is this folder.
// Each test starts from an empty private\ and build\ there.
static class Env {
    static Env() {
        // A source checkout: Updater reads VERSION once, before any test writes one.
        File.Delete(Path.Combine(Game.Root, "VERSION"));
        if (Updater.Available) throw new InvalidOperationException("VERSION is left in " + Game.Root);
        // cmd.exe and taskkill stand beside Launcher.exe.
        Environment.SetEnvironmentVariable("PATH", Game.Root + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public static void Clean() {
        foreach (string folder in new[] { "private", "build", "discs", "releases" }) {
            string path = Path.Combine(Game.Root, folder);
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        Directory.CreateDirectory(Path.Combine(Game.Root, "private"));
    }

    public static void Write(string name, string text) { File.WriteAllText(Game.Private(name), text); }

    // A folder under discs\ holding the named files.
    public static string Disc(string name, params string[] files) {
        string folder = Path.Combine(Game.Root, "discs", name);
        Directory.CreateDirectory(folder);
        foreach (string file in files) File.WriteAllText(Path.Combine(folder, file), file);
        return folder;
    }

    // A build as the build tool records it, with the game stand-in as its runners and the disc it
    // extracted, from which Play makes the play disc folder.
    public static void MakeBuild(string name, bool vulkan = true, string xbe = "default.xbe") {
        string dir = Path.Combine(Game.Root, "build", name);
        Directory.CreateDirectory(dir);
        string game = Path.Combine(Game.Root, "tools", "recomp_program_runner.exe");
        File.Copy(game, Path.Combine(dir, "recomp_program_runner.exe"));
        if (vulkan) File.Copy(game, Path.Combine(dir, "recomp_program_runner_vulkan.exe"));
        Directory.CreateDirectory(Game.Private(@"imported-disc\disc"));
        File.WriteAllText(Game.Private(@"imported-disc\disc\default.xbe"), "xbe");
        var record = Game.Installed().ConvertAll(i => (object)new Dictionary<string, object> {
            { "version", i.Name }, { "play_disc", i.PlayDisc }, { "xbe", i.Xbe }, { "build_dir", i.BuildDir } });
        record.Add(new Dictionary<string, object> {
            { "version", name }, { "play_disc", "play-" + name }, { "xbe", xbe }, { "build_dir", "build\\" + name } });
        Write("build.json", new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "installed", record } }));
    }

    public static object Call(object target, string method, params object[] args) {
        return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Invoke(target, args);
    }

    public static T Field<T>(object target, string name) {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    // Runs the window's messages until the condition holds or the time is out.
    public static void Pump(Func<bool> until, int ms) {
        var clock = Stopwatch.StartNew();
        while (!until() && clock.ElapsedMilliseconds < ms) {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static LauncherForm Shown(string disc) {
        var form = new LauncherForm(disc);
        form.Show();
        // Active, and painted: the click targets come from the last paint.
        Pump(() => Form.ActiveForm == form && Field<RectangleF[]>(form, "values") != null, 5000);
        return form;
    }

    public static void Key(LauncherForm form, params Keys[] keys) {
        foreach (Keys key in keys) Call(form, "OnKeyDown", new KeyEventArgs(key));
    }
}
