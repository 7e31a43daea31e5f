/*
 * Feeds the gamepad reader a file named by LAUNCHER_PAD and checks how its readings move the
 * launcher. Hold writes one reading and runs the form's PadTick once, so each call is a single
 * poll. Most presses are followed by a "0" reading, so the next press starts from released. The
 * stick test calls Pad.Buttons directly, and the last test drives mouse clicks through the
 * fullscreen scaling.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PadTests {
    static readonly string PadFile = Path.Combine(Game.Root, "pad");

    static void Hold(LauncherForm form, string state) {
        File.WriteAllText(PadFile, state);
        Env.Call(form, "PadTick");
    }

    [Fact]
    public void ThePadWalksTheMenu() {
        Env.Clean();
        File.WriteAllText(PadFile, "0");
        Environment.SetEnvironmentVariable("LAUNCHER_PAD", PadFile);
        var form = Env.Shown(null);
        Assert.Same(form, Form.ActiveForm);
        // B goes back to the tabs, A enters the page, RB moves to the next page.
        Hold(form, "2000"); Hold(form, "0");
        Assert.False(Env.Field<bool>(form, "inPage"));
        Hold(form, "1000"); Hold(form, "0");
        Assert.True(Env.Field<bool>(form, "inPage"));
        Hold(form, "200"); Hold(form, "0");
        Assert.Equal(1, Env.Field<int>(form, "menu"));
        // A held Down moves once, then again only after its delay.
        Hold(form, "2");
        Hold(form, "2");
        Assert.Equal(1, Env.Field<int>(form, "row"));
        Thread.Sleep(450);
        Hold(form, "2");
        Assert.Equal(2, Env.Field<int>(form, "row"));
        Environment.SetEnvironmentVariable("LAUNCHER_PAD", null);
        form.Dispose();
    }

    [Fact]
    public void TheLeftStickPastItsDeadZoneIsTheDPad() {
        Environment.SetEnvironmentVariable("LAUNCHER_PAD", PadFile);
        File.WriteAllText(PadFile, "1000 20000 -20000");
        // The first number reads as the button mask, here 0x1000. An axis past the dead zone adds
        // a direction bit, and a negative second axis gives 0x2, the bit the menu test holds as
        // Down.
        Assert.Equal(0x1000 | 0x8 | 0x2, Pad.Buttons());
        File.WriteAllText(PadFile, "0 -16001 16001");
        Assert.Equal(0x4 | 0x1, Pad.Buttons());
        File.WriteAllText(PadFile, "0 16000 -16000");
        // A magnitude of 16000 is not past the dead zone while 16001 is, so the threshold is
        // strict.
        Assert.Equal(0, Pad.Buttons());
        Environment.SetEnvironmentVariable("LAUNCHER_PAD", null);
    }

    [Fact]
    public void InFullscreenAClickOnAValuesHalvesChangesIt() {
        Env.Clean();
        var form = Env.Shown(null);
        Rectangle window = form.Bounds;
        Action<float, float> click = (x, y) => Env.Call(form, "OnMouseClick",
            new MouseEventArgs(MouseButtons.Left, 1, (int)x, (int)y, 0));
        Rectangle screen = Screen.FromControl(form).Bounds;
        Func<bool> still = () => !Env.Field<System.Windows.Forms.Timer>(form, "animTimer").Enabled;
        // The maximise capsule, then the zoom runs.
        click(887, 22);
        Env.Pump(() => still() && form.ClientSize == screen.Size, 3000);
        Assert.Equal(screen.Size, form.ClientSize);
        // The 960x540 layout is scaled uniformly to fit the screen and centred; on a 1920x1200
        // screen scale is 2 and offset is (0, 60).
        float scale = Math.Min(screen.Width / 960f, screen.Height / 540f);
        PointF offset = new PointF((screen.Width - 960 * scale) / 2, (screen.Height - 540 * scale) / 2);
        // Movies, the GAME page's fourth row, is On.
        RectangleF value = Env.Field<RectangleF[]>(form, "values")[3];
        float y = offset.Y + (value.Y + value.Height / 2) * scale;
        // A point four layout pixels inside the value's left edge picks Off, and one four pixels
        // inside its right edge picks On.
        click(offset.X + (value.X + 4) * scale, y);
        Assert.Equal(false, form.Settings()["movies"]);
        click(offset.X + (value.Right - 4) * scale, y);
        Assert.Equal(true, form.Settings()["movies"]);

        // The maximise capsule sits at the same layout point, now scaled, and clicking it restores
        // the window bounds.
        click(offset.X + 887 * scale, offset.Y + 22 * scale);
        Env.Pump(() => still() && form.Bounds == window, 3000);
        Assert.Equal(window, form.Bounds);
        form.Dispose();
    }
}
