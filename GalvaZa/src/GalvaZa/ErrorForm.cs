/*
 * Dialog that reports a failed update: a bold heading, a read-only box with the application name
 * and the cause, and one close button. The box is filled in Load from ErrorInfo, so ErrorInfo is
 * to be set before the form is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalvaZa
{
    /// <summary>
    /// Tells which update failed and why.
    /// </summary>
    class ErrorForm : Form
    {
        private Label lblTitle;
        private TextBox txtError;
        private Button btnClose;

        /// <summary>
        /// Read only in Load; its Item names the application, and its Error, when present, takes
        /// the place of the installer exit code.
        /// </summary>
        internal ProcessorErrorInfo ErrorInfo;

        public ErrorForm()
        {
            lblTitle = new Label();
            txtError = new TextBox();
            btnClose = new Button();
            SuspendLayout();
            lblTitle.Location = new Point(12, 9);
            lblTitle.Size = new Size(406, 23);
            lblTitle.Font = new Font(lblTitle.Font, FontStyle.Bold);
            lblTitle.Text = GalvaZa.Properties.Resources.ErrorOccuredTxt;
            txtError.Location = new Point(15, 35);
            txtError.Size = new Size(403, 90);
            txtError.Multiline = true;
            txtError.ReadOnly = true;
            btnClose.Location = new Point(343, 133);
            btnClose.Size = new Size(75, 23);
            btnClose.Text = GalvaZa.Properties.Resources.ErrorDialogCancelBtnTxt;
            btnClose.DialogResult = DialogResult.OK;
            ClientSize = new Size(430, 165);
            Controls.Add(lblTitle);
            Controls.Add(txtError);
            Controls.Add(btnClose);
            // Enter and Esc both press the single button, which closes the dialog with OK.
            AcceptButton = btnClose;
            CancelButton = btnClose;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = GalvaZa.Properties.Resources.ErrorDialogTitleTxt;
            Load += new EventHandler(ErrorForm_Load);
            ResumeLayout(false);
        }

        private void ErrorForm_Load(object sender, EventArgs e)
        {
            string application = ErrorInfo.Item != null ? ErrorInfo.Item.ApplicationName : string.Empty;
            // With no Error the exit code is shown: Item null, Error null and exit code 5 give an
            // empty first line, then "Installer returned 5".
            string error = ErrorInfo.Error != null ? ErrorInfo.Error.Message
                : string.Format("Installer returned {0}", ErrorInfo.ProcessExitCode);
            txtError.Text = application + Environment.NewLine + error;
        }
    }
}
