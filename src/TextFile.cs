/*
 * Stores token seeds in a plain text file with one "serial seed" pair per line. New entries are
 * appended. Lookups and updates split each line at its first run of spaces, tabs or NUL
 * characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace OTPTool
{
    internal class TextFile
    {
        public static List<string> GetExistingTokenSerialNumbers(string filename)
        {
            if (!File.Exists(filename))
            {
                return new List<string>();
            }
            List<String> result = new List<string>();

            String[] lines = File.ReadAllLines(filename, Encoding.ASCII);
            foreach (String line in lines)
            {
                // At most two parts, so "123 ABC DEF" gives "123" and "ABC DEF"; only all-digit
                // serials with a seed after them are listed.
                String[] bits = line.Split(new string[] { " ", "\t", "\0" }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (bits != null && bits.Length == 2 && Regex.IsMatch(bits[0], "^\\d+$"))
                {
                    result.Add(bits[0]);
                }
            }

            return result;
        }

        public static void AddToken(string filename, String serialNumber, String seed)
        {
            using (StreamWriter sw = File.AppendText(filename))
            {
                sw.WriteLine(serialNumber + " " + seed);
            }
        }

        public static void UpdateToken(string filename, String serialNumber, String seed)
        {
            if (!File.Exists(filename))
            {
                throw new Exception("File not found (" + filename + ")");
            }

            String[] lines = File.ReadAllLines(filename, Encoding.ASCII);
            for (int i = 0; i < lines.Length; i++)
            {
                String[] bits = lines[i].Split(new string[] { " ", "\t", "\0" }, 2, StringSplitOptions.RemoveEmptyEntries);
                // Every line with this serial is rewritten, joined by a single space, and the
                // serial need not be numeric here; if no line matches, the file is written back
                // unchanged.
                if (bits != null && bits.Length == 2 && bits[0] == serialNumber)
                {
                    lines[i] = serialNumber + " " + seed;
                }
            }

            // WriteAllLines without an encoding argument writes UTF-8, unlike the ASCII reads
            // above.
            File.WriteAllLines(filename, lines);
        }
    }
}
