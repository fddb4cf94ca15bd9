/*
 * Shows a PDF in a window with an embedded Chromium browser. Construction wires the browser's
 * events. Once the browser reports it is initialized, LoadContent runs on the UI thread and
 * downloads the PDF through the shared BlobDownloader. On success it points the browser at the
 * local file, behind a PdfPreviewRequestHandler. Closing the form disposes the browser and clears
 * Syncer, which stops LoadContent and the completion of a download it started.
 */
using System;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.WinForms;
using Desktop.WebViewHandlers;

namespace Desktop
{
    public class PdfPreviewWindow : WebWindow, IKeyboardHandler
    {
        public Syncer Syncer { get; private set; }

        private readonly ChromiumWebBrowser _webView;
        private string _pdfUrl;
        private string _fileName;
        private bool _loadError;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panel;
        private System.Windows.Forms.Integration.ElementHost loading;

        public PdfPreviewWindow(Syncer syncer, string pdfUrl, string fileName)
        {
            Syncer = syncer;
            _pdfUrl = pdfUrl;
            _fileName = fileName;

            InitializeComponent();

            KeyPreview = true;
            // KeyPreview and this table handle Ctrl+W while the form has focus; OnPreKeyEvent
            // covers keys typed inside the browser.
            _keyboardShortcuts[System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.W] = CloseWindowCommandHandler;

            // Create the webview
            _webView = new ChromiumWebBrowser(null, null);
            _webView.LoadError += OnLoadError;
            _webView.DownloadHandler = new DownloadHandler(_fileName);
            // After each frame load, the loading overlay is hidden unless _loadError is set.
            _webView.FrameLoadEnd += (s, e) =>
            {
                InvokeAsyncIfActive(() =>
                {
                    loading.Visible = _loadError;
                });
            };
            _webView.IsBrowserInitializedChanged += WebViewInitialized;
            _webView.KeyboardHandler = this;

            _webView.Dock = System.Windows.Forms.DockStyle.Fill;

            panel.BackColor = System.Drawing.Color.White;
            panel.Controls.Add(_webView);
            SetupLoading(loading);

            /** Set up task bar icon */
            SetupIcon();
        }

        /// <summary>
        /// Marshals to the UI thread before touching controls and rechecks the flag there. If the
        /// browser is still not initialized, only a warning is logged and nothing loads.
        /// </summary>
        private void WebViewInitialized(object sender, IsBrowserInitializedChangedEventArgs e)
        {
            InvokeAsyncIfActive(() =>
            {
                OnWebViewInitialized(_webView);
                if (this._webView.IsBrowserInitialized)
                {
                    this.LoadContent();
                }
                else
                {
                    Logging.Warn("WebViewInitialized received, but view is still not initialized");
                }
            });
        }

        private void LoadContent()
        {
            // Does nothing without a URL, or once closing has cleared Syncer.
            if (string.IsNullOrEmpty(_pdfUrl) || Syncer == null)
            {
                return;
            }
            Desktop.Check.MainThread();

            SetWindowSubtitle();
            loading.Visible = true;

            // A null path means the download failed: an error dialog is shown and nothing is
            // loaded. A window closed meanwhile (Syncer cleared) is left alone.
            Downloader.Delegate completion = (url, pdfPath) =>
            {
                if (Syncer == null)
                {
                    return;
                }
                loading.Visible = false;
                if (pdfPath == null)
                {
                    var msg = Localization._("We encountered an error downloading the pdf file. There may be a problem with your network connection, or there may be a temporary problem with with the Jaltetra service.");
                    System.Windows.Forms.MessageBox.Show(this, msg, Localization._("Service Error"),
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
                var pdfUri = new Uri(pdfPath);
                _webView.RequestHandler = new PdfPreviewRequestHandler(pdfUri.AbsoluteUri);
                _webView.Load(pdfUri.AbsoluteUri);
            };
            var pdfDownloader = BlobDownloader.GetInstance(Syncer);
            pdfDownloader.DownloadFileAsync(_pdfUrl, completion);
        }

        /// <summary>
        /// The title becomes "title - fileName", or just the default title when there is no file
        /// name; it is always set on the UI thread.
        /// </summary>
        private async void SetWindowSubtitle()
        {
            await Task.Run(() =>
            {
                InvokeAsyncIfActive(() =>
                {
                    var title = GetDefaultWindowTitle();
                    var subtitle = string.IsNullOrEmpty(_fileName) ? "" : _fileName;
                    Text = string.IsNullOrEmpty(subtitle) ? title : string.Format("{0} - {1}", title, subtitle);
                });
            });
        }

        private void OnLoadError(object sender, LoadErrorEventArgs e)
        {
            _loadError = true;
            this.InvokeAsyncIfActive(() =>
            {
                Logging.Error(string.Format("PdfPreviewWindow.OnLoadError('{0}', {1}, '{2}')", e.FailedUrl, e.ErrorCode, e.ErrorText));
            });
        }

        private void PdfPreviewWindow_Load(object sender, EventArgs e)
        {
            this.OnWindowLoad();
        }

        private void PdfPreviewWindow_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            this._webView.Dispose();
            Syncer = null;
        }

        /// <summary>
        /// Returning false leaves every key event to the browser's own handling.
        /// </summary>
        public bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode,
            CefEventFlags modifiers, bool isSystemKey)
        {
            return false;
        }

        /// <summary>
        /// Passes keys the browser sees to the window's shortcut table; a true result marks the key
        /// as handled.
        /// </summary>
        public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode,
            int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            return InvokeKeyHandler(modifiers, windowsKeyCode);
        }

        protected override void Dispose(bool disposing)
        {
            // The IsDisposed check skips a browser already disposed in FormClosing.
            if (disposing && (!_webView.IsDisposed))
            {
                this._webView.Dispose();
            }

            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// loading is added before panel, so it sits above the browser panel and covers it while
        /// visible.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel = new System.Windows.Forms.Panel();
            this.loading = new System.Windows.Forms.Integration.ElementHost();
            this.SuspendLayout();
            // 
            // panel
            // 
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(1534, 1475);
            this.panel.TabIndex = 0;
            // 
            // loading
            // 
            this.loading.BackColor = System.Drawing.Color.FromArgb(247, 247, 249);
            this.loading.Dock = System.Windows.Forms.DockStyle.Fill;
            this.loading.Location = new System.Drawing.Point(0, 0);
            this.loading.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.loading.Name = "loading";
            this.loading.Size = new System.Drawing.Size(1534, 1475);
            this.loading.TabIndex = 1;
            this.loading.Text = "elementHost1";
            this.loading.Child = null;
            // 
            // PdfPreviewWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1534, 1475);
            this.Controls.Add(this.loading);
            this.Controls.Add(this.panel);
            this.Icon = Desktop.Properties.Resources.Icon;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "PdfPreviewWindow";
            this.Text = "Jaltetra";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PdfPreviewWindow_FormClosing);
            this.Load += new System.EventHandler(this.PdfPreviewWindow_Load);
            this.ResumeLayout(false);
        }
    }
}
