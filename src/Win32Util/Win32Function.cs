/*
 * Declares the Windows API calls the add-in uses to find a window handle and to show a
 * confirmation box with a don't-show-again check box.
 */
using System;
using System.Runtime.InteropServices;


namespace Win32Util
{
    class Win32Function
    {
        //import a windows api
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Second binding of FindWindow that takes an IntPtr class, so passing IntPtr.Zero sends a
        /// null class and only the title is matched.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        public static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);

        //SHMessageBoxCheck, define standard messagebox containing the "Don't show this message again" check box
        public enum MessageBoxCheckFlags : uint
        {
            MB_OK = 0x00000000,
            MB_OKCANCEL = 0x00000001,
            MB_YESNO = 0x00000004,
            MB_ICONHAND = 0x00000010,
            MB_ICONQUESTION = 0x00000020,
            MB_ICONEXCLAMATION = 0x00000030,
            MB_ICONINFORMATION = 0x00000040
        }

        /// <summary>
        /// Imported by ordinal 185. If the user ticked the check box before, the call returns
        /// iDefault without showing the box; pszRegval names the registry value that stores that
        /// choice.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "#185", ExactSpelling = true)]
        public static extern int SHMessageBoxCheck(IntPtr hwnd,
            string pszText,
            string pszTitle,
            MessageBoxCheckFlags uType,
            int iDefault,
            string pszRegval);


    }
} 
