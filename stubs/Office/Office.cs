// Stand-in for the Office primary interop assemblies (Outlook, Word and Office core), which
// can't be had here: the interfaces and enums that SendEncrypted uses, with only the members
// that it calls. The Office host stand-in (stubs/OfficeHost) implements them.
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlEditorType { olEditorText = 1, olEditorHTML = 2, olEditorRTF = 3, olEditorWord = 4 }

    public interface _Application
    {
        Inspector ActiveInspector();
    }

    public interface Application : _Application { }

    public interface _Inspector
    {
        object CurrentItem { get; }
        OlEditorType EditorType { get; }
        string Caption { get; }
    }

    public interface Inspector : _Inspector { }

    public interface _MailItem
    {
        Application Application { get; }
        object MAPIOBJECT { get; }
        bool Sent { get; }
        void Send();
    }

    public interface MailItem : _MailItem { }
}

namespace Microsoft.Office.Interop.Word
{
    public interface _Application
    {
        Document ActiveDocument { get; }
    }

    public interface Document
    {
        Microsoft.Office.Core.MsoEnvelope MailEnvelope { get; }
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoControlType { msoControlButton = 1 }

    public interface CommandBar
    {
        bool Visible { get; set; }
    }

    public interface CommandBarButton
    {
        bool Visible { get; set; }
    }

    public interface MsoEnvelope
    {
        object Item { get; }
    }
}
