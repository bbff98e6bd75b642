// Stand-in for the global functions of Microsoft.JScript (JScript .NET), which Mono does not ship:
// escape, unescape, encodeURIComponent and decodeURIComponent, with the ECMAScript rules.
using System;
using System.Text;

namespace Microsoft.JScript
{
    public static class GlobalObject
    {
        private const string EscapeKept = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789@*_+-./";
        private const string UriComponentKept = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_.!~*'()";

        public static string escape(object @string)
        {
            string s = Convert.ToString(@string);
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (EscapeKept.IndexOf(c) >= 0)
                    sb.Append(c);
                else if (c < 256)
                    sb.Append('%').Append(((int)c).ToString("X2"));
                else
                    sb.Append("%u").Append(((int)c).ToString("X4"));
            }
            return sb.ToString();
        }

        public static string unescape(object @string)
        {
            string s = Convert.ToString(@string);
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '%' && i + 5 < s.Length && s[i + 1] == 'u' && IsHex(s, i + 2, 4))
                {
                    sb.Append((char)Convert.ToInt32(s.Substring(i + 2, 4), 16));
                    i += 5;
                }
                else if (s[i] == '%' && i + 2 < s.Length && IsHex(s, i + 1, 2))
                {
                    sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                    sb.Append(s[i]);
            }
            return sb.ToString();
        }

        private static bool IsHex(string s, int start, int count)
        {
            for (int i = start; i < start + count; i++)
                if (!Uri.IsHexDigit(s[i]))
                    return false;
            return true;
        }

        public static string encodeURIComponent(object uriComponent)
        {
            string s = Convert.ToString(uriComponent);
            var sb = new StringBuilder(s.Length);
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                if (b < 128 && UriComponentKept.IndexOf((char)b) >= 0)
                    sb.Append((char)b);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public static string decodeURIComponent(object encodedURI)
        {
            return Uri.UnescapeDataString(Convert.ToString(encodedURI));
        }
    }
}
