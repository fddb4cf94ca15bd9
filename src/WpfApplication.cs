/*
 * Application whose process keeps running after all its windows close.
 */
using System.Windows;

namespace Desktop {
  public class WpfApplication : Application {
    public WpfApplication() : base() {
      // Only shut down when explicitly asked to.
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }
  }
}
