using System.Drawing.Printing;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;


using ZXing;

using OTPTool.frontend;

namespace OTPTool
{
    /// <summary>
    /// Values start at one, so a zero TokenType matches no named member.
    /// </summary>
    public enum TokenType
    {
        TOTP_CARD = 1,
        C200M = 2,
        C200_I34= 3
    };
}
