using System;
using System.Windows.Forms;

namespace SelreTo;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Must be called before any windows are created - ensures all geometry
        // is in physical pixels regardless of monitor scaling settings.
        NativeMethods.SetProcessDpiAwarenessContext(
            NativeMethods.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);

        // The mutex is held until Main returns, so a second launch sees isFirstInstance false and
        // exits at once; the "Global\\" prefix makes the check span all sessions.
        using var mutex = new System.Threading.Mutex(true, "Global\\DorberioSocialAchievementOverlay", out bool isFirstInstance);
        if (!isFirstInstance) return;

        string user = "";
        string pos = "";
        for (int i = 0; i < args.Length; i++)
        {
            // A flag given as the last argument, with no value after it, is ignored and its value
            // stays empty.
            if (args[i] == "--user" && i + 1 < args.Length) user = args[++i];
            else if (args[i] == "--pos" && i + 1 < args.Length) pos = args[++i];
        }

        // These calls must run before the first form is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new OverlayTrayApp(user, pos));
    }
}
