/*
 * Gives the form three user32 and dwmapi calls. A message id is registered by name, and
 * ActivateExisting posts it to every top-level window so that a running form restores itself.
 * DarkFrame asks the desktop window manager for a dark frame with set caption, text and border
 * colours.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Calnenia
{
    internal static class Native
    {
        static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        public static readonly int WM_SHOWME = RegisterWindowMessage("Calnenia.Desktop.ShowMe");

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessage(string name);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr w, IntPtr l);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        public static void ActivateExisting()
        {
            PostMessage(HWND_BROADCAST, WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
        }

        public static void DarkFrame(IntPtr hwnd)
        {
            try
            {
                int yes = 1;
                // DwmSetWindowAttribute returns an HRESULT, so a nonzero result for attribute 20
                // makes it try the same flag with attribute 19. The catch absorbs failures from
                // dwmapi.
                if (DwmSetWindowAttribute(hwnd, 20, ref yes, 4) != 0) DwmSetWindowAttribute(hwnd, 19, ref yes, 4);
                int caption = 0x0A0A0A, text = 0xEEF2F5, border = 0x1A93F7;
                DwmSetWindowAttribute(hwnd, 35, ref caption, 4);
                DwmSetWindowAttribute(hwnd, 36, ref text, 4);
                DwmSetWindowAttribute(hwnd, 34, ref border, 4);
            }
            catch { }
        }
    }
}
