// Stand-in for the Office host (Outlook or Word) and for regasm: registers the add-in, loads the
// add-ins registered for the host, opens an inspector on a new mail and clicks Send Encrypted.
//   OfficeHost.exe register | unregister
//   OfficeHost.exe <outlook|word> <version> <html|text|rtf|word> <ribbon|bar name|none> <to> <subject> [body] [--sent]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using AddinExpress.MSO;
using HarmonyLib;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace OfficeHost
{
    public static class Program
    {
        private delegate IntPtr FindWindowHandler(string title);
        private delegate int MessageBoxHandler(IntPtr hwnd, string text, string title, uint type, int defaultAnswer);

        private static readonly FindWindowHandler FindWindow = FindInspectorWindow;
        private static readonly MessageBoxHandler MessageBox = Ask;
        private static Harmony _harmony;
        private static OutlookApplication _outlook;

        [DllImport("libwindows.so")]
        private static extern void SetWindowsHandlers(FindWindowHandler find, MessageBoxHandler ask);

        public static int Main(string[] args)
        {
            if (_harmony == null)
            {
                _harmony = new Harmony("OfficeHost");
                _harmony.Patch(typeof(Marshal).GetMethod("ReleaseComObject"), new HarmonyMethod(typeof(Program).GetMethod("ReleaseComObject", BindingFlags.NonPublic | BindingFlags.Static)));
            }
            SetWindowsHandlers(FindWindow, MessageBox);
            if (args[0] == "register" || args[0] == "unregister")
            {
                // Only the add-in's register or unregister function is invoked, with no COM class
                // registration, unlike regasm, which also writes the class's CLSID and ProgId
                // keys.
                Type addin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SendEncrypted.dll")).GetTypes().First(t => t.IsDefined(typeof(ProgIdAttribute), false));
                Type function = args[0] == "register" ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
                addin.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).First(m => m.IsDefined(function, false)).Invoke(null, new object[] { addin });
                Console.WriteLine(args[0] + "ed " + Marshal.GenerateProgIdForType(addin));
                return 0;
            }
            string host = args[0] == "word" ? "Word" : "Outlook";
            string body = args.Length > 6 && args[6] != "--sent" ? args[6] : "";
            _outlook = new OutlookApplication();
            OutlookMail mail = new OutlookMail(_outlook, args[4], args[5], body) { Sent = args.Contains("--sent") };
            _outlook.Open = new OutlookInspector(mail, (OlEditorType)Enum.Parse(typeof(OlEditorType), "olEditor" + args[2], true), new IntPtr(0x10010));
            object application = host == "Word" ? new WordApplication(mail) : (object)_outlook;

            foreach (ADXAddinModule module in LoadAddins(host))
            {
                module.Connect(application, host == "Word" ? ADXOfficeHostApp.ohaWord : ADXOfficeHostApp.ohaOutlook, args[1]);
                module.OpenWindow(_outlook.Open, "Drafts");
                Show(module);
                bool clicked = args[3] == "none";
                ADXRibbonButton button = module.Components<ADXRibbonButton>().FirstOrDefault(b => b.Caption == "Send Encrypted");
                if (args[3] == "ribbon" && module.HasRibbon && button != null)
                {
                    clicked = true;
                    module.ClickRibbon(new RibbonControl { Id = button.Id, Context = _outlook.Open });
                }
                else if (!clicked)
                {
                    clicked = module.ClickCommandBar(args[3], "Send Encrypted");
                }
                Console.WriteLine(clicked ? "Running the message loop" : "No Send Encrypted button shows on " + args[3]);
                module.DoEvents();
            }
            foreach (OutlookMail sent in _outlook.SentMail)
            {
                Console.WriteLine("Sent message\nTo: " + sent.To + "\nSubject: " + sent.Subject);
                sent.Headers.ForEach(Console.WriteLine);
                Console.WriteLine("\n" + sent.Body);
            }
            Console.WriteLine(_outlook.SentMail.Count + " message(s) sent");
            return 0;
        }

        /// <summary>Each add-in class beside the host whose ProgId is registered for it with LoadBehavior 3.</summary>
        private static IEnumerable<ADXAddinModule> LoadAddins(string host)
        {
            List<string> registered = new List<string>();
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (RegistryKey addins = root.OpenSubKey(@"Software\Microsoft\Office\" + host + @"\Addins"))
                {
                    // Only LoadBehavior 3 counts here, while Office also loads add-ins with other
                    // values, such as 9, loaded on demand.
                    registered.AddRange(addins?.GetSubKeyNames().Where(n => Equals(addins.OpenSubKey(n).GetValue("LoadBehavior"), 3)) ?? new string[0]);
                }
            }
            // Add-ins are found by scanning the DLLs in the host's own folder and matching
            // generated ProgIds, while Office creates each registered add-in through COM from its
            // ProgId.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (System.Exception)
                {
                    continue;
                }
                foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(ADXAddinModule))))
                {
                    string progId = Marshal.GenerateProgIdForType(type);
                    if (!registered.Contains(progId, StringComparer.OrdinalIgnoreCase))
                    {
                        Console.WriteLine(progId + " is not registered for " + host + ": not loaded");
                        continue;
                    }
                    Console.WriteLine("Loading " + progId + " in " + host);
                    yield return (ADXAddinModule)Activator.CreateInstance(type);
                }
            }
        }

        /// <summary>Prints the ribbon controls and command bars that the add-in shows.</summary>
        private static void Show(ADXAddinModule module)
        {
            foreach (ADXRibbonTab tab in module.HasRibbon ? module.Components<ADXRibbonTab>() : new ADXRibbonTab[0])
            {
                Console.WriteLine("Ribbon tab " + (tab.IdMso ?? tab.Id) + " \"" + tab.Caption + "\"");
                foreach (ADXRibbonGroup group in tab.Controls.OfType<ADXRibbonGroup>())
                {
                    Console.WriteLine("  group \"" + group.Caption + "\": " + string.Join(", ", group.Controls.OfType<ADXRibbonButton>().Select(b => "button \"" + b.Caption + "\"")));
                }
            }
            foreach (CommandBar bar in module.CommandBars)
            {
                Console.WriteLine("Command bar " + bar.Name + (bar.Visible ? "" : " (hidden)") + ": "
                    + string.Join(", ", bar.Controls.Select(b => "button \"" + b.Source.Caption + "\"" + (b.Visible ? "" : " (hidden)"))));
            }
        }

        /// <summary>FindWindow: the window of the open inspector whose caption matches.</summary>
        private static IntPtr FindInspectorWindow(string title)
        {
            // Only the open inspector's caption is compared, while Win32 FindWindow also takes a
            // class name and searches all top-level windows.
            return _outlook?.Open?.Caption == title ? _outlook.Open.Window : IntPtr.Zero;
        }

        /// <summary>SHMessageBoxCheck: asks on the console; y is IDYES (6), anything else IDNO (7).</summary>
        private static int Ask(IntPtr hwnd, string text, string title, uint type, int defaultAnswer)
        {
            // No "don't show again" box is offered and the question is always asked, while
            // SHMessageBoxCheck returns the default answer once the user has ticked that box.
            Console.Write(title + ": " + text + " [y/n] ");
            string answer = Console.ReadLine();
            Console.WriteLine();
            return answer?.Trim().ToLowerInvariant() == "y" ? 6 : 7;
        }

        /// <summary>
        /// Prefix of Marshal.ReleaseComObject: the host's Outlook objects are managed, so their last
        /// release is 0, where Mono would throw for an object that is not a COM object.
        /// </summary>
        private static bool ReleaseComObject(object __0, ref int __result)
        {
            __result = 0;
            return Marshal.IsComObject(__0);
        }

        private class RibbonControl : IRibbonControl
        {
            public string Id { get; set; }
            public object Context { get; set; }
        }
    }
}
