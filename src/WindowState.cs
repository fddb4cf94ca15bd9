/*
 * Serializable settings record, stored as XML, listing each open window's bounds and window state
 * with the object, path and user it shows.
 */
using System.Configuration;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Desktop {
  [SettingsSerializeAs(SettingsSerializeAs.Xml)]
  [System.Serializable()]
  public class WindowState {
    [SettingsSerializeAs(SettingsSerializeAs.Xml)]
    [System.Serializable()]
    public class OpenWindow {
      public Point Location = new Point(0, 0);
      /// <summary>
      /// New entries start at 0,0 with a 1024 by 700 size until real bounds are saved.
      /// </summary>
      public Size Size = new Size(1024, 700);
      public FormWindowState State;
      public bool RestoreToMaximized;
      public string ObjectId;
      public string SecretPath;
      public string UserId;
    }
    public WindowState() { }
    public List<OpenWindow> OpenWindows = new List<OpenWindow>();
  }
}
