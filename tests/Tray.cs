using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelreTo.Tests;

/// <summary>
/// Runs OverlayTrayApp with its config and caches in a temporary folder and its hub at a loopback address.
/// </summary>
internal sealed class Tray : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "selreto-" + Guid.NewGuid().ToString("N"));
    public OverlayTrayApp App = null!;

    static Tray()
    {
        // Toasts block the pool thread that shows them; Mono adds pool threads slowly.
        ThreadPool.SetMinThreads(16, 16);
    }

    public Tray(string server = "http://127.0.0.1:9", string? username = "bob")
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new OverlayConfig { Username = username, Server = server }));
    }

    public string ConfigPath => Path.Combine(Root, "config", "SelreTo", "config.json");
    public string CacheDir(string name) => Path.Combine(Root, "data", "SelreTo", name);
    public OverlayConfig Config => JsonSerializer.Deserialize<OverlayConfig>(File.ReadAllText(ConfigPath))!;
    public NotifyIcon Icon => Field<NotifyIcon>(App, "_tray");

    public OverlayTrayApp Start(string user = "", string pos = "") => App = new OverlayTrayApp(user, pos);

    public ToolStripMenuItem Item(string text)
    {
        var items = Icon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().ToList();
        items.AddRange(items.SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>()).ToList());
        return items.First(i => i.Text.EndsWith(text));
    }

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);

    /// <summary>
    /// Answers the username dialog from inside its modal loop once it opens.
    /// </summary>
    public static void AnswerDialog(Action<Form> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Dorberio.Social Achievement Overlay");
            if (form == null) return;
            timer.Dispose();
            answer(form);
        };
        timer.Start();
    }

    public static void Type(Form dialog, string text)
    {
        dialog.Controls.OfType<TextBox>().Single().Text = text;
        dialog.Controls.OfType<Button>().Single().PerformClick();
    }

    /// <summary>
    /// Waits for the toast window to open, returns it, then waits for it to close.
    /// </summary>
    public static Form AwaitToast()
    {
        Form? toast = null;
        for (int i = 0; i < 200 && toast == null; i++)
        {
            Thread.Sleep(100);
            toast = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "ToastForm");
        }
        Assert.NotNull(toast);
        for (int i = 0; i < 100 && !toast!.IsDisposed; i++) Thread.Sleep(100);
        return toast!;
    }

    public void Dispose()
    {
        if (App != null)
        {
            Field<CancellationTokenSource>(App, "_cts").Cancel();
            Icon.Dispose();
        }
        try { Directory.Delete(Root, true); } catch { }
    }
}
