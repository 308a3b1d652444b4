/* Stand-in for Windows' user32: the one call SageLink makes, SetForegroundWindow. Built to
 * libuser32.so beside SageLink.exe on Linux, where Mono finds it before its own user32 shim.
 * There is no window manager to ask here, so a window handle is taken as brought forward. */
int SetForegroundWindow(void *hwnd)
{
    return hwnd != 0;
}
