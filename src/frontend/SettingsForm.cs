/*
 * Builds a modal dialog of choices loaded from the SettingsFile instance. Each list is filled with
 * fixed choices and preselects the stored value, or its first choice when the stored value is not
 * among them. OK writes every field back to the same instance, changed or not, while Cancel writes
 * nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OTPTool.frontend
{
    /// <summary>
    /// The settings dialog. It shows the values of SettingsFile, an unset one as its first choice,
    /// and OK writes all of them back.
    /// </summary>
    class SettingsForm : Form
    {
        private ComboBox modeBox;
        private ComboBox formatBox;
        private TextBox filenameBox;
        private ComboBox timestepBox;
        private ComboBox hashBox;

        public SettingsForm()
        {
            SettingsFile settings = SettingsFile.GetInstance();

            Text = "Settings";
            ClientSize = new Size(360, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            // Manual comes first, so an unset mode shows as manual, as MainForm treats any mode
            // but auto.
            modeBox = AddChoice("Mode:", 15, settings.SeedsMode, SettingsFile.SEEDS_MODE_MANUAL, SettingsFile.SEEDS_MODE_AUTO);
            formatBox = AddChoice("Output format:", 50, settings.OutputFormat, SettingsFile.SEEDS_FORMAT_HEX, SettingsFile.SEEDS_FORMAT_BASE32, SettingsFile.SEEDS_FORMAT_PSKC);

            MainForm.AddLabel(this, "Output file:", 85);
            filenameBox = new TextBox();
            filenameBox.Location = new Point(120, 85);
            filenameBox.Width = 228;
            filenameBox.Text = settings.OutputFilename;
            Controls.Add(filenameBox);

            // Timestep is matched as text, so a stored value other than 30 or 60 shows as 30 and
            // is saved as 30 on OK.
            timestepBox = AddChoice("Timestep:", 120, settings.Timestep.ToString(), "30", "60");
            hashBox = AddChoice("Hash function:", 155, settings.HashFunction, SettingsFile.HASH_FUNCTION_SHA1, SettingsFile.HASH_FUNCTION_SHA256);

            Button ok = new Button();
            ok.Text = "OK";
            ok.Location = new Point(172, 195);
            // The dialog closes only after the Click handler has run, so the values are written
            // before ShowDialog returns.
            ok.DialogResult = DialogResult.OK;
            ok.Click += OkButton_Click;
            Controls.Add(ok);
            AcceptButton = ok;

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Location = new Point(260, 195);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            CancelButton = cancel;
        }

        private ComboBox AddChoice(string label, int y, string value, params string[] choices)
        {
            ComboBox box = MainForm.AddComboBox(this, label, 120, y, 120);
            box.Items.AddRange(choices);
            // IndexOf gives -1 for an unknown or empty value, and Max turns that into the first
            // choice.
            box.SelectedIndex = Math.Max(0, Array.IndexOf(choices, value));
            return box;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            SettingsFile settings = SettingsFile.GetInstance();
            settings.SeedsMode = (string)modeBox.SelectedItem;
            settings.OutputFormat = (string)formatBox.SelectedItem;
            settings.OutputFilename = filenameBox.Text;
            // Parse gets only '30' or '60' here, because those are the only items.
            settings.Timestep = Int32.Parse((string)timestepBox.SelectedItem);
            settings.HashFunction = (string)hashBox.SelectedItem;
        }
    }
}
