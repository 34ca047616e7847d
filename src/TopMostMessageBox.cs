/*
 * Shows a MessageBox owned by a 1×1 topmost form that stays off the taskbar, so the box opens
 * above other windows. It then closes that form and returns the button chosen.
 */
using System.Windows.Forms;

namespace AldeZo
{
    /// <summary>
    /// A message box that stays above every other window, for the end user's result.
    /// </summary>
    public static class TopMostMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (Form topmostForm = new Form())
            {
                topmostForm.TopMost = true;
                topmostForm.ShowInTaskbar = false;
                topmostForm.Size = new System.Drawing.Size(1, 1);
                topmostForm.StartPosition = FormStartPosition.Manual;
                topmostForm.Show();
                topmostForm.Focus();
                // Blocks until the user answers; the owner form is closed only afterwards.
                DialogResult result = MessageBox.Show(topmostForm, text, caption, buttons, icon);
                topmostForm.Close();
                return result;
            }
        }
    }
}
