/* Stand-in for Windows' user32.dll, loaded by Mono as libuser32.dll.so: only EnumWindows, which
   Stop reaches. There is no window system here and the relay runs hidden, so it calls back for no
   window and succeeds; Stop then ends the relay through its own fallback, Kill. */
typedef int (*EnumWindowsProc)(void *window, void *parameter);

int EnumWindows(EnumWindowsProc callback, void *parameter)
{
    return 1;
}
