/*
 * Starts the program and holds what its windows share: the main thread's Dispatcher, the tray
 * icon, the main windows and one Syncer per signed-in user. A user's Syncer is active while that
 * user has a window open. The open main windows are saved in the settings, to be opened again by
 * the next start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Threading;
using CefSharp;
using Desktop.Properties;

namespace Desktop
{
    public class ApplicationController
    {
        public static readonly ApplicationController Instance = new ApplicationController();

        // Documents that can be imported, offered in Explorer's Open With list.
        public static readonly string[] ImportFileExtensions = { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".rtf", ".odt", ".txt" };

        /// <summary>
        /// Captured by the private constructor on the thread that first touches Instance, which in
        /// Main is the STA main thread that later runs the message loop.
        /// </summary>
        public Dispatcher Dispatcher { get; private set; }

        /// <summary>
        /// Keyed by user id. An entry stays when its windows close (the Syncer only goes inactive)
        /// and is dropped only when DoSignOut empties the map.
        /// </summary>
        readonly Dictionary<string, Syncer> _syncers = new Dictionary<string, Syncer>();
        /// <summary>
        /// Includes signed-out windows, whose Syncer is null. Windows enter through
        /// MainWindowOpened and leave through MainWindowClosed.
        /// </summary>
        readonly List<MainWindow> _windows = new List<MainWindow>();
        NotifyIcon _trayIcon;
        // A WpfApplication, typed loosely so that only the WPF paths load WPF.
        object _wpfApplication;
        /// <summary>
        /// Set by Quit so that windows closing during exit neither deactivate Syncers nor overwrite
        /// the window state that Quit has just saved.
        /// </summary>
        bool _quitting;

        ApplicationController()
        {
            Dispatcher = Dispatcher.CurrentDispatcher;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (Instance.Start(args))
            {
                // The message loop also runs the Dispatcher's work on this thread.
                Application.Run();
            }
        }

        // False when the program is to exit at once.
        public bool Start(string[] args)
        {
            // The uninstall hook removes the registry entries and returns false, so Main never
            // enters the message loop.
            if (args.Length > 0 && args[0] == "--squirrel-uninstall")
            {
                Registry.RemoveProgId();
                return false;
            }
            Registry.UpdateRegistry();

            _trayIcon = new NotifyIcon
            {
                Icon = Resources.Icon,
                Text = "Jaltetra",
                ContextMenu = new ContextMenu(new[]
                {
                    new MenuItem(Localization._("Open"), (sender, e) => OpenWindow()),
                    new MenuItem(Localization._("About"), (sender, e) => ShowAbout()),
                    new MenuItem(Localization._("Quit"), (sender, e) => Quit()),
                }),
                Visible = true,
            };

            var users = Accounts.Instance.Users;
            var state = Settings.Default.WindowState ?? new WindowState();
            // Saved windows whose user is no longer among the accounts are skipped; each other one
            // reopens at its saved bounds.
            foreach (var entry in state.OpenWindows)
            {
                var user = users.FirstOrDefault(u => u.UserId == entry.UserId);
                if (user == null)
                {
                    continue;
                }
                var window = new MainWindow(user) { StartPosition = FormStartPosition.Manual, Location = entry.Location, Size = entry.Size };
                // A window saved minimized reopens in the state it would restore to. For example,
                // State Minimized with RestoreToMaximized true opens Maximized, and with false
                // opens Normal.
                window.WindowState = entry.State != FormWindowState.Minimized ? entry.State
                    : entry.RestoreToMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
                window.Show();
            }
            // If nothing was restored (no saved windows, or every saved user is gone), a default
            // window is opened.
            if (_windows.Count == 0)
            {
                OpenWindow();
            }
            if (args.Length > 0 && Urls.IsLoginCompleteUrl(args[0]))
            {
                // A signed-in window's browse whitelist would block the login: a signed-out one takes it.
                var window = _windows.FirstOrDefault(w => w.Syncer == null) ?? new MainWindow(null);
                window.Show();
                window.LoadUrl(args[0]);
            }
            return true;
        }

        // A window for the first account, else a signed-out one.
        void OpenWindow()
        {
            new MainWindow(Accounts.Instance.Users.FirstOrDefault()).Show();
        }

        internal void MainWindowOpened(MainWindow window)
        {
            lock (_windows)
            {
                _windows.Add(window);
            }
        }

        List<MainWindow> WindowsOf(string userId)
        {
            // SignedInWindows has already dropped windows with a null Syncer, so reading
            // Syncer.User here does not hit null.
            return SignedInWindows().Where(w => w.Syncer.User.UserId == userId).ToList();
        }

        // The user's Syncer, made and initialized on first use; null when it cannot be initialized.
        public Syncer GetSyncer(User user)
        {
            Syncer syncer;
            // The lookup is by user id, so two User objects with the same id share one Syncer.
            if (!_syncers.TryGetValue(user.UserId, out syncer))
            {
                syncer = new Syncer(user);
                // On failure the new Syncer is never stored, and every account is signed out
                // without deleting data or showing the login window; callers must handle the null
                // result.
                if (syncer.Initialize() != ApplicationBridge.InitStatus.Success)
                {
                    Logging.Error("Could not initialize the syncer for " + user.UserId);
                    MessageBox.Show(Localization._("Your data could not be opened. Please sign in again."), Localization._("Error"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    DoSignOut(false, false);
                    return null;
                }
                // Each callback that touches UI posts its work to the main Dispatcher with
                // InvokeAsync, so it runs later on the UI thread whichever thread raised it.
                // ToJsMessage instead runs at once on the caller's thread, and WindowsOf takes the
                // window lock for it.
                syncer.SignOutDelegate = deleteDatabase => Dispatcher.InvokeAsync(() => DoSignOut(deleteDatabase, true));
                // Of the notification's fields, only timeout, title and text are used, shown as a
                // tray balloon with no icon.
                syncer.NotificationDelegate = (objectId, messageId, title, text, pictureHash, recipientId, timeoutMs) =>
                    Dispatcher.InvokeAsync(() => _trayIcon?.ShowBalloonTip(timeoutMs, title, text, ToolTipIcon.None));
                syncer.ToJsMessageDelegate = (messageBase64, userId) => WindowsOf(userId).ForEach(w => w.ToJsMessage(messageBase64));
                syncer.WarnDatabaseWriteErrorDelegate = () => Dispatcher.InvokeAsync(() =>
                    MessageBox.Show(Localization._("Your changes could not be saved on this computer. Please check that your disk has free space."),
                        Localization._("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error));
                _syncers[user.UserId] = syncer;
            }
            // A Syncer made inactive when its user's last window closed is made active again here
            // when it is asked for again.
            if (!syncer.Active)
            {
                syncer.BecomeActive();
            }
            return syncer;
        }

        /// <summary>
        /// Signs out all accounts, not one user: every Syncer shuts down, every signed-in window
        /// closes, all browser cookies are deleted and the account list is cleared.
        /// </summary>
        public void DoSignOut(bool deleteDatabase, bool showLogin)
        {
            // Taken out first, so that closing their windows does not send them to the background.
            var syncers = _syncers.Values.ToList();
            _syncers.Clear();
            // Windows close before their Syncers shut down; signed-out windows stay open.
            SignedInWindows().ForEach(w => w.Close());
            syncers.ForEach(s => s.ShutDown());
            Cef.GetGlobalCookieManager().VisitAllCookies(new DeleteCookieVisitor());
            // The users are read before Clear, so their data folders can still be found below.
            var users = Accounts.Instance.Users;
            Accounts.Instance.Clear();
            Host.Instance.ClearProto();
            if (deleteDatabase)
            {
                // Each user's data folder is named by the user id under the base data path.
                // Folders that do not exist are skipped, and the delete is recursive.
                foreach (var path in users.Select(u => Path.Combine(Build.GetBaseDataPath(), u.UserId)).Where(Directory.Exists))
                {
                    Directory.Delete(path, true);
                }
            }
            if (showLogin)
            {
                new MainWindow(null).Show();
            }
        }

        internal void MainWindowClosed(MainWindow window)
        {
            lock (_windows)
            {
                _windows.Remove(window);
            }
            if (_quitting)
            {
                return;
            }
            var syncer = window.Syncer;
            // The Syncer goes to the background only if it is still registered (a sign-out has not
            // removed it) and this was its user's last signed-in window. The closing window was
            // removed above, so it is not counted.
            if (syncer != null && _syncers.ContainsValue(syncer) && WindowsOf(syncer.User.UserId).Count == 0)
            {
                syncer.BecomeInactive();
            }
            // Saved on every close, so the next start reopens exactly the windows still open at
            // that moment.
            SaveWindowState();
        }

        void SaveWindowState()
        {
            var state = new WindowState();
            foreach (var window in SignedInWindows())
            {
                // A maximized or minimized window stores RestoreBounds, its normal-state bounds,
                // so Start places it where it would return to.
                var bounds = window.WindowState == FormWindowState.Normal ? window.Bounds : window.RestoreBounds;
                state.OpenWindows.Add(new WindowState.OpenWindow
                {
                    Location = bounds.Location,
                    Size = bounds.Size,
                    State = window.WindowState,
                    RestoreToMaximized = window.RestoreToMaximized,
                    UserId = window.Syncer.User.UserId,
                });
            }
            Settings.Default.WindowState = state;
            Settings.Default.Save();
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can close windows (which removes them
        /// from _windows) while iterating over it.
        /// </summary>
        List<MainWindow> SignedInWindows()
        {
            lock (_windows)
            {
                return _windows.Where(w => w.Syncer != null).ToList();
            }
        }

        void ShowAbout()
        {
            if (_wpfApplication == null)
            {
                // Shut down only when asked, so the shared Dispatcher outlives the About window.
                _wpfApplication = new WpfApplication();
            }
            IWin32Window owner;
            lock (_windows)
            {
                owner = _windows.FirstOrDefault();
            }
            // With no window open, a hidden native window is created only to own the About dialog.
            if (owner == null)
            {
                var hidden = new NativeWindow();
                hidden.CreateHandle(new CreateParams());
                owner = hidden;
            }
            new About(owner).Show();
        }

        /// <summary>
        /// The cast sits in a method of its own and is called only when a WpfApplication exists, in
        /// keeping with the loose typing of _wpfApplication.
        /// </summary>
        void ShutDownWpfApplication()
        {
            ((WpfApplication)_wpfApplication).Shutdown();
        }

        void Quit()
        {
            // Set first, so the windows that Application.Exit closes skip their per-window saving
            // and Syncer deactivation.
            _quitting = true;
            foreach (var syncer in _syncers.Values)
            {
                syncer.ApplicationExiting();
            }
            // The window state is saved here while every window is still open.
            SaveWindowState();
            if (_wpfApplication != null)
            {
                ShutDownWpfApplication();
            }
            // Hiding the tray icon before exiting keeps a stale icon from staying in the
            // notification area.
            _trayIcon.Visible = false;
            Application.Exit();
        }
    }
}
