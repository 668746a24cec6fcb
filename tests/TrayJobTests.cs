using System.Drawing;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SelreTo.Tests;

public class TrayJobTests
{
    /// <summary>
    /// This is the real per-user Run key, so each test clears the value before and after using it.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "DorberioSocialAchievementOverlay";

    private static object? RunEntry()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(RunValue);
    }

    private static void ClearRunEntry()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // Passing false makes deletion a no-op when the value is absent.
        key.DeleteValue(RunValue, false);
    }

    [Fact]
    public void Start_SavesFlagsMakesClientIdOnceWritesChimesAndNamesUserInTooltip()
    {
        using var tray = new Tray();
        // The leading "@", the trailing space and the casing of the position are all normalized
        // before saving.
        tray.Start("@bob ", "Top-Left");

        var cfg = tray.Config;
        Assert.Equal("bob", cfg.Username);
        Assert.Equal("top-left", cfg.Position);
        Assert.Matches(new Regex("^win-[0-9a-f]{16}$"), cfg.ClientId);
        Assert.Contains("(@bob)", tray.Icon.Text);
        // Six files means one chime per tier: ultra, very, uncommon, rare, set_complete and
        // common.
        Assert.Equal(6, Directory.GetFiles(tray.CacheDir("sounds"), "chime_*.wav").Length);

        string saved = File.ReadAllText(tray.ConfigPath);
        // The first tray's folder is deleted here. Copying its saved config into a fresh one shows
        // that the client id is kept, not regenerated.
        tray.Dispose();
        using var again = new Tray();
        File.WriteAllText(again.ConfigPath, saved);
        again.Start();
        Assert.Equal(cfg.ClientId, again.Config.ClientId);
    }

    [Fact]
    public void FirstLaunch_DialogStoresNameAndTurnsOnAutoStart_EmptyOrClosedStoresNothing()
    {
        ClearRunEntry();
        using (var tray = new Tray(username: null))
        {
            // A whitespace-only name counts as empty, so no username is stored and auto-start
            // stays off.
            Tray.AnswerDialog(f => Tray.Type(f, "  "));
            tray.Start();
            Assert.Null(tray.Config.Username);
            Assert.Null(RunEntry());
        }
        using (var tray = new Tray(username: null))
        {
            // Closing the dialog without answering behaves the same as an empty answer.
            Tray.AnswerDialog(f => f.Close());
            tray.Start();
            Assert.Null(tray.Config.Username);
        }
        using (var tray = new Tray(username: null))
        {
            Tray.AnswerDialog(f => Tray.Type(f, "@carol"));
            tray.Start();
            Assert.Equal("carol", tray.Config.Username);
            // Only a real first-launch name turns auto-start on.
            Assert.NotNull(RunEntry());
        }
        ClearRunEntry();
    }

    [Fact]
    public void TestToast_ShowsConnectedToastInSavedCorner()
    {
        using var tray = new Tray();
        tray.Start();
        tray.Item("Test Achievement Toast").PerformClick();

        var toast = Tray.AwaitToast();
        var item = Tray.Field<UnlockItem>(toast, "_item");
        Assert.Equal(("Windows Overlay Connected", "@bob", "Ultra Rare", 2.4), (item.Title, item.GameName, item.RarityLabel, item.RarityPct));
        var area = Screen.PrimaryScreen.WorkingArea;
        // The default corner is bottom right, 16 px inside the working area, which excludes the
        // taskbar.
        Assert.Equal(new Point(area.Right - toast.Width - 16, area.Bottom - toast.Height - 16), toast.Location);
    }

    [Fact]
    public void ScreenCorner_SavesPositionMovesCheckAndLaterToastsAppearThere()
    {
        using var tray = new Tray();
        tray.Start();
        Assert.True(tray.Item("Bottom Right").Checked);

        tray.Item("Top Left").PerformClick();
        Assert.Equal("top-left", tray.Config.Position);
        Assert.True(tray.Item("Top Left").Checked);
        Assert.False(tray.Item("Bottom Right").Checked);

        tray.Item("Test Achievement Toast").PerformClick();
        var area = Screen.PrimaryScreen.WorkingArea;
        // The top-left corner uses the same 16 px margin, from the left and top edges.
        Assert.Equal(new Point(area.Left + 16, area.Top + 16), Tray.AwaitToast().Location);
    }

    [Fact]
    public void SoundEffects_TogglesAndSaves()
    {
        using var tray = new Tray();
        tray.Start();
        tray.Item("Sound Effects").PerformClick();
        Assert.False(tray.Config.Sound);
        Assert.False(tray.Item("Sound Effects").Checked);
        tray.Item("Sound Effects").PerformClick();
        Assert.True(tray.Config.Sound);
    }

    [Fact]
    public void StartWithWindows_AddsAndRemovesRunValue()
    {
        ClearRunEntry();
        using var tray = new Tray();
        tray.Start();
        tray.Item("Start with Windows").PerformClick();
        // The path is quoted so that a path containing spaces stays one command.
        Assert.Equal($"\"{Application.ExecutablePath}\"", RunEntry());
        Assert.True(tray.Item("Start with Windows").Checked);
        tray.Item("Start with Windows").PerformClick();
        Assert.Null(RunEntry());
    }

    [Fact]
    public void ChangeUsername_UpdatesConfigHeaderAndTooltip_EmptyKeepsOld()
    {
        using var tray = new Tray();
        tray.Start();
        // An empty answer keeps the current username.
        Tray.AnswerDialog(f => Tray.Type(f, ""));
        tray.Item("Change Username...").PerformClick();
        Assert.Equal("bob", tray.Config.Username);

        Tray.AnswerDialog(f => Tray.Type(f, "@alice"));
        tray.Item("Change Username...").PerformClick();
        Assert.Equal("alice", tray.Config.Username);
        Assert.Equal("Dorberio.Social (@alice)", tray.Item("Dorberio.Social (@alice)").Text);
        Assert.Contains("(@alice)", tray.Icon.Text);
    }

    [Fact]
    public void Exit_StopsPollingAndRemovesIcon()
    {
        using var tray = new Tray();
        tray.Start();
        // Application.Exit ends the message loop of the thread that calls it: give it one of its own.
        var exit = new Thread(() =>
        {
            var form = new Form { ShowInTaskbar = false };
            // The click is deferred to Shown so the thread's message loop is already running when
            // Exit ends it.
            form.Shown += (_, _) => tray.Item("Exit").PerformClick();
            Application.Run(form);
        });
        // WinForms forms and message loops need an STA thread.
        exit.SetApartmentState(ApartmentState.STA);
        exit.Start();
        exit.Join();
        Assert.True(Tray.Field<CancellationTokenSource>(tray.App, "_cts").IsCancellationRequested);
        Assert.False(tray.Icon.Visible);
    }
}
