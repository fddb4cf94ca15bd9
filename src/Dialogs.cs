/*
 * Shared message boxes for downloads and saving. Bytes are written to the file a SaveFileDialog
 * chose, and any failure is logged and shown to the user instead of being thrown.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Desktop
{
    static class Dialogs
    {
        public static void ShowDownloadError(IWin32Window owner)
        {
            MessageBox.Show(owner, Localization._("The file could not be downloaded. Please check your network connection and try again."),
                Localization._("Download Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void SaveFile(IWin32Window owner, SaveFileDialog dialog, byte[] data)
        {
            try
            {
                // Writes to the chosen path as it stands, replacing an existing file of that name.
                File.WriteAllBytes(dialog.FileName, data);
            }
            catch (Exception e)
            {
                Logging.Error("Saving " + dialog.FileName + " failed: " + e.Message);
                MessageBox.Show(owner, Localization._("The file could not be saved."), Localization._("Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
