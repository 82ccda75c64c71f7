/*
 * Parses an otpauth URL into what is needed to program a TOTP token: the hash algorithm, the
 * timestep in seconds and the raw seed bytes. FromOTPAuthURL is the only way to build an instance.
 * It checks scheme, token type, algorithm, period and secret in that order, and throws an
 * Exception with a user-facing message at the first failure. A returned object always has otpType
 * "totp", an algorithm of TOTP_SHA_1 or TOTP_SHA_256, a timestep of 30 or 60, and a seed decoded
 * from the base32 secret.
 */
using System;
using System.Collections.Specialized;
using System.Web;

namespace OTPTool
{
    class OTPSettings
    {
        public static string OTP_TYPE_HOTP = "hotp";
        public static string OTP_TYPE_TOTP = "totp";
        public static string ALG_SHA1 = "SHA1";
        public static string ALG_SHA256 = "SHA256";
        public static string ALG_SHA512 = "SHA512";
        public static string DEFAULT_PERIOD = "30";

        public string otpType;
        public Algorithm algorithm;
        public int timestep;
        public byte[] seed;

        /// <summary>
        /// Private so that instances only come from FromOTPAuthURL, which sets every field before
        /// returning.
        /// </summary>
        private OTPSettings()
        {

        }

        /* Sample otpauth URLs
		 * otpauth://totp/name?secret=SEED&algorithm=SHA1|SHA256|SHA512&digits=6&period=60
		 * otpauth://hotp/label?secret=MYSEED&issuer=Example
		 * 
		 */

        public static OTPSettings FromOTPAuthURL(string url)
        {
            OTPSettings settings = new OTPSettings();
            Uri uri = new Uri(url);
            if (uri.Scheme == "phonefactor")
            {
                throw new Exception("Microsoft Authenticator QR codes are not supported by this app.\nIn your browser please choose the \"Configure app without notifications\" option and try again.");
            }
            else if (uri.Scheme != "otpauth")
            {
                throw new Exception("Unsupported scheme.");
            }

            if (uri.Host == "hotp")
            {
                settings.otpType = OTP_TYPE_HOTP;
            }
            else if (uri.Host == "totp")
            {
                settings.otpType = OTP_TYPE_TOTP;
            }
            else
            {
                throw new Exception("Invalid OTP type.");
            }
            // HOTP is recognised only so it can be rejected with a clearer message than the
            // generic type error.
            if (settings.otpType == OTP_TYPE_HOTP)
            {
                throw new Exception("Only TOTP tokens can be programmed using this app.");
            }

            NameValueCollection qc = HttpUtility.ParseQueryString(uri.Query);

            // Get algorithm (defaults to SHA1)
            string algorithm = qc.Get("algorithm");
            if (algorithm == null || algorithm.Length == 0)
            {
                algorithm = ALG_SHA1;
            }

            // Comparison is exact and case-sensitive, so both "sha1" and "SHA512" reach the
            // exception below.
            if (algorithm == ALG_SHA1)
            {
                settings.algorithm = Algorithm.TOTP_SHA_1;
            }
            else if (algorithm == ALG_SHA256)
            {
                settings.algorithm = Algorithm.TOTP_SHA_256;
            }
            else
            {
                throw new Exception("Invalid/Unsupported algorithm: " + algorithm);
            }

            // Get timestep (defaults to 30)
            string period = qc.Get("period");
            if (period == null || period.Length == 0)
            {
                period = DEFAULT_PERIOD;
            }
            // A parse failure and the out-of-range throw below both land in the catch, so any bad
            // period, such as "45" or "abc", is reported as "Invalid timestep: 45" or "Invalid
            // timestep: abc".
            try
            {
                settings.timestep = Int32.Parse(period);
                if (settings.timestep != 30 && settings.timestep != 60)
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                throw new Exception("Invalid timestep: " + period);
            }

            // Get shared secret (seed) (mandatory)
            string secret = qc.Get("secret");
            if (secret == null || secret.Length == 0)
            {
                throw new Exception("Missing seed (secret key).");
            }
            // Checked before decoding so that a malformed secret fails with this message.
            if (!Base32.IsBase32String(secret))
            {
                throw new Exception("Invalid base32 seed.");
            }
            settings.seed = Base32.FromBase32String(secret);

            return settings;
        }
    }
}
