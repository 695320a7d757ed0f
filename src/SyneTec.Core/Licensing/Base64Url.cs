/*
 * Converts bytes to and from unpadded base64url by swapping '+' and '/' for '-' and '_' and
 * restoring the trailing '=' padding before decoding.
 */
using System;

namespace SyneTec.Core.Licensing
{
    /// <summary>RFC 4648 §5 base64 (tinish belgilarsiz).</summary>
    public static class Base64Url
    {
        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        public static byte[] Decode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // A length remainder of 2 or 3 gets two or one '=' respectively; remainder 1 is left
            // as is, so FromBase64String throws a FormatException.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "=";  break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
