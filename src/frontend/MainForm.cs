using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace OTPTool.frontend
{
    /// <summary>
    /// The main window: the token type, the reader it is on and what the token reports.
    /// </summary>
    class MainForm : Form
    {
        private ComboBox tokenTypeBox;
        private ComboBox readerBox;
        private Label statusLabel;

        private ICommAPI commAPI;

        public MainForm()
        {
            Text = "OTPTool";
            ClientSize = new Size(420, 230);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            tokenTypeBox = AddComboBox(this, "Token type:", 100, 15, 200);
            foreach (TokenType type in Enum.GetValues(typeof(TokenType)))
            {
                tokenTypeBox.Items.Add(type);
            }
            tokenTypeBox.SelectedIndex = 0;
            commAPI = CreateCommAPI((TokenType)tokenTypeBox.SelectedItem);
            tokenTypeBox.SelectedIndexChanged += TokenTypeBox_SelectedIndexChanged;

            readerBox = AddComboBox(this, "Reader:", 100, 50, 200);
            AddButton("Refresh", 310, 49, delegate { RefreshReaders(); });

            AddButton("Read token", 12, 90, ReadButton_Click);
            AddButton("Settings...", 310, 90, SettingsButton_Click);

            statusLabel = new Label();
            statusLabel.Location = new Point(12, 130);
            statusLabel.Size = new Size(396, 90);
            Controls.Add(statusLabel);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RefreshReaders();
        }

        private static ICommAPI CreateCommAPI(TokenType type)
        {
            switch (type)
            {
                case TokenType.C200M:
                    return new CommAPI_c200m();
                default:
                    return new CommAPI_1();
            }
        }

        /// <summary>
        /// A label at the left of a row and a drop-down list at x on the same row; the settings
        /// dialog lays out its rows with these too.
        /// </summary>
        internal static void AddLabel(Control parent, string text, int y)
        {
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(12, y + 3);
            label.AutoSize = true;
            parent.Controls.Add(label);
        }

        internal static ComboBox AddComboBox(Control parent, string label, int x, int y, int width)
        {
            AddLabel(parent, label, y);
            ComboBox box = new ComboBox();
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.Location = new Point(x, y);
            box.Width = width;
            parent.Controls.Add(box);
            return box;
        }

        private void AddButton(string text, int x, int y, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.Location = new Point(x, y);
            button.Width = 98;
            button.Click += click;
            Controls.Add(button);
        }

        private void ShowError(string message)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void TokenTypeBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            commAPI = CreateCommAPI((TokenType)tokenTypeBox.SelectedItem);
            RefreshReaders();
        }

        private void RefreshReaders()
        {
            readerBox.Items.Clear();
            statusLabel.Text = "";
            try
            {
                readerBox.Items.AddRange(commAPI.ListDevices());
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }

            if (readerBox.Items.Count > 0)
            {
                readerBox.SelectedIndex = 0;
            }
            else
            {
                statusLabel.Text = "No reader found.";
            }
        }

        private void ReadButton_Click(object sender, EventArgs e)
        {
            try
            {
                Dictionary<string, object> info = commAPI.ReadTokenInfo((string)readerBox.SelectedItem);
                string text = "Serial number: " + info["serial"];
                if (info.ContainsKey("alg"))
                {
                    text += "\nAlgorithm: " + ((Algorithm)info["alg"]).GetFriendlyString();
                }
                if (info.ContainsKey("ver"))
                {
                    text += "\nVersion: " + info["ver"];
                }
                statusLabel.Text = text;
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private void SettingsButton_Click(object sender, EventArgs e)
        {
            using (SettingsForm form = new SettingsForm())
            {
                form.ShowDialog(this);
            }
        }
    }
}
