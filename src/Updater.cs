using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

enum UpdateResult { Current, Failed, Available, Installed }

static class Updater {
    /// <summary>
    /// Read once when the type initializes, so a VERSION file that appears later is not seen during
    /// this run.
    /// </summary>
    public static readonly bool Available = File.Exists(Path.Combine(Game.Root, "VERSION"));

    public static UpdateResult Run(string command, out string message) {
        var py = LauncherForm.FindPython();
        if (py == null) {
            message = "Install Python 3.12 or newer and add it to PATH to update";
            return UpdateResult.Failed;
        }

        // py holds the executable first and any extra arguments after it; -u makes Python's output
        // unbuffered.
        var args = py.Skip(1).Concat(new[] { "-u", "\"" + Path.Combine(Game.Root, "tools\\update.py") + "\"", command });
        var startInfo = new ProcessStartInfo(py[0], string.Join(" ", args)) {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Game.Root,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        LauncherForm.SetPythonEnvironment(startInfo, py);

        var output = new List<string>();
        var error = new List<string>();
        // The handlers run on other threads, hence the lock on each list; blank lines are dropped.
        Func<List<string>, DataReceivedEventHandler> add = lines => (s, e) => {
            if (!string.IsNullOrWhiteSpace(e.Data))
                lock (lines) lines.Add(e.Data.Trim());
        };
        using (var process = Process.Start(startInfo)) {
            process.OutputDataReceived += add(output);
            process.ErrorDataReceived += add(error);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();

            lock (output) lock (error) {
                // The last stdout line is used first, then the last stderr line, then the exit
                // code text; for example, exit code 3 gives Installed and exit code 7 gives
                // Failed.
                message = output.LastOrDefault() ?? error.LastOrDefault() ?? "update.py exited with " + process.ExitCode;
                return Enum.IsDefined(typeof(UpdateResult), process.ExitCode) ? (UpdateResult)process.ExitCode : UpdateResult.Failed;
            }
        }
    }
}
