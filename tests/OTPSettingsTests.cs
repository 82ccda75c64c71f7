/*
 * Checks that FromOTPAuthURL decodes the secret, algorithm and period. It also checks that each
 * URL it cannot program throws an exception whose message starts with the expected text.
 */
using System;
using Xunit;

namespace OTPTool.Tests
{
    public class OTPSettingsTests
    {
        [Fact]
        public void ReadsSeedAlgorithmAndPeriod()
        {
            // The secret is lower case, so the Base32 decoding must ignore case.
            OTPSettings settings = OTPSettings.FromOTPAuthURL("otpauth://totp/Example:alice?secret=jbakq3syrdoz7pza&algorithm=SHA256&period=60");
            Assert.Equal("48656C6C6F21DEADBEEF", Util.ByteArrayToHexString(settings.seed));
            Assert.Equal(Algorithm.TOTP_SHA_256, settings.algorithm);
            Assert.Equal(60, settings.timestep);
        }

        /// <summary>
        /// Each case breaks one rule: the OTP type, the scheme, the algorithm, the period, a
        /// missing secret, or '1' outside the alphabet.
        /// </summary>
        [Theory]
        [InlineData("otpauth://hotp/alice?secret=JBSWY3DP", "Only TOTP tokens can be programmed using this app.")]
        [InlineData("phonefactor://activate_account?code=1", "Microsoft Authenticator QR codes are not supported by this app.")]
        [InlineData("https://example.com/?secret=JBSWY3DP", "Unsupported scheme.")]
        [InlineData("otpauth://totp/alice?secret=JBSWY3DP&algorithm=SHA512", "Invalid/Unsupported algorithm: SHA512")]
        [InlineData("otpauth://totp/alice?secret=JBSWY3DP&period=45", "Invalid timestep: 45")]
        [InlineData("otpauth://totp/alice?issuer=Example", "Missing seed (secret key).")]
        [InlineData("otpauth://totp/alice?secret=JBSW1", "Invalid base32 seed.")]
        public void RefusesWhatItCannotProgram(string url, string message)
        {
            // StartsWith lets a message carry more detail after the checked text.
            Exception e = Assert.Throws<Exception>(() => OTPSettings.FromOTPAuthURL(url));
            Assert.StartsWith(message, e.Message);
        }
    }
}
