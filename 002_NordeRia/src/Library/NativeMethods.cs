using System;
using System.Runtime.InteropServices;

namespace NordeRia.Library
{
    /// <summary>
    /// A rectangle in the Win32 layout: left, top, right and bottom edges.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        /// <summary>
        /// Turns a rectangle in the client coordinates of the given window into screen coordinates.
        /// </summary>
        public static RECT ConvertToScreenCoords(IntPtr hWnd, RECT rect)
        {
            POINT topLeft = new POINT { X = rect.Left, Y = rect.Top };
            POINT bottomRight = new POINT { X = rect.Right, Y = rect.Bottom };
            ClientToScreen(hWnd, ref topLeft);
            ClientToScreen(hWnd, ref bottomRight);
            return new RECT(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
        }
    }
}
