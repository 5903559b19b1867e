/* Stand-in for Windows' User32.dll, whose window manager isn't here: built as libUser32.so beside
   the launcher, which Mono loads for DllImport("User32.dll"). SwitchToThisWindow records the call
   in User32.log in the working folder and does nothing else. */
#include <stdio.h>

void SwitchToThisWindow(void *hWnd, int fAltTab)
{
    FILE *log = fopen("User32.log", "a");

    if (log) {
        fprintf(log, "SwitchToThisWindow %p %d\n", hWnd, fAltTab);
        fclose(log);
    }
}
