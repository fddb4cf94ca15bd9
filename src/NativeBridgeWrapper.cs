/*
 * Forwards JavaScript bridge calls to Instance. Once Instance is cleared, calls are logged and
 * dropped instead of reaching the destroyed bridge. Only the operation name is logged, never the
 * pblite payload.
 */
namespace Desktop
{
    class NativeBridgeWrapper
    {
        internal NativeBridge Instance { get; set; }

        public void jsInitialized()
        {
            if (Instance == null)
            {
                Logging.Info("Dropping jsInitialized(), bridge is destroyed.");
                return;
            }
            Instance.jsInitialized();
        }

        public void handleMessagePbLiteWithCode(string pblite, int code)
        {
            if (Instance == null)
            {
                Logging.Info(string.Format("Dropping handleMessagePbLiteWithCode({0}), bridge is destroyed.",
                                           NativeBridge.FromJsOpName(code)));
                return;
            }
            Instance.handleMessagePbLiteWithCode(pblite, code);
        }
    }
}
