/*
 * Stand-in for Windows' user32.dll, for running GracefulExitEpic off Windows
 * (Mono loads it as libuser32.so). It holds only the two functions that
 * Program.cs imports. An open top-level window is the file
 * $USER32_WINDOWS/<class>/<title>; its handle points at that path.
 * FindWindow returns the handle when the file exists, else 0;
 * SendMessage with WM_CLOSE closes the window by deleting the file.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WM_CLOSE 0x0010

intptr_t FindWindow(const char *lpClassName, const char *lpWindowName)
{
    const char *root = getenv("USER32_WINDOWS");
    char *path;
    if (root == NULL || lpClassName == NULL || lpWindowName == NULL)
        return 0;
    path = malloc(strlen(root) + strlen(lpClassName) + strlen(lpWindowName) + 3);
    sprintf(path, "%s/%s/%s", root, lpClassName, lpWindowName);
    if (access(path, F_OK) != 0) {
        free(path);
        return 0;
    }
    return (intptr_t)path;
}

int SendMessage(intptr_t hWnd, unsigned int Msg, int wParam, int lParam)
{
    (void)wParam;
    (void)lParam;
    if (hWnd != 0 && Msg == WM_CLOSE)
        unlink((const char *)hWnd);
    return 0;
}
