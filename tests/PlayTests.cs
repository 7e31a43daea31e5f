/*
 * Calls Game.Play with settings dictionaries and reads the environment it recorded in the newest
 * file under play-logs. Play returns null on launch and otherwise a message saying why it could
 * not start. PlayExplainsWhatStopsIt walks through those messages one obstacle at a time. Builds
 * come from Env.MakeBuild; the swimsuit tests add a disc path in doaxbv-path.txt and a gzip
 * archive that Play unpacks into doaxbv-suits.pack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public class PlayTests {
    static Dictionary<string, object> Settings(params object[] pairs) {
        var settings = new Dictionary<string, object>();
        // Arguments alternate key and value; a repeated key keeps its last value, and an odd count
        // throws on the missing value.
        for (int i = 0; i < pairs.Length; i += 2) settings[(string)pairs[i]] = pairs[i + 1];
        return settings;
    }

    static string LastLog() {
        // Takes the log whose path sorts last.
        return File.ReadAllText(Directory.GetFiles(Game.Private("play-logs"), "*.log").OrderBy(f => f).Last());
    }

    static void Pack(string text) {
        using (var gz = new GZipStream(File.Create(Game.Private("doaxbv-suits.pack.gz")), CompressionMode.Compress))
            gz.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
    }

    [Fact]
    public void PlayStartsTheChosenBuildWithTheSettings() {
        Env.Clean();
        Env.MakeBuild("usa");
        Env.Write("keyboard.json", "{\"a\": \"Space\", \"start\": \"Enter\"}");
        string swim = Env.Disc("swim", "datahdd.afs", "datadvd.afs");
        Env.Write("doaxbv-path.txt", swim);
        Pack("suits");
        Assert.Null(Game.Play(Settings("height", 1080, "msaa", 4, "smaa", true, "screen", "16:10", "vulkan", true,
            "volume", 50, "free_camera", true, "swimsuit_start_favorite", true, "version", "usa")));
        string log = LastLog();
        // Each expected line must end in a newline in the log, so a value cannot match as the
        // prefix of a longer one. RECOMP_AUDIO_GAIN is the volume of 50 as a fraction, and the
        // keymap writes Space and Enter as their key codes in hex, 0x20 and 0xD.
        foreach (string line in new[] { "xbe=" + Path.Combine(Game.Private("play-usa"), "default.xbe"),
                "RECOMP_D3D_SCALE=2.25", "RECOMP_D3D_MSAA=4", "RECOMP_D3D_SMAA=1", "RECOMP_D3D_WIDESCREEN=16:10",
                "RECOMP_FREE_CAMERA=1", "RECOMP_AUDIO_GAIN=0.5", "RECOMP_KEYMAP=a=20,start=d",
                "RECOMP_DOAXBV_DISC=" + swim, "RECOMP_COSTUME_PACK=" + Game.Private("doaxbv-suits.pack"),
                "RECOMP_COSTUME_START_FAVORITE=1" })
            Assert.Contains(line + "\n", log);
        // The build left no play disc folder: Play made it from the extracted disc.
        Assert.Equal("xbe", File.ReadAllText(Path.Combine(Game.Private("play-usa"), "default.xbe")));
        Assert.Equal("suits", File.ReadAllText(Game.Private("doaxbv-suits.pack")));
    }

    [Fact]
    public void PlayExplainsWhatStopsIt() {
        Env.Clean();
        // Each step removes the previous obstacle, so a later message only appears once a build
        // exists and the renderer is no longer in question.
        Assert.StartsWith("The game is not built yet", Game.Play(Settings()));
        Env.MakeBuild("usa", vulkan: false);
        Assert.StartsWith("This build has no Vulkan renderer", Game.Play(Settings("vulkan", true)));

        Env.Write("keyboard.json", "{ not json");
        // Settings() leaves vulkan unset, so these calls get past the renderer check to the
        // keyboard file.
        Assert.StartsWith("private\\keyboard.json is not valid JSON", Game.Play(Settings()));
        Env.Write("keyboard.json", "[\"a\"]");
        Assert.StartsWith("private\\keyboard.json must be an object", Game.Play(Settings()));
        Env.Write("keyboard.json", "{\"jump\": \"Space\"}");
        Assert.StartsWith("private\\keyboard.json: cannot bind \"jump\" to \"Space\"; buttons are up, down, left, right, start",
            Game.Play(Settings()));
        Env.Write("keyboard.json", "{\"a\": \"F10\"}");
        Assert.StartsWith("private\\keyboard.json: cannot bind \"a\" to \"F10\"", Game.Play(Settings()));
    }

    [Fact]
    public void AGameThatExitsAtOnceShowsItsLog() {
        Env.Clean();
        // Pointing the build at an xbe that does not exist makes the game fail at once, and its
        // log text comes back in the message.
        Env.MakeBuild("usa", xbe: "missing.xbe");
        string message = Game.Play(Settings());
        Assert.StartsWith("The game exited during startup:", message);
        Assert.Contains("recomp: cannot open the xbe", message);
    }

    [Fact]
    public void SwimsuitsFollowTheirFilesAndSetting() {
        Env.Clean();
        // The game exits at once, after the swimsuit files are settled.
        Env.MakeBuild("usa", xbe: "missing.xbe");
        Env.Write("doaxbv-path.txt", "/no/such/disc");
        string found = Path.Combine(Game.Private("wrapper"), "doaxbv");
        Directory.CreateDirectory(found);
        File.WriteAllText(Path.Combine(found, "datahdd.afs"), "");
        File.WriteAllText(Path.Combine(found, "datadvd.afs"), "");
        Pack("first");
        // doaxbv-path.txt names a missing folder, so Play falls back to the wrapper doaxbv folder
        // holding both archives and records it.
        Game.Play(Settings());
        Assert.Equal(found, Game.FirstLine(Game.Private("doaxbv-path.txt")));
        Assert.Equal("first", File.ReadAllText(Game.Private("doaxbv-suits.pack")));

        // A pack newer than its archive stays; an older one is unpacked again.
        File.WriteAllText(Game.Private("doaxbv-suits.pack"), "kept");
        Game.Play(Settings());
        Assert.Equal("kept", File.ReadAllText(Game.Private("doaxbv-suits.pack")));
        File.SetLastWriteTimeUtc(Game.Private("doaxbv-suits.pack"), DateTime.UtcNow.AddHours(-1));
        Game.Play(Settings());
        Assert.Equal("first", File.ReadAllText(Game.Private("doaxbv-suits.pack")));

        // Swimsuits Off takes out even what the environment already held.
        Env.MakeBuild("eu");
        Environment.SetEnvironmentVariable("RECOMP_DOAXBV_DISC", found);
        // The variable is cleared in finally so later tests do not inherit it.
        try { Assert.Null(Game.Play(Settings("swimsuits", false, "version", "eu"))); }
        finally { Environment.SetEnvironmentVariable("RECOMP_DOAXBV_DISC", null); }
        // Neither swimsuit variable reaches the game's environment, even though RECOMP_DOAXBV_DISC
        // was set in this process.
        Assert.DoesNotContain("RECOMP_DOAXBV_DISC", LastLog());
        Assert.DoesNotContain("RECOMP_COSTUME_PACK", LastLog());
    }
}
