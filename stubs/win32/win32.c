/*
 * Stand-in for the Windows API entry points that Component.Win32 declares (kernel32, shell32,
 * user32, gdi32), for Mono on Linux. Component.dll.config maps those DLL names here.
 * The memory functions copy and zero for real; the window, drawing and shell calls answer as
 * Windows does when nothing was done (0).
 */
#include <stddef.h>
#include <string.h>
#include <stdint.h>

void RtlMoveMemory(void *dst, const void *src, size_t len) { memmove(dst, src, len); }
void RtlZeroMemory(void *dst, size_t len) { memset(dst, 0, len); }

int FormatMessage(int flags, void *src, int id, int lang, void *buf, int size, void *args) { return 0; }
intptr_t SHGetFileInfo(const void *path, unsigned attrs, void *info, int size, unsigned flags) { return 0; }
int DestroyIcon(intptr_t icon) { return 0; }
intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
intptr_t GetDCEx(intptr_t hwnd, intptr_t clip, unsigned flags) { return 0; }
int ReleaseDC(intptr_t hwnd, intptr_t hdc) { return 0; }
int DeleteObject(intptr_t obj) { return 0; }
