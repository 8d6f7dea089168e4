/*
 * Extension helpers that turn text or bytes into base64 and back. Every base64 string passes
 * through GenBase64Padding, so URL-safe input is also accepted when decoding.
 */
using System;
using System.Text;

namespace TaldaZo.Helper
{
    public static class Base64Helper
    {
        public static string GenBase64Padding(this string value)
        {
            // Maps '-' and '_' back to '+' and '/', then pads with '=' to the next multiple of
            // four. For example "abcdef" (6 chars) pads to 4*((6+3)/4)=8 chars, giving "abcdef==".
            return value.Replace('-', '+').Replace('_', '/').PadRight(4 * ((value.Length + 3) / 4), '=');
        }

        public static string ToBase64String(this string value, Encoding encoding)
        {
            return Convert.ToBase64String((encoding ?? Encoding.UTF8).GetBytes(value)).GenBase64Padding();
        }
        public static string ToBase64String(this byte[] value)
        {
            return Convert.ToBase64String(value).GenBase64Padding();
        }


        public static string FromBase64String(this string value, Encoding encoding)
        {
            var bytes = Convert.FromBase64String(value.GenBase64Padding());
            return (encoding ?? Encoding.UTF8).GetString(bytes);
        }
    }
}
