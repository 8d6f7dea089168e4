/*
 * Produces an enveloped XML digital signature for an XML text using a given key and certificate.
 * The shared instance registers an RSA-SHA256 signature description when it is constructed.
 * SignWithPrivateKey loads the XML and builds a fragment holding the signing time. GetSignedXml
 * then signs a reference to the given URI and a reference to an Object wrapping that fragment, and
 * adds the certificate as key info. The Signature element is returned rather than inserted into
 * the loaded document.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using TaldaZo.Model.CustomException;
using System.Security.Cryptography;
using TaldaZo.LoggerEvent;
using TaldaZo.Helper;

namespace TaldaZo.XmlSign
{
    public class XmlSign
    {
        static XmlSign _Instance;
        public static XmlSign Instance
        {
            get
            {
                return _Instance ?? (_Instance = new XmlSign());
            }
        }

        private XmlSign()
        {
            // Registers the description under the xmldsig-more rsa-sha256 URI so SignedXml can
            // resolve that signature method when it is requested.
            CryptoConfig.AddAlgorithm(typeof(System.Deployment.Internal.CodeSigning.RSAPKCS1SHA256SignatureDescription), new string[] { "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256" });
        }

        public Logger _Logger { get; set; }
        

        private XmlDocumentFragment AddSigningTime(XmlDocument xdoc, string signatureId)
        {
            XmlDocumentFragment xfrag = xdoc.CreateDocumentFragment();
            var SigningTime = StringHelper.FormatDate(DateTime.Now);
            // The SignatureProperty targets the signature's Id, and the time comes from the local
            // clock, formatted by StringHelper.FormatDate.
            xfrag.InnerXml = $"<SignatureProperties>" +
                        $"<SignatureProperty Id=\"SignatureProperty\" Target=\"{signatureId}\">" +
                        $"<SigningTime>{SigningTime}</SigningTime></SignatureProperty></SignatureProperties>";

            return xfrag;
        }

        private XmlElement GetSignedXml(SignedXml signedXml, XmlDocumentFragment xfrag, string uri, string SignatureMethod, string DigestMethod, X509Certificate2 cert, string signatureId, string objectId)
        {
            // Makes the Object id unique per call by placing the caller's id between a fixed
            // prefix and a new GUID run through KeepLetterAndNumber and lower-cased, for example
            // <prefix>-ST-<32 hex characters>.
            objectId = $"Landabex-{objectId}-{StringHelper.KeepLetterAndNumber(Guid.NewGuid().ToString()).ToLower()}";

            Reference reference = new Reference();
            reference.Uri = uri;

            // Empty algorithm arguments leave SignedXml's own defaults in place.
            if (!string.IsNullOrEmpty(SignatureMethod))
            {
                signedXml.SignedInfo.SignatureMethod = SignatureMethod;
            }
            if (!string.IsNullOrEmpty(DigestMethod))
            {
                reference.DigestMethod = DigestMethod;
            }

            reference.AddTransform(new XmlDsigC14NTransform());
            // The enveloped transform leaves the Signature element out of the digested content, so
            // inserting the signature into the document afterwards does not change the digest.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.Signature.Id = signatureId;

            //Add SignedProperty
            signedXml.AddObject(new DataObject()
            {
                Data = xfrag.ChildNodes,
                Id = objectId,
            });

            var referenceObj = new Reference();

            // The second reference covers the Object by its id, so the signing time is also
            // protected by the signature.
            referenceObj.Uri = "#" + objectId;
            if (!string.IsNullOrEmpty(DigestMethod))
            {
                referenceObj.DigestMethod = DigestMethod;
            }
            referenceObj.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(referenceObj);
            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data data = new KeyInfoX509Data(cert);
            // KeyInfo carries the certificate and its subject name, so a verifier can take the
            // public key from the signature itself.
            data.AddSubjectName(cert.SubjectName.Name);
            keyInfo.AddClause(data);
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            return signedXml.GetXml();
        }

        public XmlElement SignWithPrivateKey(string XMLData, string Uri, string SignatureAlgorithm, string DigestAlgorithm, X509Certificate2 cert, AsymmetricAlgorithm AsymmetricAlgorithm, string signatureValueId, string signingTimeId)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.PreserveWhitespace = true;
            // PreserveWhitespace keeps the text exactly as given for the digest, and a null
            // resolver stops external resources from being loaded.
            xdoc.XmlResolver = null;

            try
            {
                xdoc.LoadXml(XMLData);
            }
            catch
            {
                throw new LoadXmlException();
            }

            XmlDocumentFragment xfrag = AddSigningTime(xdoc, signatureValueId);
            SignedXml signedXml = new SignedXml(xdoc);
            signedXml.SigningKey = AsymmetricAlgorithm;

            try
            {
                return GetSignedXml(signedXml, xfrag, Uri, SignatureAlgorithm, DigestAlgorithm, cert, signatureValueId, signingTimeId);
            }
            catch (CryptographicException ex)
            {
                // A cancelled key prompt is recognised by its message text, compared without
                // regard to case, and reported as CancelTokenException. Other cryptographic errors
                // are rethrown with their stack trace intact.
                if (ex.Message.ToUpper().Contains("cancelled by the user".ToUpper()))
                {
                    throw new CancelTokenException();
                }
                else
                {
                    throw;
                }
            }
        }
    }

}
