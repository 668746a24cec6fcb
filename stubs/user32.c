/* Stand-in for user32.dll under Mono on Linux: only SetProcessDpiAwarenessContext, which the
   program calls first in Main. There is no DPI awareness to set on X11, so it reports success.
   Built into libuser32.so by stubs/run.sh; the Windows build uses the real user32. */
int SetProcessDpiAwarenessContext(void *value)
{
    (void)value;
    return 1;
}
