/*
 * Wraps the native OTPTool1.dll exports behind ICommAPI and turns their integer status codes into
 * exceptions with user-facing messages. ListDevices parses a NUL-separated reader list.
 * ReadTokenInfo pulls token parameters and the serial from a named reader into a string-keyed
 * dictionary. BurnSeed calls ReadTokenInfo first and feeds its rnd and rtcType values back into
 * the native write calls, trying the time-setting write before the plain seed write. For the
 * native calls only 170 counts as success, except listing, which also accepts the SDLIST code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace OTPTool
{
    class CommAPI_1 : ICommAPI
    {

        const int NFCOTPCOMM_CODE_BASE   = 170;

        /// <summary>
        /// Success is a nonzero value here, so callers compare against this constant rather than
        /// against zero.
        /// </summary>
        const int NFCOTPCOMM_SUCC = 170;
        const int NFCOTPCOMM_ERR_CREATECONTEXT	 = 268632080;

        const int NFCOTPCOMM_ERR_SDCONNECT		 = 268632081;

        const int NFCOTPCOMM_ERR_SDLIST		 = 268632082;

        const int NFCOTPCOMM_ERR_SDTRANSMIT	     = 268632083;

        const int NFCOTPCOMM_ERR_MALLOC		     = 268566549;

        const int NFCOTPCOMM_ERR_HEXTOBYTES      = 268566550;

        const string DLLName = "OTPTool1.dll";

        [DllImport(DLLName, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int ListDevices([MarshalAs(UnmanagedType.LPArray)] byte[] readers, int bufSize);

        [DllImport(DLLName, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int readTokenInfo(string reader, ref byte rnd, ref byte alg, ref int nInterval, ref byte rtcType, ref byte versionMajor, ref byte versionMinor);

        [DllImport(DLLName, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int burnSeed(string reader, string seed, uint nPeriod, uint nOtpLen, byte rnd);

        [DllImport(DLLName, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int WriteSeedAndTime(string reader, string seed, uint nPeriod, uint nOtpLen, byte rnd, int currentTime, byte rtcType, uint nInterval);

        [DllImport(DLLName, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern int readTokenSN(string device, [MarshalAs(UnmanagedType.LPArray)] byte[] serial);

        /// <summary>
        /// Maps the native algorithm byte to Algorithm: 0, 1 and 2 give SHA-1, SHA-256 and SHA-512,
        /// and any other value gives UNKNOWN rather than throwing.
        /// </summary>
        static Algorithm VendorAlgToOurAlg(int alg) {
            switch(alg) {
                case 0: return Algorithm.TOTP_SHA_1;
                case 1: return Algorithm.TOTP_SHA_256;
                case 2: return Algorithm.TOTP_SHA_512;
                default: return Algorithm.UNKNOWN;
            }
        }

        /// <summary>
        /// Only success, transmit, connect, malloc and hex-to-bytes errors get specific text;
        /// CREATECONTEXT and SDLIST fall to the default branch.
        /// </summary>
        static string MessageForCommError(int error)
        {
            string message = "";
            switch (error)
            {
                case NFCOTPCOMM_SUCC:
                    message = "Success";
                    break;
                case NFCOTPCOMM_ERR_SDTRANSMIT:
                    message = "Failed to communicate with the card.\nPlease ensure a card is present and that it is switched on.";
                    break;
                case NFCOTPCOMM_ERR_SDCONNECT:
                    message = "Failed to connect to the card.\nPlease ensure a card is present and that it is switched on.";
                    break;
                case NFCOTPCOMM_ERR_MALLOC:
                    message = "Memory allocation failed.";
                    break;
                case NFCOTPCOMM_ERR_HEXTOBYTES:
                    message = "Bad seed format.";
                    break;
                default:
                    // For example, 268632080 (CREATECONTEXT) has no case and formats as "An error
                    // occurred (Error 0x10030010)".
                    message = string.Format("An error occurred (Error 0x{0:X})", error);
                    break;

            }

            return message;
        }

        public string[] ListDevices()
        {
            // The native call fills this fixed 1024-byte buffer; reader names beyond its capacity
            // cannot be returned.
            byte[] devices = new byte[1024];

            int e = ListDevices(devices, devices.Length);
            switch (e)
            {
                case NFCOTPCOMM_SUCC:
                case NFCOTPCOMM_ERR_SDLIST:
                    // The buffer holds names separated by NUL bytes with zero padding after them,
                    // so "A\0B\0\0..." yields ["A","B"]. SDLIST is treated like success, so
                    // whatever the buffer holds is parsed instead of throwing.
                    return Encoding.Default.GetString(devices).Split(new string[] { "\0" }, StringSplitOptions.RemoveEmptyEntries);
                default:
                    throw new Exception(MessageForCommError(e));
            };
        }

        /// <summary>
        /// Fills the dictionary keys serial, alg, ver, rnd and rtcType. BurnSeed reads rnd and
        /// rtcType back, so their names and boxed byte types must stay as they are.
        /// </summary>
        public Dictionary<string, object> ReadTokenInfo(string reader)
        {
            byte rnd = 0;
            byte alg = 0;
            int interval = 0;
            byte rtcType = 0;
            byte versionMajor = 0;
            byte versionMinor = 0;
            // Any non-success status aborts before the serial is read, so no partial dictionary is
            // returned.
            int ret = readTokenInfo(reader, ref rnd, ref alg, ref interval, ref rtcType, ref versionMajor, ref versionMinor);
            if (ret != NFCOTPCOMM_SUCC)
            {
                throw new Exception(MessageForCommError(ret));
            }

            // The serial is read into a 30-byte buffer and decoded as ASCII, with trailing buffer
            // bytes included before Util.Trim.
            byte[] serial = new byte[30];
            ret = readTokenSN(reader, serial);
            // When the serial read fails, the first byte is set to NUL before decoding instead of
            // raising an error.
            if (ret != NFCOTPCOMM_SUCC)
            {
                // some tokens may just not support this
                serial[0] = 0;
            }

            Dictionary<string, object> info = new Dictionary<string, object>();
            info["serial"] = Util.Trim(Encoding.ASCII.GetString(serial));
            info["alg"] = VendorAlgToOurAlg(alg);
            // Builds the version from two bytes, e.g. major 2 and minor 5 give "2.5".
            info["ver"] = versionMajor.ToString() + "." + versionMinor.ToString();
            info["rnd"] = rnd;
            info["rtcType"] = rtcType;

            return info;
        }

        /// <summary>
        /// Reading token info first makes an unreachable token fail before any write. serialNumber
        /// is assigned only after a write succeeds.
        /// </summary>
        public void BurnSeed(string reader, string hexSeed, uint timestep, uint otplen, Algorithm algorithm, DateTime time, ref string serialNumber)
        {
            Dictionary<string, object> tokenInfo = ReadTokenInfo(reader);

            int ret = 0;
            // These values were stored as boxed bytes, so the unboxing casts must stay (byte);
            // unboxing them as another type throws InvalidCastException.
            byte rtcType = (byte)tokenInfo["rtcType"];
            byte rnd = (byte)tokenInfo["rnd"];
            // Seconds since the Unix epoch are narrowed to a 32-bit int for the native call.
            int unixTime = (int)Util.DateTimeToUnixTime(time);

            // timestep is passed as both the period and the interval argument, and the OTP length
            // argument is the literal 6.
            ret = WriteSeedAndTime(reader, hexSeed, timestep, 6, rnd, unixTime, rtcType, timestep);
            if(ret != NFCOTPCOMM_SUCC) {
                // newer algo failed, try older
                ret = burnSeed(reader, hexSeed, timestep, 6, rnd);
                // Only the fallback call's status is reported; the first call's error code is
                // discarded.
                if(ret != NFCOTPCOMM_SUCC) {
                    throw new Exception(MessageForCommError(ret));
                }
            }

            serialNumber = (string)tokenInfo["serial"];
        }

        /// <summary>
        /// Only SHA-1 is advertised here, even though VendorAlgToOurAlg can report SHA-256 and
        /// SHA-512 tokens.
        /// </summary>
        public Algorithm[] SupportedAlgorithms()
        {
            return new Algorithm[] { Algorithm.TOTP_SHA_1 };
        }

    }
}
