/*
 * Adds a Send Encrypted command to the Outlook mail compose window, both as a ribbon button and as
 * command-bar buttons, and also loads in Word so that WordMail compose windows get the command.
 * Each command path finds the open mail item, asks the user to confirm in a box that can be
 * suppressed, writes the header named by XHeaderString with the value "Yes" onto the item through
 * raw MAPI, and then sends it. SetHeader throws when the property cannot be saved, so every caller
 * lands in its catch and shows SendErrorText instead of sending. The Word path reaches the shared
 * send routine through a custom window message handled by OnSendMessage.
 * AddinModuleAddinInitialize runs first: it sets up logging, sets the host bitness flag used when
 * freeing MAPI buffers, and loads the localized captions and images.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.ComponentModel;
using AddinExpress.MSO;
using Win32Util;
using Microsoft.Win32;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Word;
using Office = Microsoft.Office.Core;
using System.Xml.Serialization;
using System.Resources;
using System.Reflection;

namespace SendEncrypted
{
	/// <summary>
	///   Summary description for Send Encrypted.
	/// </summary>
	[ProgId("SendEncrypted.AddinModule")]
	[Guid("F29ED6D8-2CDE-458C-999C-C95D3FE4F5AE")]
	public class AddinModule : ADXAddinModule
	{
        
        /// <summary>
        /// MAPI property-set GUID for internet headers; named properties in this set correspond to
        /// internet message headers, so the string name SetHeader gives the property is also the
        /// header name.
        /// </summary>
        const string PS_INTERNET_HEADERS = "{00020386-0000-0000-C000-000000000046}";
        const string XHeaderString = "X-TORTELIO-Encrypt";
        const string SendErrorText = "An error occurred and your message can not be sent securely.";
        const string ConfigFile = "SendEncrypted.config";
        public const int WM_USER = 0x400;
        /// <summary>
        /// Private window message id; ids from WM_USER upward are free for application use, so this
        /// is 0x401.
        /// </summary>
        private const int SENDENCRYPTEDMESSAGE = WM_USER + 1;
        private ADXRibbonTab _adxRibbonTab1;
        private ADXRibbonGroup _adxRibbonGroup1;
        private ADXRibbonButton _adxRibbonButton1;
        private System.Windows.Forms.ImageList _imageList1;
        private ADXCommandBarButton _adxCommandBarButton1;
        /// <summary>
        /// Set once in AddinModuleAddinInitialize and passed to MAPI.MAPIFreeBuffer, so that
        /// buffers returned by MAPI are freed through the matching host bitness.
        /// </summary>
        private bool _is64BitHost = false;
        /// <summary>
        /// Per-user folder under the roaming application-data folder, ending in a backslash; the
        /// log file is written there.
        /// </summary>
        private string _configPath;
        private ADXOlInspectorCommandBar adxOlInspectorCommandBar1;
        private ADXOutlookAppEvents adxOutlookEvents;
        private ADXOlInspectorCommandBar adxOlInspectorCommandBar2;
        private ADXCommandBarButton adxCommandBarButton2;
        private ADXCommandBarButton adxCommandBarButton1;
        private ADXWordAppEvents adxWordEvents;
        private ImageList _imageList2;
        /// <summary>
        /// Loaded from ResourceLibrary.dll in this add-in's folder; it supplies the localized
        /// captions and the button images.
        /// </summary>
        private ResourceManager resourceManager;
        private System.ComponentModel.IContainer components;

		public AddinModule()
		{
            // Required for WinForms/WPF integration applications!
            System.Windows.Forms.Application.EnableVisualStyles();
            
            InitializeComponent();
		}

		#region Add-in Express automatic code
		// Required by Add-in Express - do not modify
		// the methods within this region
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
            this._adxRibbonTab1 = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this._adxRibbonGroup1 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this._adxRibbonButton1 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this._imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.adxOlInspectorCommandBar1 = new AddinExpress.MSO.ADXOlInspectorCommandBar(this.components);
            this._adxCommandBarButton1 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this._imageList2 = new System.Windows.Forms.ImageList(this.components);
            this.adxOutlookEvents = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
            this.adxOlInspectorCommandBar2 = new AddinExpress.MSO.ADXOlInspectorCommandBar(this.components);
            this.adxCommandBarButton2 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.adxCommandBarButton1 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
            this.adxWordEvents = new AddinExpress.MSO.ADXWordAppEvents(this.components);
            // 
            // _adxRibbonTab1
            // 
            this._adxRibbonTab1.Caption = "adxRibbonTab1";
            this._adxRibbonTab1.Controls.Add(this._adxRibbonGroup1);
            this._adxRibbonTab1.Id = "adxRibbonTab_03abc420cce7474c885fc3bdc706183a";
            this._adxRibbonTab1.IdMso = "TabNewMailMessage";
            this._adxRibbonTab1.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.msrNewMailTab | AddinExpress.MSO.ADXRibbons.msrDefault) 
            | AddinExpress.MSO.ADXRibbons.msrEncryptMessageTab)));
            // 
            // _adxRibbonGroup1
            // 
            this._adxRibbonGroup1.Caption = "ZenleRen";
            this._adxRibbonGroup1.Controls.Add(this._adxRibbonButton1);
            this._adxRibbonGroup1.Id = "adxRibbonGroup_8c521ab0bdbd4406b8748a07fc3b510d";
            this._adxRibbonGroup1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this._adxRibbonGroup1.InsertBeforeIdMso = "GroupClipboard";
            this._adxRibbonGroup1.Ribbons = ((AddinExpress.MSO.ADXRibbons)((AddinExpress.MSO.ADXRibbons.msrNewMailTab | AddinExpress.MSO.ADXRibbons.msrDefault)));
            // 
            // _adxRibbonButton1
            // 
            this._adxRibbonButton1.Caption = "Send Encrypted";
            this._adxRibbonButton1.Id = "adxRibbonButton_6527e273bbac44188da0bea7e3f84b01";
            this._adxRibbonButton1.Image = 0;
            this._adxRibbonButton1.ImageList = this._imageList1;
            this._adxRibbonButton1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this._adxRibbonButton1.Ribbons = ((AddinExpress.MSO.ADXRibbons)((AddinExpress.MSO.ADXRibbons.msrNewMailTab | AddinExpress.MSO.ADXRibbons.msrDefault)));
            this._adxRibbonButton1.Size = AddinExpress.MSO.ADXRibbonXControlSize.ADXRibbonXControlSizeLarge;
            this._adxRibbonButton1.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.OnRibbonButtonClick);
            // 
            // _imageList1
            // 
            this._imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_imageList1.ImageStream")));
            this._imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this._imageList1.Images.SetKeyName(0, "send_button-32.png");
            // 
            // adxOlInspectorCommandBar1
            // 
            this.adxOlInspectorCommandBar1.CommandBarName = "Standard";
            this.adxOlInspectorCommandBar1.CommandBarTag = "789e71f2-aca4-4830-ab77-e4e97489940a";
            this.adxOlInspectorCommandBar1.Controls.Add(this._adxCommandBarButton1);
            this.adxOlInspectorCommandBar1.Temporary = true;
            this.adxOlInspectorCommandBar1.UpdateCounter = 6;
            // 
            // _adxCommandBarButton1
            // 
            this._adxCommandBarButton1.AfterID = 2617;
            this._adxCommandBarButton1.Caption = "Send Encrypted";
            this._adxCommandBarButton1.ControlTag = "9006788f-e2fc-41b9-9c61-b9591985589e";
            this._adxCommandBarButton1.Image = 0;
            this._adxCommandBarButton1.ImageList = this._imageList2;
            this._adxCommandBarButton1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this._adxCommandBarButton1.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
            this._adxCommandBarButton1.Tag = "adxSendEncryptedButton001";
            this._adxCommandBarButton1.Temporary = true;
            this._adxCommandBarButton1.UpdateCounter = 15;
            this._adxCommandBarButton1.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.OnButtonClick);
            // 
            // _imageList2
            // 
            this._imageList2.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_imageList2.ImageStream")));
            this._imageList2.TransparentColor = System.Drawing.Color.Transparent;
            this._imageList2.Images.SetKeyName(0, "send_button-16.bmp");
            // 
            // adxOutlookEvents
            // 
            this.adxOutlookEvents.InspectorAddCommandBars += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.OnInspAddCommandBars);
            // 
            // adxOlInspectorCommandBar2
            // 
            this.adxOlInspectorCommandBar2.CommandBarName = "SendEncrypted";
            this.adxOlInspectorCommandBar2.CommandBarTag = "47309b1d-82cd-4ebd-b715-74b46555042b";
            this.adxOlInspectorCommandBar2.Controls.Add(this.adxCommandBarButton2);
            this.adxOlInspectorCommandBar2.Temporary = true;
            this.adxOlInspectorCommandBar2.UpdateCounter = 5;
            // 
            // adxCommandBarButton2
            // 
            this.adxCommandBarButton2.Caption = "Send Encrypted";
            this.adxCommandBarButton2.ControlTag = "cf602aea-dba9-40bf-b539-30cacd60c3be";
            this.adxCommandBarButton2.Image = 0;
            this.adxCommandBarButton2.ImageList = this._imageList2;
            this.adxCommandBarButton2.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxCommandBarButton2.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
            this.adxCommandBarButton2.Temporary = true;
            this.adxCommandBarButton2.UpdateCounter = 14;
            this.adxCommandBarButton2.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.OnWordMailButtonClick);
            // 
            // adxCommandBarButton1
            // 
            this.adxCommandBarButton1.AfterID = 2617;
            this.adxCommandBarButton1.Caption = "Send Encrypted";
            this.adxCommandBarButton1.ControlTag = "9006788f-e2fc-41b9-9c61-b9591985589e";
            this.adxCommandBarButton1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxCommandBarButton1.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
            this.adxCommandBarButton1.Temporary = true;
            this.adxCommandBarButton1.UpdateCounter = 14;
            // 
            // adxWordEvents
            // 
            this.adxWordEvents.WindowActivate += new AddinExpress.MSO.ADXHostWindow_EventHandler(this.adxWordEvents_WindowActivate);
            // 
            // AddinModule
            // 
            this.AddinName = "SendEncrypted";
            this.RegisterForAllUsers = true;
            this.SupportedApps = ((AddinExpress.MSO.ADXOfficeHostApp)((AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook | AddinExpress.MSO.ADXOfficeHostApp.ohaWord)));
            this.AddinInitialize += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModuleAddinInitialize);

        }

		/// <summary>
		/// Creates the component container lazily when the designer code has not, so callers never
		/// receive null.
		/// </summary>
		public override System.ComponentModel.IContainer GetContainer()
		{
			// Required by Add-in Express - do not modify
			// the method's body within this region
			if(components == null) 
			{
				components = new System.ComponentModel.Container();
			}
			return components;

		}
        
        /// <summary>
        /// Called by COM registration tools to register the add-in with the Office hosts through
        /// the framework; AddinUnregister below reverses it.
        /// </summary>
        [System.Runtime.InteropServices.ComRegisterFunction]
        public static void AddinRegister(Type t)
        {
            ADXRegister(t);
        }

        [System.Runtime.InteropServices.ComUnregisterFunction]
        public static void AddinUnregister(Type t)
        {
            ADXUnregister(t);
        }

        public override void UninstallControls()
        {
            base.UninstallControls();
        }
		#endregion

        
        /// <summary>
        /// Turns the assembly's file URI into a local folder path; UnescapeDataString turns escapes
        /// such as %20 back into spaces, so a folder like Add%20ins comes back as Add ins.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Null when the framework's current module is not of this type.
        /// </summary>
        public static AddinModule CurrentInstance
		{
			get
			{
				return AddinExpress.MSO.ADXAddinModule.CurrentInstance as AddinModule;
			}
		}

		/// <summary>
		/// Outside Outlook, the active Word document must be a mail envelope whose item is a mail
		/// item; otherwise this getter throws.
		/// </summary>
		public Microsoft.Office.Interop.Outlook._Application OutlookApp
		{
			// In Word (WordMail) the document being edited is the mail, and its item knows Outlook.
			get { return (this.HostApplication as Microsoft.Office.Interop.Outlook._Application) ?? ((Microsoft.Office.Interop.Outlook._MailItem)WordApp.ActiveDocument.MailEnvelope.Item).Application; }
		}

        /// <summary>
        /// Handles the ribbon button. control.Context is cast directly to an inspector, so a
        /// context of any other type throws and ends in the error box. The confirmation result
        /// starts at 6 (IDYES), so when no window handle is found the mail is sent without asking.
        /// Only a Yes writes the header and sends; No leaves the draft open.
        /// </summary>
        private void OnRibbonButtonClick(object sender, IRibbonControl control, bool pressed)
        {
            Microsoft.Office.Interop.Outlook._Inspector ActiveInspector = null;
            Microsoft.Office.Interop.Outlook._MailItem Mail = null;
            
            try
            {
                ActiveInspector = (Microsoft.Office.Interop.Outlook._Inspector)control.Context;
                
                if (ActiveInspector != null)
                {
                    Mail = (Microsoft.Office.Interop.Outlook._MailItem)ActiveInspector.CurrentItem;

                    if (Mail != null)
                    {
                        IntPtr hWnd = System.IntPtr.Zero;
                        //Get handle to inspector window
                        IOLEWindow iOLEWindow = ActiveInspector as IOLEWindow;
                        if (iOLEWindow != null)
                        {
                            // The inspector's window handle becomes the owner of the confirmation
                            // box.
                            iOLEWindow.GetWindow(out hWnd);
                        }

                        //check from the user
                        int n = 6;
                        if (hWnd != System.IntPtr.Zero)
                        {
                            // Shows the box with a don't-show-again check box, keyed by the
                            // registry value name "SendEncrypted.dll"; once the user ticks it,
                            // later calls return the default 6 without showing anything, so the
                            // send goes ahead.
                            n = Win32Util.Win32Function.SHMessageBoxCheck(
                               hWnd,
                               "Only recipients outside of your organization will receive this message encrypted. Do you still want to proceed?",
                               "Send Encrypted",
                               Win32Util.Win32Function.MessageBoxCheckFlags.MB_YESNO,
                               6,                //give the default value is IDYES
                               "SendEncrypted.dll");
                        }

                        if (n == 6)
                        {
                            LogThis.Log.LogThis("Setting x-header", LogThis.eloglevel.info);
                            // Header first, then Send: SetHeader throws when the property cannot
                            // be saved, which skips Send and leads to the catch below.
                            SetHeader(Mail.MAPIOBJECT, XHeaderString, "Yes");
                            Mail.Send();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogThis.Log.LogThis("Exception: Ribbon button", LogThis.eloglevel.error);
                LogThis.Log.LogThis(ex.ToString(), LogThis.eloglevel.error);
                StackTrace stackTrace = new StackTrace(ex);
                LogThis.Log.LogThis(stackTrace.ToString(), LogThis.eloglevel.error);
                MessageBox.Show(SendErrorText, "Send Encrypted Error", MessageBoxButtons.OK);
            }
            finally
            {
                // Both wrappers are released even after an exception, so the add-in keeps no
                // reference to the item or the inspector once the click is done.
                if (Mail != null)
                {
                    Marshal.ReleaseComObject(Mail);
                }
                if (ActiveInspector != null)
                {
                    Marshal.ReleaseComObject(ActiveInspector);
                }
            }            
        }

        /// <summary>
        /// Command-bar button on the Outlook inspector; it shares its send routine with the
        /// WordMail route.
        /// </summary>
        private void OnButtonClick(object sender)
        {
            SendMessageEncrypted();
        }

        /// <summary>
        /// Shared send routine for the Outlook command-bar button and the Word message route.
        /// Unlike the ribbon handler, it asks Outlook for the active inspector instead of receiving
        /// one and uses as-casts, so a missing inspector or a non-mail item does nothing.
        /// </summary>
        private void SendMessageEncrypted()
        {
            Inspector ActiveInspector = null;
            MailItem Mail = null;
            object inspectorObj = null;

            try
            {
                LogThis.Log.LogThis("Getting Inspector Window", LogThis.eloglevel.info);
                inspectorObj = OutlookApp.ActiveInspector();
                ActiveInspector = inspectorObj as Inspector;

                if (ActiveInspector != null)
                {
                    Mail = ActiveInspector.CurrentItem as MailItem;

                    IntPtr hWnd = System.IntPtr.Zero;

                    if (Mail != null)
                    {
                        // HTML and plain-text inspectors give their handle through IOLEWindow; any
                        // other editor type falls through to the caption search.
                        if (ActiveInspector.EditorType == OlEditorType.olEditorHTML | ActiveInspector.EditorType == OlEditorType.olEditorText)
                        {
                            //Get handle to inspector window
                            IOLEWindow iOLEWindow = ActiveInspector as IOLEWindow;

                            if (iOLEWindow != null)
                            {
                                iOLEWindow.GetWindow(out hWnd);
                            }
                        }
                        else
                        {
                            //find the inspector window by its caption
                            hWnd = Win32Util.Win32Function.FindWindowByCaption(System.IntPtr.Zero, ActiveInspector.Caption);
                        }

                        //check from the user
                        int n = 6;
                        if (hWnd != System.IntPtr.Zero)
                        {
                            n = Win32Util.Win32Function.SHMessageBoxCheck(
                               hWnd,
                               "Only recipients outside of your organization will receive this message encrypted. Do you still want to proceed?",
                               "Send Encrypted",
                               Win32Util.Win32Function.MessageBoxCheckFlags.MB_YESNO,
                               6,                //give the default value is IDYES
                               "SendEncrypted.dll");
                        }
                        
                        if (n == 6)
                        {
                            LogThis.Log.LogThis("Setting x-header", LogThis.eloglevel.info);
                            SetHeader(Mail.MAPIOBJECT, XHeaderString, "Yes");
                            Mail.Send();
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException cex)
            {
                // Distribution-list errors carry a message the user can act on, so that text is
                // shown as is. Other COM errors get the general message.
                if (cex.Message.Contains("distribution list"))
                {
                    MessageBox.Show(cex.Message, "Send Encrypted Error", MessageBoxButtons.OK);
                }
                else
                {
                    MessageBox.Show(SendErrorText, "Send Encrypted Error", MessageBoxButtons.OK);
                }
                // Logged after the modal box closes, so the log entry follows the user's
                // acknowledgement.
                LogThis.Log.LogThis(cex, LogThis.eloglevel.error);
            }
            catch (System.Exception ex)
            {
                LogThis.Log.LogThis("Exception: Toolbar button", LogThis.eloglevel.error);
                LogThis.Log.LogThis(ex, LogThis.eloglevel.error);
                MessageBox.Show(SendErrorText, "Send Encrypted Error", MessageBoxButtons.OK);
            }
            finally
            {
                // inspectorObj and ActiveInspector are the same runtime callable wrapper seen
                // through two references, so it is released once; inspectorObj only when it is
                // not an Inspector.
                if (inspectorObj != null && ActiveInspector == null)
                {
                    Marshal.ReleaseComObject(inspectorObj);
                }
                if (Mail != null)
                {
                    Marshal.ReleaseComObject(Mail);
                }
                if (ActiveInspector != null)
                {
                    Marshal.ReleaseComObject(ActiveInspector);
                }
            }
        }

		/// <summary>
		/// Stamps a string property on the MAPI object behind an Outlook item. If the object does
		/// not expose IMAPIProp, or any MAPI step fails, an exception is raised, so the item is not
		/// sent without the header.
		/// </summary>
		private void SetHeader(object itemObj, string headerName, string headerValue)
		{
			IMAPIProp iMAPIProp = null;
			IntPtr lpNameId = System.IntPtr.Zero;
			IntPtr lpGuid  = System.IntPtr.Zero;
			IntPtr lpName = System.IntPtr.Zero;
			IntPtr lppPropTags = System.IntPtr.Zero;
			IntPtr lpPropArray = System.IntPtr.Zero;
			IntPtr lpValue = System.IntPtr.Zero;
			IntPtr lpProblems = System.IntPtr.Zero;
			// prop and pMN are structures that StructureToPtr copies into unmanaged memory; the
			// pointers above track every block so that the finally can free each one.
			SPropValue prop = new SPropValue();
			MAPINAMEID pMN = new MAPINAMEID();
			// Becomes true only after SaveChanges succeeds; every other outcome, including an item
			// that does not expose IMAPIProp, ends in the exception at the bottom.
			bool saved = false;

			iMAPIProp = itemObj as IMAPIProp;
			if (iMAPIProp != null)
			{
				try
				{
					// Builds one MAPINAMEID in unmanaged memory from a pointer to the property-set
					// GUID, the string kind, and a pointer to the header name as a UTF-16 string.
					// The GUID and the name must stay allocated until GetIDsFromNames returns,
					// which is why they are freed only in the finally.
					System.Guid propSetGuid = new System.Guid(PS_INTERNET_HEADERS);
					lpNameId = Marshal.AllocHGlobal(Marshal.SizeOf(pMN));
					lpGuid = Marshal.AllocHGlobal(Marshal.SizeOf(propSetGuid));                    
					Marshal.StructureToPtr(propSetGuid, lpGuid, false);
					pMN.lpguid = lpGuid;
					pMN.ulKind = MAPI.MNID_STRING;
					lpName = Marshal.StringToHGlobalUni(headerName);
					pMN.lpwstrName = lpName;
					Marshal.StructureToPtr(pMN, lpNameId, false);
                    
					// Asks MAPI for the tag of that single name; flag 0x02 is MAPI_CREATE, so the
					// named property is created on the item if it does not exist yet. A nonzero
					// HRESULT leaves saved false.
					if (iMAPIProp.GetIDsFromNames(1, ref lpNameId, 0x02, out lppPropTags) ==0)
					{
						// The returned SPropTagArray begins with a 32-bit count followed by 32-bit
						// tags, so the first tag sits at offset 4.
						int cValues = Marshal.ReadInt32(lppPropTags);
						if (cValues == 1)
						{
							uint propTag = (uint)Marshal.ReadInt32(new IntPtr(lppPropTags.ToInt64()+4));
							// Keeps the property id that MAPI assigned in the high 16 bits and
							// replaces the low 16 bits with the string8 type. Example: a returned
							// 0x80450000 keeps 0x8045 and gets MAPI.PT_STRING8 in its low word.
							propTag = (propTag & 0xFFFF0000) | MAPI.PT_STRING8;
                        
							lpPropArray = Marshal.AllocHGlobal(Marshal.SizeOf(prop));

							prop.ulPropTag = propTag;
							prop.dwAlignPad = 0;
							// An ANSI string matches the string8 type; the SPropValue holds its
							// address in its 64-bit Value field.
							lpValue = Marshal.StringToHGlobalAnsi(headerValue);
							prop.Value = lpValue.ToInt64(); 

							Marshal.StructureToPtr(prop, lpPropArray, false);
							// A problem array means the one property was not written.
							if (iMAPIProp.SetProps(1, lpPropArray, out lpProblems) == 0 && lpProblems == System.IntPtr.Zero)
							{
								// KEEP_OPEN_READWRITE commits the property while leaving the
								// object open for the Send that follows.
								saved = iMAPIProp.SaveChanges(MAPI.KEEP_OPEN_READWRITE) == 0;
							}
						}
					}
				}
				finally
				{
					// Blocks from AllocHGlobal and the StringTo calls are released with
					// FreeHGlobal, while the tag array and the problem array come from MAPI and go
					// back through MAPIFreeBuffer.
					if (lpValue != System.IntPtr.Zero)
					{
						Marshal.FreeHGlobal(lpValue);
					}
					if (lpPropArray != System.IntPtr.Zero)
					{
						Marshal.FreeHGlobal(lpPropArray);
					}
					if (lppPropTags != System.IntPtr.Zero)
					{
						MAPI.MAPIFreeBuffer(lppPropTags, _is64BitHost);
					}
					if (lpProblems != System.IntPtr.Zero)
					{
						MAPI.MAPIFreeBuffer(lpProblems, _is64BitHost);
					}
					if (lpGuid != System.IntPtr.Zero) 
					{
						Marshal.FreeHGlobal(lpGuid);
					}
					if (lpName != System.IntPtr.Zero)
					{
						Marshal.FreeHGlobal(lpName);
					}
					if (lpNameId != System.IntPtr.Zero)
					{
						Marshal.FreeHGlobal(lpNameId);
					}
				}
			}
			if (!saved)
			{
				throw new System.InvalidOperationException("The " + headerName + " header could not be set.");
			}
		}

		/// <summary>
		/// Runs once when the add-in loads in either host. Example: the log path becomes
		/// %APPDATA%\SendEncrypted\SendEncrypted.log, because ".config" in ConfigFile is replaced
		/// by ".log".
		/// </summary>
		private void AddinModuleAddinInitialize(object sender, EventArgs e)
		{
			// create the configfile path
			string strAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			_configPath = strAppData + @"\SendEncrypted\";

			//create directory if not exists
			if (!Directory.Exists(_configPath))
			{
				// CreateDirectory also creates any missing parent folders; the folder must exist
				// before the log file is written into it.
				Directory.CreateDirectory(_configPath);
			}
			
			//logs
			string logPath = _configPath + ConfigFile.Replace(".config", ".log");
            
			LogThis.Log.UseSensibleDefaults();
			LogThis.Log.LogPath = logPath;
			LogThis.Log.LogHeader(LogThis.Log.LogName + ": Initializing Send Encrypt Add-in", LogThis.elogheaderlevel.Level_1);
            LogThis.Log.LogThis("Outlook version: " + this.HostVersion, LogThis.eloglevel.info);
            System.Version execVersion = Assembly.GetExecutingAssembly().GetName().Version;
            LogThis.Log.LogThis("Send Encrypt version: " + execVersion.ToString(), LogThis.eloglevel.info);

			if (HostBitness == ADXHostBitness.ohb64bit)
			{
				_is64BitHost = true;
                LogThis.Log.LogThis("Outlook x64", LogThis.eloglevel.info);
			}

			if (this.HostType == ADXOfficeHostApp.ohaWord)
			{
				// Only a Word host listens for the custom message, since only the WordMail button
				// sends it.
				this.OnSendMessage += AddinModule_OnSendMessage;
			}

			// The resource DLL is loaded from this add-in's own folder; if it is missing, LoadFrom
			// throws and the captions and images below are not set.
			Assembly resourceLibAssembly = Assembly.LoadFrom(AssemblyDirectory + @"\ResourceLibrary.dll");
			resourceManager = new ResourceManager("ResourceLibrary.EncryptRes", resourceLibAssembly);
			_adxRibbonTab1.Caption = resourceManager.GetString("RibbonTabLabel");
			string buttonString = resourceManager.GetString("ButtonLabel");
			_adxCommandBarButton1.Caption = buttonString;
			_adxRibbonButton1.Caption = buttonString;
			_adxRibbonGroup1.Caption = resourceManager.GetString("RibbonGroupLabel");
			// GetObject returns null for a missing name, and the as-cast gives null for a
			// non-bitmap; in either case the designer image stays in place.
			Bitmap button16 = resourceManager.GetObject("send_button_16") as Bitmap;
			Bitmap button32 = resourceManager.GetObject("send_button_32") as Bitmap;
			// The 32-pixel bitmap goes to the ribbon list and the 16-pixel bitmap to the
			// command-bar list, each in place of image 0, which is the one the buttons use.
			if (button32 != null)
			{
				_imageList1.Images[0] = button32;
			}
			if (button16 != null)
			{
				_imageList2.Images[0] = button16;
			}            
		}
        
        /// <summary>
        /// Runs when an inspector's command bars are added, but does its work only in Outlook major
        /// version 11. It first removes leftover CommandBars and Controls subkeys under the
        /// add-in's registry key, logging and ignoring a failure for each one separately. It then
        /// picks the button to show: unsent HTML or plain-text mail gets the button on the Standard
        /// bar, unsent mail in any other editor gets the separate SendEncrypted bar, and sent mail
        /// gets neither. Non-mail items leave visibility unchanged.
        /// </summary>
        private void OnInspAddCommandBars(object sender, object inspector, string folderName)
		{
			//Clean Up Registry from the legacy issue
			if (this.HostMajorVersion == 11)
			{
				// Opened writable because DeleteSubKeyTree needs it; OpenSubKey returns null when
				// the key does not exist, which skips the cleanup.
				using (RegistryKey addinKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins\" + this.GetProgID(), true))
				{
					if (addinKey != null)
					{
						try
						{
							addinKey.DeleteSubKeyTree("CommandBars");
						}
						catch (System.Exception ex)
						{
                            LogThis.Log.LogThis("Exception: Deleting Registry commandbars", LogThis.eloglevel.error);
                            LogThis.Log.LogThis(ex, LogThis.eloglevel.error);
						}
						try
						{
							addinKey.DeleteSubKeyTree("Controls");
						}
						catch (System.Exception ex)
						{
                            LogThis.Log.LogThis("Exception: Deleting Registry controls", LogThis.eloglevel.error);
                            LogThis.Log.LogThis(ex, LogThis.eloglevel.error);
						}
					}
				}

				Inspector insp = inspector as Inspector;
				if (insp.CurrentItem is MailItem)
				{
					MailItem msg = (MailItem)insp.CurrentItem;
					if (msg.Sent == false)
					{
						if (insp.EditorType == OlEditorType.olEditorHTML | insp.EditorType == OlEditorType.olEditorText)
						{
							adxOlInspectorCommandBar2.Visible = false;
							_adxCommandBarButton1.Visible = true;
						}
						else
						{
							adxOlInspectorCommandBar2.Visible = true;
							_adxCommandBarButton1.Visible = false;
						}
					}
					else
					{
						adxOlInspectorCommandBar2.Visible = false;
						_adxCommandBarButton1.Visible = false;
					}
				}
			}
		}

        /// <summary>
        /// Fires on Word window activation; the test is a case-sensitive search for "Word" in the
        /// current process's main window title.
        /// </summary>
        private void adxWordEvents_WindowActivate(object sender, object hostObj, object window)
        {
            if (Process.GetCurrentProcess().MainWindowTitle.IndexOf("Word") > -1)
            {
                LogThis.Log.LogThis("Microsoft Word window activated.", LogThis.eloglevel.info);
                //Hide Outlook controls
                HideOutlookToolbar();
            }
        }
        /// <summary>
        /// Acts only when the host is Outlook and the main window title of the process contains
        /// "Word", which the code treats as Outlook composing with Word. It hides the whole
        /// SendEncrypted command bar and the Send Encrypted button on the Standard bar, and
        /// releases the toolbar and control objects it found in the finally.
        /// </summary>
        private void HideOutlookToolbar()
        {
            if (HostType == ADXOfficeHostApp.ohaOutlook)
            {
                if (Process.GetCurrentProcess().MainWindowTitle.IndexOf("Word") > -1) // Check if WordMail i.e, Outlook is using Word as editor.
                {
                    LogThis.Log.LogThis("Hide Outlook controls", LogThis.eloglevel.info);
                    object objToolbar = null;
                    object objControl = null;
                    try
                    {
                        LogThis.Log.LogThis("Find Wordmail commandbar", LogThis.eloglevel.info);
                        objToolbar = this.FindCommandBarObj(adxOlInspectorCommandBar2.CommandBarName);
                        if (objToolbar != null)
                        {
                            Office.CommandBar cmdbar = objToolbar as Office.CommandBar;
                            cmdbar.Visible = false;
                        }
                        Office.CommandBar commandBar = this.FindCommandBarObj(adxOlInspectorCommandBar1.CommandBarName) as Office.CommandBar;
                        if (commandBar != null)
                        {
                            LogThis.Log.LogThis("Found commandbar" + adxOlInspectorCommandBar1.CommandBarName, LogThis.eloglevel.info);
                            objControl = this.FindControlObj(commandBar, Office.MsoControlType.msoControlButton, _adxCommandBarButton1.Id);

                            if (objControl != null)
                            {
                                LogThis.Log.LogThis("Found Send Encrypted button", LogThis.eloglevel.info);
                                Office.CommandBarButton button = objControl as Office.CommandBarButton;
                                if (button != null)
                                {
                                    button.Visible = false;
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (objToolbar != null)
                        {
                            Marshal.ReleaseComObject(objToolbar);
                        }
                        if (objControl != null)
                        {
                            Marshal.ReleaseComObject(objControl);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Null when the host is Outlook.
        /// </summary>
        public Microsoft.Office.Interop.Word._Application WordApp
        {
            get { return (this.HostApplication as Microsoft.Office.Interop.Word._Application); }
        }
        /// <summary>
        /// Does not send inside the click handler; it hands SENDENCRYPTEDMESSAGE to the module's
        /// SendMessage, and the send runs in AddinModule_OnSendMessage.
        /// </summary>
        private void OnWordMailButtonClick(object sender)
        {
            LogThis.Log.LogThis("Send Wordmail message", LogThis.eloglevel.info);
            this.SendMessage(SENDENCRYPTEDMESSAGE, System.IntPtr.Zero, System.IntPtr.Zero);
        }

        /// <summary>
        /// Ignores any other message id and any host other than Word, then runs the same routine as
        /// the Outlook button.
        /// </summary>
        private void AddinModule_OnSendMessage(object sender, ADXSendMessageEventArgs e)
        {
            if (e.Message == SENDENCRYPTEDMESSAGE)
            {
                LogThis.Log.LogThis("Send Encrypted command received", LogThis.eloglevel.info);
                if (HostType == ADXOfficeHostApp.ohaWord)
                {
                    this.SendMessageEncrypted();
                }
            }
        }
    }
}
