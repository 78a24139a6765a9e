// Outlook and Word stand-ins for the Office host: the application, inspector, mail item with its
// MAPI message, and the WordMail document that SendEncrypted drives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using Win32Util;
using Word = Microsoft.Office.Interop.Word;

namespace OfficeHost
{
    public class OutlookApplication : Application
    {
        /// <summary>The inspector open now.</summary>
        public OutlookInspector Open { get; set; }
        public List<OutlookMail> SentMail { get; } = new List<OutlookMail>();

        public Inspector ActiveInspector() { return Open; }
    }

    public class OutlookInspector : Inspector, IOLEWindow
    {
        public OutlookInspector(OutlookMail mail, OlEditorType editor, IntPtr window)
        {
            Mail = mail;
            EditorType = editor;
            Window = window;
        }
        public OutlookMail Mail { get; private set; }
        public object CurrentItem { get { return Mail; } }
        public OlEditorType EditorType { get; private set; }
        public string Caption { get { return Mail.Subject + " - Message"; } }
        public IntPtr Window { get; private set; }
        public void GetWindow(out IntPtr phwnd) { phwnd = Window; }
        public void ContextSensitiveHelp(bool fEnterMode) { }
    }

    public class OutlookMail : MailItem
    {
        private readonly OutlookApplication _application;
        private readonly MapiMessage _message = new MapiMessage();

        public OutlookMail(OutlookApplication application, string to, string subject, string body)
        {
            _application = application;
            To = to;
            Subject = subject;
            Body = body;
        }
        public Application Application { get { return _application; } }
        public string To { get; private set; }
        public string Subject { get; private set; }
        public string Body { get; private set; }
        public bool Sent { get { return _message.Submitted; } set { _message.Submitted = value; } }
        public List<string> Headers { get; private set; }
        public object MAPIOBJECT { get { return _message; } }

        /// <summary>As Outlook's transport: saved internet-header properties become the message's headers.</summary>
        public void Send()
        {
            string[] names = To.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToArray();
            if (names.Length == 0)
            {
                throw new COMException("Outlook does not recognize one or more names.");
            }
            // Any recipient without an @ counts as an unexpandable distribution list here, while
            // Outlook resolves display names and lists against its address books before sending.
            string list = names.FirstOrDefault(n => !n.Contains("@"));
            if (list != null)
            {
                throw new COMException("The distribution list " + list + " could not be expanded.");
            }
            Headers = _message.InternetHeaders().ToList();
            Sent = true;
            _application.SentMail.Add(this);
        }
    }

    /// <summary>The MAPI message behind a mail item: named properties, set and saved.</summary>
    public class MapiMessage : IMAPIProp
    {
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int MAPI_W_ERRORS_RETURNED = 0x00040380;
        private const int MAPI_E_NO_ACCESS = unchecked((int)0x80070005);
        private const uint MAPI_CREATE = 0x02;
        private const uint PT_ERROR = 0x000A;
        private static readonly Guid PS_INTERNET_HEADERS = new Guid("00020386-0000-0000-C000-000000000046");
        /// <summary>Named properties; the one at index i has the id 0x8000 + i.</summary>
        private readonly List<KeyValuePair<Guid, string>> _names = new List<KeyValuePair<Guid, string>>();
        private readonly Dictionary<uint, object> _changed = new Dictionary<uint, object>();
        private readonly Dictionary<uint, object> _saved = new Dictionary<uint, object>();

        /// <summary>Once sent, the message can no longer be changed.</summary>
        public bool Submitted { get; set; }

        public unsafe int GetIDsFromNames(uint cPropNames, ref IntPtr lppPropNames, uint ulFlags, out IntPtr lppPropTags)
        {
            int result = 0;
            lppPropTags = Marshal.AllocHGlobal(4 + 4 * (int)cPropNames);
            Marshal.WriteInt32(lppPropTags, (int)cPropNames);
            fixed (IntPtr* names = &lppPropNames)
            {
                for (int i = 0; i < cPropNames; i++)
                {
                    // Every name is read as a string here whatever its ulKind, while MAPI reads
                    // the union as a numeric id when ulKind is MNID_ID.
                    MAPINAMEID id = (MAPINAMEID)Marshal.PtrToStructure(names[i], typeof(MAPINAMEID));
                    KeyValuePair<Guid, string> name = new KeyValuePair<Guid, string>(
                        (Guid)Marshal.PtrToStructure(id.lpguid, typeof(Guid)), Marshal.PtrToStringUni(id.lpwstrName));
                    int index = _names.IndexOf(name);
                    if (index < 0 && (ulFlags & MAPI_CREATE) != 0)
                    {
                        _names.Add(name);
                        index = _names.Count - 1;
                    }
                    result = index < 0 ? MAPI_W_ERRORS_RETURNED : result;
                    Marshal.WriteInt32(lppPropTags, 4 + 4 * i, index < 0 ? (int)PT_ERROR : (0x8000 + index) << 16);
                }
            }
            return result;
        }

        public int SetProps(uint cValues, IntPtr lpPropArray, out IntPtr lppProblems)
        {
            lppProblems = IntPtr.Zero;
            if (Submitted)
            {
                return MAPI_E_NO_ACCESS;
            }
            for (int i = 0; i < cValues; i++)
            {
                SPropValue prop = (SPropValue)Marshal.PtrToStructure(lpPropArray + i * Marshal.SizeOf(typeof(SPropValue)), typeof(SPropValue));
                IntPtr value = new IntPtr(prop.Value);
                switch (prop.ulPropTag & 0xFFFF)
                {
                    case 0x001E: _changed[prop.ulPropTag >> 16] = Marshal.PtrToStringAnsi(value); break;
                    case 0x001F: _changed[prop.ulPropTag >> 16] = Marshal.PtrToStringUni(value); break;
                    default: _changed[prop.ulPropTag >> 16] = prop.Value; break;
                }
            }
            return 0;
        }

        public int SaveChanges(uint ulFlags)
        {
            foreach (KeyValuePair<uint, object> prop in _changed)
            {
                _saved[prop.Key] = prop.Value;
            }
            _changed.Clear();
            return 0;
        }

        /// <summary>"Name: value" for each saved named string property of PS_INTERNET_HEADERS.</summary>
        public IEnumerable<string> InternetHeaders()
        {
            return from prop in _saved
                   where prop.Key >= 0x8000 && prop.Value is string
                   let name = _names[(int)prop.Key - 0x8000]
                   where name.Key == PS_INTERNET_HEADERS
                   select name.Value + ": " + prop.Value;
        }

        /// <summary>
        /// These members return E_NOTIMPL in this stub, while a real MAPI message implements them,
        /// GetProps and GetPropList included.
        /// </summary>
        public int GetLastError(int hResult, uint ulFlags, out IntPtr lppMAPIError) { lppMAPIError = IntPtr.Zero; return E_NOTIMPL; }
        public int GetProps(IntPtr lpPropTagArray, uint ulFlags, out uint lpcValues, out IntPtr lppPropArray) { lpcValues = 0; lppPropArray = IntPtr.Zero; return E_NOTIMPL; }
        public int GetPropList(uint ulFlags, out IntPtr lppPropTagArray) { lppPropTagArray = IntPtr.Zero; return E_NOTIMPL; }
        public int OpenProperty(uint ulPropTag, ref Guid lpiid, uint ulInterfaceOptions, uint ulFlags, out IntPtr lppUnk) { lppUnk = IntPtr.Zero; return E_NOTIMPL; }
        public int DeleteProps(IntPtr lpPropTagArray, out IntPtr lppProblems) { lppProblems = IntPtr.Zero; return E_NOTIMPL; }
        public int CopyTo(uint ciidExclude, IntPtr rgiidExclude, IntPtr lpExcludeProps, IntPtr ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems) { lppProblems = IntPtr.Zero; return E_NOTIMPL; }
        public int CopyProps(IntPtr lpIncludeProps, IntPtr ulUIParam, IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems) { lppProblems = IntPtr.Zero; return E_NOTIMPL; }
        public int GetNamesFromIDs(ref IntPtr lppPropTags, IntPtr lpPropSetGuid, uint ulFlags, out uint lpcPropNames, out IntPtr lpppPropNames) { lpcPropNames = 0; lpppPropNames = IntPtr.Zero; return E_NOTIMPL; }
    }

    /// <summary>Word, as the WordMail editor: its document is the mail.</summary>
    public class WordApplication : Word._Application, Word.Document, Microsoft.Office.Core.MsoEnvelope
    {
        public WordApplication(OutlookMail mail) { Item = mail; }
        public Word.Document ActiveDocument { get { return this; } }
        public Microsoft.Office.Core.MsoEnvelope MailEnvelope { get { return this; } }
        public object Item { get; private set; }
    }
}
