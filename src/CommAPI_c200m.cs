/*
 * Implements ICommAPI for a second token type. Reader discovery goes straight through the Windows
 * smart-card API in winscard.dll, while token operations use OTPTool2.dll, where zero means
 * success. BurnSeed reads the serial, verifies the token with the value from T(), configures
 * algorithm and step, sets the clock, and writes the seed. It stops with an exception at the first
 * nonzero status. Each native call takes the reader name, so no connection state is kept between
 * calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;

namespace OTPTool
{
    class CommAPI_c200m : ICommAPI
    {
        // Error codes
        const int COMMUNICATION_FAILED      = 0x01;
        const int UNCONNECTED              = 0x02;
        const int SELECT_CARD_FAILED       = 0x03;
        const int NO_SEED                  = 0x1003;
        const int INVALID_SEED_LEN         = 0x1004;
        const int INVALID_SEED_HEX         = 0x1005;
        const int INVALID_CONFIG_PARAMS    = 0x1006;
        const int INVALID_TIME             = 0x2001;
        const int BUFFER_TOO_SMALL         = 0x2002;

        // API algorithm names
        const string ALG_SHA1        = "SHA1";
	    const string ALG_SHA256      = "SHA256";




        const string DLLName = "OTPTool2.dll";

        /// <summary>
        /// Passed to CardConfig as its standby argument.
        /// </summary>
        const int STANDBY_TIME_SECONDS = 15;

        const uint SCARD_S_SUCCESS = 0x00000000;
        const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;

        const int SCARD_SCOPE_USER = 0; // Scope is user space

        [DllImport(DLLName, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int CardReadSnAndTime(string reader, [MarshalAs(UnmanagedType.LPArray)] byte[] pSN, ref int snLen, [MarshalAs(UnmanagedType.LPArray)] byte[] pTime, ref int timeLen);

        [DllImport(DLLName, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int CardVerify(string reader, string t);

        [DllImport(DLLName, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int CardSetTime(string reader, string t, string pszTime, int nKeyLimit);

        [DllImport(DLLName, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int CardBurnSeed(string reader, string t, [MarshalAs(UnmanagedType.LPArray)] byte[] hexSeed, int nSeedLen);

        [DllImport(DLLName, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int CardConfig(string reader, string t, string szAlg, uint nStep, int nStandby, string pszTime, int nKeyLimit);

        [DllImport("winscard.dll")]
        static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        static extern uint SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);
        
        [DllImport("winscard.dll")]
        static extern uint SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// Algorithms without a mapping become an empty string, which is passed on to CardConfig
        /// unchanged.
        /// </summary>
        string OurAlgToApiAlg(Algorithm a) {
            switch(a) {
                case Algorithm.TOTP_SHA_1:      return ALG_SHA1;
                case Algorithm.TOTP_SHA_256:    return ALG_SHA256;
                default:                        return "";
            }
        }

        /// <summary>
        /// Several native codes share a message: the three connection codes map to one
        /// communication message and the three seed codes to one seed-format message.
        /// </summary>
        static string MessageForCommError(uint error)
        {
            string message = "";
            switch (error)
            {
                case SCARD_S_SUCCESS:
                    message = "Success";
                    break;
                case COMMUNICATION_FAILED:
                case UNCONNECTED:
                case SELECT_CARD_FAILED:
                    message = "Failed to communicate with the card.\nPlease ensure a card is present and that it is switched on.";
                    break;
                case NO_SEED:
                case INVALID_SEED_LEN:
                case INVALID_SEED_HEX:
                    message = "Invalid seed format.";
                    break;
                case INVALID_TIME:
                    message = "Invalid time format.";
                    break;
                case BUFFER_TOO_SMALL:
                    message = "Memory allocation failed.";
                    break;
                default:
                    message = string.Format("An error occurred (Error 0x{0:X})", error);
                    break;

            }

            return message;
        }

        public string[] ListDevices()
        {
            IntPtr context = IntPtr.Zero;
            uint result = 0;
            uint bufferSize = 0;
            // Starts as an empty array and is replaced once the required size is known.
            byte[] readers = new byte[bufferSize];

            try {
                result = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out context);
                if (result != SCARD_S_SUCCESS)
                {
                    throw new Exception("Failed to establish smart card communication context ("+ result.ToString("X") + ")");
                }
                // The first call passes a null buffer only to learn the required length of the
                // multi-string in bufferSize.
                result = SCardListReaders(context, null, null, ref bufferSize);
                // "No readers available" is accepted here so that an empty list is returned
                // instead of an exception.
                if (result != SCARD_S_SUCCESS && result != SCARD_E_NO_READERS_AVAILABLE)
                {
                    throw new Exception("Failed to get card reader list (Error: " + result.ToString("X") + ")");
                }

                // The second call fills a buffer of exactly the reported size.
                readers = new byte[bufferSize];
                result = SCardListReaders(context, null, readers, ref bufferSize);
                if (result != SCARD_S_SUCCESS && result != SCARD_E_NO_READERS_AVAILABLE)
                {
                    throw new Exception("Failed to get card reader list (Error: " + result.ToString("X") + ")");
                }
            }
            finally {
                // The context is released in finally, so it is freed even when a listing call
                // throws.
                if(context != IntPtr.Zero) {
                    SCardReleaseContext(context);
                }
            }

            ASCIIEncoding enc = new ASCIIEncoding();
            string s = enc.GetString(readers);
            // The multi-string separates names with NUL and ends with an extra NUL, so splitting
            // yields empty entries that the filter drops.
            string [] split = s.Split('\0');
            return Array.FindAll(split, r => r.Length > 0);
        }

        /// <summary>
        /// Unlike CommAPI_1, only the serial key is filled; alg, ver, rnd and rtcType are absent
        /// from this dictionary.
        /// </summary>
        public Dictionary<string, object> ReadTokenInfo(string reader)
        {
            int nError = 0;


            int serialNumberBufferLen = 30;
            byte[] serialNumberBuffer = new byte[serialNumberBufferLen];
            int timeValueBufferLen = 30;
            byte[] timeValueBuffer = new byte[timeValueBufferLen];
            // Both buffers are 30 bytes, and their lengths are passed by reference so the native
            // side can read and update them.
            nError = CardReadSnAndTime(reader, serialNumberBuffer, ref serialNumberBufferLen, timeValueBuffer, ref timeValueBufferLen);
            if (nError != 0)
            {
                throw new Exception("Failed to read token information (0x" + nError.ToString("X") + ")");
            }
            Dictionary<string, object> info = new Dictionary<string, object>();
            // The whole 30-byte buffer is decoded as ASCII regardless of the length written back,
            // and Util.Trim is applied to the result.
            info["serial"] = Util.Trim(Encoding.ASCII.GetString(serialNumberBuffer));

            return info;
        }

        /// <summary>
        /// Order matters: the serial is read, the token is verified with T(), then config, time and
        /// seed are written. A failure at any step throws and skips the later steps.
        /// </summary>
        public void BurnSeed(string reader, string hexSeed, uint timestep, uint otplen, Algorithm algorithm, DateTime time, ref string serialNumber)
        {
            int nError = 0;

            Dictionary<string, object> tokenInfo = ReadTokenInfo(reader);

            // Every later Card* call passes the same value from T().
            nError = CardVerify(reader, T());
            if (nError != 0)
            {
                throw new Exception("Token verification failed (0x" + nError.ToString("X8") + ")");
            }

            // Produces a zero-padded "yyyy/MM/dd/HH/mm/ss" string from the DateTime's own fields,
            // with no time-zone conversion. A single-digit month or second is padded to two
            // digits.
            string timeValue = string.Format("{0:D4}/{1:D2}/{2:D2}/{3:D2}/{4:D2}/{5:D2}", time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second);

            // The time argument here is null; the clock is set separately by CardSetTime below.
            nError = CardConfig(reader, T(), OurAlgToApiAlg(algorithm), timestep, STANDBY_TIME_SECONDS, null, -1);
            if (nError != 0)
            {
                throw new Exception("Failed to configure the token (0x" + nError.ToString("X8") + ")");
            }

            nError = CardSetTime(reader, T(), timeValue, -1);
            if (nError != 0)
            {
                throw new Exception("Failed to configure the time (0x" + nError.ToString("X8") + ")");
            }

            // The byte count is the hex length halved by integer division, e.g. 40 hex characters
            // give 20.
            nError = CardBurnSeed(reader, T(), Util.HexStringToByteArray(hexSeed), hexSeed.Length/2);
            if (nError != 0)
            {
                throw new Exception("Failed to program the token (0x" + nError.ToString("X8") + ")");
            }

            // The serial comes from the read made before any write, so it reflects the token as it
            // was first read.
            serialNumber = (string)tokenInfo["serial"];
        }

        public Algorithm[] SupportedAlgorithms()
        {
            // Lists the two algorithms that OurAlgToApiAlg maps to a name.
            return new Algorithm[] { Algorithm.TOTP_SHA_1, Algorithm.TOTP_SHA_256 };
        }

        /// <summary>
        /// Builds the value passed as t to CardVerify, CardConfig, CardSetTime and CardBurnSeed. It
        /// takes sixteen bytes from Util.BYTES at fixed indices, in the listed order, and
        /// hex-encodes them with Util.ByteArrayToHexString. It is rebuilt on every call.
        /// </summary>
        string T() {
            byte[] bytesT = new byte[] { Util.BYTES[31], Util.BYTES[1], Util.BYTES[8], Util.BYTES[17], Util.BYTES[30], Util.BYTES[22], Util.BYTES[3], Util.BYTES[10], Util.BYTES[19], Util.BYTES[21], Util.BYTES[29], Util.BYTES[14], Util.BYTES[7], Util.BYTES[25], Util.BYTES[2], Util.BYTES[9] };
            return Util.ByteArrayToHexString(bytesT);
        }
    }
}
