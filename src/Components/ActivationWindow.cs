/*
 * Shows a fixed-size, always-on-top form where the user enters a license key, sees this machine's
 * ID from LicenseManager.GetHWID, and clicks a button that calls
 * LicenseManager.ActivateOnlineAsync. On success it shows the server message in green, opens a
 * confirmation box and closes itself. On failure it shows the message in red and re-enables the
 * button so the user can try again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using MotionExporter.Core;
using Rhino;

namespace MotionExporter.Components
{
    public class ActivationWindow : Form
    {
        private TextBox txtKey;
        private Label lblMessage;
        private Button btnActivate;
        private Label lblHWID;

        public ActivationWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "ABC Exporter - License Activation";
            this.Size = new Size(400, 250);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;

            Label lblTitle = new Label() { Text = "Please enter your License Key to activate:", Location = new Point(20, 20), AutoSize = true };
            
            txtKey = new TextBox() { Location = new Point(20, 50), Width = 340 };
            txtKey.Font = new Font(txtKey.Font.FontFamily, 12);

            lblHWID = new Label() { Text = "Your Machine ID: " + LicenseManager.GetHWID(), Location = new Point(20, 90), AutoSize = true, ForeColor = Color.Gray };

            btnActivate = new Button() { Text = "Activate", Location = new Point(20, 120), Size = new Size(100, 30) };
            btnActivate.Click += BtnActivate_Click;

            lblMessage = new Label() { Location = new Point(20, 160), AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = Color.Red };

            this.Controls.Add(lblTitle);
            this.Controls.Add(txtKey);
            this.Controls.Add(lblHWID);
            this.Controls.Add(btnActivate);
            this.Controls.Add(lblMessage);
        }

        private async void BtnActivate_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtKey.Text))
            {
                lblMessage.Text = "Please enter a key!";
                return;
            }

            // The button stays disabled while the request is pending, so a second click cannot
            // start another activation call. Only the failure branch turns it back on, because the
            // success branch closes the form.
            btnActivate.Enabled = false;
            lblMessage.ForeColor = Color.Blue;
            lblMessage.Text = "Connecting to server... Please wait.";

            var result = await LicenseManager.ActivateOnlineAsync(txtKey.Text.Trim());

            if (result.Success)
            {
                lblMessage.ForeColor = Color.Green;
                lblMessage.Text = result.Message;
                MessageBox.Show(this, "Plugin activated successfully! Please recompute or drag the component again.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.Close();
            }
            else
            {
                lblMessage.ForeColor = Color.Red;
                lblMessage.Text = result.Message;
                btnActivate.Enabled = true;
            }
        }
    }
}
