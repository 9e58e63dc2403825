using System;
using System.Text;

namespace BeldeLix.Console.Comm.Client
{
    /// <summary>The answers of the admin agent, its encodings, and the format of stored passwords.</summary>
    public class AdxServer
    {
        public const string CST_RESPONSE_OK = "OK";
        public const string CST_RESPONSE_NOK = "ERR_NOK";
        public const string ENCODING_ISO_8859_1 = "iso-8859-1";
        public const string ENCODING_UTF_8 = "utf-8";

        /// <summary>Marker that starts every stored password.</summary>
        private const string CryptMarker = "CRYPT:";

        public static string CryptPasswd(string password)
        {
            return CryptMarker + Convert.ToBase64String(Encoding.UTF8.GetBytes(password ?? string.Empty));
        }

        /// <summary>A value without the marker is taken as a plain password.</summary>
        public static string DecryptPasswd(string password)
        {
            if (password == null || !password.StartsWith(CryptMarker))
                return password;
            return Encoding.UTF8.GetString(Convert.FromBase64String(password.Substring(CryptMarker.Length)));
        }
    }
}
