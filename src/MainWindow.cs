/*
 * The app's main window: one embedded browser showing the service's web app for one user, or the
 * login page when signed out. It joins the browser to the request, popup, menu and focus handlers
 * and, once signed in, to the user's Syncer: the local resource server and the page's native
 * bridge. Closing the window cuts the bridge off and tells the ApplicationController.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Desktop.Properties;
using Desktop.WebViewHandlers;

namespace Desktop
{
    public class MainWindow : WebWindow
    {
        /// <summary>
        /// Null until SignIn gets one from ApplicationController for the user; the PDF preview and
        /// download windows use it or its User.
        /// </summary>
        public Syncer Syncer { get; private set; }
        public bool FocusEditableContent { get; set; }
        // Whether the window goes back to maximized when it is restored from minimized.
        public bool RestoreToMaximized { get; private set; }

        readonly ChromiumWebBrowser _webView;
        readonly RequestHandler _requestHandler;
        /// <summary>
        /// The one object bound to the page as nativeBridge, registered before any load. SignIn
        /// puts the user's bridge in its Instance and OnFormClosed clears it, so the binding stays
        /// fixed while the bridge behind it changes.
        /// </summary>
        readonly NativeBridgeWrapper _bridge = new NativeBridgeWrapper();
        /// <summary>
        /// Static, so the global cookie store is logged only at the first sign-in of any window in
        /// the process.
        /// </summary>
        static bool _cookiesLogged;

        public MainWindow(User user)
        {
            ApplicationController.Instance.MainWindowOpened(this);
            Text = GetDefaultWindowTitle();
            Icon = Resources.Icon;
            SetupIcon();
            Size = new Size(1024, 700);

            _webView = new ChromiumWebBrowser(null, null) { Dock = DockStyle.Fill };
            // OnLogin takes the User that RequestHandler hands back, or null when signing in
            // failed.
            _requestHandler = new RequestHandler(this) { LoginDelegate = OnLogin };
            _webView.RequestHandler = _requestHandler;
            _webView.LifeSpanHandler = new LifeSpanHandler(this)
            {
                OpenLinkDelegate = OpenLink,
                ShouldOpenPopupDelegate = WebDialogManager.Instance.ShouldOpenWebDialog,
                OpenPopupDelegate = WebDialogManager.Instance.OpenWebDialog,
            };
            _webView.MenuHandler = new MenuHandler(ShowContextMenu);
            _webView.RenderProcessMessageHandler = new RenderProcessMessageHandler(this);
            _webView.RegisterJsObject("nativeBridge", _bridge);
            Controls.Add(_webView);
            Load += (sender, e) => OnWindowLoad();

            if (user == null)
            {
                ShowLogin();
            }
            else
            {
                SignIn(user);
            }
        }

        /// <summary>
        /// Runs when there is no user at start, after OnLogin gets null, or when no Syncer is
        /// found; SignIn turns the whitelist back on.
        /// </summary>
        void ShowLogin()
        {
            // RequestHandler turns the web app's address into the desktop login page.
            _requestHandler.EnforceBrowseWhitelist = false;
            _webView.Load(Host.WebBaseUrl);
        }

        void OnLogin(User user)
        {
            if (user == null)
            {
                MessageBox.Show(this, Localization._("Signing in failed. Please try again."), Localization._("Sign In Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                ShowLogin();
                return;
            }
            SignIn(user);
        }

        /// <summary>
        /// The resource handler factory and the bridge are set before ReactAppUrl loads, so the
        /// page's first requests and bridge calls already reach this user's Syncer.
        /// </summary>
        void SignIn(User user)
        {
            Syncer = ApplicationController.Instance.GetSyncer(user);
            // When there is no Syncer for the user, the window goes back to the login page without
            // the message that OnLogin shows.
            if (Syncer == null)
            {
                ShowLogin();
                return;
            }
            _webView.ResourceHandlerFactory = new ResourceHandlerFactory(Syncer, Settings.Default.UseEmbeddedEditor);
            var bridge = Syncer.CreateNativeBridge(Handle);
            bridge.OpenLinkDelegate = OpenLink;
            // BeginInvoke creates the window on this form's UI thread, since the bridge may call
            // its delegates from another thread; OpenLink, DownloadFileUri and ShowContextMenu do
            // the same.
            bridge.PreviewPdfDelegate = (url, fileName) => BeginInvoke(new MethodInvoker(() => new PdfPreviewWindow(Syncer, url, fileName).Show()));
            _bridge.Instance = bridge;
            if (!_cookiesLogged)
            {
                _cookiesLogged = true;
                Cef.GetGlobalCookieManager().VisitAllCookies(new LogCookieVisitor());
            }
            _requestHandler.EnforceBrowseWhitelist = true;
            _webView.Load(Host.ReactAppUrl);
        }

        public void LoadUrl(string url)
        {
            _webView.Load(url);
        }

        // Runs a message from the native bridge in the page.
        public void ToJsMessage(string messageBase64)
        {
            // Base64 uses only letters, digits, +, / and =, so the message fits in the
            // single-quoted literal with no escaping.
            _webView.ExecuteScriptAsync(string.Format("window.nativeBridgeReceive('{0}');", messageBase64));
        }

        public void OpenLink(string url)
        {
            BeginInvoke(new MethodInvoker(() => IoUtils.OpenLink(this, url)));
        }

        public void DownloadFileUri(string url)
        {
            BeginInvoke(new MethodInvoker(() =>
                new DownloadWindow(Syncer.User, DeviceVersion.Instance().GetDeviceVersion(), url, null).Show(this)));
        }

        void ShowContextMenu(IContextMenuParams parameters)
        {
            var text = parameters.SelectionText;
            // With no selected text, no menu is shown at all, not even an empty one.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            var location = new Point(parameters.XCoord, parameters.YCoord);
            BeginInvoke(new MethodInvoker(() =>
            {
                var menu = new ContextMenu();
                menu.MenuItems.Add(Localization._("Copy"), (sender, e) => Clipboard.SetText(text));
                menu.Show(_webView, location);
            }));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimizing leaves RestoreToMaximized as it was: maximized, then minimized, still
            // gives true, so a restore can return to maximized.
            if (WindowState != FormWindowState.Minimized)
            {
                RestoreToMaximized = WindowState == FormWindowState.Maximized;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The bridge is cut off before the form finishes closing, so a late call from the page
            // no longer reaches the user's bridge; the controller is told last.
            _bridge.Instance = null;
            base.OnFormClosed(e);
            ApplicationController.Instance.MainWindowClosed(this);
        }
    }
}
