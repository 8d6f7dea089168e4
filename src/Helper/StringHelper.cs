using System;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;

namespace TaldaZo.Helper
{
    public static class StringHelper
    {

        public static string KeepLetterAndNumber(this string value) 
        {
            // Removes every character outside ASCII letters and digits, e.g. "AB-12 cd" becomes
            // "AB12cd".
            return value.ReplaceRegex("[^A-Za-z0-9]+", string.Empty);
        }

        public static string ReplaceRegex(this string value, string Pattern, string newValue) 
        {
            return Regex.Replace(value, Pattern, newValue);
        }

        /// <summary>
        /// Any algorithm name other than these two leaves both outputs empty.
        /// </summary>
        public static void GetInfo(string SignatureAlgorithm, out string SignatureMethod, out string DigestMethod)
        {
            SignatureMethod = String.Empty;
            DigestMethod = String.Empty;
            if (SignatureAlgorithm == "sha1RSA")
            {
                SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                DigestMethod = SignedXml.XmlDsigSHA1Url;
            }
            else if (SignatureAlgorithm == "sha256RSA")
            {
                SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                DigestMethod = SignedXml.XmlDsigSHA256Url;
            }
        }

        public static string FormatDate(this DateTime dateTime) 
        {
            // Writes a 24-hour clock with no time zone offset or fractional seconds.
            return dateTime.ToString("yyyy-MM-ddTHH:mm:ss"); 
        }

    }
}
