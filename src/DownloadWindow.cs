/*
 * Downloads one URL into memory in a small progress dialog, then closes and asks where to save the
 * bytes. The constructor prepares a WebClient with headers and handlers. OnLoad starts the
 * transfer, and the progress and completion events update the bar and finish the job. Cancel ends
 * it without saving. ShouldDownloadUrl separately decides whether a URL is a message blob or CDN
 * file to download this way.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Desktop
{
    public class DownloadWindow : Form
    {
        readonly string _url;
        readonly string _fileName;
        readonly WebClient _webClient;

        private System.ComponentModel.IContainer components;
        private ProgressBar _progressBar;
        private Button _cancelButton;
        private Label _label;

        public DownloadWindow(User user, string deviceVersion, string url, string fileName)
        {
            InitializeComponent();

            _url = url;
            _fileName = fileName ?? "File.dat";
            _webClient = IoUtils.CreateWebClient();

            // Add OAuth header for downloads from Jaltetra API
            if (_url.StartsWith(Host.ApiBaseUrl))
            {
                _webClient.Headers.Add(HttpRequestHeader.Authorization, String.Format("Bearer {0}", user.AuthToken));
            }
            // Add User-Agent header for all downloads from Jaltetra
            _webClient.Headers.Add(HttpRequestHeader.UserAgent, Build.GetMiscUserAgent());

            // Add device version
            _webClient.Headers.Add("X-Jaltetra-Device-Version", deviceVersion);

            _webClient.DownloadProgressChanged += DownloadProgressChanged;
            _webClient.DownloadDataCompleted += DownloadDataCompleted;

            _cancelButton.Text = Localization._("Cancel");
            _cancelButton.Click += OnCancelClick;
            // The label shows the name as given; it is sanitized only afterwards, for the save
            // dialog.
            _label.Text = Localization.Format(Localization._("Downloading %(file_name)s…"), new { file_name = _fileName });

            // For safety we sanitize the name to only allow alphanum + . + limited symbols
            _fileName = IoUtils.ValidFileName(_fileName);
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            _webClient.CancelAsync();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // WebClient raises its progress and completion events through the synchronization
                // context captured here, so they arrive on the UI thread that Check.MainThread
                // expects.
                _webClient.DownloadDataAsync(new Uri(_url));
            }
            catch (WebException exception)
            {
                var owner = Owner;
                Close();
                Logging.Error("BLOB Downloading " + _url + " failed: " + exception.Message);
                Dialogs.ShowDownloadError(owner);
            }
        }
        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Check.MainThread();
            // ProgressPercentage runs 0–100, matching the bar's default range.
            _progressBar.Value = e.ProgressPercentage;
        }

        private void DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            Check.MainThread();
            // Explicit NPE check for robustness
            if (Disposing || IsDisposed)
                return;

            // The window closes on every outcome, before cancel, error or save is handled; a
            // cancelled download saves nothing. Closing disposes it, so the dialogs that follow are
            // owned by the window that opened it.
            var owner = Owner;
            Close();

            if (e.Cancelled)
                return;

            if (e.Error != null)
            {
                Logging.Error("BLOB Downloading " + _url + " failed: " + e.Error);
                Dialogs.ShowDownloadError(owner);
                return;
            }

            using (var saveDlg = new SaveFileDialog())
            {
                string filter = "All files (*.*)|*.*";
                string extension = Path.GetExtension(_fileName);
                // "Report.PDF" gives ".pdf" and the filter ".pdf files (*.pdf)|*.pdf|All files
                // (*.*)|*.*". An empty extension or ".dat" leaves only All files.
                if (extension != null)
                {
                    extension = extension.ToLower();
                    if (extension.Length > 0 && !extension.Equals(".dat"))
                        filter = String.Format("{0} files (*{0})|*{0}|{1}", extension, filter);
                }

                saveDlg.Filter = filter;
                saveDlg.FileName = _fileName;
                saveDlg.InitialDirectory = IoUtils.GetLastUserChosenDirectory();
                if (saveDlg.ShowDialog(owner) == DialogResult.OK)
                {
                    // Save what the user chose for next time
                    IoUtils.SetLastUserChosenDirectory(Path.GetDirectoryName(saveDlg.FileName));
                    // e.Result holds the whole download as one byte array.
                    Dialogs.SaveFile(owner, saveDlg, e.Result);
                }
            }
        }

        public static bool ShouldDownloadUrl(string url)
        {
            // Throws UriFormatException for a relative or malformed URL.
            Uri parsedUrl = new Uri(url);

            // #noloop is an escape-hatch to navigate to a url that loads a file without
            // changing urls in-product. This is used by client code to trigger downloads.
            // see: clientTriggeredDownload() in app.js.
            if (parsedUrl.Fragment.Equals("#noloop"))
            {
                return false;
            }

            // Adds the port only when it is not the scheme's default, e.g. https on 8443, so the
            // string can match the base URLs.
            string host = parsedUrl.Scheme + "://" + parsedUrl.Host;
            if (parsedUrl.Port > -1 && !parsedUrl.IsDefaultPort)
            {
                host += ":" + parsedUrl.Port;
            }

            // We don't check the hostname hash -- we're lightly checking if this is a properly formed message blob url.
            if (host.Equals(Host.WebBaseUrl) &&
                parsedUrl.Segments.Length == 4 &&
                parsedUrl.Segments[1].Equals("blob/"))
            {
                // A blob path such as /blob/x/y splits into "/", "blob/", "x/" and "y": the four
                // segments required.
                return true;
            }

            // A CDN URL must have exactly one segment after the root, such as /abc.
            if (host.Equals(Host.CdnBaseUrl) &&
                parsedUrl.Segments.Length == 2)
            {
                return true;
            }

            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._progressBar = new ProgressBar();
            this._cancelButton = new Button();
            this._label = new Label();
            this.SuspendLayout();
            // 
            // _progressBar
            // 
            this._progressBar.Location = new Point(12, 41);
            this._progressBar.Name = "_progressBar";
            this._progressBar.Size = new Size(363, 23);
            this._progressBar.TabIndex = 0;
            // 
            // _cancelButton
            // 
            this._cancelButton.AutoSize = true;
            this._cancelButton.Location = new Point(300, 70);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new Size(75, 23);
            this._cancelButton.TabIndex = 1;
            this._cancelButton.Text = "Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            // 
            // _label
            // 
            this._label.AutoSize = true;
            this._label.Location = new Point(12, 16);
            this._label.Name = "_label";
            this._label.Size = new Size(78, 13);
            this._label.TabIndex = 2;
            this._label.Text = "Downloading...";
            // 
            // DownloadWindow
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.ClientSize = new Size(387, 105);
            this.Controls.Add(this._label);
            this.Controls.Add(this._cancelButton);
            this.Controls.Add(this._progressBar);
            this.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DownloadWindow";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
