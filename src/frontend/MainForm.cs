/*
 * Builds the main window and runs all token work through one ICommAPI, chosen by the token type
 * list: listing readers, reading token info and programming. Programming first gets a time from
 * NTP or the clock. In auto mode it then burns a fresh random seed with the settings' timestep and
 * hash and records it in the seeds file. In any other mode it burns the seed of an otpauth QR code
 * captured from the screen. commAPI is replaced on every type change, and each button turns
 * exceptions into a message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;

using ZXing;

namespace OTPTool.frontend
{
    /// <summary>
    /// The main window: the token type, the reader it is on, what the token reports, and
    /// programming it.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Passed to Util.GetNTPTime as its timeout. When it runs out, the local clock is used.
        /// </summary>
        private const int NTP_TIMEOUT_MILLIS = 3000;
        /// <summary>
        /// Random seed size in bytes, which is 40 hex characters as sent to the token.
        /// </summary>
        private const int SEED_LENGTH = 20;

        private ComboBox tokenTypeBox;
        private ComboBox readerBox;
        private Label statusLabel;

        /// <summary>
        /// Rebuilt on each token type change; the reader list is then refilled from the new
        /// adapter.
        /// </summary>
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
            // Set by hand because the selection above happens before the change handler is
            // attached.
            commAPI = CreateCommAPI((TokenType)tokenTypeBox.SelectedItem);
            // Attached only now, so that construction does not list readers; OnLoad does that.
            tokenTypeBox.SelectedIndexChanged += TokenTypeBox_SelectedIndexChanged;

            readerBox = AddComboBox(this, "Reader:", 100, 50, 200);
            AddButton("Refresh", 310, 49, delegate { RefreshReaders(); });

            AddButton("Read token", 12, 90, ReadButton_Click);
            AddButton("Program token", 122, 90, ProgramButton_Click);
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
                    // Every type other than C200M uses CommAPI_1.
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
            // DropDownList allows no typed text, so SelectedItem is one of the items or null.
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
            // Cleared first, so a failed ListDevices leaves the list empty and the no-reader
            // status is shown.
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
                // With no reader selected, SelectedItem is null when the Read and Program buttons
                // pass it on.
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
                // 'serial' must be present. 'alg' and 'ver' are shown only when the adapter
                // reports them; CommAPI_1 reports all three in the tests.
                Dictionary<string, object> info = commAPI.ReadTokenInfo((string)readerBox.SelectedItem);
                string text = "Serial number: " + info["serial"];
                if (info.ContainsKey("alg"))
                {
                    // alg is stored as a boxed Algorithm and must be unboxed as one.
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

        private void ProgramButton_Click(object sender, EventArgs e)
        {
            // Cleared first, so a failure leaves no earlier status on screen.
            statusLabel.Text = "";
            try
            {
                statusLabel.Text = ProgramToken(commAPI, (string)readerBox.SelectedItem);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Programs the token on the reader: in auto mode with a new seed, which is then recorded
        /// in the seeds file, else with the seed of the QR code on the screen. Returns what the
        /// window shows.
        /// </summary>
        internal string ProgramToken(ICommAPI api, string reader)
        {
            string status = "";
            DateTime time;
            try
            {
                // On any NTP failure, the UTC clock is used and the returned status says so.
                time = Util.GetNTPTime(NTP_TIMEOUT_MILLIS);
            }
            catch (Exception)
            {
                time = DateTime.UtcNow;
                status = "Network time unavailable: the computer's clock (UTC) was used.\n";
            }

            SettingsFile settings = SettingsFile.GetInstance();
            // Any mode other than auto, including an unset one, takes the seed from the screen.
            // This path writes nothing to the seeds file.
            if (settings.SeedsMode != SettingsFile.SEEDS_MODE_AUTO)
            {
                // FromOTPAuthURL throws for URLs it cannot program, and ReadQRCode throws when no
                // code is found. Both reach the button's catch.
                OTPSettings otp = OTPSettings.FromOTPAuthURL(ReadQRCode());
                return status + "Token " + BurnSeed(api, reader, otp.seed, otp.timestep, otp.algorithm, time) + " programmed.";
            }

            byte[] seed = new byte[SEED_LENGTH];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                // A cryptographic random source fills all 20 bytes of the token's secret.
                rng.GetBytes(seed);
            }
            int timestep = settings.Timestep;
            // Any hash setting other than SHA-256 maps to SHA-1.
            Algorithm algorithm = settings.HashFunction == SettingsFile.HASH_FUNCTION_SHA256 ? Algorithm.TOTP_SHA_256 : Algorithm.TOTP_SHA_1;
            string serial = BurnSeed(api, reader, seed, timestep, algorithm, time);
            // Recorded only after BurnSeed returns, so a failed burn writes no record. The serial
            // the token reports is the record's key.
            RecordSeed(settings, serial, seed, timestep, algorithm);
            return status + "Token " + serial + " programmed; its seed is recorded in " + settings.OutputFilename + ".";
        }

        private static string BurnSeed(ICommAPI api, string reader, byte[] seed, int timestep, Algorithm algorithm, DateTime time)
        {
            // Checked before anything is sent to the reader. For example, SHA-256 on CommAPI_1
            // fails here.
            if (Array.IndexOf(api.SupportedAlgorithms(), algorithm) == -1)
            {
                throw new Exception(algorithm.GetFriendlyString() + " is not supported by this token type.");
            }
            string serial = "";
            // The seed goes as hex and the code length as six digits. The adapter fills serial
            // through ref.
            api.BurnSeed(reader, Util.ByteArrayToHexString(seed), (uint)timestep, 6, algorithm, time, ref serial);
            return serial;
        }

        /// <summary>
        /// Records the seed under the serial in the seeds file, updating the serial's record where
        /// the file has one already.
        /// </summary>
        private static void RecordSeed(SettingsFile settings, string serial, byte[] seed, int timestep, Algorithm algorithm)
        {
            string filename = settings.OutputFilename;
            // PSKC takes the raw seed and timestep; the other formats store one text line per
            // serial.
            if (settings.OutputFormat == SettingsFile.SEEDS_FORMAT_PSKC)
            {
                // Updating an existing serial keeps a single record when the same token is
                // programmed again.
                if (PSKC.GetExistingTokenSerialNumbers(filename).Contains(serial))
                {
                    PSKC.UpdateToken(filename, serial, seed, timestep);
                }
                else
                {
                    PSKC.AddToken(filename, serial, seed, timestep, algorithm);
                }
                return;
            }

            // Any format other than Base32 is written as hex.
            string text = settings.OutputFormat == SettingsFile.SEEDS_FORMAT_BASE32 ? Base32.ToBase32String(seed) : Util.ByteArrayToHexString(seed);
            if (TextFile.GetExistingTokenSerialNumbers(filename).Contains(serial))
            {
                TextFile.UpdateToken(filename, serial, text);
            }
            else
            {
                TextFile.AddToken(filename, serial, text);
            }
        }

        /// <summary>
        /// Captures the primary screen and decodes the QR code on it.
        /// </summary>
        private static string ReadQRCode()
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            using (Bitmap screen = new Bitmap(bounds.Width, bounds.Height))
            {
                using (Graphics g = Graphics.FromImage(screen))
                {
                    // Copies the whole primary screen only, so a code on another monitor is not
                    // seen.
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }
                BarcodeReader barcodeReader = new BarcodeReader();
                barcodeReader.Options.PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE };
                Result result = barcodeReader.Decode(screen);
                // Decode returns null when it finds no QR code; this turns into the error shown to
                // the user.
                if (result == null)
                {
                    throw new Exception("No QR code was found on the screen.");
                }
                return result.Text;
            }
        }

        private void SettingsButton_Click(object sender, EventArgs e)
        {
            using (SettingsForm form = new SettingsForm())
            {
                // Modal. ProgramToken reads SettingsFile again on each run, so nothing is passed
                // back here.
                form.ShowDialog(this);
            }
        }
    }
}
