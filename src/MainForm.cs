/*
 * Runs the launcher window from start to game launch. When first shown it starts the ticker
 * animation and fetches news in the background, then loads the remote configuration and may
 * replace the launcher and close. Otherwise it finds or prepares the game folder and runs the
 * client updater, whose progress feeds the status line and progress bar; only a successful run
 * enables the play button, and starting the game closes the window. All drawing is custom: a
 * client-sized bitmap of the static art is rebuilt after a resize, and the ticker, news, progress
 * and buttons are drawn over it. Layout rectangles are fixed design coordinates multiplied by a
 * scale derived from the client width. The isBusy, clientReady and statusAction fields, shared by
 * the update flow and the mouse handlers, decide what may run and what is clickable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelnoLin.News;
using VelnoLin.UI;
using VelnoLin.Update;

namespace VelnoLin
{
    /// <summary>The launcher window. Every element is placed in a 1639x960 design space
    /// that is scaled to the window's client size.</summary>
    internal sealed class MainForm : Form
    {
        /// <summary>Design space of the window, in design pixels.</summary>
        private const float DesignWidth = 1639f;
        /// <summary>
        /// Together with DesignWidth this fixes the client's aspect ratio: ApplyWindowSize derives
        /// the client height from the width using 960/1639.
        /// </summary>
        private const float DesignHeight = 960f;

        /// <summary>Logical client width of the window at 100% scaling; the native size is
        /// derived from it and the monitor DPI.</summary>
        private const int LogicalClientWidth = 1100;

        private const float NewsScale = 1.18f;
        private const float ProgressScale = 1.15f;

        // Horizontal ticker scroll speed in design pixels per second. Used with a
        // wall-clock stopwatch rather than a fixed per-frame step so the scroll stays
        // frame-rate independent.
        private const float TickerSpeed = 70f;

        /// <summary>
        /// One client serves the updater, the news service, the remote configuration and the
        /// self-updater. It is created in the constructor and disposed in Dispose, and its
        /// 60-second timeout applies to every request made through it.
        /// </summary>
        private readonly HttpClient http;

        private readonly ClientUpdater updater;
        private readonly NewsService newsService;
        /// <summary>
        /// Cancelled in OnFormClosing. Its token goes to every fetch, so work still pending when
        /// the window closes ends in OperationCanceledException, which each caller catches and
        /// ignores.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();

        /// <summary>
        /// Pixels per design pixel, set in OnResize as client width / 1639; for example, a
        /// 1100-pixel-wide client gives about 0.671. Mouse handlers divide by it to get back to
        /// design coordinates.
        /// </summary>
        private float scale = 1f;

        // Cached rendering state: the static art layer, the ticker's pre-measured text width
        // and the fonts are all recreated only when the window is resized (OnResize), never
        // per frame.
        private Bitmap staticLayer;

        /// <summary>
        /// Pixel-unit fonts sized by scale and rebuilt in OnResize, so text shrinks and grows with
        /// the window exactly like the art.
        /// </summary>
        private Font tickerFont;
        private Font titleFont;
        private Font dateFont;
        private Font bodyFont;
        private Font statusFont;
        private Font percentFont;

        /// <summary>
        /// Starts from the defaults so the link buttons and the settings menu have URLs before the
        /// remote load finishes.
        /// </summary>
        private RemoteConfig config = RemoteConfig.Defaults;
        /// <summary>
        /// The folder chosen by CheckClientAsync, either an existing install or an empty folder to
        /// install into; null when neither was found.
        /// </summary>
        private string gameRoot;
        /// <summary>
        /// True while the current check is filling an empty folder; it changes the wording of the
        /// download and completion messages.
        /// </summary>
        private bool firstInstall;
        /// <summary>
        /// Re-entry guard for CheckClientAsync. It also disables the repair menu item while a check
        /// is running.
        /// </summary>
        private bool isBusy;
        /// <summary>
        /// Set only after the updater completes without an exception; LaunchGame refuses to start
        /// anything until then.
        /// </summary>
        private bool clientReady;

        // Bottom-left status line. Doubles as a clickable retry/directive button when
        // statusAction is set (e.g. "game not found", "update failed"), hence the underline
        // in such cases — see OnMouseUp.
        private string statusText = "Iniciando...";

        /// <summary>
        /// Color of the status line; SetStatus replaces it together with the text and action.
        /// </summary>
        private Color statusColor = Parchment;
        /// <summary>
        /// When non-null, the status line is clickable and drawn underlined, and it counts as
        /// interactive for dragging and the cursor. A click calls this action; CheckClientAsync
        /// clears it whenever a new check starts.
        /// </summary>
        private Action statusAction;

        // Bottom progress bar: percentage + gold fill of the frame.
        private double progress;

        /// <summary>
        /// Stays false until a check reaches the updater, so no percentage is shown while the game
        /// folder is still being looked for.
        /// </summary>
        private bool showProgress;

        // News panel state (see NewsService for the underlying fetch).
        private NewsFeed news;

        /// <summary>
        /// Any non-null value replaces the article list with this centered message; LoadNewsAsync
        /// sets it to null only when articles exist.
        /// </summary>
        private string newsMessage = "Carregando notícias...";
        /// <summary>
        /// Pixel offset of the article list, kept between 0 and newsContentHeight minus the visible
        /// height by OnMouseWheel.
        /// </summary>
        private float newsScroll;
        /// <summary>
        /// Measured during DrawNews. While it is 0 or not larger than the visible area, the mouse
        /// wheel does nothing.
        /// </summary>
        private float newsContentHeight;

        /// <summary>
        /// Replaced by the joined ticker entries once news arrives.
        /// </summary>
        private string tickerText = "Bem-vindo ao Obdevia Online!";

        // Wall-clock stopwatch rather than a constant per-tick delta so the ticker scroll
        // stays frame-rate independent (see TickerSpeed above).
        private float tickerOffset;

        /// <summary>
        /// A value of 0 means "not measured yet". Measuring needs a Graphics, so DrawTicker does it
        /// lazily, and OnAnimationTick does not scroll until it has happened.
        /// </summary>
        private float tickerTextWidth;
        /// <summary>
        /// Started with the form; the tick handler compares its elapsed time against
        /// lastFrameSeconds to get each frame's real duration.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double lastFrameSeconds;

        // The elapsed wall-clock time is measured each tick so the ticker scrolls
        // correctly even if a 16ms tick is missed.
        private readonly System.Windows.Forms.Timer animationTimer = new System.Windows.Forms.Timer { Interval = 16 };

        /// <summary>
        /// Tracked so that only the button whose hover state changed is repainted.
        /// </summary>
        private ImageButton hoveredButton;
        /// <summary>
        /// The button under the left mouse press; a click fires only if the release lands on the
        /// same one.
        /// </summary>
        private ImageButton pressedButton;
        /// <summary>
        /// Order matters: HitTest takes the last match, so a button added later wins where bounds
        /// overlap.
        /// </summary>
        private readonly List<ImageButton> buttons = new List<ImageButton>();
        private readonly ToolTip toolTip = new ToolTip();

        // Settings button: a single button with a popup menu holding the less frequent
        // commands (repair, game folder, installer, about).
        private readonly ContextMenuStrip settingsMenu = new ContextMenuStrip();
        /// <summary>
        /// Kept so ShowSettingsMenu can open the menu under this button's on-screen position.
        /// </summary>
        private readonly ImageButton settingsButton;
        private readonly ImageButton playButton;

        // ─────────────────────────────────────────────────────────────────────
        //  Layout, in design pixels
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>Static decorative logo in the top-left corner; clicking the logo
        /// opens the game's website.</summary>
        private static readonly RectangleF LogoArea = new RectangleF(40, 18, 360, 158);

        /// <summary>Horizontal ticker spanning the gap between the logo and the control
        /// buttons.</summary>
        private static readonly RectangleF TickerBounds = new RectangleF(455, 30, 729, 77);

        /// <summary>Clipping rectangle for the ticker text itself, kept a little narrower
        /// than TickerBounds so glyph overhang stays inside the painted banner art.</summary>
        private static readonly RectangleF TickerTextArea = new RectangleF(519, 30, 601, 77);

        /// <summary>Parchment news panel art.</summary>
        private static readonly RectangleF NewsBounds = new RectangleF(1015, 128, 592.36f, 395.30f);

        /// <summary>Parchment <see cref="NewsBounds"/>'s text clipping rectangle, inset from
        /// the art's own faint border so wrapped lines never touch or cross it.</summary>
        private static readonly RectangleF NewsContent = new RectangleF(NewsBounds.X + 30.68f, NewsBounds.Y + 73.16f, NewsBounds.Width - 61.36f, NewsBounds.Height - 101.48f);

        /// <summary>
        /// Gold progress frame art; the percentage text is centered over this whole rectangle.
        /// </summary>
        private static readonly RectangleF ProgressBounds = new RectangleF(60, 821, 701.5f, 92);

        /// <summary>Gold frame's hollow middle, where the fill is drawn.</summary>
        private static readonly RectangleF ProgressFillArea = new RectangleF(
            ProgressBounds.X + 43.7f,
            ProgressBounds.Y + 11.5f,
            614.1f,
            55.2f);

        /// <summary>Status line just above the progress bar.</summary>
        private static readonly RectangleF StatusArea = new RectangleF(78, 772, 690, 44);

        // ─────────────────────────────────────────────────────────────────────
        //  Palette
        // ─────────────────────────────────────────────────────────────────────

        private static readonly Color Gold = Color.FromArgb(236, 200, 112);
        /// <summary>
        /// Body text color of articles, and the default status color.
        /// </summary>
        private static readonly Color Parchment = Color.FromArgb(234, 226, 210);
        /// <summary>
        /// Article dates and the placeholder news message.
        /// </summary>
        private static readonly Color Muted = Color.FromArgb(178, 158, 124);
        /// <summary>
        /// Failure statuses, which usually also carry a click action.
        /// </summary>
        private static readonly Color ErrorColor = Color.FromArgb(240, 128, 96);
        /// <summary>
        /// Final "up to date" or "installed" status.
        /// </summary>
        private static readonly Color SuccessColor = Color.FromArgb(150, 226, 140);

        /// <summary>
        /// Sets up a borderless, user-painted window, the shared HTTP client and services, and
        /// every button in design coordinates. The play button starts disabled.
        /// </summary>
        public MainForm()
        {
            Text = "Obdevia Online";
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.Black;

            // With these styles all drawing goes through OnPaint into an off-screen buffer, and
            // ResizeRedraw repaints the whole client area after each resize.
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // Responses compressed with gzip or deflate are unpacked transparently for every
            // service sharing this client.
            var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(LauncherConfig.UserAgent);

            updater = new ClientUpdater(http);
            newsService = new NewsService(http);

            // ── Title-bar buttons ─────────────────────────────────────────────
            AddButton(new RectangleF(1440, 34, 86, 68), "minimize_button", null, null, "Minimizar", () =>
            {
                WindowState = FormWindowState.Minimized;
            });
            AddButton(new RectangleF(1534, 34, 89, 69), "close_button", null, null, "Fechar", () => Close());

            // ── Row of buttons under the parchment news panel ─────────────────
            // Four 100px buttons spread evenly across the panel's width: site, Discord,
            // WhatsApp and Opções.
            var cornerGap = (NewsBounds.Width - 4 * 100f) / 3f;
            // The panel bottom is 128 + 395.30 = 523.30, so the button row starts at 599.30.
            var cornerTop = NewsBounds.Bottom + 76;
            AddButton(new RectangleF(NewsBounds.X, cornerTop, 100, 100),
                "website_normal", "website_hover", "website_pressed", "Site oficial", () => OpenUrl(config.WebsiteUrl));
            AddButton(new RectangleF(NewsBounds.X + 100f + cornerGap, cornerTop, 100, 100),
                "discord_normal", "discord_hover", "discord_pressed", "Discord", () => OpenUrl(config.DiscordUrl));
            AddButton(new RectangleF(NewsBounds.X + 2 * (100f + cornerGap), cornerTop, 100, 100),
                "whatsapp_normal", "whatsapp_hover", "whatsapp_pressed", "Grupo do WhatsApp", () => OpenUrl(config.WhatsAppUrl));
            settingsButton = AddButton(
                new RectangleF(NewsBounds.X + 3 * (100f + cornerGap), cornerTop, 100, 100),
                "settings_normal", "settings_hover", "settings_pressed", "Opções", ShowSettingsMenu);

            // ── Play button ───────────────────────────────────────────────────
            var playSize = new SizeF(523.6f, 113.3f);
            playButton = AddButton(new RectangleF(NewsBounds.X + (NewsBounds.Width - playSize.Width) / 2, ProgressBounds.Bottom - playSize.Height, playSize.Width, playSize.Height),
                "play_normal", "play_hover", "play_pressed", null, LaunchGame);
            // Enabled only after CheckClientAsync finishes successfully; CheckClientAsync turns it
            // off again at the start of each run.
            playButton.Enabled = false;

            BuildSettingsMenu();

            // The timer itself starts in OnShown, so no ticks arrive before the window is visible.
            animationTimer.Tick += OnAnimationTick;
        }

        private void BuildSettingsMenu()
        {
            settingsMenu.ShowImageMargin = false;
            // Starts a full verification without awaiting it; CheckClientAsync ignores the request
            // if a check is already running.
            settingsMenu.Items.Add("Verificar e reparar arquivos", null, (s, e) => CheckClientAsync(fullCheck: true));
            settingsMenu.Items.Add("Abrir pasta do jogo", null, (s, e) => OpenGameFolder());
            settingsMenu.Items.Add("Baixar instalador completo", null, (s, e) => OpenUrl(config.InstallerUrl));
            settingsMenu.Items.Add(new ToolStripSeparator());
            settingsMenu.Items.Add("Sobre o launcher", null, (s, e) =>
                MessageBox.Show(this, "Obdevia Online Launcher " + Application.ProductVersion + "\n" + config.WebsiteUrl, "Sobre", MessageBoxButtons.OK, MessageBoxIcon.Information));

            // Re-evaluated every time the menu opens, so repair is available only when no check is
            // running and a game folder is known. It relies on the repair command being item 0.
            settingsMenu.Opening += (s, e) => settingsMenu.Items[0].Enabled = !isBusy && gameRoot != null;
        }

        private void ShowSettingsMenu()
        {
            // The menu opens at the button's bottom-left corner, given in client coordinates
            // because the menu is shown relative to this form.
            var pixel = ToPixels(settingsButton.Bounds);
            settingsMenu.Show(this, new Point(pixel.Left, pixel.Bottom));
        }

        private void OpenGameFolder()
        {
            // Does nothing if no folder has been found yet or the folder has since disappeared.
            if (gameRoot == null || !Directory.Exists(gameRoot)) return;
            // The path is quoted so folders with spaces reach the shell as a single argument.
            var info = new ProcessStartInfo("explorer.exe", "\"" + gameRoot + "\"") { UseShellExecute = true };
            Process.Start(info)?.Dispose();
        }

        /// <summary>
        /// Order of startup: the animation starts, news loading runs unawaited alongside everything
        /// else, and only after the remote configuration is applied does the game folder check
        /// begin.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            animationTimer.Start();
            _ = LoadNewsAsync();

            // Stop here if the launcher updated itself or the window is closing.
            if (await ApplyRemoteConfigAsync()) return;
            await CheckClientAsync(fullCheck: false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling before the base call ends any pending fetch, and stopping the timer
            // prevents ticks from invalidating a window that is closing.
            lifetime.Cancel();
            animationTimer.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                animationTimer.Dispose();
                toolTip.Dispose();
                settingsMenu.Dispose();
                http.Dispose();
                lifetime.Dispose();
                staticLayer?.Dispose();
                DisposeFonts();
                // Releases the cache of rescaled art; OnResize clears the same cache whenever the
                // size changes.
                Assets.ClearScaled();
            }
            base.Dispose(disposing);
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Window sizing: a 1100 logical-pixel client area scaled by the monitor
        //  DPI, capped to the working area.
        // ─────────────────────────────────────────────────────────────────────

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Sizes the client once the handle exists, so the DPI of its Graphics reflects the
            // monitor the window is on.
            using (var g = CreateGraphics())
                ApplyWindowSize((int)g.DpiX);
        }

        private void ApplyWindowSize(int dpi)
        {
            // Converts the 1100 logical width to physical pixels; at 144 DPI (150%) this gives
            // 1100 × 144 / 96 = 1650.
            var logical = LogicalClientWidth * dpi / 96f;

            // Keep the window within the working area so the launcher stays usable on
            // small or downscaled displays.
            var area = Screen.FromControl(this).WorkingArea;
            logical = Math.Min(logical, area.Width * 0.95f);
            // The second cap turns 95% of the working height into the width that keeps the
            // 1639:960 ratio. On a 1920×1040 working area at 150%, the caps are 1824 and about
            // 1686.8, so 1650 stands, and the height becomes round(1650 × 960 / 1639) = 966.
            logical = Math.Min(logical, area.Height * 0.95f * DesignWidth / DesignHeight);

            ClientSize = new Size((int)Math.Round(logical), (int)Math.Round(logical * DesignHeight / DesignWidth));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A minimized window reports a zero client size, which would collapse scale and
            // rebuild every cache for nothing, so resizing is skipped.
            if (ClientSize.Width <= 0 || WindowState == FormWindowState.Minimized)
                return;

            scale = ClientSize.Width / DesignWidth;

            // Everything cached against the previous size must be rebuilt.
            Assets.ClearScaled();
            staticLayer?.Dispose();
            staticLayer = null;
            DisposeFonts();

            var family = PickFontFamily();
            tickerFont = new Font(family, 25 * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            titleFont = new Font(family, 25 * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            dateFont = new Font(family, 17 * scale, FontStyle.Italic, GraphicsUnit.Pixel);
            bodyFont = new Font(family, 19 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
            statusFont = new Font(family, 20 * scale, FontStyle.Bold, GraphicsUnit.Pixel);
            percentFont = new Font(family, 22 * scale, FontStyle.Bold, GraphicsUnit.Pixel);

            // Both measurements depend on the fonts just replaced, so they are reset to
            // "unmeasured" and taken again during the next paint.
            tickerTextWidth = 0;
            newsContentHeight = 0;
            Invalidate();
        }

        /// <summary>Picks the first installed serif font from a preferred list.</summary>
        private static string PickFontFamily()
        {
            // The family list is compared case-insensitively. If none of the preferred families is
            // installed, the generic serif family is used.
            using (var installed = new InstalledFontCollection())
            {
                var names = new HashSet<string>(installed.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
                return new[] { "Palatino Linotype", "Book Antiqua", "Georgia", "Segoe UI" }.FirstOrDefault(names.Contains)
                    ?? FontFamily.GenericSerif.Name;
            }
        }

        private void DisposeFonts()
        {
            // Null-safe, so it can run before the first resize has created any fonts.
            foreach (var font in new[] { tickerFont, titleFont, dateFont, bodyFont, statusFont, percentFont })
                font?.Dispose();
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Coordinate helpers
        // ─────────────────────────────────────────────────────────────────────

        private Rectangle ToPixels(RectangleF design) => Rectangle.FromLTRB(
            (int)Math.Floor(design.Left * scale),
            (int)Math.Floor(design.Top * scale),
            (int)Math.Ceiling(design.Right * scale),
            (int)Math.Ceiling(design.Bottom * scale));

        /// <summary>
        /// Scales an image of the given pixel size uniformly to the largest size that fits the
        /// design area, then centers it. For example, a 720×200 image in a 360×158 area gets factor
        /// min(0.5, 0.79) = 0.5 and becomes 360×100, centered 29 units down.
        /// </summary>
        private RectangleF FitInside(RectangleF area, Size image)
        {
            var factor = Math.Min(area.Width / image.Width, area.Height / image.Height);
            var width = image.Width * factor;
            var height = image.Height * factor;
            return new RectangleF(
                area.X + (area.Width - width) / 2,
                area.Y + (area.Height - height) / 2,
                width,
                height);
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Painting
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>Does nothing: <see cref="OnPaint"/> covers the whole client area with
        /// the static art layer, so there is no region left for an erase color to show
        /// through.</summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        /// <summary>
        /// Paints in layers: the cached static art first, then the ticker, news and progress
        /// overlays, and the buttons last so they sit on top. Each overlay is skipped when its
        /// rectangle misses the invalid region, so the ticker's frequent repaints redraw only the
        /// ticker.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (ClientSize.Width <= 0)
                return;

            var g = e.Graphics;

            EnsureStaticLayer();
            // The layer matches the client size, so the same rectangle serves as source and
            // destination and only the invalid part is copied.
            g.DrawImage(staticLayer, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            if (ToPixels(TickerTextArea).IntersectsWith(e.ClipRectangle))
                DrawTicker(g);
            if (ToPixels(NewsContent).IntersectsWith(e.ClipRectangle))
                DrawNews(g);
            if (ToPixels(RectangleF.Union(StatusArea, ProgressBounds)).IntersectsWith(e.ClipRectangle))
                DrawProgress(g);

            foreach (var button in buttons)
            {
                if (!ToPixels(button.Bounds).IntersectsWith(e.ClipRectangle))
                    continue;
                // The button reports which asset to show for its current state and a factor that
                // is passed on to the scaled-asset cache.
                var (asset, factor) = button.CurrentVisual();
                var image = Assets.Get(asset);
                // The drawn image keeps the asset's own aspect ratio inside the button bounds, and
                // a pre-scaled copy is drawn unscaled for speed.
                var target = ToPixels(FitInside(button.Bounds, image.Size));
                g.DrawImageUnscaled(Assets.GetScaled(asset, target.Size, factor), target.Location);
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Static art layer
        // ─────────────────────────────────────────────────────────────────────

        private void EnsureStaticLayer()
        {
            // Rebuilt only when the layer is missing or its size no longer matches the client;
            // OnResize sets it to null after each size change.
            if (staticLayer != null && staticLayer.Size == ClientSize)
                return;

            staticLayer?.Dispose();
            staticLayer = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(staticLayer))
            {
                // The background is stretched to the full client size rather than fitted; because
                // the window keeps the design aspect ratio, nothing is distorted.
                using (var background = Assets.Resample(Assets.Get("background"), ClientSize, 1f))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.DrawImageUnscaled(background, 0, 0);
                }
                // Only the logo is fitted to keep its proportions; the banner, news panel and
                // progress frame are stretched to their exact rectangles.
                DrawArt(g, "logo", FitInside(LogoArea, Assets.Get("logo").Size));
                DrawArt(g, "title_bar_dark", TickerBounds);
                DrawArt(g, "news_panel", NewsBounds);
                DrawArt(g, "progress_frame", ProgressBounds);
            }

            Assets.AvoidReservedColor(staticLayer);
        }

        /// <summary>
        /// Draws art that was already resampled to the exact target size, so no scaling happens at
        /// draw time.
        /// </summary>
        private void DrawArt(Graphics g, string asset, RectangleF design)
        {
            var target = ToPixels(design);
            g.DrawImage(Assets.GetScaled(asset, target.Size, 1f), target.Location);
        }

        /// <summary>Wall-clock-driven horizontal scroll of the ticker text with a drop
        /// shadow. Copies of the text are drawn back to back with a gap, wrapping in
        /// <see cref="OnAnimationTick"/>, for a seamless endless scroll; a clip keeps the
        /// glyphs inside the banner.</summary>
        private void DrawTicker(Graphics g)
        {
            var r = ToPixels(TickerTextArea);
            // Measured on first use with the current font; OnResize and LoadNewsAsync reset it to
            // 0 so a new font or text is measured again.
            if (tickerTextWidth <= 0)
                tickerTextWidth = g.MeasureString(tickerText, tickerFont).Width;

            // Saving before the clip and restoring it afterwards keeps the clip from affecting the
            // drawing that follows in OnPaint.
            var state = g.Save();
            g.SetClip(r);

            float y = r.Top + (r.Height - tickerFont.GetHeight(g)) / 2f;
            // The gap must stay equal to the 140 × scale used in OnAnimationTick's wrap cycle, or
            // the loop would jump visibly.
            float gap = 140 * scale;

            using (var brush = new SolidBrush(Gold))
            using (var shadow = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
            {
                // tickerOffset is 0 or negative, so the first copy may start left of the clip.
                // Copies are repeated every width + gap until past the right edge. For example,
                // with a 400-pixel text, a 94-pixel gap, a 404-pixel area and an offset of -100,
                // copies start at -100 and +394, and both are drawn.
                for (float x = r.Left + tickerOffset; x < r.Right; x += tickerTextWidth + gap)
                {
                    // The shadow goes first, 2 design pixels down and right, so the gold text
                    // lands on top of it.
                    g.DrawString(tickerText, tickerFont, shadow, x + 2 * scale, y + 2 * scale);
                    g.DrawString(tickerText, tickerFont, brush, x, y);
                }
            }

            g.Restore(state);
        }

        private void DrawNews(Graphics g)
        {
            var r = ToPixels(NewsContent);
            var state = g.Save();
            g.SetClip(r);

            // A pending, failed or empty feed shows only the centered message; newsMessage may be
            // null here only when no feed exists yet.
            if (newsMessage != null || news == null)
            {
                using (var brush = new SolidBrush(Muted))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(newsMessage ?? string.Empty, bodyFont, brush, r, format);
                g.Restore(state);
                return;
            }

            var scrollbarWidth = 6 * scale;
            // The text width leaves three scrollbar widths free, so wrapped lines never run under
            // the scrollbar.
            var width = r.Width - scrollbarWidth * 3;
            var y = r.Top - newsScroll;

            using (var title = new SolidBrush(Gold))
            using (var date = new SolidBrush(Muted))
            using (var body = new SolidBrush(Parchment))
            using (var separator = new Pen(Color.FromArgb(110, Gold), Math.Max(1, scale)))
            {
                for (var i = 0; i < news.Articles.Count; i++)
                {
                    var article = news.Articles[i];
                    y += DrawBlock(g, article.Title, titleFont, title, r.Left, y, width);
                    if (!string.IsNullOrEmpty(article.Date))
                        y += DrawBlock(g, article.Date, dateFont, date, r.Left, y, width) + 6 * scale;
                    y += DrawBlock(g, article.Body, bodyFont, body, r.Left, y, width);

                    // Separators are drawn only between articles: 14 pixels of space, a line
                    // spanning the middle 70% of the width, then 16 more pixels.
                    if (i < news.Articles.Count - 1)
                    {
                        y += 14 * scale;
                        g.DrawLine(separator, r.Left + width * 0.15f, y, r.Left + width * 0.85f, y);
                        y += 16 * scale;
                    }
                }
            }

            // Adding newsScroll back removes the scroll offset, giving the full layout height.
            // Because it is measured only while painting, the wheel has no effect until the
            // articles have been drawn once.
            newsContentHeight = y + newsScroll - r.Top;

            if (newsContentHeight > r.Height)
            {
                var railHeight = r.Height;
                // The thumb is proportional to the visible share of the content but never shorter
                // than 30 design pixels; a 200-pixel view of 500 pixels of content gives an
                // 80-pixel thumb.
                var thumbHeight = Math.Max(30 * scale, railHeight * r.Height / newsContentHeight);
                // Places the thumb by the scroll fraction. At the maximum scroll (content - view)
                // its bottom meets the rail bottom.
                var thumbY = r.Top + (railHeight - thumbHeight) * (newsScroll / (newsContentHeight - r.Height));
                using (var rail = new SolidBrush(Color.FromArgb(60, Gold)))
                using (var thumb = new SolidBrush(Color.FromArgb(200, Gold)))
                {
                    g.FillRectangle(rail, r.Right - scrollbarWidth, r.Top, scrollbarWidth, railHeight);
                    g.FillRectangle(thumb, r.Right - scrollbarWidth, thumbY, scrollbarWidth, thumbHeight);
                }
            }

            g.Restore(state);
        }

        /// <summary>
        /// Draws text word-wrapped to the given width and returns the measured height so the caller
        /// can move down. Empty or null text takes no space at all.
        /// </summary>
        private static float DrawBlock(Graphics g, string text, Font font, Brush brush, float x, float y, float width)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            var size = g.MeasureString(text, font, (int)width);
            // The layout rectangle is 2 pixels taller than measured so the last wrapped line is
            // not clipped.
            g.DrawString(text, font, brush, new RectangleF(x, y, width, size.Height + 2));
            return size.Height;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Progress bar
        // ─────────────────────────────────────────────────────────────────────

        private void DrawProgress(Graphics g)
        {
            // Gold fill sprite, cut off proportionally to the fraction completed.
            if (showProgress && progress > 0)
            {
                // The fill grows from the left edge of the frame's hollow. For example, a 0.25
                // fraction of a 413-pixel-wide area fills round(103.25) = 103 pixels.
                var fill = ToPixels(ProgressFillArea);
                var filled = (int)Math.Round(fill.Width * Math.Min(1, progress));
                // The width is at least 1 pixel; values above 1 are capped by the Math.Min above.
                DrawThreeSlice(g, "progress_fill", new Rectangle(fill.Left, fill.Top, Math.Max(filled, 1), fill.Height));
            }

            var frame = ToPixels(ProgressBounds);

            if (showProgress)
            {
                using var brush = new SolidBrush(Parchment);
                using var shadow = new SolidBrush(Color.FromArgb(220, 0, 0, 0));
                using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                // Rounded to whole percent, so 0.456 shows as "46%".
                var text = $"{Math.Round(progress * 100)}%";
                g.DrawString(text, percentFont, shadow, new RectangleF(frame.X + 2 * scale, frame.Y + 2 * scale, frame.Width, frame.Height), format);
                g.DrawString(text, percentFont, brush, frame, format);
            }

            var status = ToPixels(StatusArea);
            using var statusBrush = new SolidBrush(statusColor);
            // Shadow pass behind the line, like the percentage text's own, so the status
            // reads against the background art.
            using var statusShadow = new SolidBrush(Color.FromArgb(230, 0, 0, 0));
            // The status is a single line that ends in an ellipsis instead of wrapping when it is
            // too long.
            using var statusFormat = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            // Underlined status line doubles as an affordance for its click-through
            // directive ("Clique para...").
            var statusFontToUse = statusAction != null
                ? new Font(statusFont, FontStyle.Bold | FontStyle.Underline)
                : statusFont;
            // A new underlined font is created for each paint while an action is set. The
            // reference check in finally disposes only that temporary font, never the shared
            // statusFont.
            try
            {
                g.DrawString(statusText, statusFontToUse, statusShadow, new RectangleF(status.X + 2 * scale, status.Y + 2 * scale, status.Width, status.Height), statusFormat);
                g.DrawString(statusText, statusFontToUse, statusBrush, status, statusFormat);
            }
            finally
            {
                if (!ReferenceEquals(statusFontToUse, statusFont))
                    statusFontToUse.Dispose();
            }
        }

        /// <summary>
        /// Stretches a horizontal sprite to any width while keeping its end caps undistorted. The
        /// left 16 and right 20 source pixels become caps scaled by the height ratio, and only the
        /// middle is stretched. With a 40-pixel-high source and a 37-pixel target, the scale is
        /// 0.925 and the caps are 15 and 19 pixels; a 103-pixel target leaves 69 pixels for the
        /// middle.
        /// </summary>
        private static void DrawThreeSlice(Graphics g, string asset, Rectangle target)
        {
            var source = Assets.Get(asset);
            var scale = (float)target.Height / source.Height;
            var leftCap = (int)Math.Round(16 * scale);
            var rightCap = (int)Math.Round(20 * scale);

            // If the filled region is narrower than the two end caps (only at tiny progress
            // values), just draw the whole sprite instead of producing nonsense rectangles.
            if (target.Width <= leftCap + rightCap)
            {
                g.DrawImage(source, target);
                return;
            }

            g.DrawImage(source,
                new Rectangle(target.Left, target.Top, leftCap, target.Height),
                new Rectangle(0, 0, 16, source.Height),
                GraphicsUnit.Pixel);
            g.DrawImage(source,
                new Rectangle(target.Left + leftCap, target.Top, target.Width - leftCap - rightCap, target.Height),
                new Rectangle(16, 0, source.Width - 16 - 20, source.Height),
                GraphicsUnit.Pixel);
            g.DrawImage(source,
                new Rectangle(target.Right - rightCap, target.Top, rightCap, target.Height),
                new Rectangle(source.Width - 20, 0, 20, source.Height),
                GraphicsUnit.Pixel);
        }

        // ─────────────────────────────────────────────────────────────────────
        //  News loading and status
        // ─────────────────────────────────────────────────────────────────────

        private async Task LoadNewsAsync()
        {
            try
            {
                // Started from OnShown on the UI thread, so the await resumes there and the fields
                // below are set on the UI thread.
                news = await newsService.FetchAsync(lifetime.Token);
                newsMessage = news.Articles.Count == 0 ? "Nenhuma notícia publicada." : null;
                if (news.Tickers.Count > 0)
                    tickerText = string.Join("     •     ", news.Tickers.Select(t => string.IsNullOrEmpty(t.Date) ? t.Title : t.Date + ": " + t.Title));
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                // Returns without repainting, because the window is closing. A request that ran
                // past the client's timeout is reported below instead.
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is ArgumentException || ex is OperationCanceledException)
            {
                Logger.Warn("News unavailable: " + ex.Message);
                newsMessage = "Não foi possível carregar as notícias.";
            }

            // New content starts at the top of the news list and the left of the ticker. Resetting
            // the width forces the new ticker text to be measured.
            newsScroll = 0;
            tickerOffset = 0;
            tickerTextWidth = 0;
            Invalidate();
        }

        /// <summary>
        /// Repaints only the status and progress region, which is where the status line is drawn.
        /// </summary>
        private void SetStatus(string text, Color color, Action action = null)
        {
            statusText = text;
            statusColor = color;
            statusAction = action;
            Invalidate(ToPixels(RectangleF.Union(StatusArea, ProgressBounds)));
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Update flow
        // ─────────────────────────────────────────────────────────────────────

        private async Task<bool> ApplyRemoteConfigAsync()
        {
            try
            {
                SetStatus("Procurando atualizações...", Parchment);
                // Replaces the default configuration, including the link URLs that the buttons
                // read when they are clicked.
                config = await RemoteConfig.LoadAsync(http, lifetime.Token);
                // Must run before CheckClientAsync, which asks GameLocator for the game folder.
                GameLocator.Configure(config);

                if (SelfUpdater.IsUpdateAvailable(config.Launcher))
                {
                    SetStatus("Atualizando o launcher...", Gold);
                    // The window closes only when the self-update reports success; otherwise this
                    // falls through to false and the normal check runs with the current launcher.
                    if (await SelfUpdater.TryUpdateAsync(http, config.Launcher, lifetime.Token))
                    {
                        Close();
                        return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Returning true here also stops OnShown, because the form is already closing.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds or prepares the game folder and runs the updater. fullCheck is passed straight to
        /// the updater and is used for the startup run (false) and for repair and retries (true or
        /// the previous mode).
        /// </summary>
        private async Task CheckClientAsync(bool fullCheck)
        {
            // All callers run on the UI thread, and the flag is set before the first await, so a
            // second request during a check is simply dropped.
            if (isBusy)
                return;

            isBusy = true;
            clientReady = false;
            playButton.Enabled = false;
            // Clears any previous retry link so the status line stops being clickable while the
            // check runs.
            statusAction = null;
            Invalidate();

            gameRoot = GameLocator.FindGameRoot();
            firstInstall = false;

            // With no existing install, an empty folder suitable for installing is used instead,
            // and only that case counts as a first install.
            if (gameRoot == null)
            {
                gameRoot = GameLocator.FindEmptyInstallRoot();
                firstInstall = gameRoot != null;
            }

            if (gameRoot == null)
            {
                SetStatus("Jogo não encontrado. Clique aqui para baixar o instalador completo.", ErrorColor, () => OpenUrl(config.InstallerUrl));
                // These early exits come before the try/finally, so each one has to reset isBusy
                // itself.
                isBusy = false;
                return;
            }

            if (!GameLocator.CanWrite(gameRoot))
            {
                SetStatus("Sem permissão para gravar na pasta do jogo. Clique para baixar o instalador.", ErrorColor, () => OpenUrl(config.InstallerUrl));
                isBusy = false;
                return;
            }

            showProgress = true;
            // A Progress created on the UI thread posts each report back to it, so
            // OnUpdateProgress can update fields and repaint directly.
            var reporter = new Progress<UpdateProgress>(OnUpdateProgress);
            try
            {
                var result = await updater.RunAsync(gameRoot, fullCheck, reporter, lifetime.Token);

                clientReady = true;
                playButton.Enabled = true;

                progress = 1;
                // Mentions changed files only when there were any; for example, 3 updated files
                // give " (3 arquivo(s) atualizado(s))".
                var detail = result.FilesUpdated > 0 ? $" ({result.FilesUpdated} arquivo(s) atualizado(s))" : string.Empty;
                SetStatus(firstInstall ? $"Instalação concluída — versão {result.Version}" : $"Cliente atualizado — versão {result.Version}{detail}", SuccessColor);
                firstInstall = false;
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            catch (UpdateException ex)
            {
                Logger.Error("Update failed", ex);
                // The retry runs the same kind of check that failed.
                SetStatus(ex.Message + " Clique para tentar novamente.", ErrorColor, () => CheckClientAsync(fullCheck));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is HttpRequestException || ex is OperationCanceledException)
            {
                Logger.Error("Update failed", ex);
                SetStatus("Falha ao atualizar os arquivos do jogo. Clique para tentar novamente.", ErrorColor, () => CheckClientAsync(fullCheck));
            }
            finally
            {
                // Always runs, so a later retry or repair is never blocked by a check that failed.
                isBusy = false;
                Invalidate();
            }
        }

        /// <summary>
        /// Translates updater reports into the bar fraction and a status line; stages not listed
        /// here leave both unchanged.
        /// </summary>
        private void OnUpdateProgress(UpdateProgress update)
        {
            switch (update.Stage)
            {
                case UpdateStage.FetchingManifest:
                    progress = 0;
                    SetStatus("Procurando atualizações...", Parchment);
                    break;
                case UpdateStage.Verifying:
                    progress = update.Fraction;
                    SetStatus($"Verificando arquivos ({update.FilesDone}/{update.FilesTotal})...", Parchment);
                    break;
                case UpdateStage.Downloading:
                    progress = update.Fraction;
                    var verb = firstInstall ? "Instalando o jogo" : "Baixando atualização";
                    // Byte counts are formatted by FormatBytes, and the verb depends on whether
                    // this is a first install.
                    SetStatus($"{verb} — {FormatBytes(update.Done)} de {FormatBytes(update.Total)} ({update.FilesDone}/{update.FilesTotal} arquivos)", Gold);
                    break;
            }
        }

        private void LaunchGame()
        {
            // Ignored until a check has succeeded, even if a click reaches the button some other
            // way.
            if (!clientReady || gameRoot == null)
                return;

            var executable = GameLocator.GetGameExecutable(gameRoot);
            try
            {
                // The executable is started directly, not through the shell, with its own folder
                // as the working directory.
                var info = new ProcessStartInfo(executable)
                {
                    WorkingDirectory = Path.GetDirectoryName(executable),
                    UseShellExecute = false
                };
                Process.Start(info)?.Dispose();
                Logger.Info("Game started");
                // The launcher closes as soon as the game process has been started.
                Close();
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is IOException)
            {
                Logger.Error("Failed to start the game", ex);
                // A failed start offers a full verification, since damaged or missing files are
                // one cause the check can repair.
                SetStatus("Não foi possível iniciar o jogo. Clique para verificar os arquivos.", ErrorColor, () => CheckClientAsync(fullCheck: true));
            }
        }

        /// <summary>
        /// Opens a link with the system's default handler through the shell. A failure is only
        /// logged, and the user sees no message.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                var info = new ProcessStartInfo(url) { UseShellExecute = true };
                Process.Start(info)?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Logger.Warn($"Could not open {url}: {ex.Message}");
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Buttons, animation and hit testing
        // ─────────────────────────────────────────────────────────────────────

        private ImageButton AddButton(RectangleF bounds, string normal, string hover, string pressed, string tip, Action click)
        {
            // The click action is attached as an event handler, and the button is appended to the
            // list, which sets its priority in HitTest.
            var button = new ImageButton(bounds, normal, hover, pressed) { ToolTip = tip };
            button.Click += click;
            buttons.Add(button);
            return button;
        }

        /// <summary>
        /// Runs about every 16 ms: it advances the ticker by the real time elapsed and repaints
        /// only the ticker area.
        /// </summary>
        private void OnAnimationTick(object sender, EventArgs e)
        {
            var now = clock.Elapsed.TotalSeconds;
            // Elapsed time is capped at 0.1 s, so after a stall the ticker moves at most 7 design
            // pixels (70 × 0.1) instead of jumping.
            var elapsed = (float)Math.Min(0.1, now - lastFrameSeconds);
            lastFrameSeconds = now;

            // While the text is unmeasured or the window is minimized, the ticker does not scroll,
            // but the area is still invalidated so the next paint can measure the text.
            if (tickerTextWidth <= 0 || WindowState == FormWindowState.Minimized)
            {
                Invalidate(ToPixels(TickerTextArea));
                return;
            }

            tickerOffset -= TickerSpeed * scale * elapsed;
            var cycle = tickerTextWidth + 140 * scale;
            // One cycle is the text width plus the gap. Moving back by exactly one cycle looks
            // identical, so the scroll is seamless; at scale 1 with a 400-pixel text, an offset of
            // -541 becomes -1.
            if (tickerOffset < -cycle)
                tickerOffset += cycle;

            Invalidate(ToPixels(TickerTextArea));
        }

        /// <summary>
        /// Converts a client pixel to design coordinates and returns the last button containing it,
        /// disabled ones included.
        /// </summary>
        private ImageButton HitTest(Point pixel)
        {
            var design = new PointF(pixel.X / scale, pixel.Y / scale);
            return buttons.LastOrDefault(b => b.Bounds.Contains(design));
        }

        /// <summary>True for any of the app's own interactive elements (buttons, news
        /// panel, ticker, logo, status-line directive). Everything else on the backdrop
        /// drags the whole window (see <see cref="WndProc"/>).</summary>
        private bool IsInteractive(Point pixel)
        {
            // The news area counts as interactive even when empty, so dragging never starts from
            // it and the wheel can scroll it.
            var design = new PointF(pixel.X / scale, pixel.Y / scale);
            return HitTest(pixel) != null
                || NewsContent.Contains(design)
                || TickerBounds.Contains(design)
                || LogoArea.Contains(design)
                || (statusAction != null && StatusArea.Contains(design));
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Window dragging
        // ─────────────────────────────────────────────────────────────────────

        protected override void WndProc(ref Message m)
        {
            // Lets the default handling produce its hit-test result first, so only plain
            // client-area answers are changed below.
            base.WndProc(ref m);

            if (m.Msg == 0x0084 && m.Result.ToInt32() == 1) // WM_NCHITTEST -> HTCLIENT
            {
                // The screen point is packed in lParam as signed 16-bit x (low word) and y (high
                // word), and the sign matters for monitors left of or above the primary one.
                var screen = new Point((short)(long)m.LParam, unchecked((short)((long)m.LParam >> 16)));
                var client = PointToClient(screen);
                // Reporting the caption for every non-interactive point lets the system drag the
                // borderless window from any part of the backdrop.
                if (!IsInteractive(client))
                    m.Result = (IntPtr)2; // HTCAPTION, regardless of which backdrop art pixel this is
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Mouse
        // ─────────────────────────────────────────────────────────────────────

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Hover is updated only when the button under the cursor changes, which repaints just
            // the old and new buttons and updates the tooltip.
            var hovered = HitTest(e.Location);
            if (!ReferenceEquals(hovered, hoveredButton))
            {
                if (hoveredButton != null)
                {
                    hoveredButton.IsHovered = false;
                    Invalidate(ToPixels(hoveredButton.Bounds));
                }
                hoveredButton = hovered;
                if (hovered != null)
                {
                    hovered.IsHovered = true;
                    Invalidate(ToPixels(hovered.Bounds));
                }
                toolTip.SetToolTip(this, hovered?.ToolTip);
            }

            var design = new PointF(e.X / scale, e.Y / scale);
            // The hand cursor appears only over enabled buttons and the clickable areas that
            // OnMouseUp handles; the news panel keeps the default cursor.
            var over = (hovered != null && hovered.Enabled)
                || TickerBounds.Contains(design)
                || LogoArea.Contains(design)
                || (statusAction != null && StatusArea.Contains(design));
            Cursor = over ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the hover highlight when the pointer leaves the window; a pressed button is
            // released in OnMouseUp.
            if (hoveredButton != null)
            {
                hoveredButton.IsHovered = false;
                Invalidate(ToPixels(hoveredButton.Bounds));
                hoveredButton = null;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button presses buttons; other buttons are ignored here and in
            // OnMouseUp.
            if (e.Button != MouseButtons.Left)
                return;

            pressedButton = HitTest(e.Location);
            if (pressedButton != null)
            {
                pressedButton.IsPressed = true;
                Invalidate(ToPixels(pressedButton.Bounds));
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left)
                return;

            // Order of precedence: a pressed button, then a clickable status line, then the ticker
            // or logo, which open the website.
            var released = HitTest(e.Location);
            var design = new PointF(e.X / scale, e.Y / scale);

            if (pressedButton != null)
            {
                pressedButton.IsPressed = false;
                Invalidate(ToPixels(pressedButton.Bounds));
                var pressed = pressedButton;
                pressedButton = null;
                // Pressing and releasing over the same button is what makes a click, so dragging
                // off a button cancels it.
                if (ReferenceEquals(released, pressed))
                    pressed.PerformClick();
            }
            else if (statusAction != null && StatusArea.Contains(design))
            {
                statusAction();
            }
            else if (TickerBounds.Contains(design) || LogoArea.Contains(design))
            {
                OpenUrl(config.WebsiteUrl);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            var r = ToPixels(NewsContent);
            if (!r.Contains(e.Location) || newsContentHeight <= r.Height)
                return;
            // One wheel notch (delta 120) moves 60 design pixels, upward for positive deltas; at a
            // scale of 0.671 that is about 40 pixels. The result is clamped between the top and
            // the last full view.
            newsScroll = Math.Max(0, Math.Min(newsContentHeight - r.Height, newsScroll - e.Delta / 120f * 60 * scale));
            Invalidate(r);
        }

        /// <summary>
        /// Values below 1 MiB are shown as whole KB, so 512000 gives "500 KB"; larger values use MB
        /// with one decimal, so 5242880 gives "5.0 MB". Negative values show as "0 KB", and the
        /// decimal separator follows the current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024 * 1024)
                return $"{Math.Max(0, bytes) / 1024.0:0} KB";
            return $"{bytes / 1048576.0:0.0} MB";
        }
    }
}
