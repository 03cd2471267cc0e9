using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace MouseMileage
{
    internal static class Native
    {
        public const int WM_INPUT = 0x00FF, WM_NCHITTEST = 0x0084, HTTRANSPARENT = -1, WM_MOUSEACTIVATE = 0x0021, MA_NOACTIVATE = 3;
        public const uint RID_INPUT = 0x10000003, RIM_TYPEMOUSE = 0;
        public const uint SWP_NOSIZE = 1, SWP_NOMOVE = 2, SWP_NOACTIVATE = 0x10;
        const int ULW_ALPHA = 2;

        [StructLayout(LayoutKind.Sequential)]
        public struct RawDevice { public ushort page, usage; public uint flags; public IntPtr target; }

        [StructLayout(LayoutKind.Sequential)]
        public struct RawHeader { public uint type, size; public IntPtr device, wParam; }

        [StructLayout(LayoutKind.Sequential)]
        public struct Rect { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        public struct Blend { public byte operation, flags, alpha, format; }

        [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterRawInputDevices(RawDevice[] devices, uint count, uint size);
        [DllImport("user32.dll")] public static extern uint GetRawInputData(IntPtr input, uint command, IntPtr data, ref uint size, uint headerSize);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out Point point);
        [DllImport("user32.dll")] public static extern IntPtr FindWindow(string className, string windowName);
        [DllImport("user32.dll")] public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string windowName);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr window);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern IntPtr GetShellWindow();
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr icon);
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr window);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("user32.dll")] static extern bool UpdateLayeredWindow(IntPtr window, IntPtr screen, ref Point location, ref Size size, IntPtr source, ref Point origin, int key, ref Blend blend, int flags);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr value);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);

        /// <summary>
        /// Per-pixel alpha: the bitmap in source is drawn as the whole window at location.
        /// </summary>
        public static bool UpdateLayeredWindow(IntPtr window, IntPtr screen, Point location, Size size, IntPtr source)
        {
            Point origin = Point.Empty;
            Blend blend = new Blend { alpha = 255, format = 1 };
            return UpdateLayeredWindow(window, screen, ref location, ref size, source, ref origin, 0, ref blend, ULW_ALPHA);
        }
    }
}
