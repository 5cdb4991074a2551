/* Stand-in for the three Windows user32.dll calls of ActiveRoute's Utils, over X11 (display of DISPLAY). */
#include <string.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

/* 0x8000 while the key (only Escape, 0x1B, is known) is down, else 0 */
short GetAsyncKeyState(int vKey)
{
    char keys[32];
    Display *display = XOpenDisplay(NULL);
    short state = 0;
    if (display == NULL)
        return 0;
    if (vKey == 0x1B)
    {
        KeyCode code = XKeysymToKeycode(display, XK_Escape);
        XQueryKeymap(display, keys);
        if (keys[code / 8] & (1 << (code % 8)))
            state = (short)0x8000;
    }
    XCloseDisplay(display);
    return state;
}

/* the window with the input focus */
void *GetForegroundWindow(void)
{
    Window window = None;
    int revert;
    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
        return NULL;
    XGetInputFocus(display, &window, &revert);
    XCloseDisplay(display);
    return window == PointerRoot ? NULL : (void *)window;
}

/* the window's name and its length, or 0 */
int GetWindowText(void *hWnd, char *text, int count)
{
    char *name = NULL;
    int length = 0;
    Display *display;
    if (hWnd == NULL || count <= 0 || (display = XOpenDisplay(NULL)) == NULL)
        return 0;
    if (XFetchName(display, (Window)hWnd, &name) && name != NULL)
    {
        strncpy(text, name, count - 1);
        text[count - 1] = '\0';
        length = strlen(text);
        XFree(name);
    }
    XCloseDisplay(display);
    return length;
}
