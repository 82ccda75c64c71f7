/*
 * Keeps a PSKC XML key container file of TOTP token entries, working on the raw text with string
 * searches and fixed templates rather than an XML parser. AddToken first calls CheckForNewFile so
 * the file exists and starts with the container header, then splices a filled-in KeyPackage in
 * front of the closing tag. UpdateToken finds an existing entry by its exact SerialNo element and
 * rewrites its Secret and TimeInterval in place, while GetExistingTokenSerialNumbers lists every
 * serial found. Files are read and written as ASCII, and seeds are stored Base64-encoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OTPTool
{
    internal class PSKC
    {
        /// <summary>
        /// Makes sure the file exists and holds the container header within its first 1024 bytes. A
        /// file lacking the header is replaced by an empty container, and its content is discarded.
        /// </summary>
        private static void CheckForNewFile(string filename)
        {
            if (File.Exists(filename))
            {
                using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    byte[] buff = new byte[1024];
                    fs.Read(buff, 0, buff.Length);
                    string header = Encoding.ASCII.GetString(buff);
                    if (!header.Contains(PREAMBLE))
                    {
                        // Overwrite with empty file since we don't know what the content is
                        fs.Position = 0;
                        buff = Encoding.ASCII.GetBytes(PREAMBLE + POSTAMBLE);
                        fs.Write(buff, 0, buff.Length);
                        fs.SetLength(fs.Position);
                    }
                }
            }
            else
            {
                // Create new PSKC file
                using (StreamWriter sw = File.AppendText(filename))
                {
                    // A new file gets the header and closing tag on one line, followed by a
                    // newline.
                    sw.WriteLine(PREAMBLE + POSTAMBLE);
                }
            }
        }

        /// <summary>
        /// Returns serials in file order, duplicates included, by pairing each "&lt;SerialNo&gt;"
        /// with the next "&lt;/SerialNo&gt;"; "&lt;SerialNo&gt;123&lt;/SerialNo&gt;" yields "123".
        /// A missing file gives an empty list.
        /// </summary>
        public static List<String> GetExistingTokenSerialNumbers(String filename)
        {
            if (!File.Exists(filename))
            {
                return new List<string>();
            }
            List<String> result = new List<string>();

            String xml = File.ReadAllText(filename);
            int pos = 0;
            while ((pos = xml.IndexOf("<SerialNo>", pos)) != -1)
            {
                int pos2 = xml.IndexOf("</SerialNo>", pos);
                if (pos2 == -1)
                {
                    throw new Exception("Missing serial number end tag in " + filename);
                }
                // Moving past the opening tag both marks where the serial text starts and makes
                // the next IndexOf search begin beyond this match, so the loop ends once no
                // further tag exists.
                pos += "<SerialNo>".Length;
                String sn = xml.Substring(pos, pos2 - pos);
                result.Add(sn);
            }

            return result;
        }

        /// <summary>
        /// Rewrites the Secret and TimeInterval of the entry whose SerialNo equals serialNumber
        /// exactly; the Suite and the other elements stay as they were.
        /// </summary>
        public static void UpdateToken(String filename, String serialNumber, byte[] seed, int timestep)
        {
            if (!File.Exists(filename))
            {
                throw new Exception("File not found (" + filename + ")");
            }

            FileStream fs = null;
            try
            {
                fs = File.Open(filename, FileMode.Open, FileAccess.ReadWrite);
                byte[] buff = new byte[fs.Length];
                fs.Read(buff, 0, buff.Length);
                String xml = Encoding.ASCII.GetString(buff);
                int pos = xml.IndexOf("<SerialNo>" + serialNumber + "</SerialNo>");
                if (pos == -1)
                {
                    throw new Exception("Cannot update token " + serialNumber + ". Entry not found in " + filename);
                }
                // The edited span runs from the serial element to the next closing KeyPackage, so
                // only a Secret and TimeInterval found after the serial are replaced.
                int endPos = xml.IndexOf("</KeyPackage>", pos);
                String keyPackage = xml.Substring(pos, endPos - pos);
                StringBuilder keyPackageNew = new StringBuilder(keyPackage);

                // Replace Secret
                int tsSt = keyPackageNew.ToString().IndexOf("<Secret>");
                int tsEnd = keyPackageNew.ToString().IndexOf("</Secret>") + "</Secret>".Length;
                keyPackageNew.Remove(tsSt, tsEnd - tsSt);
                // The replacement goes on one line without the template's indentation; a 20-byte
                // seed becomes a 28-character Base64 value.
                keyPackageNew.Insert(tsSt, "<Secret><PlainValue>" + Convert.ToBase64String(seed) + "</PlainValue></Secret>");

                // Replace TimeInterval
                int tiSt = keyPackageNew.ToString().IndexOf("<TimeInterval>");
                int tiEnd = keyPackageNew.ToString().IndexOf("</TimeInterval>") + "</TimeInterval>".Length;
                keyPackageNew.Remove(tiSt, tiEnd - tiSt);
                keyPackageNew.Insert(tiSt, "<TimeInterval><PlainValue>" + timestep + "</PlainValue></TimeInterval>");

                // Replace swaps every occurrence of the old span, and that span starts with this
                // serial's element.
                xml = xml.Replace(keyPackage, keyPackageNew.ToString());

                // Truncate the original file
                fs.Position = 0;
                byte[] buffnew = Encoding.ASCII.GetBytes(xml);
                fs.Write(buffnew, 0, buffnew.Length);
                // SetLength drops leftover bytes when the new text is shorter than the old.
                fs.SetLength(fs.Position);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Appends a TOTP entry just before the closing KeyContainer tag, creating or resetting the
        /// file first.
        /// </summary>
        public static void AddToken(String filename, String serialNumber, byte[] seed, int timestep, Algorithm a)
        {
            CheckForNewFile(filename);
            FileStream fs = null;

            try
            {
                fs = File.Open(filename, FileMode.Open, FileAccess.ReadWrite);
                // Only the last 100 bytes are read, so the closing tag must lie within them; a
                // file with more trailing content fails with the exception below.
                long startOffset = fs.Seek(Math.Max(fs.Length - 100, 0), SeekOrigin.Begin);
                byte[] buff = new byte[fs.Length - startOffset];
                fs.Read(buff, 0, buff.Length);
                String xml = Encoding.ASCII.GetString(buff);
                int pos = xml.IndexOf(POSTAMBLE);
                if (pos == -1)
                {
                    throw new Exception("PSKC container end tag not found");
                }
                // Writing from the closing tag's offset overwrites that tag and anything after it,
                // and the new text ends with the closing tag again.
                fs.Seek(startOffset + pos, SeekOrigin.Begin);

                // TOTP_SHA_1 maps to HMAC-SHA1; every other value, including TOTP_SHA_512, maps to
                // HMAC-SHA256.
                String algorithm = a == Algorithm.TOTP_SHA_1 ? ALG_SHA1 : ALG_SHA256;

                String token = TOTP_TOKEN;
                token = token.Replace(SERIAL_PLACEHOLDER, serialNumber);
                token = token.Replace(SEED_PLACEHOLDER, Convert.ToBase64String(seed));
                token = token.Replace(ALGORITHM_PLACEHOLDER, algorithm);
                token = token.Replace(TIMESTEP_PLACEHOLDER, timestep.ToString());

                token += POSTAMBLE; // to close PSKC element

                buff = Encoding.ASCII.GetBytes(token);
                fs.Write(buff, 0, buff.Length);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// CheckForNewFile searches for this exact text, so changing it would make existing files
        /// fail the check and be overwritten with an empty container.
        /// </summary>
        private const string PREAMBLE = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><KeyContainer Version=\"1.0\" xmlns=\"urn:ietf:params:xml:ns:keyprov:pskc\">";
        private const string POSTAMBLE = "</KeyContainer>";

        /// <summary>
        /// Markers that AddToken replaces in TOTP_TOKEN; the serial fills both SerialNo and the Key
        /// Id.
        /// </summary>
        private const string SERIAL_PLACEHOLDER = "##SERIAL##";
        private const string SEED_PLACEHOLDER = "##SEED##";
        private const string ALGORITHM_PLACEHOLDER = "##ALG##";
        private const string TIMESTEP_PLACEHOLDER = "##TS##";

        /* HOTP token, kept for reference */
        private const string HOTP_TOKEN =
            "\n <KeyPackage> \n" +
            "  <DeviceInfo>\n" +
            "   <Manufacturer>Tokenworks</Manufacturer>\n" +
            "   <SerialNo>##SERIAL##</SerialNo>\n" +
            "  </DeviceInfo>\n" +
            "  <Key Algorithm=\"urn:ietf:params:xml:ns:keyprov:pskc:hotp\" Id=\"##SERIAL##\">\n" +
            "   <AlgorithmParameters>\n" +
            "    <ResponseFormat Encoding=\"DECIMAL\" Length=\"6\"/>\n" +
            "   </AlgorithmParameters>\n" +
            "   <Data>\n" +
            "    <Secret>\n" +
            "     <PlainValue>##SEED##</PlainValue>\n" +
            "    </Secret>\n" +
            "    <Counter>\n" +
            "     <PlainValue>0</PlainValue>\n" +
            "    </Counter>\n" +
            "   </Data>\n" +
            "  </Key>\n" +
            " </KeyPackage>\r\n";
        /* TOTP token */
        private const string TOTP_TOKEN =
            "\n <KeyPackage>\n" +
            "  <DeviceInfo>\n" +
            "   <Manufacturer>Tokenworks</Manufacturer>\n" +
            "   <SerialNo>##SERIAL##</SerialNo>\n" +
            "  </DeviceInfo>\n" +
            "  <Key Algorithm=\"urn:ietf:params:xml:ns:keyprov:pskc:totp\" Id=\"##SERIAL##\">\n" +
            "   <AlgorithmParameters>\n" +
            "    <Suite>##ALG##</Suite>\n" +
            "    <ResponseFormat Encoding=\"DECIMAL\" Length=\"6\"/>\n" +
            "   </AlgorithmParameters>\n" +
            "   <Data>\n" +
            "    <Secret>\n" +
            "     <PlainValue>##SEED##</PlainValue>\n" +
            "    </Secret>\n" +
            "    <TimeInterval>\n" +
            "     <PlainValue>##TS##</PlainValue>\n" +
            "    </TimeInterval>\n" +
            "   </Data>\n" +
            "  </Key>\n" +
            " </KeyPackage>\r\n";

        /// <summary>
        /// Suite values written into new entries, separate from the OTPSettings constants of the
        /// same names.
        /// </summary>
        const string ALG_SHA1 = "HMAC-SHA1";
        const string ALG_SHA256 = "HMAC-SHA256";

        const int C200_TIMESTEP = 60;
        const int C200MINI_TIMESTEP = 30;
        const int TOTP_CARD_TIMESTEP = 60;
    }
}
