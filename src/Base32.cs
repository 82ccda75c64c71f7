/*
 * Converts between bytes and RFC 4648 Base32 text. IsBase32String and FromBase32String first
 * normalize input through Unpadded, then check it or decode five bits per character.
 * ToBase32String packs eight bits per byte into five-bit groups and pads the result to a multiple
 * of eight characters.
 */
using System;
using System.Text;

namespace OTPTool
{
    /// <summary>
    /// Base32 in the RFC 4648 alphabet, as otpauth URLs carry their secrets. Letters may be upper
    /// or lower case and the '=' padding may be left out; ToBase32String pads.
    /// </summary>
    class Base32
    {
        private const string ALPHABET = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static bool IsBase32String(string s)
        {
            // Checks the trimmed, upper-cased text, so lower case passes. A string that is empty
            // or only '=' passes too.
            foreach (char c in Unpadded(s))
            {
                if (ALPHABET.IndexOf(c) == -1)
                {
                    return false;
                }
            }
            return true;
        }

        public static byte[] FromBase32String(string s)
        {
            string data = Unpadded(s);
            // The length rounds down, so leftover bits short of a full byte are dropped. For
            // example, 'MY' gives 10 bits, which is one byte.
            byte[] result = new byte[data.Length * 5 / 8];
            int buffer = 0;
            int bits = 0;
            int index = 0;
            foreach (char c in data)
            {
                buffer = (buffer << 5) | ALPHABET.IndexOf(c);
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    result[index++] = (byte)(buffer >> bits);
                }
            }
            return result;
        }

        public static string ToBase32String(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            int buffer = 0;
            int bits = 0;
            foreach (byte b in bytes)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(ALPHABET[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0)
            {
                // Leftover bits are shifted to the top of a last group and zero-filled. For
                // example, 'f' (0x66) gives 01100 ('M'), then 110 becomes 11000 ('Y'), and six '='
                // pad the text to eight characters.
                sb.Append(ALPHABET[(buffer << (5 - bits)) & 31]);
            }
            while (sb.Length % 8 != 0)
            {
                sb.Append('=');
            }
            return sb.ToString();
        }

        private static string Unpadded(string s)
        {
            return s.TrimEnd('=').ToUpperInvariant();
        }
    }
}
