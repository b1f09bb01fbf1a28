/*
 * Modal Yes/No dialog listing pending updates, one row per work item with its name, the version
 * now installed and the version it updates to. The caller sets Works before showing it and reads
 * the answer from the dialog result: Yes from the Yes button or Enter, No from the No button or
 * Esc.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalvaZa
{
    /// <summary>
    /// Asks whether the listed updates are to be downloaded and installed: Yes or No.
    /// </summary>
    class UpdatesForm : Form
    {
        private Label lblQuestion;
        private ListView UpdatesListView;
        private Button btnYes;
        private Button btnNo;

        /// <summary>
        /// Read only in Load; its List supplies the rows, in list order.
        /// </summary>
        internal WorkList Works;

        public UpdatesForm()
        {
            lblQuestion = new Label();
            UpdatesListView = new ListView();
            btnYes = new Button();
            btnNo = new Button();
            SuspendLayout();
            lblQuestion.Location = new Point(12, 9);
            lblQuestion.Size = new Size(456, 30);
            lblQuestion.Text = GalvaZa.Properties.Resources.UpdatesAvailableQuestionTxt;
            UpdatesListView.Location = new Point(15, 42);
            UpdatesListView.Size = new Size(453, 150);
            // Details view with the three columns added below; each row's cells fill them left to
            // right.
            UpdatesListView.View = View.Details;
            UpdatesListView.FullRowSelect = true;
            UpdatesListView.Columns.Add(GalvaZa.Properties.Resources.UpdateViewListColumnNameTxt, 200);
            UpdatesListView.Columns.Add(GalvaZa.Properties.Resources.UpdateViewListColumnCurrentVersionTxt, 120);
            UpdatesListView.Columns.Add(GalvaZa.Properties.Resources.UpdateViewListColumnToVersionTxt, 120);
            btnYes.Location = new Point(312, 200);
            btnYes.Size = new Size(75, 23);
            btnYes.Text = "Yes";
            // Setting DialogResult on the buttons makes a click close the modal form with that
            // result, with no click handler needed.
            btnYes.DialogResult = DialogResult.Yes;
            btnNo.Location = new Point(393, 200);
            btnNo.Size = new Size(75, 23);
            btnNo.Text = "No";
            btnNo.DialogResult = DialogResult.No;
            ClientSize = new Size(480, 232);
            Controls.Add(lblQuestion);
            Controls.Add(UpdatesListView);
            Controls.Add(btnYes);
            Controls.Add(btnNo);
            AcceptButton = btnYes;
            CancelButton = btnNo;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = GalvaZa.Properties.Resources.UpdatesAvailableTitleTxt;
            Load += new EventHandler(UpdatesForm_Load);
            ResumeLayout(false);
        }

        /// <summary>
        /// One InstallerHelper serves every row; each current version is looked up by
        /// ApplicationGuid when the form loads, not when Works is set.
        /// </summary>
        private void UpdatesForm_Load(object sender, EventArgs e)
        {
            InstallerHelper installer = new InstallerHelper();
            foreach (WorkItem item in Works.List)
            {
                UpdatesListView.Items.Add(new ListViewItem(new string[] {
                    item.ApplicationName,
                    installer.GetCurrentVersion(item.ApplicationGuid),
                    item.ToVersion }));
            }
        }
    }
}
