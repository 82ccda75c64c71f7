/*
 * Turns an Algorithm value into a display label such as "TOTP (SHA-256)". Values without a case,
 * including UNKNOWN, produce a message that embeds the enum's name or number.
 */
namespace OTPTool
{
    static class AlgorithmExtensionMethods
    {
        public static string GetFriendlyString(this Algorithm a)
        {
            switch (a)
            {
                case Algorithm.TOTP_SHA_1:
                    return "TOTP (SHA-1)";
                case Algorithm.TOTP_SHA_256:
                    return "TOTP (SHA-256)";
                case Algorithm.TOTP_SHA_512:
                    return "TOTP (SHA-512)";
                default:
                    return "Unknown algorithm value (" + a + ")";
            }
        }
    }
}
