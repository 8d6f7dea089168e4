using TaldaZo.Model.Api.Controllers.Certificate;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TaldaZo.Helper
{
    public static class SignUtil
    {

        /// <summary>
        /// Signs each item's Base64 hash in place and stores the Base64 result in SignedData. The
        /// SHA-1 OID means each hash must be a 20-byte SHA-1 digest.
        /// </summary>
        public static void SignHash(SignData signData)
        {
            var CSP = GetPrivateKey(signData.CertSerial);
            if (CSP == null)
            {
                throw new Exception("Certificate not containt private key");
            }
            foreach (var item in signData.SignItems)
            {
                Byte[] SignedData = CSP.SignHash(Convert.FromBase64String(item.HashData), CryptoConfig.MapNameToOID("SHA1"));
                item.SignedData = Convert.ToBase64String(SignedData);
            }
        }

        private static RSACryptoServiceProvider GetPrivateKey(string certSerial)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                var enumerator = store.Certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var cert = enumerator.Current;
                    // Serials are compared ignoring case; the first matching certificate wins.
                    if (cert.GetSerialNumberString().ToUpper().Equals(certSerial.ToUpper()))
                    {
                        // Also null when the matching certificate has no private key, which
                        // SignHash then reports.
                        return (RSACryptoServiceProvider)cert.PrivateKey;
                    }
                }
                return null;
            }
            finally
            {
                store.Close();
            }
        }

    }
}
