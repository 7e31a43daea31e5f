using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

// The launcher's window: a menu for the game's settings, its build and its
// updates. Start Game closes it with Tag "play".
internal class LauncherForm : Form {
    static readonly int[] Heights = { 480, 720, 1080, 1440, 2160 };
    static readonly int[] Samples = { 1, 2, 4, 8 };
    static readonly string[] Screens = { "4:3", "16:9", "16:10", "Ultrawide" };
    static readonly int[] Volumes = { 0, 25, 50, 75, 100 };
    static readonly string BundledPython =
        Path.Combine(Game.Root, @"tools\python\python.exe");
    /// <summary>
    /// Paired by index with PadKeys, so the two arrays keep the same length and order. PadTick lets
    /// only bits up to 0x000F repeat while held, and it checks earlier entries first.
    /// </summary>
    static readonly int[] PadBits = { 0x0001, 0x0002, 0x0004, 0x0008, 0x1000, 0x0010, 0x2000,
        0x0020, 0x0100, 0x0200 };
    static readonly Keys[] PadKeys = { Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.Return,
        Keys.Play, Keys.Escape, Keys.Escape, Keys.Prior, Keys.Next };

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y,
                                    int width, int height, uint flags);

    // Size without copying the old pixels on screen, so making the window
    // bigger or smaller does not itself flash.
    void MoveWindowNoCopy(Rectangle r) {
        // Handle is created here if it does not exist yet.
        SetWindowPos(Handle, IntPtr.Zero, r.X, r.Y, r.Width, r.Height, 0x0314);
    }

    /// <summary>
    /// Indices into pages and into the GAME page's rows. Row 2 is DOA3 Disc and row 4 is Build, so
    /// these must move with any change to the order in the constructor.
    /// </summary>
    const int GamePage = 0, UpdatePage = 4;
    const int GameDiscRow = 2, GameBuildRow = 4;

    // The page is laid out at 960x540 and scaled up as one picture in fullscreen.
    const int W = 960, H = 540, TopH = 44, Side = 30, FadeY = 334, PanelW = 480, Inset = 20;
    const int TabY = 56, TabH = 26, ListY = 100, RowH = 36, InfoY = 476;
    const int AnimMs = 200;

    readonly Row resolution;
    readonly Row msaa;
    readonly Row smaa;
    readonly Row screen;
    readonly Row renderer;
    readonly Row volume;
    readonly Row freeCamera;
    readonly Row swimsuits;
    readonly Row startFavorite;
    readonly Row chooseDisc;
    readonly Row chooseGame;
    readonly Row movies;
    readonly Row chooseVersion;
    readonly Row updateRow;
    readonly Row checkAtStart;
    readonly Page[] pages;
    int menu, row;
    string notice;
    string gameSource;               // a disc image or extracted disc folder, or null
    string savedVersion;             // survives until versions install
    readonly string savedShape;      // survives as long as the Screen row shows Ultrawide
    List<Install> versions = new List<Install>();
    bool inPage = true;              // focus on the rows rather than the tabs
    readonly string buildLog = Game.Private("build.log");
    readonly string doaxbvFile = Game.Private("doaxbv-path.txt");
    readonly Timer timer = new Timer { Interval = 500 };
    Process build;
    readonly Timer padTimer = new Timer { Interval = 50 };
    int padHeld;                    // last frame's buttons, to walk the menu on edges
    DateTime padRepeat = DateTime.MaxValue;
    Point? drag;                    // grabbed title-bar point while moving the window
    int hoverCap = -1;
    bool pending;                   // a newer release is waiting to be installed
    UpdateWork work;

    readonly Timer animTimer = new Timer { Interval = 16 };
    RectangleF[] tabs, values, caps;     // click targets, in layout units
    float sceneScale = 1;
    bool fullscreen;
    Rectangle restoreBounds;
    DateTime animStart;
    float animFrom, animTo;
    bool animMax;                        // true when growing, not restoring

    readonly Bitmap background = new Bitmap(W, H);
    readonly Bitmap animFrame = new Bitmap(W, H);
    readonly Font itemFont = new Font("Arial", 15, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font menuFont = new Font("Arial", 19, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font tabFont = new Font("Arial", 14, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font infoFont = new Font("Arial", 14, FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font smallFont = new Font("Arial", 12, FontStyle.Bold, GraphicsUnit.Pixel);
    readonly Font logoFont = new Font("Arial Black", 38, FontStyle.Italic, GraphicsUnit.Pixel);
    readonly Font bigFont = new Font("Arial Black", 66, FontStyle.Italic, GraphicsUnit.Pixel);
    readonly StringFormat far = new StringFormat {
        Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center },
                          near = new StringFormat {
        Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center },
                          center = new StringFormat {
        Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center },
                          wrap = new StringFormat { Trimming = StringTrimming.EllipsisWord,
        FormatFlags = StringFormatFlags.LineLimit };

    /// <summary>
    /// Index of the largest height not above h, else 0. For example, 1200 gives 2 (1080p) and 400
    /// gives 0 (480p).
    /// </summary>
    static int Nearest(int h) {
        return Math.Max(0, Array.FindLastIndex(Heights, x => x <= h));
    }

    static Row Toggle(string label, string info, bool on, int fallback) {
        return new Row { Label = label, Info = info, Names = new[] { "Off", "On" },
                         Index = on ? 1 : 0, Default = fallback };
    }

    public LauncherForm(string disc) {
        var s = Game.LoadSettings();
        int height = Screen.PrimaryScreen.Bounds.Height;

        resolution = new Row { Label = "Resolution",
            Info = "Sets the render resolution. 480p opens in a window",
            Names = Heights.Select(h => h + "p").ToArray(),
            Index = Nearest(Game.Int(s, "height", height)), Default = Nearest(height) };
        msaa = new Row { Label = "MSAA", Info = "Smooths polygon edges with multisampling",
            Names = new[] { "Off", "2x", "4x", "8x" },
            Index = Math.Max(0, Array.IndexOf(Samples, Game.Int(s, "msaa", 1))) };
        smaa = Toggle("SMAA", "Smooths edges with a post-process filter",
                      Game.Bool(s, "smaa", false), 0);
        // A saved shape that is not in the list shows as Ultrawide (index 3). savedShape keeps the
        // original so KeepSettings can write it back unchanged.
        int shape = Array.IndexOf(Screens, Game.ScreenShape(s));
        screen = new Row { Label = "Screen", Info = "Wider 3D view. The HUD and menus stay 4:3",
                           Names = Screens, Index = shape >= 0 ? shape : 3 };
        // Null whenever the saved shape is one of the listed ones.
        savedShape = shape >= 0 ? null : Game.ScreenShape(s);
        renderer = new Row { Label = "Renderer",
            Info = "Vulkan may stutter less on some GPUs. SMAA needs Direct3D 11",
            Names = new[] { "Direct3D 11", "Vulkan" }, Index = Game.Bool(s, "vulkan", false) ? 1 : 0 };
        // A saved volume that is not one of the steps shows as 100.
        int vol = Array.IndexOf(Volumes, Game.Int(s, "volume", 100));
        volume = new Row { Label = "Volume", Info = "Sets the master volume",
            Names = Volumes.Select(v => v.ToString()).ToArray(),
            Index = vol < 0 ? Volumes.Length - 1 : vol, Default = Volumes.Length - 1 };
        freeCamera = Toggle("Free Camera", "In game, F1 or a right-stick click flies the camera",
                            Game.Bool(s, "free_camera", false), 0);
        swimsuits = Toggle("Swimsuits", "In a fight, click L3: LB / LT P1, RB / RT P2, X / B favorite, Y favorites only",
                           Game.Bool(s, "swimsuits", true), 1);
        startFavorite = Toggle("Start In Favorite", "Each fighter starts in her first favorite (L3 + X / B)",
                               Game.Bool(s, "swimsuit_start_favorite", false), 0);
        chooseDisc = new Row { Label = "DOAXBV Disc", Info = DiscName(), Action = "disc" };
        // A stored value that is not a string counts as no disc chosen.
        gameSource = s.TryGetValue("game_source", out object gs) ? gs as string : null;
        chooseGame = new Row { Label = "DOA3 Disc", Info = SourceName(), Action = "game" };
        movies = Toggle("Movies", "Off saves 3.4 GB; the game then skips every movie",
                        Game.Bool(s, "movies", true), 1);
        chooseVersion = new Row { Label = "Version",
                                  Info = "The version Start Game plays; each keeps its own saves" };
        savedVersion = Game.Str(s, "version", "");
        // Needs chooseVersion built first, since RefreshVersions fills its names and index.
        RefreshVersions(savedVersion);
        var build = new Row { Label = "Build",
            Info = "Lifts and compiles the game; takes 10-20 minutes", Action = "build" };
        updateRow = new Row { Label = "Update", Info = UpdateStatus(), Action = "update" };
        checkAtStart = Toggle("Check At Start", "Looks for a newer release when the launcher opens",
                              Game.Bool(s, "check_updates", true), 1);
        // The order here fixes GamePage, UpdatePage and the GAME row constants. The GAME page has
        // no Default Setting row.
        pages = new[] {
            new Page { Name = "GAME", Info = BuildStatus(), Rows = new[] {
                new Row { Label = "Start Game", Info = PlayInfo(), Action = "play" },
                chooseVersion, chooseGame, movies, build } },
            new Page { Name = "VIDEO",
                Info = "Sets resolution, anti-aliasing, screen shape and the renderer",
                Rows = PageRows(resolution, msaa, smaa, screen, renderer) },
            new Page { Name = "AUDIO", Info = "Sets the master volume",
                Rows = PageRows(volume) },
            new Page { Name = "GAMEPLAY",
                Info = "Chooses the free camera and the DOAXBV swimsuits",
                Rows = PageRows(freeCamera, swimsuits, startFavorite, chooseDisc) },
            new Page { Name = "UPDATE", Info = UpdateStatus(),
                Rows = PageRows(updateRow, checkAtStart) },
        };
        // First run: focus lands on the disc row; otherwise on Start Game.
        row = versions.Count > 0 ? 0 : GameDiscRow;

        Text = "Dead or Alive 3";
        // An icon that cannot be read leaves the window's default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch (ArgumentException) { }  // launched without an executable (tests)
        FormBorderStyle = FormBorderStyle.None;  // frameless
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        BackColor = Color.Black;
        ClientSize = new Size(W, H);
        DoubleBuffered = true;
        AllowDrop = true;  // a disc can be dropped on the window to set it
        DrawBackground();
        timer.Tick += (_, __) => BuildTick();
        padTimer.Tick += (_, __) => PadTick();
        animTimer.Tick += (_, __) => AnimTick();
        try {
            // Buttons held at launch count as already held, so they fire no press.
            padHeld = Pad.Buttons();  // whatever is held stays silent
            padTimer.Start();
        } catch (DllNotFoundException) { }  // no XInput on this system
        // A disc passed on the command line is taken at once.
        if (disc != null && DiscPath(disc) != null) UseDisc(disc);
    }

    /// <summary>
    /// Default Setting is always the last row of these pages.
    /// </summary>
    static Row[] PageRows(params Row[] rows) {
        return rows.Concat(new[] {
            new Row { Label = "Default Setting",
                      Info = "Restores the defaults on this page", Action = "default" }
        }).ToArray();
    }

    string DiscName() {
        string p = Game.FirstLine(doaxbvFile);
        // TrimEnd lets a folder given with a trailing backslash still show its own name, which
        // GetFileName would otherwise leave empty.
        return p != null ? "Disc: " + Path.GetFileName(p.TrimEnd('\\')) :
                           "Found at start in private\\ or doaxbv-re; or choose or drop it here";
    }

    static bool Extracted() {
        string p = Path.Combine(Game.Root, "private");
        // A folder counts as extracted only once it holds receipt.json.
        return Directory.Exists(p) && Directory.GetDirectories(p, "imported-disc*").Any(
            d => File.Exists(Path.Combine(d, "receipt.json")));
    }

    string SourceName() {
        if (!string.IsNullOrEmpty(gameSource))
            return "Disc: " + Path.GetFileName(gameSource.TrimEnd('\\'));
        return Extracted() ? "Disc: the one already extracted" : "No DOA3 disc chosen";
    }

    string BuildStatus() {
        string names = VersionNames();
        return names != null ? "Installed: " + names + ". Build again after an update or for another disc" :
            "Not built yet: choose your DOA3 disc (Japan 3.1, USA or Europe), then Build";
    }

    string VersionNames() {
        return versions.Count > 0 ? string.Join(", ", versions.Select(v => v.Name)) : null;
    }

    // The version the Version row is on; null when none is installed.
    string ChosenName { get { return versions.Count > 0 ? chooseVersion.Names[chooseVersion.Index] : null; } }

    // The build START plays; null when none is installed, which the page says.
    Install Chosen {
        // Math.Min keeps the index inside the list if it was set against a longer one.
        get { return versions.Count > 0
            ? versions[Math.Min(chooseVersion.Index, versions.Count - 1)] : null; }
    }

    // Keeps the Version row on `remember` when it is installed, else on the newest.
    void RefreshVersions(string remember) {
        versions = Game.Installed();
        chooseVersion.Names = versions.Count > 0
            ? versions.Select(v => v.Name).ToArray() : new[] { "None" };
        int found = versions.FindIndex(v => v.Name == remember);
        // With no versions, the row sits on index 0, which reads "None".
        chooseVersion.Index = found >= 0 ? found : Math.Max(versions.Count - 1, 0);
    }

    string PlayInfo() {
        return Chosen != null
            ? "Starts Dead or Alive 3 " + Chosen.Name + " with these settings"
            : "Saves these settings and starts the game";
    }

    /// <summary>
    /// Each value is read from its row's index, so every array above must stay in step with the
    /// names shown.
    /// </summary>
    public Dictionary<string, object> Settings() {
        return new Dictionary<string, object> {
            { "height", Heights[resolution.Index] },
            { "msaa", Samples[msaa.Index] }, { "smaa", smaa.Index == 1 },
            { "screen", screen.Index == 3 ? Game.UltrawideShape() : Screens[screen.Index] },
            { "vulkan", renderer.Index == 1 },
            { "volume", Volumes[volume.Index] },
            { "free_camera", freeCamera.Index == 1 },
            { "swimsuits", swimsuits.Index == 1 },
            { "swimsuit_start_favorite", startFavorite.Index == 1 },
            { "game_source", gameSource },
            { "movies", movies.Index == 1 },
            { "check_updates", checkAtStart.Index == 1 },
            // An uninstallable build falls back to the last one while it is still here.
            { "version", ChosenName ?? savedVersion },
        };
    }

    static Color Rgb(int r, int g, int b, int a = 255) { return Color.FromArgb(a, r, g, b); }

    // A vertical gradient from one colour to another.
    static Brush Gradient(float x, float y, float w, float h, Color c1, Color c2) {
        return new LinearGradientBrush(new RectangleF(x, y, w, h), c1, c2, 90);
    }

    string Verb(string action) {
        return action == "build" ? "BUILD" : action == "default" ? "RESET" :
               action == "play" ? "START" : action == "update" ? (pending ? "INSTALL" : "CHECK") : "CHOOSE";
    }

    // The menu page itself, drawn once: a photograph of the game with the panel
    // holding the items over the darkened half.
    void DrawBackground() {
        string photo = Path.Combine(Game.Root, @"tools\launcher-background.jpg");
        using (var g = Graphics.FromImage(background)) {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (File.Exists(photo)) {
                using (var image = Image.FromFile(photo)) g.DrawImage(image, 0, 0, W, H);
            } else {
                g.Clear(Rgb(0x4A, 0x3C, 0x33));
            }
            // A dark title bar, a fade to dark at the bottom and a dimmed panel.
            g.FillRectangle(new SolidBrush(Rgb(0x0D, 0x0A, 0x09)), 0, 0, W, TopH);
            // The brush's rectangle reaches one pixel past the filled band at each end. The band
            // then never meets the brush's edge, where the gradient starts over.
            using (var fade = new LinearGradientBrush(
                       new Rectangle(0, FadeY - 1, W, H - FadeY + 2),
                       Color.Black, Color.Black, 90)) {
                var blend = new ColorBlend();
                blend.Colors = new[] { Rgb(0x0D, 0x0A, 0x09, 0), Rgb(0x0D, 0x0A, 0x09, 0xE6),
                                       Rgb(0x0D, 0x0A, 0x09, 255) };
                // Fully clear at FadeY, alpha 0xE6 a quarter of the way down, and opaque at the
                // bottom edge.
                blend.Positions = new[] { 0f, 0.26f, 1f };
                fade.InterpolationColors = blend;
                g.FillRectangle(fade, 0, FadeY, W, H - FadeY);
            }
            g.FillRectangle(new SolidBrush(Rgb(0x0D, 0x0A, 0x09, 0xC8)), 0, TopH, PanelW, H - TopH);
        }
    }

    // The title's chrome: a grey vertical gradient with a dark band below the middle.
    static Brush Chrome(float y, float h) {
        var mix = new ColorBlend();
        mix.Colors = new[] { Rgb(0xFB, 0xFB, 0xF9), Rgb(0xD4, 0xD7, 0xD8), Rgb(0x8A, 0x8F, 0x92),
                             Rgb(0xC9, 0xCC, 0xCC), Rgb(0xF0, 0xF0, 0xEE) };
        mix.Positions = new[] { 0f, 0.38f, 0.52f, 0.70f, 1f };
        // Only the vertical direction matters. The 10 px width just tiles across, so one brush
        // fills any text width.
        return new LinearGradientBrush(new RectangleF(0, y, 10, h),
                                       Color.White, Color.Gray, 90) { InterpolationColors = mix };
    }

    static void Shadowed(Graphics g, string text, Font font, Brush brush, RectangleF rect,
                         StringFormat format, int d) {
        g.DrawString(text, font, new SolidBrush(Rgb(0x1E, 0x16, 0x12, 0xDC)),
                     new RectangleF(rect.X + d, rect.Y + d, rect.Width, rect.Height), format);
        g.DrawString(text, font, brush, rect, format);
    }

    // Each setting is one small triangle, not a word arrow either side.
    static void Arrow(Graphics g, float x, float y, int dx, int dy, Color color) {
        // (dx, dy) is a unit direction. The tip sits 7 px along it and the base 5 px to each side,
        // so (1, 0) gives a tip at (x + 7, y) and a base from (x, y - 5) to (x, y + 5).
        g.FillPolygon(new SolidBrush(color), new[] {
            new PointF(x + 7 * dx, y + 7 * dy),
            new PointF(x - 5 * dy, y - 5 * dx),
            new PointF(x + 5 * dy, y + 5 * dx) });
    }

    // A button lozenge: the width is the name it carries, so a wider chooser
    // gets room instead of a fixed column.
    static GraphicsPath Pill(float x, float y, float w, float h) {
        var path = new GraphicsPath();
        // Two semicircles of diameter h joined by straight edges. w should be at least h, or the
        // ends overlap.
        path.AddArc(x, y, h, h, 90, 180);
        path.AddArc(x + w - h, y, h, h, 270, 180);
        path.CloseFigure();
        return path;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;

        // While scaling, the frame comes from an offscreen bitmap drawn once
        // when the zoom began.
        if (animTimer.Enabled) {
            g.DrawImage(animFrame, (ClientSize.Width - W * sceneScale) / 2,
                                   (ClientSize.Height - H * sceneScale) / 2,
                                   W * sceneScale, H * sceneScale);
            return;
        }
        // The whole page is scaled up as one picture, which stays proportional.
        if (fullscreen) {
            g.TranslateTransform((ClientSize.Width - W * sceneScale) / 2,
                                 (ClientSize.Height - H * sceneScale) / 2);
            g.ScaleTransform(sceneScale, sceneScale);
        }
        g.DrawImage(background, 0, 0);
        Color amber = Rgb(0xF1, 0xC5, 0x8F), dark = Rgb(0x2A, 0x1D, 0x15),
              soft = Rgb(0xBF, 0xB2, 0xA5);

        // The corner's controls, in the order they read: minimise, maximise,
        // quit. Capsules stand off from the edges the way the buttons do.
        caps = new RectangleF[3];
        // Right to left from W - Side. Quit lands at x = 908, maximise at 876 and minimise at 844,
        // each 22 wide with 10 between them.
        float x = W - Side; int cap = 2;
        for (; cap >= 0; cap--) {
            x -= 22; if (cap < 2) x -= 10;
            caps[cap] = new RectangleF(x, 12, 22, 20);
            using (var fill = new SolidBrush(hoverCap == cap ? amber : Rgb(0xF2, 0xE3, 0xCF)))
                g.FillPath(fill, Pill(x, 12, 22, 20));
            using (var pen = new Pen(dark, 2) {
                     StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                float cx = x + 11, cy = 22;
                // Capsule 0 draws a bar for minimise, 2 a cross for quit, and 1 four corner
                // brackets for maximise.
                if (cap == 0)
                    g.DrawLine(pen, cx - 4, cy + 4, cx + 4, cy + 4);
                else if (cap == 2) {
                    g.DrawLine(pen, cx - 4, cy - 3, cx + 4, cy + 3);
                    g.DrawLine(pen, cx - 4, cy + 3, cx + 4, cy - 3);
                } else {
                    g.DrawLines(pen, new[] { new PointF(cx - 5, cy - 2), new PointF(cx - 5, cy - 5), new PointF(cx - 2, cy - 5) });
                    g.DrawLines(pen, new[] { new PointF(cx + 2, cy - 5), new PointF(cx + 5, cy - 5), new PointF(cx + 5, cy - 2) });
                    g.DrawLines(pen, new[] { new PointF(cx - 5, cy + 2), new PointF(cx - 5, cy + 5), new PointF(cx - 2, cy + 5) });
                    g.DrawLines(pen, new[] { new PointF(cx + 2, cy + 5), new PointF(cx + 5, cy + 5), new PointF(cx + 5, cy + 2) });
                }
            }
        }
        // The button hints sit left of the capsules, laid out right to left.
        float cluster = x - 14;
        var hints = new[] { new[] { "B", "BACK" }, new[] { "A", "SELECT" },
                            new[] { "◀▶", "CHANGE" },
                            new[] { "LB/RB", "PAGE" } };
        foreach (string[] hint in hints) {
            float hw = g.MeasureString(hint[1], smallFont).Width;
            cluster -= hw;
            g.DrawString(hint[1], smallFont, new SolidBrush(soft),
                         new RectangleF(cluster, 0, hw + 4, TopH), near);
            // The arrows pill is a fixed 26 px. Multi-letter names are measured plus 8 px, and a
            // single letter gets 20 px.
            float pw = hint[0] == "◀▶" ? 26 : hint[0].Length > 1 ? g.MeasureString(hint[0], smallFont).Width + 8 : 20;
            cluster -= pw + 6;
            using (var fill = new SolidBrush(Rgb(0xF2, 0xE3, 0xCF)))
                g.FillPath(fill, Pill(cluster, 12, pw, 20));
            if (hint[0] == "◀▶") {
                Arrow(g, cluster + 11, 22, -1, 0, dark);
                Arrow(g, cluster + 15, 22, 1, 0, dark);
            } else
                g.DrawString(hint[0], smallFont, new SolidBrush(dark),
                             new RectangleF(cluster, 12, pw, 20), center);
            cluster -= 22;
        }
        string installed = VersionNames();
        string status = (installed != null ? "INSTALLED: " + installed.ToUpperInvariant() : "NOT BUILT YET") +
            (pending ? "  ·  UPDATE AVAILABLE" : "");
        string wide = "DEAD OR ALIVE 3  ·  " + status;
        // When the title and status no longer fit left of the hints, only the status is drawn.
        if (g.MeasureString(wide, smallFont).Width > cluster - Side)
            wide = status;
        g.DrawString(wide, smallFont, new SolidBrush(soft),
                     new RectangleF(Side, 0, cluster - Side, TopH), near);

        // The title: the number, then the name beside it, both in the chrome
        // gradient over a shadow.
        Shadowed(g, "3", bigFont, Chrome(58, 84),
                 new RectangleF(0, 58, 874 + 42, 90), far, 3);
        Shadowed(g, "DEAD OR ALIVE", logoFont, Chrome(82, 50),
                 new RectangleF(0, 82, 802 + 40, 56), far, 3);

        // The tabs share the panel's width, spread from edge to edge.
        var rule = new Pen(Rgb(255, 255, 255, 0x24));
        tabs = new RectangleF[pages.Length];
        Font tabLook = tabFont;
        var tabWidths = new float[pages.Length];
        float tabTotal = 0;
        float right = PanelW - Inset * 2;  // the panel's grid: its width less the list's inset each side
        int size = 14;
        // Tries the font from 14 px down to no smaller than 10 px. It stops as soon as the names
        // plus 12 px between each pair fit in 440 px.
        for (;;) {  // shrink the font until they fit
            tabTotal = 0;
            for (int t = 0; t < pages.Length; t++)
                tabTotal += tabWidths[t] = g.MeasureString(pages[t].Name, tabLook).Width;
            if (tabTotal + 12 * (pages.Length - 1) <= right || size <= 10) break;
            // Only the shrunken copies are disposed here; tabFont is the form's own font and
            // stays.
            if (tabLook != tabFont) tabLook.Dispose();
            tabLook = new Font("Arial", size - 1, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
            size--;
        }
        // The leftover width is spread evenly, so the last tab ends at Inset + 440 = 460, the
        // panel's edge less its inset.
        float gap = pages.Length > 1 ? (right - tabTotal) / (pages.Length - 1) : 0;
        float tabX = Inset;
        for (int t = 0; t < pages.Length; t++) {
            float w = tabWidths[t];
            tabs[t] = new RectangleF(tabX, TabY, w, TabH);
            if (t == menu && !inPage)  // the band only stands while the tabs have the focus
                g.FillRectangle(new SolidBrush(Rgb(0xE8, 0xBF, 0x8A, 70)),
                                tabX - 6, TabY, w + 12, TabH + 3);
            g.DrawString(pages[t].Name, tabLook, new SolidBrush(
                t == menu ? (inPage ? Rgb(0xFF, 0xF3, 0xE4) : Color.White) : Rgb(0xA9, 0x9C, 0x90)),
                tabs[t], near);
            if (t == menu)  // an underline shaded from light to dark
                g.FillRectangle(new LinearGradientBrush(new RectangleF(tabX - 1, 0, w + 2, 1),
                                Rgb(0xF7, 0xDC, 0xB5), Rgb(0xC9, 0x8A, 0x55), 0f),
                                tabX, TabY + TabH, w, 3);
            tabX += w + gap;
        }
        if (!ReferenceEquals(tabLook, tabFont)) tabLook.Dispose();

        g.DrawLine(rule, Inset, 91, PanelW - Inset, 91);

        Page page = pages[menu];
        Row[] rows = page.Rows;
        values = new RectangleF[rows.Length];
        // Each row: its label on the left, and its value or action button on
        // the right inside the same band.
        for (int i = 0; i < rows.Length; i++) {
            Row r = rows[i];
            float y = ListY + i * RowH;
            float mid = y + RowH / 2;
            bool selected = inPage && i == row;
            if (selected)  // a band behind the row
                g.FillRectangle(new SolidBrush(Rgb(0xE8, 0xBF, 0x8A, 0x2D)),
                                Inset, y, PanelW - Inset * 2, RowH);
            g.DrawString(r.Label.ToUpperInvariant(), itemFont,
                         new SolidBrush(selected ? Color.White : Rgb(0xC6, 0xB6, 0xA6)),
                         new RectangleF(Inset + 12, y, PanelW - Inset * 2 - 24, RowH), near);
            if (r.Names == null) {
                // An action shows its verb as a button, lit when its row has the cursor.
                string verb = Verb(r.Action);
                float vw = g.MeasureString(verb, smallFont).Width + 18;
                var area = new RectangleF(PanelW - Inset - 12 - vw, mid - 11, vw, 22);
                g.FillPath(new SolidBrush(selected ? amber : Rgb(0xF1, 0xC5, 0x8F, 0x28)),
                           Pill(area.X, area.Y, area.Width, area.Height));
                g.DrawString(verb, smallFont, new SolidBrush(selected ? dark : amber), area, center);
            } else {
                string value = r.Names[r.Index].ToUpperInvariant();
                float valueRight = PanelW - Inset - 25;
                float left = valueRight - g.MeasureString(value, menuFont).Width;
                Color pip = selected ? amber : Rgb(0xF1, 0xC5, 0x8F, 0x82);
                if (r.Index > 0) Arrow(g, left - 6, mid, -1, 0, pip);
                if (r.Index < r.Names.Length - 1) Arrow(g, PanelW - Inset - 19, mid, 1, 0, pip);
                g.DrawString(value, menuFont, new SolidBrush(selected ? Color.White : Rgb(0xE8, 0xDE, 0xD4)),
                             new RectangleF(left, y, valueRight - left, RowH), near);
                // The hit area starts 17 px left of the value to take in the left arrow and runs
                // to the right arrow. Action rows leave an empty rectangle, so they never change a
                // value by click.
                values[i] = new RectangleF(left - 17, y, PanelW - Inset - 12 - (left - 17), RowH);
            }
        }

        // A rule above the line that describes the focused item.
        string line = notice ?? (inPage ? rows[row].Info : page.Info);
        g.DrawLine(rule, Inset, 466, PanelW - Inset, 466);
        g.DrawString(line, infoFont, new SolidBrush(Rgb(0xD8, 0xCA, 0xBC)),
                     new RectangleF(Inset, InfoY, PanelW - Inset * 2, 2 * infoFont.GetHeight(g) + 2), wrap);
    }

    // The bundled interpreter, else a Python 3.12 or newer on PATH; null when
    // there is none.
    internal static string[] FindPython() {
        if (File.Exists(BundledPython)) return new[] { BundledPython };
        // The py launcher asking for Python 3 is tried first, then python itself. The probe exits
        // 0 only on 3.12 or newer, and one that hangs past 30 s counts as not found.
        foreach (string[] candidate in new[] { new[] { "py", "-3" }, new[] { "python" } }) {
            string args = string.Join(" ", candidate.Skip(1)) +
                " -c \"import sys; sys.exit(sys.version_info < (3, 12))\"";
            try {
                using (Process p = Process.Start(new ProcessStartInfo(candidate[0], args) {
                           UseShellExecute = false, CreateNoWindow = true }))
                    if (p.WaitForExit(30000) && p.ExitCode == 0) return candidate;
            } catch (Win32Exception) { }
        }
        return null;
    }

    // UTF-8 output always; the bundled interpreter also ignores the user's
    // own Python setup.
    internal static void SetPythonEnvironment(ProcessStartInfo start, string[] python) {
        start.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        // Only the bundled interpreter is isolated from PYTHONHOME, PYTHONPATH and user site
        // packages; a Python from PATH keeps them.
        if (python[0] != BundledPython) return;
        start.EnvironmentVariables.Remove("PYTHONHOME");
        start.EnvironmentVariables.Remove("PYTHONPATH");
        start.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";
    }

    // A trailing backslash would escape the closing quote.
    static string Quote(string path) {
        // Windows argument parsing reads a backslash before a quote as an escape. "C:\dir\"
        // becomes "C:\dir\." instead, which names the same folder.
        return "\"" + (path.EndsWith("\\") ? path + "." : path) + "\"";
    }

    // Runs the build script with its output in private\build.log, which
    // BuildTick follows while it goes.
    void StartBuild() {
        // Only one build runs at a time; a second request does nothing.
        if (build != null) return;
        if (Installing) { notice = "Wait for the update to finish"; return; }
        if (string.IsNullOrEmpty(gameSource) && !Extracted()) {
            notice = "Choose your DOA3 ISO or disc folder first";
            return;
        }
        string[] python = FindPython();
        if (python == null) {
            MessageBox.Show("Install Python 3.12 or newer from https://www.python.org/downloads/windows/ and add it to PATH, then build again.",
                "DOA3 launcher");
            return;
        }
        Game.SaveSettings(Settings());
        var args = new List<string> { Quote(python[0]) };
        args.AddRange(python.Skip(1));
        args.Add("-u");
        args.Add(Quote(Path.Combine(Game.Root, @"tools\build_game.py")));
        // The disc path reaches cmd.exe through the environment, so its characters stay literal.
        if (!string.IsNullOrEmpty(gameSource)) args.Add("\"%DOA3_GAME_SOURCE%\"");
        args.Add(movies.Index == 1 ? "--movies" : "--no-movies");
        // Standard output goes to build.log for BuildTick. Errors go to build.log.err, whose tail
        // FinishBuild shows when the build fails.
        args.Add(">" + Quote(buildLog));
        args.Add("2>" + Quote(buildLog + ".err"));
        // The whole line gets one more pair of quotes, which cmd /c strips. The quoted interpreter
        // path and the redirections inside keep their own quotes.
        var start = new ProcessStartInfo("cmd.exe", "/c \"" + string.Join(" ", args) + "\"") {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Game.Root };
        if (!string.IsNullOrEmpty(gameSource))
            start.EnvironmentVariables["DOA3_GAME_SOURCE"] =
                gameSource.EndsWith("\\") ? gameSource + "." : gameSource;
        SetPythonEnvironment(start, python);
        build = Process.Start(start);
        notice = "Starting the build";
        timer.Start();
    }

    // The last `count` non-empty lines of a log that may still be written;
    // "" when it cannot be read.
    static string Tail(string path, int count) {
        try {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                // Reads only the last 8 KB. Its first line may be cut short, which matters only
                // when fewer than `count` lines fit.
                stream.Seek(Math.Max(0L, stream.Length - 8192), SeekOrigin.Begin);
                // Splitting on '\n' and trimming also drops the '\r' of Windows line ends, and
                // blank lines are skipped.
                string[] lines = new StreamReader(stream, Encoding.UTF8).ReadToEnd().Split('\n')
                    .Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
                return string.Join("\n", lines.Skip(Math.Max(0, lines.Length - count)));
            }
        } catch (IOException) {
            return "";
        }
    }

    // The build has no console, so the last line of its log shows as the notice.
    void BuildTick() {
        string line = Tail(buildLog, 1);
        if (line.Length > 0) notice = line;  // keeps the last notice while the log is empty
        // The log is read before the exit check, so the final line still reaches the notice.
        if (build.HasExited) {
            timer.Stop();
            FinishBuild();
        }
        Invalidate();
    }

    // Leaves the notice and log behind once the build can play or has failed.
    void FinishBuild() {
        // The exit code is read before Dispose releases the process.
        int code = build.ExitCode;
        build.Dispose();
        build = null;
        // Keeps the Version row on the same build when the new list still holds it.
        RefreshVersions(ChosenName ?? savedVersion);
        pages[GamePage].Info = BuildStatus();
        pages[GamePage].Rows[0].Info = PlayInfo();
        chooseGame.Info = SourceName();
        if (code == 0) {
            notice = "Build complete. Choose Start Game to play";
            // A successful build moves the focus to Start Game.
            menu = GamePage; inPage = true; row = 0;
        } else {
            notice = "Build failed; see private\\build.log";
            MessageBox.Show("The build failed:\n\n" +
                Tail(buildLog + ".err", 8) + "\n\nFull output: " + buildLog,
                "DOA3 launcher");
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        base.OnFormClosing(e);
        // FinishUpdate sets work back to Idle before its own Close, so that close goes through.
        if (Installing) {  // the download is overwriting these files
            notice = "Wait for the update to finish";
            e.Cancel = true;
            Invalidate();
            return;
        }
        if (build != null && !build.HasExited) {
            // The timer stops first so BuildTick never reports the killed build as a failure.
            timer.Stop();
            if (MessageBox.Show("Stop the build?", "DOA3 launcher", MessageBoxButtons.YesNo)
                != DialogResult.Yes) {
                timer.Start();
                e.Cancel = true;
                return;
            }
            // Stops the whole process tree, not just the cmd.exe the launcher started.
            using (Process kill = Process.Start(new ProcessStartInfo("taskkill",
                "/T /F /PID " + build.Id) { UseShellExecute = false, CreateNoWindow = true }))
                kill.WaitForExit();
        }
        // Reached only when closing goes ahead.
        KeepSettings();
    }

    // A screen shape the list does not name is kept while the Screen row
    // shows Ultrawide. Ignores a folder that cannot be written to, such as
    // Program Files.
    void KeepSettings() {
        var keep = Settings();
        if (screen.Index == 3 && savedShape != null) keep["screen"] = savedShape;
        try { Game.SaveSettings(keep); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static int Clamp(int value, int max) { return Math.Min(Math.Max(value, 0), max); }
    Row[] Rows { get { return pages[menu].Rows; } }

    void SwitchPage(int delta) {
        int next = Clamp(menu + delta, pages.Length - 1);
        // The row resets only on a real page change, since the old row may not exist on the new
        // page.
        if (next != menu) { menu = next; row = 0; }
    }

    void ChangeValue(int delta) {
        if (!inPage) return;  // SELECT, not a wheel, is what gets past the tabs
        Row r = Rows[row];
        if (r.Names != null)
            r.Index = Clamp(r.Index + delta, r.Names.Length - 1);
        // Start Game's description names the chosen version, so it follows the Version row.
        if (r == chooseVersion) pages[GamePage].Rows[0].Info = PlayInfo();
    }

    static string Choose(string title, string filter) {
        using (OpenFileDialog dialog = new OpenFileDialog { Title = title, Filter = filter })
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
    }

    // Start Game needs a build to start from: the chosen version plus the
    // files its play flags point at.
    void PlayGame() {
        if (Installing) { notice = "Wait for the update to finish"; return; }
        if (build != null) { notice = "Wait for the build to finish"; return; }
        if (Chosen == null) {
            menu = GamePage;
            inPage = true;
            // Without any disc the focus goes to the DOA3 Disc row; with one it goes to Build.
            row = string.IsNullOrEmpty(gameSource) && !Extracted() ? GameDiscRow : GameBuildRow;
            notice = "Build the game first";
            return;
        }
        // Direct3D 11 needs nothing extra. Vulkan also needs the runner that a build adds.
        if (renderer.Index == 1 && !File.Exists(Chosen.VulkanRunner)) {
            menu = GamePage;
            inPage = true;
            row = GameBuildRow;
            notice = "Build again to add Vulkan, or choose Direct3D 11";
            return;
        }
        Tag = "play";
        Close();
    }

    void Accept() {
        Page page = pages[menu];
        if (!inPage) { inPage = true; row = 0; Invalidate(); return; }  // focus into the list
        Row r = page.Rows[row];
        if (r.Action == "default") {
            // Only rows with values reset; action rows have no Default.
            foreach (Row x in page.Rows)
                if (x.Names != null) x.Index = x.Default;
        }
        else if (r.Action == "play") PlayGame();
        else if (r.Action == "disc" || r.Action == "game") {
            bool swims = r.Action == "disc";
            string picked = Choose(swims ?
                "DOAXBV disc image (.iso), or datahdd.afs in its extracted folder" :
                "Dead or Alive 3 disc image (.iso), or default.xbe in its extracted folder",
                swims ? "DOAXBV disc|*.iso;datahdd.afs|All files|*.*" :
                        "DOA3 disc|*.iso;default.xbe|All files|*.*");
            if (picked != null) {
                if (swims) {
                    Directory.CreateDirectory(Path.GetDirectoryName(doaxbvFile));
                    // Choosing datahdd.afs stores its folder. The DOA3 branch likewise stores the
                    // folder of a chosen default.xbe.
                    File.WriteAllText(doaxbvFile,
                        picked.EndsWith(".afs", StringComparison.OrdinalIgnoreCase)
                            ? Path.GetDirectoryName(picked) : picked);
                    r.Info = DiscName();
                } else {
                    gameSource = picked.EndsWith(".xbe", StringComparison.OrdinalIgnoreCase) ?
                        Path.GetDirectoryName(picked) : picked;
                    r.Info = SourceName();
                }
            }
        }
        else if (r.Action == "build") StartBuild();
        else if (r.Action == "update") Update(false);
        Invalidate();
    }

    void Back() { if (inPage) inPage = false; else Close(); }

    void Press(Keys key) {
        // While a build runs, the notice carries its log, so a key does not clear it.
        if (build == null) notice = null;
        switch (key) {
        case Keys.Left: case Keys.Right:
            if (inPage) ChangeValue(key == Keys.Left ? -1 : 1);
            else SwitchPage(key == Keys.Left ? -1 : 1);
            break;
        // The pad's LB and RB arrive as Prior and Next; Q and E do the same on the keyboard.
        case Keys.Prior: case Keys.Q: SwitchPage(-1); break;
        case Keys.Next: case Keys.E: SwitchPage(1); break;
        case Keys.Up:
            // Up from the first row moves the focus onto the tabs.
            if (inPage) { if (row == 0) inPage = false; else row--; } break;
        case Keys.Down:
            if (!inPage) { inPage = true; row = 0; }
            else row = Clamp(row + 1, Rows.Length - 1);
            break;
        case Keys.Enter: Accept(); break;
        case Keys.Play:  // the pad's Start button
            PlayGame();
            break;
        case Keys.Back: case Keys.Escape: Back(); break;
        }
        Invalidate();
    }

    // The default claims the arrow keys as it walks the controls, taking the
    // focus from any button that had it.
    protected override bool ProcessDialogKey(Keys keyData) { return false; }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        // Keys.Play is left out here, so only the pad's Start button plays directly.
        if (e.KeyCode != Keys.Play) Press(e.KeyCode);
    }

    static string DiscPath(string path) {
        // .afs passes too, so UseDisc can route it to the DOAXBV setting. Any existing folder also
        // passes.
        return new[] { ".iso", ".xbe", ".afs" }.Any(
                   e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase)) ||
               Directory.Exists(path) ? path : null;
    }

    // The DOAXBV image or its extracted folder behind a path: the datahdd.afs
    // file itself, the folder holding one, or a DOAXBV disc image.
    static string DoaxbvPath(string path) {
        if (path.EndsWith(".afs", StringComparison.OrdinalIgnoreCase))
            return Path.GetDirectoryName(path);
        if (File.Exists(Path.Combine(path, "datahdd.afs")) || Game.IsDoaxbvImage(path))
            return path;
        return null;
    }

    /// <summary>
    /// A DOAXBV disc is taken even during a build. A DOA3 source waits, since the running build was
    /// started with the current one.
    /// </summary>
    void UseDisc(string path) {
        string disc = DoaxbvPath(path);
        if (disc != null) {
            Directory.CreateDirectory(Path.GetDirectoryName(doaxbvFile));
            File.WriteAllText(doaxbvFile, disc);
            chooseDisc.Info = DiscName();
            notice = "Swimsuits: " + DiscName();
        } else if (build != null) {
            notice = "Wait for the build to finish";
        } else {
            gameSource = path.EndsWith(".xbe", StringComparison.OrdinalIgnoreCase) ?
                Path.GetDirectoryName(path) : path;
            chooseGame.Info = SourceName();
            menu = GamePage;
            inPage = true;
            row = GameBuildRow;
            notice = SourceName() + ". Press Build";
        }
    }

    static string Dropped(DragEventArgs e) {
        string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        return paths != null && paths.Length > 0 ? DiscPath(paths[0]) : null;
    }

    protected override void OnDragEnter(DragEventArgs e) {
        // Anything that is not a disc path leaves the effect at None, so the drop is refused.
        if (Dropped(e) != null) e.Effect = DragDropEffects.Copy;
    }

    protected override void OnDragDrop(DragEventArgs e) {
        string path = Dropped(e);
        if (path != null) { UseDisc(path); Activate(); Invalidate(); }
    }

    // The controller drives the same menu the keyboard does. A press acts at
    // once; a held direction repeats after a short beat.
    void PadTick() {
        // Pad input is ignored while another window is active, including this form's own message
        // boxes and file dialogs.
        if (Form.ActiveForm != this) return;
        int held = Pad.Buttons();
        DateTime now = DateTime.Now;
        int was = padHeld;
        padHeld = held;
        for (int i = 0; i < PadBits.Length; i++) {
            if ((held & PadBits[i]) == 0) continue;
            // A fresh press acts at once and sets the next repeat 400 ms later. A held direction
            // then repeats every 120 ms. padRepeat starts at MaxValue, so nothing repeats before
            // the first press.
            bool edge = (was & PadBits[i]) == 0;
            if (!edge && (PadBits[i] > 0x000F || now < padRepeat)) continue;
            padRepeat = now.AddMilliseconds(edge ? 400 : 120);
            Press(PadKeys[i]);
            // One button acts per tick. A second button first pressed in the same 50 ms tick is
            // not acted on, because padHeld already records it as held.
            return;
        }
    }

    // Screen pixels back to page pixels while the page is scaled in fullscreen.
    PointF LayoutPoint(Point p) {
        if (!fullscreen) return new PointF(p.X, p.Y);
        // Inverts the fullscreen centring and scaling in OnPaint. On a 1920x1080 screen with scale
        // 2 and no offset, (960, 540) maps to (480, 270).
        return new PointF((p.X - (ClientSize.Width - W * sceneScale) / 2) / sceneScale,
                          (p.Y - (ClientSize.Height - H * sceneScale) / 2) / sceneScale);
    }

    int HitCap(float x, float y) {
        if (caps == null) return -1;
        for (int i = 0; i < caps.Length; i++)
            if (caps[i].Contains(x, y)) return i;
        return -1;
    }

    void PressCap(int c) {
        // Minimising during a zoom is ignored, and ToggleFullscreen ignores a second toggle.
        if (c == 0 && animTimer.Enabled) return;
        if (c == 0) WindowState = FormWindowState.Minimized;
        else if (c == 1) ToggleFullscreen();
        else Close();
    }

    void ToggleFullscreen() {
        if (animTimer.Enabled) return;
        if (!fullscreen) {
            fullscreen = true;
            // Saved before MoveWindowNoCopy changes Bounds, so the restore goes back to the
            // windowed size.
            restoreBounds = Bounds;
            Rectangle s = Screen.FromControl(this).Bounds;
            // The page keeps its proportions: a 2560x1080 screen gives min(2.667, 2) = 2, a
            // 1920x1080 page with 320 px bars on each side.
            StartZoom(1, Math.Min(s.Width / (float)W, s.Height / (float)H), true);
            // Growing resizes the window at once, so the scene zooms inside the already large
            // window.
            MoveWindowNoCopy(s);
        } else {
            // Restoring the size waits until the zoom is finished; see AnimTick.
            StartZoom(sceneScale, 1, false);
        }
    }

    void StartZoom(float from, float to, bool enter) {
        // The frame is drawn unscaled at 960x540 with fullscreen off, then the flag is put back.
        // The animation timer has not started yet, so OnPaint draws the page rather than the old
        // frame.
        bool was = fullscreen;
        fullscreen = false;
        using (Graphics g = Graphics.FromImage(animFrame))
            OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, W, H)));
        fullscreen = was;
        animFrom = from;
        animTo = to;
        animMax = enter;
        animStart = DateTime.Now;
        // Starts only after animFrame is filled. While the timer runs, OnPaint shows just that
        // bitmap.
        animTimer.Start();
    }

    void AnimTick() {
        // t runs from 0 to 1 over AnimMs. The smoothstep t²(3 - 2t) gives 0.156 at t = 0.25 and
        // 0.5 at t = 0.5, easing both ends.
        float t = (float)(DateTime.Now - animStart).TotalMilliseconds / AnimMs;
        if (t >= 1) {
            animTimer.Stop();
            sceneScale = animTo;
            // Zooming out keeps the full-screen window until the picture reaches scale 1, and only
            // then shrinks back to the bounds saved on entry.
            if (!animMax) { fullscreen = false; MoveWindowNoCopy(restoreBounds); }
        } else
            sceneScale = animFrom + (animTo - animFrom) * (t * t * (3 - 2 * t));
        Invalidate();
    }

    int HitTab(int x, int y) {
        if (tabs == null) return -1;
        for (int t = 0; t < tabs.Length; t++)
            if (tabs[t].Contains(x, y)) return t;
        return -1;
    }

    // The list row under a point, whatever it holds or its label's width.
    int HitRow(float x, float y) {
        if (y < ListY || x < Inset || x >= PanelW - Inset) return -1;
        // Rows are 36 px from y = 100, so y = 170 is row 1. Points below the last row give -1.
        int r = (int)((y - ListY) / RowH);
        return r < Rows.Length ? r : -1;
    }

    // A tab or row takes the focus when the pointer is over it.
    protected override void OnMouseMove(MouseEventArgs e) {
        // Dragging moves the window by the pointer's offset from where it grabbed, and only when
        // windowed.
        if (drag != null && !fullscreen) {
            Location = new Point(Left + e.X - drag.Value.X, Top + e.Y - drag.Value.Y);
            return;
        }
        PointF p = LayoutPoint(e.Location);
        int cap = HitCap(p.X, p.Y);
        if (cap != hoverCap) { hoverCap = cap; Invalidate(); }
        int t = HitTab((int)p.X, (int)p.Y), r = HitRow(p.X, p.Y);
        // The conditions repaint only when the focus actually changes.
        if (t >= 0 && (inPage || t != menu)) { menu = t; inPage = false; Invalidate(); }
        if (r >= 0 && (!inPage || r != row)) { inPage = true; row = r; Invalidate(); }
    }

    // The title bar is the only grab zone.
    protected override void OnMouseDown(MouseEventArgs e) {
        if (fullscreen) return;
        PointF p = LayoutPoint(e.Location);
        // The raw e.Y works here because, outside fullscreen, client and layout coordinates are
        // the same.
        if (e.Y < TopH && HitCap(p.X, p.Y) < 0) drag = e.Location;
    }

    protected override void OnMouseUp(MouseEventArgs e) { drag = null; }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        if (hoverCap >= 0) { hoverCap = -1; Invalidate(); }
    }

    // An animation changed its size, so the old size's frame goes.
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        if (fullscreen) Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e) {
        if (build == null) notice = null;
        PointF p = LayoutPoint(e.Location);
        if (e.Button == MouseButtons.Left && HitCap(p.X, p.Y) >= 0) {
            PressCap(HitCap(p.X, p.Y));
            return;
        }
        int t = HitTab((int)p.X, (int)p.Y), r = HitRow(p.X, p.Y);
        if (e.Button == MouseButtons.Right) { Back(); Invalidate(); return; }
        // A click on a tab focuses the tabs on it, and one on a row is Select.
        if (t >= 0) { menu = t; inPage = false; Invalidate(); return; }
        if (r < 0) return;
        inPage = true;
        row = r;
        if (Rows[r].Action != null) { Accept(); Invalidate(); return; }
        // values comes from the last paint, so the length is checked before indexing.
        RectangleF value = values != null && r < values.Length ? values[r] : RectangleF.Empty;
        // The left half of the value lowers it and the right half raises it.
        if (value.Contains(p.X, p.Y)) ChangeValue(p.X < value.X + value.Width / 2 ? -1 : 1);
        Invalidate();
    }

    bool Installing { get { return work == UpdateWork.Installing; } }

    string UpdateStatus() {
        return !Updater.Available ? "Updates are for the release package; this is a source checkout" :
               pending ? "A newer version is available. Choose Install" :
                         "Choose Check to look for a newer release";
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        // The check at start runs only when the window first shows, and only in a release package.
        if (Updater.Available && checkAtStart.Index == 1) Update(true);
    }

    // The checks run on their own thread: the download must outlive a click and
    // must not stop the window repainting while it goes.
    void Update(bool quiet) {
        if (work != UpdateWork.Idle) return;
        if (build != null && !quiet) { notice = "Wait for the build to finish"; return; }
        if (!Updater.Available) { notice = UpdateStatus(); return; }
        // With a release already found, the same action installs it; otherwise it checks.
        work = pending ? UpdateWork.Installing : UpdateWork.Checking;
        if (!quiet) notice = Installing ? "Downloading the update" : "Checking for updates";
        var command = Installing ? "install" : "check";
        // A background thread does not keep the process alive if the window closes mid-check.
        new Thread(delegate() {
            UpdateResult result; string message;
            try { result = Updater.Run(command, out message); }
            catch (Exception e) { result = UpdateResult.Failed; message = e.Message; }
            // FinishUpdate runs on the window's thread. No result is posted if the handle was
            // never created.
            if (IsHandleCreated)
                BeginInvoke((Action)delegate() { FinishUpdate(result, message, quiet); });
        }) { IsBackground = true }.Start();
    }

    void FinishUpdate(UpdateResult result, string message, bool quiet) {
        work = UpdateWork.Idle;
        // A failure leaves the pending flag as it was.
        if (result != UpdateResult.Failed) pending = result == UpdateResult.Available;
        // The row and the page share one status line.
        updateRow.Info = pages[UpdatePage].Info = UpdateStatus();
        if (result == UpdateResult.Installed) {
            MessageBox.Show(message, "DOA3 launcher");
            KeepSettings();
            // The new launcher starts before this one closes. Settings are saved first so it reads
            // them.
            Process.Start(Path.Combine(Game.Root, "Launcher.exe"));
            Close();
        } else {
            // A quiet check at start speaks only when it finds a newer release.
            if (!quiet || result == UpdateResult.Available) notice = message;
            Invalidate();
        }
    }

    enum UpdateWork { Idle, Checking, Installing }
}
