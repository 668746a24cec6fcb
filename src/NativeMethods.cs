using System;
using System.Runtime.InteropServices;

namespace SelreTo;

/// <summary>
/// The user32 imports the program needs.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// The per-monitor v2 DPI awareness context handle.
    /// </summary>
    internal static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new(-4);

    [DllImport("user32.dll")]
    internal static extern bool SetProcessDpiAwarenessContext(IntPtr value);
}
