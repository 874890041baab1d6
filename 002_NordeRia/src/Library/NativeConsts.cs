/*
 * Holds Win32 constants: the window-message codes for mouse move and left-button down and up, and
 * the relation codes passed to GetWindow.
 */
using System;

namespace NordeRia.Library
{
    public class NativeConsts
    {
        // constants for processing the WinMessages
        public const Int32 WM_MOUSEMOVE = 0x0200;
        public const Int32 WM_LBUTTONDOWN = 0x0201;
        public const Int32 WM_LBUTTONUP = 0x0202;

        /// <summary>
        /// Constants for the GetWindow
        /// 
        /// </summary>
        #region GetWindow-Constants
        public const Int32 GW_HWNDFIRST = 0;
        public const Int32 GW_HWNDLAST = 1;
        public const Int32 GW_HWNDNEXT = 2;
        public const Int32 GW_HWNDPREV = 3;
        public const Int32 GW_OWNER = 4;
        public const Int32 GW_CHILD = 5;
        /// <summary>
        /// GW_MAX equals GW_CHILD, the highest relation code listed here.
        /// </summary>
        public const Int32 GW_MAX = 5;

        #endregion // GetWindow-Constants
    }
}
