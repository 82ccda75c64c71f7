/*
 * Shared helpers: the Algorithm enum used across token handling, Unix-time and hex conversions,
 * whitespace trimming, and a one-shot NTP query that returns UTC time from the network.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OTPTool
{
    enum Algorithm
    {
        UNKNOWN = 0,
        TOTP_SHA_1 = 1,
        TOTP_SHA_256 = 2,
        TOTP_SHA_512 = 3
    }

    class Util
    {
        public static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1);

        // Secret key bytes (placeholder)
        public static byte[] BYTES = new byte[32];

        public static long DateTimeToUnixTime(DateTime dt)
        {
            // Fractional seconds are cut toward zero, so 90.9 seconds after UNIX_EPOCH gives 90.
            return (long)dt.Subtract(UNIX_EPOCH).TotalSeconds;
        }

        public static string Trim(string s)
        {
            // Removes spaces, line breaks, tabs and NUL characters from both ends only.
            return s.Trim(new char[] { ' ', '\n', '\r', '\t', '\0' });
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            if (hex.Length % 2 == 1)
            {
                throw new Exception("Hex string cannot contain odd number of digits.");
            }
            
            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < arr.Length; i++)
            {
                // Each byte takes two characters, high nibble first, so "1F" gives 1*16+15 = 31.
                arr[i] = (byte)((HexVal(hex[i << 1]) << 4) + (HexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        public static string ByteArrayToHexString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:X2}", b);
            return hex.ToString();
        }

        private static int HexVal(char hex)
        {
            int val = hex;
            // Subtracts the ASCII offset of '0', of 'A' minus 10, or of 'a' minus 10, so 'B' (66)
            // gives 11 and 'f' (102) gives 15.
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }

        public static DateTime GetNTPTime(int timeoutMillis)
        {
            var ntpData = new byte[48];
            ntpData[0] = 0x1B;

            var addresses = Dns.GetHostEntry("time.windows.com").AddressList;
            var ipEndPoint = new IPEndPoint(addresses[0], 123);
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.ReceiveTimeout = timeoutMillis;
                socket.Connect(ipEndPoint);
                socket.Send(ntpData);
                // ReceiveTimeout makes Receive throw a SocketException if no reply arrives within
                // timeoutMillis.
                socket.Receive(ntpData);
            }

            // Bytes 40-43 hold big-endian seconds since 1900, and bytes 44-47 hold a fraction of a
            // second in units of 2^-32.
            ulong intPart = (ulong)ntpData[40] << 24 | (ulong)ntpData[41] << 16 | (ulong)ntpData[42] << 8 | (ulong)ntpData[43];
            ulong fractPart = (ulong)ntpData[44] << 24 | (ulong)ntpData[45] << 16 | (ulong)ntpData[46] << 8 | ntpData[47];

            // A fraction of 0x80000000 adds 500 ms.
            var milliseconds = intPart * 1000
                                + (fractPart * 1000) / 0x100000000L;

            // UTC time
            return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds);
        }
    }
}
