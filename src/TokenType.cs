/*
 * Lists the token kinds with fixed numbers starting at one, so zero matches no member.
 */
namespace OTPTool
{
    public enum TokenType
    {
        TOTP_CARD = 1,
        C200M = 2,
        C200_I34= 3
    };
}
