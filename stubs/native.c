/*
 * Stand-in for the three Windows calls of src/Native.cs (user32: RegisterWindowMessage,
 * PostMessage; dwmapi: DwmSetWindowAttribute) under Mono, where there is no Windows desktop.
 * Built by src/Calnenia.csproj off Windows and mapped in by the dllmap of Calnenia.exe.config.
 */
#include <stdint.h>

/* One name gives one id in 0xC000-0xFFFF, the same in every process: a hash of its UTF-16 text. */
int RegisterWindowMessage(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    while (name && *name) { h ^= *name++; h *= 16777619u; }
    return 0xC000 + (int)(h % 0x4000);
}

/* There is no desktop to broadcast to here; the message is accepted. */
int PostMessage(void *hwnd, int msg, void *w, void *l)
{
    (void)hwnd; (void)msg; (void)w; (void)l;
    return 1;
}

/* There is no window manager to colour the frame: E_FAIL. */
int DwmSetWindowAttribute(void *hwnd, int attr, int *value, int size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return (int)0x80004005u;
}
