/*
 * Exposes two actions to the local HTTP listener, reached as api/Signning/GetCertificate and
 * api/Signning/Sign. Both swallow every exception and return null instead, which the listener
 * sends as the JSON body null.
 */
using TaldaZo.Helper;
using TaldaZo.Model.Api.Controllers.Certificate;
using TaldaZo.Model.Controllers;
using TaldaZo.Model.CustomException;
using System;
using System.Security.Cryptography.X509Certificates;

namespace TaldaZo.SelfHost.Controllers
{
    public class SignningController : IBaseController
    {
        public object GetCertificate()
        {
            CertInfo certInfo = null;
            try
            {
                var cert = X509Certificate2Helper.GetCertificate();
                if (cert != null)
                {
                    certInfo = new CertInfo();
                    // Exporting as X509ContentType.Cert gives only the public certificate in DER
                    // form, without the private key.
                    certInfo.CertBase64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert));
                    certInfo.CertSerial = cert.SerialNumber;
                }
            }
            catch (CustomException)
            {

            }
            catch (Exception)
            {

            }
            return certInfo;
        }

        public SignData Sign(SignData APIRequest)
        {
            try
            {
                // The request object itself is returned after SignUtil.SignHash runs on it. The
                // response is therefore its state after that call, or null if the call threw.
                SignUtil.SignHash(APIRequest);
            }
            catch (CustomException)
            {
                APIRequest = null;
            }
            catch (Exception)
            {
                APIRequest = null;
            }

            return APIRequest;
        }
    }
}
