/*
 * Exposes two signing operations and a certificate-selection operation, and each reports its
 * outcome through an APIResult whose status stays false unless the operation succeeds. Get lets
 * the helper pick a certificate and returns its DER bytes as Base64 plus its serial number. Sign78
 * wraps one XML document into a single-item batch and delegates to Sign78s. Sign78s finds matching
 * certificates in the current user's personal store, checks each one, and signs every item with
 * the first certificate that passes. Sign78s fills the batch fully or returns it empty, never
 * partly.
 */
namespace TaldaZo.SelfHost.Controllers
{
    using TaldaZo.Helper;
    using TaldaZo.Model;
    using TaldaZo.Model.Api;
    using TaldaZo.Model.Api.Controllers.Certificate;
    using TaldaZo.Model.CustomException;
    using TaldaZo.Model.Controllers;
    using TaldaZo.Model.Crl;
    using TaldaZo.XmlSign;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;

    public class CertificateController : IBaseController
    {
        /// <summary>
        /// Get CERT
        /// </summary>
        /// <returns></returns>
        public object Get()
        {
            APIResult<CertificateGetData> Result = new APIResult<CertificateGetData>();

            try
            {
                // A null certificate is treated as the user cancelling, so the result returns
                // early with status still false and no data.
                X509Certificate2 selected = X509Certificate2Helper.GetCertificate();
                if (selected == null)
                {
                    Result.userMessege = "Action cancelled by the user";
                    return Result;
                }

                Result.data = new CertificateGetData();
                // X509ContentType.Cert exports only the public certificate, so the Base64 string
                // never carries the private key.
                Result.data.certBase64 = Convert.ToBase64String(selected.Export(X509ContentType.Cert));
                Result.data.certSerial = selected.SerialNumber;

                Result.status = true;
                Result.userMessege = "Lấy thông tin Token thành công";
            }
            catch ( CustomException error )
            {
                Result.userMessege = error.Message;
            }
            catch ( Exception ex )
            {
                // Unexpected failures go only to devMessege, so userMessege stays empty and status
                // stays false.
                Result.devMessege = ex.ToString();
            }

            return Result;
        }

        /// <summary>
        /// Ký 78
        /// </summary>
        /// <param name="APIRequest"></param>
        /// <returns></returns>
        public APIResult<string> Sign78(Sign78Request APIRequest)
        {
            APIResult<string> Result = new APIResult<string>();

            try
            {
                if ( APIRequest == null )
                {
                    throw new CustomException("Không có thông tin yêu cầu");
                }

                if ( string.IsNullOrEmpty(APIRequest.certSerial) )
                {
                    throw new CustomException("Không có thông tin chứng thư số");
                }

                if ( string.IsNullOrEmpty(APIRequest.iDToSign) )
                {
                    throw new CustomException("Không có thông tin vị trí ký");
                }

                if ( string.IsNullOrEmpty(APIRequest.xMLDataToSign) )
                {
                    throw new CustomException("Không có thông tin xml để ký");
                }

                // The single document becomes a one-item batch with an empty invoiceID, so the
                // batch code handles all checks and signing.
                APIResult<SignsResponse> Sign78sResult = Sign78s(new Sign78sRequest
                {
                    certSerial = APIRequest.certSerial,
                    iDToSign = APIRequest.iDToSign,
                    sign78s = new List<Sign78>
                    {
                        new Sign78
                        {
                            invoiceID = string.Empty,
                            xMLDataToSign = APIRequest.xMLDataToSign
                        }
                    }
                });
                // Sign78s always creates data when it builds its result, so this guard only
                // matters if that contract changes.
                if ( Sign78sResult == null || Sign78sResult.data == null )
                {
                    throw new CustomException("Không ký được dữ liệu");
                }

                // Messages are copied before the count check, so a failed batch still passes its
                // joined error text up to the caller.
                Result.userMessege = Sign78sResult.userMessege;
                Result.devMessege = Sign78sResult.devMessege;

                // Exactly one signed item means success, because Sign78s clears the list whenever
                // the signed count differs from the requested count of one.
                if ( ( Sign78sResult.data.signed78s?.Count ?? 0 ) == 1 )
                {
                    Result.data = Sign78sResult.data.signed78s.First().XMLSignature;
                    Result.status = true;
                }
            }
            catch ( CustomException error )
            {
                Result.userMessege = error.Message;
            }
            catch ( Exception ex )
            {
                Result.userMessege = ex.Message;
                Result.devMessege = ex.ToString();
            }

            return Result;
        }

        /// <summary>
        /// Ký 78s
        /// </summary>
        /// <param name="APIRequest"></param>
        /// <returns></returns>
        public APIResult<SignsResponse> Sign78s(Sign78sRequest APIRequest)
        {
            // The list is built before any checks, so the count comparison and the resets further
            // down never meet a null list.
            APIResult<SignsResponse> Result = new APIResult<SignsResponse>
            {
                data = new SignsResponse
                {
                    signed78s = new List<Signed78>()
                }
            };

            // Per-certificate failures collect here instead of being thrown, so a later matching
            // certificate can still sign and the messages are shown only if none succeeds.
            List<Exception> Exceptions = new List<Exception>();
            // The store is created outside the try so the finally block can close it on every
            // path, including the early validation throws.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                if ( APIRequest == null )
                {
                    throw new CustomException("Không có thông tin yêu cầu");
                }

                if ( string.IsNullOrEmpty(APIRequest.certSerial) )
                {
                    throw new CustomException("Không có thông tin chứng thư số");
                }

                if ( string.IsNullOrEmpty(APIRequest.iDToSign) )
                {
                    throw new CustomException("Không có thông tin vị trí ký");
                }

                // Storing the requested count lets the final step check that every item was
                // signed, for example 3 requested against 3 produced.
                int sign78sCount = APIRequest.sign78s?.Count ?? 0;
                if ( sign78sCount == 0 )
                {
                    throw new CustomException("Không có thông tin dữ liệu để ký");
                }

                // OpenExistingOnly opens the store without creating it if it does not exist.
                store.Open(OpenFlags.OpenExistingOnly);
                bool certificateFound = false;
                foreach ( X509Certificate2 certificate in store.Certificates )
                {
                    // Both serials pass through KeepLetterAndNumber and ToUpper before comparison,
                    // so a lowercase serial in the request still matches the store's uppercase
                    // form.
                    if ( StringHelper.KeepLetterAndNumber(certificate.SerialNumber).ToUpper().Equals(StringHelper.KeepLetterAndNumber(APIRequest.certSerial).ToUpper()) )
                    {
                        // This is set as soon as a serial matches, even if the certificate later
                        // fails a check, so the not-found message appears only when no serial
                        // matched at all.
                        certificateFound = true;
                        try
                        {
                            //1. Kiểm tra có khóa bí mật
                            if ( !certificate.HasPrivateKey )
                            {
                                Exceptions.Add(new CustomException("Chứng thư số không có khóa riêng tư"));
                                // Each continue moves on to the next certificate in the store, so
                                // a duplicate copy with a private key can still be used.
                                continue;
                            }

                            //2. Kiểm tra ngày có hiệu lực
                            if ( certificate.NotBefore > DateTime.Now )
                            {
                                Exceptions.Add(new CustomException("Chứng thư số có hiệu lực từ ngày " + StringHelper.FormatDate(certificate.NotBefore)));
                                continue;
                            }

                            //3. Kiểm tra ngày hết hạn
                            if ( certificate.NotAfter < DateTime.Now )
                            {
                                Exceptions.Add(new CustomException("Chứng thư số hết hiệu lực từ ngày " + StringHelper.FormatDate(certificate.NotAfter)));
                                continue;
                            }

                            //4. Kiểm tra chữ ký bị thu hồi
                            try
                            {
                                CrlResult crl = X509Certificate2Helper.GetCrlResult(certificate);
                                // A non-null result is read as a revocation record, and its
                                // serial, revocation date and CRL URL all go into the message.
                                if ( crl != null )
                                {
                                    Exceptions.Add(new CustomException("Chứng thư số " + StringHelper.KeepLetterAndNumber(crl.Serial).ToUpper() + " đã bị thu hồi vào ngày " + StringHelper.FormatDate(crl.CertRevokedDate) + " theo link crl " + crl.CrlUrl + ". Thời gian hiện tại của máy khách là " + StringHelper.FormatDate(DateTime.Now)));
                                    continue;
                                }
                            }
                            catch ( Exception ex )
                            {
                                // A failure during the revocation lookup rejects only this
                                // certificate instead of aborting the whole request.
                                Exceptions.Add(ex);
                                continue;
                            }
                            //5. Lấy thuật toán
                            string xDigestAlgorithm = "";
                            string xSignatureAlgorithm = "";
                            // The two algorithm strings are filled from the certificate's
                            // signature algorithm friendly name and then passed to every signature
                            // in the batch.
                            StringHelper.GetInfo(certificate.SignatureAlgorithm.FriendlyName, out xSignatureAlgorithm, out xDigestAlgorithm);

                            //6. ký
                            FileHelper.GetSignXmlConfig(certificate);
                            // The key is fetched once and reused for all items, so a null key
                            // rejects the certificate before any item is signed.
                            AsymmetricAlgorithm AsymmetricAlgorithm = X509Certificate2Helper.GetPrivateKey(certificate);

                            if ( AsymmetricAlgorithm == null )
                            {
                                Exceptions.Add(new CustomException("Không truy cập vào được khóa riêng tư"));
                                continue;
                            }

                            // Every item is signed with the same reference URI built from iDToSign
                            // and the same fixed element ids, so only the XML data differs between
                            // items.
                            foreach ( Sign78 sign78 in APIRequest.sign78s )
                            {
                                Result.data.signed78s.Add(new Signed78
                                {
                                    InvoiceID = sign78.invoiceID,
                                    XMLDataToSign = sign78.xMLDataToSign,
                                    XMLSignature = XmlSign.Instance.SignWithPrivateKey(XMLData: sign78.xMLDataToSign,
                                                                                    Uri: $"#{APIRequest.iDToSign}",
                                                                                    SignatureAlgorithm: xSignatureAlgorithm,
                                                                                    DigestAlgorithm: xDigestAlgorithm,
                                                                                    cert: certificate,
                                                                                    AsymmetricAlgorithm: AsymmetricAlgorithm,
                                                                                    signatureValueId: "SignatureId",
                                                                                    signingTimeId: "SigningTimeId"
                                                                                    ).OuterXml
                                });
                            }
                            // Stopping after the first certificate that signs the whole batch
                            // keeps a second matching copy from appending duplicates, which would
                            // break the count check.
                            break;
                        }
                        catch ( CancelTokenException )
                        {
                            // An exception partway through the item loop can leave a partial list,
                            // so it is cleared before the next matching certificate tries from
                            // scratch.
                            Result.data.signed78s = new List<Signed78>();
                            Exceptions.Add(new CustomException("Người dùng không muốn ký hóa đơn"));
                        }
                        catch ( CryptographicException cryptographicException )
                        {
                            Result.data.signed78s = new List<Signed78>();
                            Exceptions.Add(new CustomException(cryptographicException.Message ?? ""));
                        }
                        catch ( Exception exception )
                        {
                            Result.data.signed78s = new List<Signed78>();
                            Exceptions.Add(new CustomException(exception.Message ?? ""));
                        }
                    }
                }

                if ( !certificateFound )
                {
                    Exceptions.Add(new CustomException("Không thấy chứng thư số trên hệ thống"));
                }

                // Any shortfall discards the results and joins all collected messages with CRLF.
                // For example, 2 requested and a single expired match give 0 signed, an empty list
                // and one expiry message.
                if ( sign78sCount != Result.data.signed78s.Count )
                {
                    Result.data.signed78s = new List<Signed78>();
                    Result.userMessege = string.Join("\r\n", Exceptions.Select(p => p.Message).ToArray());
                }
                else
                {
                    Result.status = true;
                }
            }
            catch ( CustomException customException )
            {
                Result.userMessege = customException.Message;
            }
            catch ( Exception ex )
            {
                Result.userMessege = ex.Message;
                Result.devMessege = ex.ToString();
            }
            finally
            {
                // Closing here runs after success, after the validation throws and after caught
                // errors alike.
                store.Close();
            }

            return Result;
        }
    }
}
