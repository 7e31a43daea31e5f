/*
 * Runs the launcher form, passing the first argument if any; only a form Tag of "play" leads to
 * saving its settings and starting the game, and any error is shown in a message box.
 */
using System;
using System.Windows.Forms;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        try {
            var form = new LauncherForm(args.Length > 0 ? args[0] : null);
            Application.Run(form);
            if (form.Tag as string != "play") return;

            var settings = form.Settings();
            Game.SaveSettings(settings);
            var error = Game.Play(settings);
            if (error != null) MessageBox.Show(error, "Dead or Alive 3");
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "Dead or Alive 3");
        }
    }
}
