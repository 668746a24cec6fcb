using System.Drawing;
using System.Drawing.Imaging;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using OverlayHub;

namespace SelreTo.Tests;

/// <summary>
/// The jobs that talk to the hub, against the hub stand-in on a free loopback port.
/// </summary>
public class HubJobTests : IDisposable
{
    private readonly HubServer _hub = new(FreePort());
    private readonly string _steam = Path.Combine(Path.GetTempPath(), "selreto-steam-" + Guid.NewGuid().ToString("N"));
    private readonly List<UnlockItem> _toasts = new();
    private readonly OverlayTrayApp.GameBridgeManager _bridge;
    private readonly OverlayConfig _cfg;

    public HubJobTests()
    {
        _hub.Start();
        _bridge = new OverlayTrayApp.GameBridgeManager(new HttpClient(), _toasts.Add);
        _cfg = new OverlayConfig { Username = "bob", ClientId = "win-0123456789abcdef", Server = _hub.Address };
    }

    public void Dispose()
    {
        _hub.Stop();
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) key.DeleteValue("SteamPath", false);
        try { Directory.Delete(_steam, true); } catch { }
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private string Common(string game) => Path.Combine(_steam, "steamapps", "common", game);

    /// <summary>
    /// A Steam library in a temporary folder with CS2, L4D2 and ETS2, named under HKCU\Software\Valve\Steam.
    /// </summary>
    private void MakeSteamLibrary()
    {
        foreach (var game in new[] { "Counter-Strike Global Offensive/game/csgo/cfg", "Left 4 Dead 2/left4dead2/cfg", "Euro Truck Simulator 2/bin/win_x64/plugins" })
            Directory.CreateDirectory(Common(game));
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam");
        key.SetValue("SteamPath", _steam);
    }

    [Fact]
    public void LiveUnlocks_QueuedUnlocksAreShownWithIconFetchedOnce()
    {
        int iconHits = 0;
        var iconServer = new HttpListener();
        string iconUrl = $"http://127.0.0.1:{FreePort()}/icon.png";
        iconServer.Prefixes.Add(iconUrl.Replace("icon.png", ""));
        iconServer.Start();
        _ = Task.Run(async () =>
        {
            using var bmp = new Bitmap(64, 64);
            for (int i = 0; i < 64; i++) bmp.SetPixel(i, i * 7 % 64, Color.FromArgb(i * 4, 200, 255 - i * 4));
            using var png = new MemoryStream();
            bmp.Save(png, ImageFormat.Png);
            while (iconServer.IsListening)
            {
                var ctx = await iconServer.GetContextAsync();
                Interlocked.Increment(ref iconHits);
                ctx.Response.OutputStream.Write(png.ToArray(), 0, (int)png.Length);
                ctx.Response.Close();
            }
        });

        using var http = new HttpClient();
        foreach (var title in new[] { "Headshot Hero", "Clutch King" })
        {
            string unlock = $"{{\"title\":\"{title}\",\"game_name\":\"Counter-Strike 2\",\"description\":\"d\",\"rarity_label\":\"Rare\",\"rarity_pct\":9.5,\"rarity_color\":\"#38bdf8\",\"icon_url\":\"{iconUrl}\"}}";
            http.PostAsync(_hub.Address + "/api/games/unlocks?user=bob", new StringContent(unlock)).Result.EnsureSuccessStatusCode();
        }

        using var tray = new Tray(_hub.Address);
        tray.Start();
        var first = Tray.AwaitToast();
        var second = Tray.AwaitToast();
        iconServer.Close();

        Assert.Equal("Headshot Hero", Tray.Field<UnlockItem>(first, "_item").Title);
        Assert.Equal("Clutch King", Tray.Field<UnlockItem>(second, "_item").Title);
        Assert.NotNull(Tray.Field<Image>(second, "_icon"));
        Assert.Single(Directory.GetFiles(tray.CacheDir("icons")));
        Assert.Equal(1, iconHits);
    }

    [Fact]
    public async Task AutoSetup_WritesGameConfigsReportsResultsAndAsksForCs2RestartOnce()
    {
        MakeSteamLibrary();
        string autoexec = Path.Combine(Common("Left 4 Dead 2/left4dead2/cfg"), "autoexec.cfg");
        File.WriteAllText(autoexec, "exec mine.cfg");
        File.WriteAllText(Path.Combine(Common("Euro Truck Simulator 2/bin/win_x64/plugins"), "scs-telemetry.dll"), "");
        string cs2Cfg = Path.Combine(Common("Counter-Strike Global Offensive/game/csgo/cfg"), "gamestate_integration_cs2tracker.cfg");
        string cs2Exe = Path.Combine(_steam, "cs2");
        File.Copy("/bin/sleep", cs2Exe);
        using var cs2 = System.Diagnostics.Process.Start(cs2Exe, "60");
        try
        {
            await _bridge.TickAsync(_cfg, true, default);
            Assert.Contains($"\"token\" \"{_hub.Tokens["bob"]}\"", File.ReadAllText(cs2Cfg));
            File.Delete(cs2Cfg);
            await _bridge.TickAsync(_cfg, true, default);
        }
        finally { cs2.Kill(); }

        Assert.True(File.Exists(cs2Cfg));
        Assert.Equal("exec mine.cfg\r\ncon_logfile \"console.log\"\r\n", File.ReadAllText(autoexec));
        Assert.Equal("CS2 Tracker Auto-Configured", Assert.Single(_toasts).Title);
        var results = _hub.ProvisionResults["bob"];
        Assert.True(results.GetProperty("730").GetProperty("requires_restart").GetBoolean());
        Assert.True(results.GetProperty("550").GetProperty("configured").GetBoolean());
        Assert.True(results.GetProperty("227300").GetProperty("injected").GetBoolean());
    }

    [Fact]
    public async Task L4D2_NewConsoleLinesAreSentAsAddedCounters()
    {
        MakeSteamLibrary();
        string log = Path.Combine(Common("Left 4 Dead 2/left4dead2"), "console.log");
        File.WriteAllText(log, "\"Ellis\" crowned the Witch\r\n");
        await _bridge.TickAsync(_cfg, true, default);

        File.AppendAllText(log, "\"Coach\" crowned the Witch\r\nThe Tank has been killed.\r\nFinale: the survivors escaped!\r\nNick killed a Hunter\r\n");
        await _bridge.TickAsync(_cfg, false, default);

        var totals = _hub.Counters["bob/550"];
        Assert.Equal(1, totals["telem_l4d2_witch_crowns"]);
        Assert.Equal(1, totals["telem_l4d2_tank_kills"]);
        Assert.Equal(1, totals["telem_l4d2_campaigns_completed"]);
    }

    [Fact]
    public async Task Ets2_FinishedJobIsSentAsDeliveryWithPeaks()
    {
        using var mmf = MemoryMappedFile.CreateNew("Local\\SCSTelemetry", 4096);
        using var acc = mmf.CreateViewAccessor(0, 4096);
        acc.Write(0, (byte)1);
        acc.Write(41, (byte)1);
        acc.Write(948, 70f);      // m/s, 252 km/h
        acc.Write(1520, 350f);    // job km
        acc.Write(1524, 30000f);  // cargo kg
        acc.Write(1536, 0f);      // cargo damage

        await _bridge.TickAsync(_cfg, true, default);
        await Task.Delay(15000);  // 252 km/h for 15 s is just over 1 km
        await _bridge.TickAsync(_cfg, false, default);
        Assert.False(_hub.Counters.ContainsKey("bob/227300"));

        acc.Write(41, (byte)0);
        await _bridge.TickAsync(_cfg, false, default);

        var totals = _hub.Counters["bob/227300"];
        Assert.Equal(1, totals["telem_ets2_deliveries"]);
        Assert.Equal(1, totals["telem_ets2_zero_damage_deliveries"]);
        Assert.Equal(1, totals["telem_ets2_heavy_deliveries"]);
        Assert.Equal(1, totals["telem_ets2_total_km"]);
        Assert.Equal(252, totals["telem_ets2_max_speed_kmh"]);
        Assert.Equal(350, totals["telem_ets2_max_job_km"]);
    }
}
