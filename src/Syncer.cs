/*
 * Keeps one signed-in user's local store in step with the server by driving an ApplicationBridge
 * from the app's foreground, background, active and network state. Initialize connects the
 * bridge's callbacks to private forwarders, creates a main and a notify WebSocketController and
 * subscribes to network changes, and it must succeed before any other member is used.
 * EnterForeground, EnterBackground and network events decide which sockets are connected and which
 * bridge update mode runs. Bridge work runs through RunTask on pool threads that a CountdownEvent
 * counts. ShutDown waits for that count to drain, then detaches the callbacks before it destroys
 * the bridge.
 */
using Desktop.Properties;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Desktop
{
    public class Syncer
    {
        /// <summary>
        /// Set only by BecomeActive and BecomeInactive. EnterForeground reads it to choose between
        /// full updating with both sockets and background updating with only the notify socket.
        /// </summary>
        public bool Active { get; protected set; }
        public readonly User User;

        private ApplicationBridge _bridge;
        private WebSocketController _notifyWebsocket;
        /// <summary>
        /// _background and _connected hold the last mode entered and whether the network was up at
        /// that time. The Enter methods return early when the state they would set is already in
        /// place.
        /// </summary>
        private bool _background;
        private bool _connected;
        // Counts the running background tasks so that shutdown can wait for them.
        // NOTE - This requires the count to start off greater than zero!
        private CountdownEvent _taskCount;
        
        // Stores the last set of unsaved changes received from the bridge.
        public string LastUnsavedChangesData { get; private set; }

        public WebSocketController WebSocket { get; private set; }
        public Syncer(User user)
        {
            this.User = user;
            Active = false;
            LastUnsavedChangesData = null;
            _taskCount = new CountdownEvent(1);
        }

        public ApplicationBridge.InitStatus Initialize()
        {
            // The callbacks are assigned before bridge.Initialize so they are in place whenever
            // the bridge calls back. Each points at a forwarder below that calls the matching
            // public delegate field if one is set.
            var bridge = new ApplicationBridge();
            bridge.ToJsMessageDelegate = ToJsMessage;
            bridge.SignOutDelegate = ClientShouldSignOut;
            bridge.NotificationDelegate = ShowNotificationBase64;
            bridge.UpdateLinkedAccountDelegate = UpdateLinkedAccount;
            bridge.UpdateUnsavedChangesDelegate = UpdateUnsavedChanges;
            bridge.WarnDatabaseWriteErrorDelegate = WarnDatabaseWriteError;

            var status = bridge.Initialize(Build.GetBaseDataPath(), User.UserId, User.AuthToken, Build.GetApiUserAgent(), Environment.OSVersion.Version.ToString(), Build.GetBuildNumber(), Host.HostData, Host.ApiBaseUrl, Host.WebBaseUrl, Host.CdnBaseUrl, Host.ElementsBaseHost);

            // On any failure the method returns before _bridge, the sockets or the network
            // subscription are set, so those all stay null.
            if (status != ApplicationBridge.InitStatus.Success)
            {
                if (status == ApplicationBridge.InitStatus.ProtoVersionMismatch)
                {
                    // We know that we got a mismatch so may as well clear it
                    Host.Instance.ClearProto();
                }
                return status;
            }

            Host.Instance.ProtoHost = bridge.GetHostDictionary();

            _bridge = bridge;

            // Only the main socket reports connection changes; the notify socket only delivers
            // messages. Both share UpdateFromWebsocket, which tells them apart by reference.
            WebSocket = new WebSocketController(User.WebSocketUrl, User.AuthToken, DeviceVersion.Instance().GetDeviceVersion());
            WebSocket.MessageDelegate = UpdateFromWebsocket;
            WebSocket.ConnectionDelegate = WebSocketConnected;
            _notifyWebsocket = new WebSocketController(User.NotifyWebSocketUrl, User.AuthToken, DeviceVersion.Instance().GetDeviceVersion());
            _notifyWebsocket.MessageDelegate = UpdateFromWebsocket;

            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;

            // Not awaited. InitializeIndexes is async void, so Initialize returns Success while
            // the index build still runs on a counted pool task.
            InitializeIndexes();

            return ApplicationBridge.InitStatus.Success;
        }

        // Execute the `task` and wait for it to complete.
        private Task RunTask(Action task)
        {
            return RunTask(() => { task(); return true; });
        }

        // Execute the `task` and wait for it to complete.
        private Task<T> RunTask<T>(Func<T> task)
        {
            // Runs on a pool thread, and the TryAddCount/Signal pair brackets task so
            // WaitForBackgroundThreads cannot finish while it runs. Example: with two tasks
            // running the count is 3. Shutdown signals it to 2 and waits until both tasks bring it
            // to 0. After that TryAddCount fails, so a new call returns default(T) without
            // running, which is false for UpdateInbox.
            return Task.Run(() =>
            {
                // The background task will be cancelled if the syncer has already
                // completed its shutdown process.
                if (!_taskCount.TryAddCount())
                {
                    Logging.Warn("The syncer has shut down. Cancelling background task.");
                    return default(T);
                }

                T result;
                try
                {
                    result = task();
                }
                finally
                {
                    // Signalled in finally so an exception from task still releases its count.
                    // That exception then faults the returned Task.
                    _taskCount.Signal();
                }
                return result;
            });
        }

        private async void InitializeIndexes()
        {
            await RunTask(() => _bridge.InitializeIndexes());
        }

        // Release the initial count and wait until all running background tasks
        // have been completed.
        private void WaitForBackgroundThreads()
        {
            // Drops the initial count taken in the constructor. After this the count reaches zero
            // when the last running task signals, and Wait returns.
            _taskCount.Signal();
            _taskCount.Wait();
        }

        public NativeBridge CreateNativeBridge(IntPtr hWnd)
        {
            return _bridge.CreateNativeBridge(hWnd);
        }

        public Boolean DatabaseIsEmpty()
        {
            return _bridge.DatabaseIsEmpty();
        }

        public string GetElementResourcesDirectory()
        {
            return _bridge.GetElementResourcesDirectory();
        }

        public string GetElementResourceFilePath(string elementConfigId, string version, string path)
        {
            return _bridge.GetElementResourceFilePath(elementConfigId, version, path);
        }

        public Tuple<string, string> GetElementFrame(Dictionary<string, string> args)
        {
            return _bridge.GetElementFrame(args);
        }

        public void BecomeActive()
        {
            Active = true;
            EnterForeground(true, true);
        }

        public void BecomeInactive()
        {
            Active = false;
            EnterBackground(true);
        }

        public async void EnterForeground(bool updateInbox, bool activeChanged=false)
        {
            Check.MainThread();
            // Skips a repeated foreground call while already in foreground and online.
            // activeChanged, passed by BecomeActive, forces a rerun so the update mode can switch.
            // A network drop sets _connected to false, so the first call after reconnecting is not
            // skipped.
            if (_background == false && _connected && !activeChanged)
            {
                return;
            }
            _background = false;
            // When the network is down only the flags change, and nothing starts until
            // NetworkAvailabilityChanged reports the network back.
            _connected = NetworkInterface.GetIsNetworkAvailable();
            if (_connected)
            {
                if (Active)
                {
                    Logging.Info("SYNCER (" + User.UserId + ") Entering active foreground mode");
                    // The sockets connect only after the StartUpdating task has finished, because
                    // the method awaits it first.
                    await RunTask(() => _bridge.StartUpdating(updateInbox));
                    if (WebSocket != null && _notifyWebsocket != null)
                    {
                        WebSocket.Connect();
                        _notifyWebsocket.Connect();
                    }
                }
                else
                {
                    Logging.Info("SYNCER (" + User.UserId + ") Entering inactive foreground mode");
                    await RunTask(() => _bridge.StartBackgroundUpdating());
                    if (_notifyWebsocket != null)
                    {
                        _notifyWebsocket.Connect();
                    }
                }
            }
        }

        public async void EnterBackground(bool activeChanged=false)
        {
            Check.MainThread();
            // Same guard as in EnterForeground, applied to repeated background calls.
            if (_background && _connected && !activeChanged)
            {
                return;
            }
            _background = true;
            _connected = NetworkInterface.GetIsNetworkAvailable();
            if (_connected)
            {
                Logging.Info("SYNCER (" + User.UserId + ") Entering background mode");
                // In background the notify socket stays connected and the main socket is dropped
                // before the bridge stops updating.
                _notifyWebsocket.Connect();
                WebSocket.Disconnect();
                await RunTask(() => _bridge.StopUpdating(true, true));
            }
        }

        public void ShutDown()
        {
            Check.MainThread();
            // Waits first so no pool task can still be calling into the bridge when it is stopped
            // and destroyed below. Any RunTask after this point returns default(T) without
            // running.
            WaitForBackgroundThreads();

            Logging.Info("Beginning syncer shutdown");
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;

            WebSocket.MessageDelegate = null;
            WebSocket.ConnectionDelegate = null;
            _notifyWebsocket.MessageDelegate = null;
            _notifyWebsocket.ConnectionDelegate = null;

            // The outward delegates are cleared so the forwarders below, which read them
            // atomically, stop passing bridge callbacks on.
            NotificationDelegate = null;
            ToJsMessageDelegate = null;
            SignOutDelegate = null;
            UpdateLinkedAccountDelegate = null;
            UpdateUnsavedChangesDelegate = null;
            WarnDatabaseWriteErrorDelegate = null;

            WebSocket.Disconnect();
            _notifyWebsocket.Disconnect();
            WebSocket = null;
            _notifyWebsocket = null;

            // Called directly, not through RunTask, because the task count has already drained and
            // would reject the call.
            _bridge.StopUpdating(false, false);
            _bridge.Destroy();
            _bridge = null;
        }
        
        public void ApplicationExiting()
        {
            Logging.Info("Shutting down syncer on application exit");
            // Only waits and destroys the bridge. Sockets, delegates and the network subscription
            // are left as they are.
            WaitForBackgroundThreads();
            _bridge.Destroy();
        }

        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Network events arrive off the main thread. The work is posted to the application
            // dispatcher because the Enter methods require the main thread.
            Check.NotMainThread();
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                NetworkAvailabilityChanged(e);
            });
        }

        private async void NetworkAvailabilityChanged(NetworkAvailabilityEventArgs e)
        {
            Check.MainThread();
            if (e.IsAvailable)
            {
                Logging.Info("NETWORK available");
                // Re-enters whichever mode was last chosen. _connected was cleared when the
                // network dropped, so the Enter method's early-return guard does not skip this
                // call.
                if (_background)
                {
                    EnterBackground();
                }
                else
                {
                    EnterForeground(true);
                }
            }
            else
            {
                Logging.Info("NETWORK disconnected");
                // Cleared so that the next Enter call runs fully instead of returning early.
                _connected = false;
                _notifyWebsocket.Disconnect();
                WebSocket.Disconnect();
                await RunTask(() => _bridge.StopUpdating(false, false));
            }
        }

        public async Task<bool> UpdateInbox()
        {
            return await RunTask(() => _bridge.UpdateInbox());
        }

        private async void UpdateFromWebsocket(WebSocketController websocket, byte[] message)
        {
            // The flag tells the bridge whether the bytes came from the notify socket or from the
            // main one.
            await RunTask(() => _bridge.UpdateFromWebsocket(message, ReferenceEquals(websocket, _notifyWebsocket)));
        }

        private async void WebSocketConnected(WebSocketController websocket, bool connected)
        {
            // Only disconnections are passed on to the bridge; a successful connect leads to no
            // bridge call.
            if (!connected)
            {
                await RunTask(() => _bridge.WebsocketDisconnected());
            }
        }

        /// <summary>
        /// Set by the owner. They may be left null or cleared at any time, because every forwarder
        /// checks for null before calling.
        /// </summary>
        public ApplicationBridge.Notification NotificationDelegate;
        public ApplicationBridge.ToJsMessage ToJsMessageDelegate;
        public ApplicationBridge.SignOut SignOutDelegate;
        public ApplicationBridge.UpdateLinkedAccount UpdateLinkedAccountDelegate;
        public ApplicationBridge.UpdateUnsavedChanges UpdateUnsavedChangesDelegate;
        public ApplicationBridge.WarnDatabaseWriteError WarnDatabaseWriteErrorDelegate;

        private void ToJsMessage(string messageBase64, string userId)
        {
            // CompareExchange with null as both value and comparand never changes the field and
            // returns its current value atomically. The null check and the call therefore use the
            // same delegate, even if ShutDown clears the field in between.
            ApplicationBridge.ToJsMessage delegateToCall = Interlocked.CompareExchange(ref ToJsMessageDelegate, null, null);
            if (delegateToCall != null)
            {
                delegateToCall(messageBase64, userId);
            }
        }

        private void ClientShouldSignOut(bool deleteDatabase)
        {
            ApplicationBridge.SignOut delegateToCall = Interlocked.CompareExchange(ref SignOutDelegate, null, null);
            if (delegateToCall != null)
            {
                delegateToCall(deleteDatabase);
            }
        }

        private void ShowNotificationBase64(string objectId64, string messageId64, string titleBase64, string textBase64, string pictureHashBase64, string recipientIdBase64, int timeoutMs)
        {
            // Each argument arrives as Base64-encoded UTF-8 text and is decoded before it is
            // forwarded.
            string objectId = Strings.FromBase64Utf8(objectId64);
            string messageId = Strings.FromBase64Utf8(messageId64);
            string title = Strings.FromBase64Utf8(titleBase64);
            string text = Strings.FromBase64Utf8(textBase64);
            string pictureHash = Strings.FromBase64Utf8(pictureHashBase64);
            string recipientId = Strings.FromBase64Utf8(recipientIdBase64);

            ApplicationBridge.Notification delegateToCall = Interlocked.CompareExchange(ref NotificationDelegate, null, null);
            if (delegateToCall != null)
            {
                // An empty message id is passed on as null, so receivers can tell a notification
                // without a message id from one that has an id.
                delegateToCall(objectId, messageId.Length > 0 ? messageId : null, title, text, pictureHash, recipientId, timeoutMs);
            }
        }

        private void UpdateLinkedAccount(string messageBase64, string userId)
        {
            ApplicationBridge.UpdateLinkedAccount delegateToCall = Interlocked.CompareExchange(ref UpdateLinkedAccountDelegate, null, null);
            if (delegateToCall != null)
            {
                delegateToCall(messageBase64, userId);
            }
        }

        private void UpdateUnsavedChanges(string messageBase64, string userId)
        {
            // Stored before forwarding, so LastUnsavedChangesData holds the latest value even when
            // no delegate is set.
            LastUnsavedChangesData = messageBase64;
            ApplicationBridge.UpdateUnsavedChanges delegateToCall = Interlocked.CompareExchange(ref UpdateUnsavedChangesDelegate, null, null);
            if (delegateToCall != null)
            {
                delegateToCall(messageBase64, userId);
            }
        }

        private void WarnDatabaseWriteError()
        {
            ApplicationBridge.WarnDatabaseWriteError delegateToCall = Interlocked.CompareExchange(ref WarnDatabaseWriteErrorDelegate, null, null);
            if (delegateToCall != null)
            {
                delegateToCall();
            }
        }
        
        public string GetLinkedAccountInitializationData(bool clear)
        {
            return _bridge.GetLinkedAccountInitializationData(clear);
        }

        public string GetCompanyName()
        {
            return _bridge.GetCompanyName();
        }

        public bool HasUnseenSignals()
        {
            return _bridge.HasUnseenSignals();
        }
        public bool ShouldOpenObjectInMole(string objectId)
        {
            return _bridge.ShouldOpenObjectInMole(objectId);
        }
    }
}
