using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// One installed build: the recompiled runner and the disc folder it plays.
internal class Install
{
    public string Name;              // the version name it is chosen by
    public string PlayDisc;          // folder under private\
    public string Xbe;               // executable inside that folder
    public string BuildDir;          // under Root

    public string Runner { get { return Path.Combine(Game.Root, BuildDir, "recomp_program_runner.exe"); } }
    public string VulkanRunner { get { return Path.Combine(Game.Root, BuildDir, "recomp_program_runner_vulkan.exe"); } }
}

/// <summary>
/// Reads the launcher's saved state and build records, and starts the chosen runner with settings
/// passed as RECOMP_* environment variables.
/// </summary>
internal static class Game
{
    // The folder this launcher was started from.
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// Only these names may be bound in keyboard.json. The error message lists them in this order.
    /// </summary>
    static readonly string[] KeyActions = new[]
    {
        "up", "down", "left", "right", "start", "back", "a", "b", "x", "y", "white", "black", "ltrig", "rtrig", "l3"
    };

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateHardLink(string link, string target, IntPtr security);

    /// <summary>
    /// Everything the launcher reads or writes lives under private\ beside the launcher.
    /// </summary>
    public static string Private(string name)
    {
        return Path.Combine(Root, "private", name);
    }

    static Dictionary<string, object> ReadJson(string path)
    {
        try
        {
            var js = new JavaScriptSerializer();
            // A file that is missing or unreadable, or that holds JSON null, gives an empty
            // dictionary, so every setting falls back to its default.
            return js.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) ?? new Dictionary<string, object>();
        }
        catch (Exception) { return new Dictionary<string, object>(); }
    }

    public static Dictionary<string, object> LoadSettings()
    {
        return ReadJson(Private("launcher.json"));
    }

    static Dictionary<string, object> BuildRecord() { return ReadJson(Private("build.json")); }

    /// <summary>
    /// Each missing or non-string field takes its default.
    /// </summary>
    static Install Entry(Dictionary<string, object> record)
    {
        return new Install
        {
            Name = Str(record, "version", "USA 3.0"),
            PlayDisc = Str(record, "play_disc", "play-disc"),
            Xbe = Str(record, "xbe", "default.xbe"),
            BuildDir = Str(record, "build_dir", @"build\recomp-program"),
        };
    }

    public static List<Install> Installed()
    {
        var all = new List<Install>();
        object list;
        var record = BuildRecord();
        // A record without an "installed" list is read as a single build. List items that are not
        // objects are skipped.
        if (record.TryGetValue("installed", out list) && list is System.Collections.IList)
            foreach (object o in (System.Collections.IList)list)
            {
                var r = o as Dictionary<string, object>;
                if (r != null) all.Add(Entry(r));
            }
        else
            all.Add(Entry(record));
        // Only builds whose runner is still present. Play makes a missing play disc folder.
        return all.Where(i => File.Exists(i.Runner)).ToList();
    }

    public static Install Chosen(Dictionary<string, object> settings)
    {
        var all = Installed();
        string remembered = Str(settings, "version", "");
        // An unknown or empty remembered name picks the last installed build. With no builds the
        // result is null.
        return all.FirstOrDefault(i => i.Name == remembered) ?? all.LastOrDefault();
    }

    public static void SaveSettings(Dictionary<string, object> settings)
    {
        // WriteAllText does not create folders.
        Directory.CreateDirectory(Path.Combine(Root, "private"));
        var js = new JavaScriptSerializer();
        File.WriteAllText(Private("launcher.json"), js.Serialize(settings));
    }

    public static int Int(Dictionary<string, object> s, string key, int fallback)
    {
        try
        {
            object v;
            // Non-numeric or out-of-range values give the fallback instead of throwing.
            return s.TryGetValue(key, out v) && v != null
                ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : fallback;
        }
        catch (Exception) { return fallback; }
    }

    // Bools arrive as real booleans from the JSON reader.
    public static bool Bool(Dictionary<string, object> s, string key, bool fallback)
    {
        object v;
        // The strings "true" and "false" give the fallback.
        return s.TryGetValue(key, out v) && v is bool ? (bool)v : fallback;
    }

    public static string Str(Dictionary<string, object> s, string key, string fallback)
    {
        object v;
        return s.TryGetValue(key, out v) && v is string ? (string)v : fallback;
    }

    // Screen shape: the saved value, or one derived from the older 16:9
    // checkbox.
    public static string ScreenShape(Dictionary<string, object> s)
    {
        return Str(s, "screen", Bool(s, "widescreen", false) ? "16:9" : "4:3");
    }

    // The mode to offer as Ultrawide: the desktop's own shape when it is wider
    // than 16:9 (at most four times as wide as high), else 64:27.
    public static string UltrawideShape()
    {
        var b = Screen.PrimaryScreen.Bounds;
        // This compares aspect ratios without dividing. For 3440x1440, 30960 > 23040 gives
        // "3440:1440". For 5760x1080 the width is capped at 1080*4 and gives "4320:1080".
        return b.Width * 9 > b.Height * 16
            ? Math.Min(b.Width, b.Height * 4) + ":" + b.Height
            : "64:27";
    }

    public static string FirstLine(string path)
    {
        if (!File.Exists(path)) return null;
        string line = File.ReadLines(path).FirstOrDefault();
        // The first line has its byte-order mark removed. An empty file gives null.
        return line == null ? null : line.Trim().TrimStart('\uFEFF');
    }

    // The disc folder the game plays from: made on first use from the
    // extracted disc, as hard links where possible, else as copies.
    static string PlayDisc(string folder)
    {
        string target = Private(folder);
        // An existing folder is reused as it is. It is never refreshed from the source.
        if (Directory.Exists(target)) return target;

        string source = FirstLine(Private("disc-path.txt"));
        // No saved disc path; use the default extraction.
        if (source == null) source = Private(@"imported-disc\disc");

        // The trailing separator makes Substring below yield a relative path with no leading
        // separator.
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Directory.Exists(source)) throw new IOException("The extracted disc is missing: " + source + ". Build the game again.");

        // Runtime storage inside the source is left behind.
        // Built beside the destination so the final rename is one move; a
        // half-finished copy from an earlier run is removed first.
        string temp = target + ".tmp";
        // File.Copy and CreateHardLink fail on existing files, so stale leftovers must go.
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        foreach (var path in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string rel = path.Substring(source.Length);
            if (rel.StartsWith(@".recomp-storage\", StringComparison.OrdinalIgnoreCase)) continue;
            string dest = Path.Combine(temp, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // Hard links fail across volumes. Those files are copied instead.
            if (!CreateHardLink(dest, path, IntPtr.Zero)) File.Copy(path, dest);
        }
        // The target only appears once it is complete. Move needs temp on the same volume, hence
        // beside it.
        Directory.Move(temp, target);
        return target;
    }

    // A Dead or Alive Xtreme Beach Volleyball image, recognised by its name
    // only; the runner validates the contents.
    public static bool IsDoaxbvImage(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        return name.EndsWith(".iso")
            && (name.Contains("xtreme") || name.Contains("doax") || name.Contains("beach"));
    }

    // An extracted disc folder holds both .afs volumes.
    public static bool IsDoaxbvFolder(string path)
    {
        return File.Exists(Path.Combine(path, "datahdd.afs"))
            && File.Exists(Path.Combine(path, "datadvd.afs"));
    }

    // Where to look when private\doaxbv-path.txt does not name the product:
    // .iso files in private\ itself, then the folders under it and the
    // sibling checkout's disc folder.
    static string FindDoaxbv()
    {
        string inbox = Path.Combine(Root, "private");
        string dev = Path.Combine(Path.GetDirectoryName(Root) ?? Root, @"doaxbv-re\private\disc");

        var found = new List<string>();
        if (Directory.Exists(inbox))
        {
            // An image in private\ wins before any folder is checked.
            string image = Directory.EnumerateFiles(inbox, "*.iso").FirstOrDefault(IsDoaxbvImage);
            if (image != null) return image;
            foreach (var folder in Directory.GetDirectories(inbox))
            {
                found.Add(folder);
                // The search goes one level deeper, so a disc extracted inside a wrapper folder is
                // still found.
                found.AddRange(Directory.GetDirectories(folder));
            }
        }
        if (Directory.Exists(dev))
        {
            found.Add(dev);
            found.AddRange(Directory.GetDirectories(dev));
        }
        return found.FirstOrDefault(IsDoaxbvFolder);
    }

    // Swimsuit pack: without a disc to build it from, the game runs
    // without it.
    static void SwimsuitEnv(StringDictionary env, Dictionary<string, object> settings)
    {
        // The product the pack is built from: the path saved by an earlier
        // run, else what a search turns up (then saved).
        if (string.IsNullOrEmpty(env["RECOMP_DOAXBV_DISC"]))
        {
            string found = FirstLine(Private("doaxbv-path.txt"));
            // A saved path that no longer exists triggers a new search.
            if (found == null || (!File.Exists(found) && !Directory.Exists(found)))
            {
                found = FindDoaxbv();
                if (found == null) return;
                File.WriteAllText(Private("doaxbv-path.txt"), found);
            }
            env["RECOMP_DOAXBV_DISC"] = found;
        }

        string packGz = Path.Combine(Root, @"recipes\doaxbv-suits.pack.gz");
        if (!File.Exists(packGz)) packGz = Private("doaxbv-suits.pack.gz");
        if (!File.Exists(packGz)) return;

        string pack = Private("doaxbv-suits.pack");
        // The pack is unpacked again when missing or older than the archive.
        if (!File.Exists(pack) || File.GetLastWriteTimeUtc(pack) < File.GetLastWriteTimeUtc(packGz))
        {
            // Decompressing to .tmp means a failed run never leaves a truncated pack under the
            // final name.
            using (var gz = new GZipStream(File.OpenRead(packGz), CompressionMode.Decompress))
            using (var outFile = File.Create(pack + ".tmp"))
                gz.CopyTo(outFile);
            File.Delete(pack);
            File.Move(pack + ".tmp", pack);
        }
        env["RECOMP_COSTUME_PACK"] = pack;
        if (Bool(settings, "swimsuit_start_favorite", false)) env["RECOMP_COSTUME_START_FAVORITE"] = "1";
    }

    // Windows virtual-key codes for the key names keyboard.json may use.
    static Dictionary<string, int> KeyCodes()
    {
        var map = new Dictionary<string, int>
        {
            { "BACKSPACE", 8 }, { "TAB", 9 }, { "ENTER", 13 }, { "SHIFT", 16 }, { "CTRL", 17 },
            { "ESC", 27 }, { "SPACE", 32 }, { "LEFT", 37 }, { "UP", 38 }, { "RIGHT", 39 }, { "DOWN", 40 }
        };
        // Virtual-key codes for letters and digits equal their ASCII codes.
        for (char c = 'A'; c <= 'Z'; c++) map[c.ToString()] = (int)c;
        for (char c = '0'; c <= '9'; c++) map[c.ToString()] = (int)c;
        // VK_F1..F12, without F10 and F11
        for (int i = 1; i <= 12; i++)
            if (i != 10 && i != 11) map["F" + i.ToString(CultureInfo.InvariantCulture)] = 0x6F + i;
        return map;
    }

    /// <summary>
    /// Returns an error message, or null. keymap stays empty when there is no keyboard.json.
    /// </summary>
    static string KeyMap(out string keymap)
    {
        keymap = "";
        string path = Private("keyboard.json");
        if (!File.Exists(path)) return null;

        object parsed;
        try
        {
            parsed = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
        }
        catch (Exception error)
        {
            return "private\\keyboard.json is not valid JSON: " + error.Message;
        }
        var bindings = parsed as Dictionary<string, object>;
        if (bindings == null) return "private\\keyboard.json must be an object such as {\"a\": \"Space\"}";

        var codes = KeyCodes();
        var entries = new List<string>();
        foreach (var pair in bindings)
        {
            string key = pair.Value as string;
            int code;
            // The first bad entry aborts with a message naming it. Key names match
            // case-insensitively.
            if (Array.IndexOf(KeyActions, pair.Key) < 0 || key == null
                || !codes.TryGetValue(key.ToUpperInvariant(), out code))
                return "private\\keyboard.json: cannot bind \"" + pair.Key + "\" to "
                    + new JavaScriptSerializer().Serialize(pair.Value) + "; buttons are "
                    + string.Join(", ", KeyActions)
                    + "; keys are A-Z, 0-9, F1-F9, F12, Up, Down, Left, Right, Enter, Backspace, Space, Tab, Shift, Ctrl and Esc";
            // The code is written in hex. For example "a": "Space" becomes "a=20".
            entries.Add(pair.Key + "=" + code.ToString("x", CultureInfo.InvariantCulture));
        }
        keymap = string.Join(",", entries);
        return null;
    }

    /// <summary>
    /// Returns null once the game is running, else a message to show.
    /// </summary>
    public static string Play(Dictionary<string, object> settings)
    {
        var install = Chosen(settings);
        if (install == null) return "The game is not built yet. Build it in Launcher.exe.";
        string runner = Bool(settings, "vulkan", false) ? install.VulkanRunner : install.Runner;
        // Installed() checks only the Direct3D runner, so the Vulkan one may be absent.
        if (!File.Exists(runner))
            return "This build has no Vulkan renderer. Build the game again in Launcher.exe, or choose Direct3D 11.";

        string keymap;
        string keyError = KeyMap(out keymap);
        if (keyError != null) return keyError;

        // Throws IOException when the extracted disc is missing.
        string disc = PlayDisc(install.PlayDisc);

        var info = new ProcessStartInfo("cmd.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Root,
        };
        var env = info.EnvironmentVariables;
        // A RECOMP_KEYMAP already set in the environment takes precedence over keyboard.json.
        if (keymap.Length > 0 && string.IsNullOrEmpty(env["RECOMP_KEYMAP"])) env["RECOMP_KEYMAP"] = keymap;
        // Height over the native 480 lines. For example 1080 gives 2.25.
        env["RECOMP_D3D_SCALE"] = (Int(settings, "height", 480) / 480.0).ToString(CultureInfo.InvariantCulture);
        env["RECOMP_D3D_MSAA"] = Int(settings, "msaa", 1).ToString(CultureInfo.InvariantCulture);
        env["RECOMP_D3D_SMAA"] = Bool(settings, "smaa", false) ? "1" : "0";
        string screen = ScreenShape(settings);
        // "4:3" turns widescreen off. Any other shape is passed as its ratio string.
        env["RECOMP_D3D_WIDESCREEN"] = screen == "4:3" ? "0" : screen;

        env["RECOMP_FREE_CAMERA"] = Bool(settings, "free_camera", false) ? "1" : "0";

        // Volume percent as a gain; 1 is the untouched mix.
        env["RECOMP_AUDIO_GAIN"] = (Int(settings, "volume", 100) / 100.0).ToString(CultureInfo.InvariantCulture);

        // Inherited values are removed so a disabled pack stays off.
        if (Bool(settings, "swimsuits", true)) SwimsuitEnv(env, settings);
        else { env.Remove("RECOMP_DOAXBV_DISC"); env.Remove("RECOMP_COSTUME_PACK"); env.Remove("RECOMP_COSTUME_START_FAVORITE"); }

        // Pacing overrides are not passed on to play.
        env.Remove("RECOMP_UNPACED");
        env.Remove("RECOMP_WATCHDOG_MS");

        // stderr goes to the log, stdout to a file beside it.
        string logDir = Private("play-logs");
        Directory.CreateDirectory(logDir);
        string logPath = Path.Combine(logDir, DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".log");
        // cmd strips the outer quote pair after /c, leaving the inner quoted paths intact.
        info.Arguments = string.Format("/c \"\"{0}\" --xbe \"{1}\" 2>\"{2}\" >\"{2}.out\"\"", runner, Path.Combine(disc, install.Xbe), logPath);
        // Let the game take the foreground.
        try { AllowSetForegroundWindow(-1); } catch (EntryPointNotFoundException) { }

        var process = Process.Start(info);
        try
        {
            // A runner that outlives this long is running.
            if (!process.WaitForExit(5000)) return null;
        }
        finally { if (process != null) process.Dispose(); }

        string tail = "";
        // Shows the last 20 lines. An unreadable log still yields the message and its path.
        try { tail = string.Join("\n", File.ReadAllLines(logPath).Reverse().Take(20).Reverse()); }
        catch (IOException) { }
        return "The game exited during startup:\n\n" + tail + "\n\nFull log: " + logPath;
    }

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int processId);
}
