/*
 * Lets the user pick a currently valid certificate from the current user's personal store, checks
 * whether a certificate is revoked, gets its private key, and checks or reads signatures in signed
 * XML. Revocation checking starts at GetCrlResult. It reads the first http or ldap CRL
 * distribution point with BouncyCastle, and CertRevoked and GetCRL fetch that list, from the
 * FileHelper cache or the network, and look up the serial number. Only when the list does not
 * contain the certificate does VerifyCertificateOCSP build a Windows chain with online revocation.
 * GetPrivateKey stores the key-access method per certificate through FileHelper, so later calls
 * follow the saved method.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using TaldaZo.Constant;
using TaldaZo.Model;
using TaldaZo.Model.CustomException;
using TaldaZo.Model.Config;
using TaldaZo.Model.Crl;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace TaldaZo.Helper
{
public static class X509Certificate2Helper
{
#region pinvoke

[DllImport("crypt32", CharSet = CharSet.Unicode, SetLastError = true)]
internal static extern bool CryptAcquireCertificatePrivateKey(
IntPtr pCert,
uint dwFlags,
IntPtr pvReserved,
ref IntPtr phCryptProv,
ref int pdwKeySpec,
ref bool pfCallerFreeProv);

[DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
internal static extern bool CryptGetProvParam(
IntPtr hCryptProv,
CryptGetProvParamType dwParam,
IntPtr pvData,
ref int pcbData,
uint dwFlags);

[DllImport("advapi32", SetLastError = true)]
internal static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

/// <summary>
/// Its handle is passed as the owner window of the certificate selection dialog in GetCertificate.
/// </summary>
[DllImport("user32.dll")]
internal static extern IntPtr GetForegroundWindow();
#endregion

/// <summary>
/// Lấy certificate hợp lệ. Nếu không có sẽ trả về null
/// </summary>
public static X509Certificate2 GetCertificate()
{
// The personal store of the current user, not the machine store.
X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

try
{
// OpenExistingOnly makes Open throw if the store does not exist, and the catch below turns that
// into null.
store.Open(OpenFlags.OpenExistingOnly);

// With validOnly false, certificates are filtered only by their validity period at local time, not
// by chain trust.
X509Certificate2Collection allCertificates = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

// A modal single-selection dialog; cancelling it returns an empty collection, so the method
// returns null.
X509Certificate2Collection collection = X509Certificate2UI.SelectFromCollection(allCertificates,
"Danh sách chứng thư",
"Chọn chứng thư để ký số",
X509SelectionFlag.SingleSelection, GetForegroundWindow());

if (collection.Count > 0)
{
return collection[0];
}

return null;
}
catch
{
return null;
}
finally
{
// Runs on every path, including the early returns inside try.
store.Close();
}
}

#region crl
/// <summary>
/// Returns the first URI that starts with http or ldap (case-insensitive), in the order the
/// extensions and distribution points are encoded. Returns null when the certificate has no
/// extensions or no such URI.
/// </summary>
private static string GetCertCRL(this X509Certificate2 cert)
{
try
{
X509CertificateStructure certificateStructure = X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(cert.RawData));

X509Extensions extensions = certificateStructure.TbsCertificate.Extensions;
if (extensions == null)
return null;

foreach (DerObjectIdentifier oid in extensions.ExtensionOids)
{
// Every extension value is parsed as ASN.1, not only the CRL one, so a malformed extension
// anywhere throws to the caller.
Asn1Object obj = Asn1Object.FromByteArray(extensions.GetExtension(oid).Value.GetOctets());
if (oid.Equals(X509Extensions.CrlDistributionPoints))
{
CrlDistPoint dist = CrlDistPoint.GetInstance(obj);
foreach (DistributionPoint point in dist.GetDistributionPoints())
{
DistributionPointName namePoint = point.DistributionPointName;
// Distribution points given as a name relative to the CRL issuer are skipped.
if (namePoint != null && namePoint.PointType == DistributionPointName.FullName)
{
GeneralName[] names = GeneralNames.GetInstance(namePoint.Name).GetNames();
for (int i = 0; i < names.Length; i++)
{
if (names[i].TagNo == GeneralName.UniformResourceIdentifier)
{
string value = DerIA5String.GetInstance(names[i].Name).GetString();
// URIs with any other scheme are skipped, and the search continues with the next name.
if (value.ToLower().StartsWith("http"))
{
return value;
}
else if (value.ToLower().StartsWith("ldap"))
{
return value;
}
}
}
}
}
}
}

return null;
}
catch
{
// Rethrows the original exception with its stack trace unchanged.
throw;
}
}

/// <summary>
/// Kiểm tra xem chứng thư có hợp lệ không.
/// Return null nếu hợp lệ; CustomException nếu không tải hoặc không đọc được crl
/// </summary>
/// <param name="cert"></param>
/// <param name="url"></param>
/// <returns></returns>
private static X509CrlEntry CertRevoked(Org.BouncyCastle.X509.X509Certificate cert, string url)
{
try
{
byte[] data = GetCRL(url);
if(data == null)
{
throw new CustomException($"Có lỗi xảy ra khi đọc thông tin crl: {url}");
}

X509Crl crls = (new X509CrlParser()).ReadCrl(data);

return crls.GetRevokedCertificate(cert.SerialNumber);

}
catch
{
throw new CustomException($"Có lỗi xảy ra khi đọc thông tin crl: {url}");
}
}

/// <summary>
/// 
/// </summary>
/// <param name="cert"></param>
/// <returns>Return null if not found error</returns>
public static CrlResult GetCrlResult(this X509Certificate2 cert)
{
CrlResult result = null;

Org.BouncyCastle.X509.X509CertificateParser certParser = new Org.BouncyCastle.X509.X509CertificateParser();
// The BouncyCastle copy supplies the serial number in the form the CRL lookup compares against.
Org.BouncyCastle.X509.X509Certificate bouncyCertificate = certParser.ReadCertificate(cert.GetRawCertData());

string url = GetCertCRL(cert);
if (String.IsNullOrEmpty(url))
{
throw new CustomException("Không tìm thấy crl trong chứng thư số");
}

X509CrlEntry certRevoked = CertRevoked(bouncyCertificate, url);
if (certRevoked != null)
{
//Certificate was revoked 
result = new CrlResult
{
CertRevokedDate = certRevoked.RevocationDate,
CrlUrl = url,
Serial = cert.SerialNumber
};

}

// The chain check runs only for certificates the CRL does not list, so a certificate found on the
// CRL returns its result without a chain build.
if(result == null)
{
VerifyCertificateOCSP(cert);
}

return result;
}

/// <summary>
/// Checks the cache first; on a miss it downloads the CRL and caches it. Any exception yields null,
/// which CertRevoked turns into a CustomException.
/// </summary>
private static byte[] GetCRL(string urlCrl)
{
try
{
byte[] result = FileHelper.GetCacheCrl(urlCrl);
if (result != null)
{
//ko làm gì 
}
else
{
//try to load 

WebRequest webRequest = HttpWebRequest.Create(urlCrl.ToLower());
webRequest.Timeout = 10000; //10s

using (WebResponse webResponse = webRequest.GetResponse())
using (Stream stream = webResponse.GetResponseStream())
{
// Copies the response in 16 KB chunks until Read returns 0, because the length of the response is
// not known in advance.
byte[] buffer = new byte[16 * 1024];
using (MemoryStream ms = new MemoryStream())
{
int read;
while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
{
ms.Write(buffer, 0, read);
}
result = ms.ToArray();
}
}

FileHelper.CacheCrl(urlCrl, result);
//cache crl.
}

return result;
}
catch (Exception)
{
return null;
}
}

#endregion

#region ocsp
/// <summary>
/// Only a Revoked status on any chain element throws. Other statuses, such as an untrusted root or
/// an unknown revocation state, are ignored, as is the bool that Build returns. UrlRetrievalTimeout
/// caps the time spent fetching revocation data at one minute.
/// </summary>
public static void VerifyCertificateOCSP(X509Certificate2 cert)
{
// Create and configure verification chain
X509ChainPolicy chainPolicy = new X509ChainPolicy
{
RevocationMode = X509RevocationMode.Online,
RevocationFlag = X509RevocationFlag.EntireChain,
VerificationFlags = X509VerificationFlags.AllFlags,
UrlRetrievalTimeout = new TimeSpan(0, 1, 0) // 1min timeout
};

// Build and verify chain
X509Chain chain = new X509Chain();
chain.ChainPolicy = chainPolicy;

chain.Build(cert);

if (chain.ChainStatus.Length > 0)
{
foreach (X509ChainStatus chainStatus in chain.ChainStatus)
{
if (chainStatus.Status == X509ChainStatusFlags.Revoked)
{
throw new CustomException("Chứng thư số check ocsp bị thu hồi");
}
}
}


}

#endregion

/// <summary>
/// When no config exists, it reads PrivateKey and saves the method "PrivateKey" for this
/// certificate. When a saved method is anything else, or reading the key fails, it clears the
/// config and throws, so the next call probes again as if the certificate were new.
/// </summary>
public static AsymmetricAlgorithm GetPrivateKey(this X509Certificate2 cert)
{
AsymmetricAlgorithm key = null;
var signXmlConfig = FileHelper.GetSignXmlConfig(cert);

// This check runs after the config lookup, so a certificate without a private key still triggers
// that lookup before the method throws.
if (!cert.HasPrivateKey)
throw new CustomException("Không có thông tin khóa riêng tư");

if (signXmlConfig == null)
{
//iput thử thông tin!
try
{
key = cert.PrivateKey;
signXmlConfig = new SignXmlConfig
{
Method = "PrivateKey",
};
FileHelper.SaveSignXmlConfig(signXmlConfig, cert);

return key;

}
catch (Exception)
{
throw new CustomException("Không lấy được thông tin khóa riêng tư");
}
}
else
{
if (signXmlConfig.Method == "PrivateKey")
{
try
{
key = cert.PrivateKey;
}
catch (Exception)
{
FileHelper.SaveSignXmlConfig(null, cert);
throw new CustomException("Không lấy được thông tin khóa riêng tư");
}
}
else
{
FileHelper.SaveSignXmlConfig(null, cert);
throw new CustomException("Không lấy được thông tin khóa riêng tư");
}
return key;
}
}

/// <summary>
/// Each element whose qualified name equals tag (default "Signature") must carry an embedded
/// certificate and a SigningTime parseable in the exact format. It must then verify with that
/// certificate. GetElementsByTagName matches qualified names, so a prefixed element such as
/// ds:Signature does not match "Signature".
/// </summary>
public static void ValidDigitalSignatures(this XmlDocument xml, string tag = null)
{
if (string.IsNullOrEmpty(tag))
tag = "Signature";

XmlNodeList nodeSignature = xml.GetElementsByTagName(tag);

if (nodeSignature.Count < 1)
throw new CustomException("Không tìm thấy chữ ký trong dữ liệu xml");

// One-based index used in error messages, e.g. a failure in the second matching element reports
// position 2.
int position = 1;
foreach (XmlElement eSignature in nodeSignature)
{
try
{
XmlNodeList nodeX509Certificate = eSignature.GetElementsByTagName("X509Certificate");
// Only the first X509Certificate element inside the signature is used.
if (nodeX509Certificate.Count == 0)
throw new CustomException("Chứng chỉ X509 không có hoặc có nhiều hơn một");

XmlNodeList nodeObject = eSignature.GetElementsByTagName("Object");
if (nodeObject.Count == 0)
throw new CustomException("Object không có hoặc có nhiều hơn một");

XmlNodeList nodeSignatureProperties = (nodeObject[0] as XmlElement).GetElementsByTagName("SignatureProperties");
if (nodeSignatureProperties.Count == 0)
throw new CustomException("SignatureProperties không có hoặc có nhiều hơn một");

XmlNodeList nodeSignatureProperty = (nodeSignatureProperties[0] as XmlElement).GetElementsByTagName("SignatureProperty");
if (nodeSignatureProperty.Count == 0)
throw new CustomException("SignatureProperty không có hoặc có nhiều hơn một");

XmlNodeList nodeSigningTime = (nodeSignatureProperty[0] as XmlElement).GetElementsByTagName("SigningTime");
if (nodeSigningTime.Count == 0)
throw new CustomException("SigningTime không có hoặc có nhiều hơn một");

var signingTimeElement = nodeSigningTime[0] as XmlElement;
DateTime datetimeResult = DateTime.MinValue;

// The format must match exactly: a trailing Z, an offset or fractional seconds make parsing fail.
if (!DateTime.TryParseExact(signingTimeElement.InnerText, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out datetimeResult))
{
throw new CustomException("SigningTime không đúng định dạng");
}

X509Certificate2 cert = null;

try
{
cert = new X509Certificate2(Convert.FromBase64String(nodeX509Certificate[0].InnerText));

}
catch (Exception)
{
throw new CustomException("Chứng chỉ X509 không hợp lệ");
}

if (string.IsNullOrEmpty(cert.SubjectName.Name))
throw new CustomException("Chứng chỉ X509 thiếu SubjectName");

// SignedXml is built over the whole document so that references inside the signature resolve
// against it.
var verifySignature = new SignedXml(xml);
verifySignature.LoadXml(eSignature);

// Passing true checks only the signature value against the certificate's public key, without
// building or validating its chain.
if (!verifySignature.CheckSignature(cert, true))
throw new CustomException("Chữ ký không hợp lệ");
}
catch (Exception ex)
{
// Wraps every failure, including the CustomExceptions above, so the original message appears after
// the signature position.
throw new CustomException(string.Format("Chữ ký vị trí {0} bị lỗi {1}", position, ex.Message));
}
position++;
}
}

/// <summary>
/// Runs the same structural and SigningTime checks as ValidDigitalSignatures but does not verify
/// the signature. Only the first matching element is examined, because its iteration either returns
/// its certificate or throws.
/// </summary>
public static X509Certificate2 GetX509FromXmlSigned(this XmlDocument xml, string tag = null)
{
if (string.IsNullOrEmpty(tag))
tag = "Signature";

XmlNodeList nodeSignature = xml.GetElementsByTagName(tag);

if (nodeSignature.Count < 1)
throw new CustomException("Không tìm thấy chữ ký trong dữ liệu xml");

int position = 1;
foreach (XmlElement eSignature in nodeSignature)
{
try
{
XmlNodeList nodeX509Certificate = eSignature.GetElementsByTagName("X509Certificate");
if (nodeX509Certificate.Count == 0)
throw new CustomException("Chứng chỉ X509 không có hoặc có nhiều hơn một");

XmlNodeList nodeObject = eSignature.GetElementsByTagName("Object");
if (nodeObject.Count == 0)
throw new CustomException("Object không có hoặc có nhiều hơn một");

XmlNodeList nodeSignatureProperties = (nodeObject[0] as XmlElement).GetElementsByTagName("SignatureProperties");
if (nodeSignatureProperties.Count == 0)
throw new CustomException("SignatureProperties không có hoặc có nhiều hơn một");

XmlNodeList nodeSignatureProperty = (nodeSignatureProperties[0] as XmlElement).GetElementsByTagName("SignatureProperty");
if (nodeSignatureProperty.Count == 0)
throw new CustomException("SignatureProperty không có hoặc có nhiều hơn một");

XmlNodeList nodeSigningTime = (nodeSignatureProperty[0] as XmlElement).GetElementsByTagName("SigningTime");
if (nodeSigningTime.Count == 0)
throw new CustomException("SigningTime không có hoặc có nhiều hơn một");

var signingTimeElement = nodeSigningTime[0] as XmlElement;
DateTime datetimeResult = DateTime.MinValue;

if (!DateTime.TryParseExact(signingTimeElement.InnerText, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out datetimeResult))
{
throw new CustomException("SigningTime không đúng định dạng");
}

X509Certificate2 cert = null;

try
{
cert = new X509Certificate2(Convert.FromBase64String(nodeX509Certificate[0].InnerText));

}
catch (Exception)
{
throw new CustomException("Chứng chỉ X509 không hợp lệ");
}
return cert;
}
catch (Exception ex)
{
throw new CustomException(string.Format("Chữ ký vị trí {0} bị lỗi {1}", position, ex.Message));
}
}

return null;
}
}
}
