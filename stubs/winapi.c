/*
 * Stand-in for the Windows API calls that VideoDisplay.dll makes through DllImport
 * (user32.dll: SetParent, EnumChildWindows, GetWindowText, MoveWindow; Kernel32.dll:
 * FormatMessage). Mono has no such libraries; VideoDisplay.dll.config maps both names to
 * this one, which does the same work on X with a connection of its own.
 * A window handle here is the X window that Mono's Control.Handle names.
 */
#include <X11/Xlib.h>
#include <stdlib.h>
#include <string.h>

typedef int (*WNDENUMPROC)(Window hwnd, void *lParam);

static Display *dpy;

static Display *display(void)
{
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    return dpy;
}

static Window parent_of(Window w)
{
    Window root, parent, *children;
    unsigned int n;
    if (!XQueryTree(display(), w, &root, &parent, &children, &n))
        return 0;
    if (children)
        XFree(children);
    return parent;
}

/* Moves the frame that Mono keeps around the control's window into the new parent, at the
   same x and y; returns the frame's previous parent. */
Window SetParent(Window hWndChild, Window hWndNewParent)
{
    XWindowAttributes a;
    Window frame = parent_of(hWndChild), old;
    if (!frame || !XGetWindowAttributes(dpy, frame, &a))
        return 0;
    old = parent_of(frame);
    XReparentWindow(dpy, frame, hWndNewParent, a.x, a.y);
    XFlush(dpy);
    return old;
}

/* Calls lpEnumProc for the children of w and, depth first, their own; 0 once it returned 0. */
static int enum_children(Window w, WNDENUMPROC lpEnumProc, void *lParam)
{
    Window root, parent, *children;
    unsigned int i, n;
    int go = 1;
    if (!XQueryTree(display(), w, &root, &parent, &children, &n))
        return 1;
    for (i = 0; go && i < n; i++)
        go = lpEnumProc(children[i], lParam) && enum_children(children[i], lpEnumProc, lParam);
    if (children)
        XFree(children);
    return go;
}

int EnumChildWindows(Window hWndParent, WNDENUMPROC lpEnumProc, void *lParam)
{
    enum_children(hWndParent, lpEnumProc, lParam);
    return 1;
}

/* The window's name (WM_NAME), cut to nMaxCount - 1 characters; returns its length. */
int GetWindowText(Window hWnd, char *lpString, int nMaxCount)
{
    char *name = NULL;
    int len = 0;
    if (nMaxCount <= 0)
        return 0;
    if (XFetchName(display(), hWnd, &name) && name) {
        len = (int)strlen(name);
        if (len > nMaxCount - 1)
            len = nMaxCount - 1;
        memcpy(lpString, name, len);
        XFree(name);
    }
    lpString[len] = '\0';
    return len;
}

/* X has no empty windows, so a width or height of 0 becomes 1. */
int MoveWindow(Window hWnd, int x, int y, int nWidth, int nHeight, int bRepaint)
{
    XMoveResizeWindow(display(), hWnd, x, y, nWidth > 0 ? nWidth : 1, nHeight > 0 ? nHeight : 1);
    XFlush(dpy);
    return 1;
}

/* Only as VideoPanel.GetSysErrMsg calls it (FORMAT_MESSAGE_ALLOCATE_BUFFER | FROM_SYSTEM |
   IGNORE_INSERTS): *lpBuffer gets a new buffer with the C library's text for the code, which
   the caller's marshaller frees; returns the text's length. */
int FormatMessage(int flags, void **source, int msgid, int langid, char **lpBuffer, int size, void **args)
{
    *lpBuffer = strdup(strerror(msgid));
    return *lpBuffer ? (int)strlen(*lpBuffer) : 0;
}
