/*
 * Shared base for the app's browser windows, plus the CefSharp handlers they plug in. WebWindow
 * offers helpers for moving work onto the UI thread, a loading spinner, dev-build title and icon,
 * a first-paint resize, off-screen recovery and the Control-key shortcuts that CEF keeps from the
 * form. The handler classes turn browser events into calls on a MainWindow or on delegates.
 * Context menus go to a callback and popups are opened, redirected or blocked. Focus on editable
 * content is reported back, and a cookie visitor deletes every cookie it is given.
 */
using CefSharp;
using CefSharp.WinForms;
using Desktop.Properties;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Web;

namespace Desktop
{
    public class WebWindow : CustomForm
    {
        protected override ContextMenu CreateMenu(Menus menu)
        {
            // Do not allow the entire Menu object
            // to be overridden, we want to ignore
            // the WM_CONTEXTMENU and because that
            // also guarantees that .NET does not create
            // a new default context menu
            return new ContextMenu();
        }

        protected void CloseWindowCommandHandler()
        {
            // Invoke runs Close on the form's own thread and blocks the caller until it has run.
            Invoke(new MethodInvoker(Close));
        }

        /// <summary>
        /// Keyed by Keys.Control combined with the key code, which is the form InvokeKeyHandler
        /// looks up.
        /// </summary>
        protected readonly Dictionary<Keys, KeyboardShortcutHandler> _keyboardShortcuts = new Dictionary<Keys, KeyboardShortcutHandler>();

        protected void InvokeAsyncIfActive(Action action)
        {
            // Disposal is checked when the queued action runs, not when it is queued. A window
            // closed in between drops the action instead of touching a disposed form.
            ApplicationController.Instance.Dispatcher.InvokeAsync(delegate
            {
                if (Disposing || IsDisposed)
                {
                    Logging.Info("Dropping action, window is being disposed.");
                    return;
                }
                action();
            });
        }

        protected string GetDefaultWindowTitle()
        {
            if (Build.IsDevBuild())
            {
                return "Jaltetra - Dev";
            }

            return "Jaltetra";
        }

        protected void SetupLoading(ElementHost loading)
        {
            // White background behind a 64 by 64 active ProgressRing, shown as WPF content through
            // the ElementHost.
            loading.BackColor = Color.FromArgb(0xFF, 0xFF, 0xFF);
            var panel = new System.Windows.Controls.DockPanel();
            var spinner = new ProgressRing();
            spinner.Width = 64;
            spinner.Height = 64;
            spinner.IsActive = true;

            panel.Children.Add(spinner);
            loading.Child = panel;
        }

        protected void SetupIcon()
        {
            // Only dev builds change the icon; other builds keep the form's own icon.
            if (Build.IsDevBuild())
            {
                Icon = Resources.DevIcon;
            }
        }

        protected delegate void KeyboardShortcutHandler();

        protected void OnWebViewInitialized(ChromiumWebBrowser browser)
        {
            // It seems that CEF does not sync scrollbars between
            // its Widget and its View which results in a corrupted
            // paint the first time you scroll as the window
            // uses the Widget size instead of the View size.
            // Resizing this window forces it to update
            // the Widget size; alternate solutions include
            // Invalidate(), Update(), etc.
            var originalWidth = browser.Width;
            // Subtract one in case the resize happens too quickly and is
            // ignored by the OS to avoid no change in resize and thus
            // causing the fix to not work.
            browser.Width = originalWidth - 1;
            browser.Width = originalWidth;
        }
        
        protected void OnWindowLoad()
        {
            // This works around a bug where the window won't resize to
            // the position it was in the last session with this monitor
            if (Scaling.IsOffscreen(this))
            {
                CenterToScreen();
                // Make sure we didn't move it off the primary
                // monitor
                if (Scaling.IsOffscreen(this))
                {
                    // Last fallback: place the window at the origin and size it to that screen's
                    // working area.
                    Location = new Point(0, 0);
                    var workingArea = Screen.GetWorkingArea(Location);
                    Size = new Size(workingArea.Width, workingArea.Height);
                }
            }
        }

        protected bool InvokeKeyHandler(CefEventFlags modifiers, int windowsKeyCode)
        {
            // Ignore this input if we've received another one another attemtped 
            // to handle a keyboard shortcut in the last 500ms. We've seen an issue
            // where calling a client route change triggers a refresh (bug ELEM-8201). 
            // Ignoring duplicate keyboard shortcuts works around this issue.
            if (DateTime.Now.Subtract(_lastKeyboardShortcut).TotalMilliseconds < 500)
            {
                return false;
            }
            
            // CEF does not forward some Control key presses to the parent
            // window, so look them up in the registered keyboard shortcuts
            // and run the associated handler.
            if (modifiers == CefEventFlags.ControlDown)
            {
                if (_keyboardShortcuts.TryGetValue(Keys.Control | (Keys)windowsKeyCode, out KeyboardShortcutHandler commandHandler))
                {
                    _lastKeyboardShortcut = DateTime.Now;
                    // BeginInvoke queues the handler on the form's thread. This CEF callback can
                    // then return true, marking the key as handled, without waiting for the
                    // handler.
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        commandHandler();
                    }));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static, so one window's shortcut also suppresses shortcuts in every other WebWindow for
        /// 500 ms. Because it starts at DateTime.Now, shortcuts in the first 500 ms after the class
        /// is first used are also ignored.
        /// </summary>
        protected static DateTime _lastKeyboardShortcut = DateTime.Now;
    }
    
    class MenuHandler : IContextMenuHandler
    {
        public MenuHandler(Action<IContextMenuParams> callback)
        {
            _callback = callback;
        }

        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Only hands the menu parameters to the callback and leaves the menu model unchanged.
            _callback(parameters);
        }

        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {

        }

        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // Returning true tells CEF the menu is handled here, so CEF does not show its own
            // menu.
            return true;
        }

        private readonly Action<IContextMenuParams> _callback;
    }

    class LifeSpanHandler : ILifeSpanHandler
    {
        private readonly MainWindow _windowParent;

        public LifeSpanHandler(MainWindow mainWindow)
        {
            _windowParent = mainWindow;
        }

        /// <summary>
        /// Set-only from outside; OnBeforePopup reads them.
        /// </summary>
        public NativeBridge.OpenLink OpenLinkDelegate { private get; set; }
        public ShouldOpenPopup ShouldOpenPopupDelegate { private get; set; }
        public OpenPopup OpenPopupDelegate { private get; set; }

        public delegate bool ShouldOpenPopup(string url);
        public delegate void OpenPopup(MainWindow mainWindow, IWebBrowser browserControl, string targetUrl, IWindowInfo windowInfo, out IWebBrowser newBrowser);

        public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // A popup opens through OpenPopupDelegate only when both popup delegates are set and
            // ShouldOpenPopupDelegate accepts the URL. Every other popup goes to OpenLinkDelegate
            // and is blocked.
            if(ShouldOpenPopupDelegate != null)
            {
                if (ShouldOpenPopupDelegate(targetUrl))
                {
                    if (OpenPopupDelegate != null)
                    {
                        OpenPopupDelegate(_windowParent, browserControl, targetUrl, windowInfo, out newBrowser);
                        // return false so the new popup will be shown on screen
                        return false;
                    }
                }
            }
            // returning true will result in a new popup being blocked and
            // we need to call Load() on the provided control if we want to open the URL ourselves
            OpenLinkDelegate(targetUrl);
            newBrowser = null;
            return true;
        }

        public void OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }

        // Always return false and let CefSharp handle closing the browser.
        public bool DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            return false;
        }

        public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
        }
    }

    class RenderProcessMessageHandler : IRenderProcessMessageHandler
    {
        private MainWindow _windowParent;

        public RenderProcessMessageHandler(MainWindow mainWindow)
        {
            _windowParent = mainWindow;
        }

        public void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node)
        {
            // Only the attribute's presence is checked, not its value. A null node clears the
            // flag.
            if (node != null && node.AttributeNames.Contains("contenteditable"))
            {
                _windowParent.FocusEditableContent = true;
            }
            else
            {
                _windowParent.FocusEditableContent = false;
            }
        }

        public void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        public void OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }
    }

    class DeleteCookieVisitor : CefSharp.ICookieVisitor
    {
        public bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie)
        {
            // Marks each cookie for deletion and returns true to keep visiting, so every cookie
            // passed to this visitor is deleted.
            deleteCookie = true;
            return true;
        }

        void IDisposable.Dispose()
        {
        }
    }
}
