using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Forms;

namespace Desktop {
  public partial class About : Window {
    public About(System.Windows.Forms.IWin32Window owner) {
      InitializeComponent();
      this.Title = Localization._("About Quip");
      this.Version.Text = Localization.Format(Localization._("Version %(version)s"), new { version = Build.GetVersion() });
      this.Copyright.Text = Localization.Format(Localization._("Copyright © %(year)s Quip Inc. All rights reserved."), new { year = DateTime.Now.Year });
      // The third-party components and their licences, shipped beside the exe.
      this.AcknowledgementsLink.NavigateUri = new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Acknowledgements.txt"));
      // Setting the native owner keeps this WPF dialog above its Windows Forms owner.
      new System.Windows.Interop.WindowInteropHelper(this).Owner = owner.Handle;
    }

    private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e) {
      // OpenLink takes an IWin32Window, so this dialog's own handle is wrapped in a NativeWindow,
      // released again once the link is open.
      var relativeWindow = new NativeWindow();
      relativeWindow.AssignHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
      IoUtils.OpenLink(relativeWindow, e.Uri.ToString());
      relativeWindow.ReleaseHandle();
    }
  }
}
