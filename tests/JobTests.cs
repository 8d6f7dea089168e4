/*
 * Runs end-to-end tests over HTTP against the service that ServiceFixture hosts on its loopback
 * prefix. One test also starts the built program under mono as a separate process. Requests go as
 * form posts, with nested field names such as sign78s[0][invoiceID], and the replies are read as
 * JSON. Picker actions are answered through ServiceFixture.Pick, which feeds standard input to the
 * console picker. One test sets CrossHelper.AllowedOrigins, a static value that is shared with the
 * other tests in the collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TaldaZo.Helper;
using TaldaZo.SelfHost.Cross;
using Xunit;

namespace TaldaZo.Tests
{
    [Collection("Service")]
    public class JobTests
    {
        readonly ServiceFixture service;

        public JobTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// The tests compare this certificate with the one chosen by answering 1. They therefore
        /// assume that the service offers the same currently valid certificates, in the same order.
        /// </summary>
        static X509Certificate2 FirstPickable()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // Indexing [0] throws when no valid certificate exists; the fixture's Main and
                // Sha1 keep the list from being empty.
                return store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false)[0];
            }
            finally
            {
                store.Close();
            }
        }

        [Fact]
        public void Start_ServesThePrefixAndRegistersTheRunValue()
        {
            // Uses a fresh port so that the child process does not clash with the fixture's
            // running service.
            var prefix = $"http://localhost:{ServiceFixture.FreePort()}/";
            var exe = typeof(Program).Assembly.Location;
            // The prefix becomes args[0], which Program passes to Startup.Run.
            var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {prefix}") { UseShellExecute = false });
            try
            {
                JToken reply = null;
                // Polls up to 100 times, with 200 ms between refused connections, so it waits
                // about 20 seconds for the child to listen. If no reply ever comes, reply stays
                // null and the test fails on the next line.
                for (int i = 0; i < 100 && reply == null; i++)
                {
                    try
                    {
                        reply = ServiceFixture.Post(prefix + "Api/Signning/Sign");
                    }
                    catch (WebException)
                    {
                        Thread.Sleep(200);
                    }
                }
                // A post with no fields gets JSON null from Signning/Sign.
                Assert.Equal(JTokenType.Null, reply.Type);

                // Mono keeps the registry as files under HOME. The loop waits up to 100 × 100 ms
                // for the Run key's values file before the key is read.
                var values = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
                for (int i = 0; i < 100 && !File.Exists(values); i++)
                {
                    Thread.Sleep(100);
                }
                var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                // The Run value must hold the quoted path of the program.
                Assert.Equal($"\"{exe}\"", run.GetValue("LandabexSign78"));
            }
            finally
            {
                // Kill runs in finally, so the child process ends even when an assertion fails.
                process.Kill();
            }
        }

        [Fact]
        public void CertificateGet_ReturnsThePickedCertificateOrCancels()
        {
            var expected = FirstPickable();
            // Answering 1 picks the first listed certificate. Its serial and base64 DER must match
            // FirstPickable.
            var reply = service.Pick("Api/Certificate/Get", "1");
            Assert.True((bool)reply["status"]);
            Assert.Equal(expected.SerialNumber, (string)reply["data"]["certSerial"]);
            Assert.Equal(expected.RawData, Convert.FromBase64String((string)reply["data"]["certBase64"]));

            // An empty line fails int.TryParse in the picker, which then returns an empty
            // collection, and the action reports a cancel.
            reply = service.Pick("Api/Certificate/Get", "");
            Assert.False((bool)reply["status"]);
            Assert.Equal("Action cancelled by the user", (string)reply["userMessege"]);
        }

        [Fact]
        public void SignningGetCertificate_ReturnsThePickedCertificateOrNull()
        {
            var expected = FirstPickable();
            var reply = service.Pick("Api/Signning/GetCertificate", "1");
            Assert.Equal(expected.SerialNumber, (string)reply["CertSerial"]);
            Assert.Equal(expected.RawData, Convert.FromBase64String((string)reply["CertBase64"]));

            // On a cancel, the Signning variant replies with JSON null instead of a status object.
            Assert.Equal(JTokenType.Null, service.Pick("Api/Signning/GetCertificate", "").Type);
        }

        [Fact]
        public void Sign78_SignsWithTheCertificatesOwnAlgorithm()
        {
            // Sha1 is signed by the CA with SHA1WITHRSA and Main with SHA256WITHRSA. The expected
            // signature and digest URIs follow each certificate's own algorithm.
            foreach (var (certificate, signatureMethod, digestMethod) in new[]
            {
                (service.Sha1, SignedXml.XmlDsigRSASHA1Url, SignedXml.XmlDsigSHA1Url),
                (service.Main, SignedXml.XmlDsigRSASHA256Url, SignedXml.XmlDsigSHA256Url),
            })
            {
                var reply = service.Post("Api/Certificate/Sign78", "certSerial", certificate.SerialNumber, "iDToSign", "data", "xMLDataToSign", ServiceFixture.Invoice);
                Assert.True((bool)reply["status"], (string)reply["userMessege"]);

                // Whitespace is preserved, so the signature is checked against exactly the text
                // that was sent.
                var document = new XmlDocument { PreserveWhitespace = true };
                document.LoadXml(ServiceFixture.Invoice);
                var signature = new XmlDocument();
                signature.LoadXml((string)reply["data"]);
                // The returned Signature element goes into DSCKS, which is the last child of HDon
                // in ServiceFixture.Invoice.
                document.DocumentElement.LastChild.AppendChild(document.ImportNode(signature.DocumentElement, true));
                document.ValidDigitalSignatures();

                var names = new XmlNamespaceManager(document.NameTable);
                names.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
                Assert.Equal(signatureMethod, document.SelectSingleNode("//ds:SignatureMethod/@Algorithm", names).Value);
                // Every Reference's DigestMethod must use the same digest, not just the first one.
                Assert.All(document.SelectNodes("//ds:DigestMethod/@Algorithm", names).Cast<XmlNode>(), p => Assert.Equal(digestMethod, p.Value));
            }
        }

        [Fact]
        public void Sign78s_SignsEachItemWithItsInvoiceID()
        {
            // Replacing >1< with >2< changes SHDon, so the two items sign different XML.
            var reply = service.Post("Api/Certificate/Sign78s", "certSerial", service.Main.SerialNumber, "iDToSign", "data",
                "sign78s[0][invoiceID]", "A1", "sign78s[0][xMLDataToSign]", ServiceFixture.Invoice,
                "sign78s[1][invoiceID]", "A2", "sign78s[1][xMLDataToSign]", ServiceFixture.Invoice.Replace(">1<", ">2<"));
            Assert.True((bool)reply["status"], (string)reply["userMessege"]);
            var signed = reply["data"]["signed78s"];
            // Results keep the posted order, and the reply uses capitalised field names.
            Assert.Equal(new[] { "A1", "A2" }, signed.Select(p => (string)p["InvoiceID"]));
            Assert.All(signed, p => Assert.StartsWith("<Signature", (string)p["XMLSignature"]));
        }

        [Fact]
        public void SignningSign_SignsEachHashWithThePrivateKey()
        {
            // Sends SHA-1 digests of two strings, base64-encoded, for the service to sign as they
            // are.
            var hashes = new[] { "first", "second" }.Select(p => new SHA1Managed().ComputeHash(System.Text.Encoding.UTF8.GetBytes(p))).ToArray();
            var reply = service.Post("Api/Signning/Sign", "CertSerial", service.Main.SerialNumber,
                "SignItems[0][HashData]", Convert.ToBase64String(hashes[0]), "SignItems[1][HashData]", Convert.ToBase64String(hashes[1]));
            var items = reply["SignItems"].ToArray();
            Assert.Equal(2, items.Length);
            var publicKey = (RSACryptoServiceProvider)service.Main.PublicKey.Key;
            for (int i = 0; i < items.Length; i++)
            {
                // Each SignedData must verify as an RSA signature over the matching SHA-1 digest
                // under Main's public key, so the reply order must match the posting order.
                Assert.True(publicKey.VerifyHash(hashes[i], CryptoConfig.MapNameToOID("SHA1"), Convert.FromBase64String((string)items[i]["SignedData"])));
            }
        }

        [Fact]
        public void Routing_AnswersKnownActionsFromAllowedOriginsWithCorsAndOthersWith404()
        {
            // This static list stays set for the tests that run after this one.
            CrossHelper.AllowedOrigins = new[] { "http://page.test" };
            // The cases are an unknown controller, an unknown action, a PUT, a path outside Api,
            // and an origin not on the list. Each must get 404.
            foreach (var (method, path, origin) in new[] { ("POST", "Api/Nothing/Get", null), ("POST", "Api/Certificate/Nothing", null), ("PUT", "Api/Certificate/Get", null),
                ("POST", "Other/Certificate/Get", null), ("POST", "Api/Signning/Sign", "http://other.test") })
            {
                var request = WebRequest.Create(service.Prefix + path);
                request.Method = method;
                request.ContentLength = 0;
                if (origin != null)
                {
                    request.Headers["Origin"] = origin;
                }
                var error = Assert.Throws<WebException>(() => request.GetResponse());
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
            }

            // The lower-case path checks that routing ignores case. A GET from the allowed origin
            // must echo that origin in the CORS headers.
            var allowed = WebRequest.Create(service.Prefix + "api/signning/sign");
            allowed.Headers["Origin"] = "http://page.test";
            var get = (HttpWebResponse)allowed.GetResponse();
            Assert.Equal("http://page.test", get.Headers["Access-Control-Allow-Origin"]);
            Assert.Equal("*", get.Headers["Access-Control-Allow-Methods"]);
            Assert.Equal("*", get.Headers["Access-Control-Allow-Headers"]);
            Assert.Equal("application/json", get.ContentType);
        }
    }
}
