/*
 * Drives the add-in end to end by calling OfficeHost.Program.Main with arguments naming the host,
 * its version, the mail editor and the button to click. The tests then check the console output,
 * the log file and registry keys. Host redirects the console around each run and closes any
 * message box with a timer, recording its caption in _shown. Send registers the add-in and deletes
 * the log first, so each run starts from a known state. Parallel runs are turned off for the
 * assembly because all tests share the console, the log and these registry keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>The add-in's jobs, driven through the Office host stand-in as Office drives it.</summary>
public class OfficeHostTests
{
    private const string Prompt = "Do you still want to proceed?";
    private const string Header = "X-TORTELIO-Encrypt: Yes";
    /// <summary>
    /// The Word add-in key is this path with "Outlook" replaced by "Word".
    /// </summary>
    private const string AddinKey = @"Software\Microsoft\Office\Outlook\Addins\SendEncrypted.AddinModule";
    private static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SendEncrypted", "SendEncrypted.log");

    /// <summary>The caption of the message box that the last run showed (and a timer closed).</summary>
    private static string _shown;

    /// <summary>Runs the host with the answer typed at its prompt; returns what it printed.</summary>
    private static string Host(string answer, params string[] args)
    {
        // Kept so output goes back to the real console in the finally block, even when Main
        // throws.
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        // One line of input answers the host's prompt; an empty answer gives a blank line.
        Console.SetIn(new StringReader(answer + "\n"));
        _shown = null;
        // A Windows Forms timer ticks only while a message loop runs, such as the modal loop of a
        // message box. Every 200 ms it closes whatever forms are open.
        Timer timer = new Timer { Interval = 200 };
        // ToList copies the open forms first, because closing a form changes Application.OpenForms
        // during the loop.
        timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(form => { _shown = form.Text; form.Close(); });
        timer.Start();
        try
        {
            OfficeHost.Program.Main(args);
        }
        finally
        {
            // Disposing stops the timer, so it cannot close forms during a later run.
            timer.Dispose();
            Console.SetOut(console);
        }
        return output.ToString();
    }

    private static string Send(string answer, string host, string version, string editor, string button, string to = "a@example.com", string sent = "")
    {
        // Registering first undoes any earlier unregister run. Deleting the log leaves only this
        // run's lines in it.
        Host("", "register");
        File.Delete(LogFile);
        // Arguments in order: host, version, editor, button, recipient, subject, body and the sent
        // flag, which is passed as an empty argument when not set.
        return Host(answer, host, version, editor, button, to, "Quarterly figures", "Numbers attached", sent);
    }

    [Fact]
    public void RegisterWritesTheKeysAndUnregisterRemovesThem()
    {
        Host("", "register");
        foreach (string host in new[] { "Outlook", "Word" })
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AddinKey.Replace("Outlook", host)))
            {
                Assert.Equal(3, key.GetValue("LoadBehavior"));
                Assert.Equal("SendEncrypted", key.GetValue("FriendlyName"));
            }
        }

        Host("", "unregister");

        Assert.Null(Registry.LocalMachine.OpenSubKey(AddinKey));
        Assert.Null(Registry.LocalMachine.OpenSubKey(AddinKey.Replace("Outlook", "Word")));
        // Once unregistered, even a confirmed ribbon click sends nothing, because the module is
        // not loaded.
        string output = Host("y", "outlook", "12.0", "html", "ribbon", "a@example.com", "Quarterly figures");
        Assert.Contains("SendEncrypted.AddinModule is not registered for Outlook: not loaded", output);
        Assert.Contains("0 message(s) sent", output);
    }

    [Fact]
    public void LoadTakesTheCaptionsFromResourceLibraryAndWritesTheLog()
    {
        // Button "none" clicks nothing, so only loading runs.
        string output = Send("", "outlook", "12.0", "html", "none");

        Assert.Contains("Ribbon tab TabNewMailMessage \"Message\"", output);
        Assert.Contains("group \"ZenleRen\": button \"Send Encrypted\"", output);
        string log = File.ReadAllText(LogFile);
        Assert.Contains("SendEncrypted: Initializing Send Encrypt Add-in", log);
        Assert.Contains("Outlook version: 12.0", log);
        // The log names x64 exactly when the test process is 64-bit.
        Assert.Equal(Environment.Is64BitProcess, log.Contains("Outlook x64"));
    }

    [Theory]
    [InlineData("y", true)]
    [InlineData("n", false)]
    public void RibbonSendEncryptedSendsWithTheHeaderOnlyWhenConfirmed(string answer, bool sent)
    {
        string output = Send(answer, "outlook", "12.0", "html", "ribbon");

        Assert.Contains(Prompt, output);
        // The header line appears in the sent text only when the answer is "y".
        Assert.Equal(sent, output.Contains("Sent message\nTo: a@example.com\nSubject: Quarterly figures\n" + Header + "\n"));
        Assert.Equal(sent, !output.Contains("0 message(s) sent"));
    }

    [Fact]
    public void ToolbarSendEncryptedSendsWithTheHeader()
    {
        string output = Send("y", "outlook", "11.0", "html", "Standard");

        Assert.Contains(Prompt, output);
        Assert.Contains(Header, output);
        Assert.DoesNotContain("[error] Setting x-header", File.ReadAllText(LogFile));
    }

    [Theory]
    [InlineData("html", "", "Command bar Standard: button \"Send Encrypted\"\n", "Command bar SendEncrypted (hidden)")]
    [InlineData("word", "", "Command bar Standard: button \"Send Encrypted\" (hidden)\n", "Command bar SendEncrypted: button")]
    [InlineData("html", "--sent", "Command bar Standard: button \"Send Encrypted\" (hidden)\n", "Command bar SendEncrypted (hidden)")]
    public void Outlook2003ShowsTheToolbarThatFitsTheMail(string editor, string sent, string standard, string sendEncrypted)
    {
        // Version 11.0 uses command bars and no ribbon. The HTML editor shows the Standard button,
        // the Word editor shows the SendEncrypted bar, and an already sent mail hides both.
        string output = Send("", "outlook", "11.0", editor, "none", sent: sent);

        Assert.Contains(standard, output);
        Assert.Contains(sendEncrypted, output);
        Assert.DoesNotContain("Ribbon", output);
    }

    [Theory]
    [InlineData("CommandBars", "Controls")]
    [InlineData("Controls")]
    public void Outlook2003DeletesTheLegacyToolbarKeys(params string[] subKeys)
    {
        foreach (string subKey in subKeys)
        {
            Registry.CurrentUser.CreateSubKey(AddinKey + "\\" + subKey).Close();
        }

        Send("", "outlook", "11.0", "html", "none");

        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AddinKey))
        {
            Assert.Empty(key.GetSubKeyNames());
        }
        // If only Controls exists, deleting the missing CommandBars key logs an exception.
        // Controls is still removed, as Assert.Empty shows.
        Assert.Equal(subKeys.Length == 1, File.ReadAllText(LogFile).Contains("Exception: Deleting Registry commandbars"));
    }

    [Theory]
    [InlineData("Sales Team", "The distribution list Sales Team could not be expanded.")]
    [InlineData("", "Outlook does not recognize one or more names.")]
    public void ToolbarSendErrorsAreShownAndLoggedAndNothingIsSent(string to, string logged)
    {
        // "Sales Team" fails as an unexpandable distribution list and an empty recipient as an
        // unrecognized name. Both show the error caption.
        string output = Send("y", "outlook", "11.0", "html", "Standard", to);

        Assert.Equal("Send Encrypted Error", _shown);
        Assert.Contains(logged, File.ReadAllText(LogFile));
        Assert.Contains("0 message(s) sent", output);
    }

    [Fact]
    public void WordMailSendEncryptedSendsAfterTheClickHandlerReturns()
    {
        string output = Send("y", "word", "11.0", "word", "SendEncrypted");

        Assert.Contains(Header, output);
        Assert.Null(_shown);
        // The prompt comes after the message loop starts, so the send runs after the click handler
        // has returned. A null _shown means no error box was shown.
        Assert.True(output.IndexOf("Running the message loop") < output.IndexOf(Prompt));
    }

    [Fact]
    public void WordMailSendEncryptedSendsNothingWhenTheHeaderCannotBeSet()
    {
        // With --sent the header cannot be set, so an error box is shown and nothing is sent.
        string output = Send("y", "word", "11.0", "word", "SendEncrypted", sent: "--sent");

        Assert.Equal("Send Encrypted Error", _shown);
        Assert.Contains("0 message(s) sent", output);
    }
}
