/*
 * Exposes the application's persisted options through one shared instance, created lazily by
 * GetInstance. Each property maps to a fixed key and passes its get and set straight to the
 * IniFile, keeping no value in this class. Only Timestep converts its value; the other properties
 * pass strings through unchanged.
 */
using System;

namespace OTPTool
{
    class SettingsFile
    {
        /// <summary>
        /// Candidate stored values; the properties below accept and return any string without
        /// checking it against these.
        /// </summary>
        public const string SEEDS_MODE_AUTO = "auto";
        public const string SEEDS_MODE_MANUAL = "manual";
        
        public const string SEEDS_FORMAT_HEX = "hex";
        public const string SEEDS_FORMAT_BASE32 = "base32";
        public const string SEEDS_FORMAT_PSKC = "pskc";
        public const string HASH_FUNCTION_SHA1 = "sha1";
        public const string HASH_FUNCTION_SHA256 = "sha256";

        /// <summary>
        /// Key names in the settings file; renaming one makes values saved under the old name
        /// unreachable through this class.
        /// </summary>
        private const string KEY_SEEDS_MODE = "Mode";
        private const string KEY_OUTPUT_FORMAT = "OutputFormat";
        private const string KEY_SEEDS_FILENAME = "OutputFilename";
        private const string KEY_TIMESTEP = "Timestep";
        private const string KEY_HASH_FUNCTION = "HashFunction";

        private static SettingsFile instance;
        private IniFile ini;

        private SettingsFile()
        {
            ini = new IniFile();
        }

        /// <summary>
        /// Every caller shares the first instance, and with it a single IniFile.
        /// </summary>
        public static SettingsFile GetInstance()
        {
            if (instance == null)
            {
                instance = new SettingsFile();
            }
            return instance;
        }

        public string SeedsMode
        {
            get
            {
                return ini.Read(KEY_SEEDS_MODE);
            }
            set
            {
                ini.Write(KEY_SEEDS_MODE, value);
            }
        }

        public string OutputFormat
        {
            get
            {
                return ini.Read(KEY_OUTPUT_FORMAT);
            }
            set
            {
                ini.Write(KEY_OUTPUT_FORMAT, value);
            }
        }

        public string OutputFilename
        {
            get
            {
                return ini.Read(KEY_SEEDS_FILENAME);
            }
            set
            {
                ini.Write(KEY_SEEDS_FILENAME, value);
            }
        }

        public int Timestep
        {
            get
            {
                // TryParse leaves 0 when the stored text is missing or not a number, so "abc"
                // reads as 0; a 0 therefore means unset or invalid.
                int ts = 0;
                Int32.TryParse(ini.Read(KEY_TIMESTEP), out ts);
                return ts;
            }
            set
            {
                ini.Write(KEY_TIMESTEP, value.ToString());
            }
        }

        public string HashFunction
        {
            get
            {
                return ini.Read(KEY_HASH_FUNCTION);
            }
            set
            {
                ini.Write(KEY_HASH_FUNCTION, value);
            }
        }
    }
}
