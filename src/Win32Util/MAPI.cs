/*
 * Declares the COM interfaces, struct layouts and native entry point that managed code needs to
 * reach Extended MAPI. IOLEWindow gives an inspector's window handle. IMAPIProp exposes the
 * property interface behind an item's MAPIOBJECT. SPropValue and MAPINAMEID are the records that
 * its SetProps and GetIDsFromNames calls read through pointers. In MAPI, tag arrays and problem
 * arrays that these calls hand back are allocated by MAPI and are released with MAPIFreeBuffer,
 * which must be called through the export that matches the process bitness.
 */
using System;
using System.Runtime.InteropServices;


namespace Win32Util
{
    /// <summary>
    /// Gives the window handle of an Outlook inspector.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00000114-0000-0000-C000-000000000046")]
    public interface IOLEWindow
    {
        void GetWindow(out IntPtr phwnd);
        void ContextSensitiveHelp(bool fEnterMode);
    }

    /// <summary>
    /// Extended MAPI's property interface behind an item's MAPIOBJECT. Every slot is declared in
    /// vtable order; only SaveChanges, SetProps and GetIDsFromNames are called.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00020303-0000-0000-C000-000000000046")]
    public interface IMAPIProp
    {
        /// <summary>
        /// PreserveSig returns each HRESULT as an int instead of throwing on failure, so every
        /// result has to be checked by the caller.
        /// </summary>
        [PreserveSig] int GetLastError(int hResult, uint ulFlags, out IntPtr lppMAPIError);
        [PreserveSig] int SaveChanges(uint ulFlags);
        [PreserveSig] int GetProps(IntPtr lpPropTagArray, uint ulFlags, out uint lpcValues, out IntPtr lppPropArray);
        [PreserveSig] int GetPropList(uint ulFlags, out IntPtr lppPropTagArray);
        [PreserveSig] int OpenProperty(uint ulPropTag, ref Guid lpiid, uint ulInterfaceOptions, uint ulFlags, out IntPtr lppUnk);
        [PreserveSig] int SetProps(uint cValues, IntPtr lpPropArray, out IntPtr lppProblems);
        [PreserveSig] int DeleteProps(IntPtr lpPropTagArray, out IntPtr lppProblems);
        [PreserveSig] int CopyTo(uint ciidExclude, IntPtr rgiidExclude, IntPtr lpExcludeProps, IntPtr ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems);
        [PreserveSig] int CopyProps(IntPtr lpIncludeProps, IntPtr ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems);
        [PreserveSig] int GetNamesFromIDs(ref IntPtr lppPropTags, IntPtr lpPropSetGuid, uint ulFlags, out uint lpcPropNames, out IntPtr lpppPropNames);
        [PreserveSig] int GetIDsFromNames(uint cPropNames, ref IntPtr lppPropNames, uint ulFlags, out IntPtr lppPropTags);
    }

    /// <summary>
    /// Matches MAPI's SPropValue: the tag, a padding word, then the 8-byte value union, which Value
    /// covers whole; for a PT_STRING8 property it holds the string's address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SPropValue
    {
        public uint ulPropTag;
        public uint dwAlignPad;
        public long Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MAPINAMEID
    {
        /// <summary>
        /// Mirrors MAPINAMEID with its Kind union read only as the string pointer, the member used
        /// when ulKind is MNID_STRING.
        /// </summary>
        public IntPtr lpguid;
        public uint ulKind;
        public IntPtr lpwstrName;
    }

    public static class MAPI
    {
        public const uint MNID_STRING = 1;
        public const uint PT_STRING8 = 0x001E;
        /// <summary>
        /// SaveChanges flag that keeps the object open for further changes after saving.
        /// </summary>
        public const uint KEEP_OPEN_READWRITE = 0x00000002;

        [DllImport("MAPI32.DLL", EntryPoint = "MAPIFreeBuffer")]
        private static extern uint MAPIFreeBuffer64(IntPtr lpBuffer);

        [DllImport("MAPI32.DLL", EntryPoint = "MAPIFreeBuffer@4")]
        private static extern uint MAPIFreeBuffer32(IntPtr lpBuffer);

        /// <summary>
        /// 32-bit MAPI32.DLL exports the stdcall-decorated name, the 64-bit one the plain name.
        /// </summary>
        public static uint MAPIFreeBuffer(IntPtr lpBuffer, bool is64Bit)
        {
            return is64Bit ? MAPIFreeBuffer64(lpBuffer) : MAPIFreeBuffer32(lpBuffer);
        }
    }
}
