/*
 * Runs a tray-icon overlay that shows achievement toasts and feeds game telemetry to a tracking
 * server. The constructor loads or creates the JSON config, applies command-line overrides, asks
 * for a username if none is stored, builds the tray menu and starts PollLoopAsync on the thread
 * pool. Every pass of that loop first lets GameBridgeManager write game configs and sample CS2,
 * Left 4 Dead 2 and Euro Truck Simulator 2 state, then fetches recent unlocks and shows a toast
 * for each. The `_cfg` object is shared: menu handlers change it on the UI thread, and the
 * background loop reads it on each pass.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.MemoryMappedFiles;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;

namespace SelreTo;

internal sealed class OverlayTrayApp : ApplicationContext
{
    private const string RunRegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Name of the value under the per-user Run key. SetAutoStart writes it and IsAutoStartEnabled
    /// checks whether it exists.
    /// </summary>
    private const string RunValueName = "DorberioSocialAchievementOverlay";

    /// <summary>
    /// Settings go under roaming AppData, while the icon and sound caches go under local AppData,
    /// since they can be rebuilt.
    /// </summary>
    private readonly string _configDir;
    private readonly string _configPath;
    private readonly string _iconCacheDir;
    private readonly string _soundCacheDir;
    private readonly HttpClient _http;
    private readonly Icon _appIcon;
    private readonly WinForms.NotifyIcon _tray;
    /// <summary>
    /// Cancelled only by the Exit menu item. This ends PollLoopAsync at its next delay or request.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Mutable settings shared by menu handlers and the poll loop. Any change is persisted right
    /// away through SaveConfig.
    /// </summary>
    private OverlayConfig _cfg;
    private WinForms.ToolStripMenuItem _userHeaderItem = null!;
    private WinForms.ToolStripMenuItem _soundToggleItem = null!;
    private WinForms.ToolStripMenuItem _startupToggleItem = null!;
    /// <summary>
    /// Maps each corner key to its menu item, so a click can uncheck the other corners.
    /// </summary>
    private readonly Dictionary<string, WinForms.ToolStripMenuItem> _posItems = new();
    /// <summary>
    /// Created lazily on the first pass of PollLoopAsync, so that its timers and offsets live for
    /// the whole run.
    /// </summary>
    private GameBridgeManager? _gameBridge;

    public OverlayTrayApp(string cliUser, string cliPos)
    {
        _configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelreTo");
        _configPath = Path.Combine(_configDir, "config.json");
        string localCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelreTo");
        _iconCacheDir = Path.Combine(localCache, "icons");
        _soundCacheDir = Path.Combine(localCache, "sounds");

        Directory.CreateDirectory(_configDir);
        Directory.CreateDirectory(_iconCacheDir);
        Directory.CreateDirectory(_soundCacheDir);

        _appIcon = LoadWhiteSteamLogoIcon();
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DorberioWinOverlay/3.1");

        // LoadConfig always returns a config with a ClientId, so the poll loop can later use
        // ClientId without a null check.
        _cfg = LoadConfig();

        // Apply command line overrides
        if (!string.IsNullOrWhiteSpace(cliUser))
        {
            // A leading "@" is removed so that "@alice" and "alice" are stored the same way.
            _cfg.Username = cliUser.Trim().TrimStart('@');
            SaveConfig(_cfg);
        }
        if (!string.IsNullOrWhiteSpace(cliPos))
        {
            // The corner is lowercased here. The menu compares it case-insensitively, and the
            // click handlers store lowercase keys.
            _cfg.Position = cliPos.Trim().ToLowerInvariant();
            SaveConfig(_cfg);
        }

        // Auto-prompt for username on first launch
        if (string.IsNullOrWhiteSpace(_cfg.Username))
        {
            // Passing "" as the current name means a cancelled dialog returns "". In that case
            // nothing is saved and auto-start stays unchanged.
            string uname = PromptForUsername("", _appIcon);
            if (!string.IsNullOrWhiteSpace(uname))
            {
                _cfg.Username = uname;
                SaveConfig(_cfg);
                // Auto-start is turned on only when a name is entered on first launch. Later
                // changes go through the menu toggle.
                SetAutoStart(true);
            }
        }

        // Pre-generate sound effects
        foreach (string kind in new[] { "common", "uncommon", "rare", "very", "ultra", "set_complete" })
            SoundEngine.EnsureWav(kind, _soundCacheDir);

        // The tray icon is created after the config is settled, so its tooltip shows the final
        // username.
        _tray = new WinForms.NotifyIcon
        {
            Icon = _appIcon,
            Text = $"Dorberio.Social Achievement Overlay (@{_cfg.Username ?? "unconfigured"})",
            Visible = true,
            ContextMenuStrip = BuildContextMenu()
        };

        _tray.DoubleClick += (_, _) => TriggerLocalTest();
        // The returned task is discarded. Exceptions inside the loop are caught there, and the
        // loop stops when `_cts` is cancelled.
        _ = Task.Run(() => PollLoopAsync(_cts.Token));
    }

    #region White Steam Icon Setup

    /// <summary>
    /// Builds a 32×32 icon from the embedded PNG. The image is drawn at 24×24 with a 4-pixel
    /// margin, which centres it on a dark background: 4 + 24 + 4 = 32. If the resource is missing
    /// or fails to load, it falls back to the executable's own icon, then to the stock application
    /// icon.
    /// </summary>
    private static Icon LoadWhiteSteamLogoIcon()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelreTo.app_icon.png");
            if (stream != null)
            {
                using var bitmap = new Bitmap(stream);
                using var canvas = new Bitmap(32, 32, PixelFormat.Format32bppArgb);
                using var g = Graphics.FromImage(canvas);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.Clear(LayeredToastRenderer.Slate900);
                g.DrawImage(bitmap, 4, 4, 24, 24);
                return Icon.FromHandle(canvas.GetHicon());
            }
        }
        catch { }

        try { return Icon.ExtractAssociatedIcon(WinForms.Application.ExecutablePath)!; }
        catch { return SystemIcons.Application; }
    }

    #endregion

    #region Config & Auto-Start Management

    /// <summary>
    /// A missing file or unparseable JSON both yield a fresh default config. A blank ClientId is
    /// replaced by "win-" plus the first 16 hex characters of a GUID, giving 20 characters in all,
    /// and saved at once so the same id is sent on later runs.
    /// </summary>
    private OverlayConfig LoadConfig()
    {
        OverlayConfig? cfg = null;
        if (File.Exists(_configPath))
        {
            try { cfg = JsonSerializer.Deserialize<OverlayConfig>(File.ReadAllText(_configPath)); }
            catch { }
        }
        if (cfg == null) cfg = new OverlayConfig();

        if (string.IsNullOrWhiteSpace(cfg.ClientId))
        {
            cfg.ClientId = "win-" + Guid.NewGuid().ToString("N")[..16];
            SaveConfig(cfg);
        }
        return cfg;
    }

    /// <summary>
    /// Recreates the directory before writing, in case it was deleted while the app was running.
    /// The file is overwritten completely each time.
    /// </summary>
    private void SaveConfig(OverlayConfig cfg)
    {
        Directory.CreateDirectory(_configDir);
        var opts = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(_configPath, JsonSerializer.Serialize(cfg, opts));
    }

    /// <summary>
    /// Reports true when the Run value exists, whatever path it holds. Registry errors are read as
    /// "disabled".
    /// </summary>
    private static bool IsAutoStartEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegPath, false);
            return key?.GetValue(RunValueName) != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Stores the executable path in quotes so that a path containing spaces is read as one
    /// command. Disabling removes the value without an error if it is already absent, and other
    /// registry failures are ignored.
    /// </summary>
    private static void SetAutoStart(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunRegPath);
            if (enable)
            {
                string exePath = WinForms.Application.ExecutablePath;
                key.SetValue(RunValueName, $"\"{exePath}\"");
            }
            else
            {
                key.DeleteValue(RunValueName, false);
            }
        }
        catch { }
    }

    #endregion

    #region Tray Context Menu

    private WinForms.ContextMenuStrip BuildContextMenu()
    {
        var menu = new WinForms.ContextMenuStrip();

        // Kept in a field so the change-username handler can retitle it. It is disabled so it
        // works as a label.
        _userHeaderItem = new WinForms.ToolStripMenuItem(string.IsNullOrWhiteSpace(_cfg.Username) ? "Dorberio.Social (Not Configured)" : $"Dorberio.Social (@{_cfg.Username})") { Enabled = false };
        menu.Items.Add(_userHeaderItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());

        var testItem = new WinForms.ToolStripMenuItem("🏆 Test Achievement Toast");
        testItem.Click += (_, _) => TriggerLocalTest();
        menu.Items.Add(testItem);

        var posParent = new WinForms.ToolStripMenuItem("📍 Screen Corner");
        var posOptions = new[] {
            new KeyValuePair<string, string>("top-right", "Top Right"),
            new KeyValuePair<string, string>("bottom-right", "Bottom Right"),
            new KeyValuePair<string, string>("top-left", "Top Left"),
            new KeyValuePair<string, string>("bottom-left", "Bottom Left")
        };

        foreach (var opt in posOptions)
        {
            // Checked only when the stored position matches a key. An unknown stored value leaves
            // no corner checked.
            var item = new WinForms.ToolStripMenuItem(opt.Value) { Checked = string.Equals(_cfg.Position, opt.Key, StringComparison.OrdinalIgnoreCase) };
            string corner = opt.Key;
            item.Click += (_, _) => {
                _cfg.Position = corner;
                SaveConfig(_cfg);
                // Rechecks every item by key, so exactly the clicked corner stays checked.
                foreach (var kvp in _posItems) kvp.Value.Checked = (kvp.Key == corner);
            };
            _posItems[corner] = item;
            posParent.DropDownItems.Add(item);
        }
        menu.Items.Add(posParent);

        _soundToggleItem = new WinForms.ToolStripMenuItem("🔊 Sound Effects") { Checked = _cfg.Sound };
        _soundToggleItem.Click += (_, _) => { _cfg.Sound = !_cfg.Sound; _soundToggleItem.Checked = _cfg.Sound; SaveConfig(_cfg); };
        menu.Items.Add(_soundToggleItem);

        _startupToggleItem = new WinForms.ToolStripMenuItem("🚀 Start with Windows") { Checked = IsAutoStartEnabled() };
        // Reads the registry again rather than trusting the checkbox, so the toggle follows the
        // real state even if the value was changed outside the app.
        _startupToggleItem.Click += (_, _) => {
            bool newState = !IsAutoStartEnabled();
            SetAutoStart(newState);
            _startupToggleItem.Checked = newState;
        };
        menu.Items.Add(_startupToggleItem);

        menu.Items.Add(new WinForms.ToolStripSeparator());

        var changeUser = new WinForms.ToolStripMenuItem("👤 Change Username...");
        changeUser.Click += (_, _) => {
            // A cancelled dialog returns the current name, which is non-empty here. The same name
            // is then saved again and the labels are unchanged.
            string newUser = PromptForUsername(_cfg.Username, _appIcon);
            if (!string.IsNullOrWhiteSpace(newUser))
            {
                _cfg.Username = newUser;
                SaveConfig(_cfg);
                _userHeaderItem.Text = $"Dorberio.Social (@{_cfg.Username})";
                _tray.Text = $"Dorberio.Social Achievement Overlay (@{_cfg.Username})";
            }
        };
        menu.Items.Add(changeUser);

        var openHub = new WinForms.ToolStripMenuItem("🌐 Open Overlay Hub");
        openHub.Click += (_, _) => {
            try { Process.Start(new ProcessStartInfo { FileName = "https://track.overlay-hub.example/achievement-overlay", UseShellExecute = true }); }
            catch { }
        };
        menu.Items.Add(openHub);

        menu.Items.Add(new WinForms.ToolStripSeparator());

        var exitItem = new WinForms.ToolStripMenuItem("Exit");
        exitItem.Click += (_, _) => {
            // The token is cancelled and the icon hidden before exiting the message loop, so the
            // background loop stops and no stale icon is left in the tray.
            _cts.Cancel();
            _tray.Visible = false;
            WinForms.Application.Exit();
        };
        menu.Items.Add(exitItem);

        return menu;
    }

    /// <summary>
    /// Shows a modal dialog. OK, or Enter through AcceptButton, returns the text trimmed and with a
    /// leading "@" removed. Closing the dialog any other way returns the current name, or "" if
    /// there is none.
    /// </summary>
    private static string PromptForUsername(string? current, Icon winIcon)
    {
        using var form = new WinForms.Form();
        using var lbl = new WinForms.Label();
        using var txt = new WinForms.TextBox();
        using var okBtn = new WinForms.Button();

        form.Text = "Dorberio.Social Achievement Overlay";
        form.Icon = winIcon;
        form.FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
        form.StartPosition = WinForms.FormStartPosition.CenterScreen;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ClientSize = new Size(380, 145);
        form.BackColor = LayeredToastRenderer.Slate900;
        form.ForeColor = Color.White;

        lbl.Text = "Enter your Dorberio.Social username (without @):";
        lbl.AutoSize = true;
        lbl.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        lbl.Location = new Point(18, 18);

        txt.Text = current ?? "";
        txt.Font = new Font("Segoe UI", 10.5F);
        txt.Location = new Point(18, 48);
        txt.Width = 342;

        okBtn.Text = "Save & Connect";
        okBtn.DialogResult = WinForms.DialogResult.OK;
        okBtn.FlatStyle = WinForms.FlatStyle.Flat;
        okBtn.BackColor = LayeredToastRenderer.Sky400;
        okBtn.ForeColor = LayeredToastRenderer.Slate900;
        okBtn.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        okBtn.Location = new Point(230, 92);
        okBtn.Size = new Size(130, 32);

        form.Controls.AddRange(new WinForms.Control[] { lbl, txt, okBtn });
        form.AcceptButton = okBtn;

        if (form.ShowDialog() == WinForms.DialogResult.OK)
            return (txt.Text ?? "").Trim().TrimStart('@');
        return current ?? "";
    }

    #endregion

    /// <summary>
    /// Downloads an icon once and reuses it. The file name is the first 24 lowercase hex characters
    /// of the SHA-256 of the URL, so the same URL always maps to the same file. Anything that is
    /// not http(s), any download error, and any file of 100 bytes or less give "", meaning "no
    /// icon". A cached file of that size also counts as missing and is fetched again.
    /// </summary>
    private async Task<string> CacheIconAsync(string iconUrl)
    {
        if (string.IsNullOrWhiteSpace(iconUrl) || !iconUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return "";
        using var sha = System.Security.Cryptography.SHA256.Create();
        string hashStr = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(iconUrl))).ToLowerInvariant()[..24];
        string dest = Path.Combine(_iconCacheDir, hashStr + ".img");
        if (File.Exists(dest) && new FileInfo(dest).Length > 100) return dest;
        try
        {
            byte[]? bytes = await _http.GetByteArrayAsync(iconUrl);
            if (bytes != null && bytes.Length > 100) { await File.WriteAllBytesAsync(dest, bytes); return dest; }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Builds a fixed sample unlock so the user can preview a toast without the server. It runs on
    /// the thread pool, so the UI thread is not held while the toast is shown.
    /// </summary>
    private void TriggerLocalTest()
    {
        string name = string.IsNullOrWhiteSpace(_cfg.Username) ? "Player" : _cfg.Username!;
        var testItem = new UnlockItem
        {
            Title = "Windows Overlay Connected",
            GameName = "@" + name,
            Description = "Dorberio.Social Desktop & Game HUD",
            RarityLabel = "Ultra Rare",
            RarityPct = 2.4,
            RarityColor = "#c084fc",
            SetCompleted = false
        };
        _ = Task.Run(() => ShowUnlockToast(testItem));
    }

    /// <summary>
    /// Starts the sound first, then fetches the icon, then shows the toast. The icon fetch is
    /// waited on synchronously, so callers run this off the UI thread. A completed set uses the
    /// "set_complete" sound, and anything else uses the rarity label as the sound kind.
    /// </summary>
    private void ShowUnlockToast(UnlockItem item)
    {
        SoundEngine.PlayAsync(item.SetCompleted ? "set_complete" : item.RarityLabel, _soundCacheDir, _cfg.Sound);
        string cachedIconPath = CacheIconAsync(item.IconUrl).GetAwaiter().GetResult();
        LayeredToastRenderer.ShowToastBlocking(item, _cfg.Position, cachedIconPath);
    }

    /// <summary>
    /// Each pass runs the game bridge, then asks the server for recent unlocks, then waits 2.5
    /// seconds. The two stages have separate try blocks, so a failure in one does not skip the
    /// other. Cancellation during the delay breaks the loop.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        if (_gameBridge == null)
            _gameBridge = new GameBridgeManager(_http, item => _ = Task.Run(() => ShowUnlockToast(item)));

        while (!ct.IsCancellationRequested)
        {
            try { await _gameBridge.TickAsync(_cfg, false, ct); } catch { }

            try
            {
                // With no username the server is not polled, but the loop keeps running so a name
                // entered later is picked up.
                string u = (_cfg.Username ?? "").Trim().TrimStart('@');
                if (!string.IsNullOrEmpty(u))
                {
                    string server = (_cfg.Server ?? "https://track.overlay-hub.example").TrimEnd('/');
                    string url = $"{server}/api/games/recent-unlocks?live=1&user={Uri.EscapeDataString(u)}&client_id={Uri.EscapeDataString(_cfg.ClientId!)}";
                    string resp = await _http.GetStringAsync(url, ct);
                    var parsed = JsonSerializer.Deserialize<RecentUnlocksResponse>(resp);
                    if (parsed?.Unlocks != null)
                    {
                        for (int i = 0; i < parsed.Unlocks.Count; i++)
                        {
                            // Unlocks are shown one after another, 500 ms apart. ShowUnlockToast
                            // is called directly here, so each call returns before the next unlock
                            // is handled.
                            if (i > 0) await Task.Delay(500, ct);
                            ShowUnlockToast(parsed.Unlocks[i]);
                        }
                    }
                }
            }
            catch { }

            try { await Task.Delay(2500, ct); } catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>
    /// Holds state between ticks for each supported game. This includes the last provisioning time,
    /// the tracker token from the server, the Left 4 Dead 2 log path and read offset, and running
    /// Euro Truck Simulator 2 job and distance values. One instance is reused for the whole run.
    /// </summary>
    internal sealed class GameBridgeManager
    {
        private readonly HttpClient _http;
        private readonly Action<UnlockItem> _showToast;
        /// <summary>
        /// Ensures the CS2 restart notice is shown at most once per run, even though provisioning
        /// repeats every 45 seconds.
        /// </summary>
        private bool _cs2RestartNotified;

        private bool _ets2OnJobPrev;
        private float _ets2LastJobDistKm, _ets2LastCargoDamage, _ets2LastCargoMassKg;
        private float _ets2PeakSpeedKmh;
        private double _ets2AccumDistKm;
        /// <summary>
        /// MinValue means "no earlier sample", so the first reading adds no distance.
        /// </summary>
        private DateTime _ets2LastSampleUtc = DateTime.MinValue;

        /// <summary>
        /// MinValue makes the first tick provision immediately.
        /// </summary>
        private DateTime _lastProvisionUtc = DateTime.MinValue;
        private string _trackerToken = "";
        private string _l4d2LogPath = "";
        /// <summary>
        /// -1 means the log has not been seen yet. The first read then jumps to the end instead of
        /// replaying old lines.
        /// </summary>
        private long _l4d2LogOffset = -1;

        public GameBridgeManager(HttpClient http, Action<UnlockItem> showToast) { _http = http; _showToast = showToast; }

        /// <summary>
        /// Returns true only for paths strictly inside baseDir. A separator is added to the root,
        /// so "cfgX\a" does not match "cfg\". The length check rejects baseDir itself. Resolving
        /// both paths first also catches ".." segments that would lead outside.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            try
            {
                string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Gathers Steam library roots from the per-user and machine registry keys, two default
        /// install folders, and every "path" entry in each libraryfolders.vdf. Paths are normalised
        /// and compared case-insensitively, and only folders with a steamapps subfolder are kept,
        /// so duplicates and stale entries are dropped.
        /// </summary>
        private static List<string> DiscoverSteamLibraries()
        {
            var libs = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var steamPaths = new List<string>();
            try { using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"); if (k?.GetValue("SteamPath") is string s && !string.IsNullOrWhiteSpace(s)) steamPaths.Add(s.Replace('/', '\\')); } catch { }
            try { using var k2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam"); if (k2?.GetValue("InstallPath") is string s2 && !string.IsNullOrWhiteSpace(s2)) steamPaths.Add(s2.Replace('/', '\\')); } catch { }
            steamPaths.Add(@"C:\Program Files (x86)\Steam");
            steamPaths.Add(@"C:\Program Files\Steam");

            void AddLib(string candidate)
            {
                if (string.IsNullOrWhiteSpace(candidate)) return;
                string lib;
                try { lib = Path.GetFullPath(candidate.Trim()); } catch { lib = candidate.Trim(); }
                if (!seen.Contains(lib) && Directory.Exists(Path.Combine(lib, "steamapps"))) { seen.Add(lib); libs.Add(lib); }
            }

            foreach (var sp in steamPaths)
            {
                AddLib(sp);
                var vdf = Path.Combine(sp, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                {
                    try
                    {
                        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                            AddLib(m.Groups[1].Value.Replace(@"\\", @"\"));
                    }
                    catch { }
                }
            }
            return libs;
        }

        /// <summary>
        /// Returns at once with no username. Provisioning runs at most every 45 seconds unless
        /// forceNow is set, and both game polls run on every tick.
        /// </summary>
        public async Task TickAsync(OverlayConfig cfg, bool forceNow, CancellationToken ct)
        {
            string uname = (cfg.Username ?? "").Trim().TrimStart('@');
            if (string.IsNullOrEmpty(uname)) return;
            string server = (cfg.Server ?? "https://track.overlay-hub.example").TrimEnd('/');

            if (forceNow || (DateTime.UtcNow - _lastProvisionUtc).TotalSeconds >= 45)
            {
                // The time is stamped before provisioning runs, so a failed attempt still waits
                // the full 45 seconds before retrying.
                _lastProvisionUtc = DateTime.UtcNow;
                await AutoProvisionGamesAsync(server, uname, cfg.ClientId ?? "", ct);
            }

            await PollL4D2ConsoleAsync(server, ct);
            await PollEts2SharedMemoryAsync(server, ct);
        }

        /// <summary>
        /// Fetches a manifest from the server and stops unless it has "ok": true. It then looks for
        /// each game in every Steam library and sets it up: writes the CS2 config, adds a
        /// console-log line to the Left 4 Dead 2 autoexec, and checks for Euro Truck Simulator 2
        /// plugins. Finally it reports the per-game results, but only if a tracker token is known
        /// and at least one game was found. All errors are swallowed.
        /// </summary>
        private async Task AutoProvisionGamesAsync(string server, string uname, string clientId, CancellationToken ct)
        {
            try
            {
                string url = $"{server}/api/sta/provision-manifest?user={Uri.EscapeDataString(uname)}&client_id={Uri.EscapeDataString(clientId)}";
                string resp = await _http.GetStringAsync(url, ct);
                using var doc = JsonDocument.Parse(resp);
                var root = doc.RootElement;
                if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean()) return;
                // The stored token is replaced only when the manifest has a non-null one, so a
                // token from an earlier manifest is kept otherwise.
                if (root.TryGetProperty("tracker_token", out var tokEl)) _trackerToken = tokEl.GetString() ?? _trackerToken;

                string cs2CfgContent = "";
                string cs2Filename = "gamestate_integration_cs2tracker.cfg";
                if (root.TryGetProperty("games", out var games) && games.TryGetProperty("730", out var cs2Obj))
                {
                    if (cs2Obj.TryGetProperty("cfg_content", out var c)) cs2CfgContent = c.GetString() ?? "";
                    if (cs2Obj.TryGetProperty("cfg_filename", out var f)) cs2Filename = f.GetString() ?? cs2Filename;
                }

                var libs = DiscoverSteamLibraries();
                var results = new Dictionary<string, object?>();
                foreach (var lib in libs)
                {
                    string commonDir = Path.Combine(lib, "steamapps", "common");
                    if (!Directory.Exists(commonDir)) continue;

                    string cs2Dir = Path.Combine(commonDir, "Counter-Strike Global Offensive", "game", "csgo", "cfg");
                    string dest = Path.Combine(cs2Dir, cs2Filename);
                    // The filename comes from the server, so the destination must resolve inside
                    // the cfg folder before anything is written.
                    if (Directory.Exists(cs2Dir) && !string.IsNullOrWhiteSpace(cs2CfgContent) && IsInsideFolder(cs2Dir, dest))
                    {
                        string existing = File.Exists(dest) ? File.ReadAllText(dest) : "";
                        bool wrote = false;
                        // Contents are compared trimmed, so whitespace-only differences do not
                        // cause a rewrite. The file is written as UTF-8 without a byte-order mark.
                        if (existing.Trim() != cs2CfgContent.Trim()) { File.WriteAllText(dest, cs2CfgContent, new UTF8Encoding(false)); wrote = true; }
                        // A restart is flagged only when the file changed while a "cs2" process
                        // was running.
                        bool running = Process.GetProcessesByName("cs2").Length > 0;
                        results["730"] = new { library = true, written = true, path = dest, requires_restart = wrote && running };
                        if (wrote && running && !_cs2RestartNotified)
                        {
                            _cs2RestartNotified = true;
                            _showToast(new UnlockItem { Title = "CS2 Tracker Auto-Configured", GameName = "Counter-Strike 2", Description = "Restart CS2 once to activate live match telemetry", RarityLabel = "Rare", RarityPct = 12.0, RarityColor = "#38bdf8" });
                        }
                    }

                    string l4dCommon = Path.Combine(commonDir, "Left 4 Dead 2", "left4dead2");
                    if (Directory.Exists(l4dCommon))
                    {
                        string cfgDir = Path.Combine(l4dCommon, "cfg");
                        Directory.CreateDirectory(cfgDir);
                        string ac = Path.Combine(cfgDir, "autoexec.cfg");
                        string existing = File.Exists(ac) ? File.ReadAllText(ac) : "";
                        // The line is appended only if "con_logfile" appears nowhere in the file,
                        // so repeated provisioning adds it once.
                        if (existing.IndexOf("con_logfile", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // Adds a line break first when the file has text but does not end in
                            // one, so the new command does not join the last line.
                            string pre = existing.Length > 0 && !existing.EndsWith("\n") ? "\r\n" : "";
                            File.AppendAllText(ac, pre + "con_logfile \"console.log\"\r\n", new UTF8Encoding(false));
                        }
                        // With several libraries holding the game, the last one found sets the
                        // path that PollL4D2ConsoleAsync tails.
                        _l4d2LogPath = Path.Combine(l4dCommon, "console.log");
                        results["550"] = new { configured = true, injected = true, path = ac };
                    }

                    string ets2Common = Path.Combine(commonDir, "Euro Truck Simulator 2");
                    if (Directory.Exists(ets2Common))
                    {
                        string pluginsDir = Path.Combine(ets2Common, "bin", "win_x64", "plugins");
                        Directory.CreateDirectory(pluginsDir);
                        // Reported as active when the plugins folder holds at least one DLL.
                        bool active = Directory.GetFiles(pluginsDir, "*.dll").Length > 0;
                        results["227300"] = new { configured = true, injected = active, path = pluginsDir };
                    }
                }

                if (!string.IsNullOrEmpty(_trackerToken) && results.Count > 0)
                {
                    var payload = new { user = uname, token = _trackerToken, platform = "Windows 10/11", client_id = clientId, results };
                    var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                    await _http.PostAsync(server + "/api/sta/provision-status", content, ct);
                }
            }
            catch { }
        }

        /// <summary>
        /// Tails the console log from the saved offset. The first sighting, or a file shorter than
        /// the offset (for example after truncation), only moves the offset to the end. New lines
        /// are matched in lowercase against keyword pairs. One line can raise several counters, and
        /// the totals are posted as "add" deltas.
        /// </summary>
        private async Task PollL4D2ConsoleAsync(string server, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(_l4d2LogPath) || string.IsNullOrEmpty(_trackerToken) || !File.Exists(_l4d2LogPath)) return;
            try
            {
                var fi = new FileInfo(_l4d2LogPath);
                if (_l4d2LogOffset < 0 || fi.Length < _l4d2LogOffset) { _l4d2LogOffset = fi.Length; return; }
                if (fi.Length == _l4d2LogOffset) return;

                string newText = "";
                // FileShare.ReadWrite lets the log be opened while the game still has it open for
                // writing.
                using (var fs = new FileStream(_l4d2LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(_l4d2LogOffset, SeekOrigin.Begin);
                    using var sr = new StreamReader(fs, Encoding.UTF8, true);
                    newText = await sr.ReadToEndAsync();
                    // The offset becomes the stream position after reading to the end, so the next
                    // tick starts at the first unread byte.
                    _l4d2LogOffset = fs.Position;
                }
                if (string.IsNullOrEmpty(newText)) return;

                var counters = new Dictionary<string, int>();
                foreach (var ln in newText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string lower = ln.ToLowerInvariant();
                    if (lower.Contains("crowned") && lower.Contains("witch")) counters["telem_l4d2_witch_crowns"] = (counters.ContainsKey("telem_l4d2_witch_crowns") ? counters["telem_l4d2_witch_crowns"] : 0) + 1;
                    if (lower.Contains("tank") && (lower.Contains("killed") || lower.Contains("died") || lower.Contains("defeated"))) counters["telem_l4d2_tank_kills"] = (counters.ContainsKey("telem_l4d2_tank_kills") ? counters["telem_l4d2_tank_kills"] : 0) + 1;
                    if (lower.Contains("finale") && (lower.Contains("escaped") || lower.Contains("completed") || lower.Contains("rescue"))) counters["telem_l4d2_campaigns_completed"] = (counters.ContainsKey("telem_l4d2_campaigns_completed") ? counters["telem_l4d2_campaigns_completed"] : 0) + 1;
                }

                if (counters.Count > 0)
                {
                    var pkt = new { token = _trackerToken, game_id = "550", op = "add", counters };
                    var content = new StringContent(JsonSerializer.Serialize(pkt), Encoding.UTF8, "application/json");
                    await _http.PostAsync(server + "/api/tracker/event", content, ct);
                }
            }
            catch { }
        }

        /// <summary>
        /// Samples the shared-memory block once per tick. Opening it throws when it does not exist,
        /// and the catch turns that into a silent skip, as it does when the first byte is zero.
        /// Speed is kept as a running peak and added up as distance. Job values are remembered
        /// while onJob is set, and the tick on which onJob drops to zero posts one delivery.
        /// </summary>
        private async Task PollEts2SharedMemoryAsync(string server, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(_trackerToken)) return;
            try
            {
                using var mmf = MemoryMappedFile.OpenExisting("Local\\SCSTelemetry", MemoryMappedFileRights.Read);
                using var acc = mmf.CreateViewAccessor(0, 4096, MemoryMappedFileAccess.Read);

                if (acc.ReadByte(0) == 0) return;

                byte onJob = acc.ReadByte(41);
                float speedMs = acc.ReadSingle(948);
                // Converts m/s to km/h. For example, 25 m/s × 3.6 = 90 km/h. Abs makes reversing
                // count as positive speed.
                float speedKmh = Math.Abs(speedMs * 3.6f);

                if (speedKmh > 0.5f && speedKmh < 260f)
                {
                    if (speedKmh > _ets2PeakSpeedKmh) _ets2PeakSpeedKmh = speedKmh;
                    if (_ets2LastSampleUtc != DateTime.MinValue)
                    {
                        double elapsed = (DateTime.UtcNow - _ets2LastSampleUtc).TotalHours;
                        // Distance is speed times the hours since the last tick. For example, 90
                        // km/h over 2.5 s (about 0.000694 h) adds about 0.0625 km. Gaps of 0.05 h
                        // (3 minutes) or more add nothing.
                        if (elapsed > 0 && elapsed < 0.05) _ets2AccumDistKm += speedKmh * elapsed;
                    }
                }
                // The time is updated even when speed is out of range, so the next elapsed
                // interval covers only one tick.
                _ets2LastSampleUtc = DateTime.UtcNow;

                float cargoDamage = acc.ReadSingle(1536);
                float cargoMass = acc.ReadSingle(1524);

                if (onJob > 0)
                {
                    _ets2OnJobPrev = true;
                    float dist = acc.ReadSingle(1520);
                    // Out-of-range readings keep the last good value, so the delivery report uses
                    // the latest plausible numbers.
                    if (dist > 0f && dist < 20000f) _ets2LastJobDistKm = dist;
                    if (cargoDamage >= 0f && cargoDamage <= 1f) _ets2LastCargoDamage = cargoDamage;
                    if (cargoMass > 0f && cargoMass < 200000f) _ets2LastCargoMassKg = cargoMass;
                }
                else if (_ets2OnJobPrev)
                {
                    _ets2OnJobPrev = false;
                    var counters = new Dictionary<string, int> { ["telem_ets2_deliveries"] = 1 };
                    // A cargo damage of 0.005 or less counts as damage-free.
                    if (_ets2LastCargoDamage <= 0.005f) counters["telem_ets2_zero_damage_deliveries"] = 1;
                    if (_ets2LastCargoMassKg >= 25000f) counters["telem_ets2_heavy_deliveries"] = 1;
                    // Distance is sent only once at least 1 km has built up, rounded to whole km
                    // (1.4 becomes 1), and the total is then reset. Shorter distances carry over
                    // to the next delivery.
                    if (_ets2AccumDistKm >= 1.0) { counters["telem_ets2_total_km"] = (int)Math.Round(_ets2AccumDistKm); _ets2AccumDistKm = 0; }

                    var pkt1 = new { token = _trackerToken, game_id = "227300", op = "add", counters };
                    await _http.PostAsync(server + "/api/tracker/event", new StringContent(JsonSerializer.Serialize(pkt1), Encoding.UTF8, "application/json"), ct);

                    // The peak speed is never reset, so each delivery reports the highest speed
                    // seen since the manager was created. It is sent with op "max" rather than as
                    // an added delta.
                    var peaks = new Dictionary<string, int> { ["telem_ets2_max_speed_kmh"] = (int)Math.Round(_ets2PeakSpeedKmh), ["telem_ets2_max_job_km"] = (int)Math.Round(_ets2LastJobDistKm) };
                    var pkt2 = new { token = _trackerToken, game_id = "227300", op = "max", counters = peaks };
                    await _http.PostAsync(server + "/api/tracker/event", new StringContent(JsonSerializer.Serialize(pkt2), Encoding.UTF8, "application/json"), ct);
                }
            }
            catch { }
        }
    }
}
