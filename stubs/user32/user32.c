/* Stand-in for the three user32 functions that RetroStart imports, built as libuser32.so where
 * there is no Windows. Mono's Bitmap.GetHicon hands out a libgdiplus image, so DestroyIcon frees
 * it with GdipDisposeImage. */
#include <dlfcn.h>
#include <stdint.h>

int DestroyIcon(void *icon)
{
    static int (*dispose)(void *);
    if (!dispose) {
        void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY);
        if (!gdiplus) gdiplus = dlopen("libgdiplus.so", RTLD_LAZY);
        if (gdiplus) dispose = (int (*)(void *))dlsym(gdiplus, "GdipDisposeImage");
    }
    return icon && dispose && dispose(icon) == 0;
}

intptr_t SendMessage(void *window, int message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

int AllowSetForegroundWindow(int processId)
{
    return 1;
}
