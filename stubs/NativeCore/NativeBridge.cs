/*
 * Stand-in for the native sync core's bridge to the page (see ApplicationBridge.cs). Of the
 * page's messages it knows two, opening a link and previewing a PDF, whose pblite payload is a
 * JSON array of the fields; the others are only logged.
 */
using System.Web.Script.Serialization;

namespace Desktop
{
    public class NativeBridge
    {
        const int OpenLinkCode = 1;
        const int PreviewPdfCode = 2;

        public delegate void OpenLink(string url);
        public delegate void PreviewPdf(string url, string fileName);

        public OpenLink OpenLinkDelegate;
        public PreviewPdf PreviewPdfDelegate;

        public static string FromJsOpName(int code)
        {
            switch (code)
            {
                case OpenLinkCode:
                    return "OPEN_LINK";
                case PreviewPdfCode:
                    return "PREVIEW_PDF";
                default:
                    return "UNKNOWN_" + code;
            }
        }

        public void jsInitialized()
        {
            ApplicationBridge.Log(1, "NativeBridge", 0, "jsInitialized", "Page initialized");
        }

        public void handleMessagePbLiteWithCode(string pblite, int code)
        {
            ApplicationBridge.Log(1, "NativeBridge", 0, "handleMessagePbLiteWithCode", FromJsOpName(code));
            if (code != OpenLinkCode && code != PreviewPdfCode)
            {
                return;
            }
            var fields = new JavaScriptSerializer().Deserialize<object[]>(pblite);
            if (code == OpenLinkCode)
            {
                OpenLinkDelegate?.Invoke((string)fields[0]);
            }
            else
            {
                PreviewPdfDelegate?.Invoke((string)fields[0], fields.Length > 1 ? (string)fields[1] : null);
            }
        }
    }
}
