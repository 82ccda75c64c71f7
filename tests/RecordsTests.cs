/*
 * Checks the two seeds file writers and Base32 on temporary files. Text records are appended after
 * existing lines and updated in place. PSKC replaces a file it cannot read and throws when asked
 * to update an unknown serial.
 */
using System;
using System.IO;
using Xunit;

namespace OTPTool.Tests
{
    /// <summary>
    /// The seeds files and the Base32 text that the records rest on.
    /// </summary>
    public class RecordsTests
    {
        [Fact]
        public void TextFileListsOnlySerialLinesAndUpdatesInPlace()
        {
            string filename = Path.GetTempFileName();
            // These lines must survive the writes and must not be listed as serials, even 'serial
            // SEED'.
            File.WriteAllText(filename, "# seeds\nserial SEED\n");
            TextFile.AddToken(filename, "1000000001", "AAAA");
            TextFile.AddToken(filename, "1000000002", "BBBB");
            TextFile.UpdateToken(filename, "1000000001", "CCCC");

            Assert.Equal(new string[] { "1000000001", "1000000002" }, TextFile.GetExistingTokenSerialNumbers(filename));
            // The update keeps the record's position, so 1000000001 stays before 1000000002.
            Assert.Equal(new string[] { "# seeds", "serial SEED", "1000000001 CCCC", "1000000002 BBBB" }, File.ReadAllLines(filename));

            Exception e = Assert.Throws<Exception>(() => TextFile.UpdateToken(filename + ".missing", "1000000001", "AAAA"));
            Assert.StartsWith("File not found", e.Message);
        }

        [Fact]
        public void PSKCReplacesAForeignFileAndUpdatesOnlyKnownSerials()
        {
            string filename = Path.GetTempFileName();
            File.WriteAllText(filename, "not a PSKC file");
            PSKC.AddToken(filename, "1000000001", new byte[] { 1, 2, 3 }, 30, Algorithm.TOTP_SHA_256);
            PSKC.UpdateToken(filename, "1000000001", new byte[] { 4, 5, 6 }, 60);

            string xml = File.ReadAllText(filename);
            Assert.DoesNotContain("not a PSKC file", xml);
            // The algorithm given to AddToken remains after an update that passes none.
            Assert.Contains("<Suite>HMAC-SHA256</Suite>", xml);
            // Bytes 4, 5, 6 in base64 are 'BAUG', so the update replaced the secret, and the
            // interval became 60.
            Assert.Contains("<Secret><PlainValue>BAUG</PlainValue></Secret>", xml);
            Assert.Contains("<TimeInterval><PlainValue>60</PlainValue></TimeInterval>", xml);
            Assert.Equal(new string[] { "1000000001" }, PSKC.GetExistingTokenSerialNumbers(filename));

            Exception e = Assert.Throws<Exception>(() => PSKC.UpdateToken(filename, "1000000002", new byte[] { 1 }, 30));
            Assert.StartsWith("Cannot update token 1000000002", e.Message);
        }

        [Theory]
        [InlineData("f", "MY======")]
        [InlineData("fooba", "MZXW6YTB")]
        [InlineData("foobar", "MZXW6YTBOI======")]
        public void Base32BackAndForth(string text, string base32)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
            Assert.Equal(base32, Base32.ToBase32String(bytes));
            // Decoding is checked on lower case without padding.
            Assert.Equal(bytes, Base32.FromBase32String(base32.ToLowerInvariant().TrimEnd('=')));
            // '1' is outside the alphabet, so the check fails.
            Assert.False(Base32.IsBase32String(base32 + "1"));
        }
    }
}
