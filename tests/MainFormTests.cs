/*
 * Runs MainForm.ProgramToken directly with CommAPI_1 and checks the returned status and what is
 * printed to stderr during the call. The output is caught by pointing file descriptor 2 at a temp
 * file. The auto mode test checks that the seeds file keeps one record per serial over repeated
 * programming. The manual test shows a QR code in a second window so the screen capture finds it.
 * Both tests change the shared SettingsFile instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZXing;
using ZXing.Common;

using OTPTool.frontend;

namespace OTPTool.Tests
{
    /// <summary>
    /// Programming a token through the code that MainForm's Program token button runs, on the
    /// readers' stand-ins and under Xvfb.
    /// </summary>
    public class MainFormTests
    {
        const string READER = "Stub Reader 0";

        [DllImport("libc")]
        static extern int dup(int fd);

        [DllImport("libc")]
        static extern int dup2(int fd, int fd2);

        [DllImport("libc")]
        static extern int close(int fd);

        [DllImport("libc")]
        static extern int open(string path, int flags);

        /// <summary>
        /// Write-only flag for open. GetTempFileName has already created the file, so no create
        /// flag is needed.
        /// </summary>
        const int O_WRONLY = 1;

        /// <summary>
        /// What the stand-ins print to stderr while the action runs.
        /// </summary>
        static string StubOutput(Action action)
        {
            string path = Path.GetTempFileName();
            // Saves stderr so it can be restored in the finally block even when the action throws.
            int saved = dup(2);
            int fd = open(path, O_WRONLY);
            dup2(fd, 2);
            // Descriptor 2 now refers to the file, so the extra descriptor is closed.
            close(fd);
            try
            {
                action();
            }
            finally
            {
                dup2(saved, 2);
                close(saved);
            }
            // Read only after stderr is restored, so nothing more is written to the file.
            return File.ReadAllText(path);
        }

        [Theory]
        [InlineData(SettingsFile.SEEDS_FORMAT_PSKC)]
        [InlineData(SettingsFile.SEEDS_FORMAT_BASE32)]
        public void AutoModeRecordsTheSeedOfEachSerialOnce(string format)
        {
            // A new path on each run, so the file starts with no records.
            string filename = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + format);
            SettingsFile settings = SettingsFile.GetInstance();
            settings.SeedsMode = SettingsFile.SEEDS_MODE_AUTO;
            settings.OutputFormat = format;
            settings.OutputFilename = filename;
            settings.Timestep = 60;
            settings.HashFunction = SettingsFile.HASH_FUNCTION_SHA1;

            using (MainForm form = new MainForm())
            {
                string output = StubOutput(() => Assert.EndsWith("Token 1000000001 programmed; its seed is recorded in " + filename + ".", form.ProgramToken(new CommAPI_1(), READER)));
                string first = File.ReadAllText(filename);
                // The 40 hex characters after 'seed=' are the 20-byte seed the token got. The file
                // must hold it as base64 in PSKC or as Base32 text.
                byte[] seed = Util.HexStringToByteArray(output.Substring(output.IndexOf("seed=") + 5, 40));
                Assert.Contains(format == SettingsFile.SEEDS_FORMAT_PSKC ? Convert.ToBase64String(seed) : Base32.ToBase32String(seed), first);
                Assert.Contains("period=60", output);

                // A second serial adds a second record. Then 1000000001 is programmed again and
                // must update its own record.
                CommAPITests.setenv("STUB_SERIAL", "1000000002", 1);
                form.ProgramToken(new CommAPI_1(), READER);
                CommAPITests.unsetenv("STUB_SERIAL");
                string second = File.ReadAllText(filename);
                form.ProgramToken(new CommAPI_1(), READER);
                string third = File.ReadAllText(filename);

                // The new random seed for 1000000001 changes the file, while the serial list below
                // stays at two.
                Assert.NotEqual(second, third);
            }
            List<string> serials = format == SettingsFile.SEEDS_FORMAT_PSKC ? PSKC.GetExistingTokenSerialNumbers(filename) : TextFile.GetExistingTokenSerialNumbers(filename);
            Assert.Equal(new string[] { "1000000001", "1000000002" }, serials);
        }

        [Fact]
        public void ManualModeProgramsTheSeedOfTheQRCodeOnScreen()
        {
            SettingsFile.GetInstance().SeedsMode = SettingsFile.SEEDS_MODE_MANUAL;
            BarcodeWriter writer = new BarcodeWriter();
            writer.Format = BarcodeFormat.QR_CODE;
            writer.Options = new EncodingOptions { Width = 300, Height = 300 };

            using (MainForm form = new MainForm())
            using (Form page = new Form())
            {
                PictureBox picture = new PictureBox();
                picture.Dock = DockStyle.Fill;
                page.Controls.Add(picture);
                page.StartPosition = FormStartPosition.Manual;
                // Placed on the primary screen, so the capture in ReadQRCode includes it.
                page.Bounds = new Rectangle(450, 50, 320, 320);
                page.Show();

                picture.Image = writer.Write("otpauth://totp/Example:alice?secret=JBFHX9CSUMMI2IFV&period=60");
                // Repaints and pumps messages, so the code is drawn before the capture.
                Paint(page);
                string output = StubOutput(() => Assert.EndsWith("Token 1000000001 programmed.", form.ProgramToken(new CommAPI_1(), READER)));
                // The secret's bytes and the period from the URL reach the token.
                Assert.Contains("seed=48656C6C6F21DEADBEEF period=60", output);

                picture.Image = writer.Write("otpauth://totp/Example:alice?secret=JBFHX9CSUMMI2IFV&algorithm=SHA256");
                Paint(page);
                // The SHA-256 URL parses, but CommAPI_1 refuses that algorithm before burning.
                Exception e = Assert.Throws<Exception>(() => form.ProgramToken(new CommAPI_1(), READER));
                Assert.Equal("TOTP (SHA-256) is not supported by this token type.", e.Message);
            }
        }

        static void Paint(Form page)
        {
            // Ten rounds of 50 ms give the display time to draw the image.
            for (int i = 0; i < 10; i++)
            {
                page.Refresh();
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }
    }
}
