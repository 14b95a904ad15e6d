/*
 * Shows or hides the process's console window through Win32 calls; showing creates a new console
 * when none is attached, and hiding acts on whatever console window handle is returned.
 */
using System;
using System.Runtime.InteropServices;

namespace ObnoRo.Util
{
    class ConsoleUtil
    {
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AllocConsole();

        public static void ShowConsoleWindow()
        {
            var handle = GetConsoleWindow();

            // A zero handle means no console is attached, so one is allocated instead of shown.
            if (handle == IntPtr.Zero)
            {
                AllocConsole();
            }
            else
            {
                ShowWindow(handle, SW_SHOW);
            }
        }

        public static void HideConsoleWindow()
        {
            var handle = GetConsoleWindow();
            ShowWindow(handle, SW_HIDE);
        }

    }
}
