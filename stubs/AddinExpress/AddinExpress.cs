// Stand-in for Add-in Express (AddinExpress.MSO), which can't be had here: the module and the
// designer components that SendEncrypted uses, with the members that it calls. What Office does
// through Add-in Express (connecting, clicks, inspector windows, messages) is started by the
// Office host stand-in, stubs/OfficeHost; registering writes the keys that Office reads.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Office = Microsoft.Office.Core;

namespace AddinExpress.MSO
{
    [Flags]
    public enum ADXRibbons { msrDefault = 1, msrNewMailTab = 2, msrEncryptMessageTab = 4 }

    [Flags]
    public enum ADXOfficeHostApp { ohaOutlook = 1, ohaWord = 2 }

    public enum ADXHostBitness { ohb32bit, ohb64bit }

    public enum ADXRibbonXControlSize { ADXRibbonXControlSizeRegular, ADXRibbonXControlSizeLarge }

    public enum ADXMsoButtonStyle { adxMsoButtonAutomatic, adxMsoButtonIconAndCaption = 3 }

    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);
    public delegate void ADXClick_EventHandler(object sender);
    public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);
    public delegate void ADXHostWindow_EventHandler(object sender, object hostObj, object window);
    public delegate void ADXSendMessage_EventHandler(object sender, ADXSendMessageEventArgs e);

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
    }

    public class ADXSendMessageEventArgs : EventArgs
    {
        public ADXSendMessageEventArgs(int message) { Message = message; }
        public int Message { get; private set; }
    }

    /// <summary>A designer component: it joins the module's container.</summary>
    public class ADXComponent : Component
    {
        public ADXComponent(IContainer container) { container.Add(this); }
        public string Caption { get; set; }
        public Color ImageTransparentColor { get; set; }
        public int Image { get; set; }
        public ImageList ImageList { get; set; }
        public List<Component> Controls { get; } = new List<Component>();
        public bool Temporary { get; set; }
        public int UpdateCounter { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class ADXRibbonControl : ADXComponent
    {
        public ADXRibbonControl(IContainer container) : base(container) { }
        public string Id { get; set; }
        public ADXRibbons Ribbons { get; set; }
    }

    public class ADXRibbonTab : ADXRibbonControl
    {
        public ADXRibbonTab(IContainer container) : base(container) { }
        public string IdMso { get; set; }
    }

    public class ADXRibbonGroup : ADXRibbonControl
    {
        public ADXRibbonGroup(IContainer container) : base(container) { }
        public string InsertBeforeIdMso { get; set; }
    }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container) { }
        public ADXRibbonXControlSize Size { get; set; }
        public event ADXRibbonOnAction_EventHandler OnClick;
        internal void RaiseClick(IRibbonControl control) { OnClick?.Invoke(this, control, false); }
    }

    public class ADXOlInspectorCommandBar : ADXComponent
    {
        public ADXOlInspectorCommandBar(IContainer container) : base(container) { }
        public string CommandBarName { get; set; }
        public string CommandBarTag { get; set; }
    }

    public class ADXCommandBarButton : ADXComponent
    {
        public ADXCommandBarButton(IContainer container) : base(container) { }
        /// <summary>Office gives every custom control the Id 1.</summary>
        public int Id { get; set; } = 1;
        public int AfterID { get; set; }
        public string ControlTag { get; set; }
        public ADXMsoButtonStyle Style { get; set; }
        public string Tag { get; set; }
        public event ADXClick_EventHandler Click;
        internal void RaiseClick() { Click?.Invoke(this); }
    }

    public class ADXOutlookAppEvents : ADXComponent
    {
        public ADXOutlookAppEvents(IContainer container) : base(container) { }
        public event ADXOlInspector_EventHandler InspectorAddCommandBars;
        internal void RaiseInspectorAddCommandBars(object inspector, string folderName) { InspectorAddCommandBars?.Invoke(this, inspector, folderName); }
    }

    public class ADXWordAppEvents : ADXComponent
    {
        public ADXWordAppEvents(IContainer container) : base(container) { }
        /// <summary>
        /// WindowActivate is never raised in this stub, while Add-in Express raises it whenever
        /// Word activates a document window.
        /// </summary>
        public event ADXHostWindow_EventHandler WindowActivate;
    }

    /// <summary>A command bar that Office shows in a window, made from an ADXOlInspectorCommandBar.</summary>
    public class CommandBar : Office.CommandBar
    {
        public CommandBar(ADXOlInspectorCommandBar bar)
        {
            Name = bar.CommandBarName;
            Visible = bar.Visible;
            Controls = bar.Controls.OfType<ADXCommandBarButton>().Select(b => new CommandBarButton { Source = b, Visible = b.Visible }).ToList();
        }
        public string Name { get; private set; }
        public bool Visible { get; set; }
        public List<CommandBarButton> Controls { get; private set; }
    }

    public class CommandBarButton : Office.CommandBarButton
    {
        public ADXCommandBarButton Source { get; set; }
        public bool Visible { get; set; }
    }

    public class ADXAddinModule : Component
    {
        private readonly Queue<int> _messages = new Queue<int>();

        public static ADXAddinModule CurrentInstance { get; private set; }
        public string AddinName { get; set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        public object HostApplication { get; private set; }
        public ADXOfficeHostApp HostType { get; private set; }
        public string HostVersion { get; private set; }
        public int HostMajorVersion { get { return int.Parse(HostVersion.Split('.')[0]); } }
        /// <summary>Office 2007 and later show the ribbon; earlier versions the inspector's command bars.</summary>
        public bool HasRibbon { get { return HostMajorVersion >= 12; } }
        public ADXHostBitness HostBitness { get { return Environment.Is64BitProcess ? ADXHostBitness.ohb64bit : ADXHostBitness.ohb32bit; } }
        /// <summary>The command bars of the window open now.</summary>
        public List<CommandBar> CommandBars { get; } = new List<CommandBar>();
        public event ADXEvents_EventHandler AddinInitialize;
        public event ADXSendMessage_EventHandler OnSendMessage;

        public virtual IContainer GetContainer() { return null; }

        public IEnumerable<T> Components<T>() { return GetContainer().Components.OfType<T>(); }

        public string GetProgID() { return Marshal.GenerateProgIdForType(GetType()); }

        public static void ADXRegister(Type t) { Register(t, true); }

        public static void ADXUnregister(Type t) { Register(t, false); }

        /// <summary>Writes or removes Software\Microsoft\Office\&lt;host&gt;\Addins\&lt;ProgId&gt; for each supported host.</summary>
        private static void Register(Type t, bool register)
        {
            using (ADXAddinModule module = (ADXAddinModule)Activator.CreateInstance(t))
            {
                RegistryKey root = module.RegisterForAllUsers ? Registry.LocalMachine : Registry.CurrentUser;
                foreach (ADXOfficeHostApp app in new[] { ADXOfficeHostApp.ohaOutlook, ADXOfficeHostApp.ohaWord })
                {
                    if ((module.SupportedApps & app) == 0)
                    {
                        continue;
                    }
                    string key = @"Software\Microsoft\Office\" + app.ToString().Substring(3) + @"\Addins\" + module.GetProgID();
                    if (!register)
                    {
                        root.DeleteSubKeyTree(key, false);
                        continue;
                    }
                    using (RegistryKey addin = root.CreateSubKey(key))
                    {
                        addin.SetValue("FriendlyName", module.AddinName);
                        addin.SetValue("LoadBehavior", 3);
                    }
                }
            }
        }

        public virtual void UninstallControls() { CommandBars.Clear(); }

        /// <summary>What IDTExtensibility2.OnConnection does: the host hands in its Application.</summary>
        public void Connect(object application, ADXOfficeHostApp hostType, string version)
        {
            HostApplication = application;
            HostType = hostType;
            HostVersion = version;
            CurrentInstance = this;
            Run(() => AddinInitialize?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// An inspector (or WordMail) window opens: Outlook raises InspectorAddCommandBars, then the
        /// inspector's command bars are made as the components stand, where there is no ribbon.
        /// </summary>
        public void OpenWindow(object inspector, string folderName)
        {
            if (HostType == ADXOfficeHostApp.ohaOutlook)
            {
                foreach (ADXOutlookAppEvents events in Components<ADXOutlookAppEvents>())
                {
                    Run(() => events.RaiseInspectorAddCommandBars(inspector, folderName));
                }
            }
            CommandBars.Clear();
            if (!HasRibbon)
            {
                CommandBars.AddRange(Components<ADXOlInspectorCommandBar>().Select(bar => new CommandBar(bar)));
            }
        }

        public void ClickRibbon(IRibbonControl control)
        {
            foreach (ADXRibbonButton button in Components<ADXRibbonButton>().Where(b => b.Id == control.Id))
            {
                Run(() => button.RaiseClick(control));
            }
        }

        /// <summary>Clicks the shown button with that caption on the shown bar; false when there is none.</summary>
        public bool ClickCommandBar(string barName, string caption)
        {
            CommandBar bar = CommandBars.FirstOrDefault(b => b.Name == barName && b.Visible);
            CommandBarButton button = bar?.Controls.FirstOrDefault(b => b.Visible && b.Source.Caption == caption);
            if (button != null)
            {
                Run(button.Source.RaiseClick);
            }
            return button != null;
        }

        public object FindCommandBarObj(string name)
        {
            return CommandBars.FirstOrDefault(b => b.Name == name);
        }

        public object FindControlObj(object commandBar, Office.MsoControlType type, int id)
        {
            return ((CommandBar)commandBar).Controls.FirstOrDefault(b => b.Source.Id == id);
        }

        /// <summary>Posts the message: OnSendMessage is raised when the host's message loop next runs.</summary>
        public void SendMessage(int message, IntPtr wParam, IntPtr lParam)
        {
            _messages.Enqueue(message);
        }

        /// <summary>The host's message loop: raises OnSendMessage for each posted message.</summary>
        public void DoEvents()
        {
            while (_messages.Count > 0)
            {
                ADXSendMessageEventArgs e = new ADXSendMessageEventArgs(_messages.Dequeue());
                Run(() => OnSendMessage?.Invoke(this, e));
            }
        }

        /// <summary>Reports an add-in's unhandled exception, as Add-in Express does, and goes on.</summary>
        private static void Run(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Add-in error: " + ex.Message);
                LogThis.Log.LogThis(ex, LogThis.eloglevel.error);
            }
        }
    }
}
