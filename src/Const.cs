/*
 * Shared constants: the timestamp format, a default resend timeout in seconds, the default ECR id
 * and its length, the integer result codes, and a whitespace pattern.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace com.bratanix
{
    // constants
    [Guid("BCD3AE3C-AE0A-481F-8802-E3E2A2B57AF3")]
    public static class Const
    {
        //* basic constants
        public const string DateTimeFormat = "yyyyMMddHHmmss";
        public const ushort ResendDefaultTimeout = 5;//sec
        public const string InitialEcr = "ABC00111222";
        public const int EcrIdLength = 11;

        public const int Success = 0;
        public const int GenericError = -1;
        public const int ErrorAfterConfirmation = -2;
        public const int NullDeviceLink = -999;
        
        /// <summary>
        /// Matches any run of whitespace; Field.Adjust uses it to strip spaces unless told to keep
        /// them.
        /// </summary>
        public static readonly Regex SWhitespace = new(@"\s+");
    }
}
