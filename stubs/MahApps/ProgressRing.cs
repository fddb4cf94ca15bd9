/*
 * Stand-in for MahApps.Metro's ProgressRing (a WPF control library that is not to be had here):
 * a WPF control with IsActive, so the loading overlay compiles. WPF does not run here.
 */
namespace MahApps.Metro.Controls
{
    public class ProgressRing : System.Windows.Controls.Control
    {
        public bool IsActive { get; set; }
    }
}
